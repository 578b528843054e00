using System;

namespace AstroPhotoCapture.Helper
{
    class StringHelper
    {
        public static string Format(TimeSpan input)
        {
            // From one hour on, days are folded into hours; 1 day 2 h 5 min gives "26h 5min". Below
            // one hour the result is minutes and seconds only.
            if (input.TotalHours >= 1)
            {
                return (input.Days*24 + input.Hours).ToString() + "h " + input.Minutes.ToString() + "min";
            }
            else
            {
                return input.Minutes.ToString() + "min " + input.Seconds.ToString() + "s";
            }
        }
    }
}
