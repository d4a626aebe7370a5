/*
 * Turns channel measurements into a live, scrolling OxyPlot time chart and exposes the commands
 * and settings that a WPF view binds to. Each channel in the ChannelManager gets a
 * ChannelChartItemViewModel wrapper, and setting IncludeInChart on a wrapper subscribes it to a
 * ChartChannel and adds it to IncludedChannels. The first StartCharting_Executed builds the
 * PlotModel once: a time x-axis, one y-axis per unit, and one LineSeries per included channel. A
 * self-rearming timer then slides the x-axis window and posts redraws to the dispatcher.
 * Measurement batches are appended under each item's dataLock, and the series is fed only the
 * newest RealtimeCapacity points. Stopping swaps in the full history and appends a NaN point, and
 * the YAxes collection is mirrored into the plot's axes by its CollectionChanged handler.
 */
using Peldenor.Cake.Channels;
using Peldenor.Cake.Measures;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Peldenor.Cake.Desktop.Properties;
using WinForms = System.Windows.Forms;

namespace Peldenor.Cake.Desktop.ViewModels
{
    /// <summary>
    /// The chart's point, as the older OxyPlot API had it; OxyPlot 2.0 reads it as an
    /// IDataPointProvider.
    /// </summary>
    public interface IDataPoint : IDataPointProvider
    {
        /// <summary>
        /// MeasurementDataPoint implements both setters as no-ops, so StopCharting replaces whole
        /// points rather than editing X or Y.
        /// </summary>
        double X { get; set; }
        double Y { get; set; }
    }

    public class ChannelChartViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private ChannelManager channelManager;

        /// <summary>
        /// True from StartCharting_Executed until StopCharting_Executed or ResetChart_Executed; the
        /// timer callback and several CanExecute checks read it.
        /// </summary>
        private bool isCharting = false;
        private PlotModel plotModel;
        /// <summary>
        /// Created once, together with PlotModel, in StartCharting_Executed; it stays null before
        /// that, which ChartWindowSize and ChartWindowStart/End check.
        /// </summary>
        private DateTimeAxis xAxis;
        /// <summary>
        /// Overwritten on every x-axis change, so a change that is neither a pan nor a zoom clears
        /// it again.
        /// </summary>
        private bool xAxisChanged = false;
        /// <summary>
        /// Accumulated with |= across all y-axes and cleared only by ResetAxesCommand_Executed;
        /// together with xAxisChanged it enables ResetAxesCommand.
        /// </summary>
        private bool yAxisChanged = false;
        /// <summary>
        /// A one-shot System.Threading.Timer whose callback re-arms it, so ticks run on thread-pool
        /// threads and never overlap.
        /// </summary>
        private Timer updatePlotTimer;
        /// <summary>
        /// Width of the sliding x-axis window in non-cumulative mode; the default matches the "10
        /// seconds" entry of chartWindowSizes.
        /// </summary>
        private TimeSpan chartWindowSize = TimeSpan.FromSeconds(10);
        private bool cumulativeChart = false;
        /// <summary>
        /// Set before each dispatcher post and cleared by the first InvalidatePlot that runs, so a
        /// burst of queued posts produces one redraw.
        /// </summary>
        private bool alreadyEnqueued = false;

