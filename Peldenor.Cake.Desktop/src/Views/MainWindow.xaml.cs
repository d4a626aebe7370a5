/*
 * Handles the main window's menu and lifecycle events. The only state is one reusable modeless
 * window listing detected sensors, brought forward instead of duplicated while it is open. Other
 * handlers re-run sensor detection under a wait cursor and open the about, firmware, help and
 * trace-file views. Channel configuration is saved whenever the configuration view loses focus.
 * Closing asks for confirmation while a log or chart is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using Peldenor.Cake.Desktop.ViewModels;

namespace Peldenor.Cake.Desktop.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Modeless sensor list window; kept so a second menu click reuses it while it is loaded.
        /// </summary>
        private Window sensorDialog;

        public MainWindow()
        {
            this.InitializeComponent();
        }

        private void ToolsSensorsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // After the window is closed IsLoaded turns false, so the next click builds a fresh
            // window.
            if ((this.sensorDialog != null) && (this.sensorDialog.IsLoaded))
            {
                if (this.sensorDialog.WindowState == WindowState.Minimized)
                {
                    this.sensorDialog.WindowState = WindowState.Normal;
                }

                this.sensorDialog.Focus();
            }
            else
            {
                // Owned by the main window, so it stays above it and is minimized and closed with
                // it.
                this.sensorDialog = new Window()
                {
                    MinWidth = 350,
                    MinHeight = 150,
                    MaxHeight = 400,
                    MaxWidth = 500,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    Title = "Detected Sensors List",
                    Content = new DetectedSensorsView(),
                    Owner = this
                };

                this.sensorDialog.Show();
            }
        }

        private void ToolsRedetectSensorsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The wait cursor is restored in finally, so a failing detection does not leave it
            // stuck.
            this.Cursor = Cursors.Wait;
            try
            {
                (Application.Current as App).SensorManager.DetectSensors();
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog dlg = new AboutDialog();
            dlg.ShowDialog();
        }

        private void FirmwareProgrammerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            FirmwareUpdaterWindow window = new FirmwareUpdaterWindow();

            window.Show();
        }

        private void ViewHelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Opens the CHM help file beside the executing assembly using the Windows HTML Help
            // viewer.
            Process.Start("hh.exe", System.IO.Path.Combine(System.IO.Path.GetDirectoryName(GetType().Assembly.Location), "Documentation.chm"));
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ViewModelLocator vmLocator = (ViewModelLocator)TryFindResource("VMLocator");
            ChannelLoggingViewModel logVM = vmLocator.ChannelLoggingVM;
            ChannelChartViewModel chartVM = vmLocator.ChannelChartVM;

            // A log counts as running when it has a start time but no end time; charting is read
            // directly from the chart view model.
            if ((logVM.LogStartTime.HasValue && !logVM.LogEndTime.HasValue) || chartVM.IsCharting)
            {
                // No is the default button, so pressing Enter keeps the application open.
                MessageBoxResult retVal = MessageBox.Show("You are currently charting or logging measurements.\r\nDo you still wish to exit the application?", "Operations In Progress", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);

                e.Cancel = (retVal != MessageBoxResult.Yes);
            }
        }

        private void ViewTraceFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Flushing first makes the file on disk current before Explorer shows it.
            Trace.Flush();
            // /Select opens the containing folder with the trace file highlighted; the quotes keep
            // paths with spaces intact.
            Process.Start("Explorer.exe", "/Select, \"" + App.TraceFilePath + "\"");
        }

        /// <summary>
        /// LostFocus bubbles, so this can save each time focus moves out of any element inside the
        /// view.
        /// </summary>
        private void ChannelConfigurationView_LostFocus(object sender, RoutedEventArgs e)
        {
            (Application.Current as App).ChannelManager.SaveConfigurations();
        }
    }
}
