/*
 * Loads the user's favorite recordings into Favorites in pages of 25, starting with page 0 during
 * construction. The load command reads the page held in the static _FavoritePage, sets each
 * recording's Downloaded from DataStore and appends it. The refresh command empties the list,
 * resets the counter and loads again. The counter is static and each constructor resets it, so all
 * instances share one paging position.
 */
using EvraLor.Helpers;
using EvraLor.Models;
using EvraLor.Resources;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;

namespace EvraLor.ViewModels
{
    public class FavoriteViewModel : INotifyPropertyChanged
    {
        public static int _FavoritePage = 0;
        public const int _FavoritePageSize = 25;

        private ObservableCollection<RecordingList> favorites = new ObservableCollection<RecordingList>();
        private bool isBusy;
        private bool isWorking;
        private string register;
        private ICommand onLoadMoreCommand;
        private ICommand refreshCommand;

        public ObservableCollection<RecordingList> Favorites { get => favorites; set => favorites = value; }
        public bool IsBusy { get => isBusy; set => isBusy = value; }
        public bool IsWorking { get => isWorking; set => isWorking = value; }
        public string Register { get => register; set => register = value; }
        public ICommand OnLoadMoreCommand { get => onLoadMoreCommand; set => onLoadMoreCommand = value; }
        public ICommand RefreshCommand { get => refreshCommand; set => refreshCommand = value; }

        public event PropertyChangedEventHandler PropertyChanged;
        
        public FavoriteViewModel()
        {
            DataStore dataStore = new DataStore();

            _FavoritePage = 0;

            // Register holds the localized Register text only while Settings.IsTrial is true, and
            // an empty string otherwise. It is read once, so a later change to the trial flag does
            // not update it.
            Register = Settings.IsTrial ? AppResources.Register : string.Empty;

            OnLoadMoreCommand = new Command(async () =>
            {
                IsBusy = true;
                try
                {
                    // The counter advances as the call is made, before the result is awaited, so
                    // overlapping loads ask for consecutive pages. Once page 2 has been requested,
                    // _FavoritePage is 3.
                    IEnumerable<RecordingList> enumRecordingsList = await dataStore.GetFavoritesAsync(_FavoritePage++, _FavoritePageSize);
                    foreach (RecordingList recordings in enumRecordingsList)
                    {
                        string downloaded = string.Empty;
                        // DataStore's answer about downloads fills Downloaded, and "0" stands in
                        // when it has no record for the performance key.
                        if (dataStore.GetDownloaded(recordings.PerformanceKey, out downloaded))
                        {
                            recordings.Downloaded = downloaded;
                        }
                        else
                        {
                            recordings.Downloaded = "0";
                        }
                        Favorites.Add(recordings);
                    }
                }
                catch (Exception)
                {
                    // A failed fetch or enumeration rolls the counter back by one, so the next
                    // load asks for the same page again. Rows added before the failure remain.
                    _FavoritePage--;
                }
                finally
                {
                    IsBusy = false;
                }
            });

            RefreshCommand = new Command(() =>
            {
                IsWorking = true;
                _FavoritePage = 0;
                Favorites.Clear();
                // IsWorking drops back to false once the load reaches its first await, not when
                // the rows arrive.
                OnLoadMoreCommand.Execute(null);
                IsWorking = false;
            });

            if (Settings.IsFavoriteOnResume)
            {
                // The resume flag is consumed here, so only the first view model built after it
                // was set resets the list.
                Settings.IsFavoriteOnResume = false;
                _FavoritePage = 0;
                Favorites.Clear();
            }

            OnLoadMoreCommand.Execute(null);
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }
    }
}
