/*
 * Code-behind for the channel configuration view that keeps the newest alarm in sight: when a row
 * is added to the alarm grid's items, the surrounding scroll viewer moves to its end.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for ChannelConfigurationView.xaml
    /// </summary>
    public partial class ChannelConfigurationView : UserControl
    {
        public ChannelConfigurationView()
        {
            InitializeComponent();
            ((INotifyCollectionChanged)this.alarmDataGrid.Items).CollectionChanged += (s, e) => {
                // Only additions scroll; removals, moves and resets leave the position where it
                // was.
                if (e.Action == NotifyCollectionChangedAction.Add) {
                    scrollViewer.ScrollToEnd();
                }
            };
        }
    }
}
