using AstroPhotoCapture.Properties;
using AstroPhotoCapture.Service;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AstroPhotoCapture.Cultures
{
    /// <summary>
    /// The languages the program's texts are translated into, and the switch between them.
    /// </summary>
    public static class CultureResources
    {
        public static List<CultureInfo> SupportedCultures { get; } = new List<CultureInfo> { new CultureInfo("en"), new CultureInfo("de") };

        /// <summary>
        /// The stored language, else the user's UI language when supported, else English.
        /// </summary>
        public static CultureInfo GetDefaultCulture()
        {
            var stored = PersistenceService.Instance.GetGeneral().Language;
            return SupportedCultures.FirstOrDefault(c => c.TwoLetterISOLanguageName == stored)
                ?? SupportedCultures.FirstOrDefault(c => c.TwoLetterISOLanguageName == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                ?? SupportedCultures[0];
        }

        public static void ChangeCulture(CultureInfo culture)
        {
            Resources.Culture = culture;
        }
    }
}
