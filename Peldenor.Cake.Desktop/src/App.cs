/*
 * Starts and stops the desktop application. On startup it lets only one instance run, prepares the
 * per-user data folder and trace log, runs a first-run sensor check when no saved channel file
 * exists, then loads channel configurations and detects sensors in the background. On exit it
 * saves channel configurations and the sensor count, then disposes the sensor manager and the
 * instance mutex. Exit code 99 marks a second instance that shut itself down, and the exit handler
 * uses it to skip saving. Unhandled exceptions are logged and shown in a crash dialog that can
 * write a report joined with the trace log, and the process ends when the exception is
 * terminating.
 */
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Desktop.Properties;
using Peldenor.Cake.Desktop.ViewModels;
using Peldenor.Cake.Desktop.Views;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Peldenor.Cake.Desktop
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Its text is the name of a system-wide mutex, so every copy of the program on the machine
        /// contends for the same mutex.
        /// </summary>
        static readonly Guid applicationGuid = new Guid("{3AE26422-49F4-4A97-847D-7F6B9A7624F3}");
        static readonly string localUserAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldenor", "USBH Application");
        /// <summary>
        /// The trace log, channels.json and any crash report all live in this per-user folder.
        /// </summary>
        static string traceFile = Path.Combine(localUserAppDataPath, "trace.txt");

        /// <summary>
        /// Held for the lifetime of the process and disposed in Application_Exit; it is assigned
        /// even when another instance already owns the mutex.
        /// </summary>
        Mutex applicationMutex;

        public static string LocalUserAppDataPath
        {
            get { return localUserAppDataPath; }
        }

        public static string TraceFilePath
        {
            get { return traceFile; }
        }

        public ViewModelLocator VMLocator
        {
            get { return this.FindResource("VMLocator") as ViewModelLocator; }
        }

        public ISensorManager SensorManager
        {
            get { return ServiceLocator.Current.GetInstance<ISensorManager>(); }
        }

        public ChannelManager ChannelManager
        {
            get { return ServiceLocator.Current.GetInstance<ChannelManager>(); }
        }

        /// <summary>
        /// True only when this call created the named mutex and then acquires it without waiting;
        /// with a zero timeout, a mutex held by another instance yields false at once.
        /// </summary>
        private bool IsOnlyApplication()
        {
            bool creatingNewMutex;
            applicationMutex = new Mutex(true, applicationGuid.ToString(), out creatingNewMutex);

            // Try to get the application mutex
            return creatingNewMutex && applicationMutex.WaitOne(0);
        }

        /// <summary>
        /// A missing channels.json counts as a first run, so deleting that file brings the
        /// first-run window back on the next start; ChannelManager reads and writes the same path.
        /// </summary>
        private bool IsFirstRun()
        {
            string channelConfigFilePath = Path.Combine(LocalUserAppDataPath, "channels.json");
            return !File.Exists(channelConfigFilePath);
        }

        /// <summary>
        /// The first other process with the same name gets the foreground and is also restored when
        /// it is minimised; the loop stops after that first match either way.
        /// </summary>
        private static void FocusRunningApplication()
        {
            // Get a reference to the current process
            var current = Process.GetCurrentProcess();

            // Iterate through all processes of the current executable name
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                // Don't want to activate ourselves
                if (process.Id != current.Id)
                {
                    // Activate the first matching window
                    NativeMethods.SetForegroundWindow(process.MainWindowHandle);

                    // Show the window if it's minimized
                    if (!NativeMethods.IsIconic(process.MainWindowHandle))
                        break;

                    // SW_RESTORE
                    NativeMethods.ShowWindowAsync(process.MainWindowHandle, 9);

                    break;
                }
            }
        }

        /// <summary>
        /// The mutex check runs before anything touches the data folder, and the folder must exist
        /// before the trace file is created inside it.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // A second instance hands focus to the first and quits with code 99, which
            // Application_Exit recognises.
            if (!this.IsOnlyApplication())
            {
                FocusRunningApplication();
                Shutdown(99);
                return;
            }

            Directory.CreateDirectory(LocalUserAppDataPath);

            SetupTraceListeners();

            if (IsFirstRun())
            {
                // While the first-run window is the only window, WPF treats it as the main window,
                // so under the default mode closing it would end the application; explicit
                // shutdown keeps the process alive until the mode is set back below.
                this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                FirstRunWindow firstRunWindow = new FirstRunWindow();
                UsbSensorManager usbSensorManager = new UsbSensorManager();
                FirstRunWindowViewModel viewModel = new FirstRunWindowViewModel(usbSensorManager);

                firstRunWindow.DataContext = viewModel;
                viewModel.FirstRunMessage = "Please make sure all USB sensors are connected and have finished installing before pressing OK";

                // Detection runs off the UI thread while the dialog is shown; a failure is only
                // traced, and the user can still press OK.
                Task.Factory.StartNew(usbSensorManager.DetectSensors).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        Trace.TraceError("Error detecting sensors: {0}", t.Exception.InnerException);
                    }
                });

                firstRunWindow.ShowDialog();

                // Cleanup and destroy objects
                viewModel.Cleanup();
                usbSensorManager.Dispose();

                this.ShutdownMode = ShutdownMode.OnMainWindowClose;
            }

            // Make sure the main view model it created
            this.VMLocator.GetType();

            // Loading before detection starts lets ChannelManager's collection-changed handler
            // match each newly detected sensor with its saved configuration.
            this.ChannelManager.LoadConfigurations();

            // As in the first-run branch, errors surface only in the trace log, reported as the
            // inner exception of the task's AggregateException.
            Task.Factory.StartNew(() => this.SensorManager.DetectSensors()).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    Trace.TraceError("Error detecting sensors: {0}", t.Exception.InnerException);
                }
            });
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Code 99 comes only from a second instance in Application_Startup, which never loaded
            // configurations and so has nothing of its own to save.
            if (e.ApplicationExitCode != 99)
            {
                // Save channel configurations
                this.ChannelManager.SaveConfigurations();

                Settings settings = Settings.Default;
                settings.LastRunSensorCount = this.SensorManager.Sensors.Count;
                settings.Save();
            }

            // Dispose the sensor manager and free the application mutex. A duplicate copy has no
            // locator, so it asks for none and builds no sensor manager only to dispose it.
            var targetManager = e.ApplicationExitCode != 99 ? this.SensorManager as IDisposable : null;
            if (targetManager != null)
                targetManager.Dispose();

            // Disposing the mutex ends this instance's claim on it, so a later start can become
            // the only instance.
            applicationMutex.Dispose();
        }

        /// <summary>
        /// Can run on any thread, so the dialog is marshalled to the UI dispatcher. The trace is
        /// flushed first so that a report built from the trace file includes the error just logged.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Trace.TraceError("Unexpected error; showing crash dialog: {0}", e.ExceptionObject);
            Trace.Flush(); // Make sure we have everything flushed.

            try
            {
                // Show crash dialog.
                AppCrashDialogViewModel vm = new AppCrashDialogViewModel()
                {
                    TraceReportFilePath = traceFile,
                    ExceptionString = e.ExceptionObject.ToString()
                };

                Dispatcher.Invoke(new Action<AppCrashDialogViewModel>(
                    v =>
                    {
                        var dlg = new AppCrashDialog();
                        dlg.DataContext = v;
                        var result = dlg.ShowDialog();

                        // Only when the user confirms the dialog is a report written, combining
                        // the user's message, the exception and the trace log, and then shown
                        // selected in Explorer.
                        if (result == true)
                        {
                            string reportFilePath = Path.Combine(localUserAppDataPath, "USBH Application Error Report.txt");
                            AppCrashReport.WriteReport(reportFilePath, vm.UserMessage, e.ExceptionObject as Exception, traceFile);

                            // Open error report. Select the report file in explorer.
                            Process.Start("Explorer.exe", "/Select, \"" + reportFilePath + "\"");
                        }
                    }), vm);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Unexpected error while showing the error dialog: {0}", ex);
                Trace.Flush(); // Make sure we have everything flushed.

                string errorMessage = String.Format("An unexpected error has occurred when trying to show the error dialog. Please see the trace file located at \"{0}\" for more information.",
                    Path.GetFullPath(traceFile));

                MessageBox.Show(errorMessage, "Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // For a terminating exception the process is ended with code 1 after the dialog
            // closes.
            if (e.IsTerminating)
            {
                // Exit application.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Empties the trace file on each start, so the log covers only the current run. One
        /// listener writes to the file for both the sensor trace source and the global Trace class,
        /// so sensor messages and the application's own Trace.TraceError calls share the file; only
        /// Information and more severe events pass its filter.
        /// </summary>
        private void SetupTraceListeners()
        {
            File.Create(traceFile).Close();

            TraceSource sensorTraceSource = SensorDiagnostics.SensorSource;
            sensorTraceSource.Switch.Level = SourceLevels.Information;

            // Disable logging of high speed stream and measurement timing messages
            SensorDiagnostics.HighSpeedStreamSwitch.Enabled = false;
            SensorDiagnostics.GetMeasurementTiming.Enabled = false;

            // Setup the trace listener to the file
            var traceFileListener = new TextWriterTraceListener(traceFile, "sensorTraceFileListener")
            {
                Filter = new EventTypeFilter(SourceLevels.Information),
            };

            // Enable auto flushing to trace log file
            Trace.AutoFlush = true;

            sensorTraceSource.Listeners.Add(traceFileListener);
            Trace.Listeners.Add(traceFileListener);
        }
    }

    /// <summary>
    /// Builds a crash report with headed sections for the user message and the exception, followed
    /// by the full contents of the trace file; an existing report at the same path is overwritten.
    /// </summary>
    public static class AppCrashReport
    {
        public static void WriteReport(string reportPath, string userMessage, Exception exception, string traceFilePath)
        {
            using (StreamWriter sw = File.CreateText(reportPath))
            {
                sw.WriteLine("=================== User Message ===================");
                sw.WriteLine(userMessage);
                sw.WriteLine("==================== Exception =====================");
                sw.WriteLine(exception == null ? "N/A" : exception.ToString());
                sw.WriteLine("=================== TRACE REPORT ===================");
            }

            // The trace is appended from a copy taken at this moment, not read from the live log
            // that the listener keeps writing to. The copy is deleted afterwards; a failed delete
            // is ignored and leaves traceCopy.txt beside the log.
            string tempTracePath = Path.Combine(Path.GetDirectoryName(traceFilePath), "traceCopy.txt");
            File.Copy(traceFilePath, tempTracePath, true);

            using (FileStream outfs = new FileStream(reportPath, FileMode.Append, FileAccess.Write))
            {
                using (FileStream infs = File.OpenRead(tempTracePath))
                {
                    infs.CopyTo(outfs);
                }
            }

            // Delete the trace copy
            try
            {
                File.Delete(tempTracePath);
            }
            catch (Exception)
            {
            }
        }
    }
}
