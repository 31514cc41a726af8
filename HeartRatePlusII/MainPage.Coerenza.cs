/*
 * Turns the stream of RR intervals in App.RR into two live plots and a coherence score.
 * DrawFreqCardiaca adds one heart-rate point per call to a rolling history of about 60 points and
 * rebuilds its plot. CalcolaCoherenceSpectrum takes the newest 16, 32 or 64 intervals and their
 * cumulative times and passes them to LombScargleTransform.FASPER. It then calls
 * DrawCoeherenceSpectrum and CalcolaCoerenzaIstantanea, which both read the WK1, WK2, NOUT and
 * JMAX fields left by that call, so they must run after it. Results build up in App.Coerenza and
 * App.Score, and failures are caught and reported through App Center Crashes rather than thrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Xamarin.Forms;
// used for ToOxyColor
using OxyPlot.Xamarin.Forms;
using HeartRatePlusII.Resources;

namespace HeartRatePlusII
{
    public partial class MainPage : ContentPage
    {
        // ------------------ DISEGNA FREQUENZA CARDIACA --------------------
        private void DrawFreqCardiaca()
        {
            try
            {
                // At least three intervals must exist before anything is drawn, and only the two
                // newest feed the rate.
                if (App.RR.Count > 2)
                {

                    mediaRR = (App.RR[App.RR.Count - 1] + App.RR[App.RR.Count - 2]) / 2;
                    // Intervals are in milliseconds, so 1000 / mean * 60 gives beats per minute:
                    // two intervals of 500 ms give 1000 / 500 * 60 = 120 bpm.
                    bpm = (1000 / mediaRR * 60);

                    // A fresh model and new axes are built on every call and replace the previous
                    // plot, so they pick up the current colour scheme each time.
                    modelFreqCard = new PlotModel
                    {
                        TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                        PlotAreaBorderColor = Color.Transparent.ToOxyColor(),
                        Padding = new OxyThickness(0, 30, 20, 15)
                    };

                    // The X axis carries the sample counter contFreqCard, and its range is pinned
                    // to 61 units. This matches the up to 61 points a history list holds while
                    // drawing: 60 kept plus the one just added.
                    linearAxisXF = new LinearAxis
                    {
                        AxislineColor = Color.Red.ToOxyColor(),
                        TextColor = Color.Transparent.ToOxyColor(),
                        TicklineColor = Color.Transparent.ToOxyColor(),
                        MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                        MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                        MinorGridlineColor = Color.Transparent.ToOxyColor(),
                        MinorGridlineStyle = OxyPlot.LineStyle.Dot,
                        Position = AxisPosition.Bottom,
                        MajorStep = 10,
                        MinimumRange = 61, // con questi due valori
                        MaximumRange = 61, // fissa la quantità di punti visualizzati usando il rango lungo l'asse delle X
                        StartPosition = 0,
                    };
                    modelFreqCard.Axes.Add(linearAxisXF);

                    // The Y axis spans at least 40 bpm and adds a green gridline at 60, which
                    // lines up with the lower reference line drawn below.
                    linearAxisYF = new LinearAxis
                    {
                        MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                        MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                        MinorGridlineColor = Color.Transparent.ToOxyColor(),
                        MinorGridlineStyle = OxyPlot.LineStyle.Dot,
                        TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                        TicklineColor = Color.Transparent.ToOxyColor(),
                        MajorStep = 10,
                        MinimumRange = 40,
                        ExtraGridlines = new double[] { 60 },
                        ExtraGridlineColor = Color.Green.ToOxyColor(),
                    };

                    modelFreqCard.Axes.Add(linearAxisYF);

                    // The new point goes into the persistent history, and the whole history is
                    // copied into a new series, since the series itself is rebuilt on every call.
                    listPointFrqCard.Add(new DataPoint(contFreqCard, bpm));
                    serie = new LineSeries { Color = App.CombinazioneScelta.Grafico.ToOxyColor(), LineStyle = OxyPlot.LineStyle.Solid};
                    // i is a class field shared with the other loops in this class, so each loop
                    // sets it before use.
                    for (i = 0; i < listPointFrqCard.Count; i++)
                    {
                        serie.Points.Add(listPointFrqCard[i]);
                    }

                    // Constant lines at 80 and 60 bpm grow in step with the heart-rate history, so
                    // they share its X values and are trimmed the same way.
                    listPointBanda80.Add(new DataPoint(contFreqCard, 80));
                    serieBanda80 = new LineSeries { Color = Color.Green.ToOxyColor(), LineStyle = OxyPlot.LineStyle.Solid };
                    for (i = 0; i < listPointBanda80.Count; i++)
                    {
                        serieBanda80.Points.Add(listPointBanda80[i]);
                    }

                    listPointBanda60.Add(new DataPoint(contFreqCard, 60));
                    serieBanda60 = new LineSeries { Color = Color.Green.ToOxyColor(), LineStyle = OxyPlot.LineStyle.Solid };
                    for (i = 0; i < listPointBanda60.Count; i++)
                    {
                        serieBanda60.Points.Add(listPointBanda60[i]);
                    }

                    // Series added later are drawn on top, so the heart-rate line lies over the
                    // two reference lines.
                    modelFreqCard.Series.Add(serieBanda80);
                    modelFreqCard.Series.Add(serieBanda60);
                    modelFreqCard.Series.Add(serie);

                    PlotFreqCard.Model = modelFreqCard;

                    // Trimming happens after the model is assigned, so each plot shows up to 61
                    // points while the lists drop back to 60 before the next append.
                    if (listPointFrqCard.Count > 60)
                    {
                        listPointFrqCard.RemoveRange(0, listPointFrqCard.Count - 60);
                    }
                    if (listPointBanda80.Count > 60)
                    {
                        listPointBanda80.RemoveRange(0, listPointBanda80.Count - 60);
                    }
                    if (listPointBanda60.Count > 60)
                    {
                        listPointBanda60.RemoveRange(0, listPointBanda60.Count - 60);
                    }

                    // contFreqCard advances only when a point was plotted, so the X values stay
                    // consecutive.
                    contFreqCard++;
                }



            }
            catch (Exception ex)
            {
                // Errors are logged with a location tag and swallowed; a failure before the model
                // is assigned leaves the previous plot on screen.
                Crashes.TrackError(ex, new Dictionary<string, string>
                {{ "Message", ex.Message },{ "Where", "MainPage DrawFrequenzaCardiaca" }});
            }
        }



        /// <summary>
        /// When test is true, sample indexes 0 to N-1 replace the real time axis and give evenly
        /// spaced input.
        /// </summary>
        private void CalcolaCoherenceSpectrum(bool test)
        {
            //dichiarazione di variabile che consente di accedere a grafico se true
            Draw = false;

            try
            {
                // The window is the largest power of two, from 16 up to 64, that fits in the
                // intervals left after the ignored first beats. With primiBattitiIgnorati = 5,
                // counts 21 to 36 use 16 intervals, 37 to 68 use 32, and 69 or more use 64. Below
                // 21, Draw stays false.
                if (App.RR.Count > 15 + App.primiBattitiIgnorati && App.RR.Count <= 31 + App.primiBattitiIgnorati)
                {
                    Draw = true;
                    N = 16;
                }
                else if (App.RR.Count > 31 + App.primiBattitiIgnorati && App.RR.Count <= 63 + App.primiBattitiIgnorati)
                {
                    Draw = true;
                    N = 32;
                }
                else if (App.RR.Count > 63 + App.primiBattitiIgnorati)
                {
                    Draw = true;
                    N = 64;
                }
                if (Draw)
                {
                    // The arrays are reallocated on each run because N can change between calls.
                    XVal = new double[N];   // X in secondi
                    YVal = new double[N];

                    // YVal takes the newest N intervals, oldest first: i = 0 reads RR[Count - N]
                    // and i = N - 1 reads the last one.
                    for (i = 0; i < N; i++)
                    {
                        //riempimento YVal
                        YVal[i] = App.RR[App.RR.Count - (N - i)];
                        // riempimento X in secondi inutile serve solo a FASPER. Così come OFAC
                        if (!test)
                        {
                            if(i == 0)
                            {
                                // Each sample's time is the running sum of intervals in seconds,
                                // so the first sample sits at its own length rather than at zero.
                                // Intervals of 800, 900 and 1000 ms give times 0.8, 1.7 and 2.7.
                                XVal[i] = App.RR[App.RR.Count - N] / 1000.0;
                            }
                            else
                            {
                                XVal[i] = XVal[i-1] + App.RR[App.RR.Count - (N - i)] / 1000.0;
                            }
                        }
                        else
                        {
                            // In test mode the samples are treated as one unit apart.
                            XVal[i] = i;
                        }
                    }

                    // HIFAC starts as the mean gap between sample times, for example (2.7 - 0.8) /
                    // 2 = 0.95 s for the three samples above. It is passed by reference, so FASPER
                    // may change it.
                    HIFAC = (XVal[N - 1] - XVal[0]) / (N - 1);
                    // The later drawing and scoring read WK1 as frequencies, WK2 as the matching
                    // spectrum values, NOUT as how many of them to use and JMAX as the index of
                    // the peak.
                    LombScargleTransform.FASPER(XVal, YVal, N, OFAC, ref HIFAC, ref WK1, ref WK2, NWK, ref NOUT, ref JMAX, ref PROB);

                    // The spectrum is drawn before the score is computed; both read the same
                    // arrays and neither one writes to them.
                    DrawCoeherenceSpectrum();
                    App.Coerenza.Add(CalcolaCoerenzaIstantanea());

                    // puntatoreValore0 is fixed at 0, so the average covers every stored coherence
                    // value, including the zeros added while the window was too short.
                    puntatoreValore0 = 0;
                    coerenzaMedia = 0;

                    for (i = puntatoreValore0; i < App.Coerenza.Count; i++)
                    {
                        coerenzaMedia = coerenzaMedia + App.Coerenza[i];
                    }

                    coerenzaMedia = coerenzaMedia / (App.Coerenza.Count - puntatoreValore0);

                    // The newest three entries give a short-term value that is shown beside the
                    // session average.
                    double mediaDeiTre = (App.Coerenza[App.Coerenza.Count - 1] + App.Coerenza[App.Coerenza.Count - 2] + App.Coerenza[App.Coerenza.Count - 3]) / 3;

                    DrawCoherence(mediaDeiTre, coerenzaMedia);
                    // The score rounds up: an average coherence of 0.423 becomes 43 %.
                    int score = (int)Math.Ceiling(coerenzaMedia * 100);
                    punteggio.IsVisible = true;
                    punteggio.Text = AppResource.String13 + ": " + score.ToString() + " %";

                    // On a successful call each branch adds exactly one value to both App.Coerenza
                    // and App.Score, so the two histories keep one entry per call.
                    App.Score.Add(score);
                }
                else
                {
                    // With too few intervals, a zero coherence is drawn and stored, so the
                    // averages still count this call.
                    DrawCoherence(0, 0);
                    App.Coerenza.Add(0);
                    App.Score.Add(0);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {{ "Message", ex.Message },{ "Where", "MainPage CalcolaCoherenceSpectrum" }});
            }
        }

        private void DrawCoeherenceSpectrum()
        {
            try
            {
                // The spectrum peak sets the Y scale. A zero peak falls back to 100 so that
                // neither the axis range nor its step of maxValueStep / 4 is zero.
                maxValueStep = WK2[JMAX];
                if (maxValueStep == 0)
                {
                    maxValueStep = 100;
                }

                modelCoherenceSpectrum = new PlotModel
                {
                    TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                    PlotAreaBorderColor = Color.Transparent.ToOxyColor(),
                    Padding = new OxyThickness(20, 30, 20, 10)
                };

                // The X axis is fixed to 0-0.35 Hz with zoom and pan turned off, so the markers
                // and bands below always line up with it.
                linearAxisXCS = new LinearAxis
                {
                    TextColor = Color.Transparent.ToOxyColor(),
                    TicklineColor = Color.Transparent.ToOxyColor(),
                    MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                    MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MajorStep = 0.35,
                    MinorGridlineColor = Color.Transparent.ToOxyColor(),
                    MinorGridlineStyle = OxyPlot.LineStyle.Dot,
                    Position = AxisPosition.Bottom,
                    IsZoomEnabled = false,
                    IsPanEnabled = false,
                    Minimum = 0,
                    Maximum = 0.35,
                };

                // Each marker sits at the frequency of a period, 1/period Hz, and is labelled with
                // that period in seconds: 3 s falls at 0.333 Hz and 30 s at 0.033 Hz.
                pointAnnotation1 = new PointAnnotation { X = 1.0 / 3, Y = 0, Text = "3 (s)", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
                pointAnnotation2 = new PointAnnotation { X = 1.0 / 4, Y = 0, Text = "4", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
                pointAnnotation3 = new PointAnnotation { X = 1.0 / 5, Y = 0, Text = "5", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
                pointAnnotation4 = new PointAnnotation { X = 1.0 / 7, Y = 0, Text = "7", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
                pointAnnotation5 = new PointAnnotation { X = 1.0 / 10, Y = 0, Text = "10", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
                pointAnnotation6 = new PointAnnotation { X = 1.0 / 15, Y = 0, Text = "15", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };
                pointAnnotation7 = new PointAnnotation { X = 1.0 / 30, Y = 0, Text = "30", TextColor = App.CombinazioneScelta.Testo.ToOxyColor(), Size = 2 };

                modelCoherenceSpectrum.Annotations.Add(pointAnnotation1);
                modelCoherenceSpectrum.Annotations.Add(pointAnnotation2);
                modelCoherenceSpectrum.Annotations.Add(pointAnnotation3);
                modelCoherenceSpectrum.Annotations.Add(pointAnnotation4);
                modelCoherenceSpectrum.Annotations.Add(pointAnnotation5);
                modelCoherenceSpectrum.Annotations.Add(pointAnnotation6);
                modelCoherenceSpectrum.Annotations.Add(pointAnnotation7);

                modelCoherenceSpectrum.Axes.Add(linearAxisXCS);

                // The axis runs from -20 % of the peak up to the peak, which leaves room below
                // zero for the band strips at -12 %. With a peak of 2000 it spans -400 to 2000 in
                // steps of 500, and the strips sit at -240.
                linearAxisYCS = new LinearAxis
                {
                    MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                    MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineColor = Color.Transparent.ToOxyColor(),
                    MinorGridlineStyle = OxyPlot.LineStyle.None,
                    FontSize = 1,
                    StringFormat = "#",
                    MajorStep = maxValueStep / 4,
                    TextColor = Color.White.ToOxyColor(),
                    TickStyle = OxyPlot.Axes.TickStyle.None,
                    Minimum = -(20 * maxValueStep) / 100,
                    Maximum = maxValueStep,
                    IsZoomEnabled = false,
                    IsPanEnabled = false,
                };

                modelCoherenceSpectrum.Axes.Add(linearAxisYCS);

                serieCoherenceSpectrum = new LineSeries { Color = App.CombinazioneScelta.Grafico.ToOxyColor(), LineStyle = OxyPlot.LineStyle.Solid };

                // Only points at or below 0.35 Hz are plotted, to match the fixed X range.
                for (i = 0; i < NOUT; i++)
                {
                    if (WK1[i] <= 0.35)
                    {
                        serieCoherenceSpectrum.Points.Add(new DataPoint(WK1[i], WK2[i]));
                    }
                }

                // The green rectangle marks the breathing frequency 1/secCicoloRespiro, plus or
                // minus 0.02 Hz, at full height; a 10 s cycle covers 0.08 to 0.12 Hz.
                serieRettangoloRespiro = new AreaSeries() { Color = Color.Green.ToOxyColor(), LineStyle = OxyPlot.LineStyle.None };
                serieRettangoloRespiro.Points.Add(new DataPoint((1.0 / App.secCicoloRespiro) - 0.02, 0));
                serieRettangoloRespiro.Points.Add(new DataPoint((1.0 / App.secCicoloRespiro) - 0.02, maxValueStep));
                serieRettangoloRespiro.Points.Add(new DataPoint((1.0 / App.secCicoloRespiro) + 0.02, maxValueStep));
                serieRettangoloRespiro.Points.Add(new DataPoint((1.0 / App.secCicoloRespiro) + 0.02, 0));

                //Aree di VLF, LF e HF
                double heightLines = 12 * maxValueStep / 100;

                // Each band is a two-point area at -heightLines. OxyPlot fills an AreaSeries that
                // has no second points down to y = 0, so each band becomes a strip from
                // -heightLines to zero, with its label at the band's midpoint.
                AreaSeries areaSeriesVLF = new AreaSeries() { Color = App.CombinazioneScelta.VLF.ToOxyColor(), LineStyle = OxyPlot.LineStyle.Solid };
                areaSeriesVLF.Points.Add(new DataPoint(0, -heightLines));
                areaSeriesVLF.Points.Add(new DataPoint(0.04, -heightLines));
                PointAnnotation AreaVLFAnnotation = new PointAnnotation { X = 0.020, Y = -heightLines, Text = "VLF", TextColor = App.CombinazioneScelta.VLF.ToOxyColor(), Size = 2, TextMargin = 0, Shape = MarkerType.None };
                modelCoherenceSpectrum.Annotations.Add(AreaVLFAnnotation);

                serieLF = new AreaSeries() { Color = App.CombinazioneScelta.LF.ToOxyColor(), LineStyle = OxyPlot.LineStyle.Solid };
                serieLF.Points.Add(new DataPoint(0.04, -heightLines));
                serieLF.Points.Add(new DataPoint(0.15, -heightLines));
                PointAnnotation AreaLFAnnotation = new PointAnnotation { X = 0.095, Y = -heightLines, Text = "LF", TextColor = App.CombinazioneScelta.LF.ToOxyColor(), Size = 2, TextMargin = 0, Shape = MarkerType.None };
                modelCoherenceSpectrum.Annotations.Add(AreaLFAnnotation);


                serieHF = new AreaSeries() { Color = App.CombinazioneScelta.HF.ToOxyColor() };
                serieHF.Points.Add(new DataPoint(0.15, -heightLines));
                serieHF.Points.Add(new DataPoint(0.35, -heightLines));
                PointAnnotation AreaHFAnnotation = new PointAnnotation { X = 0.25, Y = -heightLines, Text = "HF", TextColor = App.CombinazioneScelta.HF.ToOxyColor(), Size = 2, TextMargin = 0, Shape = MarkerType.None };
                modelCoherenceSpectrum.Annotations.Add(AreaHFAnnotation);


                // This thick line in the background colour runs along y = -heightLines and is
                // added last, so it is drawn over the lower edges of the strips.
                cancelloBordoAree = new LineSeries { Color = App.CombinazioneScelta.Sfondo.ToOxyColor(), LineStyle = OxyPlot.LineStyle.Solid, StrokeThickness = 3 };

                cancelloBordoAree.Points.Add(new DataPoint(0, -heightLines));
                cancelloBordoAree.Points.Add(new DataPoint(0.35, -heightLines));

                // The order sets the drawing layers: the spectrum goes first, so the rectangle and
                // the strips paint over it.
                modelCoherenceSpectrum.Series.Add(serieCoherenceSpectrum);
                modelCoherenceSpectrum.Series.Add(serieRettangoloRespiro);
                modelCoherenceSpectrum.Series.Add(areaSeriesVLF);
                modelCoherenceSpectrum.Series.Add(serieLF);
                modelCoherenceSpectrum.Series.Add(serieHF);
                modelCoherenceSpectrum.Series.Add(cancelloBordoAree);

                PlotCoherenceSpectrum.Model = modelCoherenceSpectrum;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {{ "Message", ex.Message },{ "Where", "MainPage DrawCoherenceSpectrum" }});
            }


        }

        /// <summary>
        /// Returns the share of strong spectrum values that fall inside the breathing band, between
        /// 0 and 1, or 0 when nothing passes the threshold.
        /// </summary>
        private double CalcolaCoerenzaIstantanea()
        {
            integraleTotaleFFT = 0;
            integraleInAreaCoerenza = 0;
            valoreCoerenzaIstantanea = 0;
            // Index i maps to frequency i * passiFreq, which spreads the NOUT values evenly from 0
            // to 0.5. With NOUT = 101 the step is 0.005, so index 20 is 0.1 Hz.
            passiFreq = 0.5 / (NOUT - 1);
            XRettangoloRespiro = 1.0 / App.secCicoloRespiro;
            massimoSpettro = WK2[JMAX];
            // Values at or below 25 % of the peak are left out of both sums, so low values do not
            // dilute the ratio.
            percentualeDiScarto = 0.25;
            limiteValoreScartato = massimoSpettro * percentualeDiScarto;

            try
            {
                for (int i = 0; i < NOUT ; i++)
                {
                    // The 0.35 Hz cap uses WK1, while the band test below uses i * passiFreq.
                    if (WK2[i] > limiteValoreScartato && WK1[i] <= 0.35)
                    {
                        integraleTotaleFFT += WK2[i];
                        // The band is XRettangoloRespiro plus or minus LarghezzaRettangolo / 2,
                        // with both ends included.
                        if (i * passiFreq >= XRettangoloRespiro - App.LarghezzaRettangolo / 2 && i * passiFreq <= XRettangoloRespiro + App.LarghezzaRettangolo / 2)
                        {
                            integraleInAreaCoerenza += WK2[i];
                        }
                    }
                }

                if (integraleTotaleFFT > 0)
                {
                    // Example: a peak of 100 gives a threshold of 25. In-band values of 30 and 60
                    // plus an out-of-band value of 40 give 90 / 130 ≈ 0.69.
                    valoreCoerenzaIstantanea = integraleInAreaCoerenza / integraleTotaleFFT;
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string>
                {{ "Message", ex.Message },{ "Where", "MainPage CalcolaCoerenzaIstantanea" }});
            }

            // If the loop throws, the result is still 0, because it was reset before the try.
            return valoreCoerenzaIstantanea;
        }
    }
}
