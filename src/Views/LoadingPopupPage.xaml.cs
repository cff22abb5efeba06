/*
 * A popup page from the Rg.Plugins.Popup library, with its content defined in compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup.Pages;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingPopupPage : PopupPage
    {
        public LoadingPopupPage()
        {
            // Loads the XAML-defined content into this page.
            InitializeComponent();
        }
    }
}
