/*
 * Code-behind for the About window; its OK button handler only closes the window.
 */
using System.Windows;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
