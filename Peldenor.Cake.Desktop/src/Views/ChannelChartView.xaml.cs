/*
 * Code-behind for the channel chart; its only logic is redrawing the plot after a row edit in the
 * y-axes grid.
 */
using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for ChannelChartView.xaml
    /// </summary>
    public partial class ChannelChartView : UserControl
    {
        public ChannelChartView()
        {
            InitializeComponent();
        }

        private void yAxesDataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Runs each time a row edit in the y-axes grid ends, so axis changes show without
            // another action.
            this.plot.InvalidatePlot(true);
        }
    }
}
