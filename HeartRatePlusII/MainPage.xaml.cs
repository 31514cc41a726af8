/*
 * Declares the state of the app's main page and the constructor that builds it. The page holds six
 * OxyPlot views, each paired with a plot model. It also holds a SkiaSharp canvas, labels, images
 * and three audio players. Around these sit buffers of Frame values, a low-pass and a high-pass
 * filter object, and large spectrum work arrays. The constructor creates the chart objects and
 * audio players, then calls DrawPage and then Init, and only after that attaches the canvas paint
 * handler.
 */
using System;
using System.Collections.Generic;
using OxyPlot.Xamarin.Forms;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Essentials;
using Plugin.SimpleAudioPlayer;
using Math = System.Math;
using Plugin.LocalNotification;
using Microsoft.AppCenter.Crashes;
using OxyPlot.Annotations;
using Microsoft.AppCenter.Analytics;
using Plugin.StoreReview;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace HeartRatePlusII
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        private double Xpos;
        private double Ypos;

        private Xamarin.Forms.AbsoluteLayout layoutAbs;
        private SKPaint brush, brushPoint;
        /// <summary>
        /// The canvas is transparent, so whatever it draws sits over the elements beneath it; its
        /// PaintSurface handler is attached at the end of the constructor.
        /// </summary>
        private readonly SKCanvasView AreaRespiro = new SKCanvasView { BackgroundColor = Color.Transparent };
        private float gridEndHeightRow;
        private float graphHeight, graphWidth;
        /// <summary>
        /// This initializer runs before the constructor body, so the DependencyService lookup
        /// happens at page construction time, even before InitializeComponent.
        /// </summary>
        string TipoSensoreAttivo = DependencyService.Get<IGetVariables>().GetVariable("tipoSensoreAttivo");
        /// <summary>
        /// Only the labels after punteggio get an initializer here, so punteggio stays null until
        /// something assigns it.
        /// </summary>
        Xamarin.Forms.Label punteggio, tempo = new Xamarin.Forms.Label(), response = new Xamarin.Forms.Label(), BPM = new Xamarin.Forms.Label(), rrLabel = new Xamarin.Forms.Label();
        private Image imgHeart, imgHeartMoving, iconaTipoSensore;
        PlotView PlotBattiti, PlotCoherence, PlotFreqCard, PlotCoherenceSpectrum,PlotCicloRespiro, PlotTest;
        PlotModel modelBattiti, modelFreqCard, modelCoherence, modelCoherenceSpectrum, modelCicloRespiro, modelTest;
        LinearAxis linearAxisXB, linearAxisYB, linearAxisXF, linearAxisYF, linearAxisXCS, linearAxisYCS, linearAxisXT, linearAxisYT;

        private MyFrame StartFrame, MiddleFrame, EndFrame, framePulsazioni;

        private Image CoherenceBackgroundImageDefault, CoherenceBackgroundImageCustom;
        Xamarin.Forms.Label Start, labelMiddleFrame, tipoCicloRespiratorio, guidaInspira, guidaTrattieni1, guidaEspira, guidaTrattieni2;
        ContentView testiGuidaRespiro,popUpAssenzaBattitoCamera, popUpAssenzaBattitoBluetooth,popUpTryAndBuy,popUpIntro;

        Filtro_LP_30Hz_2Hz filtroLP30Hz_2Hz = new Filtro_LP_30Hz_2Hz();
        Filtro_HP_30Hz_07Hz filtroHP30Hz_07Hz = new Filtro_HP_30Hz_07Hz();
        private string completePath;
        private readonly int percentualeScartoMinimi = 40;
        /// <summary>
        /// Three separate Frame lists are kept: raw camera samples, filtered samples and derivative
        /// samples.
        /// </summary>
        List<Frame> BufferDatiCameraGrezzi = new List<Frame>();
        List<Frame> BufferDatiFiltrati = new List<Frame>();
        List<Frame> BufferDatiDerivate = new List<Frame>();
        List<double> BufferMinimi = new List<double>();
        DateTime lastRRtimeStamp = DateTime.MinValue;
        private List<int> RRTemporaryBuffer = new List<int>();
        string errorDetection = "";
        private bool newValue;

        #region Variabili di FFT Per Il calcolo degli spettrogrammi specifiche per questa implementazione 
        /// <summary>
        /// NWK matches the length of WK1 and WK2 below; changing one without the others breaks that
        /// pairing.
        /// </summary>
        protected int NWK = 32768;
        protected double[] XVal;
        protected double[] YVal;
        protected int N = 0;
        protected int OFAC = 8;
        protected double HIFAC = 0.5;
        /// <summary>
        /// Each work array holds 32768 doubles, which is 32768 × 8 = 262144 bytes, allocated once
        /// per page instance.
        /// </summary>
        protected double[] WK1 = new double[32768];
        protected double[] WK2 = new double[32768];
        protected int NOUT = 0;
        protected int JMAX = 0;
        protected double PROB = 0;
        #endregion
        List<DataPoint> listPointBattiti = new List<DataPoint>();
        List<DataPoint> listPointFrqCard = new List<DataPoint>();
        List<DataPoint> listPointBanda80 = new List<DataPoint>();
        List<DataPoint> listPointBanda60 = new List<DataPoint>();
        List<DataPoint> listPointCicloRespiro = new List<DataPoint>();
        private readonly Plugin.SimpleAudioPlayer.ISimpleAudioPlayer BattitoSound;
        /// <summary>
        /// The readonly field initializer runs first, then the constructor replaces this value with
        /// a player from its own CreateSimpleAudioPlayer call.
        /// </summary>
        private readonly Plugin.SimpleAudioPlayer.ISimpleAudioPlayer GuidaSoundInsp = CrossSimpleAudioPlayer.Current;
        private readonly Plugin.SimpleAudioPlayer.ISimpleAudioPlayer GuidaSoundEsp = CrossSimpleAudioPlayer.Current;
        Button buttonPiu;
        Button buttonMeno;
        int p = 0;
        LineSeries seriePallino;
        double NextPoint;
        LineSeries serie;
        LineSeries serieBanda80;
        LineSeries serieBanda60;
        double bpm;
        double mediaRR;
        bool Draw = false;
        int puntatoreValore0;
        double coerenzaMedia = 0;

        LineSeries serieCoherenceSpectrum;
        LineSeries cancelloBordoAree;
        AreaSeries serieRettangoloRespiro,serieLF,serieHF;

        PointAnnotation pointAnnotation1, pointAnnotation2, pointAnnotation3,pointAnnotation4,pointAnnotation5, pointAnnotation6, pointAnnotation7, AreaVLFAnnotation, AreaHFAnnotation;
        double integraleTotaleFFT=0, integraleInAreaCoerenza=0, passiFreq, valoreCoerenzaIstantanea;
        double XRettangoloRespiro, massimoSpettro,percentualeDiScarto,limiteValoreScartato;
        int fadeDuration, fadeCycles;
        double fadeVolumeStep;
        int margineDopo;
        double fadeVolume;
        int fadeStepDuration;
        /// <summary>
        /// Only frameFiltrato is initialized, to a Frame built from 0 and the construction time;
        /// the other three start null.
        /// </summary>
        Frame frameAttuale, frameDerivato,framePrecedente,frameFiltrato = new Frame(0, DateTime.Now);
        private Frame lastFrame;
        private Frame framePrec;
        float valFiltrato, valDerivata;
        bool result;
        int RRnuovo;
        int i;
        string semaforoBluetooth = "Green";
        bool triggerStartStopEsercizio = true;
        bool guidaAudioInStatoAttivo = true;
        private double Xd;
        private double maxRR, minRR;
        private double ultimoMinimoDerivata=0;
        private double Y1;
        private double X2;
        private double Y2;
        private double limiteScartoMinimi;
        private double scartoMinimiLow;
        private double maxValueStep = 100;
        private int contSec  =0;
        private int contFreqCard = 0;
        private int contPuntiGrafico = 0;
        TimeSpan ts;
        private int contBattitiPersi;
        /// <summary>
        /// SecondiSenzaBattiti and numCampioniGraphBattito are readonly and fixed at 3 and 90 for
        /// the page's lifetime.
        /// </summary>
        private readonly int SecondiSenzaBattiti =3;
        private readonly int numCampioniGraphBattito = 90;
        /// <summary>
        /// The event starts with an empty handler, so raising it never needs a null check even when
        /// no subscriber is attached.
        /// </summary>
        public event EventHandler Starting = (a, b) => { };

        public MainPage()
        {
            // InitializeComponent must run first, because it builds the XAML-defined elements that
            // later setup code may reference.
            InitializeComponent();
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            // Hides the navigation bar when this page is shown inside a NavigationPage.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            // All plot views are created with IsEnabled false, so they are not enabled for
            // interaction.
            PlotBattiti = new PlotView { IsEnabled = false };
            PlotCoherence = new PlotView { IsEnabled = false };
            PlotFreqCard = new PlotView { IsEnabled = false };
            PlotCoherenceSpectrum = new PlotView { IsEnabled = false };
            PlotTest = new PlotView { IsEnabled = false };
            // The negative left margin shifts this plot 12 units to the left of its slot.
            PlotCicloRespiro = new PlotView { BackgroundColor = Color.Transparent, IsEnabled = false, Margin = new Thickness(-12, 0, 0, 0) };

            // OxyThickness takes left, top, right and bottom, so this model has 15 units of
            // padding at top and right and none at left or bottom.
            modelBattiti = new PlotModel { PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(0, 15, 15, 0) };
            modelCoherence = new PlotModel { PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(0, 30, 20, 15) };
            modelFreqCard = new PlotModel { PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(0, 30, 20, 15) };
            // The transparent TextColor hides the text that OxyPlot draws for this model, as it
            // also does for modelTest below.
            modelCoherenceSpectrum = new PlotModel { TextColor = Color.Transparent.ToOxyColor(), PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(20, 30, 20, 15) };
            modelTest = new PlotModel { TextColor = Color.Transparent.ToOxyColor(), PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(20, 30, 25, 15) };
            modelCicloRespiro = new PlotModel { PlotAreaBorderColor = Color.Transparent.ToOxyColor(), Padding = new OxyThickness(10, 10, 10, 10) }; ;
            // Creating a dedicated player here, rather than using the shared Current instance,
            // gives the beat sound its own playback state, separate from the two guidance players.
            BattitoSound = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            BattitoSound.Load("HospitalBeep.m4v");
            GuidaSoundInsp = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            GuidaSoundEsp = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            // DrawPage and Init run after every plot view, plot model and audio player above has
            // been assigned, so neither call sees those fields as null.
            DrawPage();
            Init();
            // The paint handler is attached last, after DrawPage and Init have run.
            AreaRespiro.PaintSurface += OnPaintSurface;
        }
    }
}
