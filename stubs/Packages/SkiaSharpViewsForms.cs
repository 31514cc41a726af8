// Stands in for SkiaSharp.Views.Forms: a Forms view that paints into a real SkiaSharp surface of its size on the main thread.
using System;
using System.Threading;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        private int paintPending;

        public SKCanvasView() => SizeChanged += (s, e) => InvalidateSurface();

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public void InvalidateSurface()
        {
            if (Interlocked.Exchange(ref paintPending, 1) == 0) Device.BeginInvokeOnMainThread(Paint);
        }

        private void Paint()
        {
            Interlocked.Exchange(ref paintPending, 0);
            // The surface is sized from Width and Height in layout units, whereas the public
            // SKCanvasView uses device pixels unless IgnorePixelScaling is set.
            int width = (int)Math.Round(Width), height = (int)Math.Round(Height);
            if (width <= 0 || height <= 0) return;
            var info = new SKImageInfo(width, height);
            using (var surface = SKSurface.Create(info))
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color) =>
            new SKColor(ToByte(color.R), ToByte(color.G), ToByte(color.B), ToByte(color.A));

        private static byte ToByte(double channel) => (byte)Math.Round(Math.Max(0, Math.Min(1, channel)) * 255);
    }
}
