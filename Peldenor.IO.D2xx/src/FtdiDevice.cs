#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Security.Permissions;
using System.Text;
using System.Threading;

#endregion

namespace Peldenor.IO.D2xx
{
    /// <summary>
    /// Encapsulates the methods and events necessary to use any device supported by the FTDI D2xx driver.
    /// </summary>
    /// <remarks>This class is based off of the C# SerialPort class</remarks>
    public class FtdiDevice : System.MarshalByRefObject, IDisposable
    {
        #region Constants

        /// <summary>
        /// Represents the default size of the receive buffer (in bytes).
        /// </summary>
        private const int DefaultInBufferSize = 1024;

        #endregion

        #region Fields

        /// <summary>
        /// Null until the caller assigns one; Open passes it to FtdiStream as is.
        /// </summary>
        private FtdiDeviceInfo deviceInfo;
        private FtdiStream ftdiStream;
        private FtdiReceiveBuffer receiveBuffer;

        /// <summary>
        /// These fields hold the settings while closed; Open pushes each one to the device, and
        /// every setter updates its field even when open so a later reopen keeps it.
        /// </summary>
        private int baudRate = 9600;
        private FTParity ftdiParity = FTParity.None;
        private FTWordLength ftdiWordLength = FTWordLength.EightBits;
        private FTStopBits ftdiStopBits = FTStopBits.OneBit;
        private FTFlowControl flowControl = FTFlowControl.None;
        private int readTimeout = Timeout.Infinite;
        private int writeTimeout = Timeout.Infinite;
        private byte latencyTimer = 16;
        private int receiveBufferSize = 4096;
        private int transmitBufferSize = 4096;

        private string portName;
        private string newLine = Environment.NewLine;
        private Encoding encoding = Encoding.UTF8;

        #endregion

        #region Events

        /// <summary>
        /// Raised from FtdiStream's ByteReceived handler, on whatever thread that stream raises it,
        /// with this device as sender.
        /// </summary>
        public event EventHandler DataReceived;

        #endregion

