/*
 * Code-behind for a tabbed home page whose layout is declared in XAML compiled at build time and
 * loaded when the page is built.
 */
namespace EvraLor.Views
{
    using EvraLor.Helpers;
    using System.Reflection.Emit;
    using Xamarin.Forms;
    using Xamarin.Forms.PlatformConfiguration;
    using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : Xamarin.Forms.TabbedPage
    {
        public HomePage()
        {
            // Creates the elements declared in the XAML; without this call the page would have no
            // children.
            InitializeComponent();
        }
    }
}
