using System.Windows.Controls;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Lists the sensors the sensor manager has detected (DetectedSensorsVM.Sensors).
    /// </summary>
    public partial class DetectedSensorsView : UserControl
    {
        public DetectedSensorsView()
        {
            InitializeComponent();
        }
    }
}
