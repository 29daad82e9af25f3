/*
 * Shortens strings for display. Null passes through and any other non-string throws. Strings of up
 * to 25 characters are returned unchanged; longer ones are cut to their first 25 characters
 * followed by an ellipsis.
 */
using System;
using System.Windows.Data;

namespace Intel.SCS.ACIWizard.View.Converters
{
    public class TrimPathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return value;
            }
            if (!(value is string))
            {
                throw new InvalidOperationException();
            }

            var valueAsString = value.ToString();

            if (valueAsString.Length <= 25)
            {
                return valueAsString;
            }

            // For example, a 40-character path becomes 26 characters: 25 kept plus the ellipsis.
            return String.Concat(valueAsString.Substring(0, 25), "…");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only; converting back always throws.
            throw new NotImplementedException();
        }
    }
}
