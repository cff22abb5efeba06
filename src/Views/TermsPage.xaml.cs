/*
 * Loads a page defined wholly by its XAML, with no behavior of its own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TermsPage : ContentPage
    {
        public TermsPage()
        {
            InitializeComponent();
        }
    }
}
