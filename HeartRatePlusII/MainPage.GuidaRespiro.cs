/*
 * Draws the breathing guide and the measurement plots, and turns camera samples into beat-to-beat
 * intervals. ReadCamera drains the available camera frames. It filters each frame with a high-pass
 * IIR stage and then a low-pass FIR stage, and keeps the raw, filtered and derivative frames in
 * shared buffers. After each frame it calls CalcolaRR, which finds negative-to-positive zero
 * crossings of the derivative and appends accepted intervals to App.RR. DrawPallinoAsync animates
 * a dot along the breathing pattern while App.ActiveSession is true and starts PlayAndFadeOut for
 * the inhale and exhale cues, and OnPaintSurface draws the same pattern as a fixed path.
 * DrawCoherence and DrawTest build fresh OxyPlot models and hand them to the plot views through
 * the main thread.
 */
using Plugin.SimpleAudioPlayer;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.StoreReview;
using SkiaSharp;
using System.Resources;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using System.Runtime.CompilerServices;
using OxyPlot.Xamarin.Forms;

namespace HeartRatePlusII
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Rebuilds the coherence plot from scratch on every call. It also resizes and fades the
        /// background images according to the mean coherence. The X axis spans 0 to 20, the same
        /// range that CreateNormalDistributionSeries samples. The Y axis stops at 0.4, just above
        /// the curve's highest possible peak. All axis labels and tick lines are transparent, so
        /// only the gridlines and the curve show.
        /// </summary>
        private void DrawCoherence(double valoreCoerenzaIstantanea, double valoreCoerenzaMedia)
        {
            try
            {
                modelCoherence = new OxyPlot.PlotModel
                {
                    TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                    PlotAreaBorderColor = Color.Transparent.ToOxyColor(),
                    Padding = new OxyPlot.OxyThickness(18, 30, 22, 15)
                };

                var linearAxisXC = new OxyPlot.Axes.LinearAxis
                {
                    TextColor = Color.Transparent.ToOxyColor(),
                    TicklineColor = Color.Transparent.ToOxyColor(),
                    MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                    MajorStep = 4,
                    MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineColor = Color.Transparent.ToOxyColor(),
                    MinorGridlineStyle = OxyPlot.LineStyle.Dot,
                    Position = OxyPlot.Axes.AxisPosition.Bottom,
                    Minimum = 0,
                    Maximum = 20,
                };
                modelCoherence.Axes.Add(linearAxisXC);

                var linearAxisYC = new OxyPlot.Axes.LinearAxis
                {
                    MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                    MajorStep = 0.08,
                    MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                    MinorGridlineColor = Color.Transparent.ToOxyColor(),
                    MinorGridlineStyle = OxyPlot.LineStyle.Dot,
                    FontSize = 0.1,
                    StringFormat = "#",
                    TextColor = Color.Transparent.ToOxyColor(),
                    TicklineColor = Color.Transparent.ToOxyColor(),
                    Minimum = 0,
                    Maximum = 0.4
                };
                modelCoherence.Axes.Add(linearAxisYC);

                // The mean is scaled by 1.25 and capped at 1, then squared for both opacity and
                // scale. For example, a mean of 0.4 gives 0.5 and then 0.25. Any mean of 0.8 or
                // more reaches full opacity and full scale.
                double baseOpacity = valoreCoerenzaMedia * 1.25f;
                if (baseOpacity > 1)
                {
                    baseOpacity = 1;
                }
                double newOpacity = (baseOpacity * baseOpacity);
                double newScale = (baseOpacity * baseOpacity);

                // FadeTo is not awaited, so the 250 ms fade runs while the method goes on to build
                // the plot.
                CoherenceBackgroundImageCustom.FadeTo(newOpacity, 250);
                CoherenceBackgroundImageDefault.FadeTo(newOpacity, 250);

                // The scale changes at once, with no animation, unlike the opacity.
                CoherenceBackgroundImageCustom.Scale = newScale;
                CoherenceBackgroundImageDefault.Scale = newScale;


                // The bell curve's height follows the instantaneous value, while the images above
                // follow the mean.
                modelCoherence.Series.Add(CreateNormalDistributionSeries(valoreCoerenzaIstantanea));

                // The callers run on the main thread (the session timer), which takes the model on
                // its next pass.
                Device.BeginInvokeOnMainThread(() =>
                {
                    PlotCoherence.Model = modelCoherence;
                });

            }
            catch (Exception ex)
            {
                // Errors are reported to App Center with their location and are not rethrown, so
                // the plot keeps whatever model it showed before.
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "MainPage DrawCoherence" } });
            }
        }

        /// <summary>
        /// Plots at most the last 180 values of the list as a line. An empty list returns before
        /// anything is built, leaving PlotTest unchanged. The axes and the series are stored in
        /// class fields rather than locals.
        /// </summary>
        private void DrawTest(List<Frame> VettoreValori)
        {
            if (VettoreValori.Count == 0)
            {
                return;
            }

            modelTest = new OxyPlot.PlotModel
            {
                TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                PlotAreaBorderColor = Color.Transparent.ToOxyColor(),
                Padding = new OxyPlot.OxyThickness(20, 30, 20, 15)
            };
            
            linearAxisXT = new OxyPlot.Axes.LinearAxis
            {
                AxislineColor = Color.Red.ToOxyColor(),
                TextColor = Color.Transparent.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MinorGridlineColor = App.CombinazioneScelta.MinorGrid.ToOxyColor(),
                MinorGridlineStyle = OxyPlot.LineStyle.Dot,
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                MajorStep = 10,
                MinimumRange = 60,
                StartPosition = 0
            };
            modelTest.Axes.Add(linearAxisXT);

            // MaximumRange caps the visible vertical span at 20 units. The single extra gridline
            // draws a green reference line at zero.
            linearAxisYT = new OxyPlot.Axes.LinearAxis
            {
                MajorGridlineColor = App.CombinazioneScelta.MajorGrid.ToOxyColor(),
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MinorGridlineColor = App.CombinazioneScelta.MinorGrid.ToOxyColor(),
                MinorGridlineStyle = OxyPlot.LineStyle.Dot,
                TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                MaximumRange = 20,
                ExtraGridlines = new double[1],
            };
            linearAxisYT.ExtraGridlines[0] = 0;
            linearAxisYT.ExtraGridlineColor = Color.Green.ToOxyColor();

            modelTest.Axes.Add(linearAxisYT);

            serie = new OxyPlot.Series.LineSeries() { Color = App.CombinazioneScelta.Grafico.ToOxyColor() };
            serie.LineStyle = OxyPlot.LineStyle.Solid;

            // This picks the first index to plot. With 250 frames, j = 70 and indices 70 to 249
            // are drawn, which is 180 points. With 100 frames, j would be -80, so it is clamped to
            // 0 and every frame is drawn.
            int nValori = 180;
            int j = (VettoreValori.Count) - nValori;
            if (j < 0)
            {
                j = 0;
            }
            // i is a class member rather than a local; CalcolaRR also uses it as its loop counter.
            for (i = j; i < VettoreValori.Count; i++)
            {
                // The X value is the frame's index in the list, not its timestamp. The X axis's
                // MinimumRange of 60 keeps at least 60 index units visible.
                serie.Points.Add(new OxyPlot.DataPoint(i, VettoreValori[i].value));
            }


            modelTest.Series.Add(serie);
            

            Device.BeginInvokeOnMainThread(() =>
            {
                PlotTest.Model = modelTest;
            });
        }

        
        /// <summary>
        /// Moves App.pallino through two breathing cycles per loop pass until App.ActiveSession
        /// becomes false. ActiveSession is checked before each phase, so a stop takes effect once
        /// the running TranslateTo finishes. Each call adds App.pallino to layoutAbs again.
        /// Exceptions are reported and end the loop.
        /// </summary>
        private async void DrawPallinoAsync() // guida respiro
        {
            App.pallino.IsVisible = true;

            long TsleepElaborazione = 0;
            try
            {
                double Xpos = -18;
                double Ypos_round = Ypos - 18;
                double margineDestroAltoX = 5;   //coeff che tiene conto del cerchio grigio 
                double margineDestroAltoY = 5;   //
                double offsetYgridRow = gridEndHeightRow;
                // The dot's horizontal margin is 5% of the screen width less 40. For example, a
                // ScreenWidth of 400 gives 360 / 100 * 5 = 18.
                double raggioInspirazione = ((5) * (((App.ScreenWidth - 40) / 100))); //5%
                double larghezzaAriaRespiro = AreaRespiro.Width; //ScreenWidth - 40
                double larghezzaMaxRrangePallino = AreaRespiro.Width / 2;
                double altezzaAriaRespiro = AreaRespiro.Height;
                layoutAbs.Children.Add(App.pallino);

                double Xfix = Xpos + margineDestroAltoX + raggioInspirazione + 2; //+2 per precisione estetica :)
                double Yfix = Ypos_round + margineDestroAltoY + offsetYgridRow;

                double xPos1 = Xfix; //xinit Pallino
                // The start position is the bottom-left of AreaRespiro. Every TranslateTo below is
                // an offset from this layout position.
                double yPos1 = Yfix + AreaRespiro.Height; //yinit Pallino

                AbsoluteLayout.SetLayoutBounds(App.pallino, new Rectangle(xPos1, yPos1, 36, 36));

                double WdistFormInspirazione; int gprInspirazione;
                double WdistFormPausa1; int gprPausa1;
                double WdistFormEspirazione; int gprEspirazione;
                double WdistFormPausa2; int gprPausa2;

                // Each phase gets its percentage of half the area's width. When the four
                // percentages add up to 100, one cycle covers half the width and the two cycles in
                // a pass cover all of it. For example, Inspirazione 40 with a width of 300 gives
                // 40 * 150 / 100 = 60.
                WdistFormInspirazione = (App.tipoRespoiroSelezionato.Inspirazione * larghezzaMaxRrangePallino) / 100;
                WdistFormPausa1 = App.tipoRespoiroSelezionato.Pausa1 * larghezzaMaxRrangePallino / 100;
                WdistFormEspirazione = App.tipoRespoiroSelezionato.Espirazione * larghezzaMaxRrangePallino / 100;
                WdistFormPausa2 = App.tipoRespoiroSelezionato.Pausa2 * larghezzaMaxRrangePallino / 100;

                // The first pass's durations in ms: percent * 10 * seconds equals percent / 100 of
                // the cycle in ms. For example, 40 and 10 s give 4000 ms. Later passes use the
                // formula at the end of the loop.
                gprInspirazione = App.tipoRespoiroSelezionato.Inspirazione * 10 * App.secCicoloRespiro;
                string fileSoundPath = "inspira3.wav";
                // Both cue sounds are loaded once, before the loop, and the same player instances
                // are reused every pass.
                GuidaSoundInsp.Load(fileSoundPath);
                gprPausa1 = App.tipoRespoiroSelezionato.Pausa1 * 10 * App.secCicoloRespiro;
                gprEspirazione = App.tipoRespoiroSelezionato.Espirazione * 10 * App.secCicoloRespiro;
                fileSoundPath = "espira3.wav";
                GuidaSoundEsp.Load(fileSoundPath);
                gprPausa2 = App.tipoRespoiroSelezionato.Pausa2 * 10 * App.secCicoloRespiro;

                // The watch is reset at the end of each pass and started again at the top, so each
                // reading covers exactly one pass.
                Stopwatch watchTimer = Stopwatch.StartNew();
                while (App.ActiveSession)
                {
                    watchTimer.Start();

                    // A zero-length translation snaps the dot back to its start position before
                    // the new pass begins.
                    await App.pallino.TranslateTo(0, 0, 0);
                    // The audio setting is read again on every pass, so switching it on or off
                    // takes effect from the next pass.
                    bool audioGuida = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("suonoGuida"));

                    // deltaX only grows during a pass and walks the dot rightwards. deltaY is 0 at
                    // the bottom edge and -altezzaAriaRespiro at the top edge, because TranslateTo
                    // takes offsets from the layout position, not steps.
                    double deltaX = 0, deltaY = 0;
                    if (App.ActiveSession)
                    {
                        guidaTrattieni2.TextDecorations = TextDecorations.Underline;
                        // The pass opens with half of Pausa2 and closes with the other half.
                        // Between them are inhale, hold, exhale, Pausa2, inhale, hold and exhale,
                        // which together make two whole cycles.
                        deltaX = WdistFormPausa2 / 2;
                        deltaY = 0;
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprPausa2 / 2)); ;
                    }

                    if (App.ActiveSession)
                    {
                        guidaTrattieni2.TextDecorations = TextDecorations.None;
                        guidaInspira.TextDecorations = TextDecorations.Underline;
                        deltaX += WdistFormInspirazione;
                        deltaY = -altezzaAriaRespiro;
                        if (audioGuida)
                        {
                            // PlayAndFadeOut is async void and not awaited. The cue therefore
                            // plays alongside the movement, and both are sized to the same
                            // duration.
                            PlayAndFadeOut(GuidaSoundInsp, gprInspirazione);
                        }
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprInspirazione));
                    }

                    if (App.ActiveSession)
                    {
                        guidaTrattieni1.TextDecorations = TextDecorations.Underline;
                        guidaInspira.TextDecorations = TextDecorations.None;
                        deltaX += WdistFormPausa1;
                        deltaY = -altezzaAriaRespiro;
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprPausa1));
                    }

                    if (App.ActiveSession)
                    {
                        guidaTrattieni1.TextDecorations = TextDecorations.None;
                        guidaEspira.TextDecorations = TextDecorations.Underline;
                        deltaX += WdistFormEspirazione;
                        deltaY = 0;
                        if (audioGuida)
                        {
                            PlayAndFadeOut(GuidaSoundEsp, gprEspirazione);
                        }
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprEspirazione));
                    }

                    if (App.ActiveSession)
                    {
                        guidaTrattieni2.TextDecorations = TextDecorations.Underline;
                        guidaEspira.TextDecorations = TextDecorations.None;
                        deltaX += WdistFormPausa2;
                        deltaY = 0;
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprPausa2));
                    }


                    // The second cycle repeats the first, continuing rightwards from where the
                    // first one ended.
                    if (App.ActiveSession)
                    {
                        guidaTrattieni2.TextDecorations = TextDecorations.None;
                        guidaInspira.TextDecorations = TextDecorations.Underline;
                        deltaX += WdistFormInspirazione;
                        deltaY = -altezzaAriaRespiro;
                        if (audioGuida)
                        {
                            PlayAndFadeOut(GuidaSoundInsp, gprInspirazione);
                        }
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprInspirazione));
                    }

                    if (App.ActiveSession)
                    {
                        guidaTrattieni1.TextDecorations = TextDecorations.Underline;
                        guidaInspira.TextDecorations = TextDecorations.None;
                        deltaX += WdistFormPausa1;
                        deltaY = -altezzaAriaRespiro;
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprPausa1));
                    }

                    if (App.ActiveSession)
                    {
                        guidaTrattieni1.TextDecorations = TextDecorations.None;
                        guidaEspira.TextDecorations = TextDecorations.Underline;
                        deltaX += WdistFormEspirazione;
                        deltaY = 0;
                        if (audioGuida)
                        {
                            PlayAndFadeOut(GuidaSoundEsp, gprEspirazione);
                        }
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprEspirazione));
                    }


                    if (App.ActiveSession)
                    {
                        guidaTrattieni2.TextDecorations = TextDecorations.Underline;
                        guidaEspira.TextDecorations = TextDecorations.None;
                        deltaX += WdistFormPausa2 / 2;
                        deltaY = 0;
                        await App.pallino.TranslateTo(deltaX, deltaY, Convert.ToUInt32(gprPausa2 / 2)); ;
                    }

                    // зависит от планшета, при каждой итерации вычисляем задержку
                    watchTimer.Stop();
                    // One loop pass covers two full breathing cycles, so the expected time is 2 *
                    // secCicoloRespiro * 1000. Whatever the animations took beyond that is taken
                    // off the next pass, half from each cycle, to keep the overall rhythm.
                    TsleepElaborazione = (watchTimer.ElapsedMilliseconds - (App.secCicoloRespiro * 1000 * 2)) / 2;
                    // Reset sets the elapsed time to zero. The Start at the top of the loop then
                    // begins timing the next pass.
                    watchTimer.Reset();

                    // A pass that finishes early is clamped to zero, so phases are only ever
                    // shortened, never lengthened.
                    if (TsleepElaborazione < 0)
                    {
                        TsleepElaborazione = 0;
                    }
                    // Each phase gets its percentage share of one cycle, shortened by half the
                    // previous overrun. Example: Inspirazione 40, secCicoloRespiro 10, a pass
                    // 600 ms over gives 40 * (10000 - 300) / 100 = 3880 ms.
                    gprInspirazione = Convert.ToInt32((((App.tipoRespoiroSelezionato.Inspirazione * ((App.secCicoloRespiro * 1000) - TsleepElaborazione)) / 100)));
                    gprPausa1 = Convert.ToInt32((((App.tipoRespoiroSelezionato.Pausa1 * ((App.secCicoloRespiro * 1000) - TsleepElaborazione)) / 100)));
                    gprEspirazione = Convert.ToInt32((((App.tipoRespoiroSelezionato.Espirazione * ((App.secCicoloRespiro * 1000) - TsleepElaborazione)) / 100)));
                    gprPausa2 = Convert.ToInt32((((App.tipoRespoiroSelezionato.Pausa2 * ((App.secCicoloRespiro * 1000) - TsleepElaborazione)) / 100)));

                }

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "MainPage DrawPallinoAsync" } });
            }
        }        

        /// <summary>
        /// Plays the clip from the start at full volume for duration_ms minus the fade and a 100 ms
        /// margin. It then lowers the volume in 20 steps over the fade and stops. Nothing happens
        /// when guidaAudioInStatoAttivo is false. Each call stores a new token source in
        /// App.PlayAndFadeOut_cts, and cancelling that source silences and stops the player at
        /// once.
        /// </summary>
        public async void PlayAndFadeOut(ISimpleAudioPlayer _player, int duration_ms)
        {
            {
                App.PlayAndFadeOut_cts = new CancellationTokenSource();
                try
                {
                    if (guidaAudioInStatoAttivo)
                    {
                        fadeDuration = 1000;
                        fadeCycles = 20;                                // step 
                        fadeVolumeStep = 1 / (double)fadeCycles;
                        margineDopo = 100;
                        // With 4000 ms the fade is 1000 ms in 50 ms steps and the hold is 2900 ms.
                        // With 800 ms the fade shrinks to 700 ms in 35 ms steps and the hold is 0.
                        // All three values are integers, so the step length is truncated.
                        if ((duration_ms) <= (fadeDuration + margineDopo))
                        {
                            // il file audio è corto tanto da aver bisogno di un fadout ridotto
                            fadeDuration = (duration_ms) - margineDopo;
                        }
                        fadeStepDuration = fadeDuration / fadeCycles;

                        _player.Seek(0);
                        _player.Play();
                        _player.Volume = 1;

                        await Task.Delay((duration_ms) - fadeDuration - margineDopo
                                        , App.PlayAndFadeOut_cts.Token);

                        // fade out update

                        fadeVolume = 1;
                        // Each step lowers the volume by 1/20 until it is no longer positive,
                        // which takes about fadeCycles steps.
                        while (fadeVolume > 0)
                        {
                            _player.Volume = fadeVolume;
                            await Task.Delay(fadeStepDuration
                                            , App.PlayAndFadeOut_cts.Token);
                            fadeVolume = fadeVolume - fadeVolumeStep;
                        }
                        // The volume is forced to exactly 0 before stopping, whatever value the
                        // last subtraction left.
                        _player.Volume = 0;
                        _player.Stop();
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation during either delay ends here, silencing and stopping the
                    // player without reporting an error.
                    _player.Volume = 0;
                    _player.Stop();
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "MainPage PlayAndFadeOut 2" } });
                }

                // The token source is cleared when the run ends, whether it completed, was
                // cancelled or failed.
                App.PlayAndFadeOut_cts = null;
            }
        }

        /// <summary>
        /// Draws the breathing pattern as a connected line with a point at every corner. It uses
        /// the same phase order as DrawPallinoAsync: half Pausa2, then two cycles, then half
        /// Pausa2. The bottom edge is 3 px above the canvas bottom and the top edge is 3 px below
        /// its top. graphHeight and graphWidth store the canvas size in fields. Both paints are
        /// created and disposed within each call.
        /// </summary>
        private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            float posFondo = e.Info.Height - 3;
            float posTop = 3;

            // ottengo dimensioni del grafico
            graphHeight = e.Info.Height;
            float larghezzaGrafico = e.Info.Width;
            graphWidth = e.Info.Width;

            // creo "penna" e "scalpello"
            brush = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                StrokeWidth = 4,
                FilterQuality = SKFilterQuality.High,
                Color = App.CombinazioneScelta.Grafico.ToSKColor()
            };


            brushPoint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                StrokeWidth = 4,
                FilterQuality = SKFilterQuality.High,
                Color = App.CombinazioneScelta.Grafico.ToSKColor()
            };

            // distanze del nuovo grafico per tipologia
            float WdistFormInspirazione1, WdistFormPausa11, WdistFormEspirazione1, WdistFormPausa21;

            // Each phase again takes its percentage of half the width. For example, a 600 px
            // canvas with Inspirazione 40 gives 40 * 600 / 2 / 100 = 120 px.
            WdistFormInspirazione1 = App.tipoRespoiroSelezionato.Inspirazione * larghezzaGrafico / 2 / 100;
            WdistFormPausa11 = App.tipoRespoiroSelezionato.Pausa1 * larghezzaGrafico / 2 / 100;
            WdistFormEspirazione1 = App.tipoRespoiroSelezionato.Espirazione * larghezzaGrafico / 2 / 100;
            WdistFormPausa21 = App.tipoRespoiroSelezionato.Pausa2 * larghezzaGrafico / 2 / 100;

            // ottengo finestra di disegno
            SKCanvas canvas = e.Surface.Canvas;

            // Clear with no color wipes the canvas to transparent, so nothing from the previous
            // paint remains.
            canvas.Clear();

            // getting distance form second graph point
            float xP1 = 0, yP1 = 0, xP2 = 0, yP2 = 0;

            xP1 = 0;
            yP1 = posFondo;
            // The first segment is flat along the bottom for half of Pausa2, matching the dot's
            // first move.
            xP2 = WdistFormPausa21 / 2;
            yP2 = posFondo;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
            // With a fill paint of width 4, DrawPoint marks each corner of the path with a small
            // dot.
            canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);

            xP1 = xP2;
            yP1 = yP2;
            xP2 = xP1 + WdistFormInspirazione1;
            yP2 = posTop;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
            canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);

            xP1 = xP2;
            yP1 = yP2;
            xP2 = xP1 + WdistFormPausa11;
            yP2 = posTop;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
            canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);

            xP1 = xP2;
            yP1 = yP2;
            xP2 = xP1 + WdistFormEspirazione1;
            yP2 = posFondo;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
            canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);

            xP1 = xP2;
            yP1 = yP2;
            xP2 = xP1 + WdistFormPausa21;
            yP2 = posFondo;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
            canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);


            xP1 = xP2;
            yP1 = yP2;
            xP2 = xP1 + WdistFormInspirazione1;
            yP2 = posTop;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
            canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);

            xP1 = xP2;
            yP1 = yP2;
            xP2 = xP1 + WdistFormPausa11;
            yP2 = posTop;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
            canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);

            xP1 = xP2;
            yP1 = yP2;
            xP2 = xP1 + WdistFormEspirazione1;
            yP2 = posFondo;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
            canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);

            xP1 = xP2;
            yP1 = yP2;
            // The path closes with the remaining half of Pausa2 and ends at the right edge when
            // the percentages add up to 100.
            xP2 = xP1 + WdistFormPausa21 / 2;
            yP2 = posFondo;

            canvas.DrawLine(xP1, yP1, xP2, yP2, brush);
             canvas.DrawPoint(new SKPoint(xP2, yP2), brushPoint);

            brush.Dispose();
            brushPoint.Dispose();
        }


        /// <summary>
        /// Samples a standard normal density centred on X = 10 over the range 0 to 20. Its height
        /// is scaled by the instantaneous coherence and raised so the curve never falls below
        /// 0.002. With a value of 1 the peak is about 0.3989 * 0.996 + 0.002, roughly 0.399, just
        /// under the plot's maximum of 0.4. With 0 the curve is flat at 0.002.
        /// </summary>
        static OxyPlot.Series.FunctionSeries CreateNormalDistributionSeries(double valoreCoernzaIstantanea)
        {
            double xMin = 0;
            double xMax = 20;
            double xMed = xMax / 2;

            int nPunti = 0;
            double X = 0;
            double Y = 0;


            int nStep = 127;
            double min = 0.002;

            OxyPlot.Series.FunctionSeries fun = new OxyPlot.Series.FunctionSeries()
            {
                Color = App.CombinazioneScelta.Grafico.ToOxyColor(),
                StrokeThickness = 2,
            };

            // Canonical spline interpolation smooths the line between the 127 samples.
            fun.CanTrackerInterpolatePoints = true;
            fun.InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CanonicalSpline;

            for (nPunti = 0; nPunti < nStep; nPunti++)
            {

                // The step is 20 / 126, about 0.159, and sample 63 falls exactly on X = 10, so the
                // peak itself is drawn.
                X = xMin + (xMax - xMin) * nPunti / (nStep - 1);

                Y = (1 / Math.Sqrt(2 * Math.PI)) * Math.Exp(-(X - xMed) * (X - xMed) / 2);

                // The factor 1 - 2 * min keeps the top of the curve near the unscaled height after
                // the 0.002 lift is added.
                Y = Y * valoreCoernzaIstantanea * (1 - (2 * min)) + min;

                fun.Points.Add(new OxyPlot.DataPoint(X, Y));
            }

            return fun;
        }


        /// <summary>
        /// Reads frames while the camera reports data. It stops early as soon as CalcolaRR accepts
        /// an interval, so each call adds at most one value to App.RR. Any remaining frames are
        /// left for the next call. A null frame is skipped without being buffered.
        /// </summary>
        bool ReadCamera()
        {
            bool result = false;
            try
            {
                while (DependencyService.Get<IGetCameraAccess>().DatiDisponibili() && result == false)
                {
                    frameAttuale = DependencyService.Get<IGetCameraAccess>().ReadAvRed();

                    if (frameAttuale != null)
                    {
                        BufferDatiCameraGrezzi.Add(frameAttuale);

                        valFiltrato = (float)frameAttuale.value;
                        // Both filters keep state between samples, so frames must pass through
                        // them in arrival order, high-pass first.
                        valFiltrato = filtroHP30Hz_07Hz.IIr(valFiltrato);
                        valFiltrato = filtroLP30Hz_2Hz.Fir(valFiltrato);
                        frameFiltrato = new Frame(valFiltrato, frameAttuale.timeStamp);
                        BufferDatiFiltrati.Add(frameFiltrato);

                        // The derivative stays 0 until at least three filtered frames exist. At
                        // three frames the previous frame is the one at index 1.
                        framePrecedente = null;
                        valDerivata = 0;
                        if (BufferDatiFiltrati.Count > 2)
                        {
                            if (BufferDatiFiltrati.ElementAt(BufferDatiFiltrati.Count - 2) != null)
                            {
                                framePrecedente = BufferDatiFiltrati.ElementAt(BufferDatiFiltrati.Count - 2);
                            }
                            valDerivata = CalcolaDerivata(BufferDatiFiltrati.Last(), framePrecedente);
                        }
                        // The derivative frame keeps the raw frame's timestamp, which CalcolaRR
                        // uses to time the zero crossings.
                        frameDerivato = new Frame(valDerivata, frameAttuale.timeStamp);
                        BufferDatiDerivate.Add(frameDerivato);

                        result = CalcolaRR();
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "MainPage ReadCamera" } });
            }
            return result;
        }

        /// <summary>
        /// Works on the last two derivative frames and reports a beat when the derivative crosses
        /// from negative to zero or above. result, RRnuovo and Xd are class fields reset on every
        /// call. The accepted range comes from the app settings. For example, BPMmin 40 gives a
        /// maxRR of 1500 ms and BPMmax 200 gives a minRR of 300 ms.
        /// </summary>
        bool CalcolaRR()
        {
            result = false;
            RRnuovo = 0;
            Xd = 0;

            maxRR = (60.0 / App.BPMmin) * 1000;
            minRR = (60.0 / App.BPMmax) * 1000;

            if (BufferDatiDerivate.Count >= 2)
            {
                lastFrame = BufferDatiDerivate.Last();
                framePrec = BufferDatiDerivate.ElementAt(BufferDatiDerivate.Count - 2);

                if (lastFrame.value >= 0 && framePrec.value < 0)
                {
                    // A crossing counts only if the derivative's minimum before it is below
                    // -0.0003. Shallower dips are rejected without touching lastRRtimeStamp.
                    ultimoMinimoDerivata = CercaMinimoDerivata(BufferDatiDerivate);
                    if (ultimoMinimoDerivata > -0.0003)
                    {
                        return false;
                    }

                    Y1 = framePrec.value;
                    X2 = (lastFrame.timeStamp - framePrec.timeStamp).TotalMilliseconds;
                    Y2 = lastFrame.value;

                    // Linear interpolation finds where the line between the two frames crosses
                    // zero, in ms after framePrec. For example, Y1 = -0.002, Y2 = 0.001 and X2 =
                    // 30 give Xd = 0.06 / 0.003 = 20 ms. Because Y1 < 0 <= Y2, the divisor is
                    // always positive.
                    Xd = -(Y1 * X2) / (Y2 - Y1);

                    // The candidate interval runs from the last beat reference to the interpolated
                    // crossing time.
                    RRnuovo = (int)(framePrec.timeStamp - lastRRtimeStamp).TotalMilliseconds + (int)Math.Round(Xd);

                    // A negative interval records nothing and moves the reference to the current
                    // frame.
                    if (RRnuovo < 0)
                    {
                        lastRRtimeStamp = lastFrame.timeStamp;
                        return false;
                    }


                    // An interval longer than maxRR records nothing. The reference is moved
                    // forward by the interval, so the next interval is measured from this
                    // crossing.
                    if (RRnuovo > maxRR)
                    {
                        lastRRtimeStamp = lastRRtimeStamp.AddMilliseconds(RRnuovo); //jump di un intervallo
                        return false;
                    }

                    // The mean of up to the last three accepted minima serves as the reference
                    // depth. With no history, the current minimum is its own reference.
                    int nMedia = 3;
                    int maxMediamobile = nMedia;
                    double mediaMinimi = 0;


                    if (BufferMinimi.Count == 0)
                    {
                        mediaMinimi = ultimoMinimoDerivata;
                    }
                    else
                    {
                        if (BufferMinimi.Count > maxMediamobile)
                        {
                            nMedia = maxMediamobile;
                        }
                        else
                        {
                            nMedia = BufferMinimi.Count;
                        }

                        for (i = 1; i <= nMedia; i++)
                        {
                            mediaMinimi = mediaMinimi + BufferMinimi.ElementAt(BufferMinimi.Count - i);
                        }
                        mediaMinimi = mediaMinimi / nMedia;
                    }



                    // The mean is negative, so scartoMinimiLow = mean * (1 - p / 100). For
                    // example, with percentualeScartoMinimi 50 and a mean of -0.001 the threshold
                    // is -0.0005. The current dip must then be at least half as deep as the recent
                    // average.
                    limiteScartoMinimi = (percentualeScartoMinimi * mediaMinimi) / 100;

                    scartoMinimiLow = (mediaMinimi + (-limiteScartoMinimi));

                    if (RRnuovo > minRR && ultimoMinimoDerivata <= (scartoMinimiLow))
                    {
                        // Only minima shallower than twice the mean join the history. With a mean
                        // of -0.001, a dip of -0.0015 is stored and one of -0.0025 is not. On the
                        // first beat the condition holds, so the buffer gets its first entry.
                        if (ultimoMinimoDerivata > (2 * mediaMinimi))
                        {
                            BufferMinimi.Add(ultimoMinimoDerivata);
                        }

                        // The interval is recorded in ms, and returning true makes ReadCamera stop
                        // draining frames for this call.
                        App.RR.Add(RRnuovo);
                        result = true;
                        //здесь временной интервал каждой итерации смен rr, а не просто статический
                        lastRRtimeStamp = lastRRtimeStamp.AddMilliseconds(RRnuovo);
                    }
                }
            }
            return result;
        }
    }
}
