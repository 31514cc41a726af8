// Stand-in for the platform half of Xamarin.Forms on Android (Xamarin.Forms.Platform.Android.dll):
// Forms.Init and the platform services it installs, run on the Android main looper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }
        public static Android.Content.Context Context { get; private set; }

        /// <summary>What the Android Forms.Init does: platform services, device info, ticker, renderers.</summary>
        public static void Init(Android.Content.Context activity, Bundle bundle)
        {
            Context = activity;
            var metrics = activity.Resources.DisplayMetrics;
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo(metrics.WidthPixels, metrics.HeightPixels, metrics.Density);
            Device.SetFlags(new List<string>());
            Ticker.SetDefault(null);
            DependencyService.Register<ISystemResourcesProvider, ResourcesProvider>();
            // Registers only renderers here, where the Android Forms.Init also registers exported
            // cells, image source handlers and fonts.
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            // The idiom is always Phone here, where Android Forms picks Tablet on wide screens.
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            IsInitialized = true;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    class AndroidDeviceInfo : DeviceInfo
    {
        readonly Size pixels;
        readonly double scaling;

        public AndroidDeviceInfo(int width, int height, float density)
        {
            pixels = new Size(width, height);
            scaling = density;
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize => pixels;
        public override Size ScaledScreenSize => new Size(pixels.Width / scaling, pixels.Height / scaling);
        public override double ScalingFactor => scaling;
    }

    class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Runs the ticker's signals on the main looper, about 60 a second.</summary>
    class AndroidTicker : Ticker
    {
        readonly Handler handler = new Handler(Looper.MainLooper);
        bool running;

        protected override void EnableTimer()
        {
            running = true;
            handler.PostDelayed(Tick, 16);
        }

        protected override void DisableTimer()
        {
            running = false;
        }

        void Tick()
        {
            if (!running)
                return;
            SendSignals();
            if (running)
                handler.PostDelayed(Tick, 16);
        }
    }

    class AndroidPlatformServices : IPlatformServices
    {
        readonly Handler main = new Handler(Looper.MainLooper);

        public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Dark here, unlike Android Forms, which reads the theme from the device's night
        /// mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Dark;

        public void BeginInvokeOnMainThread(Action action) => main.Post(action);

        public Ticker CreateTicker() => new AndroidTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Crc64(input);

        /// <summary>
        /// Gives a CRC-64 hex string here, not the MD5 hash that Android Forms returns under this
        /// name.
        /// </summary>
        public string GetMD5Hash(string input) => Crc64(input);

        static string Crc64(string input)
        {
            ulong crc = ulong.MaxValue;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(input ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xC96C5795D7870F42UL : crc >> 1;
            }
            return (~crc).ToString("x16");
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 14;
                case NamedSize.Large: return 18;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 14;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return typeof(Button).IsAssignableFrom(targetElementType) || typeof(Label).IsAssignableFrom(targetElementType) ? 14 : 18;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Never downloads here: the task gives a null stream at once, where Android Forms fetches
        /// the URI over HTTP.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(null);

        /// <summary>
        /// Throws here, unlike Android Forms, which returns a store backed by the app's isolated
        /// storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Only prints the intent here, where Android Forms starts an ACTION_VIEW activity for the
        /// URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => StandIns.HostSettings.Show("intent: android.intent.action.VIEW " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            long ms = Math.Max(1, (long)interval.TotalMilliseconds);
            Action tick = null;
            tick = () =>
            {
                if (callback())
                    main.PostDelayed(tick, ms);
            };
            main.PostDelayed(tick, ms);
        }

        public void QuitApplication()
        {
        }

        /// <summary>
        /// The size a native view would ask for: text from its font size and length, wrapped to the
        /// width it is given; controls at their usual Android sizes.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            switch (view)
            {
                case Label label:
                    return Text(label.FormattedText?.ToString() ?? label.Text, label.FontSize, widthConstraint, 0, 0);
                case Button button:
                    if (string.IsNullOrEmpty(button.Text))
                        return new SizeRequest(new Size(48, 48));
                    return Text(button.Text, button.FontSize, widthConstraint, 32, 24);
                case TimePicker picker:
                    return Text(DateTime.Today.Add(picker.Time).ToString(picker.Format ?? "t"), picker.FontSize, widthConstraint, 8, 24);
                case Switch _:
                    return new SizeRequest(new Size(52, 32));
                case CheckBox _:
                    return new SizeRequest(new Size(32, 32));
                case WebView _:
                    return new SizeRequest(new Size(Bounded(widthConstraint, 300), Bounded(heightConstraint, 300)), new Size(40, 40));
                default:
                    return new SizeRequest(new Size(40, 40));
            }
        }

        static double Bounded(double constraint, double fallback) => double.IsInfinity(constraint) ? fallback : constraint;

        static SizeRequest Text(string text, double fontSize, double widthConstraint, double padX, double padY)
        {
            if (fontSize <= 0)
                fontSize = 14;
            double charWidth = fontSize * 0.55, lineHeight = Math.Ceiling(fontSize * 1.2);
            int lines = 0;
            double widest = 0, room = Math.Max(charWidth, widthConstraint - padX);
            foreach (string line in (text ?? "").Split('\n'))
            {
                double width = line.Length * charWidth;
                int rows = Math.Max(1, (int)Math.Ceiling(width / room));
                lines += rows;
                widest = Math.Max(widest, Math.Min(width, room));
            }
            return new SizeRequest(new Size(Math.Ceiling(widest + padX), lines * lineHeight + padY), new Size(Math.Min(widest, charWidth * 4) + padX, lineHeight + padY));
        }
    }
}
