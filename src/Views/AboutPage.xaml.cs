/*
 * Code-behind for an about page that loads its XAML layout and, on a website-button click, passes
 * a fixed address to a DataStore helper.
 */
using EvraLor.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        /// <summary>
        /// One helper per page, created with the page and reused on every click.
        /// </summary>
        private DataStore dataStore = new DataStore();

        public AboutPage()
        {
            InitializeComponent();
        }

        private async void btnWebsite_Clicked(object sender, System.EventArgs e)
        {
            await dataStore.OpenBrowser(new System.Uri("https://www.karaoke-saver.example"));
        }
    }
}
