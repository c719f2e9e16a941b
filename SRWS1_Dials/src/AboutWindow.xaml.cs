/*
 * Shows the running assembly's name and version in the About window once its XAML controls exist.
 */
using System.Reflection;
using System.Windows;

namespace SRWS1_Dials
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            // The name and version come from the assembly that contains this window, so they
            // follow the build rather than fixed text.
            AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
            nameText.Text = assembly.Name;
            versionText.Text = "Version " + assembly.Version;
        }
    }
}
