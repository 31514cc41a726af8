/*
 * Runs an exercise session on the main page, from a start/stop press through a timer-driven
 * processing loop to shutdown. StartStopEsercizio flips App.ActiveSession, prepares the page,
 * starts the camera or reads the Bluetooth sensor, then calls CicloPrincipale. Each timer tick in
 * CicloPrincipale takes at most one new RR interval into App.RR, smooths it with
 * EffettuaCorrezioniRR, advances the beat trace with DrawElettrocardiogramma and may stop the
 * session itself. Every stop path clears App.ActiveSession, releases the sensor and archives the
 * session when App.RR holds at least 16 values and App.ArchivedSession is false. Failures are
 * reported to App Center Crashes rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Xamarin.Forms;
using Microsoft.AppCenter.Analytics;
using OxyPlot.Series;
using Plugin.SimpleAudioPlayer;
using Xamarin.Essentials;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using HeartRatePlusII.Resources;

// To learn more about using XAML, go to https://aka.ms/xamarinforms-from-xaml

namespace HeartRatePlusII
{
    public partial class MainPage : ContentPage

    {

        /// <summary>
        /// Because the method is async void, callers cannot await it or see its exceptions, so each
        /// stage catches and reports its own errors.
        /// </summary>
        private async void StartStopEsercizio()
        {
            //Start-Stop button behaviour + core starting methods
            App.ActiveSession = !App.ActiveSession;

            // Both settings are read before the branch, so a change made while a session runs only
            // takes effect on the next start.
            bool flash = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("statoFlash"));
            string imgScelta = DependencyService.Get<IGetVariables>().GetVariable("ImmagineSfondoScelta");

            // The flag was flipped just above, so true here means the press starts a session and
            // false means it stops one.
            if (App.ActiveSession)
            {
                try
                {
                    Analytics.TrackEvent("Start Exercise", new Dictionary<string, string> {

                        {"IsPurchased", IsPurchased().ToString() }

                    });

                    // Init runs before the labels and buttons change, so the new session starts
                    // from the state it sets up.
                    Init();

                    // Clearing the flag lets a stop path archive this session once; the archiving
                    // calls are guarded by it.
                    App.ArchivedSession = false;
                    Start.Text = AppResource.String11; //"Stop";
                    punteggio.Text = AppResource.String12+"..."; //"Wait ..."

                    // The plus and minus buttons are hidden and disabled for the whole session;
                    // StopEsercizio restores them.
                    buttonPiu.IsEnabled = false;
                    buttonPiu.IsVisible = false;
                    
                    buttonMeno.IsEnabled = false;
                    buttonMeno.IsVisible = false;

                    guidaAudioInStatoAttivo = true;

                    // Only the image matching the setting is made visible; neither image is hidden
                    // here.
                    if(imgScelta == "default")
                    {
                        CoherenceBackgroundImageDefault.IsVisible = true;
                    }
                    if (imgScelta == "custom")
                    {
                        CoherenceBackgroundImageCustom.IsVisible = true;
                    }

                    DeviceDisplay.KeepScreenOn = true;

                    if (TipoSensoreAttivo == "camera")
                    {
                        try
                        {
                            // If permission is already granted, the pulse indicator is drawn first
                            // and the camera is then started with the stored frame rate and the
                            // flash setting.
                            if (await CheckCameraPermission())
                            {
                                DrawPallinoAsync();

                                // The string returned by InitCamera is kept in errorDetection and
                                // added to the crash report below, so a failing start can be
                                // traced.
                                errorDetection = DependencyService.Get<IGetCameraAccess>().InitCamera(App.FPS, flash, true);
                            }
                            else
                            {
                                //Richiedo autorizzazioni fotocamera se non ho ancora mai acconsentito
                                if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
                                {
                                    if (await DisplayAlert(AppResource.String76, AppResource.String113, AppResource.String81, AppResource.String82) == true) //"Hear Rate+ II","Required Camera Permission!","Settings","Cancel"
                                    {
                                        //Click ok apri impostazioni
                                        DependencyService.Get<IAppSettingsHelper>().OpenAppSettings();
                                    }
                                }
                                // Without this reset, the next press would run the stop branch
                                // instead of starting; the page goes back to its stopped state.
                                App.ActiveSession = false;
                                // StopEsercizio restores the buttons, labels and screen state that
                                // were changed above before permission was refused.
                                await StopEsercizio();
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // This catch only reports the error; execution falls through to the
                            // Bluetooth check and then starts CicloPrincipale even when the camera
                            // did not start.
                            Crashes.TrackError(ex, new Dictionary<string, string> {
                            { "Message", ex.Message },
                            { "Where", "MainPage StartStopEsercizio 1 "+errorDetection }
                            });
                        }
                    }
                    if (TipoSensoreAttivo == "bluetooth")
                    {
                        // The sensor state is set to "Red" before reading; the signal-loss stop in
                        // CicloPrincipale only fires while it is "Green".
                        semaforoBluetooth = "Red";
                        DrawPallinoAsync();
                        // ReadBLE is awaited, so the processing loop only starts after it
                        // completes.
                        await ReadBLE();
                    }

                    // Starts the timer loop for either sensor; the loop stops itself once
                    // App.ActiveSession becomes false.
                    CicloPrincipale();

                }

                catch (Exception ex)
                {

                    Crashes.TrackError(ex, new Dictionary<string, string> {
                            { "Message", ex.Message },
                            { "Where", "MainPage StartStopEsercizio 2" }
                    });
                }
            }
            else
            {
                await StopEsercizio();
            }
        }

        /// <summary>
        /// Returns true only for a granted status. The status starts as Denied, so a check that
        /// throws counts as not granted.
        /// </summary>
        private async Task<bool> CheckCameraPermission()
        {
            var permissionGiven = PermissionStatus.Denied;
            try
            {
                permissionGiven = await Permissions.CheckStatusAsync<Permissions.Camera>();
            }
            catch (Exception ex)
            {

                Crashes.TrackError(ex, new Dictionary<string, string> {
                            { "Message", ex.Message },
                            { "Where", "MainPage CheckCameraPermission" }
                });
            }

            return permissionGiven == PermissionStatus.Granted;
        }

        /// <summary>
        /// Undoes what StopEsercizio's counterpart changed at start, archives a long enough session
        /// and releases the sensor, reporting any failure instead of rethrowing.
        /// </summary>
        private async Task StopEsercizio()
        {
            //Totally reset system states, if last trial not saved in storage then store it there!
            try
            {
                buttonPiu.IsEnabled = true;
                buttonPiu.IsVisible = true;
                           
                buttonMeno.IsEnabled = true;
                buttonMeno.IsVisible = true;

                Start.Text = AppResource.String18+ "..."; //"Start..."
                DeviceDisplay.KeepScreenOn = false;

                // If the score label still shows the waiting text or is empty, no score was
                // produced, so it gets the String64 text and the elapsed time goes back to zero.
                if (punteggio.Text.Contains(AppResource.String12) || punteggio.Text == "")
                {
                    punteggio.Text = AppResource.String64 + "...";
                    tempo.Text = "0:00:00";
                }

                // The archived flag blocks a second archive when this runs after the loop has
                // already archived on a timeout.
                if (App.RR.Count >= 16 && App.ArchivedSession == false) //16 is minimum number of records + reference to first seconds that are ignored which are 12
                {
                    App.ArchiviaSessione();
                    // Not awaited: the heart animation runs on while the rest of the shutdown
                    // continues.
                    VisualizzaHeartMotion();
                }

                App.pallino.IsVisible = false;
                App.pallino.CancelAnimations();

                // Cancels any running PlayAndFadeOut work through its shared token source; a null
                // source means none was started.
                if (App.PlayAndFadeOut_cts != null)
                {
                    App.PlayAndFadeOut_cts.Cancel();
                }

                imgHeart.Source = ImageSource.FromFile("Heart1.png");

                //Dispose motion, bluetooth, camera stuff
                if (TipoSensoreAttivo == "camera")
                {
                    // The camera is reinitialized with the flash and the third argument both
                    // false, where the start used the flash setting and true.
                    errorDetection = DependencyService.Get<IGetCameraAccess>().InitCamera(App.FPS, false, false);
                }
                if (App.notifyHandler != null)
                {
                    App.notifyHandler.Dispose();
                }
                if (App.gattServer != null)
                {
                    // Awaited here, unlike the loop's stop paths, which discard the task because
                    // the timer callback is synchronous.
                    await App.gattServer.Disconnect();
                }
                // Position tells the stop paths apart in analytics: 4 for this one, 1 for the
                // trial timeout and 2 for signal loss. Duration uses ts from the last tick and
                // truncates, so 5.9 minutes is reported as ">5min".
                Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> {

                                        {"IsPurchased", IsPurchased().ToString()},
                                        {"Position", "4"},
                                        {"Reason", "Normal Stop" },
                                        {"Active Sensor", TipoSensoreAttivo },
                                        {"Score", ScoreRange() },
                                        {"Duration", ">"+((int)ts.TotalMinutes).ToString()+"min"}

                                    });
                

            }

            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> {

                            { "Message", ex.Message },
                            { "Where", "MainPage StopEsercizio" }

                });


            }

        }

        /// <summary>
        /// Starts a repeating UI timer that runs one processing step every
        /// App.durataCicloElaborazioneDati milliseconds; the callback returns true to keep running
        /// and false to stop for good.
        /// </summary>
        private void CicloPrincipale()
        {
            //Cicli di elaborazione
            int debugPoint = 0;
            // rrTime is the number of ticks to wait before the next beat can be drawn, and cont
            // counts ticks since the last drawn beat; both start at 1 so the first valid beat is
            // drawn at once.
            int rrTime = 1;
            int cont = 1;
            bool presenzaBattiti = false;
            bool bluetooth = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("bluetoothFeature"));
            bool telecamera = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("cameraFeature"));

            // The session time comes from this stopwatch, not from counting ticks, so a late timer
            // does not skew the displayed duration.
            Stopwatch watch = Stopwatch.StartNew();

            Device.StartTimer(TimeSpan.FromMilliseconds(App.durataCicloElaborazioneDati), () =>
            {

                try
                {
                    // This is how StopEsercizio and the stop paths below end the loop: the next
                    // tick sees the flag cleared and stops the timer.
                    if(App.ActiveSession == false)
                    {
                        return false;
                    }

                    ts = TimeSpan.FromMilliseconds(watch.ElapsedMilliseconds);

                    // Stored as whole seconds in text form; 75.8 seconds becomes "75".
                    App.totalSecondDuration = ((int) ts.TotalSeconds).ToString();

                    tempo.Text = ts.Hours.ToString("0") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");

                    debugPoint = 10;

                    if (TipoSensoreAttivo == "camera")
                    {
                        newValue = ReadCamera();
                    }
                    else if (TipoSensoreAttivo == "bluetooth")
                    {
                        // Bluetooth values wait in RRTemporaryBuffer and are moved first in, first
                        // out, one per tick, so a burst of several values is spread over several
                        // ticks.
                        if (RRTemporaryBuffer.Count() != 0)
                        {
                            App.RR.Add(RRTemporaryBuffer.ElementAt(0));
                            RRTemporaryBuffer.RemoveAt(0);
                            newValue = true;
                        }
                        else
                        {
                            newValue = false;
                        }
                    }

                    debugPoint = 20;

                    if (newValue) //Found newHr
                    {
                        // A camera value is only accepted once App.RR holds more than
                        // primiBattitiIgnorati values; Bluetooth values are always accepted.
                        // Accepting one resets the missed-beat counter.
                        if(TipoSensoreAttivo == "bluetooth" || App.RR.Count > App.primiBattitiIgnorati)
                        {
                            presenzaBattiti = true;
                            contBattitiPersi = 0;
                            EffettuaCorrezioniRR();
                            DrawFreqCardiaca();
                        }

                        debugPoint = 25;

                        CalcolaCoherenceSpectrum(false);

                        debugPoint = 28;

                        // The camera's focus and exposure are locked exactly when the ignored
                        // start-up intervals have all arrived.
                        if (TipoSensoreAttivo == "camera" && App.RR.Count == App.primiBattitiIgnorati)
                        {
                            DependencyService.Get<IGetCameraAccess>().LockFocusAndExposure(true);
                        }

                        // Called on every new value, whichever sensor is active.
                        DependencyService.Get<IGetCameraAccess>().WriteCameraParameters();
                    }

                    debugPoint = 30;

                    // Runs on every tick, whether or not a new value arrived.
                    DrawTest(BufferDatiDerivate);


                    // A beat is drawn only once enough ticks have passed since the last one, the
                    // missed-beat counter is under its limit and, in camera mode, a value was
                    // accepted since the last drawn beat.
                    if (cont >= rrTime && App.RR.Count > 0 && contBattitiPersi < SecondiSenzaBattiti * App.FPSmax && (TipoSensoreAttivo == "bluetooth" || presenzaBattiti))
                    {
                        presenzaBattiti = false;
                        // Sets the wait until the next drawn beat from the latest interval: with
                        // an 800 ms interval and a 50 ms cycle, rrTime is 16 ticks. The integer
                        // division drops any remainder.
                        rrTime = App.RR.Last() / App.durataCicloElaborazioneDati;
                        cont = 1;

                        DrawElettrocardiogramma(-1);
                        SuonaBattito();

                        // Converts the latest interval in milliseconds to beats per minute: 1000 /
                        // 800 * 60 = 75.
                        int bpm = (int)Math.Round(1000 / (double)App.RR.Last() * 60, 0);
                        Start.Text = "BPM: " + bpm.ToString();
                    }
                    else //If invalid FC or stop pulsing during few seconds triggers
                    {
                        // A trigger of 0 only keeps the trace flat or lets a beat already being
                        // drawn finish; no new beat starts.
                        DrawElettrocardiogramma(0);
                        cont += 1;
                    }

                    debugPoint = 40;

                    // Once the trial time has passed, the session stops unless the feature for the
                    // active sensor is enabled. Camera mode keeps running if either the camera or
                    // the Bluetooth feature is on.
                    if (ts.TotalSeconds > App.SecondiTry)
                    {
                        if (((TipoSensoreAttivo == "bluetooth" && bluetooth == false) || (TipoSensoreAttivo == "camera" && telecamera == false && bluetooth == false)) && App.ActiveSession == true)
                        {
                            App.ActiveSession = false;
                            App.pallino.IsVisible = false;
                            App.pallino.CancelAnimations();
                            Start.Text = AppResource.String18 + "..."; //"Start..."
                            if (TipoSensoreAttivo == "camera")
                            {
                                errorDetection = DependencyService.Get<IGetCameraAccess>().InitCamera(App.FPSmax, false, false);
                            }
                            if (App.notifyHandler != null)
                            {
                                App.notifyHandler.Dispose();
                            }
                            if (App.gattServer != null)
                            {
                                // The disconnect task is discarded because the timer callback
                                // cannot await.
                                _ = App.gattServer.Disconnect();
                            }
                            // The same minimum of 16 intervals used by StopEsercizio applies
                            // before archiving here.
                            if (App.RR.Count >= 16 && App.ArchivedSession == false)
                            {
                                App.ArchiviaSessione();
                            }

                            popUpTryAndBuy.IsVisible = true;

                            Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> {

                                        {"IsPurchased", IsPurchased().ToString()},
                                        {"Position", "1"},
                                        {"Reason", "Timeout because Not Purchased" },
                                        {"Active Sensor", TipoSensoreAttivo },
                                        {"Score", ScoreRange() },
                                        {"Duration", ">"+((int)ts.TotalMinutes).ToString()+"min"}

                                    });

                            return false;
                        }
                    }

                    // The counter goes up once per tick, so 1000 / cycle converts seconds to
                    // ticks: with a 50 ms cycle and 3 seconds the limit is 60 ticks. Past it the
                    // stored minima are cleared and the heart image switches to Heart3.
                    if(contBattitiPersi > SecondiSenzaBattiti * (1000 / App.durataCicloElaborazioneDati))
                    {
                        BufferMinimi.RemoveRange(0, BufferMinimi.Count);
                        imgHeart.Source = ImageSource.FromFile("Heart3.png");

                    }

                    // A true noBattiti setting turns off the signal-loss stop below, but the
                    // buffer clearing above still happens.
                    bool noSignal = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("noBattiti"));
                    // The signal-loss stop needs the sensor state to be "Green" and the session
                    // still active, so it cannot fire twice or after a stop from another path.
                    if (contBattitiPersi > App.SecondiPrimaDelPopUp*(1000 / App.durataCicloElaborazioneDati) && !noSignal && semaforoBluetooth == "Green" && App.ActiveSession == true)
                    {
                        App.ActiveSession = false;
                        App.pallino.IsVisible = false;
                        App.pallino.CancelAnimations();
                        Start.Text = AppResource.String18 + "..."; //"Start..."
                        if (TipoSensoreAttivo == "camera")
                        {
                            errorDetection = DependencyService.Get<IGetCameraAccess>().InitCamera(App.FPSmax, false, false);
                        }
                        if (App.notifyHandler != null)
                        {
                            App.notifyHandler.Dispose();
                        }
                        if (App.gattServer != null)
                        {
                            _ = App.gattServer.Disconnect();
                        }

                        if (TipoSensoreAttivo == "bluetooth")
                        {
                            // Each sensor has its own signal-loss popup.
                            popUpAssenzaBattitoBluetooth.IsVisible = true;
                        }

                        if (TipoSensoreAttivo == "camera")
                        {
                            popUpAssenzaBattitoCamera.IsVisible = true;
                        }

                        Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> {

                                        {"IsPurchased", IsPurchased().ToString()},
                                        {"Position", "2"},
                                        {"Reason", "HeartRate Signal Lost" },
                                        {"Active Sensor", TipoSensoreAttivo },
                                        {"Score", ScoreRange() },
                                        {"Duration", ">"+((int)ts.TotalMinutes).ToString()+"min"}

                                    });

                        return false;
                    }

                    // Incremented on every tick that does not stop the loop, including a tick that
                    // just accepted a beat and reset it to 0.
                    contBattitiPersi += 1;
                    
                    debugPoint = 50;
                    return true;
                }

                catch (Exception ex)
                {

                    // debugPoint marks the last stage this tick reached, so the report shows
                    // roughly where the failure happened; the timer then stops.
                    Crashes.TrackError(ex, new Dictionary<string, string> {

                            { "Message", ex.Message },
                            { "Where", "MainPage StartTimer: @debugPoint="+debugPoint.ToString() }

                    }); return false;
                }

            });
        }

        /// <summary>
        /// Smooths the middle of the last three intervals when it goes against the trend of its
        /// neighbours; it only rewrites that middle value and needs more than two intervals.
        /// </summary>
        private void EffettuaCorrezioniRR()
        {

            try
            {
                if (App.RR.Count > 2)
                {
                    p = App.RR.Count - 1;
                    // Treats a dip of more than 5 percent below the earlier value as an outlier
                    // when the newest value is higher than the earlier one. For 800, 700, 820: 820
                    // > 800 and 735 < 800, so the middle becomes 810.5, which Convert.ToInt32
                    // rounds to the even 810.
                    if (App.RR[p] > App.RR[p - 2] && App.RR[p - 1] * 1.05 < App.RR[p - 2])//last//last-2//tra
                    {
                        App.RR[p - 1] = Convert.ToInt32((App.RR[p] + App.RR[p - 2]) / 2.0);
                    }

                    p = App.RR.Count - 1;
                    // The mirror case handles a spike more than 5 percent above the earlier value
                    // when the newest value is lower: for 800, 900, 780 the middle becomes 790.
                    if (App.RR[p] < App.RR[p - 2] && App.RR[p - 1] > App.RR[p - 2] * 1.05)//last//last-2//tra
                    {
                        App.RR[p - 1] = Convert.ToInt32((App.RR[p] + App.RR[p - 2]) / 2.0);
                    }
                }
            }

            catch(Exception ex)
            {

                Crashes.TrackError(ex, new Dictionary<string, string> {

                            { "Message", ex.Message },
                            { "Where", "MainPage EffettuaCorrezioneRR" }

                });

            }
        }

        /// <summary>
        /// Plays a one-second fade, move and shrink of the moving heart in parallel, then hides it
        /// and instantly resets opacity, scale and position so the next run starts from the same
        /// state.
        /// </summary>
        private async void VisualizzaHeartMotion()
        {

            uint ms = 1000;

            imgHeartMoving.IsVisible = true;

            await Task.WhenAll(

                imgHeartMoving.FadeTo(0, ms),
                imgHeartMoving.TranslateTo(-150, -30, ms),
                imgHeartMoving.ScaleTo(0.5, ms)

            );
            // The image is hidden before the instant reset, so the jump back to full size and the
            // start position is never seen.
            imgHeartMoving.IsVisible = false;

            imgHeartMoving.Opacity = 1;

            await imgHeartMoving.ScaleTo(1, 0);
            await imgHeartMoving.TranslateTo(0, 0, 0);


        }

        private void SuonaBattito()
        {
            // The setting is read on every beat, so turning it on or off takes effect during a
            // session.
            if (Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("suonaBattito")))
            {
                BattitoSound.Play();
            }

        }

        /// <summary>
        /// Advances the beat trace by a few points per call and rebuilds the whole plot. A trigger
        /// of -1 starts a beat only when the trace is flat at 0; a trigger of 0 leaves it flat.
        /// </summary>
        private void DrawElettrocardiogramma(int trigger)
        {

            // A new model, axes and series are created on every call, so the plot is rebuilt from
            // listPointBattiti each tick rather than updated in place.
            modelBattiti = new PlotModel()
            {
                TextColor = App.CombinazioneScelta.Testo.ToOxyColor(),
                PlotAreaBorderColor = Color.Transparent.ToOxyColor(),
                Padding = new OxyThickness(5, 5, 0, 5), //(left,top,right,bottom)
                PlotMargins = new OxyThickness(0, 0, 0, 0)
            };

            // Axis text, ticks and grid lines are transparent so only the trace shows; the maximum
            // leaves 10 units of empty space to the right of the newest point.
            linearAxisXB = new LinearAxis
            {
                TextColor = Color.Transparent.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                MajorGridlineColor = Color.Transparent.ToOxyColor(),
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineColor = Color.Transparent.ToOxyColor(),
                MinorGridlineStyle = LineStyle.None,
                Position = AxisPosition.Bottom,

                Maximum = contPuntiGrafico + 10

            };

            modelBattiti.Axes.Add(linearAxisXB);

            // The fixed range from -4 to 6 matches the lowest and highest values of the beat shape
            // below.
            linearAxisYB = new LinearAxis()
            {
                MajorGridlineColor = Color.Transparent.ToOxyColor(),
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineColor = Color.Transparent.ToOxyColor(),
                MinorGridlineStyle = LineStyle.None,

                TextColor = Color.Transparent.ToOxyColor(),
                TicklineColor = Color.Transparent.ToOxyColor(),
                Minimum = -4,
                Maximum = 6
            };

            modelBattiti.Axes.Add(linearAxisYB);

            serie = new LineSeries
            {
                Color = App.CombinazioneScelta.Grafico.ToOxyColor(),
                StrokeThickness = 2,
                LineStyle = LineStyle.Solid
            };

            // The marker series gets no points in this method.
            seriePallino = new LineSeries
            {
                MarkerStroke = OxyColor.FromAColor(50, Color.White.ToOxyColor()),
                MarkerStrokeThickness = 8,
                MarkerFill = Color.White.ToOxyColor(),
                MarkerType = MarkerType.Circle,
                MarkerSize = 3
            };

            // iOS adds 2 points per call and Android and other platforms add 5, which changes how
            // quickly a beat moves across the plot.
            int puntiPerTick = 5;
            if (Device.RuntimePlatform == "iOS")
            {
                puntiPerTick = 2;
            }
            if (Device.RuntimePlatform == "Android")
            {
                puntiPerTick = 5;
            }

            for (int k = 0; k < puntiPerTick; k++)
            {
                //Aggiornamento lista dati
                NextPoint = 0;
                // Last() throws on an empty list, so listPointBattiti must already hold a point
                // before the first call.
                double y = listPointBattiti.Last().Y;
                // Each point follows from the previous one: 0, trigger, 3, 6, 2, -4, -0.5, 1, then
                // back to 0. With 5 points per call, a -1 trigger adds -1, 3, 6, 2, -4, and the
                // next call with trigger 0 adds -0.5, 1, 0, 0, 0. A value outside this set is
                // followed by 0.
                if (y == 0)
                {
                    NextPoint = trigger;
                }
                else if (y == -1)
                {
                    NextPoint = 3;
                    // The heart image shows Heart2 from the start of a beat until the shape
                    // returns to 0, when Heart1 comes back.
                    imgHeart.Source = ImageSource.FromFile("Heart2.png");
                }
                else if (y == 3)
                {
                    NextPoint = 6;
                }
                else if (y == 6)
                {
                    NextPoint = 2;
                }
                else if (y == 2)
                {
                    NextPoint = -4;
                }
                else if (y == -4)
                {
                    NextPoint = -0.5;
                }
                else if (y == -0.5)
                {
                    NextPoint = 1;
                }
                else if (y == 1)
                {
                    NextPoint = 0;
                    imgHeart.Source = ImageSource.FromFile("Heart1.png");
                }

                // contPuntiGrafico only grows, so x values keep increasing and the view follows
                // the newest points.
                listPointBattiti.Add(new DataPoint(contPuntiGrafico, NextPoint));

                contPuntiGrafico++;

            }

            contSec = contSec + 1;

            // Copies every kept point into the new series; only listPointBattiti is kept between
            // calls.
            for (i = 0; i < listPointBattiti.Count; i++)
            {
                serie.Points.Add(listPointBattiti[i]);
            }

            // The series are added after all points are in place.
            modelBattiti.Series.Add(serie);
            modelBattiti.Series.Add(seriePallino);

            // Setting a new model replaces the previous plot.
            PlotBattiti.Model = modelBattiti;

            //Clip della lista se viene superato un limite di punti visualizzabile
            if (listPointBattiti.Count > numCampioniGraphBattito)
            {
                // Trimming after assigning the model means the plot can briefly show up to
                // puntiPerTick points more than numCampioniGraphBattito.
                listPointBattiti.RemoveRange(0, listPointBattiti.Count - numCampioniGraphBattito);
            }

        }

    }
}
