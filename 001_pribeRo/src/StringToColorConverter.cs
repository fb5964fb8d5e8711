/*
 * Turns a bound value into a colour: an empty string gives the default colour, "Accent" gives the
 * accent colour, and anything else is parsed as hex, so "#FF0000" gives red. Converting back
 * always returns null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace pribeRo
{
    public class StringToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            // The value must not be null, since ToString is called on it directly.
            switch (value.ToString())
            {
                case "":
                    return Color.Default;
                case "Accent":
                    return Color.Accent;
                default:
                    return Color.FromHex(value.ToString());
            }
        }

        public object ConvertBack(object value, Type targetType,
                          object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