        #region Constructors
        /// <summary>
        /// <see cref="FtdiDevice"/> 
        /// </summary>
        public FtdiDevice()
        {            
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether this connection is open.
        /// </summary>
        /// <value><c>true</c> if the connection is open; otherwise, <c>false</c>.</value>
        public bool IsOpen { get { return ftdiStream != null && ftdiStream.IsOpen; } }
        /// <summary>
        /// Gets the underlying <see cref="Stream"/> for the connection.
        /// </summary>
        /// <value>The <see cref="Stream"/> for the connection.</value>
        /// <exception cref="InvalidOperationException">
        /// The <see cref="IsOpen"/> property is <c>false</c>
        /// </exception>
        public Stream BaseStream
        {
            get
            {
                if (IsOpen == false)
                {
                    throw new InvalidOperationException("Device must be opened");
                }
                return ftdiStream;
            }
        }

        public FtdiDeviceInfo DeviceInfo
        {
            get
            {
                return deviceInfo;
            }
            set
            {
                if (IsOpen)
                    throw new InvalidOperationException("Cannot be set while open.");

                // Clearing the cached name makes PortName query the newly chosen device after the
                // next Open.
                if (deviceInfo != value)
                {
                    deviceInfo = value;
                    portName = null;
                }
            }
        }

        /// <summary>
        /// Gets the port for communications, including but not limited to all available COM ports.
        /// </summary>
        /// <value>The name of the port, with format 'COMX'
        /// </value>
        public string PortName
        {
            get
            {
                // The name is cached after the first lookup, so the device must be open for that
                // first call only.
                if (string.IsNullOrEmpty(portName))
                {
                    if (!IsOpen) { throw ConnectionMustBeOpenException(); }

                    portName = ftdiStream.GetPortName();
                }

                return portName;
            }
        }
        /// <summary>
        /// Gets or sets the serial baud rate.
        /// </summary>
        /// <value>The baud rate.</value>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The baud rate specified is less than or equal to zero, or is greater than the maximum allowable baud rate.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// The port is in an invalid state.
        /// -or-
        /// An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.
        /// </exception>
        public int BaudRate
        {
            get { return baudRate; }
            set
            {
                if (IsOpen)
                {
                    // The device is updated before the field, so a rejected rate leaves the stored
                    // value unchanged.
                    ftdiStream.SetBaudRate(value);
                }

                baudRate = value;
            }
        }

        /// <summary>
        /// Gets or sets the parity-checking protocol.
        /// </summary>
        /// <value>One of the <see cref="Parity"/> values that represents the parity-checking protocol. The default is <see cref="Parity.None"/>.</value>
        /// <exception cref="InvalidOperationException">
        /// The port is in an invalid state.
        /// -or-
        /// An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.
        /// </exception>
        public Parity Parity
        {
            get { return (Parity)ftdiParity; }
            set 
            {
                // Casts through byte, so the Parity values are taken to match FTParity's
                // numbering; no range check is made.
                FTParity newParity = (FTParity)(byte)value;
                if (IsOpen)
                {                    
                    ftdiStream.SetDataCharacteristics(ftdiWordLength, ftdiStopBits, newParity);
                }

                ftdiParity = newParity;
            }
        }

        /// <summary>
        /// Gets or sets the standard data bits per byte.
        /// </summary>
        public int DataBits
        {
            get { return (byte)ftdiWordLength;}
            set 
            {
                // Any int is narrowed to a byte and cast without validation; 7 and 8 are the usual
                // values.
                FTWordLength newDataBits = (FTWordLength)(byte)value;                
                
                if (IsOpen)
                {                    
                    ftdiStream.SetDataCharacteristics(newDataBits, ftdiStopBits, ftdiParity);
                }

                ftdiWordLength = newDataBits;
            }
        }

        /// <summary>
        /// Gets or sets the standard number of stopbits per byte.
        /// </summary>
        /// <value>One of the <see cref="StopBits"/> values.</value>
        /// <exception cref="InvalidOperationException">
        /// The port is in an invalid state.
        /// -or-
        /// An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///   <para>The value specified is not a valid value.</para>
        /// </exception>
        public StopBits StopBits
        {
            // FTStopBits numbers differ from StopBits (OneBit is 0, which is StopBits.None), so map back.
            get { return ftdiStopBits == FTStopBits.TwoBits ? StopBits.Two : StopBits.One; }
            set
            {
                // Only One and Two are mapped; None and OnePointFive throw here.
                switch (value)
                {
                    case StopBits.One:
                        ftdiStopBits = FTStopBits.OneBit;
                        break;
                    case StopBits.Two:
                        ftdiStopBits = FTStopBits.TwoBits;
                        break;
                    default:
                        throw new ArgumentException("Invalid StopBits value", "value");
                }

                // Unlike the other setters, the field is changed before the device call, so a
                // failure here leaves the field holding the new value.
                if (IsOpen)
                {
                    ftdiStream.SetDataCharacteristics(ftdiWordLength, ftdiStopBits, ftdiParity);
                }
            }
        }

        /// <summary>
        /// Gets or sets the handshake protocol used for serial port transmission of data.
        /// </summary>
        /// <value>One of the <see cref="Handshake"/> values. The default is None.</value>
        /// <exception cref="InvalidOperationException">
        /// The port is in an invalid state.
        /// -or-
        /// An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.
        /// </exception>
        public Handshake Handshake
        {
            get 
            {
                Handshake hshake = Handshake.None;

                // RTS/CTS takes precedence: with both flags set the result is
                // RequestToSendXOnXOff; XOnXOff alone is returned only without RTS/CTS.
                if (flowControl.HasFlag(FTFlowControl.RtsCts))
                {
                    hshake = Handshake.RequestToSend;
                    if (flowControl.HasFlag(FTFlowControl.XonXoff))
                    {
                        hshake = Handshake.RequestToSendXOnXOff;
                    }
                }
                else if (flowControl.HasFlag(FTFlowControl.XonXoff))
                {
                    return Handshake.XOnXOff;
                }

                return hshake;
            }
            set 
            {
                FTFlowControl oldFlowControl = flowControl;                
                // Built from None so the new Handshake fully replaces RTS/CTS and XON/XOFF rather
                // than adding to the old value.
                FTFlowControl mergedFlowControl = FTFlowControl.None;
                if (value.HasFlag(Handshake.RequestToSend))
                {
                    mergedFlowControl |= FTFlowControl.RtsCts;
                }
                if (value.HasFlag(Handshake.XOnXOff))
                {
                    mergedFlowControl |= FTFlowControl.XonXoff;
                }

                //Keep DTR flow as it is. All other flag details are set by Handshake parameter
                if (oldFlowControl.HasFlag(FTFlowControl.DtrDsr))
                {
                    mergedFlowControl |= FTFlowControl.DtrDsr;
                }

                if (IsOpen)
                {
                    ftdiStream.SetFlowControl(mergedFlowControl);                    
                }

                flowControl = mergedFlowControl;
            }
        }

        /// <summary>
        /// Gets or sets the read timeout.
        /// </summary>
        /// <value>
        /// A value representing the amount of time in milliseconds before a timeout occurs when a read operation does not finish.
        /// </value>
        /// <exception cref="InvalidOperationException">
        /// The port is in an invalid state.
        /// -or-
        /// An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.
        /// </exception>
        public int ReadTimeout
        {
            get 
            {
                // While open, the stream's value is reported, which may differ from the stored
                // field if the stream adjusts it.
                if (IsOpen)
                {
                    return ftdiStream.ReadTimeout;
                }
                return readTimeout;
            }

            set 
            {
                if (IsOpen)
                {
                    ftdiStream.ReadTimeout = value;
                }

                readTimeout = value;
            }
        }


        /// <summary>
        /// Gets or sets the write timeout.
        /// </summary>
        public int WriteTimeout
        {
            get
            {
                if (IsOpen)
                {
                    return ftdiStream.WriteTimeout;
                }
                return writeTimeout;
            }

            set
            {
                if (IsOpen)
                {
                    ftdiStream.WriteTimeout = value;
                }

                writeTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the value for the Data Terminal Ready (DTR) signal.
        /// </summary>
        /// <value><b>true</b> if the Data Terminal Ready (DTR) signal is enabled during serial communication; otherwise, false.</value>
        /// <exception cref="InvalidOperationException">
        /// <para>The port is in an invalid state.</para>
        /// <para>-or-</para>
        /// <para>An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.</para>
        /// </exception>
        public bool DtrEnable
        {
            // DTR is treated as enabled exactly when DTR/DSR flow control is on; setting it
            // changes the flow-control mode, not just the line.
            get { return flowControl.HasFlag(FTFlowControl.DtrDsr); }           
            set
            {
                FTFlowControl old = flowControl;
                // Only the DTR/DSR bit changes; RTS/CTS and XON/XOFF set by Handshake are kept.
                FTFlowControl merged = (value == true)
                                           ? (old | FTFlowControl.DtrDsr)
                                           : (old & ~FTFlowControl.DtrDsr);

                if (IsOpen)
                {
                    ftdiStream.SetFlowControl(merged);                    
                }

                flowControl = merged;
            }
        }

        public Encoding Encoding
        {
            get
            {
                return encoding;
            }
            set
            {
                encoding = value;
                // The receive buffer exists only after Open; when it does, its decoder is replaced
                // as well, dropping any partial character it held.
                if (receiveBuffer != null)
                {
                    receiveBuffer.Encoding = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the value used to interpret the end of a call to the <see cref="ReadLine"/> and <see cref="WriteLine"/> methods.
        /// </summary>
        /// <value>A value that represents the end of a line. The default is Environment.NewLine.</value>        
        public string NewLine
        {
            get { return newLine; }
            set { newLine = value; }
        }

        #endregion

        #region New FTDI Properties
        
        /// <summary>
        /// Gets or sets device latency timer in milliseconds (Valid range 1-255)
        /// </summary>
        public byte LatencyTimer
        {
            get
            {
                if (IsOpen)
                {
                    return ftdiStream.LatencyTimer;
                }
                return latencyTimer;
            }
            set
            {
                if (IsOpen)
                {
                    ftdiStream.LatencyTimer = value;
                }

                latencyTimer = value;
            }
        }

        /// <summary>
        /// Gets or sets receive buffer size in bytes.
        /// Must be a multiple of 64.
        /// </summary>
        public int ReceiveBufferSize
        {
            get
            {
                if (IsOpen)
                {
                    return ftdiStream.ReceiveBufferSize;
                }
                return receiveBufferSize;
            }
            set
            {                
                // Checked before the open state, so an invalid size is rejected whether or not the
                // device is open. Zero passes this check.
                if(value%64 != 0)
                    throw new ArgumentException("buffer size must be a multiple of 64", "value");

                if (IsOpen)
                {
                    ftdiStream.ReceiveBufferSize = value;
                }

                receiveBufferSize = value;
            }
        }

        /// <summary>
        /// Gets or set transmit buffer size in bytes.
        /// Must be a multiple of 64.
        /// </summary>
        public int TransmitBufferSize
        {
            get
            {
                if (IsOpen)
                {
                    return ftdiStream.TransmitBufferSize;
                }
                return transmitBufferSize;
            }
            set
            {
                // Same multiple-of-64 rule as ReceiveBufferSize; zero passes this check.
                if (value % 64 != 0)
                    throw new ArgumentException("buffer size must be a multiple of 64", "value");

                if (IsOpen)
                {
                    ftdiStream.TransmitBufferSize = value;
                }

                transmitBufferSize = value;
            }
        }
        /// <summary>
        /// Gets the version of the D2XX driver being used by this object.
        /// </summary>
        public FTVersion DriverVersion
        {
            get
            {
                if (!IsOpen) { throw ConnectionMustBeOpenException(); }

                return ftdiStream.DriverVersion;
            }
        }

        #endregion

        #region Static Methods
        /// <summary>
        /// Gets a <see cref="FTVersion"/> object for the currently used library version. 
        /// This value returns the version number of the DLL being used by this program.
        /// </summary>
        /// <returns></returns>
        public static FTVersion GetLibraryVersion()
        {
            uint libVersion;
            // The status is not checked; on failure libVersion holds whatever the call left in it.
            FTStatus status = NativeMethods.FT_GetLibraryVersion(out libVersion);
            return new FTVersion(libVersion);
        }

        public static IEnumerable<FtdiDeviceInfo> GetListOfDevices()
        {            
            uint devCount;
            // Builds the driver's device list; the index loop below depends on this snapshot, so
            // the count and the details come from the same list.
            FTStatus status = NativeMethods.FT_CreateDeviceInfoList(out devCount);
            if (status != FTStatus.Ok)
            {
                throw new FtdiException(status);
            }

            // A count of zero yields an empty list.
            List<FtdiDeviceInfo> devInfos = new List<FtdiDeviceInfo>((int)devCount);
            NativeMethods.FTDeviceListInfoNode[] nativeDevices = new NativeMethods.FTDeviceListInfoNode[devCount];

            for (int i = 0; i < devCount; i++)
            {
                // Capacities set the largest strings the native call may write: 16 for the serial
                // number and 64 for the description.
                StringBuilder sernum = new StringBuilder(16);
                StringBuilder desc = new StringBuilder(64);

                status = NativeMethods.FT_GetDeviceInfoDetail((uint)i, out nativeDevices[i].flags, out nativeDevices[i].type,
                    out nativeDevices[i].id, out nativeDevices[i].locId, sernum, desc, out nativeDevices[i].ftHandle);

                if (status != FTStatus.Ok)
                {
                    throw new FtdiException(status);
                }

                //Make sure the device is not open already
                if (!nativeDevices[i].flags.HasFlag(NativeMethods.DeviceInfoFlags.FT_FLAGS_OPENED))
                {
                    nativeDevices[i].serialNumber = sernum.ToString();
                    nativeDevices[i].description = desc.ToString();
                }

                devInfos.Add(new FtdiDeviceInfo(nativeDevices[i]));
            }

            return devInfos;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Opens the FTDI port using the current settings.
        /// </summary>        
        /// <exception cref="InvalidOperationException">port is already open</exception>
        public void Open()
        {
            if (IsOpen)
            {
                throw new InvalidOperationException("Connection is already open.");
            }

            // Settings are applied in this order on the new stream; any exception from them leaves
            // ftdiStream assigned, with IsOpen following the stream's own state.
            ftdiStream = new FtdiStream(deviceInfo);
            ftdiStream.SetBaudRate(BaudRate);
            ftdiStream.SetDataCharacteristics(ftdiWordLength, ftdiStopBits, ftdiParity);
            ftdiStream.SetFlowControl(flowControl);
            ftdiStream.ReadTimeout = readTimeout;
            ftdiStream.WriteTimeout = writeTimeout;
            ftdiStream.LatencyTimer = latencyTimer;
            ftdiStream.ReceiveBufferSize = receiveBufferSize;
            ftdiStream.TransmitBufferSize = transmitBufferSize;
            // Copying the delegate first keeps a handler removed on another thread from causing a
            // null call between the check and the invoke.
            ftdiStream.ByteReceived += (s, e) =>
            {
                var eh = DataReceived;

                if (eh != null)
                {
                    eh(this, EventArgs.Empty);
                }
            };
            // A fresh buffer per Open, so bytes cached from an earlier session are discarded.
            receiveBuffer = new FtdiReceiveBuffer(ftdiStream, encoding);
        }

        /// <summary>
        /// Closes the port connection.
        /// </summary>        
        /// <exception cref="InvalidOperationException">
        /// port is not open.
        /// </exception>
        /// <filterpriority>1</filterpriority>
        public void Close()
        {
            if (!IsOpen)
            {
                throw ConnectionMustBeOpenException();
            }

            // The stream is closed but kept; IsOpen then relies on the stream reporting closed.
            ftdiStream.Close();
        }

        public int GetBytesToRead()
        {
            // No open check here; before the first Open receiveBuffer is null.
            return receiveBuffer.GetBytesToRead();
        }

        /// <summary>
        /// Reads the specified number of bytes.
        /// </summary>
        /// <param name="buffer">The byte array to where the data that is read should be written.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin reading.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <returns>The total number of bytes read. The bytes returned will be stored starting at position <paramref name="offset"/> in the returned buffer.</returns>
        /// <exception cref="InvalidOperationException">
        /// port is in an invalid state.
        /// -or-
        /// An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The <paramref name="offset"/> and <paramref name="count"/> do not specify a valid region in the <paramref name="buffer"/> array.
        /// </exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="offset"/> or <paramref name="count"/> is less than zero.
        /// </exception>
        /// <exception cref="TimeoutException">Timeout</exception>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            return receiveBuffer.Read(buffer, offset, count);
        }

        /// <summary>
        /// Decodes and reads the specified number of bytes from the input buffer, starting at the specified character position.
        /// </summary>
        /// <param name="buffer">The character array to write the data being read into.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin writing.</param>
        /// <param name="count">The maximum number of characters to read.</param>
        /// <returns>The total number of characters read, which may be less than <paramref name="count"/>.</returns>
        /// <exception cref="InvalidOperationException">
        /// port is in an invalid state.
        /// -or-
        /// An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The <paramref name="offset"/> and <paramref name="count"/> do not specify a valid region in the <paramref name="buffer"/> array.
        /// </exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="offset"/> or <paramref name="count"/> is less than zero.
        /// </exception>
        /// <exception cref="TimeoutException"></exception>
        public int Read(char[] buffer, int offset, int count)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            return receiveBuffer.Read(buffer, offset, count);
        }

        /// <summary>
        /// Reads all bytes that are currently in the receive buffer and decodes them to a string.
        /// </summary>
        /// <returns>The contents of the stream.</returns>
        public string ReadExisting()
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            return receiveBuffer.ReadExisting();
        }

        /// <summary>
        /// Reads up to the <see cref="NewLine"/> value in the input buffer.
        /// </summary>
        /// <returns>The contents of the stream up to the <see cref="NewLine"/> value.</returns>
        /// <exception cref="TimeoutException">
        /// No bytes were available to read.
        /// -or-
        /// The input buffer did not contain the <see cref="NewLine"/> value.
        /// </exception>
        public string ReadLine()
        {
            // Unlike ReadTo, this skips the open and argument checks and goes straight to the
            // buffer.
            return receiveBuffer.ReadTo(NewLine);
        }

        /// <summary>
        /// Reads up to the specified value in the input buffer.
        /// </summary>
        /// <returns>The contents of the stream up to the specified value.</returns>
        /// <exception cref="ArgumentException">value is null or empty.</exception>
        /// <exception cref="InvalidOperationException">
        /// The <see cref="IsOpen"/> property value is false.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// No bytes were available to read.
        /// -or-
        /// The input buffer did not contain the value.
        /// </exception>
        public string ReadTo(string value)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }            
            if (string.IsNullOrEmpty(value)) { throw new ArgumentException("value must not be null or empty"); }
            
            return receiveBuffer.ReadTo(value);
        }

        /// <summary>
        /// Writes a specified number of bytes to the serial port using data from a buffer.
        /// </summary>
        /// <param name="buffer">The byte array that contains the data to write to the port.</param>
        /// <param name="offset">The zero-based byte offset in the <paramref name="buffer"/> parameter at which to begin copying bytes to the port.</param>
        /// <param name="count">The number of bytes to write.</param>
        /// <exception cref="InvalidOperationException">
        /// The specified port is not open.
        /// -or-
        /// <para>The port is in an invalid state.</para>
        /// <para>-or-</para>
        /// <para>An attempt to set the state of the underlying port failed. For example, the parameters passed from this <see cref="SerialPort"/> object were invalid.</para>
        /// </exception>        
        /// <exception cref="ArgumentException">
        /// The length of the passed in buffer, minus the offset is not at least the
        /// same length as the <paramref name="count"/> parameter.
        /// </exception>
        /// <exception cref="ArgumentNullException">If the passed in buffer is null</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The offset or count parameters are outside a valid region of the buffer being passed. Either offset or count is less than zero.
        /// </exception>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            ftdiStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Writes a specified number of characters to the serial port using data from a buffer.
        /// </summary>
        /// <param name="buffer">The character array that contains the data to write to the port.</param>
        /// <param name="offset">The zero-based byte offset in the <paramref name="buffer"/> parameter at which to begin copying bytes to the port.</param>
        /// <param name="count">The number of characters to write.</param>
        public void Write(char[] buffer, int offset, int count)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            // Offset and count index characters; the byte count sent can exceed count for
            // multibyte encodings.
            byte[] data = Encoding.GetBytes(buffer, offset, count);
            ftdiStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes the specified string to the serial port.
        /// </summary>
        /// <param name="data">The string to write to the serial port.</param>
        /// <exception cref="InvalidOperationException"><see cref="IsOpen"/> is <b>false</b>.</exception>
        public void Write(string data)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            byte[] bytes = Encoding.GetBytes(data);
            ftdiStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes the <see cref="NewLine"/> value to the output buffer.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The port is not open.
        /// </exception>
        public void WriteLine()
        {
            WriteLine(string.Empty);
        }

        /// <summary>
        /// Writes the specified string and the <see cref="NewLine"/> value to the output buffer.
        /// </summary>
        /// <param name="data">The string to write to the output buffer.</param>
        /// <exception cref="InvalidOperationException">
        /// The <see cref="IsOpen"/> property value is false.
        /// </exception>
        public void WriteLine(string data)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            // The line ending is encoded together with the text, so both go out in one write.
            byte[] bytes = Encoding.GetBytes(data + NewLine);
            ftdiStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads all user area from the FTDI EEPROM
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">Port not yet open</exception>
        public FtdiEeprom ReadEeprom()
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            return ftdiStream.ReadEeprom();
        }

        /// <summary>
        /// Writes the properties of a FT232 eeprom to the FTDI eeprom.
        /// </summary>
        /// <param name="eeprom"></param>
        /// <exception cref="InvalidOperationException">Port not yet open</exception>        
        public void WriteEeprom(FT232REeprom eeprom)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }

