using System.Windows;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for AppCrashDialog.xaml
    /// </summary>
    public partial class AppCrashDialog : Window
    {
        /// <summary>
        /// Its interaction logic sits entirely in the XAML.
        /// </summary>
        public AppCrashDialog()
        {
            InitializeComponent();
        }
    }
}
