/*
 * Lets the user pick a connected USB sensor and an .s19 firmware file, then flashes the sensor by
 * running an external programmer executable and reporting its progress. The constructor filters
 * the sensor manager's sensors into AvailableSensors and wires two commands. ProgramSensorCommand
 * runs ProgramSensor, which detaches an open sensor from the manager, stops monitoring, asks for a
 * replug and starts the process. The output handlers parse progress into ProgressPercentage and
 * ProgrammerStatus. Process_Exited restores monitoring, re-adds the sensor on success and clears
 * programmerProcess, whose non-null value marks a run in progress and disables
 * ProgramSensorCommand.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using System.IO;
using Win32 = Microsoft.Win32;
using System.Linq;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Threading;
using System.Windows;

namespace Peldenor.Cake.Desktop.ViewModels
{
	public class FirmwareUpdaterViewModel : ViewModelBase
	{
		private const string firmwareProgrammerPath = "usbhprg.exe";
		/// <summary>
		/// False while an open sensor has been pulled from the manager for programming; it is set
		/// back to true on cancel and when the process exits.
		/// </summary>
		private bool canQuit = true;
		private ISensorManager sensorManager;
		/// <summary>
		/// Non-null only from SetupProcess until either a cancelled replug prompt or
		/// Process_Exited; ProgramSensorCommand's can-execute test relies on this.
		/// </summary>
		private Process programmerProcess;
		private ProgrammableUsbSensorViewModel selectedSensor;
		private string firmwareFilePath;
		private string programmerOutput;
		/// <summary>
		/// Serializes appends to ProgrammerOutput, since the stdout and stderr handlers can run on
		/// different threads at the same time.
		/// </summary>
		private object programmerOutputLock = new object();
		/// <summary>
		/// True when the chosen path exists, null otherwise; it is never set to false here.
		/// </summary>
		private bool? isFirmwareFileValid;
		private string programmerStatus;
		private int progressPercentage;
		private bool? programmingSuccessful;

		public FirmwareUpdaterViewModel( ISensorManager sensorManager )
		{
			this.sensorManager = sensorManager;
			
			this.AvailableSensors = new ObservableCollection<ProgrammableUsbSensorViewModel>();

			// Store all sensors connected via USB for nice, user friendly selection
			sensorManager.Sensors
				.Select( s => s as UsbSensorBaseD2xx )
				.ToList()
				.ForEach( s =>
				{
					// The as-cast yields null for sensors that are not D2xx USB sensors, so those
					// are skipped, as is any sensor whose USB description is neither of these two.
					if ( s != null && ( s.UsbDescription == "USBPX2" || s.UsbDescription == "USBLC1" ) )
					{
						this.AvailableSensors.Add( new ProgrammableUsbSensorViewModel( s ) );
					}
				} );

			this.FindFirmwareFileCommand = new RelayCommand(
				() =>
				{

					// Only .s19 files are offered; choosing one sets FirmwareFilePath, which
					// triggers validation.
					var dlg = new Win32.OpenFileDialog()
					{
						Filter = "Firmware File (*.s19)|*.s19",
					};

					if ( dlg.ShowDialog() == true )
					{
						this.FirmwareFilePath = dlg.FileName;
					}

				} );

			// Enabled only with an existing firmware file and no programmer run in progress.
			this.ProgramSensorCommand = new RelayCommand(
				() => { ProgramSensor(); },
				() => IsFirmwareFileValid == true && this.programmerProcess == null );
		}

		#region Public Properties

		public ObservableCollection<ProgrammableUsbSensorViewModel> AvailableSensors
		{
			get; private set;
		}

		public ProgrammableUsbSensorViewModel SelectedSensor
		{
			get { return this.selectedSensor; }
			set { this.Set( () => this.SelectedSensor, ref this.selectedSensor, value ); }
		}

		public string FirmwareFilePath
		{
			get { return this.firmwareFilePath; }
			set
			{
				// Set returns true only when the value changed, so reassigning the same path does
				// not revalidate.
				if ( Set( () => this.FirmwareFilePath, ref this.firmwareFilePath, value ) )
				{
					ValidateFirmwareFile();
				}
			}
		}

		public bool? IsFirmwareFileValid
		{
			get { return this.isFirmwareFileValid; }
			set { this.Set( () => this.IsFirmwareFileValid, ref this.isFirmwareFileValid, value ); }
		}

		public string ProgrammerOutput
		{
			get { return this.programmerOutput; }
			set { this.Set( () => this.ProgrammerOutput, ref this.programmerOutput, value ); }
		}

		public string ProgrammerStatus
		{
			get { return this.programmerStatus; }
			set { this.Set( () => this.ProgrammerStatus, ref this.programmerStatus, value ); }
		}

		public int ProgressPercentage
		{
			get { return this.progressPercentage; }
			set { this.Set( () => this.ProgressPercentage, ref this.progressPercentage, value ); }
		}

		public bool? ProgrammingSuccessful
		{
			get { return this.programmingSuccessful; }
			set { this.Set( () => this.ProgrammingSuccessful, ref this.programmingSuccessful, value ); }
		}

		public bool CanQuit
		{
			get { return this.canQuit; }
			set { this.Set( () => this.CanQuit, ref this.canQuit, value ); }
		}

		public ICommand FindFirmwareFileCommand
		{
			get; private set;
		}

		public ICommand ProgramSensorCommand
		{
			get; private set;
		}

		#endregion // Public Properties

		#region Private Members

		private void SetupProcess()
		{
			this.programmerProcess = new Process();
			this.programmerProcess.StartInfo.FileName = firmwareProgrammerPath;
			this.programmerProcess.StartInfo.RedirectStandardOutput = true;
			this.programmerProcess.StartInfo.RedirectStandardError = true;
			this.programmerProcess.StartInfo.CreateNoWindow = true;
			this.programmerProcess.StartInfo.UseShellExecute = false;
			this.programmerProcess.EnableRaisingEvents = true;

			this.programmerProcess.OutputDataReceived += Process_OutputDataReceived;
			this.programmerProcess.ErrorDataReceived += Process_ErrorDataReceived;
			this.programmerProcess.Exited += Process_Exited;
		}

		private void ValidateFirmwareFile()
		{
			this.ProgressPercentage = 0;
			// Resets progress left over from an earlier run; the check covers only the file's
			// existence, not its content.
			this.IsFirmwareFileValid = File.Exists( this.firmwareFilePath ) ? true : (bool?) null;
		}

		private void ProgramSensor()
		{
			// Guards the state the rest of the method dereferences; the command's can-execute test
			// covers the file but not SelectedSensor.
			if ( this.SelectedSensor == null || string.IsNullOrEmpty( this.firmwareFilePath ) )
			{
				throw new InvalidOperationException( "Sensor and firmware file path must not be null or empty" );
			}

			// Guard against performing an update when the firmware file is clearly wrong (not an s19 file)
			if ( IsFirmwareFileValid == true )
			{
				ProgrammingSuccessful = null;
				ProgressPercentage = 0;
				// An open sensor is closed and removed from the manager before the programmer runs
				// on its port; the user can still back out here before anything changes.
				if ( SelectedSensor.UsbSensor.IsInitialized )
				{
					var result = MessageBox.Show( "Programming the sensor will interrupt any monitoring, logging, charting you currently have running invloving this sensor.\r\nDo you wish to continue?", "Confirm Programming", MessageBoxButton.YesNo, MessageBoxImage.Exclamation );
					if ( result != MessageBoxResult.Yes )
					{
						return;
					}

					CanQuit = false;

					this.SelectedSensor.UsbSensor.Close();
					this.sensorManager.RemoveSensor( this.SelectedSensor.UsbSensor );
				}

				SetupProcess();

				// Example: port COM5 and file C:\fw\a.s19 give the arguments COM5!d 38400
				// "C:\fw\a.s19"; the quotes keep a path with spaces as one argument.
				programmerProcess.StartInfo.Arguments = string.Format( "{0}!d 38400 \"{1}\"", SelectedSensor.UsbSensor.PortName, this.firmwareFilePath );
				sensorManager.StopMonitoring();
				// Monitoring is already stopped when this prompt appears, so the cancel branch
				// must restart it.
				var resetResult = MessageBox.Show( "Please unplug the sensor, then plug the sensor back in", "Please Reset The Sensor", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation );
				if ( resetResult == MessageBoxResult.OK )
				{
					//Begin Process
					programmerProcess.Start();
					// Asynchronous reads must begin after Start, or OutputDataReceived and
					// ErrorDataReceived never fire.
					programmerProcess.BeginOutputReadLine();
					programmerProcess.BeginErrorReadLine();
				}
				else
				{
					//close and restore to a usable state
					CanQuit = true;
					programmerProcess = null;
					sensorManager.StartMonitoring();
					// Re-adds the sensor on a worker thread after a 500 ms pause rather than at
					// once; the sensor is passed as task state and cast back to ISensor.
					Task.Factory.StartNew( obj =>
					{
						Thread.Sleep( 500 );
						sensorManager.AddSensor( obj as ISensor );
					}, SelectedSensor.UsbSensor );
				}
			}
		}

		private void Process_OutputDataReceived( object sender, DataReceivedEventArgs e )
		{
			if ( !string.IsNullOrWhiteSpace( e.Data ) )
			{
				lock ( this.programmerOutputLock )
				{
					ProgrammerOutput += Environment.NewLine + e.Data;
				}
				// A status line carries its percentage after the last space: "Erasing 45%" has
				// length 11 and its last space at 7, so percentageIndex is 8 and the length is 11
				// - 1 - 8 = 2, giving progress 45 and status "Erasing".
				if ( e.Data.EndsWith( "%" ) )
				{
					// Status Outputs
					int spaceIndex = e.Data.LastIndexOf( ' ' );
					if ( spaceIndex != -1 )
					{
						int percentageIndex = spaceIndex + 1;
						int percentageLength = e.Data.Length - 1 - percentageIndex;
						ProgressPercentage = int.Parse( e.Data.Substring( percentageIndex, percentageLength ) );
						ProgrammerStatus = e.Data.Substring( 0, percentageIndex - 1 );
					}
				}
				else
				{
					// Any other non-blank line becomes the status text without changing progress.
					ProgrammerStatus = e.Data;
				}
			}
		}

		private void Process_ErrorDataReceived( object sender, DataReceivedEventArgs e )
		{
			if ( !string.IsNullOrWhiteSpace( e.Data ) )
			{
				lock ( this.programmerOutputLock )
				{
					// Error lines go only to the log, with a prefix, and leave status and progress
					// untouched.
					ProgrammerOutput += Environment.NewLine + "ERR: " + e.Data;
				}
			}
		}

		private void Process_Exited( object sender, EventArgs e )
		{
			//close and restore to a usable state
			ProgressPercentage = 100;
			// An exit code of 0 is the only success, and only then is the sensor handed back to
			// the manager.
			ProgrammingSuccessful = programmerProcess.ExitCode == 0;
			sensorManager.StartMonitoring();

			if ( ProgrammingSuccessful == true )
			{
				sensorManager.AddSensor( this.SelectedSensor.UsbSensor );
			}
			CanQuit = true;
			// Waits for the last output lines, then releases the process and its streams.
			programmerProcess.WaitForExit();
			programmerProcess.Dispose();
			// Clearing the field re-enables ProgramSensorCommand for another run.
			programmerProcess = null;
		}

		#endregion // Private Members

		/// <summary>
		/// Wraps a D2xx USB sensor for the selection list, exposing the sensor itself and a label
		/// of the form "Identifier on PortName".
		/// </summary>
		public class ProgrammableUsbSensorViewModel : ViewModelBase
		{
			private UsbSensorBaseD2xx usbSensor;

			public ProgrammableUsbSensorViewModel( UsbSensorBaseD2xx usbSensor )
			{
				this.usbSensor = usbSensor;
			}

			#region Public Properties

			public UsbSensorBaseD2xx UsbSensor
			{
				get { return this.usbSensor; }
			}

			public string Description
			{
				get { return string.Format( "{0} on {1}", this.usbSensor.Identifier, this.usbSensor.PortName ); }
			}

			#endregion // Public Properties

		} // class ProgrammableUsbSensorViewModel

	} // class FirmwareUpdaterViewModel

} // namespace Peldenor.Cake.Desktop.ViewModels
