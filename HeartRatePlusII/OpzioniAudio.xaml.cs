/*
 * A settings page for two on/off audio options, each shown as a dropdown. Tapping an option's
 * header frame shows or hides its choice panel and swaps the highlight style classes and arrow
 * icon. Tapping a choice writes "True" or "False" through the IGetVariables dependency service,
 * updates the header text and collapses the panel. The constructor applies the collapsed,
 * highlighted look and calls Init once to read the stored values and attach every tap handler.
 * OnAppearing then rebuilds the outer layout with DrawPage on each appearance, before it touches
 * the frame.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using HeartRatePlusII.Resources;

namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OpzioniAudio : ContentPage
	{
		/// <summary>
		/// Created anew by DrawPage on each appearance; OnAppearing reads it only after DrawPage
		/// has run, so it is never null there.
		/// </summary>
		private MyFrame frame;

		public OpzioniAudio ()
		{
			InitializeComponent ();
			On<iOS>().SetUseSafeArea(true);
			main.Padding = App.layoutPagina ();
			List<string> SelectedLabel = new List<string> ();
			SelectedLabel.Add ("evidenziato");
			// One list instance is shared by all four elements; this is the same collapsed,
			// highlighted state the tap handlers restore.
			sceltaSuonaBattitoFrame.@class = SelectedLabel;
			sceltaSuonaBattitoLabel.@class = SelectedLabel;
			sceltaSuonoGuidaFrame.@class = SelectedLabel;
			sceltaSuonoGuidaLabel.@class = SelectedLabel;
			iconDropDownSuonaBattito.Source = "more2xblack.png";
			Init();

        }
		
		void DrawPage()
		{
            AbsoluteLayout absoluteLayout = new AbsoluteLayout
            {
                Padding = new Thickness(10, 14, 10, 10),
				Margin = new Thickness(0,0,0,0)
            };

			// Android alone gets a one-pixel line. Y is set to minus the top padding so the line
			// sits on the layout's top edge, and a width proportion of 1 spans the full width.
			if (Device.RuntimePlatform == "Android") {
                BoxView lineTop = new BoxView
                {
                    StyleClass = new string[] { "lineTopAndroid" },
                    HeightRequest = 1,
					Margin = new Thickness(-10,0,-10,0),
                };
                absoluteLayout.Children.Add(lineTop);

                AbsoluteLayout.SetLayoutBounds(lineTop,
                    new Rectangle(0, -absoluteLayout.Padding.Top, 1, 1));
                AbsoluteLayout.SetLayoutFlags(lineTop,
                AbsoluteLayoutFlags.WidthProportional);
            }

			frame = new MyFrame {
						HasShadow = false,
						VerticalOptions = LayoutOptions.FillAndExpand,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Margin = new Thickness(0,7,0,0),
				};
			// The XAML-defined content is moved into the new frame on every call, since DrawPage
			// builds a fresh layout and frame each time the page appears.
			frame.Content = contenutoXAML;

            absoluteLayout.Children.Add(frame);

            AbsoluteLayout.SetLayoutBounds(frame,
                new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(frame,
            AbsoluteLayoutFlags.WidthProportional| AbsoluteLayoutFlags.HeightProportional);

            Label lbl = new Label();
			lbl.StyleClass =  new string[] { "FrameTitle", "sfondoLabelSezione" };
			// Title built from two resource strings joined by " > ", padded with a space on each
			// side.
			lbl.Text = " " + AppResource.String3 + " > " + AppResource.String49 + " ";
			lbl.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

            absoluteLayout.Children.Add(lbl);
            double marginTop = 0;

            if (Device.RuntimePlatform == "Android")
            {
                marginTop = -4;
            }

            // Width and height are read before any layout pass, when a view reports -1, and
            // AbsoluteLayout treats -1 as auto-size. Worked example with a font size of 14 on
            // Android: y = -14 - 7 + 14 - 4 = -11, which lifts the title above the frame's top
            // edge.
            AbsoluteLayout.SetLayoutBounds(lbl,
                new Rectangle(10, -absoluteLayout.Padding.Top - frame.Margin.Top + lbl.FontSize+ marginTop, lbl.Width, lbl.Height));

            Content = absoluteLayout;
		}

		void Init()
		{
			// Suona battito
			if (Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("suonaBattito")))
			{
				sceltaSuonaBattitoLabel.Text = AppResource.String81;
			}
			else
			{
				sceltaSuonaBattitoLabel.Text = AppResource.String82;
			}

			var panelBattitoTap = new TapGestureRecognizer();
			// Toggle: an open panel is hidden with the highlighted style and down icon restored; a
			// closed panel gets the non-highlighted style and the other icon, then is shown.
			panelBattitoTap.Tapped += (s, e) =>
			{
				if (panelSceltaSuonoBattito.IsVisible)
				{
					panelSceltaSuonoBattito.IsVisible = false;
					List<string> SelectedLabel = new List<string>();
					SelectedLabel.Add("evidenziato");
					sceltaSuonaBattitoFrame.@class = SelectedLabel;
					sceltaSuonaBattitoLabel.@class = SelectedLabel;
					iconDropDownSuonaBattito.Source = "more2xblack.png";
				}
				else
				{
					List<string> NotSelectedLabel = new List<string>();
					NotSelectedLabel.Add("nonEvidenziato");
					sceltaSuonaBattitoFrame.@class = NotSelectedLabel;
					sceltaSuonaBattitoLabel.@class = NotSelectedLabel;
					iconDropDownSuonaBattito.Source = "less2xwhite.png";
					panelSceltaSuonoBattito.IsVisible = true;
				}                    
            };
			sceltaSuonaBattitoFrame.GestureRecognizers.Add(panelBattitoTap);

			var onSound = new TapGestureRecognizer();
			// Choosing "on" sets the header text, restores the collapsed look and persists "True".
			// It is saved as text so the Convert.ToBoolean read above can parse it on the next
			// load.
			onSound.Tapped += (s, e) =>
			{
				sceltaSuonaBattitoLabel.Text = AppResource.String81;
				panelSceltaSuonoBattito.IsVisible = false;
				List<string> SelectedLabel = new List<string>();
				SelectedLabel.Add("evidenziato");
				sceltaSuonaBattitoFrame.@class = SelectedLabel;
				sceltaSuonaBattitoLabel.@class = SelectedLabel;
				iconDropDownSuonaBattito.Source = "more2xblack.png";
				DependencyService.Get<IGetVariables>().SaveVariable("suonaBattito", "True");
			};
			onSuonaBattito.GestureRecognizers.Add(onSound);

			var offSound = new TapGestureRecognizer();
			// Mirror of the "on" handler, persisting "False" and showing the other resource
			// string.
			offSound.Tapped += (s, e) =>
			{
				sceltaSuonaBattitoLabel.Text = AppResource.String82;
				panelSceltaSuonoBattito.IsVisible = false;
				List<string> SelectedLabel = new List<string>();
				SelectedLabel.Add("evidenziato");
				sceltaSuonaBattitoFrame.@class = SelectedLabel;
				sceltaSuonaBattitoLabel.@class = SelectedLabel;
				iconDropDownSuonaBattito.Source = "more2xblack.png";
				DependencyService.Get<IGetVariables>().SaveVariable("suonaBattito", "False");
			};
			offSuonaBattito.GestureRecognizers.Add(offSound);

			// Suona feedback guida
			if (Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("suonoGuida")))
			{
				sceltaSuonoGuidaLabel.Text = AppResource.String81;
			}
			else
			{
				sceltaSuonoGuidaLabel.Text = AppResource.String82;
			}

			var panelSuonoGuidaTap = new TapGestureRecognizer();
			// Same toggle logic as the first dropdown, applied to the second option's panel,
			// frame, label and icon.
			panelSuonoGuidaTap.Tapped += (s, e) =>
			{
				if (panelSceltaSuonoGuida.IsVisible)
				{
					panelSceltaSuonoGuida.IsVisible = false;
					List<string> SelectedLabel = new List<string>();
					SelectedLabel.Add("evidenziato");
					sceltaSuonoGuidaFrame.@class = SelectedLabel;
					sceltaSuonoGuidaLabel.@class = SelectedLabel;
					iconDropDownSuonoGuida.Source = "more2xblack.png";
				}
				else
				{
					List<string> NotSelectedLabel = new List<string>();
					NotSelectedLabel.Add("nonEvidenziato");
					sceltaSuonoGuidaFrame.@class = NotSelectedLabel;
					sceltaSuonoGuidaLabel.@class = NotSelectedLabel;
					iconDropDownSuonoGuida.Source = "less2xwhite.png";
					panelSceltaSuonoGuida.IsVisible = true;
				}                  
            };
			sceltaSuonoGuidaFrame.GestureRecognizers.Add(panelSuonoGuidaTap);

			var onSoundGuida = new TapGestureRecognizer();
			onSoundGuida.Tapped += (s, e) =>
			{
				sceltaSuonoGuidaLabel.Text = AppResource.String81;
				panelSceltaSuonoGuida.IsVisible = false;
				List<string> SelectedLabel = new List<string>();
				SelectedLabel.Add("evidenziato");
				sceltaSuonoGuidaFrame.@class = SelectedLabel;
				sceltaSuonoGuidaLabel.@class = SelectedLabel;
				iconDropDownSuonoGuida.Source = "more2xblack.png";
				DependencyService.Get<IGetVariables>().SaveVariable("suonoGuida", "True");
			};
			onSuonoGuida.GestureRecognizers.Add(onSoundGuida);

			var offSoundGuida = new TapGestureRecognizer();
			offSoundGuida.Tapped += (s, e) =>
			{
				sceltaSuonoGuidaLabel.Text = AppResource.String82;
				panelSceltaSuonoGuida.IsVisible = false;
				List<string> SelectedLabel = new List<string>();
				SelectedLabel.Add("evidenziato");
				sceltaSuonoGuidaFrame.@class = SelectedLabel;
				sceltaSuonoGuidaLabel.@class = SelectedLabel;
				iconDropDownSuonoGuida.Source = "more2xblack.png";
				DependencyService.Get<IGetVariables>().SaveVariable("suonoGuida", "False");
			};
			offSuonoGuida.GestureRecognizers.Add(offSoundGuida);

			var gestureRegBuyInApp = new TapGestureRecognizer();
			gestureRegBuyInApp.Tapped += (s, e) => {
				BuyInApp_Clicked();
			};
			BuyInApp.GestureRecognizers.Add(gestureRegBuyInApp);
		}

		/// <summary>
		/// async void, so the tap handler starts navigation without awaiting it, and an exception
		/// thrown while pushing the page is not caught by the caller.
		/// </summary>
		async void BuyInApp_Clicked()
		{
			InApp pagina = new InApp();
			await Navigation.PushAsync(pagina);
			return;
		}

		protected override void OnAppearing()
		{
			DrawPage();
			// If the stored flag parses as true, the purchase entry is hidden. It is never made
			// visible again here, so it only stays visible as set in XAML.
			if (Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("guidaAudioFeature")))
            {
				BuyInApp.IsVisible = false;
            }
			// A border colour from the chosen colour scheme is applied on platforms other than
			// Android.
			if (Device.RuntimePlatform != "Android")
			{
				frame.BorderColor = App.CombinazioneScelta.Cornici;
			}
			App.SetStatusBar();
		}
	}
}
