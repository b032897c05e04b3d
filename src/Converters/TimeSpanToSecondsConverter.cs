using System;
using System.Globalization;
using System.Windows.Data;

namespace Tao.Converters
{
    /// <summary>
    /// Shows a TimeSpan as its seconds, for a slider, and turns the slider's seconds back into a
    /// TimeSpan.
    /// </summary>
    public class TimeSpanToSecondsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TimeSpan time ? time.TotalSeconds : 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TimeSpan.FromSeconds(System.Convert.ToDouble(value, culture));
        }
    }
}
