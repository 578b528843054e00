/*
 * WPF value converter that shows a float as text, multiplied by Multiplicator, with a fixed number
 * of decimals and a trailing Symbol. ConvertBack reverses this by removing the symbol, parsing the
 * number and dividing by Multiplicator.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AstroPhotoCapture.View.Converter
{
    public class NumberConverter : IValueConverter
    {
        /// <summary>
        /// A value of 0 selects the format {0:0}, which rounds to a whole number.
        /// </summary>
        public int Decimals { get; set; }
        public string Symbol { get; set; }
        public int Multiplicator { get; set; }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed float, or the unboxing cast throws; NaN is shown as 0.
            float percent = (float)value;
            // With Decimals 1, Multiplicator 100 and Symbol "%", the value 0.456 is formatted with
            // "{0:0.0}%" as "45.6%".
            return (Decimals == 0 ? string.Format("{0:0}" + Symbol, float.IsNaN(percent) ? 0 : percent * Multiplicator) : string.Format("{0:0." + new string('0', Decimals) + "}" + Symbol, float.IsNaN(percent) ? 0 : percent * Multiplicator));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // The Symbol property is stripped, and parsing uses the current culture, as Convert's
            // formatting does.
            text = text.TrimEnd((Symbol ?? "").ToCharArray());
            double result;
            if (double.TryParse(text, out result))
            {
                // Divides by Multiplicator, so "45" returns 0.45 with 100; unparsable text is
                // handed back unchanged.
                return result / Multiplicator;
            }
            return value;
        }

        #endregion
    }
}
