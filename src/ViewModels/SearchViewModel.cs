/*
 * Loads search results a page at a time into SearchItems. The constructor reads the title and
 * trial text from Helpers.Settings, builds a load-more command that fetches the next page, marks
 * each item's download state and appends it, then runs that command once so the first page loads.
 * _SearchPage is static, so every instance shares one page counter, and the constructor resets it
 * to 0.
 */
using PropertyChanged;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;
using EvraLor.Helpers;
using EvraLor.Models;

namespace EvraLor.ViewModels
{
    public class SearchViewModel : INotifyPropertyChanged
    {
        public const int _SearchPageSize = 25;
        /// <summary>
        /// Static, so it keeps counting across instances until a constructor sets it back to 0.
        /// </summary>
        public static int _SearchPage;

        #region properties

        public string Title { get; set; }
        public ObservableCollection<RecordingList> SearchItems { get; set; } = new ObservableCollection<RecordingList>();
        public bool IsBusy { get; set; }
        public bool IsWorking { get; set; }
        public string Register { get; set; }
        public ICommand OnLoadMoreCommand { get; set; }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public SearchViewModel()
        {
            DataStore dataStore = new DataStore();

            Title = Helpers.Settings.SmuleID;

            _SearchPage = 0;

            Register = Helpers.Settings.IsTrial ? Resources.AppResources.Register : string.Empty;

            OnLoadMoreCommand = new Command(async () =>
            {
                // Reset in finally, so a failed fetch still clears the busy flag.
                IsBusy = true;

                try
                {
                    // Post-increment: the first call requests page 0; a page that throws steps the
                    // counter back, so the next call asks for it again.
                    var newData = await dataStore.GetSearchAsync(_SearchPage++, _SearchPageSize);

                    foreach (var item in newData)
                    {
                        string sKey = string.Empty;
                        // A downloaded performance gets its stored key; any other item gets "0".
                        if (dataStore.GetDownloaded(item.PerformanceKey, out sKey))
                        {
                            item.Downloaded = sKey;
                        }
                        else
                        {
                            item.Downloaded = "0";
                        }

                        SearchItems.Add(item);
                    }
                }
                catch (Exception)
                {
                    _SearchPage--;
                }
                finally
                {
                    IsBusy = false;
                }

            });

            // The flag is cleared here, so it affects only one construction.
            if (Helpers.Settings.IsSearchOnResume)
            {
                Helpers.Settings.IsSearchOnResume = false;
                _SearchPage = 0;
                SearchItems.Clear();
            }

            // The command wraps an async lambda, so this call returns at the first await and the
            // first page arrives after the constructor ends.
            OnLoadMoreCommand.Execute(null);
        }
    }
}
