/*
 * Shows a page for picking one of five breathing cycles and highlights the chosen row. The
 * constructor reads the saved cycle name from the platform `IGetVariables` service and highlights
 * the matching block, label and period. It then gives each block a tap handler. Each handler
 * clears every highlight through `rimuoviEvidenziazioni`, highlights its own row, stores the
 * cycle's percentages in `App.tipoRespoiroSelezionato`, saves the cycle name and recolors the
 * frame border. `DrawPage` wraps the XAML content in a `MyFrame` inside a new `AbsoluteLayout` and
 * sets it as the page content, and `OnAppearing` refreshes the custom percentages.
 */
using System;
using System.Collections.Generic;

using HeartRatePlusII.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HeartRatePlusII
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TipoRespiro : ContentPage
	{
		/// <summary>
		/// Built by `DrawPage` at the end of the constructor, so it exists before any tap handler
		/// or `OnAppearing` reads it; on Android a new instance replaces it each time the page
		/// appears.
		/// </summary>
		MyFrame frame;
		/// <summary>
		/// One-element lists assigned to `StyleClass`; the same list instance is shared by every
		/// element that uses it.
		/// </summary>
		List<string> nonEvidenziato = new List<string>() { "nonEvidenziato" };
		List<string> evidenziato = new List<string>() { "evidenziato" };

        public TipoRespiro()
		{
			InitializeComponent();
			// --------------------------
			// Durate del Respiro
			// --------------------------
			String Ciclo = DependencyService.Get<IGetVariables>().GetCicloRespiro();
			// The match is exact and case-sensitive string equality, so a saved name that matches
			// none of the five leaves every row unhighlighted.
			if(Ciclo == "Relax") {
				BloccoRelax.StyleClass = evidenziato;
				Relax.StyleClass = evidenziato;
				RelaxPeriod.StyleClass = evidenziato;
            } else if (Ciclo == "Energia") {
				BloccoEnergia.StyleClass = evidenziato;
				Energia.StyleClass = evidenziato;
				EnergiaPeriod.StyleClass = evidenziato;
			} else if (Ciclo == "Bilanciato") {
				BloccoBilanciato.StyleClass = evidenziato;
				Bilanciato.StyleClass = evidenziato;
				BilanciatoPeriod.StyleClass = evidenziato;
			} else if (Ciclo == "Bilanciato2") {
				BloccoDr.StyleClass = evidenziato;
				Bilanciato2.StyleClass = evidenziato;
				DrPeriod.StyleClass = evidenziato;
			} else if (Ciclo == "Personalizzato") {
                /* Ricostruisco la stringa di durata personalizzata */
                int[] valori = DependencyService.Get<IGetVariables>().GetCicloRespiroPersonalizzato();
                // The array is read by position (0 inspiration, 1 first pause, 2 expiration, 3
                // second pause) and must hold at least four elements or this line throws.
                int inspirazione = valori[0], pausa1 = valori[1], espirazione = valori[2], pausa2 = valori[3];

                BloccoPersonalizzato.StyleClass = evidenziato;
                Personalizzato.StyleClass = evidenziato;
                PersonalizzatoPeriod.StyleClass = evidenziato;

                // For values 40, 10, 40, 10 the text becomes "40% - 10% - 40% - 10%".
                PersonalizzatoPeriod.Text = inspirazione + "% - " + pausa1 + "% - " + espirazione + "% - " + pausa2 + "%";

				// The arrow icon shows beside the custom row while it is selected.
				PersonalizzatoIconSelected.IsVisible = true;
                
            }
			// --------------------------

			// relax
			var tapGestureRecognizer0 = new TapGestureRecognizer();
			// Every handler follows the same order: clear all highlights, highlight its row, store
			// the cycle, save its name, recolor the frame. The Relax percentages 24 + 4 + 48 + 24
			// add up to 100, as do those of the other fixed cycles, for example 35 + 24 + 35 + 6
			// for Energia.
			tapGestureRecognizer0.Tapped += (s, e) => {
				rimuoviEvidenziazioni();
				BloccoRelax.StyleClass = evidenziato;
				Relax.StyleClass = evidenziato;
				RelaxPeriod.StyleClass = evidenziato;

                // salvo i valori del ciclo selezionato
                App.tipoRespoiroSelezionato = new App.tipiRespiro
                {
                    StateSelected = false, Name = AppResource.String34, Inspirazione = 24, Pausa1 = 4, Espirazione = 48, Pausa2 = 24
                };
                // The saved string is what the constructor compares against when the page is built
                // again, so its spelling must match those branches.
                DependencyService.Get<IGetVariables>().SaveCicloRespiro("Relax");

				// ridisegno la cornice
				frame.BorderColor = App.CombinazioneScelta.Cornici;
            };
			BloccoRelax.GestureRecognizers.Add(tapGestureRecognizer0);
			// energia
			var tapGestureRecognizer1 = new TapGestureRecognizer();
			tapGestureRecognizer1.Tapped += (s, e) => {
				rimuoviEvidenziazioni();
				BloccoEnergia.StyleClass = evidenziato;
				Energia.StyleClass = evidenziato;
				EnergiaPeriod.StyleClass = evidenziato;

				// salvo i valori del ciclo selezionato
				App.tipoRespoiroSelezionato = new App.tipiRespiro { StateSelected = false, Name = AppResource.String35, Inspirazione = 35, Pausa1 = 24, Espirazione = 35, Pausa2 = 6 };
				DependencyService.Get<IGetVariables>().SaveCicloRespiro("Energia");

				// ridisegno la cornice
				frame.BorderColor = App.CombinazioneScelta.Cornici;
			};
			BloccoEnergia.GestureRecognizers.Add(tapGestureRecognizer1);
			// bilanciato
			var tapGestureRecognizer2 = new TapGestureRecognizer();
			tapGestureRecognizer2.Tapped += (s, e) => {
				rimuoviEvidenziazioni();
				BloccoBilanciato.StyleClass = evidenziato;
				Bilanciato.StyleClass = evidenziato;
				BilanciatoPeriod.StyleClass = evidenziato;

				// salvo i valori del ciclo selezionato
				App.tipoRespoiroSelezionato = new App.tipiRespiro { StateSelected = false, Name = AppResource.String36 + " 1", Inspirazione = 40, Pausa1 = 10, Espirazione = 40, Pausa2 = 10 };
				DependencyService.Get<IGetVariables>().SaveCicloRespiro("Bilanciato");

				// ridisegno la cornice
				frame.BorderColor = App.CombinazioneScelta.Cornici;
			};
			BloccoBilanciato.GestureRecognizers.Add(tapGestureRecognizer2);
			// bilanciato 2
			var tapGestureRecognizer3 = new TapGestureRecognizer();
			tapGestureRecognizer3.Tapped += (s, e) => {
				rimuoviEvidenziazioni();
				BloccoDr.StyleClass = evidenziato;
				Bilanciato2.StyleClass = evidenziato;
				DrPeriod.StyleClass = evidenziato;

				// salvo i valori del ciclo selezionato
				App.tipoRespoiroSelezionato = new App.tipiRespiro { StateSelected = false, Name = AppResource.String36 + " 2", Inspirazione = 50, Pausa1 = 0, Espirazione = 50, Pausa2 = 0 };
				DependencyService.Get<IGetVariables>().SaveCicloRespiro("Bilanciato2");

				// ridisegno la cornice
				frame.BorderColor = App.CombinazioneScelta.Cornici;
			};
			BloccoDr.GestureRecognizers.Add(tapGestureRecognizer3);
			// personalizzato
			var tapGestureRecognizer4 = new TapGestureRecognizer();
			tapGestureRecognizer4.Tapped += (s, e) => {
				rimuoviEvidenziazioni();
				BloccoPersonalizzato.StyleClass = evidenziato;
				Personalizzato.StyleClass = evidenziato;
				PersonalizzatoPeriod.StyleClass = evidenziato;

				// `PushAsync` is not awaited, so the lines below run at once and record the custom
				// values that were saved before the pushed page is used.
				Navigation.PushAsync(new RespiroPersonalizzato());
				PersonalizzatoIconSelected.IsVisible = true;

				// salvo i valori del ciclo selezionato
				int[] valori = DependencyService.Get<IGetVariables>().GetCicloRespiroPersonalizzato();
				int inspirazione = valori[0], pausa1 = valori[1], espirazione = valori[2], pausa2 = valori[3];
				App.tipoRespoiroSelezionato = new App.tipiRespiro { StateSelected = false, Name = AppResource.String14, Inspirazione = inspirazione, Pausa1 = pausa1, Espirazione = espirazione, Pausa2 = pausa2 };
				DependencyService.Get<IGetVariables>().SaveCicloRespiro("Personalizzato");

				// ridisegno la cornice
				frame.BorderColor = App.CombinazioneScelta.Cornici;
			};
			BloccoPersonalizzato.GestureRecognizers.Add(tapGestureRecognizer4);

			DrawPage();
		}

        /// <summary>
        /// Resets all fifteen styled elements and hides the arrow; each tap handler calls this
        /// first so that only one row stays highlighted.
        /// </summary>
        private void rimuoviEvidenziazioni() {
			Energia.StyleClass = nonEvidenziato;
			EnergiaPeriod.StyleClass = nonEvidenziato;

			Relax.StyleClass = nonEvidenziato;
			RelaxPeriod.StyleClass = nonEvidenziato;

			Bilanciato.StyleClass = nonEvidenziato;
			BilanciatoPeriod.StyleClass = nonEvidenziato;

			Bilanciato2.StyleClass = nonEvidenziato;
			DrPeriod.StyleClass = nonEvidenziato;

			Personalizzato.StyleClass = nonEvidenziato;
			PersonalizzatoPeriod.StyleClass = nonEvidenziato;

			BloccoRelax.StyleClass = nonEvidenziato;
			BloccoEnergia.StyleClass = nonEvidenziato;
			BloccoBilanciato.StyleClass = nonEvidenziato;
			BloccoDr.StyleClass = nonEvidenziato;
			BloccoPersonalizzato.StyleClass = nonEvidenziato;
			PersonalizzatoIconSelected.IsVisible = false;
		}

		/// <summary>
		/// Builds a fresh layout and replaces the page content each time it runs, moving
		/// `contenutoXAML` into a newly created frame.
		/// </summary>
		private void DrawPage()
		{
			// Contenitore
			AbsoluteLayout layout = new AbsoluteLayout { Margin = new Thickness(0, 0, 0, 0) };
			layout.Padding = App.layoutPagina();

			// Sopra Android
			if (Device.RuntimePlatform == "Android")
			{ // Top android
				BoxView bv = new BoxView() { StyleClass = new string[] { "lineTopAndroid" }, HeightRequest = 1, Margin = new Thickness(-10, 0, -10, 0) };
				layout.Children.Add(bv);
				// A y of minus the top padding puts the line at the very top edge of the page.
				// With `WidthProportional`, the width of 1 means full width, while the height of 1
				// stays absolute.
				AbsoluteLayout.SetLayoutBounds(bv, new Rectangle(0, 0 - layout.Padding.Top, 1, 1));
				AbsoluteLayout.SetLayoutFlags(bv, AbsoluteLayoutFlags.WidthProportional);
			}

			// Frame
			frame = new MyFrame
			{
				HasShadow = false,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Margin = new Thickness(0, 7, 0, 0)
			};
			frame.Content = contenutoXAML;
			layout.Children.Add(frame);
			// With `SizeProportional`, the width and height of 1 fill the whole layout, while the
			// position 0, 0 stays absolute.
			AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.SizeProportional);

			Label TitoloSezione = new Label()
			{
				StyleClass = new string[] { "FrameTitle", "sfondoLabelSezione" },
				Text = " " + AppResource.String3 + " > " + AppResource.String21 + " ",
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			layout.Children.Add(TitoloSezione);
			double distanza = 0;
			if (Device.RuntimePlatform == "Android")
			{
				distanza = -4;
			}
			// The title is drawn over the frame's top border. For a top padding of 10, a frame
			// margin of 7 and a font size of 16 on Android, y = -10 - 7 + 16 - 4 = -5.
			AbsoluteLayout.SetLayoutBounds(TitoloSezione, new Rectangle(10, (-layout.Padding.Top - frame.Margin.Top) + TitoloSezione.FontSize + distanza, TitoloSezione.Width, TitoloSezione.Height));

			this.Content = layout;

			// These texts match the names stored by the two balanced handlers, which also append "
			// 1" and " 2".
			Bilanciato.Text = AppResource.String36 + " 1";
			Bilanciato2.Text = AppResource.String36 + " 2";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // aggiorno i valori del personalizzato se esistono
            int[] valori = DependencyService.Get<IGetVariables>().GetCicloRespiroPersonalizzato();
            // Same positional reading as in the constructor. It runs each time the page appears,
            // so the text reflects values saved on the custom page.
            int inspirazione = valori[0], pausa1 = valori[1], espirazione = valori[2], pausa2 = valori[3];
            PersonalizzatoPeriod.Text = inspirazione + "% - " + pausa1 + "% - " + espirazione + "% - " + pausa2 + "%";

            //  android aggiorno
            if (Device.RuntimePlatform == "Android")
            {
				// On Android the whole layout and frame are rebuilt. Other platforms keep the
				// existing frame and only recolor its border.
				DrawPage();
            }
            else
            {
                // ridisegno la cornice
                frame.BorderColor = App.CombinazioneScelta.Cornici;
            }

            // aggiorno layout icone barra per IOS
            App.SetStatusBar();
        }
    }
}
