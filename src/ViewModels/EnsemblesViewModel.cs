/*
 * Loads recordings for the given key into Ensembles, 25 per page, and starts with page 0 as soon
 * as it is constructed. OnLoadMoreCommand fetches the page held in the static _EnsemblePage, marks
 * each recording's download state from DataStore and appends it. RefreshCommand resets the
 * counter, empties the list and loads again. The counter is static, so all instances share one
 * paging position, and each constructor sets it back to 0.
 */
using EvraLor.Helpers;
using EvraLor.Models;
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
    public class EnsemblesViewModel : INotifyPropertyChanged
    {
        public static int _EnsemblePage = 0;
        public const int _EnsemblePageSize = 25;

        private string title;
        private ObservableCollection<RecordingList> ensembles = new ObservableCollection<RecordingList>();
        private bool isBusy;
        private bool isWorking;
        private ICommand onLoadMoreCommand;
        private ICommand refreshCommand;

        public string Title { get => title; set => title = value; }
        public ObservableCollection<RecordingList> Ensembles { get => ensembles; set => ensembles = value; }
        public bool IsBusy { get => isBusy; set => isBusy = value; }
        public bool IsWorking { get => isWorking; set => isWorking = value; }
        public ICommand OnLoadMoreCommand { get => onLoadMoreCommand; set => onLoadMoreCommand = value; }
        public ICommand RefreshCommand { get => refreshCommand; set => refreshCommand = value; }

        public event PropertyChangedEventHandler PropertyChanged;
        
        public EnsemblesViewModel(string key)
        {
            DataStore dataStore = new DataStore();

            // Title is read from Settings only once, here, so a later change to SmuleID does not
            // reach it.
            Title = Settings.SmuleID;

            _EnsemblePage = 0;

            OnLoadMoreCommand = new Command(async () =>
            {
                IsBusy = true;
                try
                {
                    // The postfix ++ advances the counter synchronously, before the await yields,
                    // so two loads started close together ask for pages 0 and 1 rather than page 0
                    // twice.
                    IEnumerable<RecordingList> enumRecordingsList = await dataStore.GetEnsemblesAsync(key, _EnsemblePage++, _EnsemblePageSize);
                    foreach (RecordingList recordings in enumRecordingsList)
                    {
                        string downloaded = string.Empty;
                        // A recording with no download record in DataStore gets "0", so Downloaded
                        // is never left unset.
                        if (dataStore.GetDownloaded(recordings.PerformanceKey, out downloaded))
                        {
                            recordings.Downloaded = downloaded;
                        }
                        else
                        {
                            recordings.Downloaded = "0";
                        }
                        Ensembles.Add(recordings);
                    }
                }
                catch (Exception)
                {
                    // On failure the counter steps back by one, so the next load retries the same
                    // page. Recordings already added from a page that failed partway stay in the
                    // list.
                    _EnsemblePage--;
                }
                finally
                {
                    IsBusy = false;
                }
            });

            RefreshCommand = new Command(() =>
            {
                IsWorking = true;
                _EnsemblePage = 0;
                Ensembles.Clear();
                // Execute on this async command returns at its first await, so IsWorking turns
                // false again before the new page has arrived.
                OnLoadMoreCommand.Execute(null);
                IsWorking = false;
            });

            if (Settings.IsEnsemblesOnResume)
            {
                // The resume flag is cleared as soon as it is seen, so only the first view model
                // built after it was set acts on it.
                Settings.IsEnsemblesOnResume = false;
                _EnsemblePage = 0;
                Ensembles.Clear();
            }

            // The first page is requested during construction, so the list starts filling before
            // the view shows it.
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
