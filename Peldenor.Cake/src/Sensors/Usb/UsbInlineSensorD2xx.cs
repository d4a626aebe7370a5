/*
 * Drives a USB inline load, torque or pressure probe over an FTDI serial port, using a line-based
 * text command protocol plus a binary streaming mode. Each property getter fills a nullable cache
 * field on first use by sending one query (ENQ, SNR, RATE, UGAIN and so on), parsing a "NAME =
 * value" reply and returning the cached value. A write method sends the command with its argument
 * and caches the value parsed from the reply, not the argument. Exchanges generally drain pending
 * input with ReadExisting, write the command, read the reply lines and then read through the '>'
 * prompt. Initialize has to run first; it syncs with the prompt and reads the settings into the
 * caches. StartStreaming runs a background thread that sends PC, decodes 0xAA 0x3B float packets
 * and raises MeasurementsAvailable; while it runs, many query methods throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using Peldenor.Cake.Measures;
using Peldenor.IO.D2xx;

namespace Peldenor.Cake.Sensors.Usb
{
	[UsbDescription("USBINF")]
	public class UsbInlineSensorD2xx : UsbSensorBaseD2xx, IFirmwareDescription, IStreamMeasurements, ICalibratedRange
	{
		/// <summary>
		/// Math.Floor drops the fraction and the cast keeps the integer, so the field holds
		/// 7549747.
		/// </summary>
		public static readonly int SaturationAlarmCounts = (int)Math.Floor(7549747.2);

		/// <summary>
		/// Every command reply ends with this prompt. Each exchange reads through it with ReadTo,
		/// so the prompt is consumed and the reply to the next command starts on a fresh line;
		/// Initialize also waits on it to learn that the probe is answering text commands.
		/// </summary>
		private const string UserPrompt = ">";
		private const string IdPrefix = "USBH Inline";


		/// <summary>
		/// Maps the unit text the device prints after a reading, or in its ENQ and UUNITS replies,
		/// to an EngineeringUnit. Lookups use the default ordinal, case-sensitive comparer, so the
		/// text must match exactly; only the P reply is trimmed before lookup. WriteUserSensorUnits
		/// walks this table backwards to find the text for a unit.
		/// </summary>
		private static readonly Dictionary<string, EngineeringUnit> loadUnitsMapping = new Dictionary<string, EngineeringUnit> 
		{
			{ "", EngineeringUnit.Unknown},
			{ "lb", EngineeringUnit.Pound},
			{ "oz", EngineeringUnit.Ounce},
			{ "N", EngineeringUnit.Newton},
			{ "kN", EngineeringUnit.Kilonewton},
			{ "g", EngineeringUnit.Gram},
			{ "kg", EngineeringUnit.Kilogram},
			{ "MT", EngineeringUnit.MetricTonne},
		};

		/// <summary>
		/// Same role as the load table for torque units. It is always tried after the load table,
		/// so a string present in both would resolve to the load entry.
		/// </summary>
		private static readonly Dictionary<string, EngineeringUnit> torqueUnitsMapping = new Dictionary<string, EngineeringUnit> 
		{
			{ "", EngineeringUnit.Unknown},

			{"in-lb", EngineeringUnit.PoundInch},
			{"in-oz", EngineeringUnit.OunceInch},
			{"N-m", EngineeringUnit.NewtonMeter},
		};

		/// <summary>
		/// Pressure unit text to a unit plus a reference type. Several strings map to the same
		/// pair, such as "PSIG" and "PSI G", and bare "in-Hg" means absolute while bare "in-H2O"
		/// means gauge, so the reference always comes from this table and is never parsed from the
		/// text. It is tried last, after the load and torque tables, and UserSensorIsPressureUnit
		/// uses the unit half of its entries to decide whether the configured unit is a pressure
		/// unit.
		/// </summary>
		private static readonly Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>> pressureUnitsMapping = new Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>>
		{
			{ "", Tuple.Create(EngineeringUnit.Unknown, PressureReferenceType.Unknown) },

			// Custom Pressure units reference PressureReferenceType
			{ "PSIG", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Gauge) },
			{ "PSI G", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Gauge) },
			{ "PSIA", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Absolute) },
			{ "PSI A", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Absolute) },
			{ "PSI D", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Differential) },
			{ "PSI V", Tuple.Create(EngineeringUnit.Psi, PressureReferenceType.Vacuum) },
			{ "in-H2O", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Gauge) },
			{"in-H2O G", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Gauge)},
			{"in-H2O A", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Absolute)},
			{"in-H2O V", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Vacuum)},
			{"in-H2O D", Tuple.Create(EngineeringUnit.InchesOfWaterAt4C, PressureReferenceType.Differential)},
			{"in-Hg G", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Gauge)},
			{"in-Hg", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Absolute)},
			{"in-Hg A", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Absolute)},
			{"in-Hg D", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Differential)},
			{"in-Hg V", Tuple.Create(EngineeringUnit.InchesOfMercury, PressureReferenceType.Vacuum)},
			{"bar G", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Gauge)},
			{"bar A", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Absolute)},
			{"bar V", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Vacuum)},
			{"bar D", Tuple.Create(EngineeringUnit.Bar, PressureReferenceType.Differential)},
			{"mb G", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Gauge)},
			{"mb A", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Absolute)},
			{"mb V", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Vacuum)},
			{"mb D", Tuple.Create(EngineeringUnit.Millibar, PressureReferenceType.Differential)},
			{"hPa G", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Gauge)},
			{"hPa A", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Absolute)},
			{"hPa V", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Vacuum)},
			{"hPa D", Tuple.Create(EngineeringUnit.Hectopascal, PressureReferenceType.Differential)},
			{"kPa G", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Gauge)},
			{"kPa A", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Absolute)},
			{"kPa V", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Vacuum)},
			{"kPa D", Tuple.Create(EngineeringUnit.Kilopascal, PressureReferenceType.Differential)},
			{"torr G", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Gauge)},
			{"torr A", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Absolute)},
			{"torr V", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Vacuum)},
			{"torr D", Tuple.Create(EngineeringUnit.Torr, PressureReferenceType.Differential)},
			{"mmHg G", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Gauge)},
			{"mmHg A", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Absolute)},
			{"mmHg V", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Vacuum)},
			{"mmHg D", Tuple.Create(EngineeringUnit.MilimetersOfMercury, PressureReferenceType.Differential)},
			{"ft-H2O G", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Gauge)},
			{"ft-H2O A", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Absolute)},
			{"ft-H2O V", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Vacuum)},
			{"ft-H2O D", Tuple.Create(EngineeringUnit.FeetOfWaterAt4C, PressureReferenceType.Differential)}
		};

		/// <summary>
		/// Numeric codes sent as the UUNITS argument. WriteUserSensorUnits first finds the unit's
		/// text in the tables above and then looks that text up here. Only the strings listed have
		/// a code; a unit whose matched text is absent here, such as "PSIG", raises
		/// ArgumentException before anything is sent.
		/// </summary>
		private static Dictionary<string, int> unitToCodeMapping = new Dictionary<string, int>
		{
			// Custom Pressure units map to pressure unit codes
			{ "PSI G", 7},
			{ "PSI A", 8},
			{ "PSI D", 9},
			{ "PSI V", 10},
			{"in-H2O", 11},
			{"in-Hg A", 12},
			{"hPa A", 13},
			{"in-H2O D", 14},
			{"bar G", 15},
			{"bar A", 16},
			{"bar D", 17},
			{"bar V", 18},
			{"mb G", 19},
			{"mb A", 20},
			{"mb D", 21},
			{"mb V", 22},
			{"in-H2O A", 23},
			{"in-H2O V", 24},
			{"torr G", 25},
			{"torr A", 26},
			{"torr D", 27},
			{"torr V", 28},
			{"ft-H2O G", 29},
			{"ft-H2O A",30},
			{"ft-H2O D", 31},
			{"ft-H2O V", 32},
			{"kPa G", 33},
			{"kPa A", 34},
			{"kPa D", 35},
			{"kPa V", 36},
			{"hPa G", 37},
			{"hPa D", 38},
			{"hPa V", 39},
			{"in-Hg G", 40},
			{"in-Hg D", 41},
			{"in-Hg V", 42},
			{"mmHg G", 43},
			{"mmHg A", 44},
			{"mmHg D", 45},
			{"mmHg V", 46},

			{"lb", 63},
			{"oz", 64},
			{"N", 65},
			{"kN", 66},
			{"g", 67},
			{"kg", 68},
			{"MT", 69},
			{"in-lb", 82},
			{"in-oz", 83},
			{"N-m", 84},
		};

		/// <summary>
		/// Gain setting to a threshold in the same units as scaleFullScaleOutputMv in
		/// ConfigureUserSensorCalibration. Each value equals 2.048 divided by the key, from 2.048
		/// for key 1 down to 0.016 for key 128. Because values shrink as keys grow, the smallest
		/// key whose value is under the limit is the one whose value sits closest below it.
		/// </summary>
		private static Dictionary<int, double> ValidGainValues = new Dictionary<int, double>
		{
			{128, 128/8000.0}, // x1
			{64 , 128/4000.0}, // x2
			{32 , 128/2000.0}, // x4
			{16 , 128/1000.0}, // x8
			{8  , 128/ 500.0}, // x16
			{4  , 128/ 250.0}, // x32
			{2  , 128/ 125.0}, // x64
			{1  , 128/  62.5}, // x128
		};

		/// <summary>
		/// Caches for device values. Null, or an empty string for the text fields, means not yet
		/// read, and the matching getter then queries the device. The Read and Write methods fill
		/// them and no code here sets them back to null, so a value changed on the device by other
		/// means stays stale in this object.
		/// </summary>
		private string firmwareName;
		private string firmwareVersion;
		private string calibratedRange;
		private EngineeringUnit? unitOfMeasure;
		private PressureReferenceType? pressureReferenceType;
		private double? lowRange;
		private double? highRange;
		private string serialNumber;
		private int? calibratedDecimalPlaces;
		private int? factoryZeroScaleRaw;
		private int? factoryFullScaleRaw;
		/// <summary>
		/// Starts at 128.0 rather than null, so FactoryFullScaleVoltage returns 128.0 without
		/// querying until ReadFactoryCalibration replaces it with 12.848. Initialize runs that
		/// read, so after initialization the value is 12.848.
		/// </summary>
		private double? factoryFullScaleVoltage = 128.0;
		private PX409HighSpeedSampleRate? sampleRate;
		private int? movingAverageFilterValue;
		private int? iirFilterValue;
		private int? boxcarFilterValue;
		private bool? applyUserCalibration;
		private double? userSensorZeroScale;
		private double? userSensorFullScale;
		private EngineeringUnit? userSensorUnits;
		private double? overloadAlarmValue;
		private int? amplifierGain;
		private int? userZeroScaleOutputCounts;
		private int? userFullScaleOutputCounts;
		private double? userLowOutputScaleValue;
		private double? userHighOutputScaleValue;
		private InputPinSetup? inputPinSetup;
		/// <summary>
		/// Stop request for the streaming thread, set by StopStreaming, Dispose and the loop's own
		/// idle check. Being an AutoResetEvent, a WaitOne that sees the signal also clears it.
		/// </summary>
		private AutoResetEvent requestStopStreamingEvent;
		/// <summary>
		/// Signaled while no streaming thread runs. StartStreaming resets it before starting the
		/// thread and the thread sets it in its finally block, so it is signaled again even when
		/// the loop ends through an exception.
		/// </summary>
		private ManualResetEvent notStreamingEvent;
		/// <summary>
		/// The most recently started streaming thread. StopStreaming and Dispose join it; it is not
		/// set back to null after it ends.
		/// </summary>
		private Thread streamingThread;

		public UsbInlineSensorD2xx(FtdiDeviceInfo deviceInfo)
			: base(deviceInfo)
		{
			this.IdentifierPrefix = IdPrefix;

			// Both events exist from construction, so StopStreaming and IsStreaming work before
			// any stream has started; notStreamingEvent starts signaled, so IsStreaming is false
			// until StartStreaming.
			this.requestStopStreamingEvent = new AutoResetEvent(false);
			this.notStreamingEvent = new ManualResetEvent(true);
		}

		/// <summary>
		/// Raised from the streaming thread, not the caller's thread, once per received batch that
		/// yielded at least one value. Handlers run on that background thread.
		/// </summary>
		public event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

		#region Public Properties

		// ENQ - Static Calibration/Configuration Variables (Read Only)
		public string FirmwareName
		{
			get
			{
				// Lazy getter pattern shared by the properties below. When the cache is empty, one
				// query fills it and the cached value is returned; ReadEnq also fills the version,
				// range text, range limits and unit in the same exchange. A query failure
				// propagates as an exception from the getter.
				if (string.IsNullOrEmpty(this.firmwareName))
				{
					this.ReadEnq();
				}

				return this.firmwareName;
			}
		}

		public string FirmwareVersion
		{
			get
			{
				// The overload alarm methods compare this version to choose between the device's
				// OVRALRM value and a locally computed one.
				if (string.IsNullOrEmpty(this.firmwareVersion))
				{
					this.ReadEnq();
				}

				return this.firmwareVersion;
			}
		}

		public string CalibratedRange
		{
			get
			{
				if (string.IsNullOrEmpty(this.calibratedRange))
				{
					this.ReadEnq();
				}

				return this.calibratedRange;
			}
		}

		public EngineeringUnit UnitOfMeasure
		{
			get
			{
				// If the ENQ unit text matched none of the tables, ReadEnq stores
				// default(EngineeringUnit) here rather than throwing.
				if (!this.unitOfMeasure.HasValue)
				{
					this.ReadEnq();
				}

				return this.unitOfMeasure.Value;
			}
		}

		public PressureReferenceType? PressureReference
		{
			get
			{
				// When no reference is cached, UserSensorIsPressureUnit is evaluated, which may
				// itself send UUNITS, and ENQ is sent only for a pressure unit. For a load or
				// torque unit the result is null whatever reference is cached.
				if (!this.pressureReferenceType.HasValue && this.UserSensorIsPressureUnit)
				{
					this.ReadEnq();
				}
				
				if(!this.UserSensorIsPressureUnit)
				{
					return null;
				}

				return this.pressureReferenceType;
			}
		}

		public double LowRange
		{
			get
			{
				// LowRange and HighRange both come from the ENQ range line; their difference is
				// the span used by the overload alarm fallback.
				if (!this.lowRange.HasValue)
				{
					this.ReadEnq();
				}

				return this.lowRange.Value;
			}
		}

		public double HighRange
		{
			get
			{
				if (!this.highRange.HasValue)
				{
					this.ReadEnq();
				}

				return this.highRange.Value;
			}
		}

		public string SerialNumber
		{
			get
			{
				// SNR is sent only while the cached text is null or empty; Initialize fills it.
				if (string.IsNullOrEmpty(this.serialNumber))
				{
					this.ReadSerialNumber();
				}

				return this.serialNumber;
			}
		}

		public int CalibratedDecimalPlaces
		{
			get
			{
				// Initialize does not read this value, so the first access sends a P query, which
				// fails while streaming, and counts digits in the reading it returns.
				if (!this.calibratedDecimalPlaces.HasValue)
				{
					this.ReadCalibratedDecimalPlaces();
				}

				return this.calibratedDecimalPlaces.Value;
			}
		}

		public int FactoryZeroScaleRaw
		{
			get
			{
				if (!this.factoryZeroScaleRaw.HasValue)
				{
					// One ReadFactoryCalibration call fills both raw counts and the voltage. All
					// three feed the ratiometric properties and ConfigureUserSensorCalibration.
					this.ReadFactoryCalibration();
				}

				return this.factoryZeroScaleRaw.Value;
			}
		}

		public int FactoryFullScaleRaw
		{
			get
			{
				if (!this.factoryFullScaleRaw.HasValue)
				{
					this.ReadFactoryCalibration();
				}

				return this.factoryFullScaleRaw.Value;
			}
		}

		public double FactoryFullScaleVoltage
		{
			get
			{
				if (!this.factoryFullScaleVoltage.HasValue)
				{
					this.ReadFactoryCalibration();
				}

				return this.factoryFullScaleVoltage.Value;
			}
		}

		// RATE & Related - Sample Rate Variables/Control (Read/Write)
		public PX409HighSpeedSampleRate SampleRate
		{
			get
			{
				// Initialize caches the rate, so reads are served locally afterwards. The setter
				// always sends RATE and caches the rate the device reports back.
				if (!this.sampleRate.HasValue)
				{
					this.ReadSampleRate();
				}

				return this.sampleRate.Value;
			}

			set
			{
				this.WriteSampleRate(value);
			}
		}

		// Signal Filtering Parameters (Read/Write)
		public int MovingAverageFilterValue
		{
			get
			{
				// The filter getters below follow the same cache-then-query pattern. Their setters
				// send the new value and cache whatever the device echoes, which can differ from
				// the value passed in.
				if (!this.movingAverageFilterValue.HasValue)
				{
					this.ReadMovingAverageFilterValue();
				}

				return this.movingAverageFilterValue.Value;
			}

			set
			{
				this.WriteMovingAverageFilterValue(value);
			}
		}

		public int IirFilterValue
		{
			get
			{
				if (!this.iirFilterValue.HasValue)
				{
					this.ReadIirFilterValue();
				}

				return this.iirFilterValue.Value;
			}

			set
			{
				this.WriteIirFilterValue(value);
			}
		}

		public int BoxcarFilterValue
		{
			get
			{
				if (!this.boxcarFilterValue.HasValue)
				{
					this.ReadBoxcarFilterValue();
				}

				return this.boxcarFilterValue.Value;
			}

			set
			{
				this.WriteBoxcarFilterValue(value);
			}
		}

		// User Calbiration Configuration (Read/Write)
		public bool ApplyUserCalibration
		{
			get
			{
				// ReadApplyUserCalibration sends nothing and stores false, so this getter returns
				// false for every device.
				if (!this.applyUserCalibration.HasValue)
				{
					this.ReadApplyUserCalibration();
				}
	
				return this.applyUserCalibration.Value;
			}

			set
			{
				this.WriteApplyUserCalibration(value);
			}
		}

		public double UserSensorZeroScale
		{
			get
			{
				// URNGL value in engineering units, read and written as invariant-culture text.
				if (!this.userSensorZeroScale.HasValue)
				{
					this.ReadUserSensorZeroScale();
				}

				return this.userSensorZeroScale.Value;
			}

			set
			{
				this.WriteUserSensorZeroScale(value);
			}
		}

		public double UserSensorFullScale
		{
			get
			{
				if (!this.userSensorFullScale.HasValue)
				{
					this.ReadUserSensorFullScale();
				}

				return this.userSensorFullScale.Value;
			}

			set
			{
				this.WriteUserSensorFullScale(value);
			}
		}

		public EngineeringUnit UserSensorUnits
		{
			get
			{
				// Sends UUNITS when uncached. A pressure reply also sets the cached pressure
				// reference as a side effect, which PressureReference then returns.
				if (!this.userSensorUnits.HasValue)
				{
					this.ReadUserSensorUnits();
				}

				return this.userSensorUnits.Value;
			}

			set
			{
				this.WriteUserSensorUnits(value);
			}
		}

		public double OverloadAlarmValue
		{
			get
			{
				// On firmware newer than 1.1.14.1010 this value comes from the device; on older
				// firmware it is 1.1 times the ENQ span, see ReadOverloadAlarmValue.
				if (!this.overloadAlarmValue.HasValue)
				{
					this.ReadOverloadAlarmValue();
				}

				return this.overloadAlarmValue.Value;
			}

			private set
			{
				this.WriteOverloadAlarmValue(value);
			}
		}

		public bool UserSensorIsPressureUnit
		{
			get
			{
				// Compares the configured user unit with the unit half of every pressure table
				// entry. Reading UserSensorUnits may send UUNITS the first time; the streaming
				// loop calls this for each batch and relies on the cached unit, because a query
				// while streaming throws.
				return pressureUnitsMapping.Any(kv => kv.Value.Item1 == this.UserSensorUnits);
			}
		}

		// AGAIN - Amplifier Gain (Read/Write)
		public int AmplifierGain
		{
			get
			{
				if (!this.amplifierGain.HasValue)
				{
					this.ReadAmplifierGain();
				}

				return this.amplifierGain.Value;
			}

			private set
			{
				this.WriteAmplifierGain(value);
			}
		}

		public int UserZeroScaleOutputCounts
		{
			get
			{
				if (!this.userZeroScaleOutputCounts.HasValue)
				{
					this.ReadUserZeroScaleOutputCounts();
				}

				return this.userZeroScaleOutputCounts.Value;
			}

			// The int is widened to double for WriteUserZeroScaleOutputCounts, whose invariant
			// text has no decimal part for a whole number, and the count the device echoes is
			// cached.
			set
			{
				this.WriteUserZeroScaleOutputCounts(value);
			}
		}

		public int UserFullScaleOutputCounts
		{
			get
			{
				if (!this.userFullScaleOutputCounts.HasValue)
				{
					this.ReadUserFullScaleOutputCounts();
				}

				return this.userFullScaleOutputCounts.Value;
			}

			set
			{
				this.WriteUserFullScaleOutputCounts(value);
			}
		}

		public double UserSensorLowOutputScaleValue
		{
			get
			{
				if (!this.userLowOutputScaleValue.HasValue)
				{
					this.ReadUserSensorLowOutputScaleValue();
				}

				return this.userLowOutputScaleValue.Value;
			}

			set
			{
				this.WriteUserSensorLowOutputScaleValue(value);
			}
		}

		public double UserSensorHighOutputScaleValue
		{
			get
			{
				if (!this.userHighOutputScaleValue.HasValue)
				{
					this.ReadUserSensorHighOutputScaleValue();
				}

				return this.userHighOutputScaleValue.Value;
			}

			set
			{
				this.WriteUserSensorHighOutputScaleValue(value);
			}
		}

		public InputPinSetup InputPinSetup
		{ 
			get
			{
				if (!this.inputPinSetup.HasValue)
				{
					// INPUTPN is not part of Initialize, so the first read goes to the device.
					this.ReadInputPinSetupValue();
				}

				return this.inputPinSetup.Value;
			}

			set
			{
				this.WriteInputPinSetupValue(value);
			}
		}

		
		/// <summary>
		/// Converts the user zero-scale counts back to a ratiometric output: counts above factory
		/// zero, divided by the factory slope scaled by AmplifierGain/128, then divided by 4.096.
		/// Example: factory zero 1000, full 129480 and voltage 12.848 give a slope of 10000; gain
		/// 64 gives 5000; a user zero of 11000 gives 10000 / 5000 = 2, and 2 / 4.096 = 0.48828125.
		/// With the same gain in effect this undoes the count formula in
		/// ConfigureUserSensorCalibration.
		/// </summary>
		public double UserSensorZeroScaleRatiometricOutput
		{
			get
			{
				int fsrDelta = this.UserZeroScaleOutputCounts - this.FactoryZeroScaleRaw;

				double factoryFullScaleSlopeMvPerV = (this.FactoryFullScaleRaw - this.FactoryZeroScaleRaw)/this.FactoryFullScaleVoltage;

				double targetFullScaleSlopeMvPerV = factoryFullScaleSlopeMvPerV * this.AmplifierGain / 128;

				double correspondingVoltage = fsrDelta / targetFullScaleSlopeMvPerV;
				correspondingVoltage /= 4.096;				
				return correspondingVoltage;
			}
		}

		
		/// <summary>
		/// Same conversion as the zero-scale property, applied to the user full-scale counts. With
		/// the numbers from that example and a full-scale count of 21000, the delta is 20000, 20000
		/// / 5000 = 4, and 4 / 4.096 = 0.9765625.
		/// </summary>
		public double UserSensorFullScaleRatiometricOutput
		{
			get
			{
				int fsrDelta = this.UserFullScaleOutputCounts;

				fsrDelta -= this.FactoryZeroScaleRaw;

				double factoryFullScaleSlopeMvPerV = (this.FactoryFullScaleRaw - this.FactoryZeroScaleRaw)/this.FactoryFullScaleVoltage;

				double targetFullScaleSlopeMvPerV = factoryFullScaleSlopeMvPerV * this.AmplifierGain / 128;

				double ratiometricOutput = (this.UserFullScaleOutputCounts - this.FactoryZeroScaleRaw)/
					targetFullScaleSlopeMvPerV;
				ratiometricOutput /= 4.096;
				return ratiometricOutput;
			}
		}

		public bool IsStreaming
		{
			// WaitOne(0) tests a ManualResetEvent without changing it, so this reads the flag the
			// streaming thread sets in its finally block.
			get { return !this.notStreamingEvent.WaitOne(0); }
		}

		#endregion

		#region Public Methods

		public override void Initialize()
		{
			// Runs first because every Read method below throws InvalidOperationException unless
			// IsInitialized is already true.
			base.Initialize();

			try
			{
				// When powered on the probe is running the Service Menu so we need to cycle the
				// power. The service menu always runs at 38400 baud so we can check the baudrate
				// and then send the power off code or deal with the situation on subsequent queries.
				this.Device.BaudRate = 38400;
				// Written at 38400 baud; the port goes straight back to 115200, the rate
				// SetupDevice uses for all later exchanges.
				this.Device.Write("3");
				this.Device.BaudRate = 115200;

				// When we open the port the sensor may be in the process of streaming in which
				// case our commands will never be processed, so we need to wait until any partial
				// packet is cleared before looking for the user input prompt.
				int i;
				string response;
				// Up to five rounds of a blank line followed by a read to the prompt, 150 ms
				// apart. The loop leaves early only when a reply starts with "@command
				// unsupported"; otherwise all five rounds run. A timeout on rounds one to four is
				// ignored, and only a timeout on the fifth escapes.
				for (i = 0; i <= 4; i++)
				{
					try
					{
						Thread.Sleep(150);
						this.Device.WriteLine(" ");
						response = this.Device.ReadTo(UserPrompt);

						if (response.StartsWith("@command unsupported"))
						{
							break;
						}
					}
					catch (TimeoutException)
					{
						if (i == 4)
						{
							throw;
						}
					}
				}

				// PS is written as raw text ending in a bare carriage return, then a blank line
				// prompts for '>' so the whole reply to PS lands in response.
				this.Device.Write("PS\r");
				this.Device.WriteLine(" ");
				response = this.Device.ReadTo(UserPrompt);

				// We may have sent the wrong power code and may have a large response. Try again
				// and if that is also wrong then we might be streaming in a good baud rate and we
				// won't succeed and the TimeoutException will be rethrown.

				if (response.Length > 40)
				{
					// Second attempt: PS again, discard whatever is buffered, then a blank line
					// and a read to the prompt; a timeout here goes to the outer catch.
					this.Device.Write("PS\r");
					this.Device.ReadExisting();
					this.Device.WriteLine(" ");
					this.Device.ReadTo(UserPrompt);
				}

				// ENQ is retried up to five times, each after a 150 ms pause and a drain. Only
				// TimeoutException is retried; a SensorException for a malformed ENQ reply leaves
				// the loop at once and reaches the outer catch.
				for (i = 0; i <= 4; i++)
				{
					try
					{
						System.Threading.Thread.Sleep(150);
						this.Device.ReadExisting();
						this.ReadEnq();
						break;
					}
					catch (TimeoutException)
					{
						if (i == 4)
						{
							throw;
						}
					}
				}

				// Identity and factory values come before the rest because later steps depend on
				// them: ReadOverloadAlarmValue needs the firmware version and range from ENQ, and
				// the ratiometric properties need the factory counts.
				this.ReadEnq();
				this.ReadSerialNumber();
				this.ReadFactoryCalibration();

				// Read all of the flash variables on initialization. If we cache all of the values
				// locally then we can provide immediate access to the properties without having to
				// query the device. This is important for instance when we want to populate a
				// DataGrid with all of the properties since retrieving them all each time the page
				// loads would be painful for the end-user.
				this.ReadSampleRate();
				// CLR is written without reading its reply; each following read begins with
				// ReadExisting, which drops whatever input has arrived by then.
				this.ClearTare();
				this.ReadMovingAverageFilterValue();
				this.ReadIirFilterValue();
				this.ReadBoxcarFilterValue();
				this.ReadApplyUserCalibration();
				this.ReadUserSensorZeroScale();
				this.ReadUserSensorFullScale();
				this.ReadUserSensorUnits();
				this.ReadOverloadAlarmValue();
				this.ReadUserSensorHighOutputScaleValue();
				this.ReadUserZeroScaleOutputCounts();
				this.ReadUserFullScaleOutputCounts();
				this.ReadUserSensorLowOutputScaleValue();
				this.ReadUserSensorHighOutputScaleValue();
				this.ReadAmplifierGain();

				// Drains leftover input so the first command after initialization does not read
				// stale bytes as its reply.
				this.Device.ReadExisting();
			}
			catch (Exception ex)
			{
				SensorDiagnostics.SensorSource.TraceException(
					TraceEventType.Error, 0, "Error initializing USBH Inline Load: {0}", ex);

				// Transport faults become SensorException with the original as inner exception;
				// others, including SensorException from a bad reply, are rethrown unchanged after
				// tracing.
				if (ex is TimeoutException || ex is FtdiException)
				{
					throw new SensorException("Error communicating with device", ex);
				}

				throw;
			}
		}

		public override void Close()
		{
			// NOTE: Stop streaming if we are streaming. The base class will also close the device
			// but if we don't stop streaming only we will have a thread blocked in a call to
			// Device.Read when the Device is closed which will throw an exception from the thread
			// when trying to access the Device. Instead, we give it a chance to clen up while
			// blocked in the Read call to timeout after ReadTimeout milliseconds.
			this.StopStreaming();

			base.Close();
		}

		// P - Read the load transducer or, in the case of a pressure sensor, the pressure reading.
		public Measurement GetTransducerMeasurement()
		{
			// Single reading through the text protocol. The P reply is a value and a unit
			// separated by the first space, for example "12.5 lb".
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			// The streaming thread reads every incoming byte, so a reply to P would be consumed
			// there; the call is refused instead.
			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("P");

				var valueAndUnits = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				// Splitting into at most two parts keeps multi-word unit text such as "PSI G"
				// together in split[1].
				var split = valueAndUnits.Split(new char[] { ' ' }, 2);
				if (split.Length != 2)
				{
					throw new SensorException("Unexpected response from P query");
				}

				try
				{
					// Invariant culture, so a '.' decimal point parses the same on any machine
					// locale. A parse failure, or any other exception in this block, is wrapped as
					// SensorException below.
					var measureValue = double.Parse(split[0], CultureInfo.InvariantCulture);
					EngineeringUnit unit;
					Tuple<EngineeringUnit, PressureReferenceType> pressure;

					// Load and torque units are checked first. A unit found only in the pressure
					// table produces a PressureMeasurement. A unit found in no table leaves unit at
					// the default value of EngineeringUnit.
					if (!loadUnitsMapping.TryGetValue(split[1].Trim(), out unit)
						&& !torqueUnitsMapping.TryGetValue(split[1].Trim(), out unit)
						&& pressureUnitsMapping.TryGetValue(split[1].Trim(), out pressure))
					{
						return new PressureMeasurement(measureValue, pressure.Item1, pressure.Item2);
					}

					return new Measurement(measureValue, unit);
				}
				catch (Exception ex)
				{
					throw new SensorException("Unexpected response from P query", ex);
				}
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		public override Measurement GetMeasurement()
		{
			Stopwatch timing = null;
			// The stopwatch is created only while the GetMeasurementTiming switch is enabled, so
			// untraced calls skip the timing work.
			if (SensorDiagnostics.GetMeasurementTiming.Enabled)
			{
				timing = new Stopwatch();
				timing.Start();
			}

			Measurement measurement = this.GetTransducerMeasurement();

			if (timing != null && timing.IsRunning)
			{
				var elapsed = timing.ElapsedMilliseconds;
				timing.Stop();
				SensorDiagnostics.SensorSource.TraceEvent(
					TraceEventType.Verbose,
					0,
					"({0}) {1}.{2} took {3} ms",
					this.UsbSerialNumber,
					this.GetType().Name,
					System.Reflection.MethodBase.GetCurrentMethod().Name,
					elapsed);
			}

			return measurement;
		}


		// B - Command will cause the probe to transmit one reading and will automatically engage
		// the proper scaling factors & filter settings for the current sample rate. This quick
		// acquisition provides an engineering units reading that is ONLY provided in the 3B PC DS 
		// 'SR6' format & can be used to take "one-shot" reading or for testing operations while
		// still in streaming mode. Once engineering units reading is transmitted the probe simply
		// returns to posting raw data counts (unless a transducer tare was attained).
		public float GetFullPrecisionMeasurement()
		{
			// The 3B command returns binary streaming packets. Each packet is 6 bytes long and
			// consists of the packet header 0xAA (170) and format code 0x3B followed by four bytes
			// representing a 32 bit single precision floating point value.
			const byte PacketHeader = 0xAA;
			const byte PacketFormat = 0x3B;

			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			// Declared outside the try so the inner finally can unsubscribe it. The handler only
			// signals resetEvent, and done stops it signaling once a value has been decoded.
			EventHandler dataReceivedHandler = null;

			try
			{
				var device = this.Device;

				device.ReadExisting();
				device.WriteLine("B");

				var buffer = new byte[10];
				int bufferLength = 0;

				// Start time for an overall limit: besides each wait being capped at ReadTimeout,
				// elapsed time since the B command is checked after every wakeup, so a stream of
				// partial data still ends in a timeout once more than ReadTimeout (2500 ms as
				// SetupDevice sets it) has passed.
				var start = DateTime.Now;

				float measurementValue = float.NaN;

				using (var resetEvent = new AutoResetEvent(false))
				{
					try
					{
						bool done = false;
						dataReceivedHandler = 
							(s, e) =>
							{
								if (!done)
								{
									resetEvent.Set();
								}
							};

						device.DataReceived += dataReceivedHandler;

						int bytesConsumed = 0;
						while (bytesConsumed == 0)
						{
							// Throws when no DataReceived signal arrives within ReadTimeout, or
							// when the total time since the B command already exceeds it;
							// TimeoutException is only the inner exception.
							if (!resetEvent.WaitOne(device.ReadTimeout) ||
								(DateTime.Now - start).TotalMilliseconds > device.ReadTimeout)
							{
								throw new SensorException(
									"Timeout waiting for B query response.",
									new TimeoutException());
							}

							var bytesToRead = Math.Min(device.GetBytesToRead(), buffer.Length - bufferLength);
							// The 10-byte buffer holds one packet of at most 10 bytes: header,
							// format and four value bytes, each of which may carry an escape byte.
							// Bytes past it are left unread.
							bufferLength += device.Read(buffer, bufferLength, bytesToRead);

							// Only the bytes received are parsed, so an escape byte whose value
							// byte has not arrived yet reads as incomplete. An incomplete packet
							// leaves bytesConsumed at 0 and the loop waits again.
							if (bufferLength >= 6
								&& buffer[0] == PacketHeader
								&& buffer[1] == PacketFormat)
							{
								var received = new byte[bufferLength];
								Buffer.BlockCopy(buffer, 0, received, 0, bufferLength);
								measurementValue = Parse3BPacket(received, 0, out bytesConsumed);
							}
						}

						done = true;
					}
					finally
					{
						// Removed in the inner finally, which runs before the using block disposes
						// resetEvent, so callbacks raised after this point no longer reach the
						// event.
						device.DataReceived -= dataReceivedHandler;
					}
				}

				// The loop exits only after Parse3BPacket consumed bytes, so the NaN start value
				// is never returned.
				return measurementValue;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		public void StartStreaming()
		{
			// A call while a stream runs does nothing. Both events are reset before the thread
			// starts, so IsStreaming turns true at once and a stop signal left set by an earlier
			// StopStreaming cannot end the new loop on its first check.
			if (!this.IsStreaming)
			{
				this.requestStopStreamingEvent.Reset();
				this.notStreamingEvent.Reset();

				// The thread name carries the FTDI serial number, so traces from several probes
				// can be told apart.
				this.streamingThread = new Thread(this.StreamingThreadLoop);
				// A background thread does not keep the process alive if StopStreaming is never
				// called.
				this.streamingThread.IsBackground = true;
				this.streamingThread.Name = "USB-INLINE (" + this.Device.DeviceInfo.SerialNumber + ") Stream";

				this.streamingThread.Start();
			}
		}

		/// <summary>
		/// Signals stop, waits up to 10 seconds for the thread, then drains input while the device
		/// is still initialized. If the thread is still running after 10 seconds the method returns
		/// anyway. When no stream is running the signal stays set until StartStreaming resets it.
		/// </summary>
		public void StopStreaming()
		{
			this.requestStopStreamingEvent.Set();

			if (this.streamingThread != null)
			{
				this.streamingThread.Join(TimeSpan.FromSeconds(10));
			}

			if (this.IsInitialized)
			{
				this.Device.ReadExisting();
			}
		}

		/// <summary>
		/// Writes TARE without reading a reply; the next command's ReadExisting discards whatever
		/// reply has arrived by then.
		/// </summary>
		public void SetTare()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}
			this.Device.ReadExisting();
			this.Device.WriteLine("TARE");
		}

		/// <summary>
		/// Handled like SetTare: CLR is written and its reply is left for the next drain.
		/// Initialize calls this during its read sequence.
		/// </summary>
		public void ClearTare()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}
			this.Device.ReadExisting();
			this.Device.WriteLine("CLR");
		}

		/// <summary>
		/// Computes user zero- and full-scale counts from ratiometric outputs and writes them
		/// through UZRAW and UFSRAW. Outputs are multiplied by 4.096, a gain is picked from
		/// ValidGainValues by the span, and counts are slope × gain/128 × scaled output + factory
		/// zero. Example: slope 10000, factory zero 1000, inputs 0.5 and 2.0 give 2.048 and a span
		/// of 6.144; the limit 7.3728 admits every gain, so gain 1 and a factor of 0.0078125 give
		/// 1000 + 160 = 1160 and 1000 + 640 = 1640.
		/// </summary>
		public void ConfigureUserSensorCalibration(double userSensorZeroScaleOutput, double userSensorFullScaleOutput)
		{
			// value in counts = ratiometricvalue * factoryfullscalecounts / factoryfullscalevoltage * gain/128
			// Zeroscalecounts = ZeroscaleRatiometric * fsrraw/v * gain / 128 + szsraw
			// Fullscalecounts = FullscaleRatiometric * fsrraw/v * gain / 128 + szsraw

			double factoryFullScaleSlopeMvPerV = (this.FactoryFullScaleRaw - this.FactoryZeroScaleRaw)/this.FactoryFullScaleVoltage;

			double scaleZeroScaleOutputMv = userSensorZeroScaleOutput * 4.096;
			double scaleFullScaleOutputMv = (userSensorFullScaleOutput - userSensorZeroScaleOutput) * 4.096;

			// Adding the zero offset back gives userSensorFullScaleOutput × 4.096, so full-scale
			// counts are measured from factory zero, not from the user zero.
			double targetFullScaleOutputMv = (scaleFullScaleOutputMv + scaleZeroScaleOutputMv);

			// Find the minimum gain that allows usage in the expected output range.
			int desiredGain = ValidGainValues.Where(kv => kv.Value < scaleFullScaleOutputMv * 1.2)
				.OrderBy(kv => kv.Key)
				.Select(kv => kv.Key)
				.FirstOrDefault();

			// FirstOrDefault yields 0 when no threshold is below span × 1.2, which happens when
			// the scaled span is about 0.0133 or less, or negative; the gain then falls back to 1.
			if(desiredGain == 0)
			{
				desiredGain = 1;
			}

			// Example for a smaller span: zero 0 and full 0.1 give a scaled span of 0.4096 and a
			// limit of 0.49152; keys 8 to 128 qualify, the smallest is 8, and this factor becomes
			// 8/128 = 0.0625.
			double targetFullScaleSlopeMvPerV = desiredGain/128.0;

			double zeroScaleCounts = factoryFullScaleSlopeMvPerV * targetFullScaleSlopeMvPerV * scaleZeroScaleOutputMv
							 + this.FactoryZeroScaleRaw;

			double fullScaleCounts = factoryFullScaleSlopeMvPerV * targetFullScaleSlopeMvPerV * targetFullScaleOutputMv
				+ this.FactoryZeroScaleRaw;


			// Math.Round rounds an exact .5 to the even integer by default. Each setter then sends
			// the count and caches the value the device echoes.
			this.UserZeroScaleOutputCounts = (int)Math.Round(zeroScaleCounts);
			this.UserFullScaleOutputCounts = (int)Math.Round(fullScaleCounts);
		}
		#endregion

		#region Subclass Hooks

		protected override void SetupDevice()
		{
			try
			{
				// Port settings assumed by every exchange in this class: 115200 baud, 8 data bits,
				// no parity, one stop bit, no handshake.
				this.Device.BaudRate = 115200;
				this.Device.DataBits = 8;
				this.Device.Parity = Parity.None;
				this.Device.StopBits = StopBits.One;
				this.Device.Handshake = Handshake.None;
				// WriteLine appends CR LF and ReadLine stops at it, matching the device's reply
				// lines; PS is written with Write and a bare CR instead.
				this.Device.NewLine = "\r\n";
				this.Device.Encoding = Encoding.ASCII;
				// 2500 ms bounds every ReadLine and ReadTo as well as the wait in
				// GetFullPrecisionMeasurement; WriteSampleRate raises the read limit to 5000 ms
				// for its one exchange.
				this.Device.ReadTimeout = 2500;
				this.Device.WriteTimeout = 2500;
				this.Device.ReceiveBufferSize = 320;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Signals the streaming thread and waits up to one second, shorter than
			// StopStreaming's wait, before the base class disposes; the input is not drained here.
			if (disposing && this.streamingThread != null)
			{
				this.requestStopStreamingEvent.Set();

				if (this.streamingThread != null)
				{
					this.streamingThread.Join(1000);
				}
			}

			base.Dispose(disposing);
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Virtual so a subclass can change delivery; within this class it is called only from the
		/// streaming thread.
		/// </summary>
		protected virtual void OnMeasurementsAvailable(MeasurementsAvailableEventArgs args)
		{
			try
			{
				// Copying the delegate to a local means a handler removed between the null check
				// and the call cannot cause a NullReferenceException. Handler exceptions are
				// traced and swallowed so the streaming thread keeps running, but subscribers
				// after the one that threw are skipped for that batch.
				var evt = this.MeasurementsAvailable;
				if (evt != null)
				{
					evt(this, args);
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError(
					"Error in {0} MeasurementsAvailable handler: {1}",
					this.GetType().Name,
					ex.Message);
			}
		}

		#endregion

		#region Private Methods

		// Parse the buffer of data type 3B data.
		// This packet format is documented as:
		//      First PC Data Format
		//      3B
		//      - Followed by two reserved bytes 0xAA, 0x3B
		//      1 - 32 bit floating point number 
		// A 0xAA byte inside the value is escaped by a preceding 0xAA which is skipped.
		private static float Parse3BPacket(byte[] buffer, int offset, out int bytesConsumed)
		{
			// Decodes one packet at offset: checks the two header bytes, then copies four value
			// bytes, dropping each 0xAA that acts as an escape so the byte after it is taken as
			// is. Example: AA 3B 01 AA AA 02 03 yields value bytes 01 AA 02 03 and bytesConsumed
			// 7. An incomplete packet returns 0f with bytesConsumed 0, which both callers treat as
			// a request to wait for more data.
			const byte PacketHeader = 0xAA;
			const byte PacketFormat = 0x3B;

			// Throws FormatException when either of the first two bytes differs; the test is
			// skipped when fewer than two bytes remain from offset.
			if (offset + 1 < buffer.Length && (buffer[offset] != PacketHeader || buffer[offset + 1] != PacketFormat))
			{
				throw new FormatException("Not a valid 3B packet");
			}

			var value = new byte[4];
			int valueOffset = 0;
			int bufferOffset = offset + 2;

			while (valueOffset < value.Length && bufferOffset < buffer.Length)
			{
				// Any 0xAA in the value area is taken as an escape: it is skipped and the next
				// byte is copied whatever it is.
				if (buffer[bufferOffset] == PacketHeader)
				{
					++bufferOffset;
				}

				// An escape as the last received byte means its partner has not arrived, so the
				// packet is reported incomplete rather than read short.
				if (bufferOffset >= buffer.Length)
				{
					bytesConsumed = 0;
					return 0f;
				}

				value[valueOffset++] = buffer[bufferOffset++];
			}

			// Reached when the buffer ran out before four value bytes were copied.
			if (valueOffset != 4)
			{
				bytesConsumed = 0;
				return 0f;
			}

			// Counts header, escapes and value bytes, so the caller steps over the whole packet: 6
			// bytes with no escapes, up to 10 with four.
			bytesConsumed = bufferOffset - offset;
			// BitConverter uses the machine's byte order, so on a little-endian host value[0] is
			// the least significant byte of the float.
			return BitConverter.ToSingle(value, 0);
		}

		private static InvalidOperationException MustBeInitializedException()
		{
			return new InvalidOperationException("Sensor must be initialized");
		}

		private static InvalidOperationException MustNotBeStreamingException()
		{
			return new InvalidOperationException("Sensor must not be streaming");
		}

		// ENQ - Static Calibration/Configuration Variables (Read Only)
		private void ReadEnq()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("ENQ");

				// ENQ answers with three lines, firmware name, firmware version and calibrated
				// range, all cached as raw text before the range is parsed.
				this.firmwareName = this.Device.ReadLine();
				this.firmwareVersion = this.Device.ReadLine();
				this.calibratedRange = this.Device.ReadLine();

				this.Device.ReadTo(UserPrompt);

				// The range line must read "low to high unit"; limiting the split to four parts
				// keeps unit text with spaces together. Example: "0 to 100 PSI G" gives 0, 100 and
				// "PSI G", which the pressure table maps to Psi with a gauge reference.
				var split = this.calibratedRange.Split(new char[] { ' ' }, 4);
				if (split.Length != 4 || split[1] != "to")
				{
					throw new SensorException("Unexpected response to ENQ query");
				}

				EngineeringUnit unit;
				Tuple<EngineeringUnit, PressureReferenceType> pressure;

				// pressureReferenceType is only changed when the unit is a pressure unit, so a
				// load or torque unit leaves any earlier pressure reference in place.
				if (!loadUnitsMapping.TryGetValue(split[3], out unit)
					&& !torqueUnitsMapping.TryGetValue(split[3], out unit)
					&& pressureUnitsMapping.TryGetValue(split[3], out pressure))
				{
					unit = pressure.Item1;
					this.pressureReferenceType = pressure.Item2;
				}

				this.unitOfMeasure = unit;
				// Invariant-culture parsing; a non-numeric limit throws FormatException, which the
				// FtdiException catch below does not wrap.
				this.lowRange = double.Parse(split[0], CultureInfo.InvariantCulture);
				this.highRange = double.Parse(split[2], CultureInfo.InvariantCulture);
				
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		// SNR - Serial Number (Read Only)
		private void ReadSerialNumber()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("SNR");

				var unparsedSerialNumber = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				// Expected form "SERIAL NUMBER = value"; the four-part limit lets the value itself
				// contain spaces.
				var split = unparsedSerialNumber.Split(new char[] { ' ' }, 4);
				if (split.Length != 4 || split[0] != "SERIAL" || split[1] != "NUMBER" || split[2] != "=")
				{
					throw new SensorException("Unexpected response to SNR query");
				}
				this.serialNumber = split[3];
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void ReadCalibratedDecimalPlaces()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("P");

				var valueAndUnits = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = valueAndUnits.Split(new char[] { ' ' }, 2);
				if (split.Length != 2)
				{
					throw new SensorException("Unexpected response from P query");
				}

				// Counts the characters after the first '.' in the value text. Example: "12.345
				// lb" gives "12.345", a point at index 2 and length 6, so 6 - 3 = 3 places; a
				// value with no point gives 0.
				var decimalIndex = split[0].IndexOf('.');
				if (decimalIndex != -1)
				{
					this.calibratedDecimalPlaces = split[0].Trim().Length - (decimalIndex + 1);
				}
				else
				{
					this.calibratedDecimalPlaces = 0;
				}
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void ReadFactoryCalibration()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				// Two queries in sequence, SZSRAW then SFSRAW. The second is sent without a drain
				// because the first ReadTo has already consumed the prompt.
				this.Device.WriteLine("SZSRAW");

				var resultString = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = resultString.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "SZSRAW" || split[1] != "=")
				{
					throw new SensorException("Unexpected response from ZRAW query");
				}

				this.factoryZeroScaleRaw = int.Parse(split[2]);

				this.Device.WriteLine("SFSRAW");

				resultString = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				split = resultString.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "SFSRAW" || split[1] != "=")
				{
					throw new SensorException("Unexpected response from SFSRAW query");
				}

				this.factoryFullScaleRaw = int.Parse(split[2]);

				// The voltage across the load cell is 12.8 volts. Experiments with a 50 and 25 pound
				// load cell and the PX409H suggest using 12.848 as a more accurate scaling factor for
				// the full scale counts.
				this.factoryFullScaleVoltage = 12.848;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		// RATE & Related - Sample Rate Variables/Control (Read/Write)
		private void ReadSampleRate()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("RATE");

				var unparsedSampleRate = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsedSampleRate.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "RATE" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to RATE query");
				}

				try
				{
					// The integer is cast to the enum without a range check, so any number the
					// device reports is stored; a non-numeric value becomes a SensorException.
					this.sampleRate = (PX409HighSpeedSampleRate)int.Parse(split[2], CultureInfo.InvariantCulture);
				}
				catch (Exception ex)
				{
					throw new SensorException("Unexpected resposne to RATE query", ex);
				}
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteSampleRate(PX409HighSpeedSampleRate rate)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				var oldDeviceTimeout = this.Device.ReadTimeout;
				// Raised to 5000 ms for this exchange only.
				this.Device.ReadTimeout = 5000;
				string unparsedSampleRate;

				try
				{
					this.Device.ReadExisting();
					this.Device.WriteLine("RATE " + ((int)rate).ToString(CultureInfo.InvariantCulture));

					// Consume the command echo line.
					this.Device.ReadLine();
					unparsedSampleRate = this.Device.ReadLine();
					this.Device.ReadTo(UserPrompt);
				}
				finally
				{
					// Restored on a timeout as well, so later commands keep their timeout.
					this.Device.ReadTimeout = oldDeviceTimeout;
				}

				var split = unparsedSampleRate.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "RATE" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to RATE command");
				}

				try
				{
					this.sampleRate = (PX409HighSpeedSampleRate)int.Parse(split[2], CultureInfo.InvariantCulture);
				}
				catch (Exception ex)
				{
					throw new SensorException("Unexpected resposne to RATE command", ex);
				}
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		// Signal Filtering Parameters (Read/Write)
		private int ReadMovingAverageFilterValue()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("MFILTER");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				// The MFILTER reply is tagged "M" rather than the command name; IFILTER's reply is
				// tagged "I", while AVG's keeps its own name.
				if (split.Length != 3 || split[0] != "M" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to MFILTER query");
				}

				var result = int.Parse(split[2]);

				this.movingAverageFilterValue = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteMovingAverageFilterValue(int value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("MFILTER " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "M" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to MFILTER command");
				}

				var result = int.Parse(split[2]);

				this.movingAverageFilterValue = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private int ReadIirFilterValue()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}


			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("IFILTER");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "I" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to IFILTER query");
				}

				var result = int.Parse(split[2]);

				this.iirFilterValue = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteIirFilterValue(int value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("IFILTER " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "I" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to IFILTER command");
				}

				var result = int.Parse(split[2]);

				this.iirFilterValue = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private int ReadBoxcarFilterValue()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}


			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("AVG");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "AVG" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to AVG query");
				}

				var result = int.Parse(split[2]);

				this.boxcarFilterValue = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteBoxcarFilterValue(int value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("AVG " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "AVG" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to AVG command");
				}

				var result = int.Parse(split[2]);

				this.boxcarFilterValue = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		// User Calbiration Configuration (Read/Write)
		private bool ReadApplyUserCalibration()
		{
			// NOTE: PX409H does NOT support user calibration present on Load Cells. Return false
			this.applyUserCalibration = false;
			return this.applyUserCalibration.Value;
		}

		private void WriteApplyUserCalibration(bool value)
		{
		}

		private double ReadUserSensorZeroScale()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("URNGL");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				// Expected form "URNGL = value rest"; only split[2] is parsed and the fourth part
				// is ignored. URNGH and OVRALRM replies have the same layout, the latter tagged
				// "ALARM".
				var split = unparsed.Split(new char[] { ' ' }, 4);
				if (split.Length != 4 || split[0] != "URNGL" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to URNGL command");
				}

				// NOTE: Return and record local in engineering unit coordinates.
				var result = double.Parse(split[2].Trim(), CultureInfo.InvariantCulture);

				this.userSensorZeroScale = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteUserSensorZeroScale(double value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("URNGL " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 4);
				if (split.Length != 4 || split[0] != "URNGL" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to URNGL command");
				}
				
				// NOTE: Return and record local in engineering unit coordinates.
				var result = double.Parse(split[2], CultureInfo.InvariantCulture);

				this.userSensorZeroScale = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private double ReadUserSensorFullScale()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("URNGH");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 4);
				if (split.Length != 4 || split[0] != "URNGH" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to URNGH command");
				}

				// NOTE: Return and record local in engineering unit coordinates.
				var result = double.Parse(split[2].Trim(), CultureInfo.InvariantCulture);

				this.userSensorFullScale = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteUserSensorFullScale(double value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("URNGH " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 4);
				if (split.Length != 4 || split[0] != "URNGH" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to URNGH command");
				}

				// NOTE Record in engineering units local to this object.
				var result = double.Parse(split[2], CultureInfo.InvariantCulture);

				this.userSensorFullScale = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private double ReadOverloadAlarmValue()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				// Versions compare number by number: firmware newer than 1.1.14.1010 supports
				// OVRALRM, and older ones fall back to a locally computed value.
				if (new Version(this.FirmwareVersion).CompareTo(new Version("1.1.14.1010")) > 0)
				{
					this.Device.ReadExisting();
					this.Device.WriteLine("OVRALRM");

					var unparsed = this.Device.ReadLine();
					this.Device.ReadTo(UserPrompt);

					var split = unparsed.Split(new char[] { ' ' }, 4);
					if (split.Length != 4 || split[0] != "ALARM" || split[1] != "=")
					{
						throw new SensorException("Unexpected response to OVRALRM command");
					}

					var result = double.Parse(split[2].Trim(), CultureInfo.InvariantCulture);

					this.overloadAlarmValue = result;
					return result;
				}
				else
				{
					// Fallback for older firmware: 110 percent of the ENQ span. Example: a 0 to
					// 100 range gives 1.1 × 100 = 110.
					this.overloadAlarmValue = (1.1 * (this.HighRange - this.LowRange));
					return this.overloadAlarmValue.Value;
				}
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteOverloadAlarmValue(double value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				if (new Version(this.FirmwareVersion).CompareTo(new Version("1.1.14.1010")) > 0)
				{
					this.Device.ReadExisting();
					this.Device.WriteLine("OVRALRM " + value.ToString(CultureInfo.InvariantCulture));

					var unparsed = this.Device.ReadLine();
					this.Device.ReadTo(UserPrompt);

					var split = unparsed.Split(new char[] { ' ' }, 4);
					if (split.Length != 4 || split[0] != "ALARM" || split[1] != "=")
					{
						throw new SensorException("Unexpected response to OVRALRM command");
					}

					double result = double.Parse(split[2], CultureInfo.InvariantCulture);

					this.overloadAlarmValue = result;
				}
				else
				{
					// Older firmware gets no OVRALRM command, so the value is only stored in this
					// object and nothing is sent.
					this.overloadAlarmValue = value;
				}
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		// INPUTPN - Get Input Pin setup
		private InputPinSetup ReadInputPinSetupValue()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("INPUTPN");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 4);
				if (split.Length != 4 || split[0] != "INPUTPN" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to INPUTPN command");
				}

				// The integer is cast to InputPinSetup without checking that it names a defined
				// member.
				var result = (InputPinSetup)(int.Parse(split[2].Trim()));
				this.inputPinSetup = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}
		// INPUTPN - Set Input Pin setup
		private void WriteInputPinSetupValue(InputPinSetup value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("INPUTPN " + ((int)value).ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 4);
				if (split.Length != 4 || split[0] != "INPUTPN" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to INPUTPN command");
				}

				var result = (InputPinSetup)(int.Parse(split[2]));
				this.inputPinSetup = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}


		// UUNITS - Reads the current engineering units of the load or pressure reading
		private EngineeringUnit ReadUserSensorUnits()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UUNITS");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				// The reply is "U = text"; the three-part split keeps pressure text such as "PSI
				// G" whole in split[2].
				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "U" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UUNITS command");
				}

				EngineeringUnit unit;
				Tuple<EngineeringUnit, PressureReferenceType> pressure;

				// Load, then torque, then pressure tables are tried, and only a pressure match
				// updates pressureReferenceType. Unlike ReadEnq, text found in no table raises
				// SensorException.
				if (!loadUnitsMapping.TryGetValue(split[2], out unit)
					&& !torqueUnitsMapping.TryGetValue(split[2], out unit))
				{
					if (!pressureUnitsMapping.TryGetValue(split[2], out pressure))
					{
						throw new SensorException("Unexpected response to UUNITS command");
					}

					unit = pressure.Item1;

					this.pressureReferenceType = pressure.Item2;
				}

				this.userSensorUnits = unit;

				return this.userSensorUnits.Value;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		/// <summary>
		/// Turns a unit into a UUNITS code by reverse lookup. With a pressure reference, a pressure
		/// table entry matching both unit and reference supplies the text, FirstOrDefault taking
		/// the first in enumeration order; without one, the load and torque tables are searched for
		/// the unit alone. The text is then mapped through unitToCodeMapping, and any failed step
		/// raises ArgumentException before anything is sent. The UserSensorUnits setter passes no
		/// reference, so through it only load and torque units can be written.
		/// </summary>
		private void WriteUserSensorUnits(EngineeringUnit value, PressureReferenceType? pressureReferenceType = null)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			int unitCode = 0;
			if (pressureReferenceType != null)
			{
				var unitMapping = pressureUnitsMapping
					.Select(kv => new { UnitString = kv.Key, Unit = kv.Value.Item1, PressureType = kv.Value.Item2 })
					.FirstOrDefault(um => um.Unit == value && um.PressureType == pressureReferenceType.Value);
			
				if (unitMapping == null)
				{
					throw new ArgumentException("Unknown unit", "value");
				}

				if (!unitToCodeMapping.TryGetValue(unitMapping.UnitString, out unitCode))
				{
					throw new ArgumentException("Unknown unit", "value");
				}
			}
			else
			{
				var unitMapping = loadUnitsMapping.Concat(torqueUnitsMapping)
					.Select(kv => new {UnitString = kv.Key, Unit = kv.Value})
					.FirstOrDefault(um => um.Unit == value);

				if (unitMapping == null)
				{
					throw new ArgumentException("Unknown unit", "value");
				}

				if (!unitToCodeMapping.TryGetValue(unitMapping.UnitString, out unitCode))
				{
					throw new ArgumentException("Unknown unit", "value");
				}
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine(string.Format(CultureInfo.InvariantCulture, "UUNITS {0}", unitCode));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "U" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UUNITS command");
				}

				EngineeringUnit unit;
				Tuple<EngineeringUnit, PressureReferenceType> pressure;

				// The reply is parsed as in ReadUserSensorUnits, so the cached unit and pressure
				// reference are what the device reports after the change.
				if (!loadUnitsMapping.TryGetValue(split[2], out unit)
					&& !torqueUnitsMapping.TryGetValue(split[2], out unit))
				{
					if (!pressureUnitsMapping.TryGetValue(split[2], out pressure))
					{
						throw new SensorException("Unexpected response to UUNITS command");
					}

					unit = pressure.Item1;

					this.pressureReferenceType = pressure.Item2;
				}

				this.userSensorUnits = unit;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		// AGAIN - Amplifier Gain (Read/Write)
		private int ReadAmplifierGain()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UGAIN");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UGAIN" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UGAIN command");
				}

				var result = int.Parse(split[2], CultureInfo.InvariantCulture);

				// AmplifierGain scales both ratiometric properties inversely: for the same counts,
				// gain 64 gives twice the result of gain 128.
				this.amplifierGain = result;
				return this.amplifierGain.Value;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteAmplifierGain(int value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			if (this.IsStreaming)
			{
				throw MustNotBeStreamingException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine(string.Format(CultureInfo.InvariantCulture, "UGAIN {0}", value));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UGAIN" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UGAIN command");
				}

				var result = int.Parse(split[2], CultureInfo.InvariantCulture);

				this.amplifierGain = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		/// <summary>
		/// Returns double although the count is parsed as int; the property getter ignores the
		/// return and reads the cached int.
		/// </summary>
		private double ReadUserZeroScaleOutputCounts()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UZRAW");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UZRAW" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UGAIN command");
				}

				var result = int.Parse(split[2].Trim());

				this.userZeroScaleOutputCounts = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		/// <summary>
		/// Takes a double and sends its invariant text; the device's reply is parsed as an int and
		/// cached.
		/// </summary>
		private void WriteUserZeroScaleOutputCounts(double value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UZRAW " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UZRAW" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UZRAW command");
				}

				var result = int.Parse(split[2]);

				this.userZeroScaleOutputCounts = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		/// <summary>
		/// Same exchange as UZRAW for the full-scale count, with an "UFSRAW = n" reply.
		/// </summary>
		private double ReadUserFullScaleOutputCounts()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UFSRAW");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UFSRAW" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UGAIN command");
				}

				var result = int.Parse(split[2].Trim());

				this.userFullScaleOutputCounts = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteUserFullScaleOutputCounts(double value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UFSRAW " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UFSRAW" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UFSRAW command");
				}

				var result = int.Parse(split[2]);

				this.userFullScaleOutputCounts = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}
		/// <summary>
		/// UCAL0 and UCALFS below hold the low and high output scale values as invariant-culture
		/// doubles, with replies "UCAL0 = value" and "UCALFS = value".
		/// </summary>
		private double ReadUserSensorLowOutputScaleValue()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UCAL0");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UCAL0" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UCAL0 command");
				}

				var result = double.Parse(split[2].Trim(), CultureInfo.InvariantCulture);

				this.userLowOutputScaleValue = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteUserSensorLowOutputScaleValue(double value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UCAL0 " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UCAL0" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UCAL0 command");
				}

				var result = double.Parse(split[2], CultureInfo.InvariantCulture);

				this.userLowOutputScaleValue = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private double ReadUserSensorHighOutputScaleValue()
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UCALFS");

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UCALFS" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UCALFS command");
				}

				var result = double.Parse(split[2].Trim(), CultureInfo.InvariantCulture);

				this.userHighOutputScaleValue = result;
				return result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void WriteUserSensorHighOutputScaleValue(double value)
		{
			if (!this.IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				this.Device.ReadExisting();
				this.Device.WriteLine("UCALFS " + value.ToString(CultureInfo.InvariantCulture));

				var unparsed = this.Device.ReadLine();
				this.Device.ReadTo(UserPrompt);

				var split = unparsed.Split(new char[] { ' ' }, 3);
				if (split.Length != 3 || split[0] != "UCALFS" || split[1] != "=")
				{
					throw new SensorException("Unexpected response to UCALFS command");
				}

				var result = double.Parse(split[2], CultureInfo.InvariantCulture);

				this.userHighOutputScaleValue = result;
			}
			catch (FtdiException ex)
			{
				throw new SensorException("Error communicating with device", ex);
			}
		}

		private void StreamingThreadLoop()
		{
			// Runs on the streaming thread. It sends PC to start binary output, then on each
			// DataReceived wakeup reads all available bytes, prepends bytes carried over from the
			// last batch, decodes as many complete 0xAA 0x3B packets as fit, timestamps the values
			// evenly across the time since the previous batch and raises MeasurementsAvailable. It
			// ends on a stop request or after about 10 seconds without data, then sends PS twice
			// and drains the input.
			var timer = new Stopwatch();
			EventHandler dataReceivedHandler;

			using (var dataReceivedEvent = new ManualResetEvent(false))
			{
				// A ManualResetEvent, so a DataReceived callback that fires while a batch is being
				// processed stays signaled until the loop resets it.
				dataReceivedHandler = 
					(s, e) =>
					{
						dataReceivedEvent.Set();
					};

				try
				{
					this.Device.DataReceived += dataReceivedHandler;

					this.Device.ReadExisting();
					this.Device.WriteLine("PC");

					var now = DateTime.Now;
					timer.Start();
					// Timestamps are a fixed DateTime plus Stopwatch elapsed time, so they advance
					// with the Stopwatch rather than following later clock changes; nextReadTime
					// marks the end of the previous batch's interval.
					var nextReadTime = now + timer.Elapsed;
					// Holds the bytes carried between batches; bufferOffset stays 0 and
					// bufferLength counts the bytes kept.
					byte[] buffer = new byte[10];
					int bufferOffset = 0;
					int bufferLength = 0;

					// Counts consecutive 100 ms waits with no data and is reset to 0 whenever a
					// batch arrives.
					int packetIdleCount = 0;

					while (!this.requestStopStreamingEvent.WaitOne(0))
					{
						// Each miss is one 100 ms wait, so the count measures idle time in
						// tenths of a second: 35 is about 3.5 s, 70 about 7 s, and more than 100
						// about 10 s.
						if (!dataReceivedEvent.WaitOne(100))
						{
							// After about 10 seconds of no data cancel the streaming.
							if (packetIdleCount++ > 100)
							{
								SensorDiagnostics.SensorSource.TraceEvent(
									TraceEventType.Error,
									0,
									"{0:yyyy/MM/dd hh:mm:ss.fffff}: Stopping streaming because of 10 seconds streaming with no data.",
									now + timer.Elapsed);
								// The loop stops itself through the same event StopStreaming uses,
								// so the shutdown sequence after the loop still runs.
								this.requestStopStreamingEvent.Set();
							}
							else if (packetIdleCount == 35 || packetIdleCount == 70)
							{
								// 3.5 and 7 seconds without data we reset the connection and start streaming again.
								// Once before this point the PK1 goes into color line dither and full screen white
								// mode. Not sure why, looks like radio waves may be agitating our cable. This busts
								// the display out of that state and we continue. NOTE: No way close the port and
								// open the port to reset in the PxD2xx driver? Hack for now!
								this.Device.Close();
								// After reopening, PC is sent again and the time base restarts, so
								// the next batch's interval is measured from the reconnect rather
								// than from the last batch before the gap.
								this.Device.Open();
								SensorDiagnostics.SensorSource.TraceEvent(
									TraceEventType.Warning,
									0,
									"{0:yyyy/MM/dd hh:mm:ss.fffff}: Reseting streaming because of 3.5 seconds streaming with no data.",
									now + timer.Elapsed);

								this.Device.WriteLine("PC");
								now = DateTime.Now;
								timer.Restart();
								nextReadTime = now + timer.Elapsed;
							}

						}
						else
						{
							// The event is reset before GetBytesToRead, so data arriving after
							// the count sets it again and is picked up on the next pass.
							dataReceivedEvent.Reset();
							var bytesToRead = this.Device.GetBytesToRead();

							// Take any remaining bytes that were not processed from a previous
							// iteration and slap them on to the newly read bytes...
							var dataBytes = new byte[bytesToRead + bufferLength];
							Buffer.BlockCopy(buffer, bufferOffset, dataBytes, 0, bufferLength);
							// New bytes are read in after the carried ones, so dataBytes is one
							// continuous run and a packet split across two batches is decoded
							// whole.
							this.Device.Read(dataBytes, bufferLength, bytesToRead);

							packetIdleCount = 0;

							int pos = 0;
							var nextReadIn = now + timer.Elapsed;
							var valueList = new List<float>();
							bool unexpectedBytes = false;

							// When a batch starts with the header twice, the first pair is
							// skipped; parsing from 0 would take the second 0xAA as an escape and
							// 0x3B as a value byte.
							if (dataBytes.Length > 4
								&& dataBytes[0] == 0xAA && dataBytes[1] == 0x3B
								&& dataBytes[2] == 0xAA && dataBytes[3] == 0x3B)
							{
							    if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
							    {
							        SensorDiagnostics.SensorSource.TraceEvent(
							            TraceEventType.Verbose,
							            0,
							            "{0:yyyy/MM/dd hh:mm:ss.fffff}: Double packet header (0xAA, 0x3B)",
							            nextReadIn);
							    }
								pos = 2;
							}

						    // Scanning stops with fewer than six bytes left. Those, or an incomplete
						    // packet, are carried over to the next batch by the copy at the
						    // bottom.
						    var packetEnd = pos;
						    while (pos <= (dataBytes.Length - 6))
							{
							    // An 0xAA counts as a header only if the byte before it is not
							    // also 0xAA, or the packet before ended there. Otherwise it is the
							    // value half of an escaped pair and is stepped over as an
							    // unexpected byte.
							    if ((dataBytes.Length - pos) >= 6 &&
							        dataBytes[pos] == 0xAA &&
							        (
							            pos < 1 || pos == packetEnd || dataBytes[pos - 1] != 0xAA
							            ) &&
							        dataBytes[pos + 1] == 0x3B
							        )
							    {
							        int bytesConsumed;
							        var value = Parse3BPacket(dataBytes, pos, out bytesConsumed);
							        if (bytesConsumed == 0)
							        {
							            // A packet whose escaped bytes run past the end of the
							            // batch returns bytesConsumed 0; the loop stops with pos
							            // on its header, so the whole packet is carried over.
							            break;
							        }

							        pos += bytesConsumed;
							        packetEnd = pos;

							        valueList.Add(value);
							        continue;
							    }
							    if (SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
							    {
							        SensorDiagnostics.SensorSource.TraceEvent(
							            TraceEventType.Verbose,
							            0,
							            "{0:yyyy/MM/dd hh:mm:ss.fffff}: Unexpected byte in data stream @ {1}",
							            nextReadIn, pos);
							    }
							    // Each byte that does not start a valid header is skipped on its
							    // own and flags the batch for the hex dump below.
							    unexpectedBytes = true;
							    ++pos;
							}

						    if (valueList.Count > 0)
							{
							    // The time since the previous batch is split evenly among its
							    // values. Example: previous batch at 1.000 s, this one at 1.100 s,
							    // four values: 25 ms each, stamped 1.025, 1.050, 1.075 and 1.100
							    // s.
							    TimeSpan percievedReadingInterval = TimeSpan.FromTicks((nextReadIn - nextReadTime).Ticks / valueList.Count);

							    var measurements = new List<Measurement>();
							    var nextMeasurementTime = nextReadTime + percievedReadingInterval;

							    // The measurement type is chosen by the user unit, but every value
							    // is labeled with the ENQ unit. These getters read caches filled
							    // by Initialize; an uncached value would send a query, which
							    // throws while IsStreaming is true.
							    if (this.UserSensorIsPressureUnit)
							    {
							        for (int i = 0; i < valueList.Count; i++)
							        {
							            measurements.Add(new PressureMeasurement(valueList[i], this.UnitOfMeasure,
							                nextMeasurementTime, this.PressureReference.Value));
							            nextMeasurementTime += percievedReadingInterval;
							        }
							    }
							    else
							    {
							        for (int i = 0; i < valueList.Count; i++)
							        {
							            measurements.Add(new Measurement(valueList[i], UnitOfMeasure,
							                nextMeasurementTime));
							            nextMeasurementTime += percievedReadingInterval;
							        }
							    }

							    // Advanced only when values were produced, so a batch with no
							    // complete packet folds its time into the next batch's interval.
							    nextReadTime = nextReadIn;

							    // NOTE: Unsure whether the measurements should be masked by max of
							    // {pressure,load} full scale * 1.1. 5.1.32 firmware seems to have
							    // higher range readings than expected. Eg. 6 psi probe returns values in
							    // the 10s without and over range behaviour. Measurement clamping is
							    // handled in PressureMeasurement so if needed the measurements can be
							    // clamped here before notifying watchers.
								this.OnMeasurementsAvailable(new MeasurementsAvailableEventArgs(measurements));
							}

							// Hex dump of the whole batch, two digits per byte with no separators,
							// written only when the switch is on.
							if (unexpectedBytes && SensorDiagnostics.HighSpeedStreamSwitch.Enabled)
							{
								var byteString = new StringBuilder();
								for (int i = 0; i < dataBytes.Length; ++i)
								{
									byteString.AppendFormat("{0:X2}", dataBytes[i]);
								}
								SensorDiagnostics.SensorSource.TraceEvent(
									TraceEventType.Verbose,
									0,
									"Stream Error: Stream={{{0}}}",
									byteString.ToString());
							}

							// Bytes from pos onward, a tail shorter than six bytes or an
							// incomplete packet, are kept in the ten-byte buffer for the next
							// batch.
							if (pos < dataBytes.Length)
							{
								bufferOffset = 0;
								bufferLength = dataBytes.Length - pos;
								Buffer.BlockCopy(dataBytes, pos, buffer, 0, bufferLength);
							}
							else
							{
								bufferLength = 0;
							}
						}
					}

					// After the loop, PS is written twice with 200 ms pauses, the same command
					// Initialize sends, and the input is drained so leftover stream bytes are not
					// read as the next command's reply.
					this.Device.Write("PS\r");

					Thread.Sleep(200);
					this.Device.Write("PS\r");
					Thread.Sleep(200);

					this.Device.ReadExisting();
				}
				catch (Exception ex) when (ex is FtdiException || ex is TimeoutException || ex is ArgumentException)
				{
					// Transport faults, timeouts and ArgumentException are traced with the sensor
					// identifier and end the thread; other exception types leave the thread after
					// the finally block runs.
					SensorDiagnostics.SensorSource.TraceException(
						TraceEventType.Error,
						0,
						"{1:O}: FTDI error while streaming binary readings {2}: {0}",
						ex,
						DateTime.Now,
						this.Identifier);
				}
				catch (ThreadAbortException)
				{
				}
				finally
				{
					timer.Stop();
					this.Device.DataReceived -= dataReceivedHandler;
					
					// Set last, after the handler is removed, so IsStreaming turns false and
					// StopStreaming's Join sees the end only once cleanup is done.
					this.notStreamingEvent.Set();
				}
			}
		}
		
		#endregion
	}
}
