/*
 * Code-behind for the PX51 high-speed sensor configuration view; it only loads its XAML through
 * InitializeComponent and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for PX51HighSpeedSensorConfigurationView.xaml
    /// </summary>
    public partial class PX51HighSpeedSensorConfigurationView : UserControl
    {
        public PX51HighSpeedSensorConfigurationView()
        {
            InitializeComponent();
        }
    }
}
