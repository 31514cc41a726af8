// Stand-in for Xamarin.Forms.Platform.Android (Xamarin.Forms.Platform.Android.dll): the activity
// that hosts a Forms Application, the Frame renderer and the colour conversion.
using System;
using Android.Content;
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Passes the activity's life to the Application as Android does: the first start is
    /// OnStart, a stop is OnSleep and a restart is OnResume.
    /// </summary>
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        Application application;
        bool started, stopped;

        protected FormsAppCompatActivity()
        {
        }

        /// <summary>The Application this activity shows, once LoadApplication has run.</summary>
        public Application Application => application;

        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.Current = application;
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application != null && !started)
            {
                started = true;
                application.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (application != null && stopped)
            {
                stopped = false;
                application.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (application != null && !stopped)
            {
                stopped = true;
                application.SendSleep();
            }
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>The native view that draws a Forms Frame; the host gives it its element.</summary>
    public class FrameRenderer : global::Android.Views.View
    {
        public FrameRenderer(Context context) : base(context)
        {
        }

        public Frame Element { get; private set; }

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (Frame)element;
            OnElementChanged(new ElementChangedEventArgs<Frame>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            if (self.IsDefault)
                return new global::Android.Graphics.Color(0, 0, 0, 0);
            return new global::Android.Graphics.Color((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
        }
    }
}
