/*
 * Drives a pressure sensor over an FTDI serial link with a line-based text protocol: each command
 * is written as a line, the reply lines are read, and then the stream is drained up to the ">"
 * prompt. Initialize confirms the prompt is present, then reads the filter settings and the ENQ
 * identity and range into nullable cache fields. The property getters query the device again only
 * while their cache field is empty. Pressure readings come from the "P" query, whose unit suffix
 * is looked up in a static table that yields both the engineering unit and the reference type.
 * Until IsInitialized is true, the query methods throw InvalidOperationException; FtdiException is
 * wrapped in SensorException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Reflection;
using System.Text;

using Peldenor.Cake.Measures;
using Peldenor.IO.D2xx;

namespace Peldenor.Cake.Sensors.Usb
{
	[UsbDescription("USB Pressure")]
	public class PX409UsbSensorD2xx
		: UsbSensorBaseD2xx, IFirmwareDescription, ICalibratedPressureRange, ICalibratedRange
	{
		/// <summary>
		/// Every exchange finishes with ReadTo(UserPrompt), so prompt text left over from one reply
		/// is not read as part of the next one.
		/// </summary>
		private const string							UserPrompt	= ">";
		private const string							IdPrefix	= "PX409-USB";

		/// <summary>
		/// Cached device answers. A null or empty string, or a nullable with no value, means "not
		/// read yet" and makes the matching getter query the device.
		/// </summary>
		private string									firmwareName;
		private string 									firmwareVersion;
		private string									calibratedRange;
		private EngineeringUnit?						unitOfMeasure;
		private PressureReferenceType?					pressureReferenceType;
		private double?									lowRange;
		private double?									highRange;
		private int?									calibratedDecimalPlaces;
		private int?									movingAverageFilterValue;
		private int?									iirFilterValue;

		public PX409UsbSensorD2xx(FtdiDeviceInfo deviceInfo) : base(deviceInfo)
		{
			IdentifierPrefix	= IdPrefix;
		}

		/// <summary>
		/// ReadEnq fills name, version, range text, unit, reference type, low and high in a single
		/// exchange, so a miss on any one of these getters refreshes all seven.
		/// </summary>
		public string FirmwareName
		{
			get
			{
				if (string.IsNullOrEmpty(firmwareName))
				{
					ReadEnq();
				}

				return firmwareName;
			}
		}

		public string FirmwareVersion
		{
			get
			{
				if (string.IsNullOrEmpty(firmwareVersion))
				{
					ReadEnq();
				}

				return firmwareVersion;
			}
		}

		public string CalibratedRange
		{
			get
			{
				if (string.IsNullOrEmpty(calibratedRange))
				{
					ReadEnq();
				}

				return calibratedRange;
			}
		}

		public EngineeringUnit UnitOfMeasure
		{
			get
			{
				if (!unitOfMeasure.HasValue)
				{
					ReadEnq();
				}

				return unitOfMeasure.Value;
			}
		}

		public PressureReferenceType PressureReference
		{
			get
			{
				if (!pressureReferenceType.HasValue)
				{
					ReadEnq();
				}

				return pressureReferenceType.Value;
			}
		}

		public double LowRange
		{
			get
			{
				if (!lowRange.HasValue)
				{
					ReadEnq();
				}

				return lowRange.Value;
			}
		}

		public double HighRange
		{
			get
			{
				if (!highRange.HasValue)
				{
					ReadEnq();
				}

				return highRange.Value;
			}
		}

		/// <summary>
		/// Unlike the range values, this is taken from the formatting of a live P reading rather
		/// than from ENQ.
		/// </summary>
		public int CalibratedDecimalPlaces
		{
			get
			{
				if (!calibratedDecimalPlaces.HasValue)
				{
					ReadCalibratedDecimalPlaces();
				}

				return calibratedDecimalPlaces.Value;
			}
		}

		public int MovingAverageFilterValue
		{
			get
			{
				if (!movingAverageFilterValue.HasValue)
				{
					ReadMovingAverageFilterValue();
				}

				return movingAverageFilterValue.Value;
			}
			// The cache holds the value the device echoes back, not the argument passed in.
			set
			{
				WriteMovingAverageFilterValue(value);
			}
		}

		public int IirFilterValue
		{
			get
			{
				if (!iirFilterValue.HasValue)
				{
					ReadIirFilterValue();
				}

				return iirFilterValue.Value;
			}
			set
			{
				WriteIirFilterValue(value);
			}
		}

		public PressureMeasurement GetPressure()
		{
			if (!IsInitialized)
			{
				throw MustBeInitializedException();
			}

			// Send P query
			// Expected response: DDDD.DD UUUUU, where DDDD.DD is the decimal pressure value and UUUUU the units followed by the reference type, then a prompt.

			try
			{
				// P returns one reply line followed by the prompt.
				Device.WriteLine("P");
				string line = Device.ReadLine();
				Device.ReadTo(UserPrompt);

				// Splitting at the first space only keeps multi-word units whole: "12.34 bar G"
				// gives ["12.34", "bar G"], and "bar G" then matches a key in the table.
				string[] response = line.Split(new []{' '}, 2);
				if (response.Length != 2)
				{
					throw new SensorException("Unexpected response from P query");
				}

				try
				{
					double pressure = double.Parse(response[0], CultureInfo.InvariantCulture);

					// An unknown suffix makes the indexer throw KeyNotFoundException, which the
					// catch below turns into a SensorException.
					Tuple<EngineeringUnit, PressureReferenceType> unitsReferenceType = pressureUnitsMapping[response[1]];

					return new PressureMeasurement(pressure, unitsReferenceType.Item1, unitsReferenceType.Item2);
				}
				catch (Exception e)
				{
					throw new SensorException("Unexpected response from P query", e);
				}
			}
			catch (FtdiException e)
			{
				throw new SensorException("Error communicating with device", e);
			}
		}

		/// <summary>
		/// Times GetPressure only when diagnostic timing is enabled. The elapsed time is read
		/// before Stop, and if GetPressure throws, no trace is written.
		/// </summary>
		public override Measurement GetMeasurement()
		{
			Stopwatch sw = null;
			if (SensorDiagnostics.GetMeasurementTiming.Enabled)
			{
				sw = new Stopwatch();
				sw.Start();
			}
			Measurement m = GetPressure();
			if ((sw != null) && (sw.IsRunning))
			{
				long elapsed = sw.ElapsedMilliseconds;
				sw.Stop();
				SensorDiagnostics.SensorSource.TraceEvent(TraceEventType.Verbose, 0, "({0}) {1}.{2} took {3} ms", UsbSerialNumber, GetType().Name, MethodBase.GetCurrentMethod().Name, elapsed);
			}

			return m;
		}

		/// <summary>
		/// Sending a blank line makes the device print a prompt. ReadTo consumes everything up to
		/// it and ReadExisting discards whatever follows, so later replies start clean. After that,
		/// both filter values and the ENQ data are loaded into the caches; decimal places stay
		/// unread until first requested.
		/// </summary>
		public override void Initialize()
		{
			base.Initialize();

			// Check for prompt
			Device.WriteLine(" ");
			Device.ReadTo(UserPrompt);
			Device.ReadExisting();

			ReadIirFilterValue();
			ReadMovingAverageFilterValue();
			ReadEnq();
		}

		/// <summary>
		/// 9600 baud, 8N1, no handshake. NewLine must be CRLF for ReadLine to split the device's
		/// reply lines, and reads or writes that exceed 1500 ms time out.
		/// </summary>
		protected override void SetupDevice()
		{
			Device.BaudRate		= 9600;
			Device.DataBits		= 8;
			Device.Parity		= Parity.None;
			Device.StopBits		= StopBits.One;
			Device.Handshake	= Handshake.None;
			Device.NewLine		= "\r\n";
			Device.Encoding		= Encoding.ASCII;
			Device.ReadTimeout	= 1500;
			Device.WriteTimeout = 1500;
		}

		/// <summary>
		/// The empty key covers a reply whose unit part is empty, for example "12.34 ", which
		/// splits into ["12.34", ""] and maps to Unknown/Unknown.
		/// </summary>
		private static readonly Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>> pressureUnitsMapping
			= new Dictionary<string, Tuple<EngineeringUnit, PressureReferenceType>>()
			{
				{ string.Empty,	Tuple.Create(EngineeringUnit.Unknown,				PressureReferenceType.Unknown)		},
				{ "PSIG",		Tuple.Create(EngineeringUnit.Psi,					PressureReferenceType.Gauge)		},
				{ "PSIA",		Tuple.Create(EngineeringUnit.Psi,					PressureReferenceType.Absolute)		},
				{ "PSID",		Tuple.Create(EngineeringUnit.Psi,					PressureReferenceType.Differential)	},
				{ "PSIV",		Tuple.Create(EngineeringUnit.Psi,					PressureReferenceType.Vacuum)		},
				{ "in-H2O",		Tuple.Create(EngineeringUnit.InchesOfWaterAt4C,		PressureReferenceType.Gauge)		},
				{ "in-Hg A",	Tuple.Create(EngineeringUnit.InchesOfMercury,		PressureReferenceType.Absolute)		},
				{ "hPa A",		Tuple.Create(EngineeringUnit.Hectopascal,			PressureReferenceType.Absolute)		},
				{ "in-H2O D",	Tuple.Create(EngineeringUnit.InchesOfWaterAt4C,		PressureReferenceType.Differential)	},
				{ "bar G",		Tuple.Create(EngineeringUnit.Bar,					PressureReferenceType.Gauge)		},
				{ "bar A",		Tuple.Create(EngineeringUnit.Bar,					PressureReferenceType.Absolute)		},
				{ "bar D",		Tuple.Create(EngineeringUnit.Bar,					PressureReferenceType.Differential)	},
				{ "bar V",		Tuple.Create(EngineeringUnit.Bar,					PressureReferenceType.Vacuum)		},
				{ "mbar G",		Tuple.Create(EngineeringUnit.Millibar,				PressureReferenceType.Gauge)		},
				{ "mbar A",		Tuple.Create(EngineeringUnit.Millibar,				PressureReferenceType.Absolute)		},
				{ "mbar D",		Tuple.Create(EngineeringUnit.Millibar,				PressureReferenceType.Differential)	},
				{ "mbar V",		Tuple.Create(EngineeringUnit.Millibar,				PressureReferenceType.Vacuum)		}
			};

		private static InvalidOperationException MustBeInitializedException()
		{
			return new InvalidOperationException("Sensor must be initialized");
		}

		private void ReadEnq()
		{
			if (!IsInitialized)
			{
				throw MustBeInitializedException();
			}

			// Send ENQ
			// Expected response: three lines followed by a prompt
			// firmware name
			// firmware version
			// calibrated range in the form "low to high units", e.g. 0 to 0.0000001500000 PSIG
			try
			{
				Device.WriteLine("ENQ");

				firmwareName		= Device.ReadLine();
				firmwareVersion		= Device.ReadLine();
				calibratedRange		= Device.ReadLine();
				Device.ReadTo(UserPrompt);

				// The limit of 4 keeps a spaced unit together: "-14.7 to 100 bar G" gives
				// ["-14.7", "to", "100", "bar G"].
				string[] response = calibratedRange.Split(new []{' '}, 4);
				if (response.Length != 4 || response[1] != "to")
				{
					throw new SensorException("Unexpected response to ENQ query");
				}

				// Only FtdiException is caught here, so a KeyNotFoundException from this lookup or
				// a FormatException from the parses below reaches the caller as is. The three
				// string fields have already been assigned by then.
				Tuple<EngineeringUnit, PressureReferenceType> unitsReferenceType = pressureUnitsMapping[response[3]];

				unitOfMeasure			= unitsReferenceType.Item1;
				pressureReferenceType	= unitsReferenceType.Item2;

				lowRange				= double.Parse(response[0], CultureInfo.InvariantCulture);
				highRange				= double.Parse(response[2], CultureInfo.InvariantCulture);
			}
			catch (FtdiException e)
			{
				throw new SensorException("Error communicating with device", e);
			}

		}

		private void ReadCalibratedDecimalPlaces()
		{
			if (!IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				// Any pending input is discarded first so that ReadLine returns the reply to this
				// P query.
				Device.ReadExisting();
				Device.WriteLine("P");
				string line = Device.ReadLine();
				Device.ReadTo(UserPrompt);
				string[] response = line.Split(new []{' '}, 2);
				if (response.Length != 2)
				{
					throw new SensorException("Unexpected response from P query");
				}

				// The count is the number of characters after the point: "12.340" has the point at
				// index 2 and length 6, so 6 - (2 + 1) = 3. A value with no point gives 0.
				int point = response[0].IndexOf('.');
				if (point != -1)
				{
					calibratedDecimalPlaces = response[0].Trim().Length - (point + 1);
				}
				else
				{
					calibratedDecimalPlaces = 0;
				}
			}
			catch (FtdiException e)
			{
				throw new SensorException("Error communicating with device", e);
			}
		}

		private int ReadMovingAverageFilterValue()
		{
			if (!IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				Device.WriteLine("MFILTER");
				string line = Device.ReadLine();
				Device.ReadTo(UserPrompt);

				// Expected response: M = DDD
				string[] response = line.Split(new []{' '}, 3);
				if (response.Length != 3 || response[0] != "M" || response[1] != "=")
				{
					throw new SensorException("Unexpected response to MFILTER query");
				}

				// A FormatException from int.Parse is not caught and reaches the caller directly.
				int value = int.Parse(response[2]);
				movingAverageFilterValue = value;
				return value;
			}
			catch (FtdiException e)
			{
				throw new SensorException("Error communicating with device", e);
			}
		}

		/// <summary>
		/// The device answers the set command in the same "M = DDD" form as the query, and that
		/// echoed value becomes the cache.
		/// </summary>
		private void WriteMovingAverageFilterValue(int value)
		{
			if (!IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				Device.WriteLine("MFILTER " + value.ToString(CultureInfo.InvariantCulture));
				string line = Device.ReadLine();
				Device.ReadTo(UserPrompt);

				// Expected response: M = DDD
				string[] response = line.Split(new []{' '}, 3);
				if (response.Length != 3 || response[0] != "M" || response[1] != "=")
				{
					throw new SensorException("Unexpected response to MFILTER command");
				}

				int setvalue= int.Parse(response[2]);
				movingAverageFilterValue = setvalue;
			}
			catch (FtdiException e)
			{
				throw new SensorException("Error communicating with device", e);
			}
		}

		/// <summary>
		/// Same exchange as ReadMovingAverageFilterValue, but with the IFILTER command and an "I"
		/// tag in the reply.
		/// </summary>
		private int ReadIirFilterValue()
		{
			if (!IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				Device.WriteLine("IFILTER");
				string line = Device.ReadLine();
				Device.ReadTo(UserPrompt);

				// Expected response: I = DDD
				string[] response = line.Split(new []{' '}, 3);
				if (response.Length != 3 || response[0] != "I" || response[1] != "=")
				{
					throw new SensorException("Unexpected response to IFILTER query");
				}

				int value = int.Parse(response[2]);
				iirFilterValue = value;
				return value;
			}
			catch (FtdiException e)
			{
				throw new SensorException("Error communicating with device", e);
			}
		}

		private void WriteIirFilterValue(int value)
		{
			if (!IsInitialized)
			{
				throw MustBeInitializedException();
			}

			try
			{
				// The reply's "I = DDD" value, not the requested value, is stored in
				// iirFilterValue.
				Device.WriteLine("IFILTER " + value.ToString(CultureInfo.InvariantCulture));
				string line = Device.ReadLine();
				Device.ReadTo(UserPrompt);

				// Expected response: I = DDD
				string[] response = line.Split(new []{' '}, 3);
				if (response.Length != 3 || response[0] != "I" || response[1] != "=")
				{
					throw new SensorException("Unexpected response to IFILTER command");
				}

				int setvalue=int.Parse(response[2]);
				iirFilterValue = setvalue;
			}
			catch (FtdiException e)
			{
				throw new SensorException("Error communicating with device", e);
			}
		}
	}
}
