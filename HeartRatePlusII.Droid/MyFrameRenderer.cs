/*
 * Replaces the native background of every Xamarin.Forms Frame with a GradientDrawable. The
 * drawable is filled with the element's BackgroundColor, given a 2-pixel border in its BorderColor
 * and 8-pixel rounded corners. It is rebuilt each time a new element is attached.
 */
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Content;
using HeartRatePlusII.Droid;
using Android.Graphics.Drawables;

[assembly: ExportRenderer(typeof(Xamarin.Forms.Frame), typeof(MyFrameRenderer))]
namespace HeartRatePlusII.Droid
{
    public class MyFrameRenderer : FrameRenderer
    {
        public MyFrameRenderer(Context context) : base(context)
        {
          
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Frame> e)
        {
            base.OnElementChanged(e);
            var element = e.NewElement;
            // A renderer being detached gets no new element.
            if (element == null)
                return;
            var gradient = new GradientDrawable();
            gradient.SetColor(element.BackgroundColor.ToAndroid());
            gradient.SetStroke(2, element.BorderColor.ToAndroid());
            gradient.SetCornerRadius(8);
            // Assigning Background replaces whatever background the base renderer set in
            // OnElementChanged.
            Background = gradient;
        }
    }
}
