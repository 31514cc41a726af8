// Stand-in for Mono.Android: Android.Views (Window, View, Surface) and Android.Widget (Toast).
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using StandIns;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context) { }

        /// <summary>The view itself (the stand-in keeps no view tree).</summary>
        public View RootView => this;

        public int Width { get; internal set; }
        public int Height { get; internal set; }

        public Drawable Background { get; set; }

        /// <summary>Draws the background over the view's size.</summary>
        public void Draw(Canvas canvas) => Background?.Draw(canvas, Width, Height);
    }

    /// <summary>One per activity. The bar colours it is given go to AndroidDevices and are shown.</summary>
    public class Window : Java.Lang.Object
    {
        internal Window(Context context)
        {
            var metrics = context.Resources.DisplayMetrics;
            DecorView = new View(context) { Width = metrics.WidthPixels, Height = metrics.HeightPixels };
        }

        public View DecorView { get; }

        public void SetStatusBarColor(Color color) => AndroidDevices.SetStatusBarColor(color.ToHex());

        public void SetNavigationBarColor(Color color) => AndroidDevices.SetNavigationBarColor(color.ToHex());
    }

    /// <summary>A consumer's buffer queue; here, the ImageReader it belongs to.</summary>
    public class Surface : Java.Lang.Object
    {
        internal readonly Android.Media.ImageReader Reader;
        internal Surface(Android.Media.ImageReader reader) { Reader = reader; }
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string text;
        private Toast(string text) { this.text = text; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => HostSettings.Show("toast: " + text);
    }
}
