// Stand-in for Mono.Android: Android.Media (ImageReader, Image) — YUV_420_888 frames from the camera stand-in.
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Java.Nio;

namespace Android.Media
{
    public class ImageReader : Java.Lang.Object
    {
        public interface IOnImageAvailableListener
        {
            void OnImageAvailable(ImageReader reader);
        }

        private readonly object gate = new object();
        private readonly int width, height, maxImages;
        private readonly List<Image> pending = new List<Image>();
        private int acquired;
        private IOnImageAvailableListener listener;
        private Handler handler;
        private bool closed;

        private ImageReader(int width, int height, int maxImages)
        {
            this.width = width;
            this.height = height;
            this.maxImages = maxImages;
            Surface = new Surface(this);
        }

        public static ImageReader NewInstance(int width, int height, ImageFormatType format, int maxImages)
        {
            // Android throws IllegalArgumentException for these bad sizes and counts; this stub
            // throws the general RuntimeException.
            if (width < 1 || height < 1) throw new Java.Lang.RuntimeException("The image dimensions must be positive");
            if (maxImages < 1) throw new Java.Lang.RuntimeException("Maximum outstanding image count must be at least 1");
            return new ImageReader(width, height, maxImages);
        }

        public Surface Surface { get; }

        /// <summary>OnImageAvailable runs on the handler, or with a null handler on the looper of the calling thread.</summary>
        public void SetOnImageAvailableListener(IOnImageAvailableListener listener, Handler handler)
        {
            // Android rejects a null handler on a thread without a looper with
            // IllegalArgumentException; the stub throws RuntimeException instead.
            if (listener != null && handler == null)
                handler = new Handler(Looper.MyLooper() ?? throw new Java.Lang.RuntimeException("handler is null but the current thread is not a looper"));
            lock (gate)
            {
                this.listener = listener;
                this.handler = listener == null ? null : handler;
            }
        }

        /// <summary>The newest image not yet acquired (older ones are dropped), or null.</summary>
        public Image AcquireLatestImage()
        {
            lock (gate)
            {
                if (closed) throw new Java.Lang.RuntimeException("ImageReader is closed");
                if (pending.Count == 0) return null;
                Image image = pending[pending.Count - 1];
                pending.Clear();
                acquired++;
                return image;
            }
        }

        public void Close()
        {
            lock (gate)
            {
                closed = true;
                listener = null;
                handler = null;
                pending.Clear();
            }
        }

        internal bool IsClosed { get { lock (gate) return closed; } }

        /// <summary>A frame from the camera: the Y plane averages the brightness (the fraction spread as +1 on
        /// evenly spaced bytes). With maxImages outstanding, the oldest waiting frame is dropped.</summary>
        internal void Deliver(long timestampNs, double brightness)
        {
            int n = width * height;
            var y = new byte[n];
            int whole = (int)Math.Floor(brightness);
            long extra = whole >= 255 ? 0 : (long)Math.Round((brightness - whole) * n);
            for (long i = 0; i < n; i++)
                y[i] = (byte)(whole + (i + 1) * extra / n - i * extra / n);
            var chroma = new byte[(width / 2) * (height / 2)];
            Array.Fill(chroma, (byte)128);
            var image = new Image(this, timestampNs, new[] { new Image.Plane(y), new Image.Plane(chroma), new Image.Plane((byte[])chroma.Clone()) });

            IOnImageAvailableListener l;
            Handler h;
            lock (gate)
            {
                if (closed) return;
                if (pending.Count + acquired >= maxImages)
                {
                    if (pending.Count == 0) return;
                    pending.RemoveAt(0);
                }
                pending.Add(image);
                l = listener;
                h = handler;
            }
            h?.Post(() =>
            {
                lock (gate)
                    if (closed || listener != l) return;
                l.OnImageAvailable(this);
            });
        }

        internal void Release()
        {
            lock (gate) acquired--;
        }
    }

    public class Image : Java.Lang.Object
    {
        public sealed class Plane : Java.Lang.Object
        {
            internal Plane(byte[] data) { Buffer = new ByteBuffer(data); }
            public ByteBuffer Buffer { get; }
        }

        private readonly ImageReader owner;
        private readonly Plane[] planes;
        private bool closed;

        internal Image(ImageReader owner, long timestamp, Plane[] planes)
        {
            this.owner = owner;
            this.planes = planes;
            Timestamp = timestamp;
        }

        /// <summary>Nanoseconds, monotonic.</summary>
        public long Timestamp { get; }

        public Plane[] GetPlanes() => (Plane[])planes.Clone();

        /// <summary>Gives the image's slot back to its reader.</summary>
        public void Close()
        {
            lock (planes)
            {
                if (closed) return;
                closed = true;
            }
            owner.Release();
        }
    }
}
