// Stands in for OxyPlot.Xamarin.Forms: a Forms view that holds a PlotModel (nothing is drawn here).
using OxyPlot;

namespace OxyPlot.Xamarin.Forms
{
    /// <summary>
    /// The real PlotView renders its model; this stub draws nothing.
    /// </summary>
    public class PlotView : global::Xamarin.Forms.View
    {
        public static readonly global::Xamarin.Forms.BindableProperty ModelProperty =
            global::Xamarin.Forms.BindableProperty.Create(nameof(Model), typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }

    public static class ExtensionMethods
    {
        public static OxyColor ToOxyColor(this global::Xamarin.Forms.Color color) =>
            OxyColor.FromArgb(ToByte(color.A), ToByte(color.R), ToByte(color.G), ToByte(color.B));

        private static byte ToByte(double channel) => (byte)System.Math.Round(System.Math.Max(0, System.Math.Min(1, channel)) * 255);
    }
}