        public ChannelChartViewModel(ChannelManager channelManager)
        {
            this.channelManager = channelManager;

            this.Channels = new ObservableCollection<ChannelChartItemViewModel>();
            this.IncludedChannels = new ObservableCollection<ChannelChartItemViewModel>();
            this.YAxes = new ObservableCollection<AxisViewModel>();
            this.YAxes.CollectionChanged += YAxes_CollectionChanged;

            // The action does nothing. Binding this command gives the UI the
            // AddRemoveChannelCommand_CanExecute check, which locks channel selection while
            // charting or once a plot exists.
            this.AddRemoveChannelCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => { }, AddRemoveChannelCommand_CanExecute);
            this.IncludeAllChannelsInChartCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => { this.Channels.ToList().ForEach(ch => ch.IncludeInChart = true); }, AddRemoveChannelCommand_CanExecute);
            this.RemoveAllChannelsFromChartCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => { this.Channels.ToList().ForEach(ch => ch.IncludeInChart = false); }, AddRemoveChannelCommand_CanExecute);
            // Starting needs at least one included channel and no session already running.
            this.StartChartingCommand = new GalaSoft.MvvmLight.Command.RelayCommand(StartCharting_Executed, () => { return this.Channels.Any(ch => ch.IncludeInChart) && !IsCharting; });
            this.StopChartingCommand = new GalaSoft.MvvmLight.Command.RelayCommand(StopCharting_Executed, () => IsCharting);
            // Enabled only after the user has panned or zoomed an axis of an existing plot.
            this.ResetAxesCommand = new GalaSoft.MvvmLight.Command.RelayCommand(ResetAxesCommand_Executed, () => PlotModel != null && (xAxisChanged || yAxisChanged));
            this.AddYAxisCommand = new GalaSoft.MvvmLight.Command.RelayCommand(AddYAxisCommand_Executed);
            // Requiring more than one entry leaves at least one y-axis in YAxes after any delete.
            this.DeleteYAxisCommand = new GalaSoft.MvvmLight.Command.RelayCommand<AxisViewModel>(DeleteYAxisCommand_Executed, (a) => a != null && this.YAxes.Count > 1);
            this.SaveChartImageCommand = new GalaSoft.MvvmLight.Command.RelayCommand(SaveChartImage_Executed, () => PlotModel != null);
            this.SaveChartDataCommand = new GalaSoft.MvvmLight.Command.RelayCommand(SaveChartData_Executed, () => false);
            // Enabled when some included channel holds at least one point.
            this.ClearDataCommand = new GalaSoft.MvvmLight.Command.RelayCommand(ClearData_Executed, () => Channels.Any(ch => ch.IncludeInChart && ch.DataPoints.Any()));
            this.ResetChartCommand = new GalaSoft.MvvmLight.Command.RelayCommand(ResetChart_Executed, () => PlotModel != null);

            this.channelManager.Channels.CollectionChanged += Channels_CollectionChanged;
            // Channels detected before this view model is built are listed too.
            this.Channels_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, this.channelManager.Channels.ToList()));
        }

        #region Constants

        /// <summary>
        /// Color scheme inspired by http://graphicdesign.stackexchange.com/a/3815
        /// </summary>
        private static System.Windows.Media.Color[] defaultColors = new System.Windows.Media.Color[]
            {
                Colors.Red,
                Colors.Blue,
                Colors.Black,
                Colors.Lime,
                Colors.Fuchsia,
                Colors.Green,
                Colors.DarkOrange,
                Colors.Maroon,
                Colors.Olive,
                Colors.CornflowerBlue,
                Colors.Purple,
                Colors.MidnightBlue,
                Colors.DarkCyan,
                Colors.Brown,
                Colors.Gray
            };

        /// <summary>
        /// Keys are display labels for the window-size picker, and values are what ChartWindowSize
        /// receives.
        /// </summary>
        private static Dictionary<string, TimeSpan> chartWindowSizes = new Dictionary<string, TimeSpan>()
            {
                {"1 seconds", TimeSpan.FromSeconds(1)},
                {"5 seconds", TimeSpan.FromSeconds(5)},
                {"10 seconds", TimeSpan.FromSeconds(10)},
                {"15 seconds", TimeSpan.FromSeconds(15)},
                {"30 seconds", TimeSpan.FromSeconds(30)},
                {"1 minute", TimeSpan.FromMinutes(1)},
                {"5 minutes", TimeSpan.FromMinutes(5)},
                {"10 minutes", TimeSpan.FromMinutes(10)},
                {"15 minutes", TimeSpan.FromMinutes(15)},
                {"30 minutes", TimeSpan.FromMinutes(30)}
            };

        /// <summary>
        /// Only the left and right sides are offered for y-axes; the bottom is taken by the time
        /// axis.
        /// </summary>
        private static Dictionary<string, AxisPosition> validAxisPositions = new Dictionary<string, AxisPosition>()
        {
            {"Left", AxisPosition.Left},
            {"Right", AxisPosition.Right}
        };

        #endregion //Constants

        /// <summary>
        /// Static, so every chart view model shares one rotation through defaultColors; both
        /// GetNextDefaultColor and StartCharting_Executed advance it and wrap it back to 0. For
        /// example, the 16th channel to get a default color receives Red again.
        /// </summary>
        private static int colorIndex = 0;

        public ObservableCollection<ChannelChartItemViewModel> Channels { get; private set; }

        public ObservableCollection<ChannelChartItemViewModel> IncludedChannels { get; private set; }

        /// <summary>
        /// Gets the plot model.
        /// </summary>
        /// <value>The plot model.</value>
        public PlotModel PlotModel
        {
            get
            {
                return plotModel;
            }
            private set
            {
                // MvvmLight's Set raises PropertyChanged only when the value actually changes,
                // which lets CanExecute bindings and the plot view react to a new or cleared
                // model.
                Set(() => PlotModel, ref plotModel, value);
            }
        }

        // note: do not set IsCharting directly
        public bool IsCharting
        {
            get { return isCharting; }
            set { Set(() => IsCharting, ref isCharting, value); }
        }

        public Dictionary<string, TimeSpan> ChartWindowSizes
        {
            // make the chart kind of a "window" into all the data so zooming works better
            // time slider will be limited to these times
            get { return chartWindowSizes; }
        }

        public Dictionary<string, AxisPosition> ValidAxisPositions
        {
            get { return validAxisPositions; }
        }

        public TimeSpan ChartWindowSize
        {
            get
            {
                return chartWindowSize;
            }
            set
            {
                // Set returns false for an unchanged value, and before the first start there is no
                // axis to move. Reset discards any user zoom or pan, so UpdateChartWindow's new
                // min/max takes effect.
                if (Set(() => ChartWindowSize, ref chartWindowSize, value) && xAxis != null)
                {
                    xAxis.Reset();
                    UpdateChartWindow();
                }
            }
        }

        public bool CumulativeChart
        {
            get
            {
                return cumulativeChart;
            }
            set
            {
                if (Set(() => CumulativeChart, ref cumulativeChart, value) && PlotModel != null)
                {
                    // NaN bounds let OxyPlot auto-range over all data. Switching back to the
                    // sliding window needs no clearing, because UpdateChartWindow writes fresh
                    // bounds.
                    if (CumulativeChart)
                    {
                        xAxis.Minimum = double.NaN;
                        xAxis.Maximum = double.NaN;
                    }

                    xAxis.Reset();

                    UpdateChartWindow();
                }
            }
        }

        public DateTime? ChartWindowStart
        {
            get
            {
                // ActualMinimum stays NaN until OxyPlot has computed a range for the axis, so no
                // start time is reported before that.
                if (xAxis == null || double.IsNaN(xAxis.ActualMinimum))
                {
                    return null;
                }

                // Axis values are measured in days, as the ChartWindowSize.TotalDays arithmetic
                // elsewhere shows; ToDateTime converts them back to a DateTime.
                return DateTimeAxis.ToDateTime(xAxis.ActualMinimum);
            }
        }

        public DateTime? ChartWindowEnd
        {
            get
            {
                if (xAxis == null || double.IsNaN(xAxis.ActualMaximum))
                {
                    return null;
                }

                return DateTimeAxis.ToDateTime(xAxis.ActualMaximum);
            }
        }

        #region Commands

        public ICommand AddRemoveChannelCommand { get; private set; }

        public ICommand IncludeAllChannelsInChartCommand { get; private set; }

        public ICommand RemoveAllChannelsFromChartCommand { get; private set; }

        public ICommand StartChartingCommand { get; private set; }

        public ICommand StopChartingCommand { get; private set; }

        public ICommand ResetAxesCommand { get; private set; }

        public ICommand AddYAxisCommand { get; private set; }

        public ICommand DeleteYAxisCommand { get; private set; }

        public ICommand SaveChartImageCommand { get; private set; }

        public ICommand SaveChartDataCommand { get; private set; }

        public ICommand ClearDataCommand { get; private set; }

        public ICommand ResetChartCommand { get; private set; }

        public ObservableCollection<AxisViewModel> YAxes { get; private set; }

        /// <summary>
        /// view model wrapper for a Channel
        /// </summary>
        public class ChannelChartItemViewModel : GalaSoft.MvvmLight.ViewModelBase
        {
            private Channel channel;
            /// <summary>
            /// Non-null only while IncludeInChart is true; it supplies measurements and the
            /// LastMeasurement used as a seed point.
            /// </summary>
            private ChartChannel chartChannel;
            private bool includeInChart;
            /// <summary>
            /// Created by StartCharting_Executed. AddDataPoints, StartCharting, StopCharting and
            /// the YAxisKey setter dereference it without a null check, so they must not run before
            /// it is assigned.
            /// </summary>
            private LineSeries lineSeries;
            private Color lineColor;
            private string yAxisKey;
            /// <summary>
            /// Caps how many of the newest points the series receives while charting; the full
            /// history stays in DataPoints.
            /// </summary>
            private int realtimeCapacity = 20000;
            /// <summary>
            /// Guards DataPoints and the ItemsSource snapshots taken from it. It is internal so
            /// ClearData_Executed can take it while clearing the list.
            /// </summary>
            internal object dataLock = new object();
            private bool markDataPoints;

            public ChannelChartItemViewModel(Channel channel)
            {
                this.channel = channel;

                this.DataPoints = new List<IDataPoint>();

                this.SelectLineColorCommand = new GalaSoft.MvvmLight.Command.RelayCommand(SelectLineColorCommand_Executed);
            }

            public Channel Channel
            {
                get
                {
                    return channel;
                }
            }

            public ChartChannel ChartChannel
            {
                get
                {
                    return chartChannel;
                }
                set
                {
                    Set(() => ChartChannel, ref chartChannel, value);
                }
            }

            public LineSeries LineSeries
            {
                get
                {
                    return lineSeries;
                }
                set
                {
                    if (Set(() => LineSeries, ref lineSeries, value))
                    {
                        // ChartChannel must already be set, which IncludeInChart guarantees before
                        // StartCharting_Executed assigns a series. YAxisKey may still be null
                        // here; StartCharting_Executed sets it right after.
                        this.LineSeries.Title = ChartChannel.Configuration.Title;
                        this.LineSeries.MarkerStroke = this.LineSeries.Color;
                        this.LineSeries.MarkerStrokeThickness = 1;
                        this.LineSeries.YAxisKey = this.YAxisKey;

                        // Mirrors the series color back into LineColor. Because
                        // StartCharting_Executed builds the series from LineColor, this round trip
                        // normally leaves LineColor unchanged.
                        this.LineColor = new Color() { A=this.LineSeries.Color.A, R=this.LineSeries.Color.R, G=this.LineSeries.Color.G, B=this.LineSeries.Color.B};
                    }
                }
            }

            public Color LineColor
            {
                get
                {
                    return this.lineColor;
                }
                set
                {
                    // Before a series exists, the color is only stored; StartCharting_Executed
                    // applies it when it builds the series.
                    if (Set(() => LineColor, ref lineColor, value) && LineSeries != null)
                    {
                        // Converts the WPF color channel by channel into OxyPlot's color type.
                        // InvalidatePlot(false) redraws without re-reading the data.
                        this.LineSeries.Color = OxyColor.FromArgb(this.LineColor.A, this.LineColor.R, this.LineColor.G, this.LineColor.B);

                        // need this to refresh the color of the legend items
                        this.LineSeries.PlotModel.InvalidatePlot(false);
                    }
                }
            }

            public string YAxisKey
            {
                get
                {
                    return yAxisKey;
                }
                set
                {
                    // Writes straight to LineSeries, so the key may be assigned only after the
                    // series exists, as StartCharting_Executed does.
                    if (Set(() => YAxisKey, ref yAxisKey, value))
                    {
                        this.LineSeries.YAxisKey = yAxisKey;

                        if (this.LineSeries.PlotModel != null)
                        {
                            this.LineSeries.PlotModel.InvalidatePlot(false);
                        }
                    }
                }
            }

            public int RealtimeCapacity
            {
                get
                {
                    return realtimeCapacity;
                }
                set
                {
                    if (Set(() => RealtimeCapacity, ref realtimeCapacity, value) && LineSeries != null)
                    {
                        bool lockTaken = false;

                        try
                        {
                            // Monitor.Enter with lockTaken guarantees that the finally block
                            // releases the lock only if it was actually acquired.
                            Monitor.Enter(dataLock, ref lockTaken);

                            // ToList hands the series a snapshot, so OxyPlot never enumerates
                            // DataPoints while AddDataPoints appends to it.
                            LineSeries.ItemsSource = RealtimeDataPoints.ToList();
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(dataLock);
                            }
                        }
                    }
                }
            }

            public bool MarkDataPoints
            {
                get
                {
                    return this.markDataPoints;
                }
                set
                {
                    // While charting, marker settings are left alone because AddDataPoints
                    // overwrites them on every batch, and a channel out of the chart has no
                    // series in the plot. StopCharting applies them when charting pauses.
                    if (Set(() => MarkDataPoints, ref markDataPoints, value)
                        && ChartChannel != null && !ChartChannel.IsCharting
                        && LineSeries != null)
                    {
                        // A square marker with a black outline and size 3 matches what
                        // StopCharting applies when marking is enabled.
                        this.LineSeries.MarkerType = value ? MarkerType.Square : MarkerType.None;
                        this.LineSeries.MarkerStroke = OxyColors.Black;
                        this.LineSeries.MarkerSize = 3;
                        this.LineSeries.PlotModel.InvalidatePlot(false);
                    }
                }
            }

            public IEnumerable<IDataPoint> RealtimeDataPoints
            {
                get
                {
                    // Reverse, Take and Reverse keep the newest realtimeCapacity points in their
                    // original order. For example, 25000 points with a capacity of 20000 yield
                    // points 5000 through 24999; with fewer points than the capacity, all are
                    // returned.
                    return this.DataPoints.AsEnumerable().Reverse().Take(realtimeCapacity).Reverse();
                }
            }

            /// <summary>
            /// The full history of every session, including the NaN break point that StopCharting
            /// appends after each one.
            /// </summary>
            public List<IDataPoint> DataPoints { get; private set; }

            /// <summary>
            /// Gets or sets a value indicating whether or not the channel will be charted,
            /// if CanThisChannelBeCharted is true.
            /// </summary>
            /// <value><c>true</c> if include this channel in the chart; otherwise, <c>false</c>.</value>
            public bool IncludeInChart
            {
                get
                {
                    return includeInChart;
                }

                set
                {
                    if (Set(() => IncludeInChart, ref includeInChart, value))
                    {
                        // The ChartChannel and its handler are set up at inclusion time, so
                        // StartCharting_Executed finds them ready.
                        if (value == true)
                        {
                            // create the channels first, to avoid race conditions
                            ChartChannel = new ChartChannel(Channel);
                            ChartChannel.MeasurementsAvailable += ChartChannel_MeasurementsAvailable;

                            // default(Color) marks a wrapper that has never been given a color, so
                            // a color picked earlier survives re-inclusion.
                            if (LineColor == default(Color))
                            {
                                LineColor = GetNextDefaultColor();
                            }
                        }
                        else
                        {
                            // The old instance is kept so its handler can still be detached after
                            // the property has been cleared.
                            ChartChannel chch = ChartChannel;
                            ChartChannel = null;

                            if (chch != null)
                            {
                                chch.MeasurementsAvailable -= ChartChannel_MeasurementsAvailable;
                            }
                        }
                    }
                }
            }

            public ICommand SelectLineColorCommand { get; private set; }

            /// <summary>
            /// Requires ChartChannel and LineSeries. Calls on a resumed session go through the same
            /// path as the first start.
            /// </summary>
            public void StartCharting()
            {
                this.ChartChannel.StartCharting();

                // An empty history is seeded with LastMeasurement so the chart has an anchor
                // point; a null measurement becomes a NaN point.
                if (!this.DataPoints.Any())
                {
                    this.AddDataPoints(new List<IDataPoint>() { new MeasurementDataPoint(this.ChartChannel.LastMeasurement) });
                }

                lock (dataLock)
                {
                    // On a resume, StopCharting left ItemsSource pointing at the full DataPoints
                    // list, so this switches back to a capped snapshot.
                    this.LineSeries.ItemsSource = this.RealtimeDataPoints.ToList();
                }
            }

            public void StopCharting()
            {
                this.ChartChannel.StopCharting();

                var configurable = this.Channel as SensorChannel;

                // add a break in the line due to discontinuous time span
                if (this.DataPoints.Any() && configurable != null)
                {
                    // Applies only to sensor channels without a polling rate. Their recorded
                    // timestamps in the latest session are replaced by evenly spaced ones.
                    if (!configurable.Configuration.PollingRate.HasValue)
                    {
                        // find first discontinuity starting from the end of the list
                        int lastContIndex = this.DataPoints.FindLastIndex(d => double.IsNaN(d.X)) + 1;

                        // When the last point is itself a break, the index equals Count and there
                        // is nothing to respace.
                        if (lastContIndex < this.DataPoints.Count)
                        {
                            // since there is no polling rate, the measurements were taken faster than the minimum polling rate
                            // approximate the evenly spaced time points that would have made up the series
                            int dataInSeries = this.DataPoints.Count - lastContIndex;
                            DateTime start = OxyPlot.Axes.DateTimeAxis.ToDateTime(this.DataPoints[lastContIndex].X);
                            DateTime end = OxyPlot.Axes.DateTimeAxis.ToDateTime(this.DataPoints.Last().X);
                            TimeSpan span = end - start;
                            // Spreads the session evenly over its real start-to-end span. For
                            // example, 10 points over 1.8 seconds gives a 0.2 second step, so the
                            // last point lands on the recorded end time.
                            TimeSpan interval = TimeSpan.FromTicks(span.Ticks / Math.Max(dataInSeries - 1, 1));

                            DateTime timeKeeper = start;
                            for (; lastContIndex < this.DataPoints.Count; ++lastContIndex)
                            {
                                // Whole points are replaced because the X setter ignores writes;
                                // the new points carry no Measurement.
                                this.DataPoints[lastContIndex] = new MeasurementDataPoint(DateTimeAxis.ToDouble(timeKeeper), this.DataPoints[lastContIndex].Y);
                                timeKeeper += interval;
                            }
                        }
                    }
                }

                // add a measurement that will allow lines to break when charted
                this.AddDataPoints(new List<IDataPoint>() { new MeasurementDataPoint(null) });

                // After stopping, the series reads the live DataPoints list itself, so panning
                // back shows the whole history rather than the last capacity.
                this.LineSeries.ItemsSource = this.DataPoints;

                // AddDataPoints just reset the marker settings for the appended break point, so
                // marking is applied again here.
                if (this.MarkDataPoints)
                {
                    this.LineSeries.MarkerSize = 3;
                    this.LineSeries.MarkerStroke = OxyColors.Black;
                    this.LineSeries.MarkerType = MarkerType.Square;
                }
            }

            private void ChartChannel_MeasurementsAvailable(object sender, MeasurementsAvailableEventArgs e)
            {
                // Cast is needed because a list of MeasurementDataPoint is not a List<IDataPoint>.
                this.AddDataPoints(e.Measurements.Select(m => new MeasurementDataPoint(m)).Cast<IDataPoint>().ToList());
            }

            public class MeasurementDataPoint : IDataPoint
            {
                private readonly Measurement measurement;
                private readonly double timeValue;
                private readonly double value;

                public MeasurementDataPoint(double x, double y)
                {
                    this.measurement = null;
                    this.timeValue = x;
                    this.value = y;
                }

                /// <summary>
                /// A null measurement gives NaN for both coordinates, which StopCharting and
                /// UpdateChartWindow treat as a line break.
                /// </summary>
                public MeasurementDataPoint(Measurement measurement)
                {
                    this.measurement = measurement;
                    this.timeValue = this.measurement == null ? double.NaN : DateTimeAxis.ToDouble(this.measurement.TimeTaken);
                    this.value = this.measurement == null ? double.NaN : this.measurement.Value;
                }

                public Measurement Measurement
                {
                    get { return this.measurement; }
                }

                double IDataPoint.X
                {
                    get { return this.timeValue; }
                    set { }
                }

                double IDataPoint.Y
                {
                    get { return this.value; }
                    set { }
                }

                /// <summary>
                /// OxyPlot reads each ItemsSource item's coordinates through this method.
                /// </summary>
                DataPoint IDataPointProvider.GetDataPoint()
                {
                    return new DataPoint(this.timeValue, this.value);
                }
            }

            /// <summary>
            /// Requires LineSeries to be set. The list is appended, marker settings are chosen and
            /// the series gets a new snapshot, all under dataLock.
            /// </summary>
            public void AddDataPoints(List<IDataPoint> data)
            {
                bool lockTaken = false;

                try
                {
                    Monitor.Enter(dataLock, ref lockTaken);

                    DataPoints.AddRange(data);

                    // A single point draws no line segment, so it is shown as a filled circle;
                    // once more points exist, markers are cleared.
                    if (DataPoints.Count == 1)
                    {
                        LineSeries.MarkerType = MarkerType.Circle;
                        LineSeries.MarkerFill = LineSeries.Color;
                        LineSeries.MarkerSize = 3;
                    }
                    else
                    {
                        LineSeries.MarkerType = MarkerType.None;
                        LineSeries.MarkerFill = new OxyColor();
                        LineSeries.MarkerSize = 0;
                    }

                    // Every batch replaces ItemsSource with a fresh capped copy, so the series
                    // never holds a reference to the growing list while charting.
                    LineSeries.ItemsSource = RealtimeDataPoints.ToList();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(dataLock);
                    }
                }
            }

            private void SelectLineColorCommand_Executed()
            {
                var colorDialog = new WinForms.ColorDialog();
                // Converts the WPF color to System.Drawing for the WinForms dialog and back again
                // when the user confirms.
                colorDialog.Color = System.Drawing.Color.FromArgb(LineColor.A, LineColor.R, LineColor.G, LineColor.B);
                colorDialog.FullOpen = true;
                colorDialog.SolidColorOnly = true;
                colorDialog.CustomColors = Properties.Settings.Default.ChartingCustomColors;

                // On Cancel, the line color and the stored custom colors are left unchanged.
                if (colorDialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    LineColor = System.Windows.Media.Color.FromArgb(colorDialog.Color.A, colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B);
                    // The dialog's custom color slots are stored in application settings, so the
                    // next dialog shows them again.
                    Properties.Settings.Default.ChartingCustomColors = colorDialog.CustomColors;
                }
            }
        }

        /// <summary>
        /// Wraps an OxyPlot axis; every property reads and writes the axis directly, so bindings
        /// edit the live plot axis.
        /// </summary>
        public class AxisViewModel : GalaSoft.MvvmLight.ViewModelBase
        {
            private Axis axis;

            public AxisViewModel(Axis axis)
            {
                this.axis = axis;
            }

            /// <summary>
            /// Used by AddYAxisCommand; the new axis has no title and therefore no key until the
            /// user names it.
            /// </summary>
            public AxisViewModel()
            {
                this.axis = new LinearAxis();
            }

            public Axis Axis
            {
                get
                {
                    return axis;
                }
            }

            public string Title
            {
                get
                {
                    return Axis.Title;
                }
                set
                {
                    if (Axis.Title != value)
                    {
                        // keep them in sync
                        Axis.Title = value;
                        // Series find their y-axis by YAxisKey, which StartCharting_Executed sets
                        // to the unit text, and axes are matched to units by Title. Keeping both
                        // equal lets a renamed axis pick up a unit's series by that name.
                        Axis.Key = value;
                        RaisePropertyChanged(() => Title);
                    }
                }
            }

            public double Minimum
            {
                get
                {
                    return Axis.Minimum;
                }
                set
                {
                    // A NaN minimum or maximum makes OxyPlot auto-range that end of the axis.
                    Axis.Minimum = value;
                    RaisePropertyChanged(() => Minimum);
                }
            }

            public double Maximum
            {
                get
                {
                    return Axis.Maximum;
                }
                set
                {
                    Axis.Maximum = value;
                    RaisePropertyChanged(() => Maximum);
                }
            }

            public AxisPosition Position
            {
                get
                {
                    return Axis.Position;
                }
                set
                {
                    Axis.Position = value;
                    RaisePropertyChanged(() => Position);
                }
            }

            public int PositionTier
            {
                get
                {
                    return Axis.PositionTier;
                }
                set
                {
                    // Axes on the same side with higher tiers are drawn further out;
                    // StartCharting_Executed uses tiers to stack unit axes in pairs.
                    Axis.PositionTier = value;
                    RaisePropertyChanged(() => PositionTier);
                }
            }
        }
        #endregion //Commands

        private bool AddRemoveChannelCommand_CanExecute()
        {
            // PlotModel goes back to null only in ResetChart_Executed, so channel selection stays
            // locked from the first start until a reset.
            return !isCharting && PlotModel == null;
        }

        private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                // Wrappers are matched by Channel reference; each matching wrapper is unhooked and
                // removed from both lists.
                foreach (Channel ch in e.OldItems.Cast<Channel>())
                {
                    // ToList separates the query from Channels, which the loop below modifies.
                    List<ChannelChartItemViewModel> channelVmsToRemove = this.Channels.Where(vm => vm.Channel == ch).ToList();

                    channelVmsToRemove.ForEach(vm =>
                    {
                        vm.PropertyChanged -= ItemVM_PropertyChanged;
                        this.Channels.Remove(vm);
                        this.IncludedChannels.Remove(vm);
                    });
                }
            }

            if (e.NewItems != null)
            {
                foreach (Channel ch in e.NewItems.Cast<Channel>())
                {
                    var item = new ChannelChartItemViewModel(ch);

                    // The subscription keeps IncludedChannels in step with each wrapper's
                    // IncludeInChart.
                    item.PropertyChanged += ItemVM_PropertyChanged;

                    this.Channels.Add(item);
                }
            }
        }

        private void ItemVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ChannelChartItemViewModel item = sender as ChannelChartItemViewModel;

            // IncludedChannels keeps inclusion order, which decides axis placement and default
            // color order in StartCharting_Executed.
            if (item != null && e.PropertyName == "IncludeInChart")
            {
                if (item.IncludeInChart)
                {
                    IncludedChannels.Add(item);
                }
                else
                {
                    IncludedChannels.Remove(item);
                }
            }
        }

        #region start/stop charting methods

        private void StartCharting_Executed()
        {
            // Set first so the CanExecute checks and the timer callback see an active session.
            IsCharting = true;

            // only initialize the Plot once
            if (PlotModel == null)
            {
                PlotModel = new PlotModel();

                // I'm drawing my own legend
                PlotModel.IsLegendVisible = false;

                // initialize the X axis
                xAxis = new DateTimeAxis { Position = AxisPosition.Bottom };
                xAxis.AxisChanged += (s, e) =>
                    {
                        // Only a pan or zoom counts as a user change; the requery lets
                        // ResetAxesCommand update its enabled state.
                        xAxisChanged = e.ChangeType == AxisChangeTypes.Zoom || e.ChangeType == AxisChangeTypes.Pan;
                        CommandManager.InvalidateRequerySuggested();
                    };
                // Every series sets its XAxisKey to this key.
                xAxis.Key = "time";

                // When the included channels hold no points yet, this places the end of the window
                // at DateTime.Now.
                UpdateChartWindow();

                PlotModel.Axes.Add(xAxis);
                
                // draw axes
                this.YAxes.Select(a => a.Axis).ToList().ForEach(a => { this.PlotModel.Axes.Add(a); });

                // When left is false, the next new axis goes on the Left side. New unit axes
                // therefore go Left tier 0, Right tier 0, Left tier 1, Right tier 1, and so on.
                bool left = false;
                int heightCounter = 0;

                // add a Y axis for each type of unit we're charting
                // try to keep the number of axes small by combining the axes
                // since the new axis may add a tier, need to check for active tiers first
                foreach (ChannelChartItemViewModel ch in IncludedChannels)
                {
                    string sharedUnit = ch.Channel.ChannelUnitAbbreviation;

                    // Channels that share a unit share one axis, and a user-made axis titled with
                    // that unit is reused. The as-cast skips non-linear axes such as the time
                    // axis.
                    var axis = this.PlotModel.Axes.FirstOrDefault(a => a.Title == sharedUnit) as LinearAxis;

                    if (axis == null)
                    {
                        axis = new LinearAxis { Position = left ? AxisPosition.Right : AxisPosition.Left, Title = sharedUnit };
                        axis.Key = sharedUnit;
                        axis.PositionTier = heightCounter;
                        this.YAxes.Add(new AxisViewModel(axis));

                        left = !left;
                        if (left == false)
                        {
                            heightCounter++;
                        }
                    }

                    // have to do this here so that LineColor
                    // is initialized if we did some manual axis insertion/deletion
                    if (ch.LineColor == default(Color))
                    {
                        if (colorIndex >= defaultColors.Length)
                        {
                            colorIndex = 0;
                        }

                        ch.LineColor = defaultColors[colorIndex++];
                    }

                    // The LineSeries setter then copies the title, sets the marker stroke and
                    // mirrors this color back into LineColor.
                    ch.LineSeries = new LineSeries { Color = OxyColor.FromArgb(ch.LineColor.A, ch.LineColor.R, ch.LineColor.G, ch.LineColor.B) };

                    // One zero per decimal place; for example, 3 decimal places give "0.000".
                    string numberFormat = "0." + new string('0', ch.Channel.Configuration.NumberOfDecimalPlaces);
                    // In OxyPlot tracker strings, {0} is the series title, {2} the X value and {4}
                    // the Y value. For a unit "V" with 2 decimals, the middle line reads "V:
                    // {4:0.00}".
                    ch.LineSeries.TrackerFormatString = "{0}\r\n" + sharedUnit + ": {4:" + numberFormat + "}\r\nTime: {2:d} {2:hh:mm:ss.fff tt}\r\n";

                    // specify which Y axis to plot the channel's readings on
                    ch.YAxisKey = sharedUnit;

                    // time always remains on the x-axis
                    ch.LineSeries.XAxisKey = "time";

                    // add the series, hook up data source
                    plotModel.Series.Add(ch.LineSeries);

                    // Seeds an empty channel and hands the series its first snapshot.
                    ch.StartCharting();
                }
            }
            else // if we don't have to create a new plot, that means we've paused charting and can just continue charting
            {
                // Existing series and axes are reused; channel selection commands stay disabled
                // while a plot exists.
                foreach (ChannelChartItemViewModel ch in IncludedChannels)
                {
                    ch.StartCharting();
                }
            }

            UpdateChartWindow();

            // update plot every 50 milliseconds
            updatePlotTimer = new Timer(UpdatePlotTimer_Callback, null, 100, Timeout.Infinite);
        }

        private void StopCharting_Executed()
        {
            // Cleared first so that UpdatePlotTimer_Callback stops re-arming the timer.
            IsCharting = false;

            // stop receiving data and updating the chart
            foreach (ChannelChartItemViewModel ch in IncludedChannels)
            {
                ch.StopCharting();
            }

            // Cancels any pending tick.
            updatePlotTimer.Change(Timeout.Infinite, Timeout.Infinite);

            UpdatePlotTimer_Callback(null);
            // Passing true makes OxyPlot re-read ItemsSource, which now holds the full history and
            // the break point.
            PlotModel.InvalidatePlot(true);
        }
        #endregion // start/stop charting methods

        private void SaveChartImage_Executed()
        {
            // Both formats are rendered to temporary files before the save dialog opens; the
            // chosen one is copied and both are deleted in the finally block.
            string tempFilePng = Path.GetTempFileName();
            string tempFileSvg = Path.GetTempFileName();

            try
            {
                // create a high quality image for export
                double oldLegendFontSize = PlotModel.LegendFontSize;
                PlotModel.IsLegendVisible = true;
                // Window bounds are formatted with the full date/time pattern; a null bound
                // formats as empty text.
                PlotModel.Title = string.Format("USBH Application - {0:F} to {1:F}", ChartWindowStart, ChartWindowEnd);
                PlotModel.LegendFontSize = 18;
                PlotModel.Axes.ToList().ForEach(a => a.FontSize = 15);

                foreach (var ch in IncludedChannels)
                {
                    // Adds the axis key to each legend entry for the export; the matching suffix
                    // is removed after rendering.
                    ch.LineSeries.Title += " - " + ch.YAxisKey;
                }

                using (var fs = File.Create(tempFilePng))
                {
                    // The PNG is 1920x1080 at 96 DPI on a white background, with the enlarged
                    // legend and axis fonts.
                    BitmapSource bitmap = OxyPlot.Wpf.PngExporter.ExportToBitmap(PlotModel, 1920, 1080, OxyColors.White, 96);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(fs);
                }

                PlotModel.LegendFontSize = oldLegendFontSize;
                // Axis fonts return to 12 before the SVG render, so the SVG uses the normal sizes
                // while still showing the legend and title.
                PlotModel.Axes.ToList().ForEach(a => a.FontSize = 12);

                using (var fs = File.Create(tempFileSvg))
                {
                    // The exporter uses this render context to measure text; RendersToScreen is
                    // turned off for file output.
                    var rdrCtx = new OxyPlot.Wpf.ShapesRenderContext(null);
                    rdrCtx.RendersToScreen = false;

                    SvgExporter.Export(PlotModel, fs, 1440, 810, true, rdrCtx);
                    rdrCtx.CleanUp();
                }

                PlotModel.IsLegendVisible = false;
                PlotModel.Title = string.Empty;

                foreach (var ch in IncludedChannels)
                {
                    int idx = ch.LineSeries.Title.LastIndexOf(" - ");

                    // LastIndexOf removes exactly the " - " + key suffix added above, even when
                    // the channel title itself contains " - ".
                    ch.LineSeries.Title = ch.LineSeries.Title.Remove(idx, ch.LineSeries.Title.Length - idx);
                }

                var saveChart = new SaveFileDialog();
                saveChart.Filter = "PNG Image (*.png)|*.png|Vector Graphic (*.svg)|*.svg";

                // The extension is compared case-insensitively; any other extension copies
                // nothing.
                if (saveChart.ShowDialog(Application.Current.MainWindow) == true)
                {
                    if (Path.GetExtension(saveChart.FileName).ToUpperInvariant() == ".PNG")
                    {
                        File.Copy(tempFilePng, saveChart.FileName, true);
                    }
                    else if (Path.GetExtension(saveChart.FileName).ToUpperInvariant() == ".SVG")
                    {
                        File.Copy(tempFileSvg, saveChart.FileName, true);
                    }
                }
            }
            finally
            {
                // Failures to delete the temporary files are ignored so they cannot mask the
                // outcome of the save.
                try
                {
                    File.Delete(tempFilePng);
                    File.Delete(tempFileSvg);
                }
                catch
                {
                }
            }
        }

        private void SaveChartData_Executed()
        {
        }

        private void ClearData_Executed()
        {
            var result = MessageBox.Show(
                "This will discard all graph data.",
                "Clear All Graph Data?",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.OK)
            {
                return;
            }

            foreach (ChannelChartItemViewModel ch in IncludedChannels)
            {
                // The lock keeps AddDataPoints from appending while the history is cleared.
                lock (ch.dataLock)
                {
                    ch.DataPoints.Clear();
                }
                ch.LineSeries.Points.Clear();
            }

            // A running session is reseeded from LastMeasurement so the window has an anchor
            // again. When stopped, ItemsSource still points at the now-empty DataPoints list.
            if (IsCharting)
            {
                foreach (ChannelChartItemViewModel ch in IncludedChannels)
                {
                    ch.AddDataPoints(new List<IDataPoint>() { new ChannelChartItemViewModel.MeasurementDataPoint(ch.ChartChannel.LastMeasurement) });
                }
            }

            // Recomputes the window; with no data left, it ends at the current time.
            UpdateChartWindow();
        }

        private void ResetChart_Executed()
        {
            var result = MessageBox.Show(
                "This will discard all graph data, settings, and channels.",
                "Reset Graph Settings?",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.OK)
            {
                return;
            }

            // ResetChartCommand requires a PlotModel, which exists only after
            // StartCharting_Executed has created this timer.
            this.updatePlotTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (PlotModel != null)
            {
                PlotModel.Series.Clear();
                PlotModel.Axes.Clear();
                PlotModel.InvalidatePlot(true);
                // Clearing PlotModel re-enables the channel selection commands.
                PlotModel = null;
            }

            // PlotModel is already null, so YAxes_CollectionChanged leaves the cleared axes alone.
            YAxes.Clear();
            IncludedChannels.Clear();

            foreach (var ch in this.Channels)
            {
                // Excluding each wrapper detaches its ChartChannel handler; its color is kept for
                // later use.
                ch.IncludeInChart = false;
                ch.DataPoints.Clear();
            }

            IsCharting = false;
        }

        private void UpdatePlotTimer_Callback(object state)
        {
            // Runs on a thread-pool thread. Once charting stops, the timer is simply not re-armed.
            if (IsCharting)
            {
                // Without an attached view, the window update is skipped but the timer keeps
                // ticking.
                if (PlotModel.PlotView != null)
                {
                    UpdateChartWindow();
                }

                updatePlotTimer.Change(50, Timeout.Infinite);
            }
        }

        private void UpdateChartWindow()
        {
            if (PlotModel != null)
            {
                if (IncludedChannels.Any())
                {
                    // A single seed point does not count as data; with none, the window still
                    // slides even in cumulative mode.
                    bool anyData = IncludedChannels.Any(ch => ch.DataPoints.Count > 1);

                    if (!anyData || !CumulativeChart)
                    {
                        // shift the chart window
                        xAxis.Maximum = IncludedChannels.Select(ch =>
                            {
                                double max;
                                if (ch.DataPoints.Count > 1)
                                {
                                    // Reads the series' current source: the capped snapshot while
                                    // charting, or the full list after stopping.
                                    max = ch.LineSeries.ItemsSource.Cast<IDataPoint>().Last().X;
                                }
                                else if (ch.DataPoints.Count == 1)
                                {
                                    // Half a window is added so a lone point sits in the middle.
                                    // For example, with a 10 s window, the maximum is x + 5 s and
                                    // the minimum is x - 5 s.
                                    max = ch.LineSeries.ItemsSource.Cast<IDataPoint>().Last().X + this.ChartWindowSize.TotalDays / 2;
                                }
                                else
                                {
                                    max = DateTimeAxis.ToDouble(DateTime.Now);
                                }

                                // After StopCharting the last point is the NaN break, so the point
                                // before it supplies the end time.
                                if (double.IsNaN(max) && ch.DataPoints.Count > 1)
                                {
                                    max = ch.LineSeries.ItemsSource.Cast<IDataPoint>().Reverse().Skip(1).First().X;
                                }

                                return max;
                            }).Max();
                        // The minimum is the window width before the latest point across all
                        // included channels.
                        xAxis.Minimum = xAxis.Maximum - ChartWindowSize.TotalDays;
                    }
                    else if (CumulativeChart)
                    {
                        xAxis.Minimum = double.NaN;
                        xAxis.Maximum = double.NaN;
                    }
                }

                // potential fix for flickering style
                // http://stackoverflow.com/a/15055140
                alreadyEnqueued = true;
                // The redraw is posted at Background priority because this method also runs on the
                // timer thread, and the plot must be invalidated on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(InvalidatePlot), DispatcherPriority.Background);

                // Tells bindings that the window start and end times shown may have changed.
                RaisePropertyChanged(() => ChartWindowStart);
                RaisePropertyChanged(() => ChartWindowEnd);
            }
        }

        private void InvalidatePlot()
        {
            // Only the first queued call after alreadyEnqueued was set redraws; later queued calls
            // find the flag cleared and do nothing.
            if (alreadyEnqueued)
            {
                if (PlotModel != null)
                {
                    PlotModel.InvalidatePlot(true);
                }
                alreadyEnqueued = false;
            }
        }

        private void YAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            // With |=, a later non-pan, non-zoom change cannot clear the flag; only
            // ResetAxesCommand_Executed does.
            this.yAxisChanged |= e.ChangeType == AxisChangeTypes.Pan || e.ChangeType == AxisChangeTypes.Zoom;
            CommandManager.InvalidateRequerySuggested();
        }

        private void YAxes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Before a plot exists, changes are ignored; StartCharting_Executed adds those axes
            // when it builds the plot.
            if (this.PlotModel != null)
            {
                if (e.OldItems != null)
                {
                    foreach (var item in e.OldItems.Cast<AxisViewModel>())
                    {
                        // The handler is unhooked before the axis is removed, so a deleted axis no
                        // longer affects yAxisChanged.
                        item.Axis.AxisChanged -= this.YAxis_AxisChanged;
                        this.PlotModel.Axes.Remove(item.Axis);
                    }

                    
                }

                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems.Cast<AxisViewModel>())
                    {
                        item.Axis.AxisChanged += this.YAxis_AxisChanged;
                        this.PlotModel.Axes.Add(item.Axis);
                    }


                }

                UpdateChartWindow();
            }
        }

        private void ResetAxesCommand_Executed()
        {
            // Resets every axis, including the time axis, to its configured range.
            foreach (var axis in this.PlotModel.Axes)
            {
                axis.Reset();
            }

            this.yAxisChanged = false;
            this.xAxisChanged = false;
            CommandManager.InvalidateRequerySuggested();
            // Re-applies the sliding window after the reset, as long as charting is not cumulative
            // with data.
            UpdateChartWindow();
        }

        private void AddYAxisCommand_Executed()
        {
            // With a plot present, YAxes_CollectionChanged adds the blank axis to the plot
            // immediately.
            this.YAxes.Add(new AxisViewModel());
        }

        private void DeleteYAxisCommand_Executed(AxisViewModel axis)
        {
            this.YAxes.Remove(axis);
        }

        private static Color GetNextDefaultColor()
        {
            // The same wrap-around rule as in StartCharting_Executed. For example, an index of 15
            // resets to 0, returns Red and leaves the index at 1.
            if (colorIndex >= defaultColors.Length)
            {
                colorIndex = 0;
            }

            return defaultColors[colorIndex++];
        }
    }
}
