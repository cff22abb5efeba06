/*
 * Serves as the app's root menu-and-content page. The constructor picks the first content page
 * from the saved settings and starts a store version check without waiting for it. Picking a menu
 * item later replaces the content page with a new instance of the item's page type.
 */
using EvraLor.Views;
using Plugin.LatestVersion;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using EvraLor.Helpers;
using EvraLor.Resources;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : MasterDetailPage
    {
        public MainPage()
        {
            InitializeComponent();
            // The constructor does not wait for the version check, so the page setup below runs
            // before the store lookup or its alert finish.
            CheckVersion();
            // An empty MainSmuleID always leads to setup, even if a ShareURL is saved.
            if (string.IsNullOrEmpty(EvraLor.Helpers.Settings.MainSmuleID))
            {
                Detail = new NavigationPage(new SetupPage());
            }
            else if (!string.IsNullOrEmpty(EvraLor.Helpers.Settings.ShareURL))
            {
                Detail = new NavigationPage(new SearchPage());
            }
            else
            {
                try
                {
                    // If building the home page throws, the exception is discarded and this
                    // constructor sets no Detail.
                    Detail = new NavigationPage(new HomePage());
                }
                catch(Exception)
                {
                }
            }
        }

        private async void CheckVersion()
        {
            // A lookup that fails, as it does offline, is taken as the latest version.
            var isLatest = true;
            try
            {
                isLatest = await CrossLatestVersion.Current.IsUsingLatestVersion();
            }
            catch(Exception)
            {
            }
            if (!isLatest)
            {
                // The store listing opens only when the user taps Yes.
                if(await DisplayAlert(AppResources.NewVersionAvailable,AppResources.NewVersionAvailableMessage,AppResources.Yes,AppResources.No))
                {
                    await CrossLatestVersion.Current.OpenAppInStore();
                }
            }

        }

        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as EvraLor.Models.MasterPageItem;
            if (item != null)
            {
                // TargetType needs a parameterless constructor and must derive from Page, or this
                // line throws; every selection starts a new navigation stack.
                Detail = new NavigationPage((Page)Activator.CreateInstance(item.TargetType));
                IsPresented = false;
            }
        }
    }
}
