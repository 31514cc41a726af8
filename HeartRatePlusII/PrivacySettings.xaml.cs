/*
 * Shows a privacy page with an HTML text in a web view and two checkboxes for analytics and crash
 * permissions. Each time the page appears, DrawPage lays out the controls, loads the HTML and
 * reads both permissions from SecureStorage. Both choices are stored as the strings "True" or
 * "False". Toggling either checkbox saves it at once, and the analytics one also switches App
 * Center Analytics on or off.
 */
using Microsoft.AppCenter.Analytics;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacySettings : ContentPage
    {
        /// <summary>
        /// Kept as a field so GoBack_Clicked can reload the same HTML that DrawPage built.
        /// </summary>
        HtmlWebViewSource htmlSource = new HtmlWebViewSource();
        public PrivacySettings()
        {
            try
            {
                InitializeComponent();

            }
            catch (System.Exception) { }
        }
        /// <summary>
        /// Flipping IsChecked raises the CheckedChanged handler, so a tap on the label also saves
        /// the new value.
        /// </summary>
        private void TapOnAnalyticsPermissionLabel(object sender, System.EventArgs e)
        {
            AnalyticsPermission.IsChecked = !AnalyticsPermission.IsChecked;
        }
        private void TapOnCrashPermissionLabel(object sender, System.EventArgs e)
        {
            CrashPermission.IsChecked = !CrashPermission.IsChecked;
        }

        private void GoBack_Clicked(object sender, System.EventArgs e)
        {
            // Reassigning the stored source brings the web view back to the privacy text after a
            // link was followed, then scrolls it to the top.
            WebViewer.Source = htmlSource;
            WebViewer.Eval("window.scrollTo(0, 0)");
        }

        private void DrawPage()
        {
            try
            {
                layoutAbs.Padding = App.layoutPagina();
                if (Device.RuntimePlatform == "Android")
                {
                    line.IsVisible = true;
                    AbsoluteLayout.SetLayoutBounds(line, new Rectangle(0, -layoutAbs.Padding.Top, 1, 1));
                }
                labelFrame.Text = " " + HeartRatePlusII.Resources.AppResource.String120 + " ";
                double titleShift = 0;
                if (Device.RuntimePlatform == "Android")
                { titleShift = -4; }
                // Centres the label on the frame's top edge: with FontSize 14 the top is -7, or
                // -11 on Android.
                AbsoluteLayout.SetLayoutBounds(labelFrame, new Rectangle(10, -labelFrame.FontSize / 2 + titleShift, labelFrame.Width, labelFrame.Height));

                htmlSource.Html = HeartRatePlusII.Resources.AppResource.String126.Replace("linkPrivacy", HeartRatePlusII.Resources.AppResource.String125);
                WebViewer.Source = htmlSource;
                Myframe.BorderColor = App.CombinazioneScelta.Cornici;
                // A missing key gives null, which Convert.ToBoolean turns into false (unchecked);
                // a changed value here also fires the save handlers.
                AnalyticsPermission.IsChecked = System.Convert.ToBoolean(SecureStorage.GetAsync("AnalyticsPermission").Result);
                CrashPermission.IsChecked = System.Convert.ToBoolean(SecureStorage.GetAsync("CrashPermission").Result);
            }
            catch (System.Exception) { }
        }

        async void CrashPermission_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            await SecureStorage.SetAsync("CrashPermission",CrashPermission.IsChecked.ToString());
        }
        async void AnalyticsPermission_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            await SecureStorage.SetAsync ("AnalyticsPermission", AnalyticsPermission.IsChecked.ToString());
            await Analytics.SetEnabledAsync(AnalyticsPermission.IsChecked);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            DrawPage();
        }
    }
}
