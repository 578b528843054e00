using System.Reflection;

namespace AstroPhotoCapture.View
{
    /// <summary>
    /// Shows the program's name and version, read from the assembly. OK or Escape closes it.
    /// </summary>
    public partial class AboutWindow : ThemedWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            var name = Assembly.GetExecutingAssembly().GetName();
            txtName.Text = name.Name;
            txtVersion.Text = "Version " + name.Version;
        }
    }
}
