/*
 * Lays out one tile view model per channel in a row-and-column grid and keeps that layout in step
 * with the channel manager's observable channel list. A new channel takes the first free cell. If
 * no cell is free, the grid grows by a column, up to four unless a column count was chosen, or
 * else by a row. Removed channels drop out without any relayout. Changing ColumnCount repacks all
 * tiles row by row and stores the choice in application settings. Each tile formats its channel's
 * values, tare and units, throttles its refreshes, and owns a flasher that cycles through active
 * alarms on a timer thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;

namespace Peldenor.Cake.Desktop.ViewModels {
  public class ChannelGridViewModel : ViewModelBase {
    #region Fields

    /// <summary>
    /// Set once the column count comes from the user or from saved settings. It stops automatic
    /// column growth until the channel count passes the sensor count stored from the last run.
    /// </summary>
    private bool userUpdatedColumnCount;
    /// <summary>
    /// Automatic column growth stops at this many columns, and further channels add rows instead.
    /// The ColumnCount setter can go beyond it.
    /// </summary>
    private const int DefaultMaxColumnCount = 4;
    private ChannelManager channelManager;
    private int columnCount;
    private int rowCount;

    #endregion

    #region Constructors

    public ChannelGridViewModel(ChannelManager channelManager) {
      this.channelManager = channelManager;

      columnCount = 1;

      // A stored zero means no column choice was saved, so the grid starts at one column and may
      // grow on its own.
      if (Properties.Settings.Default.ChannelGridUserSetColumns != 0) {
        columnCount = Properties.Settings.Default.ChannelGridUserSetColumns;
        userUpdatedColumnCount = true;
      }
      rowCount = 1;

      Channels = new ObservableCollection<ChannelGridItemViewModel>();
      // Channels made before this view model are laid out as if each had just been added.
      foreach (var ch in this.channelManager.Channels) {
        Channels_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, ch));
      }

      // Cleanup must run to detach this handler, since the manager's collection otherwise keeps
      // this view model reachable through the event.
      this.channelManager.Channels.CollectionChanged += Channels_CollectionChanged;
    }

    #endregion

    #region Properties

    public ObservableCollection<ChannelGridItemViewModel> Channels { get; private set; }

    /// <summary>
    /// Any change repacks the tiles through ResetLocations, which may in turn lower RowCount again
    /// when the last row would be empty.
    /// </summary>
    public int RowCount {
      get { return rowCount; }
      set {
        if (Set(() => RowCount, ref rowCount, value)) {
          ResetLocations();
        }
      }
    }

    public int ColumnCount {
      get { return columnCount; }
      set {
        // Marked as a user choice even when the value is unchanged, so automatic column growth
        // stops.
        userUpdatedColumnCount = true;
        if (Set(() => ColumnCount, ref columnCount, value)) {
          // Rows grow to the ceiling of channels over columns when the grid no longer holds every
          // channel. For example, 7 channels at 2 columns and 2 rows gives (7 + 1) / 2 = 4 rows.
          // The field is written directly so that ResetLocations runs only once, below.
          if (ColumnCount*RowCount < Channels.Count) {
            rowCount = (Channels.Count + ColumnCount - 1)/ColumnCount;
            RaisePropertyChanged(() => RowCount);
          }
          ResetLocations();

          // Stored in the settings object, which the constructor reads back as the starting column
          // count.
          Properties.Settings.Default.ChannelGridUserSetColumns = ColumnCount;
        }
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Detaches from the channel manager and cleans up every tile, and each tile in turn detaches
    /// its channel handler.
    /// </summary>
    public override void Cleanup() {
      channelManager.Channels.CollectionChanged -= Channels_CollectionChanged;
      foreach (var vm in Channels) {
        vm.Cleanup();
      }
      base.Cleanup();
    }

    /// <summary>
    /// Old items are handled before new ones, so a Replace removes the old tile before placing the
    /// new one. A removal leaves the other tiles in place, so the gaps it leaves are filled by
    /// later additions.
    /// </summary>
    private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
      if (e.OldItems != null) {
        foreach (var ch in e.OldItems.Cast<Channel>()) {
          // Every tile for the channel is removed, in case it appears more than once.
          var removeTarget = Channels.Where(vm => vm.Channel == ch).ToList();
          removeTarget.ForEach(vm => Channels.Remove(vm));
        }
      }
      if (e.NewItems != null) {
        foreach (var ch in e.NewItems.Cast<Channel>()) {
          var vm = new ChannelGridItemViewModel(ch);
          int c, r;
          // The new tile is not yet in Channels, so this search and any repacking below see only
          // the existing tiles.
          if (FindEmptyGridLocation(out c, out r)) {
            vm.GridColumn = c;
            vm.GridRow = r;
          } else {
            // Once the channel count exceeds the sensor count stored from the last run, a saved
            // column choice no longer blocks automatic growth.
            if (Properties.Settings.Default.LastRunSensorCount < Channels.Count + 1) {
              userUpdatedColumnCount = false;
            }
            // The field is bumped directly instead of through ColumnCount, so the change is
            // neither marked as a user choice nor stored in settings.
            if (!userUpdatedColumnCount && ColumnCount < DefaultMaxColumnCount) {
              columnCount++;
              ResetLocations();
              RaisePropertyChanged(() => ColumnCount);
            } else {
              rowCount++;
              RaisePropertyChanged(() => RowCount);
            }
            // A new column makes ResetLocations drop rows until the placed channels fill the
            // last one, so the grid can be full again; it then gains a row too.
            if (!FindEmptyGridLocation(out c, out r)) {
              rowCount++;
              RaisePropertyChanged(() => RowCount);
              FindEmptyGridLocation(out c, out r);
            }
            vm.GridRow = r;
            vm.GridColumn = c;
          }

          // Added last, so collection observers see the tile with its grid position already set.
          Channels.Add(vm);
        }
      }
    }

    /// <summary>
    /// Repacks every tile row by row: tile i goes to column i mod ColumnCount and row i div
    /// ColumnCount. If the last row would hold no tile, RowCount is decremented through its setter,
    /// which calls this method again, so rows shrink one at a time. For example, 5 tiles in 3
    /// columns and 3 rows gives 5 - 6 = -1, so rows drop to 2; then 5 - 3 = 2 and packing proceeds.
    /// </summary>
    private void ResetLocations() {
      if (Channels.Count - ColumnCount*(RowCount - 1) <= 0) {
        RowCount--;
        return;
      }
      var validLocations = new List<Tuple<int, int>>(RowCount*ColumnCount);
      var columns = Enumerable.Range(0, ColumnCount).ToList();
      Enumerable.Range(0, RowCount).ToList().ForEach(r => columns.ForEach(c => validLocations.Add(Tuple.Create(c, r))));

      int sensorIndex = 0;
      foreach (var vm in Channels) {
        // Tiles beyond the grid's capacity keep their previous positions.
        if (sensorIndex >= validLocations.Count) { break; }
        var loc = validLocations[sensorIndex++];
        vm.GridColumn = loc.Item1;
        vm.GridRow = loc.Item2;
      }
    }

    /// <summary>
    /// Marks each cell of the current grid that a tile occupies, ignoring tiles positioned outside
    /// the grid, and returns the first unmarked entry in the dictionary's enumeration. It returns
    /// false, with column and row left at 0, when every cell is taken.
    /// </summary>
    private bool FindEmptyGridLocation(out int column, out int row) {
      bool rv = false;
      column = 0;
      row = 0;

      var validLocations = new Dictionary<Tuple<int, int>, bool>();
      var columns = Enumerable.Range(0, ColumnCount).ToList();
      Enumerable.Range(0, RowCount).ToList().ForEach(r => columns.ForEach(c => validLocations.Add(Tuple.Create(c, r), false)));

      foreach (var vm in Channels) {
        var loc = Tuple.Create(vm.GridColumn, vm.GridRow);
        if (validLocations.ContainsKey(loc)) {
          validLocations[loc] = true;
        }
      }

      if (validLocations.Any(kv => !kv.Value)) {
        rv = true;
        var emptyLoc = validLocations.First(kv => !kv.Value);
        column = emptyLoc.Key.Item1;
        row = emptyLoc.Key.Item2;
      }
      return rv;
    }


    #endregion

    #region Nested Types

    /// <summary>
    /// Presents one channel as display strings for a grid tile, refreshing them from the channel's
    /// PropertyChanged events. It also exposes commands for the high/low counters, the tare and the
    /// alarms.
    /// </summary>
    public class ChannelGridItemViewModel : ViewModelBase {
      private Channel channel;
      private string displayFormat;
      private string displayValue;
      private string displayUnits;
      private string lowestDisplayValue;
      private string highestDisplayValue;
      private string tareDisplayValue;
      private string displayCalibratedRange;
      private DateTime lastUpdateTime;
      private string lastUpdateProperty;
      private int gridColumn;
      private int gridRow;
      private FlashingAlarm flashingAlarm;

      public ChannelGridItemViewModel(Channel channel) {
        this.channel = channel;

        flashingAlarm = new FlashingAlarm(this);

        ClearHighLowCommand = new RelayCommand(ClearHighLowCommand_Executed);
        // Taring is allowed only while none of the channel's configured alarms is triggered or
        // latched.
        SetTareCommand = new RelayCommand(SetTareCommand_Executed, () => !Channel.Configuration.Alarms.Any(a => a.IsTriggered || a.IsLatched));
        ClearTareCommand = new RelayCommand(ClearTareCommand_Executed);
        ClearAlarmsCommand = new RelayCommand(ClearAlarmsCommand_Executed);
        ClearOverloadAlarmsCommand = new RelayCommand(ClearOverloadAlarmsCommand_Executed);

        this.channel.PropertyChanged += Channel_PropertyChanged;
        UpdateProperties();
      }

      public Channel Channel {
        get { return channel; }
      }

      public string DisplayFormat {
        get { return displayFormat; }
        set { Set(() => DisplayFormat, ref displayFormat, value); }
      }

      public string DisplayValue {
        get { return displayValue; }
        set { Set(() => DisplayValue, ref displayValue, value); }
      }

      public string LowestDisplayValue {
        get { return lowestDisplayValue; }
        set { Set(() => LowestDisplayValue, ref lowestDisplayValue, value); }
      }

      public string HighestDisplayValue {
        get { return highestDisplayValue; }
        set { Set(() => HighestDisplayValue, ref highestDisplayValue, value); }
      }

      public string TareDisplayValue {
        get { return tareDisplayValue; }
        set { Set(() => TareDisplayValue, ref tareDisplayValue, value); }
      }

      public string DisplayUnits {
        get { return displayUnits; }
        set { Set(() => DisplayUnits, ref displayUnits, value); }
      }

      public string DisplayCalibratedRange {
        get { return displayCalibratedRange; }
        set { Set(() => DisplayCalibratedRange, ref displayCalibratedRange, value); }
      }

      /// <summary>
      /// Written by the outer grid view model's placement and repacking methods.
      /// </summary>
      public int GridColumn {
        get { return gridColumn; }
        set { Set(() => GridColumn, ref gridColumn, value); }
      }

      public int GridRow {
        get { return gridRow; }
        set { Set(() => GridRow, ref gridRow, value); }
      }

      public FlashingAlarm AlarmDisplay {
        get { return flashingAlarm; }
      }

      public ICommand ClearHighLowCommand { get; private set; }
      public ICommand SetTareCommand { get; private set; }
      public ICommand ClearTareCommand { get; private set; }
      public ICommand ClearAlarmsCommand { get; private set; }
      public ICommand ClearOverloadAlarmsCommand { get; private set; }

      public override void Cleanup() {
        channel.PropertyChanged -= Channel_PropertyChanged;
        base.Cleanup();
      }

      private void ClearHighLowCommand_Executed() {
        Channel.ResetCounters();
      }

      /// <summary>
      /// With no tare held, ToggleTare is called once. With a tare already held, it is called twice
      /// rather than once, so the command does not leave the channel with its tare simply cleared.
      /// </summary>
      private void SetTareCommand_Executed() {
        if (Channel.TareMeasurement == null) { Channel.ToggleTare(); } else {
          Channel.ToggleTare();
          Channel.ToggleTare();
        }
      }

      private void ClearTareCommand_Executed() {
        if (Channel.TareMeasurement != null) { Channel.ToggleTare(); }
      }

      /// <summary>
      /// Each alarm is re-evaluated against the channel's last measurement right after its reset,
      /// so a condition that still holds can set it again at once.
      /// </summary>
      private void ClearAlarmsCommand_Executed() {
        foreach (var a in Channel.Configuration.Alarms) {
          a.ResetAlarm();
          a.UpdateAlarm(Channel.LastMeasurement);
        }
      }

      /// <summary>
      /// Overload alarms exist only on a sensor channel's configuration, and they are reset without
      /// the re-evaluation that ClearAlarmsCommand does.
      /// </summary>
      private void ClearOverloadAlarmsCommand_Executed() {
        var sensorChannel = Channel as SensorChannel;
        if (sensorChannel != null) {
          if (sensorChannel.Configuration.OverloadAlarmHigh != null) {
            sensorChannel.Configuration.OverloadAlarmHigh.ResetAlarm();
          }
          if (sensorChannel.Configuration.OverloadAlarmLow != null) {
            sensorChannel.Configuration.OverloadAlarmLow.ResetAlarm();
          }
        }
      }

      /// <summary>
      /// Refreshes at once when a different property changed than the one behind the last refresh.
      /// Repeats of the same property refresh only after MaxDisplayUpdateRate has elapsed. For
      /// example, LastMeasurement changing every 10 ms with a 100 ms rate refreshes roughly every
      /// 100 ms.
      /// </summary>
      private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
        if (e.PropertyName != lastUpdateProperty ||
            (DateTime.Now - lastUpdateTime) > Channel.Configuration.MaxDisplayUpdateRate) {
          UpdateProperties();
          lastUpdateProperty = e.PropertyName;
        }
      }

      /// <summary>
      /// Rebuilds every display string from the channel's current configuration and measurements,
      /// then stamps lastUpdateTime for the throttle above.
      /// </summary>
      private void UpdateProperties() {
        string dispUnits = Measurement.GetAbbreviation(Channel.Configuration.ChannelUnit);
        var pressureMeasurement = channel.LastMeasurement as PressureMeasurement;
        if (pressureMeasurement != null) {
          dispUnits += " " +
                       PressureMeasurement.GetAbbreviation(pressureMeasurement.PressureReferenceType);
        }

        // When a process factor or offset is configured, the process unit name replaces the unit
        // text. If no name is set, a '*' is appended instead, so units X become X*.
        if (Channel.Configuration.ProcessFactor != null || Channel.Configuration.ProcessOffset != null) {
          dispUnits = string.IsNullOrEmpty(Channel.Configuration.ProcessUnitName)
                        ? dispUnits + "*"
                        : Channel.Configuration.ProcessUnitName;
        }
        DisplayUnits = dispUnits;

        // For example, 2 decimal places gives the format "0.00".
        DisplayFormat = "0." + new string('0', Channel.Configuration.NumberOfDecimalPlaces);

        var tareValue = Channel.TareMeasurement == null ? 0 : Channel.TareMeasurement.Value;

        if (Channel.TareMeasurement == null) {
          TareDisplayValue = string.Empty;
          DisplayValue = Channel.LastMeasurement == null ? string.Empty : Channel.LastMeasurement.Value.ToString(DisplayFormat);
          // Without a recorded low or high, these fall back to the just-formatted DisplayValue,
          // which is empty when there is no measurement either.
          LowestDisplayValue = Channel.LowestMeasurement == null ? DisplayValue : Channel.LowestMeasurement.Value.ToString(DisplayFormat);
          HighestDisplayValue = Channel.HighestMeasurement == null ? DisplayValue : Channel.HighestMeasurement.Value.ToString(DisplayFormat);
        } else {
          // Tared readings go through a same-unit conversion with factor 1 and the negated tare as
          // offset, while the tare itself is shown unconverted.
          var tareConversion = new UnitConversion(Channel.Configuration.ChannelUnit, Channel.Configuration.ChannelUnit, 1, -tareValue);
          TareDisplayValue = Channel.TareMeasurement.Value.ToString(DisplayFormat);
          DisplayValue = Channel.LastMeasurement == null ? string.Empty : tareConversion.Convert(Channel.LastMeasurement.Value).ToString(DisplayFormat);
          LowestDisplayValue = Channel.LowestMeasurement == null ? DisplayValue : tareConversion.Convert(Channel.LowestMeasurement.Value).ToString(DisplayFormat);
          HighestDisplayValue = Channel.HighestMeasurement == null ? DisplayValue : tareConversion.Convert(Channel.HighestMeasurement.Value).ToString(DisplayFormat);
        }

        lastUpdateTime = DateTime.Now;
      }

      /// <summary>
      /// Keeps the list of the channel's alarms that are triggered or latched and cycles through
      /// them on a one-shot timer. Each alarm is shown for one second and then hidden for 0.3
      /// seconds before the next is shown. The list is shared with the timer's thread-pool
      /// callback, so additions and removals take displayAlarmLock.
      /// </summary>
      public class FlashingAlarm : ViewModelBase {
        /// <summary>
        /// A period of -1 ms disables repeating, so each Change schedules one callback only.
        /// </summary>
        private static readonly TimeSpan infiniteDelay = TimeSpan.FromMilliseconds(-1);
        private static readonly TimeSpan showAlarmTime = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan hideAlarmTime = TimeSpan.FromSeconds(0.3);
        private object displayAlarmLock = new object();
        private Timer flashUpdateTimer;
        private ChannelGridItemViewModel vm;
        private List<ChannelAlarm> displayAlarms;
        private int displayedAlarmIndex;
        private bool isVisible;

        public FlashingAlarm(ChannelGridItemViewModel vm) {
          displayAlarms = new List<ChannelAlarm>();
          this.vm = vm;

          this.vm.Channel.Configuration.Alarms.CollectionChanged += ChannelAlarms_CollectionChanged;
          foreach (var a in this.vm.Channel.Configuration.Alarms) {
            a.PropertyChanged += ChannelAlarm_PropertyChanged;
            if (a.IsTriggered || a.IsLatched) { lock (displayAlarmLock) { displayAlarms.Add(a); } }
          }

          var vmCh = this.vm.Channel as SensorChannel;
          if (vmCh != null) {
            // The Changing event lets the handler reach the old overload alarm before it is
            // replaced, and the Changed event then hooks up the new one.
            vmCh.Configuration.PropertyChanging += ChannelConfiguration_PropertyChanging;
            vmCh.Configuration.PropertyChanged += ChannelConfiguration_PropertyChanged;

            if (vmCh.Configuration.OverloadAlarmHigh != null) {
              vmCh.Configuration.OverloadAlarmHigh.PropertyChanged += ChannelAlarm_PropertyChanged;
              if (vmCh.Configuration.OverloadAlarmHigh.IsTriggered || vmCh.Configuration.OverloadAlarmHigh.IsLatched) {
                lock (displayAlarmLock) { displayAlarms.Add(vmCh.Configuration.OverloadAlarmHigh); }
              }
            }

            if (vmCh.Configuration.OverloadAlarmLow != null) {
              vmCh.Configuration.OverloadAlarmLow.PropertyChanged += ChannelAlarm_PropertyChanged;
              if (vmCh.Configuration.OverloadAlarmLow.IsTriggered || vmCh.Configuration.OverloadAlarmLow.IsLatched) {
                lock (displayAlarmLock) { displayAlarms.Add(vmCh.Configuration.OverloadAlarmLow); }
              }
            }
          }

          flashUpdateTimer = new Timer(FlashUpdateTimer_Callback);
          // Alarms already active at construction start flashing after 100 ms.
          if (displayAlarms.Any()) {
            flashUpdateTimer.Change(100, Timeout.Infinite);
          }
        }

        private void ChannelAlarm_PropertyChanged(object sender, PropertyChangedEventArgs e) {
          var alarm = sender as ChannelAlarm;
          if (alarm == null) { return; }

          if (alarm.IsTriggered || alarm.IsLatched) {
            lock (displayAlarmLock) {
              if (!displayAlarms.Contains(alarm)) {
                displayAlarms.Add(alarm);
                // The first active alarm restarts the cycle at index 0 with an immediate callback.
                // Later alarms join the cycle that is already running.
                if (displayAlarms.Count == 1) {
                  DisplayedAlarmIndex = 0;
                  flashUpdateTimer.Change(0, Timeout.Infinite);
                }
              }
            }
          } else {
            lock (displayAlarmLock) {
              displayAlarms.Remove(alarm);
              // With no active alarm left, IsVisible is re-raised, since its getter now returns
              // false, and the timer is stopped.
              if (!displayAlarms.Any()) {
                RaisePropertyChanged(() => IsVisible);
                flashUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
              }
            }
          }
        }

        private void ChannelAlarms_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
          if (e.NewItems != null) {
            // An added alarm is only subscribed here. It joins the display list on its next
            // property change that finds it triggered or latched.
            foreach (ChannelAlarm a in e.NewItems) { a.PropertyChanged += ChannelAlarm_PropertyChanged; }
          } else if (e.OldItems != null) {
            foreach (ChannelAlarm a in e.OldItems) {
              a.PropertyChanged -= ChannelAlarm_PropertyChanged;
              lock (displayAlarmLock) { displayAlarms.Remove(a); }
            }
          }
        }

        private void ChannelConfiguration_PropertyChanging(object sender, PropertyChangingEventArgs e) {
          if (e.PropertyName == "OverloadAlarmHigh") {
            var vmCh = vm.Channel as SensorChannel;
            if (vmCh != null) {
              var alarm = vmCh.Configuration.OverloadAlarmHigh;
              if (alarm != null) {
                alarm.PropertyChanged -= ChannelAlarm_PropertyChanged;
                lock (displayAlarmLock) { displayAlarms.Remove(alarm); }
              }
            }
          } else if (e.PropertyName == "OverloadAlarmLow") {
            var vmCh = vm.Channel as SensorChannel;
            if (vmCh != null) {
              var alarm = vmCh.Configuration.OverloadAlarmLow;
              if (alarm != null) {
                alarm.PropertyChanged -= ChannelAlarm_PropertyChanged;
                lock (displayAlarmLock) { displayAlarms.Remove(alarm); }
              }
            }
          }
        }

        private void ChannelConfiguration_PropertyChanged(object sender, PropertyChangedEventArgs e) {
          if (e.PropertyName == "OverloadAlarmHigh") {
            var vmCh = vm.Channel as SensorChannel;
            if (vmCh != null) {
              var alarm = vmCh.Configuration.OverloadAlarmHigh;
              if (alarm != null) {
                alarm.PropertyChanged += ChannelAlarm_PropertyChanged;
                  if (alarm.IsTriggered || alarm.IsLatched) { lock (displayAlarmLock) { displayAlarms.Add(alarm); } }
              }
            }
          } else if (e.PropertyName == "OverloadAlarmLow") {
            var vmCh = vm.Channel as SensorChannel;
            if (vmCh != null) {
              var alarm = vmCh.Configuration.OverloadAlarmLow;
              if (alarm != null) {
                alarm.PropertyChanged += ChannelAlarm_PropertyChanged;
                if (alarm.IsTriggered || alarm.IsLatched) { lock (displayAlarmLock) { displayAlarms.Add(alarm); } }
              }
            }
          }
        }

        /// <summary>
        /// If the list has shrunk below the stored index, the last alarm is returned instead. It
        /// returns null when no alarm is active.
        /// </summary>
        public ChannelAlarm DisplayedAlarm {
          get {
            if (displayAlarms.Count <= 0) { return null; }
            return displayedAlarmIndex < displayAlarms.Count
                       ? displayAlarms[displayedAlarmIndex]
                       : displayAlarms[displayAlarms.Count - 1];
          }
        }

        /// <summary>
        /// Reads false whenever no alarm is active, whatever the backing flag holds.
        /// </summary>
        public bool IsVisible {
          get { return isVisible && displayAlarms.Count > 0; }
          set { Set(() => IsVisible, ref isVisible, value); }
        }

        /// <summary>
        /// Takes the low alarm with the smallest trigger value and the high alarm with the largest.
        /// When both exist, the one with the larger absolute trigger wins, and a tie goes to the
        /// high alarm. For example, high 50 and low -80 picks the low alarm. The alarm's color text
        /// is parsed, and white is returned when no alarm is active.
        /// </summary>
        public Color AlarmColor {
          get {
            ChannelAlarm alarm = null;
            if (displayAlarms.Count > 0) {
              lock (displayAlarmLock) {
                var lowAlarm = displayAlarms.Where(a => a.IsLowAlarm).OrderBy(a => a.TriggerValue).FirstOrDefault();
                var highAlarm = displayAlarms.Where(a => !a.IsLowAlarm).OrderByDescending(a => a.TriggerValue).FirstOrDefault();
                if (highAlarm != null && lowAlarm != null) {
                  if (Math.Abs(highAlarm.TriggerValue) >= Math.Abs(lowAlarm.TriggerValue)) {
                    alarm = highAlarm;
                  } else {
                    alarm = lowAlarm;
                  }
                } else {
                  if (highAlarm != null) { alarm = highAlarm; }
                  if (lowAlarm != null) { alarm = lowAlarm; }
                }
              }
            }
            if (alarm != null) { return (Color)ColorConverter.ConvertFromString(alarm.ColorDescription); }
            return Colors.White;
          }
        }

        /// <summary>
        /// Each change re-raises DisplayedAlarm and AlarmColor, since both depend on the index.
        /// </summary>
        private int DisplayedAlarmIndex {
          get { return displayedAlarmIndex; }
          set {
            displayedAlarmIndex = value;
            RaisePropertyChanged(() => DisplayedAlarm);
            RaisePropertyChanged(() => AlarmColor);
          }
        }

        /// <summary>
        /// Alternates between hiding, with the next call 0.3 s later, and advancing then showing,
        /// with the next call 1 s later. The index wraps, so with 3 alarms index 2 goes back to 0.
        /// The callback runs on a thread-pool thread, so its property notifications are raised from
        /// there.
        /// </summary>
        private void FlashUpdateTimer_Callback(object state) {
          if (IsVisible) {
            IsVisible = false;
            flashUpdateTimer.Change(hideAlarmTime, infiniteDelay);
          } else {
            if (DisplayedAlarmIndex >= displayAlarms.Count - 1) { DisplayedAlarmIndex = 0; } else {
              DisplayedAlarmIndex = DisplayedAlarmIndex + 1;
            }

            IsVisible = true;
            flashUpdateTimer.Change(showAlarmTime, infiniteDelay);
          }
        }
      }
    }

    #endregion
  }
}
