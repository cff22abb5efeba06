/*
 * Page showing a loading message: the text constructor binds a new LoadingViewModel holding that
 * text, while the parameterless one leaves the binding context unset.
 */
using EvraLor.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingPage : ContentPage
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        LoadingViewModel viewModel;

        public LoadingPage()
        {
            InitializeComponent();
        }

        public LoadingPage(string loadingText)
        {
            InitializeComponent();
            viewModel = new LoadingViewModel();
            viewModel.LoadingText = loadingText;
            BindingContext = viewModel;
        }
    }
}
