using System.Windows;

namespace AstroPhotoCapture
{
    /// <summary>
    /// The program's start: opens View/MainWindow.xaml, which loads the general settings.
    /// </summary>
    public partial class App : Application
    {
    }
}
