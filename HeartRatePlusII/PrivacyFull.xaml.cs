/*
 * Shows privacy text in a web view and records the user's consent choices when the page is closed.
 * The HTML is built once in the constructor, and three tap handlers toggle the checkboxes. Closing
 * goes ahead only when PrivacyRead is checked: it stores both permission flags and
 * App.PrivacyVersion in SecureStorage, turns Analytics on or off, and replaces the main page.
 * Otherwise an alert is shown and the page stays open.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using HeartRatePlusII.Resources;
using Xamarin.Essentials;
using Microsoft.AppCenter.Analytics;
namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyFull : ContentPage
    {
        /// <summary>
        /// Kept as a field so GoBack_Clicked can reassign the same source and restore the original
        /// HTML after the web view has navigated elsewhere.
        /// </summary>
        HtmlWebViewSource htmlSource = new HtmlWebViewSource();
        public PrivacyFull()
        {
            InitializeComponent();
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), true);
            NavigationPage.SetHasNavigationBar(this, false);
            // Every "linkPrivacy" placeholder in the HTML resource is swapped for the text of
            // another resource string.
            htmlSource.Html = AppResource.String126.Replace("linkPrivacy", AppResource.String125);
            WebViewer.Source = htmlSource;
        }
        private async void ClosePage(object sender, EventArgs args)
        {
            try
            {
                if (PrivacyRead.IsChecked)
                {
                    // bool.ToString stores these flags as "True" or "False".
                    await SecureStorage.SetAsync("AnalyticsPermission", AnalyticsPermission.IsChecked.ToString());
                    await SecureStorage.SetAsync("CrashPermission", CrashPermission.IsChecked.ToString());
                    // Stores the current version string rather than a plain flag.
                    await SecureStorage.SetAsync("PrivacyRead", App.PrivacyVersion);
                    await Analytics.SetEnabledAsync(AnalyticsPermission.IsChecked);
                    // Replacing MainPage discards this page instead of pushing onto the navigation
                    // stack.
                    Application.Current.MainPage = new TabbedMainPage();
                }
                else
                {
                    await DisplayAlert(AppResource.String76, AppResource.String127, AppResource.String100);
                }
            }
            catch (Exception)
            {
            }
        }

        private void GoBack_Clicked(object sender, System.EventArgs e)
        {
            WebViewer.Source = htmlSource;
            // Scrolls back to the top after the HTML is reloaded.
            WebViewer.Eval("window.scrollTo(0, 0)");
        }

        private void TapGestureRecognizer_Tapped_AnalyticsPermission(object sender, EventArgs e)
        {
            AnalyticsPermission.IsChecked = !AnalyticsPermission.IsChecked;
        }

        private void TapGestureRecognizer_Tapped_CrashPermission(object sender, EventArgs e)
        {
            CrashPermission.IsChecked = !CrashPermission.IsChecked;
        }

        private void TapGestureRecognizer_Tapped_PrivacyRead(object sender, EventArgs e)
        {
            PrivacyRead.IsChecked = !PrivacyRead.IsChecked;
        }
    }
}
