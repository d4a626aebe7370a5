/*
 * Code-behind for the USB inline pressure sensor configuration view; it only loads its XAML
 * through InitializeComponent and has no logic.
 */
using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for UsbInlinePressureSensorConfigurationView.xaml
    /// </summary>
    public partial class UsbInlinePressureSensorConfigurationView : UserControl
    {
        public UsbInlinePressureSensorConfigurationView()
        {
            InitializeComponent();
        }
    }
}
