/*
 * Feeds an append-only, paged list of recordings to a view. The constructor creates a load-more
 * command that fetches the next page of 25 from DataStore, sets each recording's Downloaded value,
 * and appends it to Items. A refresh command resets paging and reloads from the first page. The
 * page counter is static, so all instances share it, and each new instance resets it to 0. The
 * first page is requested at the end of the constructor.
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
    public class ItemsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Index of the next page to request. It is static, so every instance reads and writes the
        /// same counter.
        /// </summary>
        public static int _ItemPage = 0;
        public const int _ItemPageSize = 25;

        private string title;
        private ObservableCollection<RecordingList> items = new ObservableCollection<RecordingList>();
        private bool isBusy;
        private bool isWorking;
        private string register;
        private ICommand onLoadMoreCommand;
        private ICommand refreshCommand;

        public string Title { get => title; set => title = value; }
        public ObservableCollection<RecordingList> Items { get => items; set => items = value; }
        public bool IsBusy { get => isBusy; set => isBusy = value; }
        public bool IsWorking { get => isWorking; set => isWorking = value; }
        public string Register { get => register; set => register = value; }
        public ICommand OnLoadMoreCommand { get => onLoadMoreCommand; set => onLoadMoreCommand = value; }
        public ICommand RefreshCommand { get => refreshCommand; set => refreshCommand = value; }

        public event PropertyChangedEventHandler PropertyChanged;
        
        public ItemsViewModel()
        {
            DataStore dataStore = new DataStore();

            Title = Settings.SmuleID;

            _ItemPage = 0;

            Register = Settings.IsTrial ? AppResources.Register : string.Empty;

            OnLoadMoreCommand = new Command(async () =>
            {
                IsBusy = true;
                try
                {
                    // Post-increment requests the current page and then advances: the first call
                    // asks for page 0 and leaves the counter at 1.
                    IEnumerable<RecordingList> enumRecordingsList = await dataStore.GetItemsAsync(_ItemPage++, _ItemPageSize);
                    foreach (RecordingList recordings in enumRecordingsList)
                    {
                        string downloaded = string.Empty;
                        // A recording with no downloaded record is marked "0".
                        if (dataStore.GetDownloaded(recordings.PerformanceKey, out downloaded))
                        {
                            recordings.Downloaded = downloaded;
                        }
                        else
                        {
                            recordings.Downloaded = "0";
                        }
                        Items.Add(recordings);
                    }
                }
                catch (Exception)
                {
                    // Rolls the counter back so the failed page is requested again on the next
                    // load.
                    _ItemPage--;
                }
                finally
                {
                    IsBusy = false;
                }
            });

            RefreshCommand = new Command(() =>
            {
                IsWorking = true;
                _ItemPage = 0;
                Items.Clear();
                // Execute starts the async load and returns at its first await, so IsWorking is
                // set back to false before the new items arrive.
                OnLoadMoreCommand.Execute(null);
                IsWorking = false;
            });

            // The resume flag is cleared before the reset, so only the first construction after it
            // was set starts from an empty list.
            if (Settings.IsItemsOnResume)
            {
                Settings.IsItemsOnResume = false;
                _ItemPage = 0;
                Items.Clear();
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
