using System.Windows;

namespace AstroPhotoCapture.View
{
    /// <summary>
    /// Base of the program's windows: the system's dialog background and font.
    /// </summary>
    public class ThemedWindow : Window
    {
        public ThemedWindow()
        {
            this.Background = SystemColors.ControlBrush;
            this.FontFamily = SystemFonts.MessageFontFamily;
            this.FontSize = SystemFonts.MessageFontSize;
        }
    }
}
