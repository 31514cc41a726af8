using System;
using System.Globalization;
using Xamarin.Forms;

namespace HeartRatePlusII
{
    /// <summary>
    /// Binds a view property to the negation of a bool (true shows as false and back).
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
