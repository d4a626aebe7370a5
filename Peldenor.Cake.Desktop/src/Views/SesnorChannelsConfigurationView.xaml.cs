/*
 * Code-behind for the sensor channels configuration view; it only loads its XAML through
 * InitializeComponent and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for SensorChannelsConfigurationView.xaml
    /// </summary>
    public partial class SesnorChannelsConfigurationView : UserControl
    {
        public SesnorChannelsConfigurationView()
        {
            InitializeComponent();
        }
    }
}
