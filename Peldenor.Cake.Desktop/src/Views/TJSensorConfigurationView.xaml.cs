/*
 * Code-behind for a user control that holds no logic of its own; its constructor only builds the
 * content declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for TJSensorConfigurationView.xaml
    /// </summary>
    public partial class TJSensorConfigurationView : UserControl
    {
        public TJSensorConfigurationView()
        {
            InitializeComponent();
        }
    }
}
