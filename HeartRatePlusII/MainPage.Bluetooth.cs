using HeartRatePlusII.Resources;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using nexus.protocols.ble;
using nexus.protocols.ble.scan;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HeartRatePlusII
{
    public partial class MainPage : ContentPage
    {

        // Torna il più piccolo valore repentino che la funzione di derivata ha "acquisito" fino ad ora.
        // I valori intesi come "repentino" sono quelli estratti rispetto al "contesto" dei valori stessi
        double CercaMinimoDerivata(List<Frame> bufferDerivate)
        {
            // With fewer than two derivatives there is no context yet, so 0 is returned.
            if (bufferDerivate.Count >= 2)
            {

                int count = 2;                                                      // Contatore dei valori utilizzati nel contesto
                double min = bufferDerivate.ElementAt(bufferDerivate.Count - 1).value;                // Estraggo il valore corrente
                double valoreContesto = bufferDerivate.ElementAt(bufferDerivate.Count - 2).value;     // Estraggo il valore precedente

                // The scan goes back from the newest value for as long as the older values stay
                // negative. Example: for the values 0.2, -0.1, -0.5, -0.3, 0.4 (newest last), min
                // starts at 0.4 and becomes -0.3, then -0.5. It stays -0.5 at -0.1, and the scan
                // stops at 0.2.
                while (valoreContesto < 0 && bufferDerivate.Count > count)            // Se la funzione di derivata non cresce + ferma il loop
                {
                    if (valoreContesto < min)                                   // Se il contesto sta scendendo aggiorno il minimo
                        min = valoreContesto;

                    count++;
                    valoreContesto = bufferDerivate.ElementAt(bufferDerivate.Count - count).value; // Estraggo il nuovo valore
                }

                return min;
            }

            return 0;
        }

        // Calcolo della derivata
        float CalcolaDerivata(Frame vAtt, Frame vPrec)
        {
            float derivata = 0;

            // With no previous frame, the derivative is 0.
            if (vPrec != null)
            {
                int difference = (int)(vAtt.timeStamp - vPrec.timeStamp).TotalMilliseconds;

                // The interval is truncated to whole milliseconds before dividing. Example: values
                // 100 and 40 taken 20 ms apart give 3 per ms.
                derivata = (float)((vAtt.value - vPrec.value) / difference);
            }

            return derivata;
        }

        //Inziiallzione di tutto ciò che riguarda la parte Bluetooth:
        async Task ReadBLE()
        {
            try
            {
                if (App.ble != null)
                {
                    if (App.ble.CurrentState.Value == EnabledDisabledState.Enabled) //Se il Bluetooth è ACCESO.
                    {
                        //Nuovi GUID per lettura Bluetooth classico
                        Guid service = new Guid("0000180d-0000-1000-8000-00805f9b34fb"); //id sensore cardiofrequenzimetro
                        Guid charateristic = new Guid("00002a37-0000-1000-8000-00805f9b34fb"); //id caratteristica associata ai frame RR

                        //id= ID memorizzato nelle variabili se la connessione era andata a buon fine, altrimenti diventa uguale all'id associato all'ultimo cardiofrequenzimetro trovato tramite Scan.
                        Guid ID = new Guid(DependencyService.Get<IGetVariables>().GetVariable("BLEconnectedID"));
                        bool deviceFound = false; //boleano che indica se ho trovato un cardiofrequenzimetro disponibile.

                        //Cerco il cardiofrequenzimetro con id uguale all'id sopracitato
                        var cts = new CancellationTokenSource();
                        // The scan lasts at most 3 seconds. The callback cancels it early once the
                        // stored device advertises the heart-rate service.
                        cts.CancelAfter(TimeSpan.FromSeconds(3));
                        await App.ble.ScanForBroadcasts(
                        new ScanSettings()
                        {
                            Mode = ScanMode.HighPower,
                            Filter = new ScanFilter(),
                            IgnoreRepeatBroadcasts = false
                        },
                        (peripheral =>
                        {
                            if (peripheral.Advertisement.Services.Contains(service))
                            {
                                if (peripheral.DeviceId == ID)
                                {
                                    deviceFound = true;
                                    cts.Cancel();
                                    return;
                                }
                            }
                        }),
                        cts.Token);

                        //Se tra i dispositivi cercati ho trovato l'id in questione:
                        if (deviceFound)
                        {
                            //Connetto il BLE 
                            App.connection = await App.ble.ConnectToDevice(ID, timeout: TimeSpan.FromSeconds(10), progress: progress => { });
                        }

                        //CREAZIONE GATT SERVER
                        if (App.connection.IsSuccessful())
                        {
                            App.gattServer = App.connection.GattServer;
                        }
                        else //Se la connessione non è andata a buon fine significa che il cardiofrequenzimetro si è disconnesso
                        {
                            if (App.ActiveSession)
                            {
                                App.ActiveSession = false;
                                App.pallino.IsVisible = false;
                                App.pallino.CancelAnimations();
                                if (App.PlayAndFadeOut_cts != null) await Device.InvokeOnMainThreadAsync(() => App.PlayAndFadeOut_cts.Cancel());
                                await Device.InvokeOnMainThreadAsync(() => imgHeart.Source = "Heart3.png");
                                // The notification handler is disposed before the GATT server is
                                // disconnected, so no further values arrive during shutdown.
                                if (App.notifyHandler != null) App.notifyHandler.Dispose();
                                if (App.gattServer != null) await App.gattServer.Disconnect();
                                popUpAssenzaBattitoBluetooth.IsVisible = true ;
                                Start.Text = "Bluetooth not connected";
                                // The Position value tells apart the paths that stop an exercise
                                // (5 to 10). The whole minutes are logged, so a 65-minute session
                                // is logged as ">65min".
                                Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> { { "IsPurchased", IsPurchased().ToString() }, { "Position", "7" }, { "Reason", "No gatSever Initialized" }, { "Active Sensor", TipoSensoreAttivo }, { "Score", ScoreRange() }, { "Duration", ">" + ((int)ts.TotalMinutes).ToString() + "min" } });
                            }
                        }

                        //LETTURA BLUETOOTH CLASSICO
                        if (App.ActiveSession) //Se sono in una sessione
                        {
                            // The notification is set up if either the new connection succeeded or
                            // an existing GATT server still reports Connected.
                            if (App.connection.IsSuccessful() || (App.gattServer != null && App.gattServer.State == ConnectionState.Connected))//Se il bluetooth è ancora connesso
                            {
                                //Leggo la caratteristica
                                App.gattServer.ReadCharacteristicValue(service, charateristic);
                                //Nuova lettura BLE
                                App.notifyHandler = App.gattServer.NotifyCharacteristicValue(service, charateristic, (value) =>
                                {
                                    if (value != null)
                                    {
                                        int len = value.Count();                                          // Lunghezza del buffer ricevuto

                                        int flagFormatoValore = GetBit(value[0], 0);                      // Estrazione flag formato valore (bit 0)
                                        int hr = (flagFormatoValore == 0) ? value[1] : 0;                 // Estrazione frequenza cardiaca se il valore e' nel formato 0

                                        int flagEnergyExpendedPresente = GetBit(value[0], 3);             // Estrazione presenza energy expended (bit 3)
                                        if (flagEnergyExpendedPresente == 0)                              // Se il flag e' 0 gli intervalli RR seguono la frequenza
                                        {
                                            int flagIntervalliRRpresenti = GetBit(value[0], 4);           // Estrazione flag intervalli RR (bit 4)

                                            if (flagIntervalliRRpresenti != 0)                            // Se ci sono gli intervalli RR
                                            {
                                                // Each RR value is two bytes, low byte first:
                                                // value[i - 1] is the low byte and value[i] the high
                                                // byte, so 0x20, 0x03 give 800/1024 s = 781 ms. The
                                                // loop runs only while i < value.Count(), so a
                                                // trailing unpaired byte is dropped. A 16-bit heart
                                                // rate (bit 0) moves the pairs one byte on.
                                                for (int i = 3 + flagFormatoValore; i < value.Count(); i += 2)                   // Estraggo tutti i valori RR nella lista RR temporanea
                                                {
                                                    int t = value[i];
                                                    t <<= 8;
                                                    t |= value[i - 1];
                                                    RRTemporaryBuffer.Add((int)Math.Round(t * 1000 / 1024.0));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            int flagIntervalliRRpresenti = GetBit(value[0], 4);           // Estrazione flag intervalli RR (bit 4)
                                            if (flagIntervalliRRpresenti != 0)                            // Se ci sono gli intervalli RR
                                            {
                                                // Pairs start two bytes later than in the other
                                                // branch, after the energy expended: with bit 3
                                                // set, the first pair is bytes 4 and 5; with bit 3
                                                // clear, it is bytes 2 and 3.
                                                for (int i = 5 + flagFormatoValore; i < value.Count(); i += 2)                   // Estraggo tutti i valori RR nella lista RR temporanea
                                                {
                                                    int t = value[i];
                                                    t <<= 8;
                                                    t |= value[i - 1];
                                                    RRTemporaryBuffer.Add((int)Math.Round(t * 1000 / 1024.0));
                                                }
                                            }
                                        }
                                    }
                                });
                            }
                            else
                            {
                                App.ActiveSession = false;
                                App.pallino.IsVisible = false;
                                App.pallino.CancelAnimations();
                                if (App.PlayAndFadeOut_cts != null) await Device.InvokeOnMainThreadAsync(() => App.PlayAndFadeOut_cts.Cancel());
                                await Device.InvokeOnMainThreadAsync(() => imgHeart.Source = "Heart3.png");
                                if (App.notifyHandler != null) App.notifyHandler.Dispose();
                                if (App.gattServer != null) await App.gattServer.Disconnect();
                                popUpAssenzaBattitoBluetooth.IsVisible = true;
                                Start.Text = "Bluetooth not connected";
                                Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> { { "IsPurchased", IsPurchased().ToString() }, { "Position", "5" }, { "Reason", "Bluetooth not connected" }, { "Active Sensor", TipoSensoreAttivo }, { "Score", ScoreRange() }, { "Duration", ">" + ((int)ts.TotalMinutes).ToString() + "min" } });
                            }
                        }

                        // This line runs after both the success path and the failure path above.
                        semaforoBluetooth = "Green";
                        contBattitiPersi = 0;
                    }
                    else //Se il Bluetooth non è attivo
                    {
                        App.ActiveSession = false;
                        App.pallino.IsVisible = false;
                        App.pallino.CancelAnimations();
                        if (App.PlayAndFadeOut_cts != null) await Device.InvokeOnMainThreadAsync(() => App.PlayAndFadeOut_cts.Cancel());
                        await Device.InvokeOnMainThreadAsync(() => imgHeart.Source = "Heart3.png");
                        Start.Text = "Bluetooth not connected";
                        Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> { { "IsPurchased", IsPurchased().ToString() }, { "Position", "9" }, { "Reason", "No gatServer Inizialized" }, { "Active Sensor", TipoSensoreAttivo }, { "Score", ScoreRange() }, { "Duration", ">" + ((int)ts.TotalMinutes).ToString() + "min" } });
                        // DisplayAlert returns true only for the first button, and only then are
                        // the app settings opened so Bluetooth can be switched on.
                        if (await DisplayAlert(AppResource.String76, AppResource.String77, AppResource.String81, AppResource.String82))
                        {
                            DependencyService.Get<IAppSettingsHelper>().OpenAppSettings();
                        }
                    }
                }
                else
                {
                    App.ActiveSession = false;
                    App.pallino.IsVisible = false;
                    App.pallino.CancelAnimations();
                    if (App.PlayAndFadeOut_cts != null) await Device.InvokeOnMainThreadAsync(() => App.PlayAndFadeOut_cts.Cancel());
                    await Device.InvokeOnMainThreadAsync(() => imgHeart.Source = "Heart3.png");
                    Start.Text = "Bluetooth not connected";
                    Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> { { "IsPurchased", IsPurchased().ToString() }, { "Position", "10" }, { "Reason", "No GatServer Inizialized" }, { "Active Sensor", TipoSensoreAttivo }, { "Score", ScoreRange() }, { "Duration", ">" + ((int)ts.TotalMinutes).ToString() + "min" } });
                    await DisplayAlert(AppResource.String76, AppResource.String103, "OK");
                }

            }
            catch (Exception ex)
            {
                App.ActiveSession = false;
                App.pallino.IsVisible = false;
                App.pallino.CancelAnimations();
                if (App.PlayAndFadeOut_cts != null) await Device.InvokeOnMainThreadAsync(() => App.PlayAndFadeOut_cts.Cancel());
                await Device.InvokeOnMainThreadAsync(() => imgHeart.Source = "Heart3.png");
                popUpAssenzaBattitoBluetooth.IsVisible = true;
                Start.Text = "Bluetooth not connected";
                Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> { { "IsPurchased", IsPurchased().ToString() }, { "Position", "8" }, { "Reason", "No gatServer Inizialized" }, { "Active Sensor", TipoSensoreAttivo }, { "Score", ScoreRange() }, { "Duration", ">" + ((int)ts.TotalMinutes).ToString() + "min" } });
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "MainPage Inizializzazione gattServer NON Effettuata " } });
            }
        }

        //Funzione che torna il valore 1 o 0 associato all'i-esimo bit
        public int GetBit(byte b, int bitNumber)
        {
            int maschera = 0;
            if (bitNumber == 0)
            {
                maschera = 0x01;
            }
            else if (bitNumber == 1)
            {
                maschera = 0x02;
            }
            else if (bitNumber == 2)
            {
                maschera = 0x04;
            }
            else if (bitNumber == 3)
            {
                maschera = 0x08;
            }
            else if (bitNumber == 4)
            {
                maschera = 0x10;
            }
            else if (bitNumber == 5)
            {
                maschera = 0x20;
            }
            else if (bitNumber == 6)
            {
                maschera = 0x40;
            }
            else if (bitNumber == 7)
            {
                maschera = 0x80;
            }
            // Bit numbers outside 0–7 leave the mask at 0, so the result is 0. Example: for 0x19,
            // bit 3 gives 1 and bit 1 gives 0.
            if ((b & maschera) != 0)
            {
                return 1;
            }
            return 0;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AreaRespiro.InvalidateSurface();

            // On Android the frame borders are left as they are. On other platforms they take the
            // chosen color scheme.
            if (Device.RuntimePlatform != "Android")
            {
                this.StartFrame.BorderColor = App.CombinazioneScelta.Cornici;
                this.MiddleFrame.BorderColor = App.CombinazioneScelta.Cornici;
                this.framePulsazioni.BorderColor = App.CombinazioneScelta.Cornici;
                this.EndFrame.BorderColor = App.CombinazioneScelta.Cornici;
            }

            Init();
            App.SetStatusBar();

            // The handler removes itself when raised, so subscribing on every OnAppearing does not
            // stack handlers, and the custom image loads once per appearance.
            Starting += onStarting;
            Starting(this, EventArgs.Empty);

            //Aumento del contatore delle attivazioni per richiesta recensione positiva.
            //La richiesta effettiva della recensione viene fatta subito dopo l'incremento
            int cont = 0;
            // A missing or unparsable counter leaves cont at 0, so the first save stores "1". The
            // counter grows each time this page appears.
            int.TryParse(DependencyService.Get<IGetVariables>().GetVariable("ContatoreAttivazioni"), out cont);
            cont += 1;
            DependencyService.Get<IGetVariables>().SaveVariable("ContatoreAttivazioni", cont.ToString());

            // Called after saving, so the review check sees the updated count.
            RequestReview();
        }

        void onStarting(object sender, EventArgs args)
        {
            Starting -= onStarting;
            SetSurceForCustomImage();
        }

        private void SetSurceForCustomImage()
        {
            try
            {
                Stream value = App.ReadCustomImage();
                // A null stream leaves the current image source unchanged.
                if (value != null)
                {
                    CoherenceBackgroundImageCustom.Source = ImageSource.FromStream(() => App.ReadCustomImage());
                }
            }
            catch (Exception ex)
            {
                // Failures are only reported to Crashes. The page keeps its default background.
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Message", ex.Message }, { "Where", "MainPage SetSurceForCustomImage" } });
            }
        }

        private string ScoreRange()
        {
            string s = "0-29";
            // With no scores, "0-29" is returned.
            if (App.Score.Count > 0)
            {
                int score = App.Score.Last();
                // Only the latest score counts. Anything at 80 or above, including values over
                // 100, falls in "80-100", and negatives fall in "0-29". Example: 75 gives "70-79".
                if (score >= 80) s = "80-100";
                else if (score < 80 && score >= 70) s = "70-79";
                else if (score < 70 && score >= 60) s = "60-69";
                else if (score < 60 && score >= 50) s = "50-59";
                else if (score < 50 && score >= 40) s = "40-49";
                else if (score < 40 && score >= 30) s = "30-39";
                else if (score < 30) s = "0-29";
            }

            return s;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // A session is archived only with at least 16 RR values and only once, as guarded by
            // ArchivedSession.
            if (App.RR.Count >= 16 && !App.ArchivedSession)
                App.ArchiviaSessione();

            // App.pallino is shared through App, so it is detached from this page's layout when
            // the page goes away.
            if (layoutAbs.Children.Contains(App.pallino))
                layoutAbs.Children.Remove(App.pallino);

            if(App.PlayAndFadeOut_cts!=null)
                App.PlayAndFadeOut_cts.Cancel();

            if (App.ActiveSession)
            {
                Start.Text = AppResource.String18 + "...";

                // The score label is reset only while it still shows String12 or is empty, so a
                // real score stays visible.
                if (punteggio.Text.Contains(AppResource.String12) || punteggio.Text == "")
                {
                    punteggio.Text = AppResource.String64 + "...";
                    tempo.Text = "0:00:00";
                }
                
                imgHeart.Source = "Heart1.png";

                // ActiveSession is cleared before the sensor is shut down.
                App.ActiveSession = false;

                if (this.TipoSensoreAttivo == "camera")
                    errorDetection = DependencyService.Get<IGetCameraAccess>().InitCamera(App.FPS, false, false);

                //Chiusura cardiofrequenzimetro BT
                if (App.notifyHandler != null) App.notifyHandler.Dispose();
                // Disconnect is not awaited here because OnDisappearing is synchronous.
                if (App.gattServer != null) App.gattServer.Disconnect();

                Analytics.TrackEvent("Stop Exercise", new Dictionary<string, string> { { "IsPurchased", IsPurchased().ToString() }, { "Position", "6" }, { "Reason", "Change tab" }, { "Active Sensor", TipoSensoreAttivo }, { "Score", ScoreRange() }, { "Duration", ">" + ((int)ts.TotalMinutes).ToString() + "min" } });
            }

        }

    }
}
