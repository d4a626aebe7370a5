/*
 * Wraps a source Channel and records its readings to a tab-separated text file while logging is
 * on. StartLogging subscribes to the source's MeasurementsAvailable event and creates the file.
 * Each event converts its readings through ConvertChannelMeasurement, queues them and starts a
 * task running WriteToLog, which drains the queue under logLock, appends lines and updates the
 * count, extremes, last reading, start and end. StopLogging drains what is left, may rebuild the
 * end time for streamed sensors, and closes the file. ReadLogEntries then reads the file back
 * lazily as TimeValuePair values, which the exporters turn into rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;

using System.Diagnostics;
using System.Threading.Tasks;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;

namespace Peldenor.Cake.Channels
{
    public class LogChannel : Channel, IDisposable
    {
        /// <summary>
        /// Immutable time and value pair yielded by ReadLogEntries for each logged line.
        /// </summary>
        public struct TimeValuePair
        {
            private readonly DateTime time;
            private readonly double value;

            public TimeValuePair(DateTime time, double value)
            {
                this.time = time;
                this.value = value;
            }

            public DateTime Time
            {
                get { return time; }
            }

            public double Value
            {
                get { return value; }
            }
        }

        private Channel channel;
        private bool isLogging;
        /// <summary>
        /// Shared by every instance. The file name depends only on the channel title plus
        /// "-log.txt", and File.CreateText overwrites an existing file of that name.
        /// </summary>
        private static readonly string tempLogDir = Path.Combine(Path.GetTempPath(), "USBH Application");
        private string logFilePath;
        private TextWriter logWriter;
        private int loggedMeasurementCount;
        /// <summary>
        /// startTime is filled through the field in LogMeasurements and endTime through the field
        /// in WriteToLog, bypassing the property setters and their Set calls. StopLogging's
        /// adjusted end time goes through EndTime.
        /// </summary>
        private DateTime? startTime;
        private DateTime? endTime;
        /// <summary>
        /// Filled from event threads by LogMeasurements and emptied only inside WriteToLog under
        /// logLock, so readings from overlapping events are written one batch at a time.
        /// </summary>
        private ConcurrentQueue<Measurement> measurementsToLog = new ConcurrentQueue<Measurement>();
        /// <summary>
        /// Serializes WriteToLog tasks with each other and with StopLogging closing the writer.
        /// </summary>
        private object logLock = new object();

        /// <summary>
        /// Copies title, unit, factor, offset and process unit name from the source, so a new log
        /// reproduces the source's scaling until its own configuration is changed.
        /// </summary>
        public LogChannel(Channel channel)
        {
            this.channel = channel;
            this.Configuration.Title = this.channel.Configuration.Title;
            this.Configuration.ChannelUnit = this.channel.Configuration.ChannelUnit;
            this.Configuration.ProcessFactor = this.channel.Configuration.ProcessFactor;
            this.Configuration.ProcessOffset = this.channel.Configuration.ProcessOffset;
            this.Configuration.ProcessUnitName = this.channel.Configuration.ProcessUnitName;
        }

        public Channel Channel { get { return this.channel; } }

        public bool IsLogging {
            get { return this.isLogging; }
            private set { this.Set(() => this.IsLogging, ref this.isLogging, value); }
        }

        public int LoggedMeasurementsCount {
            get { return this.loggedMeasurementCount; }
            private set { this.Set(() => this.LoggedMeasurementsCount, ref this.loggedMeasurementCount, value); }
        }
        public DateTime? StartTime {
            get { return this.startTime; }
            private set { this.Set(() => this.StartTime, ref this.startTime, value); }
        }

        public DateTime? EndTime {
            get { return this.endTime; }
            private set { this.Set(() => this.EndTime, ref this.endTime, value); }
        }

        public void StartLogging()
        {
            // Does nothing when already logging. Count, extremes, start and end are not reset
            // here; ClearLog does that while logging is off.
            if (!this.IsLogging)
            {
                this.IsLogging = true;
                // The handler checks logWriter, so readings raised before the file is created
                // below are dropped.
                this.Channel.MeasurementsAvailable += this.Channel_MeasurementsAvailable;
                if (!Directory.Exists(tempLogDir))
                {
                    Directory.CreateDirectory(tempLogDir);
                }
                this.logFilePath = Path.Combine(tempLogDir, this.channel.Configuration.Title + "-log.txt");
                this.logWriter = File.CreateText(this.logFilePath);
            }
        }

        /// <summary>
        /// Same as the overload above, except the file goes into the given directory, which is
        /// created if missing.
        /// </summary>
        public void StartLogging(string dir)
        {
            if (!this.IsLogging)
            {
                this.IsLogging = true;
                this.Channel.MeasurementsAvailable += this.Channel_MeasurementsAvailable;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                this.logFilePath = Path.Combine(dir, this.channel.Configuration.Title + "-log.txt");                
                this.logWriter = File.CreateText(this.logFilePath);
            }
        }

        public void StopLogging()
        {
            if (this.IsLogging)
            {
                if (this.logWriter != null)
                {
                    // The lock waits for any running write task, so the writer is not closed
                    // mid-line. WriteToLog takes the same lock again, which a Monitor lock allows
                    // on the thread that already holds it.
                    lock (this.logLock)
                    {
                        // Readings still queued for a write task are written before the writer closes.
                        this.WriteToLog();
                        SensorChannel sc = this.Channel as SensorChannel;
                        // Applies only with at least two readings, a SensorChannel source and a
                        // sensor that streams.
                        if (this.LoggedMeasurementsCount > 1 && sc != null && sc.Sensor is IStreamMeasurements)
                        {
                            if (!sc.PollingRate.HasValue)
                            {
                                // For a streamed sensor with no polling rate, the end time is
                                // rebuilt from the average spacing, as ReadLogEntries spreads it.
                                // For example, a 10 s span over 5 readings gives 2.5 s steps, and
                                // the end stays at start plus 4×2.5 s, which is 10 s.
                                var totalInterval = this.EndTime.Value - this.StartTime.Value;
                                // Tick division drops the remainder, so the rebuilt end can fall
                                // short of the last reading: a 10-tick span over 4 readings gives
                                // 3-tick steps and an end 9 ticks after the start.
                                var averageInterval = TimeSpan.FromTicks(totalInterval.Ticks / (this.LoggedMeasurementsCount - 1));
                                DateTime adjustedEndTime = StartTime.Value;
                                for (int i = 1; i < LoggedMeasurementsCount; i++)
                                {
                                    adjustedEndTime += TimeSpan.FromTicks(averageInterval.Ticks);
                                }
                                this.EndTime = adjustedEndTime;
                            }
                        }
                        this.logWriter.Flush();
                        this.logWriter.Close();
                        this.logWriter.Dispose();
                        this.logWriter = null;
                    }
                }
                this.Channel.MeasurementsAvailable -= this.Channel_MeasurementsAvailable;
                this.IsLogging = false;
            }
        }
        /// <summary>
        /// Works only while not logging; resets the statistics but leaves the log file untouched.
        /// </summary>
        public void ClearLog()
        {
            if (!this.IsLogging)
            {
                this.LoggedMeasurementsCount = 0;
                this.StartTime = null;
                this.EndTime = null;
                this.LastMeasurement = null;
                this.LowestMeasurement = null;
                this.HighestMeasurement = null;
            }
        }

        /// <summary>
        /// An iterator: none of this runs until the first MoveNext, so a missing StartTime, EndTime
        /// or log file raises an error only then. The file stays open until the enumerator ends or
        /// is disposed.
        /// </summary>
        public IEnumerable<TimeValuePair> ReadLogEntries()
        {
            bool shouldSmooth = false;
            SensorChannel sc = this.Channel as SensorChannel;
            if (sc != null)
            {
                // Any SensorChannel without a configured polling rate gets evenly spaced times
                // instead of the stored ones.
                shouldSmooth = !sc.Configuration.PollingRate.HasValue;
            }

            var logSpan = this.EndTime.Value - this.StartTime.Value;
            // Readings are spread over count−1 gaps. For example, start 0 s, end 9 s and 4
            // readings give 3 s steps and times 0, 3, 6 and 9 s; a single reading gets a zero
            // step.
            var perReadingInterval = this.LoggedMeasurementsCount > 1
                ? TimeSpan.FromTicks(logSpan.Ticks / (this.LoggedMeasurementsCount-1))
                : TimeSpan.Zero;
            var smoothedTime = this.StartTime.Value;

            using (var log = File.OpenText(this.logFilePath))
            {
                string line = log.ReadLine();
                while (line != null)
                {
                    // Splitting at the first tab only yields the round-trip timestamp and the
                    // value text that WriteToLog wrote.
                    string[] fields = line.Split(new[] { '\t' }, 2); // max 2 string fields
                    DateTime time = shouldSmooth ? smoothedTime : DateTime.Parse(fields[0]);
                    double value = double.Parse(fields[1]);
                    yield return new TimeValuePair(time, value);

                    line = log.ReadLine();
                    // Advanced after each line, so the first reading gets StartTime exactly.
                    smoothedTime += perReadingInterval;
                }
            }
        }

        #region Private members

        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Title and unit follow the source only while not logging, so a running log keeps its
            // file name and unit.
            if (!IsLogging)
            {
                this.Configuration.Title = channel.Configuration.Title;
                this.Configuration.ChannelUnit = channel.Configuration.ChannelUnit;
            }
        }

        private void Channel_MeasurementsAvailable(object sender, MeasurementsAvailableEventArgs e)
        {
            if (this.logWriter != null && this.isLogging)
            {
                // ToList snapshots the event's readings before they are converted.
                LogMeasurements(e.Measurements.ToList());
            }
        }

        private void LogMeasurements(IEnumerable<Measurement> measurements)
        {
            List<Measurement> convertedMeasurements = measurements
                .Select(m =>
                {
                    return ConvertChannelMeasurement(m);
                })
                .ToList();

            convertedMeasurements
                .ForEach(m => this.measurementsToLog.Enqueue(m));

            // The start time comes from the first converted reading of the first non-empty event;
            // an empty event leaves it unset.
            if (!startTime.HasValue)
            {
                var firstMeasurement = convertedMeasurements.FirstOrDefault();
                if (firstMeasurement != null)
                {
                    startTime = firstMeasurement.TimeTaken;
                }
                
            }

            // Each event starts its own task. Every task drains the whole queue under logLock, so
            // one task may write readings queued for another; a later task then finds the queue
            // empty and changes nothing.
            Task.Factory.StartNew(() => WriteToLog());
        }

        /// <summary>
        /// Builds the logged value in three steps: undo the source channel's factor and offset
        /// within its unit, convert to this channel's unit when needed, then apply this channel's
        /// own factor and offset. A missing factor counts as 1.0 and a missing offset as 0.0.
        /// </summary>
        private Measurement ConvertChannelMeasurement (Measurement channelMeasurement)
        {
            var result = channelMeasurement;
            UnitConversionGraph graph = UnitConversionGraph.Default;
            UnitConversion conversion = null;

            // 1st convert from unprocessed measurement (in device's implicit units)
            // with channel factors back to device's implicit units then convert to channel unit
            result = result.Convert(new UnitConversion(
                this.Channel.Configuration.ChannelUnit,
                this.Channel.Configuration.ChannelUnit,
                this.Channel.Configuration.ProcessFactor == null ? 1.0 : (double)this.Channel.Configuration.ProcessFactor,
                this.Channel.Configuration.ProcessOffset == null ? 0.0 : (double)this.Channel.Configuration.ProcessOffset).Reverse());
            // The unit step runs only when this channel's unit differs from the incoming reading's
            // unit and UnitConversionGraph.Default finds a path; without a path the reading stays
            // in its current unit.
            if (this.Configuration.ChannelUnit != channelMeasurement.UnitOfMeasure &&
                graph.TryFindConversion(result.UnitOfMeasure, this.Configuration.ChannelUnit, out conversion))
            {
                result = result.Convert(conversion);
            }

            // then do the log factors
            if (this.Configuration.ProcessFactor != null || this.Configuration.ProcessOffset != null)
            {
                result = result.Convert(new UnitConversion(
                        this.Configuration.ChannelUnit,
                        this.Configuration.ChannelUnit,
                        this.Configuration.ProcessFactor == null ? 1.0 : (double)this.Configuration.ProcessFactor,
                        this.Configuration.ProcessOffset == null ? 0.0 : (double)this.Configuration.ProcessOffset));
            }

            return result;
        }

        private void WriteToLog()
        {
            // Runs on task threads and, inside StopLogging, on the caller's thread; the lock keeps
            // lines and statistics from interleaving.
            lock (this.logLock)
            {
                Measurement m;
                // The batch's extremes are tracked locally and merged into the properties after
                // the loop, so each property is set at most once per batch.
                Measurement lowestMeasurement = null;
                Measurement highestMeasurement = null;
                Measurement lastMeasurement = null;
                int loggedMeasurements = 0;

                while (this.measurementsToLog.TryDequeue(out m))
                {
                    try
                    {
                        // The "O" format writes a round-trip timestamp that DateTime.Parse in
                        // ReadLogEntries reads back; the value is written in the current culture.
                        this.logWriter.WriteLine("{0:O}\t{1}", m.TimeTaken, m.Value);

                        // Strict comparisons keep the earliest reading when several share the
                        // lowest or highest value.
                        if (lowestMeasurement == null || (lowestMeasurement.Value > m.Value))
                        {
                            lowestMeasurement = m;
                        }
                        if (highestMeasurement == null || (highestMeasurement.Value < m.Value))
                        {
                            highestMeasurement = m;
                        }
                        lastMeasurement = m;

                        loggedMeasurements++;
                    }
                    catch (Exception err)
                    {
                        // A failing line is traced and skipped, so it counts toward neither the
                        // total nor the extremes.
                        Trace.WriteLine("Error writing to log: " + err.ToString());
                    }
                    
                }

                // The batch minimum replaces the stored one only when it is lower, or when none is
                // stored yet.
                if (this.LowestMeasurement == null || (lowestMeasurement != null && lowestMeasurement.Value < this.LowestMeasurement.Value))
                {
                    this.LowestMeasurement = lowestMeasurement;
                }
                if (this.HighestMeasurement == null || (highestMeasurement != null && highestMeasurement.Value > this.HighestMeasurement.Value))
                {
                    this.HighestMeasurement = highestMeasurement;
                }
                this.LoggedMeasurementsCount += loggedMeasurements;
                if (lastMeasurement != null)
                {
                    this.LastMeasurement = lastMeasurement;
                    // The end time is the time of the last reading written, set through the field.
                    this.endTime = this.LastMeasurement.TimeTaken;
                }
            }
        }

        #endregion

        #region IDisposable members

        public void Dispose()
        {
            // While logging, StopLogging already removes the event handler; removing it again is
            // harmless, because removing a handler that is not subscribed does nothing.
            this.StopLogging();
            this.Channel.MeasurementsAvailable -= this.Channel_MeasurementsAvailable;
            this.Channel.PropertyChanged -= this.Channel_PropertyChanged;
        }

        #endregion
    }
}
