/*
 * Sets up the master page's view model from the stored main ID, loading its profile synchronously
 * during construction. Its click handler makes that main ID the active one and swaps in a new root
 * page.
 */
using EvraLor.Helpers;
using EvraLor.ViewModels;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : ContentPage
    {
        public MasterViewModel viewModel;

        public MasterPage()
        {
            InitializeComponent();

            viewModel = new MasterViewModel();

            var ds = new DataStore();

            // With no stored main ID, ProfileItem stays unset.
            if (!string.IsNullOrEmpty(Settings.MainSmuleID))
            {
                viewModel.MainSmuleID = Settings.MainSmuleID;

                // Blocks the constructor until the profile loads; a failure is thrown here wrapped
                // in AggregateException.
                viewModel.ProfileItem = Task.Run(() => ds.GetProfileItemAsync(Settings.MainSmuleID)).Result;
            }

            BindingContext = viewModel;
        }

        void MainSmuleID_Clicked(object sender, System.EventArgs e)
        {
            // Set before the new page is built, so that page is created after the main ID has
            // become the active ID.
            Settings.SmuleID = Settings.MainSmuleID;

            try
            {
#pragma warning disable CS0612 // Type or member is obsolete
                // If constructing or assigning the page throws, the catch keeps the current page.
                Application.Current.MainPage = new MainPage();
#pragma warning restore CS0612 // Type or member is obsolete
            }
            catch { }
        }
    }
}
