/*
 * Code-behind for the first-run window; its button sets DialogResult to true, so a caller of
 * ShowDialog gets true, and then closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for FirstRunWindow.xaml
    /// </summary>
    public partial class FirstRunWindow : Window
    {
        public FirstRunWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
