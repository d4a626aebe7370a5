/*
 * Edits an LC411 high-speed USB sensor's settings through an editable copy of a snapshot read from
 * the sensor, and writes back only the fields that differ. The view model keeps
 * originalConfiguration as the last values read and Configuration as the copy bound for editing,
 * and the apply command is enabled only while the two are unequal. Applying pauses the sensor's
 * channel and any running chart, writes the changes and rereads the sensor to refresh both
 * objects, then resumes what it paused. The nested LC411SensorConfiguration also supplies static
 * lists of the allowed values for each setting.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Desktop.ViewModels;
using Peldenor.Cake.Properties;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Peldenor.Cake.Desktop.ViewModels
{
	public class LC411HighSpeedUsbConfigurationViewModel : ViewModelBase
	{
		private LC411HighSpeedUsbSensorD2xx sensor;
		/// <summary>
		/// Values as last read from the sensor; ApplyChangesToSensor diffs against it, and it is
		/// replaced after each apply.
		/// </summary>
		private LC411SensorConfiguration originalConfiguration;
		private LC411SensorConfiguration configuration;

		public LC411HighSpeedUsbConfigurationViewModel( LC411HighSpeedUsbSensorD2xx sensor )
		{
			this.sensor = sensor;
			this.originalConfiguration = LC411SensorConfiguration.ReadFromSensor( sensor );
			// Editing works on a copy so the snapshot stays intact for comparison and reset.
			this.Configuration = this.originalConfiguration.Copy();

			this.ReloadSensorSettingsCommand = new RelayCommand( ReloadFromSensor_Executed );
			this.ApplySensorSettingsCommand = new RelayCommand( ApplySensorSettings_Executed, ApplySensorSettings_CanExecute );
		}

		public LC411SensorConfiguration Configuration
		{
			get { return configuration; }
			private set { Set( () => this.Configuration, ref this.configuration, value ); }
		}

		public System.Windows.Input.ICommand ReloadSensorSettingsCommand
		{
			get; private set;
		}

		public System.Windows.Input.ICommand ApplySensorSettingsCommand
		{
			get; private set;
		}

		private void ReloadFromSensor_Executed()
		{
			// Discards edits by copying the cached snapshot again; the sensor itself is not
			// queried.
			this.Configuration = this.originalConfiguration.Copy();
		}

		private void ApplySensorSettings_Executed()
		{
			// Returns without prompting when nothing differs, even if Execute is called directly.
			if ( !this.originalConfiguration.Equals( this.Configuration ) )
			{
				var result = MessageBox.Show( "This will temporarally interrupt any monitoring, logging, or charting that is using this sensor.\r\n\r\nDo you wish to continue?", "Interupt Sensor Streaming", MessageBoxButton.YesNo, MessageBoxImage.Exclamation );
				if ( result == MessageBoxResult.Yes )
				{
					var channelManager = ServiceLocator.Current.GetInstance<ChannelManager>();
					var chartingVm = ServiceLocator.Current.GetInstance<ChannelChartViewModel>();

					bool chartRunning = false;
					// Only the first channel bound to this exact sensor instance, compared by
					// reference, is paused.
					SensorChannel channel = channelManager.Channels.FirstOrDefault( c => c.Sensor == this.sensor );
					if ( channel != null )
					{
						channel.StopListening();

						// Charting is stopped only when a channel was found, and chartRunning
						// records that this method stopped it so that only that case is restarted
						// below.
						if ( chartingVm.IsCharting && chartingVm.StopChartingCommand.CanExecute( null ) )
						{
							chartingVm.StopChartingCommand.Execute( null );
							chartRunning = true;
						}
					}

					// Must run before originalConfiguration is replaced, because it writes only
					// the fields that differ from that snapshot.
					this.Configuration.ApplyChangesToSensor( this.originalConfiguration, this.sensor );
					// Rereading stores what the sensor now reports, so the snapshot and editable
					// copy match again and the apply command disables.
					this.originalConfiguration = LC411SensorConfiguration.ReadFromSensor( this.sensor );
					this.Configuration = this.originalConfiguration.Copy();

					if ( channel != null )
					{
						channel.StartListening();

						// Tell the charting we should start again....
						if ( chartingVm != null && chartRunning )
						{
							chartingVm.StartChartingCommand.Execute( null );
						}
					}
				}
			}
		}

		private bool ApplySensorSettings_CanExecute()
		{
			// Uses the typed Equals, which compares all six settings.
			return !this.originalConfiguration.Equals( this.Configuration );
		}

		/// <summary>
		/// Settings object with per-field value equality, so two configurations compare by content
		/// rather than by reference.
		/// </summary>
		public class LC411SensorConfiguration
		{
			/// <summary>
			/// "OFF" mapped to 0, then 2 through 255 from Enumerable.Range(2, 254), 255 entries in
			/// all; there is no entry for 1.
			/// </summary>
			private static readonly List<KeyValuePair<string, int>> validIirFilterValues;
			/// <summary>
			/// "OFF" mapped to 0, then 2 through 63, 63 entries in all; again there is no entry for
			/// 1.
			/// </summary>
			private static readonly List<KeyValuePair<string, int>> validMovingAverageFilterValues;
			/// <summary>
			/// "OFF" mapped to 0, then 2, 4, 8 and 16.
			/// </summary>
			private static readonly List<KeyValuePair<string, int>> validBoxcarFilterValues;
			/// <summary>
			/// One entry per public static field of PX409HighSpeedSampleRate, labelled with the
			/// resource string named "SampleRate_" plus the field name.
			/// </summary>
			private static readonly List<KeyValuePair<string, PX409HighSpeedSampleRate>> validSampleRateValues;
			/// <summary>
			/// One entry per public static field of ShuntType, labelled with the field name itself.
			/// </summary>
			private static readonly List<KeyValuePair<string, ShuntType>> validShuntTypeValues;
			/// <summary>
			/// Byte values 1 through 32.
			/// </summary>
			private static readonly List<byte> validLatencyTimeoutValues;

			public IEnumerable<KeyValuePair<string, int>> ValidIirFilterValues
			{
				get { return validIirFilterValues; }
			}

			public IEnumerable<KeyValuePair<string, int>> ValidMovingAverageFilterValues
			{
				get { return validMovingAverageFilterValues; }
			}

			public IEnumerable<KeyValuePair<string, int>> ValidBoxcarFilterValues
			{
				get { return validBoxcarFilterValues; }
			}

			public List<KeyValuePair<string, PX409HighSpeedSampleRate>> ValidSampleRateValues
			{
				get { return validSampleRateValues; }
			}

			public List<KeyValuePair<string, ShuntType>> ValidShuntTypeValues
			{
				get { return validShuntTypeValues; }
			}

			public List<byte> ValidLatencyTimeoutValues
			{
				get { return validLatencyTimeoutValues; }
			}

			/// <summary>
			/// Runs once, before the type is first used, so every instance exposes the same shared
			/// lists.
			/// </summary>
			static LC411SensorConfiguration()
			{
				// Build out our IIR Filter values data source
				validIirFilterValues = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>( "OFF", 0 ) }.Concat(
					Enumerable.Range( 2, 254 ).Select( i => new KeyValuePair<string, int>( i.ToString(), i ) ) ).ToList();

				// Build out our Moving Average Filter values data source
				validMovingAverageFilterValues = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>( "OFF", 0 ) }.Concat(
					Enumerable.Range( 2, 62 ).Select( i => new KeyValuePair<string, int>( i.ToString(), i ) ) ).ToList();

				// Build out our Boxcar Filter values data source
				validBoxcarFilterValues = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>( "OFF", 0 ) }.Concat(
					new int[] { 2, 4, 8, 16 }.Select( i => new KeyValuePair<string, int>( i.ToString(), i ) ) ).ToList();

				// Build out sample rate values data source
				validSampleRateValues = typeof( PX409HighSpeedSampleRate ).GetFields( BindingFlags.Public | BindingFlags.Static )
					.Select( fi => new KeyValuePair<string, PX409HighSpeedSampleRate>( Resources.ResourceManager.GetString( "SampleRate_" + fi.Name ), (PX409HighSpeedSampleRate) fi.GetValue( null ) ) ).ToList();

				// Build out shunt type values data source
				validShuntTypeValues = typeof( ShuntType ).GetFields( BindingFlags.Public | BindingFlags.Static )
					.Select( fi => new KeyValuePair<string, ShuntType>( fi.Name, (ShuntType) fi.GetValue( null ) ) ).ToList();

				// Build out Latency Timeout values data source
				validLatencyTimeoutValues = Enumerable.Range( 1, 32 ).Select( r => (byte) r ).ToList();
			}

			#region Public Properties

			/// <summary>
			/// Holds the UI value, in which 0 means OFF after ReadFromSensor's conversion.
			/// </summary>
			public int MovingAverageFilter { get; set; }

			public int IirFilter { get; set; }

			public int BoxcarFilter { get; set; }

			public PX409HighSpeedSampleRate SampleRate { get; set; }

			public ShuntType ShuntType { get; set; }

			public byte LatencyTimeout { get; set; }

			#endregion // Public Properties

			#region Methods

			/// <summary>
			/// Builds a snapshot from the sensor's current property values.
			/// </summary>
			public static LC411SensorConfiguration ReadFromSensor( LC411HighSpeedUsbSensorD2xx sensor )
			{
				LC411SensorConfiguration config = new LC411SensorConfiguration()
				{
					MovingAverageFilter = sensor.MovingAverageFilterValue,
					IirFilter = sensor.IirFilterValue,
					BoxcarFilter = sensor.BoxcarFilterValue,
					SampleRate = sensor.SampleRate,
					ShuntType = sensor.ShuntType,
					LatencyTimeout = sensor.LatencyTimeout
				};

				// Need to convert a value of 1 to 0 for our User Interface
				if ( config.MovingAverageFilter == 1 ) config.MovingAverageFilter = 0;
				// Example: a sensor reporting an IIR value of 1 yields IirFilter 0, which selects
				// "OFF"; a 1 would match no entry, since each filter list jumps from OFF straight
				// to 2.
				if ( config.IirFilter == 1 ) config.IirFilter = 0;
				if ( config.BoxcarFilter == 1 ) config.BoxcarFilter = 0;

				return config;
			}

			/// <summary>
			/// Writes a setting only if it differs from original, so unchanged settings are never
			/// sent; if only LatencyTimeout moved from 16 to 8, that is the one property set on the
			/// sensor.
			/// </summary>
			public void ApplyChangesToSensor( LC411SensorConfiguration original, LC411HighSpeedUsbSensorD2xx sensor )
			{
				if ( !this.MovingAverageFilter.Equals( original.MovingAverageFilter ) )
					sensor.MovingAverageFilterValue = this.MovingAverageFilter;

				if ( !this.IirFilter.Equals( original.IirFilter ) )
					sensor.IirFilterValue = this.IirFilter;

				if ( !this.BoxcarFilter.Equals( original.BoxcarFilter ) )
					sensor.BoxcarFilterValue = this.BoxcarFilter;

				if ( !this.SampleRate.Equals( original.SampleRate ) )
					sensor.SampleRate = this.SampleRate;

				if ( !this.ShuntType.Equals( original.ShuntType ) )
					sensor.ShuntType = this.ShuntType;

				if ( !this.LatencyTimeout.Equals( original.LatencyTimeout ) )
					sensor.LatencyTimeout = this.LatencyTimeout;
			}

			public LC411SensorConfiguration Copy()
			{
				// MemberwiseClone copies each field, so the int and byte settings of the copy are
				// independent of the source.
				return this.MemberwiseClone() as LC411SensorConfiguration;
			}

			/// <summary>
			/// A null argument yields false; otherwise all six settings must match.
			/// </summary>
			public bool Equals( LC411SensorConfiguration other )
			{
				if ( other != null )
				{
					if ( this.MovingAverageFilter.Equals( other.MovingAverageFilter ) &&
						this.IirFilter.Equals( other.IirFilter ) &&
						this.BoxcarFilter.Equals( other.BoxcarFilter ) &&
						this.SampleRate.Equals( other.SampleRate ) &&
						this.ShuntType.Equals( other.ShuntType ) &&
						this.LatencyTimeout.Equals( other.LatencyTimeout ) )
					{
						return true;
					}
				}

				return false;
			}

			public override bool Equals( object obj )
			{
				LC411SensorConfiguration other = obj as LC411SensorConfiguration;
				if ( other != null )
				{
					return Equals( other );
				}

				// Objects that are not configurations fall back to Object's reference equality.
				return base.Equals( obj );
			}

			/// <summary>
			/// Each step computes result * 14 + hash over the same six fields Equals compares, so
			/// equal configurations hash alike; for example, MovingAverageFilter 0 takes the seed
			/// 37 to 37 + 481 + 0 = 518.
			/// </summary>
			public override int GetHashCode()
			{
				const int prime = 37;
				int result = prime;

				result += result * 13 + this.MovingAverageFilter.GetHashCode();
				result += result * 13 + this.IirFilter.GetHashCode();
				result += result * 13 + this.BoxcarFilter.GetHashCode();
				result += result * 13 + this.SampleRate.GetHashCode();
				result += result * 13 + this.ShuntType.GetHashCode();
				result += result * 13 + this.LatencyTimeout.GetHashCode();

				return result;
			}

			#endregion // Methods 
		}
	} // class LC411HighSpeedUsbConfigurationViewModel
} // namespace Peldenor.Cake.Desktop.ViewModels
