/*
 * Backs the app's side menu by loading the saved main account ID and its profile at construction,
 * and exposing a command that menu items call with a string key. The command closes the menu, then
 * pushes a page, replaces the detail stack, or clears settings and returns to login.
 */
using EvraLor.Models;
using EvraLor.Views;
using Xamarin.Forms;



namespace EvraLor.ViewModels
{
    public class MasterViewModel
    {
        public string MainSmuleID { get; set; }
        public ProfileItem ProfileItem { get; set; }

        public MasterViewModel()
        {
            var dataStore = new DataStore();
            MainSmuleID = Helpers.Settings.MainSmuleID;
            // The constructor waits synchronously for the profile fetch, so creating this view
            // model stalls until it finishes, and a failure surfaces as an AggregateException.
            ProfileItem = System.Threading.Tasks.Task.Run(() =>  dataStore.GetProfileItemAsync(Helpers.Settings.MainSmuleID)).Result;
        }

        public System.Windows.Input.ICommand NavigationCommand
        {
            get
            {
                // The getter builds a new Command on every read.
                return new Command(value =>
                {
                    // Requires the main page to be a MasterDetailPage whose Detail is a
                    // NavigationPage.
                    var mdp = Application.Current.MainPage as MasterDetailPage;
                    var detail = mdp.Detail as NavigationPage;
                    mdp.IsPresented = false;

                    // Unknown or non-string keys only close the menu.
                    switch (value as string)
                    {
                        case "1":                          
                            // Only key "1" pushes onto the existing stack and keeps back history;
                            // keys "2" to "4" start a fresh stack.
                            detail.PushAsync(new HomePage());
                            break;
                        case "2":
                            mdp.Detail = new NavigationPage((Page)System.Activator.CreateInstance(typeof(SetupPage)));
                            break;
                        case "3":
                            mdp.Detail = new NavigationPage((Page)System.Activator.CreateInstance(typeof(TermsPage)));
                            break;
                        case "4":
                            mdp.Detail = new NavigationPage((Page)System.Activator.CreateInstance(typeof(AboutPage)));
                            break;
                        case "5":
                            var dataStore = new DataStore();
                            dataStore.ClearSettings();
                            // Replacing MainPage discards the whole menu and detail structure.
                            Application.Current.MainPage = new LoginPage();
                            break;
                    }
                });
            }
        }

    }
}
