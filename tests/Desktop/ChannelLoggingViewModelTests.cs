/*
 * Takes ChannelLoggingViewModel through a whole log. Start is enabled only once a channel is
 * included. Starting locks channel editing and export, stopping unlocks export but not a new
 * start, and clearing is what enables start again.
 */
using Peldenor.Cake.Desktop;
using Peldenor.Cake.Desktop.ViewModels;
using Xunit;
using DesignSensorManager = Peldenor.Cake.Desktop.Design.SensorManager;

namespace Peldenor.Tests.Desktop
{
    public class ChannelLoggingViewModelTests
    {
        [Fact]
        public void LogRunsFromStartToStopAndIsClearedForTheNext()
        {
            var channels = new ChannelManager(new DesignSensorManager());
            try
            {
                var vm = new ChannelLoggingViewModel(channels);
                // No channel is included yet, so logging cannot start.
                Assert.False(vm.StartLoggingCommand.CanExecute(null));

                vm.Channels[0].IncludeInLog = true;
                Assert.Equal(new[] { vm.Channels[0] }, vm.IncludedChannels);
                vm.StartLoggingCommand.Execute(null);

                Assert.NotNull(vm.LogStartTime);
                Assert.False(vm.AddRemoveChannelCommand.CanExecute(null));
                Assert.False(vm.ExportToCsvCommand.CanExecute(null));
                // Every included channel's log channel must report that it is logging.
                Assert.All(vm.IncludedChannels, c => Assert.True(c.LogChannel.IsLogging));

                vm.StopLoggingCommand.Execute(null);

                Assert.NotNull(vm.LogEndTime);
                Assert.True(vm.ExportToCsvCommand.CanExecute(null));
                // After Stop, a new log cannot start until the current one has been cleared.
                Assert.False(vm.StartLoggingCommand.CanExecute(null));

                vm.ClearLogCommand.Execute(null);

                Assert.Null(vm.LogStartTime);
                Assert.True(vm.StartLoggingCommand.CanExecute(null));
            }
            finally
            {
                channels.Cleanup();
            }
        }
    }
}
