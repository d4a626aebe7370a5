/*
 * Wraps one sensor as a channel: it turns raw sensor readings into channel readings, keeps the
 * last, lowest, highest and tare values, and feeds alarms. The constructor takes a first reading,
 * builds the configuration, sets overload alarms for calibrated sensors, and subscribes to the
 * sensor's own stream, or to a polling wrapper when the sensor cannot stream. Each incoming batch
 * goes through ConvertSensorMeasurement under the configuration's processLock. That method moves a
 * reading into the channel unit and applies the process factor and offset. When the factor, offset
 * or channel unit changes, the stored measurements are rescaled in place so they match new
 * readings.
 */
using GalaSoft.MvvmLight;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Peldenor.Cake.Channels
{
	/// <summary>
	/// A channel representing a sensor.
	/// </summary>
	public class SensorChannel : Channel
	{
		/// <summary>
		/// Maps a USB description to a display model name for the channel title; a description that
		/// is not listed is used as it stands.
		/// </summary>
		private Dictionary<string, string> usbDecriptionToModelMapping = new Dictionary<string, string>()
		{
			{ "USBINF", "IN-USBH" },
			{ "USBPX3", "PX51-USBH" },
			{ "USBIN2", "USBH Inline Pressure" },
			{ "USBIN1", "USBH Inline Load" },
			{ "USBPX2", "PX409-USBH" },
			{ "USB Pressure", "PX409-USB" },
			{ "USBLC1", "LC411-USB" },
			{ "Peldenor Eng TJ-USB", "TJ-USB" },
			{ "USB Thermocouple", "UTC-USB" }
		};

		/// <summary>
		/// Creates a channel for the given sensor.
		/// </summary>
		public SensorChannel(ISensor sensor)
		{
			// Assigned first, because setting Configuration below runs the PollingRate setter,
			// which reads this.sensor.
			this.sensor = sensor;

			// The title defaults to the sensor identifier; USB sensors replace it with "model -
			// serial number".
			SensorChannelConfiguration configuration = new SensorChannelConfiguration();
			configuration.Title = sensor.Identifier;

			IUsbSensor usbSensor = sensor as IUsbSensor;
			if (usbSensor != null)
			{
				string model;
				if (this.usbDecriptionToModelMapping.TryGetValue(usbSensor.UsbDescription, out model) == false)
				{
					model = usbSensor.UsbDescription;
				}

				configuration.Title = model + " - " + usbSensor.UsbSerialNumber;
			}

			configuration.AssignedSensorId = sensor.Identifier;
			this.Configuration = configuration;

			// One synchronous reading seeds the last, lowest and highest values and fixes the
			// channel unit to the sensor's native unit.
			this.LastMeasurement = sensor.GetMeasurement();
			this.LowestMeasurement = this.LastMeasurement;
			this.HighestMeasurement = this.LastMeasurement;
			this.Configuration.ChannelUnit = this.LastMeasurement.UnitOfMeasure;

			this.InitializeCalibratedSensor();

			// A sensor that streams is used directly; any other sensor is wrapped in a
			// PollingSensor and starts at a one-second rate.
			this.streamingSource = this.sensor as IStreamMeasurements;
			if (this.streamingSource == null)
			{
				this.streamingSource = new PollingSensor(this.sensor);
				this.pollingRate = TimeSpan.FromSeconds(1);
				this.Configuration.PollingRate = this.pollingRate;
			}

			// The handler stays attached to whichever source is current; the PollingRate setter
			// moves it when it swaps sources.
			this.streamingSource.MeasurementsAvailable += new EventHandler<MeasurementsAvailableEventArgs>(StreamingSensor_MeasurementsAvailable);
		}

		private ISensor sensor;

		/// <summary>
		/// The underlying sensor.
		/// </summary>
		public ISensor Sensor
		{
			get
			{
				return this.sensor;
			}
		}

		/// <summary>
		/// Either the sensor itself or a PollingSensor around it; all start, stop and measurement
		/// events go through this source.
		/// </summary>
		private IStreamMeasurements streamingSource;
		
		/// <summary>
		/// The configuration for the sensor channel.
		/// </summary>
		public new SensorChannelConfiguration Configuration
		{
			get
			{
				return (SensorChannelConfiguration)base.Configuration;
			}
			// Replacing the configuration object copies its polling rate, factor and offset into
			// this channel through their setters, so the source wiring and stored measurements
			// follow the new values. Assigning the same instance again does nothing.
			set
			{
				if(object.ReferenceEquals(base.Configuration, value) == false)
				{
					base.Configuration = value;

					if (base.Configuration != null)
					{
						this.PollingRate = Configuration.PollingRate;
						this.ProcessFactor = Configuration.ProcessFactor;
						this.ProcessOffset = Configuration.ProcessOffset;
					}
				}
			}
		}

		/// <summary>
		/// Null means the sensor's own stream is used; a value means readings are polled at that
		/// interval.
		/// </summary>
		private TimeSpan? pollingRate;
		
		/// <summary>
		/// The polling rate.
		/// </summary>
		public TimeSpan? PollingRate
		{
			get
			{
				return this.pollingRate;
			}
			set
			{
                // A sensor that cannot stream must be polled, so a null rate or one under one
                // second becomes one second; for example 250 ms is raised to 1 s.
                if (this.sensor is IStreamMeasurements == false
                    && (value.HasValue == false || value.Value < TimeSpan.FromSeconds(1)))
                {
                    value = TimeSpan.FromSeconds(1);
                }

                // Set stores the value and returns true only when it differed, raising change
                // notification; the source is rewired only on a real change.
                if (this.Set<TimeSpan?>(() => this.PollingRate,
                    ref this.pollingRate,
                    value))
                {
                    if (this.PollingRate != null)
                    {
                        PollingSensor polling = this.streamingSource as PollingSensor;

                        // A non-null rate while the current source is not a PollingSensor means
                        // switching from the sensor's stream to polling. The old source is stopped
                        // and detached, and the new poller is started only if the old source was
                        // streaming.
                        if (this.streamingSource != null && polling == null)
                        {
                            bool isStreaming = false;
                            if (this.streamingSource != null)
                            {
                                isStreaming = this.streamingSource.IsStreaming;
                                this.streamingSource.StopStreaming();
                                this.streamingSource.MeasurementsAvailable -= new EventHandler<MeasurementsAvailableEventArgs>(StreamingSensor_MeasurementsAvailable);
                            }

                            polling = new PollingSensor(this.sensor);
                            polling.PollingInterval = this.PollingRate.Value;
                            this.streamingSource = polling;

                            if (this.streamingSource.IsStreaming == false)
                            {
                                this.streamingSource.MeasurementsAvailable += new EventHandler<MeasurementsAvailableEventArgs>(StreamingSensor_MeasurementsAvailable);
								
								if(isStreaming)
								{
									this.streamingSource.StartStreaming();
								}
                            }
                        }
                        else if (polling != null)
                        {
                            polling.PollingInterval = this.PollingRate.Value;
                        }
                    }
                    else
                    {
                        // A null rate on a streaming sensor switches back to its native stream,
                        // moving the handler off the poller and restarting only if the poller was
                        // running.
                        if (this.sensor is IStreamMeasurements)
                        {
                            bool isStreaming = false;
                            if (object.ReferenceEquals(this.sensor, this.streamingSource) == false)
                            {
                                isStreaming = this.streamingSource.IsStreaming;
                                this.streamingSource.StopStreaming();
                                this.streamingSource.MeasurementsAvailable -= new EventHandler<MeasurementsAvailableEventArgs>(StreamingSensor_MeasurementsAvailable);
                                this.streamingSource = this.sensor as IStreamMeasurements;
                                this.streamingSource.MeasurementsAvailable += new EventHandler<MeasurementsAvailableEventArgs>(StreamingSensor_MeasurementsAvailable);
                            }
							
							if(this.streamingSource.IsStreaming == false)
							{
								if(isStreaming)
								{
									this.streamingSource.StartStreaming();
								}
							}
                        }
                    }
					// Writes the accepted value, after clamping, back to the configuration. If
					// that raises Configuration_PropertyChanged, the call re-enters here and stops
					// at Set because the value is unchanged.
					Configuration.PollingRate = this.PollingRate;
                }
			}
		}

		/// <summary>
		/// Multiplier applied to readings in the channel unit; null acts as 1.
		/// </summary>
		private double? processFactor;
		
		/// <summary>
		/// The transform factor to apply to sensor's output.
		/// </summary>
		public double? ProcessFactor
		{
			get
			{
				return this.processFactor;
			}
			set
			{
				// The old value is captured before Set so the stored measurements can be moved
				// from the old scale to the new one.
				double? oldFactor = this.ProcessFactor;
				if (this.Set<double?>(() => this.ProcessFactor,
					ref this.processFactor,
					value))
				{
					// Update measurements accordingly
					this.UpdateMeasurementValues(oldFactor, this.ProcessOffset, this.ProcessFactor, this.ProcessOffset);

					Configuration.ProcessFactor = this.ProcessFactor;
				}
			}
		}

		/// <summary>
		/// Added to readings in the channel unit after the factor; null acts as 0.
		/// </summary>
		private double? processOffset;

		/// <summary>
		/// The offset to apply to sensor's output.
		/// </summary>
		public double? ProcessOffset
		{
			get
			{
				return this.processOffset;
			}
			set
			{
				// Kept so UpdateMeasurementValues can undo the previous offset before applying the
				// new one.
				double? oldOffset = this.ProcessOffset;
				if (this.Set<double?>(() => this.ProcessOffset,
					ref this.processOffset,
					value))
				{
					// Update measurements accordingly
					this.UpdateMeasurementValues(this.ProcessFactor, oldOffset, this.ProcessFactor, this.ProcessOffset);

					Configuration.ProcessOffset = this.ProcessOffset;
				}
			}
		}

		/// <summary>
		/// Starts listening for output from the sensor.
		/// </summary>
		public void StartListening()
		{
			// Throws if no source exists; the constructor always assigns one.
			this.streamingSource.StartStreaming();
		}

		/// <summary>
		/// Stops listening for output from the sensor.
		/// </summary>
		public void StopListening()
		{
			this.streamingSource.StopStreaming();
		}

		/// <summary>
		/// Set while streaming so the next batch, not a separate sensor read, supplies the tare
		/// value.
		/// </summary>
		private bool tareRequested = false;
		
		/// <summary>
		/// Toggles the tare value of this channel on or off.
		/// </summary>
		public override void ToggleTare()
		{
			// The first call sets a tare and a second call clears it. While streaming, the tare is
			// taken from the first measurement of the next batch. Otherwise one reading is taken
			// now and converted like any streamed value.
			if(this.TareMeasurement == null)
			{
				if(this.streamingSource.IsStreaming)
				{
					this.tareRequested = true;
				}
				else
				{
					this.TareMeasurement = this.ConvertSensorMeasurement(this.sensor.GetMeasurement());
				}
			}
			else
			{
				this.TareMeasurement = null;
			}
		}

		/// <summary>
		/// Cleans up.
		/// </summary>
		public void Cleanup()
		{
			// Streaming stops before the handler is detached, so no batch arrives after this
			// channel has stopped listening.
			this.StopListening();
			this.streamingSource.MeasurementsAvailable -= new EventHandler<MeasurementsAvailableEventArgs>(StreamingSensor_MeasurementsAvailable);
		}

		/// <summary>
		/// The combined sensor-to-channel conversion last used by ConvertSensorMeasurement, exposed
		/// so callers can convert raw values later.
		/// </summary>
		private UnitConversion sensorToFinalConversion;
		
		/// <remarks>
		/// This is public for use elsewhere in the library, but it shouldn't be used or set outside the library.
		/// </remarks>
		public UnitConversion SensorToFinalConversion
		{
			get
			{
				return this.sensorToFinalConversion;
			}
			set
			{
				// A change is accepted only if nullness changes or the factor or offset differs; a
				// conversion that differs only in its units is ignored and raises no notification.
				if((this.sensorToFinalConversion == null && value != null)
					|| (this.sensorToFinalConversion != null && value == null)
					|| (this.sensorToFinalConversion != null && value != null && (this.sensorToFinalConversion.Factor != value.Factor || this.sensorToFinalConversion.Offset != value.Offset)))
				{
					this.Set<UnitConversion>(() => this.SensorToFinalConversion,
						ref this.sensorToFinalConversion,
						value);
					
					// Do not update measurement values, since that could cause a Measurement to be missed
					//  when saving streaming data to a logging file. The getter that uses this property
					//  internally will convert with it as necessary.
				}
			}
		}

		/// <summary>
		/// Converts a raw reading in two steps. First it moves the reading into the channel unit,
		/// when the units differ and the conversion graph has a path. Then it applies the process
		/// factor and offset. As a side effect it records the combined conversion in
		/// SensorToFinalConversion.
		/// </summary>
		private Measurement ConvertSensorMeasurement(Measurement sensorMeasurement)
		{
			Measurement updatedMeasurement = sensorMeasurement;

			// happy path: units match
			// when the measurement native unit != channel native unit
			// -> convert measurement native unit to channel native unit (bookkeeping, not in single calc)
			// apply factors/offsets
			// -> convert from channel native unit to channel selected unit
			UnitConversionGraph unitConversionGraph = UnitConversionGraph.Default;
			UnitConversion convMtoN = null;
			UnitConversion convApply = null;

			// If the units differ but no path exists, the reading keeps its own unit and the
			// process step below still runs on it.
			if (Configuration.ChannelUnit != sensorMeasurement.UnitOfMeasure &&
				unitConversionGraph.TryFindConversion(updatedMeasurement.UnitOfMeasure, Configuration.ChannelUnit, out convMtoN))
			{
				updatedMeasurement = updatedMeasurement.Convert(convMtoN);
				convApply = convMtoN;
			}

			// With factor 2 and offset 3, a channel reading of 10 becomes 2 × 10 + 3 = 23; a
			// missing factor or offset defaults to 1 or 0.
			if ((Configuration.ProcessFactor != null) || (Configuration.ProcessOffset != null))
			{
				UnitConversion convProc = new UnitConversion(
					Configuration.ChannelUnit,
					Configuration.ChannelUnit,
					Configuration.ProcessFactor != null ? Configuration.ProcessFactor.Value : 1,
					Configuration.ProcessOffset != null ? Configuration.ProcessOffset.Value : 0);

				updatedMeasurement = updatedMeasurement.Convert(convProc);
				// The recorded conversion covers both steps when a unit change happened, so one
				// conversion maps raw values to final ones.
				convApply = convMtoN != null ? convMtoN.Chain(convProc) : convProc;
			}

			if (convApply != null)
			{
				this.SensorToFinalConversion = convApply;
			}
			else
			{
				// With no unit change and no process values, an identity conversion in the channel
				// unit is stored. The field is assigned directly, so no change notification is
				// raised.
				if (this.SensorToFinalConversion == null ||
					this.SensorToFinalConversion.Factor != 1 ||
					this.SensorToFinalConversion.Offset != 0)
				{
					sensorToFinalConversion = new UnitConversion(
										Configuration.ChannelUnit,
										Configuration.ChannelUnit,
										1, 0);
				}
			}

			return updatedMeasurement;
		}

		/// <summary>
		/// Runs on the source's event for each batch. Conversion, tare capture, min and max
		/// tracking and alarm updates all happen under processLock, so a factor or offset changed
		/// from the UI cannot interleave with them. Subscribers are notified after the lock is
		/// released.
		/// </summary>
		private void StreamingSensor_MeasurementsAvailable(object sender, MeasurementsAvailableEventArgs e)
		{
			// Process measurements
			Measurement lowest = null, highest = null;
			IEnumerable<Measurement> measurements;
			
			UnitConversion tareConversion;

			// protect the processing phase for async update when factor/offset is changed in runtime ui
			lock (this.Configuration.processLock)
			{
				// ToList converts the batch exactly once inside the lock; a lazy query would rerun
				// ConvertSensorMeasurement whenever the result was enumerated later, including by
				// subscribers outside the lock.
				measurements = e.Measurements.Select(m =>
				{
					return this.ConvertSensorMeasurement(m);
				}).ToList();

				// if tare was requested then get the first measurement that we processed and reset the request
				if (this.tareRequested && measurements.Any())
				{
					this.TareMeasurement = measurements.First();
					this.tareRequested = false;
				}

				tareConversion = null;
				if (this.TareMeasurement != null)
				{
					// User alarms compare against tared values: with a tare of 5, a reading of 12
					// reaches them as 7. Overload alarms always get the untared reading.
					tareConversion = new UnitConversion(
						Configuration.ChannelUnit,
						Configuration.ChannelUnit,
						1, -this.TareMeasurement.Value);
				}

				  foreach (var measurement in measurements)
				{
					if (lowest == null || lowest.Value > measurement.Value)
					{
						lowest = measurement;
					}

					if (highest == null || highest.Value < measurement.Value)
					{
						highest = measurement;
					}

					if (this.Configuration.OverloadAlarmHigh != null)
					{
						this.Configuration.OverloadAlarmHigh.UpdateAlarm(measurement);
					}

					if (this.Configuration.OverloadAlarmLow != null)
					{
						this.Configuration.OverloadAlarmLow.UpdateAlarm(measurement);
					}

					foreach (var alarm in this.Configuration.Alarms)
					{
						if (tareConversion != null)
						{
							alarm.UpdateAlarm(measurement.Convert(tareConversion));
						}
						else
						{
							alarm.UpdateAlarm(measurement);
						}
					}
				}

				// Lowest and highest only widen; a batch whose extremes fall inside the current
				// range leaves them unchanged.
				if(this.LowestMeasurement == null || (lowest != null && lowest.Value < this.LowestMeasurement.Value))
				{
					this.LowestMeasurement = lowest;
				}

				if(this.HighestMeasurement == null || (highest != null && highest.Value > this.HighestMeasurement.Value))
				{
					this.HighestMeasurement = highest;
				}

				// ignore the undone tare here. the next regular measurement will adjust the displayed
				// measurement units again.
				this.LastMeasurement = measurements.LastOrDefault();
			}

			// Report new measurements
			this.OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(measurements));
		}

		/// <summary>
		/// For sensors with a calibrated range, sets the overload alarms at 10% of the span beyond
		/// each end and copies the calibrated decimal places. For example, a range of 20 to 100
		/// spans 80, giving a high alarm at 108 and a low alarm at 12. A range starting at exactly
		/// zero gets no low alarm unless a type-specific rule below sets one.
		/// </summary>
		private void InitializeCalibratedSensor()
		{
			ICalibratedRange calSensor = this.sensor as ICalibratedRange;
			
			if(calSensor != null)
			{
				double range = calSensor.HighRange - calSensor.LowRange;
				// Allow measurements up to 10% above the configured range to show for debugging purposes.
				// Overload alarm values are in aggregate units, so no need to convert
				Configuration.SensorOverloadAlarmHigh = new ChannelAlarm()
				{
					Title = "Overload High",
					AlarmUnit = calSensor.UnitOfMeasure,
					TriggerValue = calSensor.HighRange + 0.1 * range,
					IsLatchingAlarm = true,
					ColorDescription = "Red",
					IsEnabled = true
				};
				Configuration.NumberOfDecimalPlaces = calSensor.CalibratedDecimalPlaces;

				// A nonzero low end gets a plain low alarm; a zero low end falls through to the
				// type checks, where each match overwrites the previous low alarm.
				if (calSensor.LowRange != 0)
				{
					// Allow measurements down to 10% below the configured range to show for debugging purposes.
					Configuration.SensorOverloadAlarmLow = new ChannelAlarm()
					{
						Title = "Overload Low",
						IsLowAlarm = true,
						AlarmUnit = calSensor.UnitOfMeasure,
						TriggerValue = calSensor.LowRange - 0.1 * range,
						IsLatchingAlarm = true,
						ColorDescription = "Red",
						IsEnabled = true
					};
				}
				else
				{
					// For PX409-USB we do not know what calibration was performed in the
					// factory. We assume that the overload will be set to be symmetric around zero.
					var px409Sensor = this.sensor as PX409HighSpeedUsbSensorD2xx;
					// Only a differential reference gets a low alarm, mirrored around zero: for a
					// range of 0 to 100 it sits at -110.
					if ((px409Sensor != null) &&
						(px409Sensor.PressureReference == PressureReferenceType.Differential))
					{
						Configuration.SensorOverloadAlarmLow = new ChannelAlarm()
						{
							Title = "Overload Low",
							IsLowAlarm = true,
							AlarmUnit = calSensor.UnitOfMeasure,
							TriggerValue = -(calSensor.HighRange + 0.1 * range),
							IsLatchingAlarm = true,
							ColorDescription = "Red",
							IsEnabled = true
						};
					}
					
					var px409Sensor_v1 = this.sensor as PX409UsbSensorD2xx;
					if ((px409Sensor_v1 != null) &&
						(px409Sensor_v1.PressureReference == PressureReferenceType.Differential))
					{
						Configuration.SensorOverloadAlarmLow = new ChannelAlarm()
						{
							Title = "Overload Low",
							IsLowAlarm = true,
							AlarmUnit = calSensor.UnitOfMeasure,
							TriggerValue = -(calSensor.HighRange + 0.1 * range),
							IsLatchingAlarm = true,
							ColorDescription = "Red",
							IsEnabled = true
						};
					}
					
					var lc411Sensor = this.sensor as LC411HighSpeedUsbSensorD2xx;
					if (lc411Sensor != null)
					{
						Configuration.SensorOverloadAlarmLow = new ChannelAlarm()
						{
							Title = "Overload Low",
							IsLowAlarm = true,
							AlarmUnit = calSensor.UnitOfMeasure,
							TriggerValue = -(calSensor.HighRange + 0.1 * range),
							IsLatchingAlarm = true,
							ColorDescription = "Red",
							IsEnabled = true
						};
					}

					var ilSensor = this.sensor as UsbInlineLoadSensorD2xx;
					if(ilSensor != null)
					{
						Configuration.SensorOverloadAlarmLow = new ChannelAlarm()
						{
							Title = "Overload Low",
							IsLowAlarm = true,
							AlarmUnit = calSensor.UnitOfMeasure,
							TriggerValue = -(calSensor.HighRange + 0.1 * range),
							IsLatchingAlarm = true,
							ColorDescription = "Red",
							IsEnabled = true
						};
					}

					var iSensor = this.sensor as UsbInlinePressureSensorD2xx;
					if(iSensor != null)
					{
						Configuration.SensorOverloadAlarmLow = new ChannelAlarm()
						{
							Title = "Overload Low",
							IsLowAlarm = true,
							AlarmUnit = calSensor.UnitOfMeasure,
							TriggerValue = -(calSensor.HighRange + 0.1 * range),
							IsLatchingAlarm = true,
							ColorDescription = "Red",
							IsEnabled = true
						};
					}

					var px51Sensor = this.sensor as PX51HighSpeedUsbSensorD2xx;
					if(px51Sensor != null)
					{
						Configuration.SensorOverloadAlarmLow = new ChannelAlarm()
						{
							Title = "Overload Low",
							IsLowAlarm = true,
							AlarmUnit = calSensor.UnitOfMeasure,
							TriggerValue = -(calSensor.HighRange + 0.1 * range),
							IsLatchingAlarm = true,
							ColorDescription = "Red",
							IsEnabled = true
						};
					}

					// Saturation alarms lie symmetric around zero at the saturation count
					var usbInline = this.sensor as UsbInlineSensorD2xx;
					// These sensors replace both alarms with saturation alarms. Each is found by
					// mapping ±SaturationAlarmCounts through the line fixed by the user zero and
					// full-scale counts and outputs. For example, outputs 0 to 100 over counts 0
					// to 1000 give a slope of 0.1 and an offset of 0.
					if(usbInline != null)
					{
						double slope = ((usbInline.UserSensorHighOutputScaleValue - usbInline.UserSensorLowOutputScaleValue) /
							(usbInline.UserFullScaleOutputCounts - usbInline.UserZeroScaleOutputCounts));
						double offset = usbInline.UserSensorLowOutputScaleValue - (slope * usbInline.UserZeroScaleOutputCounts);

						double highAlarm = slope * UsbInlineSensorD2xx.SaturationAlarmCounts + offset;
						double lowAlarm = slope * UsbInlineSensorD2xx.SaturationAlarmCounts * -1 + offset;

						Configuration.SensorOverloadAlarmHigh = new ChannelAlarm()
						{
							Title = "Saturation Alarm High",
							IsLowAlarm = false,
							AlarmUnit = calSensor.UnitOfMeasure,
							TriggerValue = highAlarm,
							IsLatchingAlarm = true,
							ColorDescription = "Red",
							IsEnabled = true
						};

						Configuration.SensorOverloadAlarmLow = new ChannelAlarm()
						{
							Title = "Saturation Alarm Low",
							IsLowAlarm = true,
							AlarmUnit = calSensor.UnitOfMeasure,
							TriggerValue = lowAlarm,
							IsLatchingAlarm = true,
							ColorDescription = "Red",
							IsEnabled = true
						};
						
					}
				}
			}
		}

        /// <summary>
        /// Keeps the channel in step with edits made directly on the configuration. Factor and
        /// offset changes take processLock, so they do not land halfway through a batch being
        /// processed. A unit change rescales the stored measurements.
        /// </summary>
        protected override void Configuration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PollingRate")
            {
                this.PollingRate = this.Configuration.PollingRate;
            }
            else if (e.PropertyName == "ProcessOffset")
            {
                // Checks whether this change arrived while a call with "ChannelUnit" in its
                // current stack trace is running. In that case only the field is copied: the
                // stored measurements are not rescaled, no notification is raised, and nothing is
                // written back.
                if (Environment.StackTrace.Contains("ChannelUnit") == false)
                {
                    lock (this.Configuration.processLock)
                    {
                        this.ProcessOffset = this.Configuration.ProcessOffset;
                    }
                }
                else
                {
                    this.processOffset = this.Configuration.ProcessOffset;
                }
            }
            else if (e.PropertyName == "ProcessFactor")
            {
                if (Environment.StackTrace.Contains("ChannelUnit") == false)
                {
                    lock (this.Configuration.processLock)
                    {
                        this.ProcessFactor = this.Configuration.ProcessFactor;
                    }
                }
                else
                {
                    this.processFactor = this.Configuration.ProcessFactor;
                }
            }
            else if (e.PropertyName == "ChannelUnit")
            {
                // Passes the channel's current factor and offset so they can be stripped before
                // the unit change and applied again after it.
                UpdateMeasurementUnitWithProcessValues(this.Configuration.ChannelUnit, ProcessFactor, ProcessOffset);
            }
        }

        /// <summary>
        /// Rescales the last, highest, lowest and tare measurements to goalUnit. Each one repeats
        /// the same steps on its own unit: the process factor and offset are removed, the unit is
        /// converted when the graph has a path, and the process values are applied again. With both
        /// values null, only the unit conversion happens.
        /// </summary>
        private void UpdateMeasurementUnitWithProcessValues(
			EngineeringUnit goalUnit,
			double? factor,
			double? offset)
		{
			if(this.LastMeasurement != null)
			{	
				// This is the inverse of the process conversion, so applying it removes the factor
				// and offset; reversing it again gives the forward process conversion.
				UnitConversion processConversion = new UnitConversion(
					this.LastMeasurement.UnitOfMeasure,
					this.LastMeasurement.UnitOfMeasure,
					factor ?? 1,
					offset ?? 0).Reverse();
				
				UnitConversion reverseProcessConversion = processConversion.Reverse();

				Measurement convertedMeasurement = this.LastMeasurement.Convert(processConversion);

				UnitConversion temp;
				if(UnitConversionGraph.Default.TryFindConversion(this.LastMeasurement.UnitOfMeasure, goalUnit, out temp))
				{
					convertedMeasurement = convertedMeasurement.Convert(temp);

					// After chaining with the unit conversion, the factor is divided by the unit
					// factor and the unit offset is subtracted. This takes the unit step back out,
					// because the measurement has already been converted once above.
					reverseProcessConversion = reverseProcessConversion.Chain(temp);
					reverseProcessConversion = new UnitConversion(
						reverseProcessConversion.StartUnit,
						reverseProcessConversion.GoalUnit,
						reverseProcessConversion.Factor / temp.Factor,
						reverseProcessConversion.Offset - temp.Offset);
				}

				// A factor reapplies the full process conversion; an offset alone reapplies only
				// the offset with factor 1.
				if(factor != null)
				{
					convertedMeasurement = convertedMeasurement.Convert(reverseProcessConversion);
				}
				else if(offset != null)
				{
					convertedMeasurement = convertedMeasurement.Convert(new UnitConversion(
						convertedMeasurement.UnitOfMeasure, convertedMeasurement.UnitOfMeasure,
						1, reverseProcessConversion.Offset));
				}

				this.LastMeasurement = convertedMeasurement;
			}

			// Same steps as above, applied to the highest measurement in its own unit.
			if(this.HighestMeasurement != null)
			{
				UnitConversion processConversion = new UnitConversion(
					this.HighestMeasurement.UnitOfMeasure,
					this.HighestMeasurement.UnitOfMeasure,
					factor ?? 1,
					offset ?? 0).Reverse();

				UnitConversion reverseProcessConversion = processConversion.Reverse();

				Measurement convertedMeasurement = this.HighestMeasurement.Convert(processConversion);

				UnitConversion temp;
				if(UnitConversionGraph.Default.TryFindConversion(this.HighestMeasurement.UnitOfMeasure, goalUnit, out temp))
				{
					convertedMeasurement = convertedMeasurement.Convert(temp);

					reverseProcessConversion = reverseProcessConversion.Chain(temp);
					reverseProcessConversion = new UnitConversion(
						reverseProcessConversion.StartUnit,
						reverseProcessConversion.GoalUnit,
						reverseProcessConversion.Factor / temp.Factor,
						reverseProcessConversion.Offset - temp.Offset);
				}

				if(factor != null)
				{
					convertedMeasurement = convertedMeasurement.Convert(reverseProcessConversion);
				}
				else if(offset != null)
				{
					convertedMeasurement = convertedMeasurement.Convert(new UnitConversion(
						convertedMeasurement.UnitOfMeasure, convertedMeasurement.UnitOfMeasure,
						1, reverseProcessConversion.Offset));
				}

				this.HighestMeasurement = convertedMeasurement;
			}

			// Same steps, applied to the lowest measurement.
			if(this.LowestMeasurement != null)
			{
				UnitConversion processConversion = new UnitConversion(
					this.LowestMeasurement.UnitOfMeasure,
					this.LowestMeasurement.UnitOfMeasure,
					factor ?? 1,
					offset ?? 0).Reverse();

				UnitConversion reverseProcessConversion = processConversion.Reverse();

				Measurement convertedMeasurement = this.LowestMeasurement.Convert(processConversion);

				UnitConversion temp;
				if(UnitConversionGraph.Default.TryFindConversion(this.LowestMeasurement.UnitOfMeasure, goalUnit, out temp))
				{
					convertedMeasurement = convertedMeasurement.Convert(temp);

					reverseProcessConversion = reverseProcessConversion.Chain(temp);
					reverseProcessConversion = new UnitConversion(
						reverseProcessConversion.StartUnit,
						reverseProcessConversion.GoalUnit,
						reverseProcessConversion.Factor / temp.Factor,
						reverseProcessConversion.Offset - temp.Offset);
				}

				if(factor != null)
				{
					convertedMeasurement = convertedMeasurement.Convert(reverseProcessConversion);
				}
				else if(offset != null)
				{
					convertedMeasurement = convertedMeasurement.Convert(new UnitConversion(
						convertedMeasurement.UnitOfMeasure, convertedMeasurement.UnitOfMeasure,
						1, reverseProcessConversion.Offset));
				}

				this.LowestMeasurement = convertedMeasurement;
			}

			// Same steps, applied to the tare, so the tare stays in the same unit and scale as new
			// readings.
			if(this.TareMeasurement != null)
			{
				UnitConversion processConversion = new UnitConversion(
					this.TareMeasurement.UnitOfMeasure,
					this.TareMeasurement.UnitOfMeasure,
					factor ?? 1,
					offset ?? 0).Reverse();

				UnitConversion reverseProcessConversion = processConversion.Reverse();

				Measurement convertedMeasurement = this.TareMeasurement.Convert(processConversion);

				UnitConversion temp;
				if(UnitConversionGraph.Default.TryFindConversion(this.TareMeasurement.UnitOfMeasure, goalUnit, out temp))
				{
					convertedMeasurement = convertedMeasurement.Convert(temp);

					reverseProcessConversion = reverseProcessConversion.Chain(temp);
					reverseProcessConversion = new UnitConversion(
						reverseProcessConversion.StartUnit,
						reverseProcessConversion.GoalUnit,
						reverseProcessConversion.Factor / temp.Factor,
						reverseProcessConversion.Offset - temp.Offset);
				}
				
				if(factor != null)
				{
					convertedMeasurement = convertedMeasurement.Convert(reverseProcessConversion);
				}
				else if(offset != null)
				{
					convertedMeasurement = convertedMeasurement.Convert(new UnitConversion(
						convertedMeasurement.UnitOfMeasure, convertedMeasurement.UnitOfMeasure,
						1, reverseProcessConversion.Offset));
				}

				this.TareMeasurement = convertedMeasurement;
			}
		}

        /// <summary>
        /// Builds one conversion that removes the old factor and offset, then applies the new ones,
        /// and uses it on each stored measurement that is not null. For example, with an old factor
        /// of 2 and offset of 3, a stored value of 23 goes back to 10; a new factor of 4 and offset
        /// of 0 then give 40.
        /// </summary>
        private void UpdateMeasurementValues(
			double? oldFactor, double? oldOffset,
			double? newFactor, double? newOffset)
		{
			// Undo the old factor/offset and apply the new ones.
			UnitConversion conversion = new UnitConversion(this.Configuration.ChannelUnit,
				this.Configuration.ChannelUnit, oldFactor ?? 1, oldOffset ?? 0).Reverse()
				.Chain(new UnitConversion(this.Configuration.ChannelUnit,
				this.Configuration.ChannelUnit, newFactor ?? 1, newOffset ?? 0));
			
			if(this.LastMeasurement != null)
			{
				this.LastMeasurement = this.LastMeasurement.Convert(conversion);
			}
			if(this.HighestMeasurement != null)
			{
				this.HighestMeasurement = this.HighestMeasurement.Convert(conversion);
			}
			if(this.LowestMeasurement != null)
			{
				this.LowestMeasurement = this.LowestMeasurement.Convert(conversion);
			}
			if(this.TareMeasurement != null)
			{
				this.TareMeasurement = this.TareMeasurement.Convert(conversion);
			}
		}
	}
}