            ftdiStream.WriteEeprom(eeprom);
        }

        /// <summary>
        /// Cycles USB port, causing disconnect and requiring devices to be re-enumerated. 
        /// </summary>
        public void CyclePort()
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }
            ftdiStream.CyclePort();
        }

        /// <summary>
        /// Cycles USB port, causing disconnect and requiring devices to be re-enumerated.
        /// </summary>
        /// <param name="reconnect"></param>
        public void CyclePort(bool reconnect)
        {
            if (!IsOpen) { throw ConnectionMustBeOpenException(); }
            ftdiStream.CyclePort();
            // The stream is closed after cycling because the device re-enumerates and the old
            // handle no longer refers to it; the cycle already disposed the handle, so IsOpen is
            // false and the stream is closed directly rather than through Close().
            ftdiStream.Close();

            if (reconnect)
            {
                // Up to 8 tries half a second apart gives the device about 4 seconds to reappear.
                int attempts = 8;
                for (int i = 0; i < attempts; i++)
                {
                    Thread.Sleep(500);
                    // Matched by location ID, which identifies the physical USB port, since the
                    // handle and list index change after re-enumeration.
                    FtdiDeviceInfo newInfo = GetListOfDevices().FirstOrDefault(d => d.LocationId == DeviceInfo.LocationId);
                    if (newInfo != null)
                    {
                        // Assigned to the field so the DeviceInfo setter's open check and
                        // port-name reset are skipped.
                        deviceInfo = newInfo;
                        try
                        {
                            Open();
                        }
                        catch (FtdiException)
                        {
                            //Device not ready yet...we'll try again
                        }
                        // Open can also fail without throwing FtdiException; only an open stream
                        // ends the retries.
                        if (IsOpen)
                        {
                            break;
                        }
                    }
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only managed disposal happens here; there is no finalizer, so the false path does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (ftdiStream != null)
                {
                    ftdiStream.Dispose();
                }
            }
        }

        #endregion

        private static InvalidOperationException ConnectionMustBeOpenException()
        {
            return new InvalidOperationException("Connection must be open.");
        }
        #endregion

        /// <summary>
        /// Holds bytes already taken from the device but not yet returned to the caller, between
        /// readPosition (first unread byte) and nextEmpty (first free slot).
        /// </summary>
        class FtdiReceiveBuffer
        {
            private byte[] readCache;
            private Encoding encoding;
            private Decoder decoder;
            private int maxBytesForSingleChar;
            private int readPosition = 0;
            private int nextEmpty = 0;
            private FtdiStream stream;

            public FtdiReceiveBuffer(FtdiStream stream, Encoding encoding)
            {
                // Starts at 1024 bytes and grows on demand through ResizeCache.
                readCache = new byte[DefaultInBufferSize];
                this.stream = stream;
                Encoding = encoding;
            }

            public Encoding Encoding
            {
                get
                {
                    return encoding;
                }
                set
                {
                    encoding = value;
                    // A new decoder starts empty, so changing encoding mid-stream drops any
                    // half-decoded state.
                    decoder = encoding.GetDecoder();
                    maxBytesForSingleChar = encoding.GetMaxByteCount(1);                
                }
            }

            private int CachedReadBytes { get { return nextEmpty - readPosition; } }
            

            public int GetBytesToRead()
            {
                // Counts cached bytes plus those still queued in the driver, so it can exceed what
                // the device alone reports.
                return CachedReadBytes + stream.GetRxByteCount();
            }

            public int Read(byte[] buffer, int offset, int count)
            {                
                int bytesRead = 0;

                if (CachedReadBytes >= 1)
                {
                    bytesRead = Math.Min(CachedReadBytes, count);
                    Buffer.BlockCopy(readCache, readPosition, buffer, offset, bytesRead);
                    readPosition += bytesRead;

                    // The cache is rewound only when it is both emptied and the request fully met;
                    // otherwise the rest comes from the stream.
                    if (bytesRead == count && CachedReadBytes == 0)
                    {
                        ResetCache();
                        return count;
                    }
                }

                // The stream read may block up to the read timeout and may return fewer bytes than
                // asked.
                bytesRead += stream.Read(buffer, offset + bytesRead, count - bytesRead);
                return bytesRead;
            }

            public string ReadExisting()
            {
                byte[] bytes = new byte[GetBytesToRead()];

                if (CachedReadBytes > 0)
                {
                    Buffer.BlockCopy(readCache, readPosition, bytes, 0, CachedReadBytes);
                }

                // Fills after the cached bytes; the stream's return value is not checked, so a
                // short read leaves zero bytes at the end.
                stream.Read(bytes, CachedReadBytes, bytes.Length - CachedReadBytes);
  
                decoder.Reset();
                // The whole block is counted first; below, bytes are dropped from the end until
                // the count falls, which finds where the last complete character ends.
                int totalCharCount = decoder.GetCharCount(bytes, 0, bytes.Length);
                int numBytesDecoded = bytes.Length;

                //We must find the subset of data that is decodable for incomplete characters.
                //For example, windows-1252 maps D7 to a single char so when D7 is presented by itself
                //we can decode it. UTF8 will treat this as an incomplete character and wait for the next byte.
                //The trailing bytes of an incomplete character are kept in the cache for the next read.
                if (totalCharCount == 0)
                {
                    // Nothing decodable yet, for example a lone UTF-8 lead byte, so all bytes are
                    // stored for the next read.
                    Buffer.BlockCopy(bytes, 0, readCache, 0, bytes.Length);
                    readPosition = 0;
                    nextEmpty = bytes.Length;
                    return string.Empty;
                }
                do
                {
                    decoder.Reset();
                    numBytesDecoded--;                    
                } 
                while (decoder.GetCharCount(bytes, 0, numBytesDecoded) == totalCharCount);
                numBytesDecoded++;

                readPosition = 0;
                nextEmpty = bytes.Length - numBytesDecoded;
                Buffer.BlockCopy(bytes, numBytesDecoded, readCache, 0, nextEmpty);
                return Encoding.GetString(bytes, 0, numBytesDecoded);
            }

            public int Read(char[] buffer, int offset, int count)
            {
                int totalCharsRead;
                // A zero count returns at once without touching the device.
                if (count == 0)
                {
                    totalCharsRead = 0;
                }
                else
                {
                    DateTime startTime = DateTime.Now;
                    ReadExistingBytes();
                    // Counts what the cache can decode now; zero means the caller must wait for
                    // more bytes from the device.
                    int charsRead = decoder.GetCharCount(readCache, readPosition, CachedReadBytes);

                    if (charsRead > 0)
                    {
                        totalCharsRead = ReadCacheIntoCharacters(buffer, offset, count);
                    }
                    else
                    {
                        // Read size is sized to the encoding's worst case so count characters can
                        // arrive in one pass.
                        int arrayLength = Encoding.GetMaxByteCount(count);
                        DecoderReplacementFallback replacementFallback = encoding.DecoderFallback as DecoderReplacementFallback;
                        //If this decoder is single byte, has a replacement fallback, and it's replaced char is a single char
                        //we know exactly how many bytes are needed to extract the exact number of chars we need so just setup a buffer
                        //for that size and read once.
                        if (encoding.IsSingleByte && encoding.GetMaxCharCount(count) == count && replacementFallback != null && replacementFallback.MaxCharCount == 1)
                        {
                            arrayLength = count;
                        }                        
                        // Loops until at least one character decodes; each stream read waits up to
                        // the read timeout, so this returns only by data or exception.
                        while (true)
                        {
                            ResizeCache(arrayLength);
                            // The cache is grown first so the read cannot write past its end.
                            nextEmpty += stream.Read(readCache, nextEmpty, arrayLength);
                                                        
                            int readChars = ReadCacheIntoCharacters(buffer, offset, count);
                            if (readChars > 0)
                            {
                                totalCharsRead = readChars;
                                break;
                            }
                        }
                    }                   
                }
                return totalCharsRead;
            }

            public string ReadTo(string value)
            {
                // Reads one character at a time so no bytes past the terminator are consumed.
                char[] input = new char[1];
                int charRead = 0;
                DateTime start = DateTime.Now;
                // value must be non-empty; ReadTo checks this, but ReadLine does not, so an empty
                // NewLine throws here.
                char lastChar = value.Last();
                StringBuilder sb = new StringBuilder();

                ReadExistingBytes();
                int chacheMarker = readPosition;

                try
                {
                    DateTime readStart = DateTime.Now;
                    while (true)
                    {
                        charRead = Read(input, 0, 1);
                        sb.Append(input, 0, charRead);

                        // The terminator is compared from its end backward, only when the last
                        // char matches and enough text has built up.
                        if (lastChar == input[charRead - 1] && sb.Length >= value.Length)
                        {
                            bool match = true;
                            for (int i = 2; i <= value.Length; i++)
                            {
                                if (value[value.Length - i] != sb[sb.Length - i])
                                {
                                    match = false;
                                    break;
                                }
                            }

                            if (match)
                            {
                                if (CachedReadBytes == 0)
                                {
                                    ResetCache();
                                }
                                // The terminator itself is consumed and not returned.
                                return sb.ToString(0, sb.Length - value.Length);
                            }
                        }

                        // An infinite ReadTimeout (the default -1) never times out here; each
                        // Read then waits for the driver.
                        if (stream.ReadTimeout != Timeout.Infinite && (DateTime.Now - readStart).TotalMilliseconds > stream.ReadTimeout)
                        {
                            throw new TimeoutException("Timeout reading to end of line character(s).");
                        }
                    }
                }
                catch
                {
                    byte[] charToAdd = Encoding.GetBytes(sb.ToString());
                    
                    if (charToAdd.Length > 0)
                    {
                        int cachedBytes = CachedReadBytes;
                        byte[] cache = new byte[cachedBytes];

                        if (cachedBytes > 0)
                        {
                            Buffer.BlockCopy(readCache, readPosition, cache, 0, cache.Length);
                        }
                        ResetCache();

                        // Cache is empty after the reset, so it is grown to hold the restored text
                        // followed by the bytes that were still unread.
                        ResizeCache(charToAdd.Length + cachedBytes);

                        Buffer.BlockCopy(charToAdd, 0, readCache, nextEmpty, charToAdd.Length);
                        nextEmpty += charToAdd.Length;

                        if (cachedBytes > 0)
                        {
                            Buffer.BlockCopy(cache, 0, readCache, nextEmpty, cache.Length);
                            nextEmpty += cache.Length;
                        }
                    }
                    // Rethrown so the caller sees the original exception and stack.
                    throw;
                }
            }
            private int ReadCacheIntoCharacters(char[] buffer, int offset, int count)
            {
                // At most one byte per requested char is taken, which is exact only for
                // single-byte encodings.
                int bytesToRead = Math.Min(count, CachedReadBytes);
                DecoderReplacementFallback streamDecoderFallback = encoding.DecoderFallback as DecoderReplacementFallback;

                //If this decoder is single byte, has a replacement fallback, and it's replaced char is a single char we can
                //optimize this loop to run once.
                //Note: GetMaxCharCount will report including the potential replacement character.
                //The replacement character must also be a single char or chars may be assumed to be 1 and
                //buffer would be overrun
                if (encoding.IsSingleByte && encoding.GetMaxCharCount(bytesToRead) == bytesToRead && streamDecoderFallback != null
                    && streamDecoderFallback.MaxCharCount == 1)
                {
                    int charsDecoded = decoder.GetChars(readCache, readPosition, bytesToRead, buffer, offset);
                    readPosition += bytesToRead;
                    if (CachedReadBytes == 0)
                    {
                        ResetCache();
                    }
                    return charsDecoded;
                }

                int charsAdded;
                int cachedBytesRead = 0;
                int totalCharsRead = 0;
                int posOfReadPos = readPosition;

                //We need to make sure we are only passing a complete set of decodable bytes to the decoder
                //otherwise it may assume it found the entirety of a character which can cause the backing store
                //of the decoder to become unaligned with the number of decoded chars and thus a FillBuffer after the next read will 
                //decode the wrong number of characters.
                do
                {
                    // Each pass widens the window by as many bytes as chars are still missing;
                    // zero bytes left means nothing more can be decoded.
                    bytesToRead = Math.Min(count - totalCharsRead, CachedReadBytes - cachedBytesRead);
                    if (bytesToRead <= 0)
                    {
                        return 0;
                    }
                    cachedBytesRead += bytesToRead;

                    // Window from the last decoded position to the bytes taken so far, so an
                    // unfinished character can complete on a later pass.
                    bytesToRead = (readPosition + cachedBytesRead) - posOfReadPos;
                    charsAdded = decoder.GetCharCount(readCache, posOfReadPos, bytesToRead);
                    if (charsAdded > 0)
                    {
                        int numDecodableBytes = bytesToRead;
                        // Trims the window to the last complete character, as in ReadExisting, so
                        // the decoder never holds a partial char.
                        do
                        {
                            numDecodableBytes--;
                        } while (decoder.GetCharCount(readCache, posOfReadPos, numDecodableBytes) == charsAdded);
                        numDecodableBytes++;

                        decoder.GetChars(readCache, posOfReadPos, numDecodableBytes, buffer, offset + totalCharsRead);
                        posOfReadPos += numDecodableBytes;
                    }
                    totalCharsRead += charsAdded;
                } while (totalCharsRead < count && cachedBytesRead < CachedReadBytes);

                // Undecoded trailing bytes stay cached for the next read.
                readPosition = posOfReadPos;
                if (CachedReadBytes == 0)
                {
                    ResetCache();
                }
                return totalCharsRead;
            }

            private void ResetCache()
            {
                // Rewinds to the start of the array; only valid when no unread bytes remain.
                readPosition = nextEmpty = 0;
            }

            private void ReadExistingBytes()
            {
                // Pulls only what the driver already holds, so this does not wait for data.
                int rxCount = stream.GetRxByteCount();
                ResizeCache(rxCount);  
                nextEmpty += stream.Read(readCache, nextEmpty, rxCount);
            }

            private void Compact()
            {
                Buffer.BlockCopy(readCache, readPosition, readCache, 0, CachedReadBytes);
                nextEmpty = CachedReadBytes;
                readPosition = 0;
            }

            private void ResizeCache(int bytesToBeRead)
            {
                // Fits in the free tail: nothing to do.
                if (bytesToBeRead + nextEmpty <= readCache.Length)
                    return;

                // When live data plus the new bytes fit in half the array, sliding the unread
                // bytes to the front is enough.
                if (CachedReadBytes + bytesToBeRead <= readCache.Length / 2)
                {
                    Compact();
                    return;
                }

                // Otherwise at least doubles, e.g. 1024 with 900 unread and 500 incoming gives
                // max(1400, 2048) = 2048.
                int size = Math.Max(CachedReadBytes + bytesToBeRead, readCache.Length * 2);
                byte[] newCache = new byte[size];

                Buffer.BlockCopy(readCache, readPosition, newCache, 0, CachedReadBytes);
                nextEmpty = CachedReadBytes;
                readPosition = 0;
                readCache = newCache;
            }
        }
    }
}
