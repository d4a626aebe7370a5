/*
 * Code-behind for a user control that only builds its XAML-declared content in the constructor and
 * holds no other logic.
 */
using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for IRSensorConfigurationView.xaml
    /// </summary>
    public partial class IRSensorConfigurationView : UserControl
    {
        public IRSensorConfigurationView()
        {
            InitializeComponent();
        }


    }
}
