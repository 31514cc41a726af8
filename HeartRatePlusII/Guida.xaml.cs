/*
 * Shows a localized help page as HTML inside a web view with a section title over it. The page is
 * built in DrawPage, which OnAppearing calls each time, so the language and colour scheme are read
 * again on every visit. The help file is chosen from the current culture, and its stylesheet name
 * is swapped to match the app's colour setting. OnNavigating sends mailto links to the system
 * instead of the web view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HeartRatePlusII.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Guida : ContentPage
    {
        /// <summary>
        /// Rebuilt on each DrawPage call together with frame and webView, so they only hold the
        /// controls of the latest drawing.
        /// </summary>
        string completePath;
        MyFrame frame;
        WebView webView;

        /// <summary>
        /// The constructor only sets page options; the content is created later in OnAppearing.
        /// </summary>
        public Guida()
        {
            InitializeComponent();
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            NavigationPage.SetHasNavigationBar(this, false);
        }

        void DrawPage()
        {
            try
            {
                AbsoluteLayout absoluto = new AbsoluteLayout { Margin = new Thickness(0, 0, 0, 0) };
                absoluto.Padding = App.layoutPagina();

                if(Device.RuntimePlatform == "Android")
                {
                    BoxView lineTopAndroid = new BoxView { StyleClass = new List<string> { "lineTopAndroid" }, HeightRequest = 1, Margin = new Thickness(-10, 0, -10, 0) };
                    absoluto.Children.Add(lineTopAndroid);
                    // A y of minus the top padding lifts the line out of the padded area to the
                    // layout's top edge, and width 1 with WidthProportional makes it span the full
                    // width at a fixed height of 1.
                    AbsoluteLayout.SetLayoutBounds(lineTopAndroid, new Rectangle(0, -absoluto.Padding.Top, 1, 1));
                    AbsoluteLayout.SetLayoutFlags(lineTopAndroid, AbsoluteLayoutFlags.WidthProportional);
                }


                webView = new TransparentWebView
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                };

                string localResources = DependencyService.Get<IGetVariables>().GetBaseResourcesFolder();
                // English is the fallback: a culture other than it, en, fr or es (for example
                // "de") keeps Help_en.html.
                string helpPage = "Help/Help_en.html";
                completePath = Path.Combine(localResources, helpPage);

                string twoLetterLingua = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                if (twoLetterLingua == "it") {
                    helpPage = "Help/Help_it.html";
                    completePath = Path.Combine(localResources, helpPage);
                }
                else if (twoLetterLingua == "en") {
                    helpPage = "Help/Help_en.html";
                    completePath = Path.Combine(localResources, helpPage);
                }
                else if (twoLetterLingua == "fr") {
                    helpPage = "Help/Help_fr.html";
                    completePath = Path.Combine(localResources, helpPage);
                }
                else if (twoLetterLingua == "es") {
                    helpPage = "Help/Help_es.html";
                    completePath = Path.Combine(localResources, helpPage);
                }


                // On Android the page is looked up by its relative name and resolved against the
                // asset Help folder; on other platforms the full path under the resources folder
                // is used and the base URL is that folder.
                webView.Source = new HtmlWebViewSource
                {
                    BaseUrl = Device.RuntimePlatform == "Android" ? "file:///android_asset/Help/" : Path.Combine(localResources, "Help"),
                    Html = Device.RuntimePlatform == "Android" ? DependencyService.Get<IGetVariables>().GetHtmlPage(helpPage) : DependencyService.Get<IGetVariables>().GetHtmlPage(completePath)
                };
                string nomeCSS = App.combinazioneColori == "nero" ? "StyleSheetDarker.css" : "StyleSheetLighter.css";

                HtmlWebViewSource source = (HtmlWebViewSource)webView.Source;
                // The HTML links StyleSheetDarker.css by default, and that name is replaced only
                // when it is found after the first character.
                int indexDark = source.Html.IndexOf("StyleSheetDarker.css");
                if (indexDark > 0)
                {
                    // 20 is the length of "StyleSheetDarker.css", so exactly that name is removed
                    // before the chosen one is inserted.
                    source.Html = source.Html.Remove(indexDark, 20).Insert(indexDark, nomeCSS);
                }
                webView.Source = source;
                webView.Navigating += OnNavigating;

                frame = new MyFrame()
                {
                    HasShadow = false,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 0, 0),
                    Content = webView
                };
                absoluto.Children.Add(frame);
                AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.HeightProportional | AbsoluteLayoutFlags.WidthProportional);

                Label sezioneGuida = new Label { StyleClass = new List<string> { "FrameTitle", "sfondoLabelSezione" }, Text = " " + AppResource.String65 + " ", FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
                absoluto.Children.Add(sezioneGuida);
                double valoreSottrazioneFrameTitleLabel = 0;
                if (Device.RuntimePlatform == "Android")
                {
                    valoreSottrazioneFrameTitleLabel = -4;
                }
                // A y of minus half the font size puts the title across the frame's top border;
                // for example, font size 18 on Android gives -9 - 4 = -13.
                AbsoluteLayout.SetLayoutBounds(sezioneGuida, new Rectangle(10, -sezioneGuida.FontSize / 2 + valoreSottrazioneFrameTitleLabel, sezioneGuida.Width, sezioneGuida.Height));

                Content = absoluto;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Called for each navigation in the web view; links that do not start with mailto keep
        /// loading normally.
        /// </summary>
        void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            // can't find a better way to handle email calls
            if (e.Url.StartsWith("mailto"))
            {
                Launcher.OpenAsync(new Uri(e.Url));
                // Cancelling stops the web view from trying to load the mailto URL itself after
                // the launcher has taken it.
                e.Cancel = true;
            }
        }
        protected override void OnAppearing()
        {
            // Builds a new layout and web view on each appearance, which also attaches
            // OnNavigating to the new web view.
            DrawPage();
            App.SetStatusBar();
        }
    }
}
