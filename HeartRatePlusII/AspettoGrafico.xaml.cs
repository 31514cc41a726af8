/*
 * Runs a settings page where the user picks a light or dark colour scheme and a background picture
 * mode (default, custom or none), and shows each choice on screen. Each choice is saved through
 * the IGetVariables dependency service. The constructor reads the saved choices to set labels and
 * picture visibility, wires tap recognizers for two dropdown panels and their options, then calls
 * DrawPage. DrawPage wraps the XAML content in a bordered frame, with a title label, inside an
 * absolute layout. The frame field is created in DrawPage and read by the option handlers and by
 * OnAppearing, so DrawPage must run before any of them. Custom pictures come from a picker, are
 * stored through App, and are read back as a stream whenever the image loads.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using HeartRatePlusII.Resources;
using Microsoft.AppCenter.Crashes;
using System.IO;

namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AspettoGrafico : ContentPage
    {
        /// <summary>
        /// Bordered container built in code by DrawPage; its BorderColor is assigned by hand from
        /// the current colour set's Cornici after every choice and on each appearance.
        /// </summary>
        private MyFrame frame;
        public AspettoGrafico()
        {
            InitializeComponent();

            sceltaChiaro.Text = HeartRatePlusII.Resources.AppResource.String29;
            sceltaScuro.Text = HeartRatePlusII.Resources.AppResource.String30;

            // "bianco" shows the light option text and "nero" the dark one; any other saved value
            // leaves the label text as the XAML set it.
            string CombinazioneColoriScelta = DependencyService.Get<IGetVariables>().GetVariable("CombinazioneColoriScelta");
            if (CombinazioneColoriScelta == "bianco")
            {
                sceltaAspettoGraficoLabel.Text = HeartRatePlusII.Resources.AppResource.String29;
            }
            else if (CombinazioneColoriScelta == "nero")
            {
                sceltaAspettoGraficoLabel.Text = HeartRatePlusII.Resources.AppResource.String30;
            }

            // The header toggles the options panel: while open it uses the "nonEvidenziato"
            // classes and the less icon, and when closed it goes back to "evidenziato" and the
            // more icon.
            TapGestureRecognizer sceltaAspettoGrafico = new TapGestureRecognizer();
            sceltaAspettoGrafico.Tapped += (s, e) =>
            {
                if (panelSceltaAspettoGrafico.IsVisible)
                {
                    panelSceltaAspettoGrafico.IsVisible = false;
                    sceltaAspettoGraficoFrame.@class = new List<string>() { "evidenziato" };
                    sceltaAspettoGraficoLabel.@class = new List<string>() { "evidenziato" };
                    iconDropDown.Source = "more2xblack.png";
                }
                else
                {
                    sceltaAspettoGraficoFrame.@class = new List<string>() { "nonEvidenziato" };
                    sceltaAspettoGraficoLabel.@class = new List<string>() { "nonEvidenziato" };
                    iconDropDown.Source = "less2xwhite.png";
                    panelSceltaAspettoGrafico.IsVisible = true;
                }
            };
            sceltaAspettoGraficoFrame.GestureRecognizers.Add(sceltaAspettoGrafico);

            // The dark option closes the panel the same way the header does, saves "nero", and
            // switches App to the SfondoNero set before restyling and updating the status bar.
            // CombinazioneScelta must be assigned before the frame border reads Cornici from it,
            // or the border keeps the old scheme's colour.
            TapGestureRecognizer sceltaScuroTap = new TapGestureRecognizer();
            sceltaScuroTap.Tapped += (s, e) =>
            {
                sceltaAspettoGraficoLabel.Text = HeartRatePlusII.Resources.AppResource.String30;
                panelSceltaAspettoGrafico.IsVisible = false;
                sceltaAspettoGraficoFrame.@class = new List<string>() { "evidenziato" };
                sceltaAspettoGraficoLabel.@class = new List<string>() { "evidenziato" };
                iconDropDown.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("CombinazioneColoriScelta", "nero");
                App.CombinazioneScelta = App.SfondoNero;
                App.combinazioneColori = "nero";
                App.ApplicaStile();
                App.SetStatusBar();
                frame.BorderColor = App.CombinazioneScelta.Cornici;
            };
            aspettoGraficoScuro.GestureRecognizers.Add(sceltaScuroTap);


            // Mirrors the dark handler with "bianco" and SfondoBianco, so both options leave the
            // saved value, App.combinazioneColori and App.CombinazioneScelta in step.
            TapGestureRecognizer sceltaChiaroTap = new TapGestureRecognizer();
            sceltaChiaroTap.Tapped += (s, e) =>
            {
                sceltaAspettoGraficoLabel.Text = HeartRatePlusII.Resources.AppResource.String29;
                panelSceltaAspettoGrafico.IsVisible = false;
                sceltaAspettoGraficoFrame.@class = new List<string>() { "evidenziato" };
                sceltaAspettoGraficoLabel.@class = new List<string>() { "evidenziato" };
                iconDropDown.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("CombinazioneColoriScelta", "bianco");
                App.CombinazioneScelta = App.SfondoBianco;
                App.combinazioneColori = "bianco";
                App.ApplicaStile();
                App.SetStatusBar();
                frame.BorderColor = App.CombinazioneScelta.Cornici;
            };
            aspettoGraficoChiaro.GestureRecognizers.Add(sceltaChiaroTap);


            sceltaDefault.Text = HeartRatePlusII.Resources.AppResource.String72;
            sceltaCustom.Text = HeartRatePlusII.Resources.AppResource.String73;
            sceltaNone.Text = HeartRatePlusII.Resources.AppResource.String74;
            // All three picture areas start hidden so that at most one is shown; a saved value
            // other than default, custom or none leaves all three hidden.
            DefaultPicture.IsVisible = false;
            CustomPictureArea.IsVisible = false;
            NonePicture.IsVisible = false;

            string ImmagineSfondoScelta = DependencyService.Get<IGetVariables>().GetVariable("ImmagineSfondoScelta");
            if (ImmagineSfondoScelta == "default")
            {
                sceltaImmagineCoerenzaLabel.Text = HeartRatePlusII.Resources.AppResource.String72; 
                DefaultPicture.IsVisible = true;
            }
            else if (ImmagineSfondoScelta == "custom")
            {
                sceltaImmagineCoerenzaLabel.Text = HeartRatePlusII.Resources.AppResource.String73;
                CustomPictureArea.IsVisible = true;
            }
            else if (ImmagineSfondoScelta == "none")
            {
                sceltaImmagineCoerenzaLabel.Text = HeartRatePlusII.Resources.AppResource.String74;
                NonePicture.IsVisible = true;
            }

            
            //Opzioni per Scelta Immagine di Coerenza
            TapGestureRecognizer panelSceltaImmagineCoerenzaTap = new TapGestureRecognizer();
            // Same open and close toggle as the colour panel, applied to the picture panel and its
            // own icon.
            panelSceltaImmagineCoerenzaTap.Tapped += (s, e) =>
            {
                if (panelSceltaImmagineCoerenza.IsVisible)
                {
                    panelSceltaImmagineCoerenza.IsVisible = false;
                    sceltaImmagineCoerenzaFrame.@class = new List<string>() { "evidenziato" };
                    sceltaImmagineCoerenzaLabel.@class = new List<string>() { "evidenziato" };
                    iconDropDownSceltaImmagine.Source = "more2xblack.png";
                }
                else
                {
                    sceltaImmagineCoerenzaFrame.@class = new List<string>() { "nonEvidenziato" };
                    sceltaImmagineCoerenzaLabel.@class = new List<string>() { "nonEvidenziato" };
                    iconDropDownSceltaImmagine.Source = "less2xwhite.png";
                    panelSceltaImmagineCoerenza.IsVisible = true;
                }
            };
            sceltaImmagineCoerenzaFrame.GestureRecognizers.Add(panelSceltaImmagineCoerenzaTap);


            TapGestureRecognizer sceltaImmagineDefaultTap = new TapGestureRecognizer();
            // Saves "default" and shows only DefaultPicture; the scheme is unchanged, so the
            // border is reassigned the same Cornici colour.
            sceltaImmagineDefaultTap.Tapped += (s, e) =>
            {
                sceltaImmagineCoerenzaLabel.Text = HeartRatePlusII.Resources.AppResource.String72;
                panelSceltaImmagineCoerenza.IsVisible = false;
                sceltaImmagineCoerenzaFrame.@class = new List<string>() { "evidenziato" };
                sceltaImmagineCoerenzaLabel.@class = new List<string>() { "evidenziato" };
                iconDropDownSceltaImmagine.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("ImmagineSfondoScelta", "default");
                frame.BorderColor = App.CombinazioneScelta.Cornici;
                DefaultPicture.IsVisible = true;
                CustomPictureArea.IsVisible = false;
                NonePicture.IsVisible = false;
            };
            sceltaImmagineDefault.GestureRecognizers.Add(sceltaImmagineDefaultTap);

            TapGestureRecognizer sceltaImmagineCustomTap = new TapGestureRecognizer();
            // Selecting custom does not pick an image; CustomPictureArea shows whatever
            // UpdateCustomPicture last loaded, and a new image comes through LoadNewCustomPicture.
            sceltaImmagineCustomTap.Tapped += (s, e) =>
            {
                sceltaImmagineCoerenzaLabel.Text = HeartRatePlusII.Resources.AppResource.String73;
                panelSceltaImmagineCoerenza.IsVisible = false;
                sceltaImmagineCoerenzaFrame.@class = new List<string>() { "evidenziato" };
                sceltaImmagineCoerenzaLabel.@class = new List<string>() { "evidenziato" };
                iconDropDownSceltaImmagine.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("ImmagineSfondoScelta", "custom");
                frame.BorderColor = App.CombinazioneScelta.Cornici;
                DefaultPicture.IsVisible = false;
                CustomPictureArea.IsVisible = true;
                NonePicture.IsVisible = false;
            };
            sceltaImmagineCustom.GestureRecognizers.Add(sceltaImmagineCustomTap);


            TapGestureRecognizer sceltaImmagineNoneTap = new TapGestureRecognizer();
            sceltaImmagineNoneTap.Tapped += (s, e) =>
            {
                sceltaImmagineCoerenzaLabel.Text = HeartRatePlusII.Resources.AppResource.String74;
                panelSceltaImmagineCoerenza.IsVisible = false;
                sceltaImmagineCoerenzaFrame.@class = new List<string>() { "evidenziato" };
                sceltaImmagineCoerenzaLabel.@class = new List<string>() { "evidenziato" };
                iconDropDownSceltaImmagine.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("ImmagineSfondoScelta", "none");
                frame.BorderColor = App.CombinazioneScelta.Cornici;
                DefaultPicture.IsVisible = false;
                CustomPictureArea.IsVisible = false;
                NonePicture.IsVisible = true;
            };
            sceltaImmagineNone.GestureRecognizers.Add(sceltaImmagineNoneTap);


            //Richiama InApp per nuovo feature
            TapGestureRecognizer buyInAppTap = new TapGestureRecognizer();
            // Tapping the purchase entry opens the InApp page on the navigation stack.
            buyInAppTap.Tapped += (s, e) =>
            {
                BuyInApp_Clicked();
            };
            BuyInApp.GestureRecognizers.Add(buyInAppTap);

            DrawPage();
        }

        /// <summary>
        /// Because this method is async void, its caller cannot await it or observe an exception
        /// from PushAsync.
        /// </summary>
        private async void BuyInApp_Clicked()
        {
            InApp page = new InApp();
            await Navigation.PushAsync(page);
        }

        /// <summary>
        /// Has an event-handler signature. A stream from the picker is stored and then shown at
        /// once. A null stream with no stored image falls back to default and saves it, so "custom"
        /// is not left saved without a picture. A null stream while an image already exists changes
        /// nothing.
        /// </summary>
        private async void LoadNewCustomPicture(object sender, EventArgs args)
        {
            Stream stream = await DependencyService.Get<IPicturePicker>().GetImageStreamAsync();
            if (stream != null)
            {
                App.SaveCustomImage(stream);
                UpdateCustomPicture();
            }else if (!App.CustomImageExists())
            {
                sceltaImmagineCoerenzaLabel.Text = HeartRatePlusII.Resources.AppResource.String72;
                panelSceltaImmagineCoerenza.IsVisible = false;
                sceltaImmagineCoerenzaFrame.@class = new List<string>() { "evidenziato" };
                sceltaImmagineCoerenzaLabel.@class = new List<string>() { "evidenziato" };
                iconDropDownSceltaImmagine.Source = "more2xblack.png";
                DependencyService.Get<IGetVariables>().SaveVariable("ImmagineSfondoScelta", "default");
                DefaultPicture.IsVisible = true;
                CustomPictureArea.IsVisible = false;
                NonePicture.IsVisible = false;
            }
        }

        private void UpdateCustomPicture()
        {
            // Reads the stored image again, and again each time the source loads it.
            Stream stream = App.ReadCustomImage();
            // The source is replaced only when a stored image can be read; otherwise CustomPicture
            // keeps its previous source.
            if (stream != null)
            {
                this.CustomPicture.Source = ImageSource.FromStream(() => App.ReadCustomImage());
            }
        }

        private void DrawPage()
        {
            try
            {
                // An absolute layout lets the title label sit over the frame's top border instead
                // of being stacked above it.
                var area = new AbsoluteLayout
                {
                    Margin = new Thickness(0, 0, 0, 0)
                };
                // The page padding comes from App.layoutPagina, and the title and Android line
                // offsets below subtract its Top value.
                area.Padding = App.layoutPagina();
                // Aggiunta linea
                if (Device.RuntimePlatform == "Android")
                {
                    var line1 = new BoxView
                    {
                        StyleClass = new List<string> { "lineTopAndroid" },
                        HeightRequest = 1,
                        Margin = new Thickness(-10, 0, -10, 0)
                    };
                    area.Children.Add(line1);
                    // A y of -Padding.Top moves the line up into the padding, to the area's top
                    // edge; with WidthProportional the width of 1 spans the full width, and the
                    // height stays 1 unit.
                    AbsoluteLayout.SetLayoutBounds(line1, new Rectangle(0, -area.Padding.Top, 1, 1));
                    AbsoluteLayout.SetLayoutFlags(line1, AbsoluteLayoutFlags.WidthProportional);
                }
                
                //Cornice contenuto
                frame = new MyFrame { HasShadow = false, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(0, 7, 0, 0 )};
                frame.Content = contenutoXAML;
                area.Children.Add(frame);
                AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(0, 0, 1, 1));
                // SizeProportional makes the width and height of 1 fill the area, while x and y
                // stay absolute at 0.
                AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.SizeProportional);

                //Titolo cornice
                Label labelFrameTitle = new Label { StyleClass = new List<string> { "FrameTitle", "sfondoLabelSezione" }, Text =  " " + AppResource.String3 + " > " + AppResource.String15 + " " };
                // Vertical nudge for the title: -4 on Android and 0 on other platforms.
                double fattoreCorrettivoPlatform = 0;
                labelFrameTitle.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                area.Children.Add(labelFrameTitle);
                if (Device.RuntimePlatform == "Android")
                {
                    fattoreCorrettivoPlatform = -4;
                }
                // Worked example with Padding.Top 10, FontSize 18, Android and frame Margin.Top 7:
                // y = -10 + 18 - 4 - 7 = -3, which places the title across the frame's border.
                // Width and Height are read before layout, when they still hold -1, the value
                // AbsoluteLayout treats as AutoSize.
                AbsoluteLayout.SetLayoutBounds(labelFrameTitle, new Rectangle(10, (0 - area.Padding.Top) + labelFrameTitle.FontSize + fattoreCorrettivoPlatform - frame.Margin.Top, labelFrameTitle.Width, labelFrameTitle.Height));
                this.Content = area;
            }
            catch (Exception e)
            {
                // Errors are logged to App Center with the message and location and are not
                // rethrown, so the page still opens.
                Dictionary<string, string> errorAppCenterLog = new Dictionary<string, string>
                    {{ "Message", e.Message },{ "Where", "AspettoGrafico DrawPage" }};
                Crashes.TrackError(e, errorAppCenterLog);
            }
        }

        protected override void OnAppearing()
        {
            // Convert.ToBoolean accepts "True" or "False" in any case and returns false for null;
            // once the feature is bought, the purchase entry is hidden.
            if (Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("immagineMotivazionaleFeature")))
            {
                BuyInApp.IsVisible = false;
            }
            // Reloads the picture and reapplies the border colour and status bar on each
            // appearance, so changes made while another page was shown are reflected when the user
            // returns.
            UpdateCustomPicture();
            frame.BorderColor = App.CombinazioneScelta.Cornici;
            App.SetStatusBar();
        }
    }
}
