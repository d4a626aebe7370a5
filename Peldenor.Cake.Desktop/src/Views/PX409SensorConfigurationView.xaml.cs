/*
 * Code-behind for a user control whose constructor only builds its XAML-declared content; there is
 * no other logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for PX409SensorConfigurationView.xaml
    /// </summary>
    public partial class PX409SensorConfigurationView : UserControl
    {
        public PX409SensorConfigurationView()
        {
            InitializeComponent();
        }
    }
}
