/*
 * Turns a press on a tare button into one of two actions by how long it is held. A release within
 * one second runs the item's set-tare command, while holding for a second runs clear-tare and
 * skips the set on release. Each press starts a one-shot thread-pool timer stored per button, and
 * the release disposes and removes it. The timer callback hops to the UI thread and acts only if
 * its timer is still stored, leaving a flag that the next release reads. A left click on an image
 * also opens that element's context menu.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;
using static Peldenor.Cake.Desktop.ViewModels.ChannelGridViewModel;

namespace Peldenor.Cake.Desktop.Views
{
	/// <summary>
	/// Interaction logic for ChannelGridView.xaml
	/// </summary>
	public partial class ChannelGridView : UserControl
	{
		/// <summary>
		/// Hold threshold: a press shorter than this sets the tare, and one at least this long
		/// clears it.
		/// </summary>
		private static readonly TimeSpan clearTareHoldTime = TimeSpan.FromSeconds(1.0);

		/// <summary>
		/// Set on the UI thread after clear-tare has run, then consumed and reset by the next
		/// release of any tare button so that release skips set-tare.
		/// </summary>
		private bool clearedTare = false;
		/// <summary>
		/// Pending hold timers keyed by the pressed element, at most one per element. It is read
		/// and changed only on the UI thread, including from the marshalled timer callback.
		/// </summary>
		private Dictionary<Object, Timer> tareButtonTimers = new Dictionary<object,Timer>();

		public ChannelGridView()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Opens the element's own context menu on a plain left click; the placement target anchors
		/// the menu to the clicked element.
		/// </summary>
		private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement fe = sender as FrameworkElement;

			if (fe != null)
			{
				ContextMenu cm = fe.ContextMenu;

				if (cm != null)
				{
					cm.PlacementTarget = fe;
					cm.IsOpen = true;
				}
			}
		}

		private void TareButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Due after clearTareHoldTime with a period of -1 ms (Timeout.Infinite), so it fires
			// once; the pressed element is the callback's state.
			Timer clearTareTrigger = new Timer(new TimerCallback(TareButtonTimer_Callback), sender, clearTareHoldTime, TimeSpan.FromMilliseconds(-1.0));
			Timer staleTrigger;
			// A press whose release never came (e.g. the button lost the mouse capture) leaves its
			// timer behind; it is disposed and replaced.
			if (tareButtonTimers.TryGetValue(sender, out staleTrigger))
			{
				staleTrigger.Dispose();
			}
			tareButtonTimers[sender] = clearTareTrigger;
		}

		private void TareButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Timer clearTareTrigger;

			// For a release at 0.4 s the timer is disposed before it fires and set-tare runs
			// below; for a release at 1.5 s the callback has already cleared, so the flag makes
			// this return.
			if (tareButtonTimers.TryGetValue(sender, out clearTareTrigger))
			{
				clearTareTrigger.Dispose();
				tareButtonTimers.Remove(sender);
			}

			if (clearedTare)
			{
				clearedTare = false;
				return;
			}

			FrameworkElement fe = sender as FrameworkElement;
			// The item view model comes from the button's DataContext; a null element or another
			// DataContext type does nothing.
			ChannelGridItemViewModel channelVM = fe != null ? fe.DataContext as ChannelGridItemViewModel : null;

			if (channelVM != null)
			{
				if (channelVM.SetTareCommand.CanExecute(null))
				{
					channelVM.SetTareCommand.Execute(null);
				}
			}
		}

		private void TareButtonTimer_Callback(object state)
		{
			FrameworkElement fe = state as FrameworkElement;

			if (fe != null)
			{
				// Dispatcher.Invoke blocks this pool thread until the lambda runs on the UI
				// thread, where DataContext, the commands and the timer map may be touched.
				Dispatcher.Invoke((Action<FrameworkElement>)((e) =>
				{
					ChannelGridItemViewModel channelVM = fe.DataContext as ChannelGridItemViewModel;

					// A release handled while this was queued has removed the timer and already
					// acted on the press.
					if (channelVM != null && tareButtonTimers.ContainsKey(fe))
					{
						if (channelVM.ClearTareCommand.CanExecute(null))
						{
							channelVM.ClearTareCommand.Execute(null);
							// Only set when clear-tare actually ran, so a disabled clear still
							// lets the release set the tare.
							clearedTare = true;
						}
					}
				}), fe);
			}
		}
	}
}
