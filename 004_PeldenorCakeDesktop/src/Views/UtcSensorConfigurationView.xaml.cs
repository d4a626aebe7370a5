using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.Controls;
using Peldenor.Cake.Desktop.ViewModels;
using Peldenor.Cake.Desktop.ViewModels.SensorConfigurationViewModel;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for UtcSensorConfigurationView.xaml
    /// </summary>
    public partial class UtcSensorConfigurationView : UserControl
    {
        /// <summary>
        /// All configuration behaviour lives in the bound view model.
        /// </summary>
        public UtcSensorConfigurationView()
        {
            InitializeComponent();
        }
    }
}
