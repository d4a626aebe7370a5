/*
 * Keeps a view-model wrapper for every channel the channel manager holds, lets the user pick which
 * wrappers go into a log, and drives one logging session through start, stop, export and clear.
 * Wrappers are created in the constructor and in Channels_CollectionChanged.
 * ItemVM_PropertyChanged listens to each wrapper: it keeps IncludedChannels in step with
 * IncludeInLog and copies start, end and count changes up to this view model. Each wrapper owns a
 * LogChannel while it is included. The log field marks a session, being set on start and cleared
 * on clear, and together with isLogging it gates every command, so the order is start, then stop,
 * then export or clear.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;

namespace Peldenor.Cake.Desktop.ViewModels
{
	public class ChannelLoggingViewModel : ViewModelBase
	{
		private ChannelManager channelManager;
		/// <summary>
		/// True between start and stop; while set, it blocks selection, clear and export.
		/// </summary>
		private bool isLogging;
		/// <summary>
		/// Only ever compared with null: it is non-null from start until clear, meaning a session
		/// exists whose data has not been cleared yet.
		/// </summary>
		private object log;
		private DateTime? logStartTime;
		private DateTime? logEndTime;
		public ChannelLoggingViewModel(ChannelManager channelManager)
		{
			this.channelManager = channelManager;
			this.Channels = new ObservableCollection<ChannelLoggingItemViewModel>();
			this.IncludedChannels = new ObservableCollection<ChannelLoggingItemViewModel>();

			this.StartLoggingCommand = new RelayCommand(this.StartLoggingCommand_Executed, this.StartLoggingCommand_CanExecute);
			this.StopLoggingCommand = new RelayCommand(this.StopLoggingCommand_Executed, this.StopLoggingCommand_CanExecute);
			this.ClearLogCommand = new RelayCommand(this.ClearLogCommand_Executed, this.ClearLogCommand_CanExecute);
			this.AddRemoveChannelCommand = new RelayCommand(this.AddRemoveChannelCommand_Executed, this.AddRemoveChannelCommand_CanExecute);

			// Both bulk commands share the add/remove gate, so selection can only change when no
			// session exists. ToList copies the collection before ForEach, and each IncludeInLog
			// change reaches ItemVM_PropertyChanged, which updates IncludedChannels.
			this.IncludeAllChannelsInLogCommand = new RelayCommand(() => this.Channels.ToList().ForEach(ch => ch.IncludeInLog = true), this.AddRemoveChannelCommand_CanExecute);
			this.RemoveAllChannelsFromLogCommand = new RelayCommand(() => this.Channels.ToList().ForEach(ch => ch.IncludeInLog = false), this.AddRemoveChannelCommand_CanExecute);
			this.ExportToCsvCommand = new RelayCommand(this.ExportToCsvCommand_Executed, this.ExportToCsvCommand_CanExecute);
			this.ExportToExcelCommand = new RelayCommand(this.ExportToExcelCommand_Executed, this.ExportToExcelCommand_CanExecute);

			// Wrappers start excluded and have no LogChannel, so IncludedChannels starts empty.
			foreach (SensorChannel ch in this.channelManager.Channels)
			{
				var itemVM = new ChannelLoggingItemViewModel(ch);
				itemVM.PropertyChanged += this.ItemVM_PropertyChanged;
				this.Channels.Add(itemVM);
			}

			// From here on, additions to and removals from the manager's collection are mirrored
			// by Channels_CollectionChanged.
			this.channelManager.Channels.CollectionChanged += this.Channels_CollectionChanged;
		}

		public ObservableCollection<ChannelLoggingItemViewModel> Channels
		{
			get;
			private set;
		}

		public ObservableCollection<ChannelLoggingItemViewModel> IncludedChannels
		{
			get;
			private set;
		}

		public DateTime? LogStartTime
		{
			get { return this.logStartTime; }
			set { this.Set(() => this.LogStartTime, ref this.logStartTime, value); }
		}

		public DateTime? LogEndTime
		{
			get { return this.logEndTime; }
			set { this.Set(() => this.LogEndTime, ref this.logEndTime, value); }
		}

		public int LogCount
		{
			// Sums only included wrappers, whose LogChannel is set while they are included; for
			// example, two included channels with 10 and 15 logged measurements give 25. Because
			// the value is computed, bindings re-read it only when a wrapper reports LogCount.
			get { return this.IncludedChannels.Sum(vm => vm.LogChannel.LoggedMeasurementsCount); }
		}

		public ICommand StartLoggingCommand
		{
			get;
			private set;
		}

		public ICommand StopLoggingCommand
		{
			get;
			private set;
		}

		public ICommand ClearLogCommand
		{
			get;
			private set;
		}

		public ICommand AddRemoveChannelCommand
		{
			get;
			private set;
		}

		public ICommand IncludeAllChannelsInLogCommand
		{
			get;
			private set;
		}

		public ICommand RemoveAllChannelsFromLogCommand
		{
			get;
			private set;
		}

		public ICommand ExportToCsvCommand
		{
			get;
			private set;
		}

		public ICommand ExportToExcelCommand
		{
			get;
			private set;
		}

		private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			//remove old channels
			if (e.OldItems != null)
			{
				foreach (Channel ch in e.OldItems.Cast<Channel>())
				{
					// ToList copies the matches first, so removing from Channels inside ForEach
					// does not change the sequence being enumerated.
					this.Channels.Where(vm => vm.Channel == ch).ToList().ForEach(vm =>
					{
						vm.PropertyChanged -= this.ItemVM_PropertyChanged;
						// Disposes its log channel, which stops listening to the departed channel.
						vm.IncludeInLog = false;
						this.Channels.Remove(vm);
						// This explicit removal is needed because the handler was detached above,
						// so the IncludeInLog change never reached ItemVM_PropertyChanged.
						this.IncludedChannels.Remove(vm);
					});
				}
			}

			//add new channels
			if (e.NewItems != null)
			{
				// New wrappers start excluded and are not added to IncludedChannels until the user
				// includes them.
				foreach (Channel ch in e.NewItems.Cast<Channel>())
				{
					ChannelLoggingItemViewModel itemVM = new ChannelLoggingItemViewModel(ch);
					itemVM.PropertyChanged += this.ItemVM_PropertyChanged;
					this.Channels.Add(itemVM);
				}
			}
		}

		private void ItemVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ChannelLoggingItemViewModel itemVM = sender as ChannelLoggingItemViewModel;
			if (itemVM == null)
			{
				return;
			}

			//keep track of which items are included in the log
			if (e.PropertyName == "IncludeInLog")
			{
				if (itemVM.IncludeInLog)
				{
					// The item's Set raises only on a real change, so setting true twice does not
					// add the item twice.
					this.IncludedChannels.Add(itemVM);
				}
				else
				{
					this.IncludedChannels.Remove(itemVM);
				}
			}
			else if (e.PropertyName == "LogStartTime")
			{
				// Whichever item reports last wins, so with several channels this shows the most
				// recent start or end time any of them reported.
				this.LogStartTime = itemVM.LogStartTime;
			}
			else if (e.PropertyName == "LogEndTime")
			{
				this.LogEndTime = itemVM.LogEndTime;
			}
			else if (e.PropertyName == "LogCount")
			{
				// Raises the computed sum so that bindings re-read it.
				this.RaisePropertyChanged(() => this.LogCount);
			}
		}

		private void StartLoggingCommand_Executed()
		{
			// isLogging and log are set before the loop. The start time stamped here is
			// overwritten by any item that reports its own StartTime while starting.
			this.isLogging = true;
			this.log = new object();
			this.LogStartTime = DateTime.Now;
			foreach (ChannelLoggingItemViewModel itemVM in this.IncludedChannels)
			{
				itemVM.LogChannel.StartLogging();
			}
		}

		private bool StartLoggingCommand_CanExecute()
		{
			// Needs at least one included channel, no running session and no uncleared log, so
			// after a stop, Clear must run before another start.
			return this.Channels.Any(ch => ch.IncludeInLog) && !this.isLogging && this.log == null;
		}

		private void StopLoggingCommand_Executed()
		{
			// log stays set, so the stopped data remains available to export or clear.
			this.isLogging = false;
			foreach (var itemVM in this.IncludedChannels)
			{
				itemVM.LogChannel.StopLogging();
			}
			this.LogEndTime = DateTime.Now;
		}

		private bool StopLoggingCommand_CanExecute()
		{
			// Needs both flags, so Stop is disabled before any start and after a stop.
			return this.isLogging && this.log != null;
		}

		private void ClearLogCommand_Executed()
		{
			// Resetting log re-enables Start and channel selection. ClearLog is called on each
			// included channel, and the LogChannel objects stay with their items.
			this.log = null;
			foreach (var itemVM in this.IncludedChannels)
			{
				itemVM.LogChannel.ClearLog();
			}
			this.LogStartTime = null;
			this.LogEndTime = null;
		}

		private bool ClearLogCommand_CanExecute()
		{
			return !this.isLogging && this.log != null;
		}

		private void AddRemoveChannelCommand_Executed()
		{

		}

		/// <summary>
		/// This gate is shared by the add/remove command and both bulk selection commands, so
		/// selection is frozen from start until clear.
		/// </summary>
		private bool AddRemoveChannelCommand_CanExecute()
		{
			return !this.isLogging && this.log == null;
		}


		public void ExportToCsvCommand_Executed()
		{
			var dialog = new SaveFileDialog();
			dialog.AddExtension = true;
			dialog.Filter = "CSV File (*.csv)|*.csv";
			// ShowDialog returns a nullable bool; anything other than true, including a cancelled
			// dialog, ends the export.
			if (dialog.ShowDialog() != true)
			{
				return;
			}


			//we're going to export the log to csv
			DelimitedLogExport exporter = new DelimitedLogExport(dialog.FileName, ",");
			// Only included channels are exported, in the order they were included.
			foreach (var itemVM in this.IncludedChannels)
			{
				exporter.Channels.Add(itemVM.LogChannel);
			}
			// Only file access errors are caught and reported; any other exception from Export
			// propagates to the caller.
			try
			{
				exporter.Export();
			}
			catch (IOException)
			{
				MessageBox.Show("There was an error saving the csv file. Please make sure you can write to the selected file location", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			catch (UnauthorizedAccessException)
			{
				MessageBox.Show("There was an error saving the csv file. Please make sure you can write to the selected file location", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		public bool ExportToCsvCommand_CanExecute()
		{
			// Export is allowed only for a stopped, uncleared session.
			return !this.isLogging && this.log != null;
		}


		/// <summary>
		/// Follows the same flow as the CSV export, except that it opens the saved file afterwards
		/// and reports row-limit errors.
		/// </summary>
		public void ExportToExcelCommand_Executed()
		{
			var dialog = new SaveFileDialog();
			dialog.AddExtension = true;
			dialog.Filter = "Excel File (*.xlsx)|*.xlsx";
			if (dialog.ShowDialog() != true)
			{
				return;
			}


			//we're going to export the log to excel
			ExcelLogExporter exporter = new ExcelLogExporter(dialog.FileName);
			foreach (var itemVM in this.IncludedChannels)
			{
				exporter.Channels.Add(itemVM.LogChannel);
			}

			try
			{
				exporter.Export();
				// Opens the saved workbook in its shell-associated application; this is reached
				// only when Export returns without throwing.
				Process.Start(dialog.FileName);
			}
			catch (IOException)
			{
				MessageBox.Show("There was an error saving the excel file. Please make sure you can write to the selected file location", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			catch (UnauthorizedAccessException)
			{
				MessageBox.Show("There was an error saving the excel file. Please make sure you can write to the selected file location", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			catch (InvalidOperationException exc)
			{
				// The check matches on message text. An InvalidOperationException whose message
				// lacks "row count" is rethrown with a bare throw, so its stack trace is kept.
				if (exc.Message.Contains("row count"))
				{
					MessageBox.Show("The data exceeded the maximum spreadsheet row count. You may want to export to CSV to prevent data loss.", "Excel Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
				else
				{
					throw;
				}
			}
		}

		public bool ExportToExcelCommand_CanExecute()
		{
			return !this.isLogging && this.log != null;
		}

		/// <summary>
		/// Wraps one channel and, while included, owns the LogChannel that records it. It
		/// re-exposes that log channel's start, end and count changes as its own properties for the
		/// parent to observe.
		/// </summary>
		public class ChannelLoggingItemViewModel : ViewModelBase
		{
			private Channel channel;
			private LogChannel logChannel;
			private bool includeInLog;
			private DateTime? logStartTime;
			private DateTime? logEndTime;
			private int logCount;

			public ChannelLoggingItemViewModel(Channel channel)
			{
				this.channel = channel;
			}

			public Channel Channel
			{
				get { return this.channel; }
			}

			public LogChannel LogChannel
			{
				get { return this.logChannel; }
				private set { this.Set(() => this.LogChannel, ref this.logChannel, value); }
			}

			public DateTime? LogStartTime
			{
				get { return this.logStartTime; }
				set { this.Set(() => this.LogStartTime, ref this.logStartTime, value); }
			}

			public DateTime? LogEndTime
			{
				get { return this.logEndTime; }
				set { this.Set(() => this.LogEndTime, ref this.logEndTime, value); }
			}

			public int LogCount
			{
				get { return this.logCount; }
				set { this.Set(() => this.LogCount, ref this.logCount, value); }
			}

			public bool IncludeInLog
			{
				get { return this.includeInLog; }
				set
				{
					// Set returns true only when the value actually changed, so repeating the same
					// value neither creates a second LogChannel nor disposes one twice.
					if (this.Set(() => this.IncludeInLog, ref this.includeInLog, value))
					{
						//if it changed, then add the channel to the log or remove it
						if (value)
						{
							this.LogChannel = new LogChannel(this.channel);
							this.LogChannel.PropertyChanged += this.LogChannel_PropertyChanged;
						}
						else
						{
							// The property is cleared before disposal, so the LogChannel change is
							// raised before the old object is disposed; the local keeps the
							// reference for unsubscribing and Dispose.
							var channel = this.LogChannel;
							this.LogChannel = null;
							if (channel != null)
							{
								channel.PropertyChanged -= this.LogChannel_PropertyChanged;
								channel.Dispose();
							}
						}
					}
				}
			}

			/// <summary>
			/// Copies the three tracked LogChannel values into this item's properties, and each Set
			/// raises a change that the parent's ItemVM_PropertyChanged turns into its own update.
			/// Other property names are ignored.
			/// </summary>
			void LogChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == "StartTime")
				{
					this.LogStartTime = this.LogChannel.StartTime;
				}
				else if (e.PropertyName == "EndTime")
				{
					this.LogEndTime = this.LogChannel.EndTime;
				}
				else if (e.PropertyName == "LoggedMeasurementsCount")
				{
					this.LogCount = this.LogChannel.LoggedMeasurementsCount;
				}
			}
		}
	}
}
