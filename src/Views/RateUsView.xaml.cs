/*
 * Popup asking the user to rate the app; either button dismisses it with animation and then sets
 * Settings.IsRated to true.
 */
using EvraLor.Helpers;
using Rg.Plugins.Popup.Pages;
using Plugin.StoreReview;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RateUsView : PopupPage
	{	
		public RateUsView ()
		{
			InitializeComponent ();
		}

	    private async void btnRateUs_OnClicked(object sender, EventArgs e)
	    {
		    // Opens the store review page for this package identifier before the popup is popped.
		    CrossStoreReview.Current.OpenStoreReviewPage("com.garvevex.EvraLor");
		    await PopupNavigation.Instance.PopAsync(true);
		    Settings.IsRated = true;
        }

        private async void btnNoThanks_OnClicked(object sender, EventArgs e)
        {
	        await PopupNavigation.Instance.PopAsync(true);
	        // Declining sets the same IsRated flag as rating does.
	        Settings.IsRated = true;
        }
    }
}
