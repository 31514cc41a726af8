/*
 * Sets up the main page's state and charts for a new session, and handles the carousel, the
 * breathing-period buttons, the store review prompt and the purchase check. Init resets counters
 * and buffers and seeds the beat trace with zero points. It then builds the OxyPlot models for the
 * heart-rate trend, the coherence spectrum and the test chart, reads stored settings through the
 * IGetVariables dependency service to pick the background image and sensor icon, and finally binds
 * each model to its PlotView. The breathing period App.secCicoloRespiro is shared state: Init
 * reads it for the spectrum's green band and the label, and the plus and minus buttons change it
 * within 5 to 15 seconds, save it as a string and call DrawCoeherenceSpectrum.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HeartRatePlusII
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Resets per-session state and rebuilds the heart-rate, spectrum and test models from
        /// scratch. Colours are read from App.CombinazioneScelta on every call, so running Init
        /// after a scheme change gives charts in the new colours.
        /// </summary>
        private void Init()
        {
            imgHeart.Source = "Heart1.png"; // immagine cuore iniziale, prima della sistola
            punteggio.Text = HeartRatePlusII.Resources.AppResource.String64 + "...";
            tempo.Text = "0:00:00";
            
            // Fresh arrays of NWK elements replace any left from an earlier session. The counters
            // below go back to zero, so processing and plotting restart from the first sample.
            WK1 = new double[NWK];
            WK2 = new double[NWK];
            NOUT = 0;
            N = 0;
            JMAX = 0;
            contSec = 0;
            contPuntiGrafico = 0;
            contFreqCard = 0;

            // New lists replace App.RR and App.Coerenza instead of clearing them. Any code still
            // holding a reference to the old lists keeps the previous session's values.
            App.RR = new List<int>();
            App.Coerenza = new List<double>();

            // The three frame buffers start empty for each session.
            BufferDatiCameraGrezzi = new List<Frame>();
            BufferDatiFiltrati = new List<Frame>();
            BufferDatiDerivate = new List<Frame>();

            listPointBattiti = new List<DataPoint>();
            // The loop runs k from 1 to numCampioniGraphBattito - 1, so the trace starts with
            // numCampioniGraphBattito - 1 flat points at y = 0. With 100 samples that is 99
            // points, and contPuntiGrafico ends at 99 because it was reset to zero above.
            for (int k = 1; k < numCampioniGraphBattito; k++)
            {
                listPointBattiti.Add( new DataPoint(k, 0));
                contPuntiGrafico++;
            }

            DrawElettrocardiogramma(0);

            // Heart-rate trend chart, created anew on every call, with its two axes and two
            // reference bands added below.
            modelFreqCard = new PlotModel { TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(0, 30, 20, 15) };
            listPointFrqCard = new List<DataPoint>();

            // MinimumRange and MaximumRange are both 61, which pins the visible X span to exactly
            // 61 units and matches the 0 to 60 X values of the bands. The X labels are hidden by
            // the transparent text colour.
            modelFreqCard.Axes.Add(linearAxisXF = new LinearAxis
            {
                AxislineColor = Color.Red.ToOxyColor(),
                TextColor = Color.Transparent.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = Color.Transparent.ToOxyColor(),
                MinorGridlineStyle = LineStyle.Dot,
                Position = AxisPosition.Bottom,
                MajorStep = 10,
                MinimumRange = 61,
                MaximumRange = 61,
                StartPosition = 0
            }) ;
            // The fixed 50 to 90 range with a major step of 10 puts grid lines at 50, 60, 70, 80
            // and 90, so both reference lines fall on major grid lines.
            modelFreqCard.Axes.Add(linearAxisYF = new LinearAxis
            {
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = Color.Transparent.ToOxyColor(),
                MinorGridlineStyle = LineStyle.Dot,
                TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                Minimum = 50,
                Maximum = 90,
                MajorStep = 10
            }) ;

            // The reference lines at 80 and 60 lie inside the Y axis range of 50 to 90. The lists
            // are emptied first, so each session starts with 61 points in each.
            listPointBanda80.Clear();
            listPointBanda60.Clear();
            for (int k = 0; k <= 60; k++)
            {
                listPointBanda80.Add(new DataPoint(k, 80));
            }

            var lineSerieBanda80 = new LineSeries()
            {
                Color = App.CombinazioneScelta.BandeGrafico.ToOxyColor(),
                LineStyle = LineStyle.Solid
            };
            // Points are appended to the series one by one. DataPoint is a struct, so later edits
            // to the list do not move the line already drawn.
            for (int k = 0; k < listPointBanda80.Count; k++)
            {
                lineSerieBanda80.Points.Add(listPointBanda80[k]);
            }
            modelFreqCard.Series.Add(lineSerieBanda80);

            for (int k = 0; k <= 60; k++)
            {
                listPointBanda60.Add(new DataPoint(k, 60));
            }
            var lineSerieBanda60 = new LineSeries()
            {
                Color = App.CombinazioneScelta.BandeGrafico.ToOxyColor(),
                LineStyle = LineStyle.Solid
            };
            for (int k = 0; k < listPointBanda60.Count; k++)
            {
                lineSerieBanda60.Points.Add(listPointBanda60[k]);
            }
            modelFreqCard.Series.Add(lineSerieBanda60);

            // Both images are hidden first so that only the stored choice is shown. Any other
            // stored value, including none, leaves both images hidden.
            CoherenceBackgroundImageDefault.IsVisible = false;
            CoherenceBackgroundImageCustom.IsVisible = false;
            string sceltaImmagineSfondo = DependencyService.Get<IGetVariables>().GetVariable("ImmagineSfondoScelta");
            if (sceltaImmagineSfondo == "default")
            {
                CoherenceBackgroundImageDefault.IsVisible = true;
            }
            else if (sceltaImmagineSfondo == "custom")
            {
                CoherenceBackgroundImageCustom.IsVisible = true;
            }

            // TipoSensoreAttivo keeps the raw stored string. Values other than camera and
            // bluetooth leave the icon as it was.
            TipoSensoreAttivo = DependencyService.Get<IGetVariables>().GetVariable("tipoSensoreAttivo");
            if (TipoSensoreAttivo == "camera")
            {
                iconaTipoSensore.Source = "IconCamera.png";
            }
            else if (TipoSensoreAttivo == "bluetooth")
            {
                iconaTipoSensore.Source = "IconBluetooth.png";
            }
            
            DrawCoherence(0, 0);

            // SPETTRO COERENZA //

            modelCoherenceSpectrum = new PlotModel { TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(20, 30, 20, 10) };

            // maxValueStep sets the spectrum's Y scale. With 100, the Y axis below runs from -25
            // to 100 with a grid line every 25.
            maxValueStep = 100;
            // Asse X
            linearAxisXCS = new LinearAxis
            {
                TextColor = Color.Transparent.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
                MajorStep = 0.35,
                MinorGridlineColor = Color.Transparent.ToOxyColor(),
                MinorGridlineStyle = LineStyle.Dot,
                Position = AxisPosition.Bottom,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Minimum = 0,
                Maximum = 0.35
            };
            // Asse X Annotations
            PointAnnotation periodo3 = new PointAnnotation { X = 1.0 / 3, Y = 0, Text = "3 (s)", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
            // Each marker sits at X = 1 / period, so the X axis is a frequency scale: 4 s lands at
            // 0.25 and 30 s at about 0.033. All seven markers fall inside the 0 to 0.35 range,
            // whose own labels are hidden and whose major step of 0.35 gives grid lines only at
            // the two ends.
            PointAnnotation periodo4 = new PointAnnotation { X = 1.0 / 4, Y = 0, Text = "4", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
            PointAnnotation periodo5 = new PointAnnotation { X = 1.0 / 5, Y = 0, Text = "5", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
            PointAnnotation periodo7 = new PointAnnotation { X = 1.0 / 7, Y = 0, Text = "7", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
            PointAnnotation periodo10 = new PointAnnotation { X = 1.0 / 10, Y = 0, Text = "10", TextColor = App.CombinazioneScelta.Testo.ToOxyColor() , Size = 2 };
            PointAnnotation periodo15 = new PointAnnotation { X = 1.0 / 15, Y = 0, Text = "15", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
            PointAnnotation periodo30 = new PointAnnotation { X = 1.0 / 30, Y = 0, Text = "30", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };

            modelCoherenceSpectrum.Annotations.Add(periodo3);
            modelCoherenceSpectrum.Annotations.Add(periodo4);
            modelCoherenceSpectrum.Annotations.Add(periodo5);
            modelCoherenceSpectrum.Annotations.Add(periodo7);
            modelCoherenceSpectrum.Annotations.Add(periodo10);
            modelCoherenceSpectrum.Annotations.Add(periodo15);
            modelCoherenceSpectrum.Annotations.Add(periodo30);
            modelCoherenceSpectrum.Axes.Add(linearAxisXCS);

            // The negative strip below zero holds the VLF, LF and HF legend. With maxValueStep at
            // 100 the strip is 25 units deep.
            double paddingYdown = ((25 * maxValueStep) / 100); // padding minimo

            // Asse Y
            modelCoherenceSpectrum.Axes.Add(linearAxisYCS = new LinearAxis
            {
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
                MajorStep = (maxValueStep / 4),
                MinorGridlineColor = Color.Transparent.ToOxyColor(),
                TextColor = Color.Transparent.ToOxyColor(), 
                MinorGridlineStyle = LineStyle.Dot,
                TickStyle= OxyPlot.Axes.TickStyle.None,
                FontSize=1,
                StringFormat = "#",
                Minimum = -paddingYdown,
                Maximum = maxValueStep,
                IsZoomEnabled = false,
                IsPanEnabled = false
            });
            // Full-height green band, 0.04 wide, centred on the breathing frequency 1 /
            // App.secCicoloRespiro. A 10 s cycle covers 0.08 to 0.12, 5 s covers 0.18 to 0.22, and
            // 15 s covers about 0.047 to 0.087.
            var lineareCV = new AreaSeries()
            { // area sotto la banda di coerenza
                Color = Color.Green.ToOxyColor(),
                LineStyle = LineStyle.None
            };
            lineareCV.Points.Add(new DataPoint((1.0 / App.secCicoloRespiro) - 0.02, 0));
            lineareCV.Points.Add(new DataPoint((1.0 / App.secCicoloRespiro) - 0.02, maxValueStep));
            lineareCV.Points.Add(new DataPoint((1.0 / App.secCicoloRespiro) + 0.02, maxValueStep));
            lineareCV.Points.Add(new DataPoint((1.0 / App.secCicoloRespiro) + 0.02, 0));
            // VLF //
            double altezzaLegenda = -((12 * maxValueStep) / 100);
            // altezzaLegenda is -12 when maxValueStep is 100, inside the -25 to 0 strip. Each band
            // is a two-point AreaSeries lying flat at that height.
            var lineareVLF = new AreaSeries()
            { // area sotto il campo VLF
                Color = App.CombinazioneScelta.VLF.ToOxyColor(),
                LineStyle = LineStyle.Solid
            };
            // VLF spans 0 to 0.04. LF continues from 0.04 to 0.15 and HF from 0.15 to 0.35, so the
            // three bands meet end to end across the whole X axis.
            lineareVLF.Points.Add(new DataPoint(0, altezzaLegenda ));
            lineareVLF.Points.Add(new DataPoint(0.040, altezzaLegenda ));
            
            // The legend labels have no marker shape and sit at the midpoint of their band: 0.02,
            // 0.095 and 0.25.
            var DescrittoreVLF = new PointAnnotation { X =0.020 , Y = altezzaLegenda , Text = "VLF" , TextColor = App.CombinazioneScelta.VLF.ToOxyColor() , Size = 2 , TextMargin = 0 , Shape = MarkerType.None };
            modelCoherenceSpectrum.Annotations.Add(DescrittoreVLF);
            // LF //
            var lineareLF = new AreaSeries()
            { // area sotto il campo LF
                Color = App.CombinazioneScelta.LF.ToOxyColor(),
                LineStyle = LineStyle.Solid
            };
            lineareLF.Points.Add(new DataPoint(0.040, altezzaLegenda));
            lineareLF.Points.Add(new DataPoint(0.150, altezzaLegenda));

            var DescrittoreLF = new PointAnnotation { X = 0.0950, Y = altezzaLegenda, Text = "LF", TextColor = App.CombinazioneScelta.LF.ToOxyColor(), Size = 2, TextMargin = 0, Shape = MarkerType.None };
            modelCoherenceSpectrum.Annotations.Add(DescrittoreLF);
            // HF //
            var lineareHF = new AreaSeries()
            { // area sotto il campo HF
                Color = App.CombinazioneScelta.HF.ToOxyColor(),
            };
            lineareHF.Points.Add(new DataPoint(0.150, altezzaLegenda));
            lineareHF.Points.Add(new DataPoint(0.350, altezzaLegenda));
            
            var DescrittoreHF = new PointAnnotation { X = 0.250, Y = altezzaLegenda, Text = "HF", TextColor = App.CombinazioneScelta.HF.ToOxyColor(), Size = 2, TextMargin = 0, Shape = MarkerType.None };
            modelCoherenceSpectrum.Annotations.Add(DescrittoreHF);

            var lineaSottoGrafico = new LineSeries()
            { // linea sotto il grafico
                Color =App.CombinazioneScelta.Sfondo.ToOxyColor(),//non visibile ma serve per fare vedere LF, VLF e HF
                LineStyle = LineStyle.Solid,
                StrokeThickness = 3
            };
            // Covers 0 to 0.35 at the legend height, the same stretch the three bands cover
            // together.
            lineaSottoGrafico.Points.Add(new DataPoint(0, altezzaLegenda));
            lineaSottoGrafico.Points.Add(new DataPoint(0.350, altezzaLegenda));

            modelCoherenceSpectrum.Series.Add(lineareCV);
            modelCoherenceSpectrum.Series.Add(lineareVLF);
            modelCoherenceSpectrum.Series.Add(lineareLF);
            modelCoherenceSpectrum.Series.Add(lineareHF);
            modelCoherenceSpectrum.Series.Add(lineaSottoGrafico);

            // Grafico Test

            modelTest = new PlotModel { TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(20, 30, 20, 15) };

            // Unlike the heart-rate chart, this X axis has only a MinimumRange of 60 and no fixed
            // bounds. Its visible span can therefore grow beyond 60 units but never shrink below
            // it.
            modelTest.Axes.Add(linearAxisXT = new LinearAxis
            {
                AxislineColor = Color.Red.ToOxyColor(),
                TextColor = Color.Transparent.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = App.CombinazioneScelta.MinorGrid.ToOxyColor(),
                MinorGridlineStyle = LineStyle.Dot,
                Position = AxisPosition.Bottom,
                MajorStep = 10,
                MinimumRange = 60
            }) ;
            modelTest.Axes.Add(linearAxisYT = new LinearAxis
            {
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = App.CombinazioneScelta.MinorGrid.ToOxyColor(),
                MinorGridlineStyle = LineStyle.Dot,
                TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                Minimum = 50,
                Maximum = 90,
                MajorStep = 10
            });

            // *********** //

            PlotBattiti.Model = modelBattiti;
            // Models are bound only after they are built and after the Draw calls above. Each
            // PlotView therefore gets whatever model its field holds at this point.
            PlotCoherence.Model = modelCoherence;
            PlotCoherenceSpectrum.Model = modelCoherenceSpectrum;
            PlotCicloRespiro.Model = modelCicloRespiro;
            PlotTest.Model = modelTest;
            PlotFreqCard.Model = modelFreqCard;

            // The plus and minus buttons for the breathing period are enabled and shown again for
            // the new session.
            buttonPiu.IsEnabled = true;
            buttonPiu.IsVisible = true;
            buttonMeno.IsEnabled = true;
            buttonMeno.IsVisible = true;

            // Uses the same label format as the two button handlers, for example the name followed
            // by " : 10 s".
            tipoCicloRespiratorio.Text = App.tipoRespoiroSelezionato.Name + " : " + App.secCicoloRespiro.ToString() + " s";
            // Stops any animation still running on App.pallino.
            ViewExtensions.CancelAnimations(App.pallino);
            
        }

        /// <summary>
        /// Asks the store for a review only when all three conditions hold. As async void, the
        /// caller cannot await it, and an exception from the store call skips saving the date.
        /// </summary>
        public async void RequestReview()
        {
            int altaCoerenza = 0;
            // TryParse leaves 0 when the value is missing or not a number. A missing best average
            // therefore never reaches the 60 threshold.
            int.TryParse( DependencyService.Get<IGetVariables>().GetVariable("MassimaCoerenzaMedia"), out altaCoerenza);

            int contatoreAttivazioni = 0;
            int.TryParse(DependencyService.Get<IGetVariables>().GetVariable("ContatoreAttivazioni"), out contatoreAttivazioni);
            // True for counts 2, 5, 8 and so on, once every three activations. A count of 4 gives
            // 4 % 3 = 1, so it is false.
            bool terzaAttivazione = (contatoreAttivazioni % 3 == 2);
            // Compares the whole date, so only a second request on the same day is blocked.
            bool richiestaGiaFattaOggi = DependencyService.Get<IGetVariables>().GetVariable("DataRichiestaReview") == DateTime.Now.ToString("yyyy-MM-dd");
            
            if (terzaAttivazione && altaCoerenza >= 60 && !richiestaGiaFattaOggi)
            { 
                await Plugin.StoreReview.CrossStoreReview.Current.RequestReview(false);
                // The date is saved only after the request returns. The same-day check above then
                // blocks any further request for the rest of that day.
                DependencyService.Get<IGetVariables>().SaveVariable("DataRichiestaReview", DateTime.Now.ToString("yyyy-MM-dd"));
            }
        }
        
        /// <summary>
        /// Only positions 0 to 3 are handled, and any other position changes nothing. On Android
        /// each case shows one plot and hides the other three; on other platforms only the middle
        /// label text changes.
        /// </summary>
        void MyCarousel_PositionSelected(System.Object sender, CarouselView.FormsPlugin.Abstractions.PositionSelectedEventArgs e)
        {
            switch (e.NewValue)
            {
                case 0:
                    if ( Device.RuntimePlatform == "Android" )
                    {
                        PlotCoherence.IsVisible = true;
                        PlotFreqCard.IsVisible = false;
                        PlotCoherenceSpectrum.IsVisible = false;
                        PlotTest.IsVisible = false;
                    }
                    labelMiddleFrame.Text = " " + HeartRatePlusII.Resources.AppResource.String1 + " ";
                    break;
                case 1:
                    if (Device.RuntimePlatform == "Android")
                    {
                        PlotFreqCard.IsVisible = true;
                        PlotCoherence.IsVisible = false;
                        PlotCoherenceSpectrum.IsVisible = false;
                        PlotTest.IsVisible = false;
                    }
                    labelMiddleFrame.Text = " " + HeartRatePlusII.Resources.AppResource.String19 + " ";
                    break;
                case 2:
                    if (Device.RuntimePlatform == "Android")
                    {
                        PlotCoherenceSpectrum.IsVisible = true;
                        PlotCoherence.IsVisible = false;
                        PlotFreqCard.IsVisible = false;
                        PlotTest.IsVisible = false;
                    }
                    labelMiddleFrame.Text = " " + HeartRatePlusII.Resources.AppResource.String20 + " ";
                    break;
                case 3:
                    if (Device.RuntimePlatform == "Android")
                    {
                        PlotTest.IsVisible = true;
                        PlotCoherence.IsVisible = false;
                        PlotFreqCard.IsVisible = false;
                        PlotCoherenceSpectrum.IsVisible = false;
                    }
                    labelMiddleFrame.Text = " Test Screen ";
                    break;
            }
        }

        void ButtonMeno_Clicked(System.Object sender, System.EventArgs e)
        {
            // Decrements and then clamps, so a period of 5 stays at 5: it becomes 4 and is reset
            // to 5. The value is saved and shown, and DrawCoeherenceSpectrum is called with the
            // new period already in place.
            App.secCicoloRespiro--;
            if (App.secCicoloRespiro<5)
            {
                App.secCicoloRespiro = 5;
            }
            DependencyService.Get<IGetVariables>().SaveVariable("secondiCicloRespiro", App.secCicoloRespiro.ToString());

            tipoCicloRespiratorio.Text = App.tipoRespoiroSelezionato.Name + " : " + App.secCicoloRespiro.ToString() + " s";
            DrawCoeherenceSpectrum();

        }

        void ButtonPiu_Clicked(System.Object sender, System.EventArgs e)
        {
            // Mirrors the minus button with an upper limit of 15: 15 becomes 16 and is reset to
            // 15.
            App.secCicoloRespiro++;
            if (App.secCicoloRespiro > 15)
            {
                App.secCicoloRespiro = 15;
            }
            DependencyService.Get<IGetVariables>().SaveVariable("secondiCicloRespiro", App.secCicoloRespiro.ToString());
            tipoCicloRespiratorio.Text = App.tipoRespoiroSelezionato.Name + " : " + App.secCicoloRespiro.ToString() + " s";
            DrawCoeherenceSpectrum();
        }

        bool IsPurchased()
        {
            // True when either stored flag is true. The || operator stops after a true
            // bluetoothFeature without reading cameraFeature. Convert.ToBoolean returns false for
            // a null string, accepts True or False in any letter case, and throws FormatException
            // on any other text.
            return Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("bluetoothFeature")) || Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("cameraFeature"));
        }
        
    }
}
