/*
 * Acts as the application object: it fills in stored settings, holds the static session state that
 * pages share, and chooses the first page. The constructor writes a default through IGetVariables
 * for each setting that is missing. It then loads the chosen breathing pattern and colour scheme,
 * pushes the scheme into the resource dictionary and status bar, and reschedules the three daily
 * reminder slots. Finally it shows either the privacy page or the tabbed main page. OnStart then
 * turns on crash and analytics reporting and copies in-app purchase ownership into the
 * bluetoothFeature and cameraFeature flags. The static RR, Coerenza and Score lists hold one
 * session's data, which ArchiviaSessione writes to a tab-separated .hrp file; OnSleep calls it and
 * also releases the active camera or Bluetooth sensor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using nexus.protocols.ble;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.InAppBilling;
using Plugin.LocalNotification;
using Plugin.LocalNotification.EventArgs;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace HeartRatePlusII
{
    public partial class App : Application
    {
        /// <summary>
        /// Compared at startup with the "PrivacyRead" entry in secure storage. Any other stored
        /// value, including none, sends the user to the privacy page, so changing this string makes
        /// every user see that page again.
        /// </summary>
        public const string PrivacyVersion = "1.0";

        public static bool viewTestScreen = false;
        public static string AppName = "HeartRate+ Coherence PRO";

        public static string versione = "Heart Rate + Coherence PRO V3.3.1 (15888)";
        public static string copyright = "IxsaVio s.r.l. @ 2023";

        /// <summary>
        /// Starting value only. The constructor overwrites it with 60 on iOS and 180 on Android,
        /// and any other platform keeps 60.
        /// </summary>
        public static int durataCicloElaborazioneDati = 60;

        /// <summary>
        /// Groups every themed colour so that a whole scheme can be swapped with one assignment.
        /// The constructor takes the fields by position in declaration order, so SfondoNero and
        /// SfondoBianco must list their colours in exactly this order.
        /// </summary>
        public struct CombinazioneColori
        {
            public Color Sfondo;
            public Color Testo;
            public Color TestoEvidenziato;
            public Color SelectedTabColor;
            public Color UnselectedTabColor;
            public Color NavigationPageBackgroundColor;
            public Color NavigationPageTextColor;
            public Color FrameTitleColor;
            public Color TestoStartStop;
            public Color Cornici;
            public Color Grafico;
            public Color AssiGrafico;
            public Color BandeGrafico;
            public Color MajorGrid;
            public Color MinorGrid;
            public Color CarouselIndicator;
            public Color CurrentCarouselIndicator;
            public Color CarouselArrow;
            public Color VLF;
            public Color LF;
            public Color HF;
            public Color CoherenceMedia;
            public Color SfondoListaEvidenziato;
            public Color SeparatoreListaEvidenziato;

            public CombinazioneColori(Color Sfondo, Color Testo, Color TestoEvidenziato, Color SelectedTabColor, Color UnselectedTabColor, Color NavigationPageBackgroundColor, Color NavigationPageTextColor, Color FrameTitleColor, Color TestoStartStop, Color Cornici, Color Grafico, Color AssiGrafico, Color BandeGrafico, Color MajorGrid, Color MinorGrid, Color CarouselIndicator, Color CurrentCarouselIndicator, Color CarouselArrow, Color VLF, Color LF, Color HF, Color CoherenceMedia, Color SfondoListaEvidenziato, Color SeparatoreListaEvidenziato)
            {
                this.Sfondo = Sfondo;
                this.Testo = Testo;
                this.TestoEvidenziato = TestoEvidenziato;
                this.SelectedTabColor = SelectedTabColor;
                this.UnselectedTabColor = UnselectedTabColor;
                this.NavigationPageBackgroundColor = NavigationPageBackgroundColor;
                this.NavigationPageTextColor = NavigationPageTextColor;
                this.FrameTitleColor = FrameTitleColor;
                this.TestoStartStop = TestoStartStop;
                this.Cornici = Cornici;
                this.Grafico = Grafico;
                this.AssiGrafico = AssiGrafico;
                this.BandeGrafico = BandeGrafico;
                this.MajorGrid = MajorGrid;
                this.MinorGrid = MinorGrid;
                this.CarouselIndicator = CarouselIndicator;
                this.CurrentCarouselIndicator = CurrentCarouselIndicator;
                this.CarouselArrow = CarouselArrow;
                this.VLF = VLF;
                this.LF = LF;
                this.HF = HF;
                this.CoherenceMedia = CoherenceMedia;
                this.SfondoListaEvidenziato = SfondoListaEvidenziato;
                this.SeparatoreListaEvidenziato = SeparatoreListaEvidenziato;
            }

        }

        /// <summary>
        /// One breathing pattern: a display name plus four phase values. Each preset built in the
        /// constructor has four parts that add up to 100 (for example 24+4+48+24), as does the
        /// 25/25/25/25 custom default. The cycle length is kept separately in secCicoloRespiro, and
        /// ArchiviaSessione writes the four parts as BREATH-T1 to BREATH-T4.
        /// </summary>
        public struct tipiRespiro
        {
            public bool StateSelected { get; set; }
            public string Name { get; set; }
            public int Inspirazione { get; set; }
            public int Pausa1 { get; set; }
            public int Espirazione { get; set; }
            public int Pausa2 { get; set; }


            public tipiRespiro(bool stateSelected, string name, int inspirazione, int pausa1, int espirazione, int pausa2)
            {
                this.StateSelected = stateSelected;
                this.Name = name;
                this.Inspirazione = inspirazione;
                this.Pausa1 = pausa1;
                this.Espirazione = espirazione;
                this.Pausa2 = pausa2;
            }

        }

        /// <summary>
        /// File name inside FileSystem.AppDataDirectory shared by SaveCustomImage, ReadCustomImage
        /// and CustomImageExists; all three read this one field, so a saved picture is found again.
        /// </summary>
        public static string customPictureFileName = "HeartRatePlusCustomPicture.png";

        public static string screenshotFileName = "screenshot.png";
        public static string csvFileName = "HeartRatePlusPRO.csv";

        public static List<HRPFile> archiveFileList = new List<HRPFile>();


        /// <summary>
        /// Order matters: StorePermanentVariable maps index 0 to "bluetoothFeature" and index 1 to
        /// "cameraFeature", and RefreshInApp treats owning index 0 as also granting index 1.
        /// </summary>
        public static string[] iOSproductIds = { "it.ixsavio.coherencepro.blefeatures", "it.ixsavio.coherencepro.classicfeatures" };
        public static string[] AndroidproductIds = { "hr_bluetooth", "hr_classic" };
        /// <summary>
        /// Set in the constructor to one of the two arrays above, chosen by platform; on any other
        /// platform it stays null.
        /// </summary>
        public static string[] productIds;


        public static int ScreenWidth;
        public static int ScreenHeight;

        public static DateTime tPrec = System.DateTime.Now;

        public static DateTime startDate = DateTime.MinValue;

        public static int contFrame = 0;
        public static List<long> timeStamFrame = new List<long>();
        public static long prevFrame_ms = 0;

        /// <summary>
        /// Beat-to-beat intervals in milliseconds, as the archive header labels them;
        /// ArchiviaSessione derives BPM from each one as 60000 / RR.
        /// </summary>
        public static List<int> RR = new List<int>();
        /// <summary>
        /// ArchiviaSessione reads only the last element, using it as the session's average score
        /// and as the candidate for the stored maximum. Unlike RR and Coerenza, it is not cleared
        /// there.
        /// </summary>
        public static List<int> Score = new List<int>();

        /// <summary>
        /// Per-beat coherence as fractions, multiplied by 100 when archived. Entry i is paired with
        /// RR[i], and a beat with no matching entry is written as 0.
        /// </summary>
        public static List<double> Coerenza= new List<double>();
        public static readonly Image pallino = new Image { Source = "pallinoGiallo2.png" };

        public static string totalSecondDuration = "";

        public static float[] xLP30 = new float[15];
        public static float[] xHP30 = new float[3];
        public static float[] yHP30 = new float[3];

        public static double W_DCRemoval = 0;

        /// <summary>
        /// Overwritten at startup from the "secondiCicloRespiro" setting, which defaults to "10";
        /// archived as BREATH-PERIOD.
        /// </summary>
        public static int secCicoloRespiro = 10;

        public static double LarghezzaRettangolo = 0.04;


        public static int SecondiPrimaDelPopUp = 12;

        public static int SecondiTry = 90;

        public static int BPMmin = 40;
        public static int BPMmax = 120;

        /// <summary>
        /// Passed to InitCamera when OnSleep releases a running camera session.
        /// </summary>
        public static int FPS = 30;
        public static int FPSmax = 30;

        /// <summary>
        /// Number of leading RR entries left out of the archive. A session is written with data
        /// only when RR holds more than this many values.
        /// </summary>
        public static int primiBattitiIgnorati = 5;


        public static ObservableCollection<Dev> BLEDevices = new ObservableCollection<Dev>();

        /// <summary>
        /// Row for the Bluetooth device list. As a struct it is stored by value, so changing a Dev
        /// read from BLEDevices does not change the item in the collection.
        /// </summary>
        public struct Dev
        {
            public string Name { get; set; }
            public Guid ID { get; set; }
            public string Power { get; set; }
            public bool State { get; set; }

            public Dev(string DeviceName, Guid DeviceID, string DevicePower, bool DeviceState)
            {
                this.Name = DeviceName;
                this.ID = DeviceID;
                this.Power = DevicePower;
                this.State = DeviceState;
            }
        }


        /// <summary>
        /// RefreshInApp fills only ProductId and NotPurchased. NotPurchased is true when the store
        /// reports no purchase with that id.
        /// </summary>
        internal class purchaseItem
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string ProductId { get; set; }
            public string LocalizedPrice { get; set; }
            public string CurrencyCode { get; set; }
            public Int64 MicrosPrice { get; set; }
            public bool NotPurchased { get; set; }
            public string BuyString { get; set; }
            public int SortOrder { get; set; }
        }


        /// <summary>
        /// Name of the active scheme, "nero" or "bianco". SetStatusBar decides on this string, so
        /// it must be kept in step with CombinazioneScelta.
        /// </summary>
        public static string combinazioneColori = "nero";

        /// <summary>
        /// Dark scheme. The arguments are positional, following the CombinazioneColori fields from
        /// Sfondo first to SeparatoreListaEvidenziato last.
        /// </summary>
        public static CombinazioneColori SfondoNero = new CombinazioneColori(
            Color.Black,
            Color.Gray,
            Color.LightGray,
            Color.White,
            Color.Gray,
            Color.Black,
            Color.Gray,
            Color.Gray,
            Color.LightGray,
            Color.FromHex("#3c3c3c"),
            Color.LightGray,
            Color.FromHex("#3c3c3c"),
            Color.Green,
            Color.FromHex("#3c3c3c"),
            Color.FromHex("#151515"),
            Color.Gray,
            Color.LightGray,
            Color.White, //CarouselArrow
            Color.FromHex("#ff0000"),
            Color.Orange,
            Color.FromHex("#00ff00"),
            Color.Green,
            Color.FromHex("#2c2c2c"),
            Color.FromHex("#4c4c4c")

            );

        public static CombinazioneColori SfondoBianco = new CombinazioneColori(
            Color.White,
            Color.Gray,
            Color.DarkGray,
            Color.Black,
            Color.Gray,
            Color.White,
            Color.Gray,
            Color.Orange,
            Color.FromHex("#f4b642"),
            Color.FromHex("#d8d8d8"),
            Color.DarkGray,
            Color.FromHex("#d8d8d8"),
            Color.Green,
            Color.FromHex("#d8d8d8"),
            Color.FromHex("#efefef"),
            Color.Gray,
            Color.DarkGray,
            Color.Black,
            Color.FromHex("#ff0000"),
            Color.DarkOrange,
            Color.FromHex("#00ff00"),
            Color.Green,
            Color.FromHex("#d8d8d8"),
            Color.FromHex("#b8b8b8")
            );


        /// <summary>
        /// Being a struct, this holds a copy. Later edits to SfondoNero or SfondoBianco do not
        /// reach it until it is assigned again and ApplicaStile runs.
        /// </summary>
        public static CombinazioneColori CombinazioneScelta = SfondoNero;


        public PermissionStatus StatoCamera;

        public PermissionStatus StatoNotifiche;

        /// <summary>
        /// Bluetooth adapter obtained once in the constructor from IGetBLE.
        /// </summary>
        public static IBluetoothLowEnergyAdapter ble;

        /// <summary>
        /// When a Bluetooth session is active, OnSleep disposes this handler and disconnects
        /// gattServer; whichever of the two is null is skipped.
        /// </summary>
        public static IDisposable notifyHandler;
        public static IBleGattServerConnection gattServer;
        public static BlePeripheralConnectionRequest connection;

        public static System.Threading.CancellationTokenSource BLE_cts;

        public static System.Threading.CancellationTokenSource PlayAndFadeOut_cts;

        /// <summary>
        /// OnSleep clears this flag before releasing the camera or Bluetooth resources, so a second
        /// sleep does not repeat the shutdown.
        /// </summary>
        public static bool ActiveSession = false;

        public App()
        {

            // Runs first, so the resources defined in XAML exist before ApplicaStile writes the
            // colour entries below over them.
            InitializeComponent();

            if (Device.RuntimePlatform == "iOS")
            {
                durataCicloElaborazioneDati = 60;
            }
            if (Device.RuntimePlatform == "Android")
            {
                durataCicloElaborazioneDati = 180;
            }


            // Every setting in this constructor is written only when it is missing, so the user's
            // choices survive restarts and only a first launch gets the defaults.
            if (DependencyService.Get<IGetVariables>().GetVariable("secondiCicloRespiro") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("secondiCicloRespiro", "10");
            }
            // The stored text is parsed on every launch; with the default this gives 10.
            secCicoloRespiro = Convert.ToInt32(DependencyService.Get<IGetVariables>().GetVariable("secondiCicloRespiro"));

            // Each named preset builds tipoRespoiroSelezionato with fixed phases; "Bilanciato" and
            // "Bilanciato2" share one label and get "1" or "2" appended to it.
            string CicoloScelto = DependencyService.Get<IGetVariables>().GetCicloRespiro();
            if (CicoloScelto == "Relax")
            {
                tipoRespoiroSelezionato = new tipiRespiro(false, HeartRatePlusII.Resources.AppResource.String34, 24, 4, 48, 24);
            }
            else if (CicoloScelto == "Energia")
            {
                tipoRespoiroSelezionato = new tipiRespiro(false, HeartRatePlusII.Resources.AppResource.String35, 35, 24, 35, 6);
            }
            else if (CicoloScelto == "Bilanciato")
            {
                tipoRespoiroSelezionato = new tipiRespiro(false, HeartRatePlusII.Resources.AppResource.String36 + "1", 40, 10, 40, 10);
            }
            else if (CicoloScelto == "Bilanciato2")
            {
                tipoRespoiroSelezionato = new tipiRespiro(false, HeartRatePlusII.Resources.AppResource.String36 + "2", 50, 0, 50, 0);
            }

            else if (CicoloScelto == "Personalizzato")
            {
                // The saved custom phases are read in the order inspiration, first pause,
                // expiration, second pause, so the array must hold at least four items.
                int[] values = DependencyService.Get<IGetVariables>().GetCicloRespiroPersonalizzato();
                int inHand = values[0];
                int p1Hand = values[1];
                int outHand = values[2];
                int p2Hand = values[3];

                tipoRespoiroSelezionato = new tipiRespiro(false, HeartRatePlusII.Resources.AppResource.String14, inHand, p1Hand, outHand, p2Hand);
            }
            else
            {
                // Any other value, including none on first launch, stores "Bilanciato" as the
                // choice, uses the 40/10/40/10 pattern and resets the custom phases to 25 each.
                DependencyService.Get<IGetVariables>().SaveCicloRespiro("Bilanciato");
                tipoRespoiroSelezionato = new tipiRespiro(false, HeartRatePlusII.Resources.AppResource.String36, 40, 10, 40, 10);
                DependencyService.Get<IGetVariables>().SaveCicloRespiroPersonalizzato(25, 25, 25, 25);
            }

            // Both purchase flags start as "False"; RefreshInApp later overwrites them from the
            // store.
            if (DependencyService.Get<IGetVariables>().GetVariable("bluetoothFeature") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("bluetoothFeature", "False");
            }

            if (DependencyService.Get<IGetVariables>().GetVariable("cameraFeature") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("cameraFeature", "False");
            }

            // OnSleep reads this value to decide whether to release the camera or the Bluetooth
            // connection.
            if (DependencyService.Get<IGetVariables>().GetVariable("tipoSensoreAttivo") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("tipoSensoreAttivo", "camera");
            }


            if (DependencyService.Get<IGetVariables>().GetVariable("statoFlash") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("statoFlash", "True");
            }

            if (DependencyService.Get<IGetVariables>().GetVariable("suonaBattito") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("suonaBattito", "False");
            }

            if (DependencyService.Get<IGetVariables>().GetVariable("suonoGuida") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("suonoGuida", "True");
            }

            if (DependencyService.Get<IGetVariables>().GetVariable("noBattiti") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("noBattiti", "False");
            }

            if (DependencyService.Get<IGetVariables>().GetVariable("ImmagineSfondoScelta") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("ImmagineSfondoScelta", "default");
            }

            if (DependencyService.Get<IGetVariables>().GetVariable("BLEconnectedID") == null)
            {
                // An empty Guid string is stored as the starting value, before any device ID has
                // been saved.
                DependencyService.Get<IGetVariables>().SaveVariable("BLEconnectedID", Guid.Empty.ToString());
            }

            if (DependencyService.Get<IGetVariables>().GetVariable("VisualizzaPopUpIniziale") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("VisualizzaPopUpIniziale", "True");
            }



            if (DependencyService.Get<IGetVariables>().GetVariable("CombinazioneColoriScelta") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("CombinazioneColoriScelta", "nero");
            }

            // Any value other than "bianco" falls back to the dark scheme.
            if (DependencyService.Get<IGetVariables>().GetVariable("CombinazioneColoriScelta") == "bianco")
            {
                CombinazioneScelta = SfondoBianco;
                combinazioneColori = "bianco";
            }
            else
            {
                CombinazioneScelta = SfondoNero;
                combinazioneColori = "nero";
            }


            if (DependencyService.Get<IGetVariables>().GetVariable("ContatoreAttivazioni") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("ContatoreAttivazioni", "0");
            }

            // ArchiviaSessione reads this with int.TryParse and raises it when a session ends with
            // a higher score.
            if (DependencyService.Get<IGetVariables>().GetVariable("MassimaCoerenzaMedia") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("MassimaCoerenzaMedia", "0");
            }

            if (DependencyService.Get<IGetVariables>().GetVariable("DataRichiestaReview") == null)
            {
                DependencyService.Get<IGetVariables>().SaveVariable("DataRichiestaReview", "0");
            }


            // ApplicaStile reads CombinazioneScelta and SetStatusBar reads combinazioneColori, so
            // both calls must come after the scheme is chosen above.
            ApplicaStile();

            SetStatusBar();

            ble = DependencyService.Get<IGetBLE>().GetBLE();

            // Removes every pending and shown notification; the three RricaricaPromemoria calls
            // below then rebuild each reminder slot starting from today.
            LocalNotificationCenter.Current.CancelAll();
            LocalNotificationCenter.Current.ClearAll();

            // Calling GetAwaiter() without using the awaiter only starts the task, so the
            // constructor does not wait for scheduling; errors are caught inside the method.
            RicaricaPromemoria(1).GetAwaiter();
            RicaricaPromemoria(2).GetAwaiter();
            RicaricaPromemoria(3).GetAwaiter();

            // Must be set before OnStart runs RefreshInApp, which reads productIds.
            if (Device.RuntimePlatform == "iOS")
            {
                productIds = iOSproductIds;
            }
            if (Device.RuntimePlatform == "Android")
            {
                productIds = AndroidproductIds;
            }

            try
            {
                // .Result waits synchronously for secure storage. If anything here throws, the
                // error is reported and MainPage is left unassigned.
                if(SecureStorage.GetAsync("PrivacyRead").Result == PrivacyVersion)
                {
                    MainPage = new TabbedMainPage();
                }
                else
                {
                    MainPage = new NavigationPage(new PrivacyFull());
                }
            }
            catch(Exception ee)
            {
                Crashes.TrackError(ee, new Dictionary<string, string>
                    {
                        { "Message", ee.Message },
                        { "Where", "App App"}
                    });
            }


        }

        private void OnNotificationActionTapped(NotificationEventArgs e)
        {

        }



        /// <summary>
        /// Rebuilds reminder slot Num (the constructor uses 1 to 3) as twenty one-off
        /// notifications, one per day. IDs are Num * 100 + day, so slot 2 uses 200 to 219, and
        /// slots cannot collide while the day count stays under 100. The settings "remaider{Num}",
        /// "ts{Num}Hours" and "ts{Num}Minutes" hold the on/off flag and the time.
        /// </summary>
        public static async System.Threading.Tasks.Task RicaricaPromemoria(int Num)
        {
            int NumGiorni = 20;

            try
            {
                // A missing flag reads as false through Convert.ToBoolean, so that slot stays off.
                bool Mostrare = Convert.ToBoolean(DependencyService.Get<IGetVariables>().GetVariable("remaider" + Num));


                try
                {
                    //cancello tutti per sicurezza evitare doppioni
                    for (int n = 0; n < NumGiorni; n++)
                    {
                        // All twenty IDs are cleared and cancelled even when the slot is off, so
                        // switching a reminder off removes days that were already scheduled.
                        LocalNotificationCenter.Current.Clear(Num * 100 + n);
                        LocalNotificationCenter.Current.Cancel(Num * 100 + n);
                    }


                }
                catch (Exception ee) { Crashes.TrackError(ee, new Dictionary<string, string>
                    {
                        { "Message", ee.Message },
                        { "Where", "App RicaricaPromemoria 3"}
                    }); }


                DateTime DataOdierna = DateTime.Now;

                // Nothing is scheduled unless the platform reports that it is registered for
                // notifications; the cancellation above has already run either way.
                if (DependencyService.Get<INotificationsInterface>().registeredForNotifications())
                {

                    try
                    {

                        if (Mostrare)
                        {
                            // A missing time setting converts to 0. For example, hh 7 and mm 30
                            // give a first notification today at 07:30 titled "HeartRate+ PRO
                            // 07:30".
                            int hh = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts" + Num + "Hours"));
                            int mm = Convert.ToInt16(DependencyService.Get<IGetVariables>().GetVariable("ts" + Num + "Minutes"));
                            // The first date is always today at the chosen time, whether or not
                            // that time has already passed.
                            DateTime dateNotification = new DateTime(DataOdierna.Year, DataOdierna.Month, DataOdierna.Day, hh, mm, 00);

                            for (int n = 0; n < NumGiorni; n++)
                            {

                                var NoRepeating = new NotificationRequest
                                {
                                    NotificationId = Num * 100 + n,
                                    BadgeNumber = 1,
                                    Title = ("HeartRate+ PRO " + dateNotification.Hour.ToString("00") + ":" + dateNotification.Minute.ToString("00")),
                                    Description = HeartRatePlusII.Resources.AppResource.String51,
                                    CategoryType = NotificationCategoryType.Reminder,


                                    Schedule =
                                    {
                                        NotifyTime = dateNotification
                                    },
                                    iOS =
                                    {
                                        HideForegroundAlert =false,
                                        PlayForegroundSound=false
                                    },
                                    Android =
                                    {
                                        IconSmallName = { ResourceName = "icon" },
                                        IconLargeName = { ResourceName = "icon_large_notification" }
                                    }
                                };

                                // Each request is awaited in turn before the next day is built.
                                await LocalNotificationCenter.Current.Show(NoRepeating);

                                // Advances exactly one day (1440 minutes), so day n fires n days
                                // after today at the same clock time; day 19 is the last.
                                dateNotification = dateNotification.AddMinutes(24 * 60);


                            }

                        }


                    }
                    catch (Exception ee) { Crashes.TrackError(ee, new Dictionary<string, string>
                        {
                            { "Message", ee.Message },
                            { "Where", "App RicaricaPromemoria 2"}
                        }); }

                }
            }
            catch (Exception ee) { Crashes.TrackError(ee, new Dictionary<string, string>
                {
                    { "Message", ee.Message },
                    { "Where", "App RicaricaPromemoria 1"}
                }); }


        }


        /// <summary>
        /// Always assigned by the constructor; ArchiviaSessione reads its name and four phases for
        /// the archive header.
        /// </summary>
        public static tipiRespiro tipoRespoiroSelezionato;

        /// <summary>
        /// Page padding by platform. The top is 14 on Android and on iOS when iOSVersion11 returns
        /// true, 34 on iOS otherwise, and 0 anywhere else; the sides and bottom are always 10.
        /// </summary>
        public static Thickness layoutPagina()
        {
            switch (Device.RuntimePlatform)
            {
                case "Android":
                    return (new Thickness(10, 14, 10, 10));
                case "iOS":
                    if (!DependencyService.Get<IGetVariables>().iOSVersion11())
                    {
                        return (new Thickness(10, 34, 10, 10));
                    }
                    else
                    {
                        return (new Thickness(10, 14, 10, 10));
                    }
                default:
                    return (new Thickness(10, 0, 10, 10));
            }
        }




        /// <summary>
        /// Copies twelve of the active scheme's colours into the application resources. Some keys
        /// differ from the field names: Sfondo becomes BackgroundColor, Testo becomes TextColor and
        /// Cornici becomes BorderColor. Call it again after changing CombinazioneScelta, or the
        /// resources keep the old colours.
        /// </summary>
        public static void ApplicaStile()
        {

            Application.Current.Resources["BackgroundColor"] = CombinazioneScelta.Sfondo;
            Application.Current.Resources["TextColor"] = CombinazioneScelta.Testo;
            Application.Current.Resources["BorderColor"] = CombinazioneScelta.Cornici;
            Application.Current.Resources["StartStopColor"] = CombinazioneScelta.TestoStartStop;

            Application.Current.Resources["SfondoListaEvidenziato"] = CombinazioneScelta.SfondoListaEvidenziato;
            Application.Current.Resources["SeparatoreListaEvidenziato"] = CombinazioneScelta.SeparatoreListaEvidenziato;
            Application.Current.Resources["TextColorEvidenziato"] = CombinazioneScelta.TestoEvidenziato;

            Application.Current.Resources["SelectedTabColor"] = CombinazioneScelta.SelectedTabColor;
            Application.Current.Resources["UnselectedTabColor"] = CombinazioneScelta.UnselectedTabColor;
            Application.Current.Resources["FrameTitleColor"] = CombinazioneScelta.FrameTitleColor;
            Application.Current.Resources["NavigationPageTextColor"] = CombinazioneScelta.NavigationPageTextColor;
            Application.Current.Resources["NavigationPageBackgroundColor"] = CombinazioneScelta.NavigationPageBackgroundColor;
        }

        /// <summary>
        /// Uses the dark status bar for "nero" and the lighter one for "bianco"; any other value
        /// leaves the status bar unchanged.
        /// </summary>
        public static void SetStatusBar()
        {
            if (combinazioneColori == "nero")
            {
                DependencyService.Get<IStatusBar>().SetStatusBarDarker();

            }
            if (combinazioneColori == "bianco")
            {
                DependencyService.Get<IStatusBar>().SetStatusBarLighter();

            }


        }

        /// <summary>
        /// Copies from the stream's current position to its end. The input stream is not closed, so
        /// the caller still owns it.
        /// </summary>
        public static byte[] GetBytesFromStream(Stream fileContentStream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                fileContentStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Replaces any previously saved custom picture.
        /// </summary>
        public static void SaveCustomImage(Stream fileContentStream)
        {
            SaveStreamToFile(fileContentStream, customPictureFileName);
        }

        public static void SaveStreamToFile(Stream fileContentStream, string filename)
        {
            SaveArrayToFile(GetBytesFromStream(fileContentStream), filename);
        }
        /// <summary>
        /// FileMode.Create truncates an existing file, so a shorter image leaves none of the old
        /// bytes behind; the path is always inside AppDataDirectory.
        /// </summary>
        public static void SaveArrayToFile(byte[] fileContentArray, string filename)
        {
            using (FileStream customImageFileToRW = File.Open(Path.Combine(FileSystem.AppDataDirectory, filename), FileMode.Create))
            {
                customImageFileToRW.Write(fileContentArray, 0, fileContentArray.Length);
                customImageFileToRW.Close();
                customImageFileToRW.Dispose();
            }
        }

        /// <summary>
        /// Loads the whole picture into memory so the file handle is released before returning.
        /// Returns null when no picture is saved or reading fails, and reports the failure to
        /// Crashes; the caller owns the returned stream.
        /// </summary>
        public static MemoryStream ReadCustomImage()
        {
            try
            {
                string fullpath = Path.Combine(FileSystem.AppDataDirectory, customPictureFileName);
                if (File.Exists(fullpath))
                {
                    using (FileStream fileTR = new FileStream(fullpath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] buffer = new byte[fileTR.Length];
                        fileTR.Read(buffer, 0, (int)fileTR.Length);
                        fileTR.Close();
                        fileTR.Dispose();
                        return new MemoryStream(buffer);
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ee)
            {
                Crashes.TrackError(ee, new Dictionary<string, string>
                    {
                        { "Message", ee.Message },
                        { "Where", "App ReadCustomImage"}
                    });
                return null;
            }
        }

        /// <summary>
        /// Any error from the file check is reported and treated as no picture.
        /// </summary>
        public static bool CustomImageExists()
        {
            try
            {
                return File.Exists(Path.Combine(FileSystem.AppDataDirectory, customPictureFileName));
            }
            catch (Exception ee)
            {
                Crashes.TrackError(ee, new Dictionary<string, string>
                    {
                        { "Message", ee.Message },
                        { "Where", "App CastomImageExists"}
                    });
                return false;
            }
        }


        /// <summary>
        /// Copies store ownership into the permanent feature flags. It returns without contacting
        /// the store when billing is unsupported or there is no internet, so the stored flags keep
        /// their values. Each product returned by GetProductInfoAsync counts as owned when any
        /// purchase has the same ID. Exceptions are swallowed, and the connection is always closed
        /// in finally.
        /// </summary>
        private async Task RefreshInApp()
        {
            var listPurchase = new List<purchaseItem>();

            if (!CrossInAppBilling.IsSupported)
                return;
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                return;

            var billing = CrossInAppBilling.Current;
            try
            {
                var connected = await billing.ConnectAsync();
                if (!connected)
                    return;

                // Only products the store returns are processed; an ID the store does not return
                // keeps its previous flag.
                var items = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIds);

                var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);


                foreach (var item in items)
                {
                    var purchase = new purchaseItem
                    {
                        ProductId = item.ProductId
                    };
                    if (purchases != null && purchases.Any(p => p.ProductId == item.ProductId))
                    {
                        purchase.NotPurchased = false;
                    }
                    else
                    {
                        purchase.NotPurchased = true;
                    }

                    // Writes "True" when owned and "False" otherwise, mapped to a settings key by
                    // the product's index in productIds.
                    StorePermanentVariable(item.ProductId, (!purchase.NotPurchased).ToString());

                    listPurchase.Add(purchase);
                }


                //verifico se il basephase è stato acquistato
                //se lo è salto siscroanizzazione del basephase 2
                //funziona anche nel caso di primo installazione
                var item1 = listPurchase.Find(i => i.ProductId == productIds[0]);
                // The override below applies only when the store returned both products.
                var item2 = listPurchase.Find(i => i.ProductId == productIds[1]);

                if (item1 != null && item2 != null)
                {
                    // Owning the first product also grants the second. cameraFeature is forced to
                    // "True" after the loop has written its own value, so this step must stay
                    // after the loop.
                    if (!Convert.ToBoolean(item1.NotPurchased))
                    {
                        var _NoRestoreList = new List<purchaseItem>(listPurchase);
                        _NoRestoreList.Remove(item2);

                        //aggiorno variabile permanente
                        StorePermanentVariable(productIds[1], "True");
                        listPurchase = _NoRestoreList;
                    }
                }


            }
            catch (InAppBillingPurchaseException)
            {

            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on success, on the early return after connecting, and after a caught
                // exception.
                await billing.DisconnectAsync();
            }

            // Runs only after the disconnect in finally, on the paths that connected.
            CrossInAppBilling.Dispose();
        }
        /// <summary>
        /// Maps a product's position in productIds to its settings key. An ID not in the array
        /// gives -1, and nothing is saved.
        /// </summary>
        private void StorePermanentVariable(string ProductId, string TrueOrFalse)
        {
            switch (Array.IndexOf(productIds, ProductId))
            {
                case 0:
                    DependencyService.Get<IGetVariables>().SaveVariable("bluetoothFeature", TrueOrFalse);
                    break;
                case 1:
                    DependencyService.Get<IGetVariables>().SaveVariable("cameraFeature", TrueOrFalse);
                    break;
            }
        }

        /// <summary>
        /// Set true after every ArchiviaSessione call that completes without an exception, even
        /// when too few beats leave the file empty.
        /// </summary>
        public static bool ArchivedSession = false;

        /// <summary>
        /// Writes the current session to a new .hrp file in the DirettorioDB folder. The file has
        /// tab-separated header lines marked "H", two "#" lines, a column legend, then one "F" row
        /// per kept beat. It also updates the stored best average score and clears RR and Coerenza.
        /// Any exception is reported to Crashes.
        /// </summary>
        public static void ArchiviaSessione()
        {
            try
            {
                string dbPath = DependencyService.Get<IGetVariables>().DirettorioDB;

                // The file name has one-second resolution; the writer opens in append mode, so two
                // archives in the same second go into the same file.
                string filename = System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".hrp";

                using (StreamWriter fileDB = new StreamWriter(Path.Combine(dbPath, filename), true))
                {
                    // With too few beats the file is still created but left empty, and the lists
                    // are not cleared.
                    if (RR.Count > primiBattitiIgnorati)
                    {

                        int maxScore = 0;
                        // A failed parse leaves maxScore at 0.
                        int.TryParse(DependencyService.Get<IGetVariables>().GetVariable("MassimaCoerenzaMedia"), out maxScore);

                        // The stored best is replaced only when this session's final Score is
                        // higher.
                        if (maxScore < Score.Last())
                        {
                            DependencyService.Get<IGetVariables>().SaveVariable("MassimaCoerenzaMedia", Score.Last().ToString());
                        }



                        // Each header line is "H", a key and a value separated by tabs; FILEFORMAT
                        // 2 marks this layout.
                        fileDB.WriteLine("H" + "\t" + "FILEFORMAT" + "\t" + "2");
                        // The literal "GMT" is followed by the UTC offset from zzz, for example
                        // +02:00.
                        fileDB.WriteLine("H" + "\t" + "TIMESTAMP" + "\t" + System.DateTime.Now.ToString("yyyy/MM/dd-HH:mm:ss-\"GMT\"zzz"));
                        fileDB.WriteLine("H" + "\t" + "DURATION" + "\t" + totalSecondDuration);
                        fileDB.WriteLine("H" + "\t" + "BREATH-TYPE" + "\t" + tipoRespoiroSelezionato.Name);
                        fileDB.WriteLine("H" + "\t" + "BREATH-PERIOD" + "\t" + secCicoloRespiro.ToString());
                        fileDB.WriteLine("H" + "\t" + "BREATH-T1" + "\t" + tipoRespoiroSelezionato.Inspirazione.ToString());
                        fileDB.WriteLine("H" + "\t" + "BREATH-T2" + "\t" + tipoRespoiroSelezionato.Pausa1.ToString());
                        fileDB.WriteLine("H" + "\t" + "BREATH-T3" + "\t" + tipoRespoiroSelezionato.Espirazione.ToString());
                        fileDB.WriteLine("H" + "\t" + "BREATH-T4" + "\t" + tipoRespoiroSelezionato.Pausa2.ToString());
                        // Finds the highest coherence; 0.734, for example, is written as SCORE-MAX
                        // 73.
                        double max = 0;
                        for (int i = 0; i < Coerenza.Count; i++)
                        {
                            if (max < Coerenza[i])
                                max = Coerenza[i];
                        }
                        fileDB.WriteLine("H" + "\t" + "SCORE-MAX" + "\t" + (System.Math.Round(max * 100).ToString()));
                        fileDB.WriteLine("H" + "\t" + "SCORE-AVERAGE" + "\t" + Score.Last().ToString());
                        fileDB.WriteLine("#");
                        fileDB.WriteLine("#");
                        // The column legend; each data row below follows this column order.
                        fileDB.WriteLine("#" + "\t" + "TIMESTAMP" + "\t" + "RR (ms)" + "\t" + "BPM (beats per min)" + "\t" + "COHERENCE SCORE (%)");


                        // timed sums intervals starting at the first kept beat, so the first row's
                        // timestamp equals its own interval.
                        double timed = 0;
                        for (int i = primiBattitiIgnorati; i < RR.Count; i++)
                        {
                            timed += RR[i];
                            // For example, RR 800 gives 75 BPM, and RR 850 gives 70.59, rounded to
                            // 71.
                            var bpm = 1000.0 / RR[i] * 60;
                            bpm = System.Math.Round(bpm, 0);
                            int coherenceScore = 0;
                            // Rounds up, so 0.731 becomes 74; beats without a matching Coerenza
                            // entry get 0.
                            if ((Coerenza.Count != 0) && (i<Coerenza.Count))
                                coherenceScore = (int)Math.Ceiling(Coerenza[i] * 100);
                            // Elapsed seconds: intervals of 800 and then 850 give 0.8 and 1.65.
                            // The comma is replaced so the decimal separator is a dot whatever the
                            // locale.
                            fileDB.WriteLine("F" + "\t" + (timed / 1000).ToString().Replace(",", ".") + "\t" + RR[i].ToString() + "\t" + bpm.ToString() + "\t" + coherenceScore.ToString());
                        }


                        // RR and Coerenza are emptied after writing so the next session starts
                        // fresh; Score is kept.
                        RR.Clear();
                        Coerenza.Clear();
                    }
                    fileDB.Close();
                }
                ArchivedSession = true;
            }
            catch (Exception ee)
            {
                Crashes.TrackError(ee, new Dictionary<string, string>
                    {
                        { "Message", ee.Message },
                        { "Where", "App ArchiviaSessione"}
                    });
            }



        }

        /// <summary>
        /// Sets the confirmation handler before Start, so crash reports left by a previous run go
        /// through it. Analytics is enabled only when the stored "AnalyticsPermission" reads true;
        /// if it is missing, Convert.ToBoolean gives false and analytics stays off.
        /// </summary>
        public async System.Threading.Tasks.Task InizializzaAppCenter()
        {
            try
            {

                AppCenter.LogLevel = Microsoft.AppCenter.LogLevel.Verbose;

                AppCenter.SetCountryCode(HeartRatePlusII.Resources.AppResource.CountryCode);

                Crashes.ShouldAwaitUserConfirmation = ConfirmationHandler;

                AppCenter.Start("android={android-app-secret};" +
                    "ios={ios-app-secret};",
                    typeof(Analytics), typeof(Crashes));

                await Crashes.SetEnabledAsync(true);

                await Crashes.HasCrashedInLastSessionAsync();

                await Analytics.SetEnabledAsync(Convert.ToBoolean(SecureStorage.GetAsync("AnalyticsPermission").Result));


            }
            catch (Exception ee)
            {
                Crashes.TrackError(ee, new Dictionary<string, string>
                    {
                        { "Message", ee.Message },
                        { "Where", "App InizializzaAppCenter"}
                    });
            }
        }

        /// <summary>
        /// Returning true makes Crashes hold reports until NotifyUserConfirmation is called. The
        /// decision is posted to the main thread because it may need to show an alert.
        /// </summary>
        private bool ConfirmationHandler()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // With the stored crash permission set to true, reports are sent without asking.
                if (Convert.ToBoolean(SecureStorage.GetAsync("CrashPermission").Result))
                {
                    //crashing and report automatically the crash and log without asking for the user confirmation
                    Crashes.NotifyUserConfirmation(UserConfirmation.Send);
                }
                else
                {
                    // DisplayAlert returns true for the accept button (String81) and false for the
                    // cancel button (String82); the title is String129 and the message String128.
                    bool answer = await Application.Current.MainPage.DisplayAlert(HeartRatePlusII.Resources.AppResource.String129, HeartRatePlusII.Resources.AppResource.String128,
                    HeartRatePlusII.Resources.AppResource.String81, HeartRatePlusII.Resources.AppResource.String82);

                    if (answer)
                        Crashes.NotifyUserConfirmation(UserConfirmation.Send);
                    else
                        Crashes.NotifyUserConfirmation(UserConfirmation.DontSend);
                }

            });

            return true;
        }

        /// <summary>
        /// Crash reporting is set up first, then purchases are refreshed, each awaited in turn.
        /// </summary>
        protected override async void OnStart()
        {
            await InizializzaAppCenter();

            await RefreshInApp();
        }


        protected override void OnSleep()
        {
            // Archives only with at least 16 intervals. ArchiviaSessione itself needs more than 5,
            // so a session of 6 to 15 beats stays in memory instead of being saved on sleep.
            if (RR.Count >= 16)
            {
                ArchiviaSessione();
            }

            if (ActiveSession)
            {
                ActiveSession = false;
                if (DependencyService.Get<IGetVariables>().GetVariable("tipoSensoreAttivo") == "camera")
                {
                    // For the camera sensor, InitCamera is called again with FPS and both flags
                    // false.
                    DependencyService.Get<IGetCameraAccess>().InitCamera(FPS, false,false);
                }
                else
                {
                    // For Bluetooth, notifications are released before the GATT server is
                    // disconnected; the null checks skip whichever of the two was never set.
                    if (notifyHandler != null)
                    {
                        notifyHandler.Dispose();
                    }
                    if (gattServer != null)
                    {
                        gattServer.Disconnect();
                    }
                }
            }

            // Uses ClearAll, not the CancelAll used in the constructor, so shown notifications are
            // removed while scheduled reminders stay in place.
            LocalNotificationCenter.Current.ClearAll();

        }

        protected override void OnResume()
        {
            // As on sleep, shown notifications are removed when the app returns to the foreground,
            // and scheduled reminders stay in place.
            LocalNotificationCenter.Current.ClearAll();
        }
    }
}
