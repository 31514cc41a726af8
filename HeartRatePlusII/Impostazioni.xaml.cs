/*
 * Runs the settings page. The constructor hooks five switches to handlers that store each state as
 * a "True"/"False" string through IGetVariables. DrawPage wraps the XAML grid in a bordered frame
 * with a title that overlaps its top edge. InitPage fills in the breathing-cycle summary and
 * attaches tap handlers that push the sub-pages. Each time the page appears, OnAppearing calls
 * UpdatePage, which rereads the stored settings and rewrites the summary labels and switches, so
 * choices made on a pushed sub-page show when the user comes back.
 */
using System;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Plugin.LocalNotification;
using HeartRatePlusII.Resources;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace HeartRatePlusII
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Impostazioni : ContentPage
	{
        /// <summary>
        /// Colour-scheme key last read by UpdatePage; only "nero" and "bianco" change the
        /// appearance summary.
        /// </summary>
        private String combinazioneColori;
        /// <summary>
        /// Bordered container created by DrawPage. OnAppearing sets its border colour, so it must
        /// already exist by then.
        /// </summary>
        MyFrame frame;

        public Impostazioni ()
		{
			InitializeComponent ();
            AbsoluteLayout main = new AbsoluteLayout
            {
                Margin = new Thickness(0, 0, 0, 0)
            };


            // Sets the text that the back button of pages pushed from here shows on iOS.
            NavigationPage.SetBackButtonTitle(this, AppResource.impostazioni);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), true);
            // The system navigation bar is hidden; DrawPage draws the page's own title label
            // instead.
            NavigationPage.SetHasNavigationBar(this, false);
            main.Padding = App.layoutPagina();



            labelVersione.Text = App.versione;



            // These handlers are attached before OnAppearing runs UpdatePage. When a stored value
            // differs from a switch's current state, assigning IsToggled there fires the handler,
            // which writes back the same value it just read.
            telecamera.Toggled += Telecamera_Toggled;

            bluetooth.Toggled += Bluetooth_Toggled;

            audio.Toggled += Audio_Toggled;

            noBattiti.Toggled += NoBattiti_Toggled;
            immagineMotivazionaleFeature.Toggled += immagineMotivazionaleFeature_Toggled;


            // Both run once per instance. DrawPage creates the frame field, and InitPage only
            // needs the XAML-named views, which DrawPage re-parents but does not replace.
            DrawPage();
            InitPage();

        }

        /// <summary>
        /// Gives the breathing-cycle label its first text and makes each summary row tappable. An
        /// unknown cycle name leaves the label as the XAML set it.
        /// </summary>
        private void InitPage()
        {

            String cicloRespiro = DependencyService.Get<IGetVariables>().GetCicloRespiro();

            if (cicloRespiro == "Relax")
            {
                sceltaRespiro.Text = AppResource.opzionerelax + " :  24% 4% 48% 24%";
            }
            else if (cicloRespiro == "Energia")
            {
                sceltaRespiro.Text = AppResource.opzioneenergia + " :  35% 24% 35% 6%";
            }
            else if (cicloRespiro == "Bilanciato")
            {
                sceltaRespiro.Text = AppResource.opzionebilanciato + " 1 :  40% 10% 40% 10%";
            }
            else if (cicloRespiro == "Bilanciato2")
            {
                sceltaRespiro.Text = AppResource.opzionebilanciato + "2 :  50% 0% 50% 0%";
            }
            else if (cicloRespiro == "Personalizzato")
            {
                // The custom cycle must return at least four percentages (inhale, pause, exhale,
                // pause), otherwise indexing throws. For example, [40, 10, 40, 10] becomes "label
                // : 40% 10% 40% 10%".
                int[] percentuali = DependencyService.Get<IGetVariables>().GetCicloRespiroPersonalizzato();
                int ins = percentuali[0];
                int pausaIns = percentuali[1];
                int esp = percentuali[2];
                int pausaEsp = percentuali[3];
                sceltaRespiro.Text = AppResource.personalizzato + " : " + ins + "% " + pausaIns + "% " + esp + "% " + pausaEsp + "%";
            }





            // Each row gets its own recognizer, because a recognizer's Tapped event runs one
            // handler per row here. The lambdas discard sender and args and call async void
            // methods that push the next page.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) => {
                TipoRespiro_Clicked();
            };
            tipoRespiro.GestureRecognizers.Add(tapGestureRecognizer);



            var tapGestureRecognizer1 = new TapGestureRecognizer();
            tapGestureRecognizer1.Tapped += (s, e) => {
                TipoSensore_Clicked();
            };
            tipoSensore.GestureRecognizers.Add(tapGestureRecognizer1);



            var tapGestureRecognizer2 = new TapGestureRecognizer();
            tapGestureRecognizer2.Tapped += (s, e) => {
                Aspetto_Clicked();
            };
            aspettoGrafico.GestureRecognizers.Add(tapGestureRecognizer2);




            var tapGestureRecognizer3 = new TapGestureRecognizer();
            tapGestureRecognizer3.Tapped += (s, e) => {
                Audio_Clicked();
            };
            opzioniAudio.GestureRecognizers.Add(tapGestureRecognizer3);




            var tapGestureRecognizer4 = new TapGestureRecognizer();
            tapGestureRecognizer4.Tapped += (s, e) => {
                Promemoria_Clicked();
            };
            promemoria.GestureRecognizers.Add(tapGestureRecognizer4);




            var tapGestureRecognizer5 = new TapGestureRecognizer();
            tapGestureRecognizer5.Tapped += (s, e) => {
                Privacy_Clicked();
            };
            Privacy.GestureRecognizers.Add(tapGestureRecognizer5);





            var tapGestureRecognizer6 = new TapGestureRecognizer();
            tapGestureRecognizer6.Tapped += (s, e) => {
                Aquisti_ClickedAsync();
            };
            Aquisti.GestureRecognizers.Add(tapGestureRecognizer6);

        }

        /// <summary>
        /// Replaces the page content with an AbsoluteLayout that holds an optional Android top
        /// line, the frame around the XAML grid, and a title label placed over the frame's top
        /// border.
        /// </summary>
        private void DrawPage()
        {
            AbsoluteLayout main = new AbsoluteLayout
            {
                Margin = new Thickness(0, 0, 0, 0)
            };
            main.Padding = App.layoutPagina();


            if (Device.RuntimePlatform == "Android")
            {
                BoxView lineTop = new BoxView { StyleClass = new[] { "lineTopAndroid" }, HeightRequest = 1 };
                lineTop.Margin = new Thickness(-10, 0, -10, 0);
                main.Children.Add(lineTop);
                // The y value of -Padding.Top puts the line above the padding, at the layout's
                // real top edge. With WidthProportional, a width of 1 means full width, while a
                // height of 1 stays one unit tall.
                AbsoluteLayout.SetLayoutBounds(lineTop, new Rectangle(0, -main.Padding.Top, 1, 1));
                AbsoluteLayout.SetLayoutFlags(lineTop, AbsoluteLayoutFlags.WidthProportional);
            }





            frame = new MyFrame
            {
                HasShadow = false,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0)
            };


            // Moves the XAML-defined grid into the frame. Once Content is replaced below, the grid
            // is reachable only through the frame.
            frame.Content = contenutoXAML;
            main.Children.Add(frame);
            AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(0, 0, 1, 1));
            // SizeProportional with 1,1 fills the layout, while the position 0,0 stays absolute.
            AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.SizeProportional);






            Label headerLabel2 = new Label { StyleClass = new[] { "FrameTitle", "sfondoLabelSezione" }, Text = " " + AppResource.impostazioni + " ", FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };

            main.Children.Add(headerLabel2);
            double adjusted = 0;
            if (Device.RuntimePlatform == "Android")
            {
                adjusted = -4;
            }
            // At this point the label has not been measured, so Width and Height are still -1,
            // which AbsoluteLayout treats as auto-size. A y of minus half the font size centres
            // the text on the frame's border. For example, with font size 18 the label sits at y =
            // -9 on iOS and -13 on Android.
            AbsoluteLayout.SetLayoutBounds(headerLabel2, new Rectangle(10, -headerLabel2.FontSize / 2 + adjusted, headerLabel2.Width, headerLabel2.Height));



            Content = main;



        }



        /// <summary>
        /// Pushes the in-app purchase page.
        /// </summary>
        private async void Aquisti_ClickedAsync()
        {
            InApp in1 = new InApp();
            await Navigation.PushAsync(in1);
        }

        /// <summary>
        /// Stores the switch state as the string "True" or "False". UpdatePage reads it back with
        /// Convert.ToBoolean, which parses those strings without regard to case. The four handlers
        /// below follow the same pattern, each with its own key.
        /// </summary>
        private void NoBattiti_Toggled(object sender, ToggledEventArgs e)
        {
            if (e.Value == true)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("noBattiti", "True");
            }
            else
            {
                DependencyService.Get<IGetVariables>().SaveVariable("noBattiti", "False");
            }
        }

        private void Audio_Toggled(object sender, ToggledEventArgs e)
        {
            if (e.Value == true)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("guidaAudioFeature", "True");
            }
            else
            {
                DependencyService.Get<IGetVariables>().SaveVariable("guidaAudioFeature", "False");
            }
        }

        private void Bluetooth_Toggled(object sender, ToggledEventArgs e)
        {
            if (e.Value == true)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("bluetoothFeature", "True");
            }
            else
            {
                DependencyService.Get<IGetVariables>().SaveVariable("bluetoothFeature", "False");
            }
        }

        private void Telecamera_Toggled(object sender, ToggledEventArgs e)
        {
            if (e.Value == true)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("cameraFeature", "True");
            }
            else
            {
                DependencyService.Get<IGetVariables>().SaveVariable("cameraFeature", "False");
            }
        }

        private void immagineMotivazionaleFeature_Toggled(object sender, ToggledEventArgs e)
        {
            if (e.Value == true)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("immagineMotivazionaleFeature", "True");
            }
            else
            {
                DependencyService.Get<IGetVariables>().SaveVariable("immagineMotivazionaleFeature", "False");
            }
        }

        /// <summary>
        /// Each of the following tap handlers pushes a new instance of its sub-page. On return,
        /// OnAppearing refreshes the summaries those pages affect.
        /// </summary>
        private async void Aspetto_Clicked()
        {
            AspettoGrafico ag = new AspettoGrafico();
            await Navigation.PushAsync(ag);
        }

        private async void TipoRespiro_Clicked()
        {
            TipoRespiro pagina = new TipoRespiro();
            await Navigation.PushAsync(pagina);
        }

        private async void TipoSensore_Clicked()
        {
            TipoSensore pagina = new TipoSensore();
            await Navigation.PushAsync(pagina);
        }
        private async void Audio_Clicked()
        {
            OpzioniAudio pagina = new OpzioniAudio();
            await Navigation.PushAsync(pagina);
        }

        /// <summary>
        /// The reminders page opens only if the app is registered for notifications. Otherwise the
        /// user is asked, and on a yes answer is sent to the system app settings to grant
        /// permission; nothing else happens on a no.
        /// </summary>
        private async void Promemoria_Clicked()
        {
            if (DependencyService.Get<INotificationsInterface>().registeredForNotifications())
            {
                HeartRatePlusII.Promemoria pagina = new HeartRatePlusII.Promemoria();
                await Navigation.PushAsync(pagina);
            }
            else
            {
                var answer = await DisplayAlert(AppResource.allertalodovraigirare, AppResource.alleerta, AppResource.yes, AppResource.no);
                if (answer == true)
                {
                    DependencyService.Get<IAppSettingsHelper>().OpenAppSettings();
                }
            }
        }

        /// <summary>
        /// Any exception from building or pushing the privacy page is caught, so the tap then has
        /// no visible effect.
        /// </summary>
        private async void Privacy_Clicked()
        {
            try
            {
                PrivacySettings pagina = new PrivacySettings();
                await Navigation.PushAsync(pagina);

            }
            catch (Exception p)
            {
            }
        }



        /// <summary>
        /// Rebuilds every summary label and switch from stored settings. It runs on each appearance
        /// so that it reflects edits made on sub-pages. A missing key reaches Convert as null:
        /// ToBoolean gives false and ToInt16 gives 0. Any other non-parsable string throws a
        /// FormatException.
        /// </summary>
        protected void UpdatePage()
        {
            String cicloRespiro = DependencyService.Get<IGetVariables>().GetCicloRespiro();

            if (cicloRespiro == "Relax")
            {
                sceltaRespiro.Text = AppResource.opzionerelax + " :  24% 4% 48% 24%";
            }
            else if (cicloRespiro == "Energia")
            {
                sceltaRespiro.Text = AppResource.opzioneenergia + " :  35% 24% 35% 6%";
            }
            else if (cicloRespiro == "Bilanciato")
            {
                sceltaRespiro.Text = AppResource.opzionebilanciato + " 1 :  40% 10% 40% 10%";
            }
            else if (cicloRespiro == "Bilanciato2")
            {
                sceltaRespiro.Text = AppResource.opzionebilanciato + " 2 :  50% 0% 50% 0%";
            }
            else if (cicloRespiro == "Personalizzato")
            {
                int[] percentuali = DependencyService.Get<IGetVariables>().GetCicloRespiroPersonalizzato();
                int ins = percentuali[0];
                int pausaIns = percentuali[1];
                int esp = percentuali[2];
                int pausaEsp = percentuali[3];
                sceltaRespiro.Text = AppResource.personalizzato + " : " + ins + "% " + pausaIns + "% " + esp + "% " + pausaEsp + "%";
            }

            // Sensor summary: the camera choice adds the flash state. An unrecognised sensor type
            // leaves the previous text in place.
            String tipoSensoreA = DependencyService.Get<IGetVariables>().GetVariable("tipoSensoreAttivo");
            String statoFlash = DependencyService.Get<IGetVariables>().GetVariable("statoFlash");
            if (tipoSensoreA == "camera")
            {
                sceltaSensore.Text = AppResource.scelta1;
                if (statoFlash == "True")
                {
                    sceltaSensore.Text = sceltaSensore.Text + ", " + AppResource.flash + " " + AppResource.yes;
                }
                else
                {
                    sceltaSensore.Text = sceltaSensore.Text + ", " + AppResource.flash + " " + AppResource.no;
                }
            }
            else if (tipoSensoreA == "bluetooth")
            {
                sceltaSensore.Text = AppResource.scelta2;
            }

            combinazioneColori = DependencyService.Get<IGetVariables>().GetVariable("CombinazioneColoriScelta");
            if (combinazioneColori == "nero")
            {
                sceltaAspetto.Text = AppResource.bluTitolo;
            }
            else if (combinazioneColori == "bianco")
            {
                sceltaAspetto.Text = AppResource.bianco;
            }

            // The background-image choice is appended to whatever the colour step left in
            // sceltaAspetto.
            String immagineSfondoScelta = DependencyService.Get<IGetVariables>().GetVariable("ImmagineSfondoScelta");
            if (immagineSfondoScelta == "default")
            {
                sceltaAspetto.Text = sceltaAspetto.Text + ", " + AppResource.predefinita;
            }
            else if (immagineSfondoScelta == "custom")
            {
                sceltaAspetto.Text = sceltaAspetto.Text + ", " + AppResource.personalizzata;
            }
            else if (immagineSfondoScelta == "none")
            {
                sceltaAspetto.Text = sceltaAspetto.Text + ", " + AppResource.nessunaImmagine;
            }


            // The audio summary is built as "heartbeat sound yes/no, audio guide yes/no" from two
            // separate boolean keys.
            Boolean suonaBattito = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("suonaBattito"));
            sceltaOpzioniAudio.Text = AppResource.rumoreBattito + " ";
            if (suonaBattito == true)
            {
                sceltaOpzioniAudio.Text += AppResource.yes;
            }
            else
            {
                sceltaOpzioniAudio.Text += AppResource.no;
            }
            Boolean suonoGuida = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("suonoGuida"));
            sceltaOpzioniAudio.Text = sceltaOpzioniAudio.Text + ", " + AppResource.guidaAudio + " ";
            if (suonoGuida == true)
            {
                sceltaOpzioniAudio.Text += AppResource.yes;
            }
            else
            {
                sceltaOpzioniAudio.Text += AppResource.no;
            }


            // Cleared first so that the three reminder checks can each append their own time.
            sceltaPromemoria.Text = "";

            Boolean alarm1 = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("remaider1"));
            // Hours and minutes are parsed even when the reminder is off, so they must be numeric
            // or empty. An enabled reminder at 7 and 5 appends "07:05 ".
            Int16 Ts1Hours = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts1Hours"));
            Int16 Ts1Minutes = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts1Minutes"));
            if (alarm1 == true)
            {
                sceltaPromemoria.Text = Ts1Hours.ToString("00") + ":" + Ts1Minutes.ToString("00") + " ";
            }

            Boolean alarm2 = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("remaider2"));
            Int16 Ts2Hours = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts2Hours"));
            Int16 Ts2Minutes = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts2Minutes"));
            if (alarm2 == true)
            {
                sceltaPromemoria.Text = sceltaPromemoria.Text + Ts2Hours.ToString("00") + ":" + Ts2Minutes.ToString("00") + " ";
            }

            Boolean alarm3 = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("remaider3"));
            Int16 Ts3Hours = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts3Hours"));
            Int16 Ts3Minutes = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts3Minutes"));
            if (alarm3 == true)
            {
                sceltaPromemoria.Text = sceltaPromemoria.Text + Ts3Hours.ToString("00") + ":" + Ts3Minutes.ToString("00") + " ";
            }


            // The label still being empty means no reminder was enabled, so the disabled text is
            // shown instead.
            if (sceltaPromemoria.Text == "")
            {
                sceltaPromemoria.Text = AppResource.disabilitato;
            }



            // Restores each switch from its stored "True"/"False" key. A missing key turns the
            // switch off.
            telecamera.IsToggled = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("cameraFeature"));

            bluetooth.IsToggled = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("bluetoothFeature"));

            audio.IsToggled = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("guidaAudioFeature"));

            immagineMotivazionaleFeature.IsToggled = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("immagineMotivazionaleFeature"));

            noBattiti.IsToggled = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("noBattiti"));
        }

        /// <summary>
        /// UpdatePage runs before the border colour and status bar are applied. The frame border
        /// follows the chosen colour scheme on every platform except Android, which is left
        /// unchanged here.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            UpdatePage();
            if (Device.RuntimePlatform != "Android")
            {
                frame.BorderColor = App.CombinazioneScelta.Cornici;

            }
            App.SetStatusBar();
        }


        private void Crash_Clicked(object sender, EventArgs e)
        {
        }
    }
}
