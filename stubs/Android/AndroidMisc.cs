// Stand-in for Mono.Android: Android (Manifest), Android.Runtime, Android.Util (Size, Range, DisplayMetrics, AndroidException) and Android.Net (Uri).
using System;

namespace Android
{
    public sealed class Manifest
    {
        private Manifest() { }

        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Util
{
    public sealed class Size : Java.Lang.Object
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public override bool Equals(Java.Lang.Object obj) => obj is Size s && s.Width == Width && s.Height == Height;
        /// <summary>
        /// Android mixes the halves of the width into the hash instead, so hash values differ from
        /// a device's, though equal sizes still hash alike.
        /// </summary>
        public override int GetHashCode() => Width * 31 + Height;
        public override string ToString() => Width + "x" + Height;
    }

    public sealed class Range : Java.Lang.Object
    {
        private readonly Java.Lang.Object lower, upper;
        public Range(Java.Lang.Object lower, Java.Lang.Object upper) { this.lower = lower; this.upper = upper; }
        public override string ToString() => "[" + lower + ", " + upper + "]";
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
    }

    public class AndroidException : Java.Lang.Exception
    {
        public AndroidException() { }
        public AndroidException(string message) : base(message) { }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string text;
        private Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        /// <summary>"scheme:ssp#fragment", the parts percent-encoded.</summary>
        public static Uri FromParts(string scheme, string ssp, string fragment) =>
            new Uri(scheme + ":" + System.Uri.EscapeDataString(ssp) + (fragment == null ? "" : "#" + System.Uri.EscapeDataString(fragment)));

        public override bool Equals(Java.Lang.Object obj) => obj is Uri u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();
        public override string ToString() => text;
    }
}
