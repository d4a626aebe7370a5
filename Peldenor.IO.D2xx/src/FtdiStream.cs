/*
 * Wraps an FTDI device, reached through D2XX native calls, as a .NET Stream that cannot seek. The
 * constructor opens the device by location id on Windows and by serial number elsewhere, applies
 * the timeouts and latency timer, and then starts a background listener thread. That thread waits
 * on a driver receive-character notification and raises ByteReceived on the thread pool. Read and
 * Write pass data through temporary arrays to FT_Read and FT_Write, and a transfer that comes up
 * short becomes a TimeoutException. EEPROM access picks the older FT_EE_* calls or the FT_EEPROM_*
 * calls from the library version, and Dispose stops the listener before it closes the shared
 * handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Peldenor.IO.D2xx
{
	class FtdiStream : Stream, IDisposable
	{
		private FtdiDeviceInfo ftdiInfo;
		private SafeFtdiHandle ftdiHandle;

		private FtdiEventListener eventListener;
        /// <summary>
        /// Delegate list behind ByteReceived. The event accessors change it without a lock, and
        /// OnByteReceived reads it from listener tasks.
        /// </summary>
        private EventHandler byteReceivedHandler;

        /// <summary>
        /// Timeout.Infinite is not sent to the driver as -1. SetTimeouts turns it into
        /// UInt32.MaxValue.
        /// </summary>
        private int readTimeout = Timeout.Infinite;
		private int writeTimeout = Timeout.Infinite;
		private byte latencyTimer = 16;			// default value that FTDI writes to devices, checked with G2232C
		private int receiveBufferSize = 4096;	// default value that FTDI writes to devices, checked with G2232C
		private int transmitBufferSize = 4096;	// default value that FTDI writes to devices, checked with G2232C

		/// <summary>
		/// Requires a non-null info object for a device not opened elsewhere. Open throws
		/// FtdiException if the driver refuses the device.
		/// </summary>
		public FtdiStream(FtdiDeviceInfo info)
		{
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

			if (info.IsOpenedInAnotherProcess)
			{
				throw new ArgumentException("Device is opened in another process.", "info");
            }

            // Must be assigned before Open, which reads LocationId or SerialNumber from it to
            // choose the device.
            ftdiInfo = info;
            this.Open();

            // Created after Open because the listener copies ftdiHandle when it is built. Created
            // earlier, it would capture a null handle.
            eventListener = new FtdiEventListener(this);
        }

        public event EventHandler ByteReceived
        {
            add
            {
                // Lock-free add. If another thread replaced the delegate between the read and the
                // CompareExchange, the swap fails and the combine is retried on the newer value,
                // so no subscription is lost.
                EventHandler initHandler, newHandler;
                do
                {
                    initHandler = byteReceivedHandler;
                    newHandler = (EventHandler)Delegate.Combine(initHandler, value);
                } while (Interlocked.CompareExchange(ref byteReceivedHandler, newHandler, initHandler) != initHandler);
            }
            remove
            {
                EventHandler initHandler, newHandler;
                do
                {
                    initHandler = byteReceivedHandler;
                    // Removing a handler that was never added leaves the delegate unchanged, and
                    // the loop still finishes after one successful swap.
                    newHandler = (EventHandler)Delegate.Remove(initHandler, value);
                } while (Interlocked.CompareExchange(ref byteReceivedHandler, newHandler, initHandler) != initHandler);
            }
        }

        public FtdiDeviceInfo DeviceInfo
		{
			get { return ftdiInfo; }
		}

		public bool IsOpen
		{
			// Becomes false once the handle is disposed, which happens in CyclePort and Dispose.
			// Every FTDI setter below then only stores its value.
			get { return (ftdiHandle != null) && !ftdiHandle.IsInvalid && !ftdiHandle.IsClosed; }
		}

		// Derived from Stream.
		public override bool CanRead
		{
			get { return IsOpen; }
		}

		public override bool CanWrite
		{
			get { return IsOpen; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanTimeout
		{
			get { return true; }
		}

		public override int ReadTimeout
		{
			get { return readTimeout; }
			set
			{
				// The native call sets both timeouts together, so changing one re-sends the other
				// from its field.
				readTimeout = value;

				// If port is open then change and update timeouts.
				if (IsOpen)
				{
					this.SetTimeouts(ReadTimeout, WriteTimeout);
				}
			}
		}

		public override int WriteTimeout
		{
			get { return writeTimeout; }
			set
			{
				writeTimeout = value;

				// If port is open then change and update timeouts.
				if (IsOpen)
				{
					this.SetTimeouts(ReadTimeout, WriteTimeout);
				}
			}
		}

		#region " FTDI Properties "

		public byte LatencyTimer
		{
			get { return latencyTimer; }
			// The device write comes first. If it throws, for example for 0, the field keeps its
			// old value, so the field never holds a value the device rejected.
			set
			{
				// If port is open update value in device.
				if (IsOpen)
				{
					WriteLatencyTimer(value);
                }

				latencyTimer = value;
			}
		}

		public int ReceiveBufferSize
		{
			get { return receiveBufferSize; }
			set
			{
				// If port is open update value in device.
				if (IsOpen)
				{
					// The driver takes both sizes in one call, so the stored transmit size is
					// re-sent with the new receive size. The % 64 check in WriteTransferSizes
					// applies only on this open path.
					WriteTransferSizes((uint)value, (uint)transmitBufferSize);
				}

				receiveBufferSize = value;
			}
		}

		public int TransmitBufferSize
		{
			get { return transmitBufferSize; }
			set
			{
				// If port is open update value in device.
				if (IsOpen)
				{
					// Mirror of ReceiveBufferSize: the stored receive size travels with the new
					// transmit size.
					WriteTransferSizes((uint)receiveBufferSize, (uint)value);
				}

				transmitBufferSize = value;
			}
		}

		public FTVersion DriverVersion
		{
			get
			{
				uint version;
				FTStatus status;

				// Port must be open to get driver version.
				if (!IsOpen)
				{
					throw new InvalidOperationException("Must open connection to get driver version");
				}

				// The raw packed value is decoded in the FTVersion constructor.
				status = NativeMethods.FT_GetDriverVersion(ftdiHandle, out version);
				if (status != FTStatus.Ok)
				{
					throw new FtdiException(status, "Error retreiving driver version");
				}

				return new FTVersion(version);
			}
		}

		#endregion

		#region " Stream implementation "

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Does nothing: data goes to the driver directly in Write, and no managed buffer holds
		/// pending bytes.
		/// </summary>
		public override void Flush()
		{
		}

		#endregion

		#region " FTDI API implementation "

		/// <summary>
		/// No IsOpen check. Any problem surfaces as the driver status, wrapped by
		/// UnexpectedStatusException.
		/// </summary>
		public void ResetDevice()
		{
			FTStatus status = NativeMethods.FT_ResetDevice(ftdiHandle);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
        }

		public void ResetPort()
		{
			FTStatus status = NativeMethods.FT_ResetPort(ftdiHandle);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
        }

		/// <summary>
		/// After this call the stream cannot be reopened, because Open is private and called only
		/// from the constructor. A new FtdiStream is needed to reach the device again.
		/// </summary>
		public void CyclePort()
		{
			try
			{
				// Even when this status is not Ok, the finally block still disposes the handle.
				FTStatus status = NativeMethods.FT_CyclePort(ftdiHandle);
				if (status != FTStatus.Ok)
				{
					throw UnexpectedStatusException(status);
				}
			}
			finally
			{
				// Close this object because it's handle is now considered closed.
				ftdiHandle.Dispose();
			}
        }

        public void SetBaudRate(long baudRate)
		{
			// Convert.ToUInt32 throws OverflowException for negative rates or rates above
			// UInt32.MaxValue before the driver is called.
			FTStatus status = NativeMethods.FT_SetBaudRate(ftdiHandle, Convert.ToUInt32(baudRate));
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
        }

		public void SetTimeouts(long readTimeout, long writeTimeout)
		{
			// Only exactly Timeout.Infinite (-1) maps to UInt32.MaxValue. Other negative values
			// make Convert.ToUInt32 throw OverflowException.
			FTStatus status = NativeMethods.FT_SetTimeouts(ftdiHandle, readTimeout == Timeout.Infinite ? UInt32.MaxValue : Convert.ToUInt32(readTimeout),
																	   writeTimeout == Timeout.Infinite ? UInt32.MaxValue : Convert.ToUInt32(writeTimeout));
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
        }

		public void SetDataCharacteristics(FTWordLength dataBits, FTStopBits stopBits, FTParity parity)
		{
			FTStatus status = NativeMethods.FT_SetDataCharacteristics(ftdiHandle, dataBits, stopBits, parity);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
        }

		public void SetFlowControl(FTFlowControl flowControl)
		{
			// Zero is passed for both XON and XOFF characters when no software flow-control
			// characters are given.
			FTStatus status = NativeMethods.FT_SetFlowControl(ftdiHandle, flowControl, 0, 0);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
        }

		public void SetFlowControl(FTFlowControl flowControl, byte xOnChar, byte xOffChar)
		{
			FTStatus status = NativeMethods.FT_SetFlowControl(ftdiHandle, flowControl, xOnChar, xOffChar);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
        }

		public string GetPortName()
		{
			uint portNumber;
			FTStatus status;

			if (!IsOpen)
			{
				throw ConnectionMustBeOpenException();
			}

			status = NativeMethods.FT_GetComPortNumber(ftdiHandle, out portNumber);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			// The driver reports UInt32.MaxValue when no COM port is assigned, so null is returned
			// then.
			if(portNumber == UInt32.MaxValue)
			{
				return null;
			}
			else
			{
				// For example, portNumber 5 yields "COM5".
				return String.Format("COM{0}", portNumber);
			}
		}

		/// <summary>
		/// The X Series check runs before the open check, so an X Series device gets that message
		/// even when closed.
		/// </summary>
		public FtdiProgramData ReadProgramData()
		{
			// FT_EE_Read is not available for X Series FTDI device types
			if (this.DeviceInfo.DeviceType == FTDeviceType.XSeries)
			{
				throw new InvalidOperationException("Not valid for X Series FTDI device types.");
			}

			if (!IsOpen)
			{
				throw ConnectionMustBeOpenException();
			}

			// Starts from NativeMethods.InitializedProgramData rather than a default struct, and
			// the native read fills it in place through ref.
			NativeMethods.FtdiProgramData programData = NativeMethods.InitializedProgramData;
			FTStatus status = NativeMethods.FT_EE_Read(ftdiHandle, ref programData);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			return new FtdiProgramData(programData);
        }

		public void WriteProgramData(FtdiProgramData programData)
		{
			// FT_EE_Program is not available for X Series FTDI device types
			if (this.DeviceInfo.DeviceType == FTDeviceType.XSeries)
			{
				throw new InvalidOperationException("Not valid for X Series FTDI device types.");
			}

			// Port must be open to write eeprom program.
			if (!IsOpen)
			{
				throw ConnectionMustBeOpenException();
			}

			// All four identification strings are checked before the native program call, so empty
			// values never reach the device.
			NativeMethods.FtdiProgramData programdata = programData.ProgramData;
			if (String.IsNullOrEmpty(programdata.serialNumber) 
				|| String.IsNullOrEmpty(programdata.description) 
				|| String.IsNullOrEmpty(programdata.manufacturerId) 
				|| String.IsNullOrEmpty(programdata.manufacturer))
			{
				throw new ArgumentException("program data must have not null, not empty strings for serialNumber, description, manufacturerId, and manufacturer");
			}

			FTStatus status = NativeMethods.FT_EE_Program(ftdiHandle, ref programdata);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
        }

		/// <summary>
		/// Chooses the read path from the library version: below 0x30000 it uses FT_EE_Read,
		/// otherwise FT_EEPROM_Read through Read232REeprom. On either path only Device232R returns
		/// an object; every other type throws.
		/// </summary>
		public FtdiEeprom ReadEeprom()
		{
			uint version;
			NativeMethods.FT_GetLibraryVersion(out version);

			// Not all versions support determining the actual eeprom at time of read.
			if (version < 0x30000)
			{
				// FT_EE_Read is not available for X Series FTDI device types
				if (this.DeviceInfo.DeviceType == FTDeviceType.XSeries)
				{
					throw new InvalidOperationException("FTDI D2XX version does not support this operation.");
				}

				// The X Series case was rejected just above, so this read runs only for other
				// types. Its result is used only if the switch below finds Device232R.
				NativeMethods.FtdiProgramData programData = NativeMethods.InitializedProgramData;
				FTStatus status = NativeMethods.FT_EE_Read(ftdiHandle, ref programData);
				if (status != FTStatus.Ok)
				{
					throw new FtdiException(status);
				}

				switch (ftdiInfo.DeviceType)
				{
					case FTDeviceType.Bm:
					case FTDeviceType.Am:
					case FTDeviceType.Device100AX:
					case FTDeviceType.Device2232C:
						throw new FtdiException("Unsupported FTDI device type.");
					case FTDeviceType.Device232R:
						return new FT232REeprom(programData);
					case FTDeviceType.XSeries:
					default:
						throw new FtdiException("Unknown FTDI device type.");
				}
			}
			else
			{
				// Newer library path: only Device232R has a typed reader wired in here, and each
				// other type throws before any native read.
				switch (ftdiInfo.DeviceType)
				{
					case FTDeviceType.Bm:
					case FTDeviceType.Am:
					case FTDeviceType.Device100AX:
					case FTDeviceType.Device2232C:
						throw new FtdiException("Unsupported FTDI device type.");
					case FTDeviceType.Device232R:
						// For FT_GetDeviceInfo() we would pass FT_DEVICE_232R
						NativeMethods.FtdiEeprom232R eeprom232R = Read232REeprom(out String manufacturer232R, out String manufacturerId232R, out String description232R, out String serialNumber232R);
						// Builds the result from the native struct and the four strings the reader
						// returned through its out parameters.
						return new FT232REeprom(eeprom232R, manufacturer232R, manufacturerId232R, description232R, serialNumber232R);

					case FTDeviceType.Device2232H:
						throw new FtdiException("Unsupported FTDI device type.");
					case FTDeviceType.Device4232H:
						throw new FtdiException("Unsupported FTDI device type.");
					case FTDeviceType.Device232H:
						throw new FtdiException("Unsupported FTDI device type.");
					case FTDeviceType.XSeries:
						throw new FtdiException("Unsupported FTDI device type.");

					default:
						throw new FtdiException("Unknown FTDI device type.");
				}
			}
		}

		/// <summary>
		/// Accepts only an FT232REeprom. On libraries below 0x30000 it writes through FT_EE_Program
		/// using the object's program data, and otherwise through FT_EEPROM_Program.
		/// </summary>
		public void WriteEeprom(FT232REeprom eeprom)
		{
			uint version;
			NativeMethods.FT_GetLibraryVersion(out version);

			FTStatus status;
			// On older libraries the older program call is the only one made, because they lack
			// FT_EEPROM_Program.
			if (version < 0x30000)
			{
				// FT_EE_Program is not available for X Series FTDI device types
				if (this.DeviceInfo.DeviceType == FTDeviceType.XSeries)
				{
					throw new InvalidOperationException("FTDI D2XX version does not support this operation.");
				}

				NativeMethods.FtdiProgramData programData = eeprom.GetProgramData().ProgramData;

				status = NativeMethods.FT_EE_Program(ftdiHandle, ref programData);
				if (status != FTStatus.Ok)
				{
					throw new FtdiException(status);
				}
				return;
			}

			// Newer path: the struct is passed by ref together with its marshalled size and the
			// four strings, kept as separate arguments.
			NativeMethods.FtdiEeprom232R eeprom232R = eeprom.Eeprom;
			status = NativeMethods.FT_EEPROM_Program(ftdiHandle, ref eeprom232R, (uint)Marshal.SizeOf(eeprom232R), eeprom.Manufacturer, eeprom.ManufacturerId, eeprom.Description, eeprom.SerialNumber);
			if (status != FTStatus.Ok)
			{
				throw new FtdiException(status);
			}
		}

		# endregion

		private static InvalidOperationException ConnectionMustBeOpenException()
		{
			return new InvalidOperationException("Device is not connected.");
		}

		/// <summary>
		/// Asks the driver how many received bytes are queued. Read can take this many without
		/// waiting for the read timeout.
		/// </summary>
		public int GetRxByteCount()
		{
			uint rxQueueCount;
			FTStatus status = NativeMethods.FT_GetQueueStatusEx(ftdiHandle, out rxQueueCount);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			return (int)rxQueueCount;
		}

		/// <summary>
		/// Reads through a temporary array that starts at index 0, then copies only the bytes
		/// received into buffer at offset.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			// A zero count returns at once without calling the driver. This also keeps the
			// zero-byte case away from the timeout check below.
			if (count == 0)
			{
				return 0;
			}

			byte[] databuffer = new byte[count];
			uint bytesRead;
			FTStatus status = NativeMethods.FT_Read(ftdiHandle, databuffer, Convert.ToUInt32(count), out bytesRead);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
			// A successful status with no bytes means the read timeout ran out, so a nonzero count
			// never returns 0 here; it raises TimeoutException instead.
			if (bytesRead == 0)
			{
				throw new TimeoutException();
			}

			// If the driver returned fewer bytes than requested, for example 3 of 10, only
			// buffer[offset..offset+3] is overwritten.
			Array.Copy(databuffer, 0, buffer, offset, bytesRead);

			return (int)bytesRead;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Copies the requested slice so the driver always receives data starting at index 0.
			byte[] databuffer = new byte[count];
			Array.Copy(buffer, offset, databuffer, 0, count);

			uint bytesWritten;
			FTStatus status = NativeMethods.FT_Write(ftdiHandle, databuffer, Convert.ToUInt32(count), out bytesWritten);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}
			// With no error status, fewer bytes written means the write timeout expired.
			if (bytesWritten < count)
			{
				throw new TimeoutException();
			}
        }

		public void WaitForBytes()
		{
			// AutoReset means one waiter is released per signal. This replaces any notification
			// registered earlier on the same handle, so the listener's is registered again after
			// the wait.
			using (EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset))
			{
				FTStatus status = NativeMethods.FT_SetEventNotification(ftdiHandle, NativeMethods.FtdiEventStatus.FT_EVENT_RXCHAR, eventWaitHandle.SafeWaitHandle);
				if (status != FTStatus.Ok)
				{
					throw UnexpectedStatusException(status);
				}

				eventWaitHandle.WaitOne();
				NativeMethods.FT_SetEventNotification(ftdiHandle, NativeMethods.FtdiEventStatus.FT_EVENT_RXCHAR, eventListener.notificationResetEvent.SafeWaitHandle);
			}
		}

		/// <summary>
		/// Same steps as WaitForBytes(), but bounded: returns false if maxWait passes with no
		/// receive event. The listener's notification is registered again on both outcomes.
		/// </summary>
		public bool WaitForBytes(TimeSpan maxWait)
		{
			using (EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset))
			{
				FTStatus status = NativeMethods.FT_SetEventNotification(ftdiHandle, NativeMethods.FtdiEventStatus.FT_EVENT_RXCHAR, eventWaitHandle.SafeWaitHandle);
				if (status != FTStatus.Ok)
				{
					throw UnexpectedStatusException(status);
				}

				bool received = eventWaitHandle.WaitOne(maxWait);
				NativeMethods.FT_SetEventNotification(ftdiHandle, NativeMethods.FtdiEventStatus.FT_EVENT_RXCHAR, eventListener.notificationResetEvent.SafeWaitHandle);
				return received;
			}
		}

		/// <summary>
		/// Does nothing when disposing is false. When true, it stops the listener thread first, so
		/// the thread no longer waits on a registration tied to the handle when the handle is
		/// closed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
            {
				if(eventListener != null)
				{
					eventListener.Dispose();
				}

                // The shared handle is closed here, not by the listener, which only holds a copy
                // of the reference.
                ftdiHandle.Dispose();
			}
		}

		private static FtdiException UnexpectedStatusException(FTStatus status)
		{
			return new FtdiException("Unexpected FTDI status: " + status);
		}

        /// <summary>
        /// Called only from the constructor. The SafeFtdiHandle created next is replaced by the one
        /// FT_OpenEx returns through out.
        /// </summary>
        private void Open()
        {
            if (IsOpen)
            {
                throw new InvalidOperationException("Connection is already open.");
            }

            // NOTE: D2XX documentation states opening device by location is not guaranteed with MacOS/linux.
            ftdiHandle = new SafeFtdiHandle();
            FTStatus status;
            // On Windows the device is opened by its USB location id, and on other platforms by
            // serial number.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                status = NativeMethods.FT_OpenEx(Convert.ToUInt32(ftdiInfo.LocationId), NativeMethods.FtdiOpenExFlags.FT_OPEN_BY_LOCATION, out ftdiHandle);
            }
            else
            {
                status = NativeMethods.FT_OpenEx(ftdiInfo.SerialNumber, NativeMethods.FtdiOpenExFlags.FT_OPEN_BY_SERIAL_NUMBER, out ftdiHandle);
            }
            if (status != FTStatus.Ok)
            {
                throw UnexpectedStatusException(status);
            }

            // Set default timeout values
            this.SetTimeouts(ReadTimeout, WriteTimeout);

            // Set FTDI latency timer
            if (0 == latencyTimer)
            {
                // Reached only if the field holds 0: the device's current latency is read back and
                // adopted. With the initial 16 the else branch writes 16 to the device instead.
                latencyTimer = ReadLatencyTimer();
            }
            else
            {
                WriteLatencyTimer(latencyTimer);
            }
        }

        private void OnByteReceived()
        {
            // The null-conditional operator reads the field once, so a handler removed
            // concurrently cannot turn this into a null call.
            byteReceivedHandler?.Invoke(this, EventArgs.Empty);
        }

        #region "Native Calls"

        private byte ReadLatencyTimer()
        {
            byte latency;
            FTStatus status = NativeMethods.FT_GetLatencyTimer(ftdiHandle, out latency);
            if (status != FTStatus.Ok)
            {
                throw UnexpectedStatusException(status);
            }

            return latency;
        }

        private void WriteLatencyTimer(byte latency)
        {
            // Because the parameter is a byte, in practice only 0 fails this check.
            if (latency < 1 || latency > 255)
            {
                throw new ArgumentException("latency must be between 1 and 255", "latency");
            }

            FTStatus status = NativeMethods.FT_SetLatencyTimer(ftdiHandle, latency);
            if (status != FTStatus.Ok)
            {
                throw UnexpectedStatusException(status);
            }
        }

        /// <summary>
        /// Example: 4096 % 64 == 0 passes, while 4000 % 64 == 32 throws. The receive size is
        /// checked first, so the transmit size is not examined when both are bad.
        /// </summary>
        private void WriteTransferSizes(uint receiveTransferSize, uint transmitTransferSize)
        {
            // Document states these values must be a multiple of 64
            if ((receiveTransferSize % 64) != 0)
            {
                throw new ArgumentException("transfer size must be a multiple of 64", "receiveTransferSize");
            }

            if ((transmitTransferSize % 64) != 0)
            {
                throw new ArgumentException("transfer size must be a multiple of 64", "transmitTransferSize");
            }

            // Both sizes go to the driver in one call, which is why the buffer-size setters always
            // pass a pair.
            FTStatus status = NativeMethods.FT_SetUSBParameters(ftdiHandle, receiveTransferSize, transmitTransferSize);
            if (status != FTStatus.Ok)
            {
                throw UnexpectedStatusException(status);
            }
        }
        #endregion

        #region " FTDI EEPROM read private functions "

        /// <summary>
        /// Each EEPROM reader follows the same steps: preset the device type in the common header,
        /// give the driver string buffers of capacity 40, 16, 40 and 16 plus the struct's
        /// marshalled size, then return the struct and the four strings.
        /// </summary>
        private NativeMethods.FtdiEeprom232B Read232BEeprom(out String manufacturer, out String manufacturerId, out String description, out String serialNumber)
		{
			NativeMethods.FtdiEeprom232B eeprom = new NativeMethods.FtdiEeprom232B();
			// The type is set before the call so the driver fills the layout that matches this
			// struct.
			eeprom.common.deviceType = FTDeviceType.Bm;

			System.Text.StringBuilder manufacturerbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder manufacturerIdbuffer = new System.Text.StringBuilder(16);
			System.Text.StringBuilder descriptionbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder serialbuffer = new System.Text.StringBuilder(16);
			uint eepromSize = (uint)Marshal.SizeOf(eeprom);

			FTStatus status = NativeMethods.FT_EEPROM_Read(ftdiHandle, ref eeprom, eepromSize, manufacturerbuffer, manufacturerIdbuffer, descriptionbuffer, serialbuffer);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			// The StringBuilders hold what the native call wrote, so they are converted only after
			// a successful status.
			manufacturer = manufacturerbuffer.ToString();
			manufacturerId = manufacturerIdbuffer.ToString();
			description = descriptionbuffer.ToString();
			serialNumber = serialbuffer.ToString();

			return eeprom;
		}

		/// <summary>
		/// Same steps as Read232BEeprom, with the header preset to Device2232C for the 2232 layout.
		/// </summary>
		private NativeMethods.FtdiEeprom2232 Read2232Eeprom(out String manufacturer, out String manufacturerId, out String description, out String serialNumber)
		{
			NativeMethods.FtdiEeprom2232 eeprom = new NativeMethods.FtdiEeprom2232();
			eeprom.common.deviceType = FTDeviceType.Device2232C;

			System.Text.StringBuilder manufacturerbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder manufacturerIdbuffer = new System.Text.StringBuilder(16);
			System.Text.StringBuilder descriptionbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder serialbuffer = new System.Text.StringBuilder(16);
			uint eepromSize = (uint)Marshal.SizeOf(eeprom);

			FTStatus status = NativeMethods.FT_EEPROM_Read(ftdiHandle, ref eeprom, eepromSize, manufacturerbuffer, manufacturerIdbuffer, descriptionbuffer, serialbuffer);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			manufacturer = manufacturerbuffer.ToString();
			manufacturerId = manufacturerIdbuffer.ToString();
			description = descriptionbuffer.ToString();
			serialNumber = serialbuffer.ToString();

			return eeprom;
		}

		/// <summary>
		/// The only reader called in this class, from the newer-library path of ReadEeprom for
		/// Device232R.
		/// </summary>
		private NativeMethods.FtdiEeprom232R Read232REeprom(out String manufacturer, out String manufacturerId, out String description, out String serialNumber)
		{
			NativeMethods.FtdiEeprom232R eeprom = new NativeMethods.FtdiEeprom232R();
			eeprom.common.deviceType = FTDeviceType.Device232R;

			System.Text.StringBuilder manufacturerbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder manufacturerIdbuffer = new System.Text.StringBuilder(16);
			System.Text.StringBuilder descriptionbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder serialbuffer = new System.Text.StringBuilder(16);
			uint eepromSize = (uint)Marshal.SizeOf(eeprom);

			FTStatus status = NativeMethods.FT_EEPROM_Read(ftdiHandle, ref eeprom, eepromSize, manufacturerbuffer, manufacturerIdbuffer, descriptionbuffer, serialbuffer);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			manufacturer = manufacturerbuffer.ToString();
			manufacturerId = manufacturerIdbuffer.ToString();
			description = descriptionbuffer.ToString();
			serialNumber = serialbuffer.ToString();

			return eeprom;
		}

		/// <summary>
		/// Same steps as the other readers, with the header preset to Device2232H.
		/// </summary>
		private NativeMethods.FtdiEeprom2232H Read2232HEeprom(out String manufacturer, out String manufacturerId, out String description, out String serialNumber)
		{
			NativeMethods.FtdiEeprom2232H eeprom = new NativeMethods.FtdiEeprom2232H();
			eeprom.common.deviceType = FTDeviceType.Device2232H;

			System.Text.StringBuilder manufacturerbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder manufacturerIdbuffer = new System.Text.StringBuilder(16);
			System.Text.StringBuilder descriptionbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder serialbuffer = new System.Text.StringBuilder(16);
			uint eepromSize = (uint)Marshal.SizeOf(eeprom);

			FTStatus status = NativeMethods.FT_EEPROM_Read(ftdiHandle, ref eeprom, eepromSize, manufacturerbuffer, manufacturerIdbuffer, descriptionbuffer, serialbuffer);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			manufacturer = manufacturerbuffer.ToString();
			manufacturerId = manufacturerIdbuffer.ToString();
			description = descriptionbuffer.ToString();
			serialNumber = serialbuffer.ToString();

			return eeprom;
		}

		/// <summary>
		/// Same steps as the other readers, with the header preset to Device4232H.
		/// </summary>
		private NativeMethods.FtdiEeprom4232H Read4232HEeprom(out String manufacturer, out String manufacturerId, out String description, out String serialNumber)
		{
			NativeMethods.FtdiEeprom4232H eeprom = new NativeMethods.FtdiEeprom4232H();
			eeprom.common.deviceType = FTDeviceType.Device4232H;

			System.Text.StringBuilder manufacturerbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder manufacturerIdbuffer = new System.Text.StringBuilder(16);
			System.Text.StringBuilder descriptionbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder serialbuffer = new System.Text.StringBuilder(16);
			uint eepromSize = (uint)Marshal.SizeOf(eeprom);

			FTStatus status = NativeMethods.FT_EEPROM_Read(ftdiHandle, ref eeprom, eepromSize, manufacturerbuffer, manufacturerIdbuffer, descriptionbuffer, serialbuffer);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			manufacturer = manufacturerbuffer.ToString();
			manufacturerId = manufacturerIdbuffer.ToString();
			description = descriptionbuffer.ToString();
			serialNumber = serialbuffer.ToString();

			return eeprom;
		}

		/// <summary>
		/// Same steps as the other readers, with the header preset to Device232H.
		/// </summary>
		private NativeMethods.FtdiEeprom232H Read232HEeprom(out String manufacturer, out String manufacturerId, out String description, out String serialNumber)
		{
			NativeMethods.FtdiEeprom232H eeprom = new NativeMethods.FtdiEeprom232H();
			eeprom.common.deviceType = FTDeviceType.Device232H;

			System.Text.StringBuilder manufacturerbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder manufacturerIdbuffer = new System.Text.StringBuilder(16);
			System.Text.StringBuilder descriptionbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder serialbuffer = new System.Text.StringBuilder(16);
			uint eepromSize = (uint)Marshal.SizeOf(eeprom);

			FTStatus status = NativeMethods.FT_EEPROM_Read(ftdiHandle, ref eeprom, eepromSize, manufacturerbuffer, manufacturerIdbuffer, descriptionbuffer, serialbuffer);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			manufacturer = manufacturerbuffer.ToString();
			manufacturerId = manufacturerIdbuffer.ToString();
			description = descriptionbuffer.ToString();
			serialNumber = serialbuffer.ToString();

			return eeprom;
		}

		/// <summary>
		/// Same steps as the other readers, with the header preset to XSeries.
		/// </summary>
		private NativeMethods.FtdiEepromXSeries ReadXSeriesEeprom(out String manufacturer, out String manufacturerId, out String description, out String serialNumber)
		{
			NativeMethods.FtdiEepromXSeries eeprom = new NativeMethods.FtdiEepromXSeries();
			eeprom.common.deviceType = FTDeviceType.XSeries;

			System.Text.StringBuilder manufacturerbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder manufacturerIdbuffer = new System.Text.StringBuilder(16);
			System.Text.StringBuilder descriptionbuffer = new System.Text.StringBuilder(40);
			System.Text.StringBuilder serialbuffer = new System.Text.StringBuilder(16);
			uint eepromSize = (uint)Marshal.SizeOf(eeprom);

			FTStatus status = NativeMethods.FT_EEPROM_Read(ftdiHandle, ref eeprom, eepromSize, manufacturerbuffer, manufacturerIdbuffer, descriptionbuffer, serialbuffer);
			if (status != FTStatus.Ok)
			{
				throw UnexpectedStatusException(status);
			}

			manufacturer = manufacturerbuffer.ToString();
			manufacturerId = manufacturerIdbuffer.ToString();
			description = descriptionbuffer.ToString();
			serialNumber = serialbuffer.ToString();

			return eeprom;
		}
		#endregion

		/// <summary>
		/// Turns driver receive notifications into ByteReceived calls. It runs a dedicated thread
		/// that sleeps on an event and starts one task per wake-up.
		/// </summary>
		private class FtdiEventListener : IDisposable
		{
			private bool disposed = false;
			/// <summary>
			/// Weak, so the listener thread does not keep the stream alive. If the stream has been
			/// collected, callbacks are skipped.
			/// </summary>
			private WeakReference streamWeakReference;
			private SafeFtdiHandle ftdiHandle;

			/// <summary>
			/// A background thread, so it does not keep the process running if the stream is never
			/// disposed.
			/// </summary>
			private Thread loopThread;
			/// <summary>
			/// Internal so WaitForBytes can register this event with the driver again after using
			/// its own temporary event.
			/// </summary>
			internal ManualResetEvent notificationResetEvent;
			private bool stopEventLoop;

			/// <summary>
			/// Copies the stream's handle at construction, so the stream must already be open. The
			/// thread starts before the constructor returns.
			/// </summary>
			public FtdiEventListener(FtdiStream stream)
			{
				this.ftdiHandle = stream.ftdiHandle;
				this.streamWeakReference = new WeakReference(stream);

				this.notificationResetEvent = new ManualResetEvent(false);
				this.loopThread = new Thread(new ThreadStart(WaitForFtdiEvents));
				this.loopThread.IsBackground = true;
				this.loopThread.Start();
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// The disposed flag makes repeated calls do nothing.
			/// </summary>
			public void Dispose(bool disposing)
			{
				if (!disposed)
				{
					if (disposing)
					{
						stopEventLoop = true;
						// Wakes the loop thread if it is blocked in WaitOne, so that Join below
						// can finish.
						notificationResetEvent.Set();
						loopThread.Join();

						// Disposed only after Join, so the loop thread can no longer be waiting on
						// or resetting this event.
						notificationResetEvent.Dispose();
					}

					disposed = true;
				}
			}

			private void WaitForFtdiEvents()
			{
				// Registers the manual-reset event for receive-character events. Its status is not
				// checked, so a failed registration leaves the loop waiting for Dispose alone.
				NativeMethods.FT_SetEventNotification(ftdiHandle, NativeMethods.FtdiEventStatus.FT_EVENT_RXCHAR, notificationResetEvent.SafeWaitHandle);

				// Runs on a background thread until Dispose sets stopEventLoop and signals the
				// event, which wakes this wait so the loop can exit; the flag is read again after
				// the reset, so a signal that came before the reset is not lost.
				while (!stopEventLoop)
				{
					notificationResetEvent.Reset();
					if (!stopEventLoop && notificationResetEvent.WaitOne())
					{
						// Do not make callback if shutdown was requested during wait
						if (!stopEventLoop)
						{
							// Handlers run on a pool task, so a slow handler does not delay the
							// next wait. If data arrives in bursts, several handlers can run at
							// the same time.
							Task.Factory.StartNew(CallReceiveEvents);
						}
					}
				}
			}

			private void CallReceiveEvents()
			{
				// Skips the callback once the stream has been collected.
				if (!streamWeakReference.IsAlive)
				{
					return;
				}

				// Target can turn null after the IsAlive check, so the result is checked again
				// before use.
				var stream = (FtdiStream)streamWeakReference.Target;
				if (stream != null)
				{
					// event() method invokes the callback function on the delegate
					stream.OnByteReceived();
				}
			}
		}
	}

	/// <summary>
	/// A driver version split into decimal Major, Minor and Build, with each byte of the packed
	/// value read as two decimal digits.
	/// </summary>
	public struct FTVersion
	{
		private int major;
		private int minor;
		private int build;

		/// <summary>
		/// Uses the low three bytes; each byte's high nibble is the tens digit and its low nibble
		/// the ones digit.
		/// </summary>
		internal FTVersion(uint version)
		{
			// FT_GetDriverVersion (version 1.1.12 should return 0x00010112)
			major = ((int)((version >> 20) & 0xF)) * 10;
			// Example 0x00021024: (0x0 * 10) + 0x2 gives Major 2.
			major += (int)((version >> 16) & 0xF);

			// For 0x00021024, nibbles 1 and 0 give Minor 10.
			minor = ((int)((version >> 12) & 0xF)) * 10;
			minor += (int)((version >> 8) & 0xF);

			// For 0x00021024, nibbles 2 and 4 give Build 24, so ToString prints "2.10.24".
			build = ((int)((version >> 4) & 0xF)) * 10;
			build += (int)(version & 0xF);
		}

		public int Major
		{
			get { return major; }
		}

		public int Minor
		{
			get { return minor; }
		}

		public int Build
		{
			get { return build; }
		}

		public override string ToString()
		{
			return String.Format("{0}.{1}.{2}", Major, Minor, Build);
		}
	}
}
