/*
 * Checks that ChannelGridViewModel gives each channel from the design-time ChannelManager a cell
 * of its own inside the grid's bounds. It covers both the channels present when the view model is
 * built and a channel added to a grid that is already full.
 */
using System.Linq;
using Peldenor.Cake.Desktop;
using Peldenor.Cake.Desktop.ViewModels;
using Xunit;
using DesignSensorManager = Peldenor.Cake.Desktop.Design.SensorManager;

namespace Peldenor.Tests.Desktop
{
    public class ChannelGridViewModelTests
    {
        /// <summary>
        /// Distinct pairs of (column, row) equal in number to the channels means no two channels
        /// share a cell; indexes are zero-based, so each must be below ColumnCount and RowCount.
        /// </summary>
        static void AssertEachChannelHasACellOfItsOwn(ChannelGridViewModel vm)
        {
            var cells = vm.Channels.Select(c => (c.GridColumn, c.GridRow)).ToList();
            Assert.Equal(cells.Count, cells.Distinct().Count());
            Assert.All(cells, cell => Assert.True(cell.GridColumn < vm.ColumnCount && cell.GridRow < vm.RowCount));
        }

        [Fact]
        public void ChannelsMadeBeforeItAreLaidOut()
        {
            var channels = new ChannelManager(new DesignSensorManager());
            try
            {
                var vm = new ChannelGridViewModel(channels);

                // The design-time sensor manager yields five channels.
                Assert.Equal(5, vm.Channels.Count);
                AssertEachChannelHasACellOfItsOwn(vm);
            }
            finally
            {
                channels.Cleanup();
            }
        }

        [Fact]
        public void AChannelAddedToAFullOneColumnGridGetsAFreeCell()
        {
            var channels = new ChannelManager(new DesignSensorManager());
            // The channels are copied before the manager is emptied, so they can be added back
            // later.
            var all = channels.Channels.ToList();
            try
            {
                // Emptying the manager first makes the view model start with no channels and
                // receive all of them as later additions.
                all.ForEach(ch => channels.Channels.Remove(ch));
                var vm = new ChannelGridViewModel(channels);
                all.Take(4).ToList().ForEach(channels.Channels.Add);
                vm.ColumnCount = 1;
                // Four channels in one column need four rows.
                Assert.Equal(4, vm.RowCount);

                // The grid gains a second column, which holds the four in two rows.
                channels.Channels.Add(all[4]);

                // The fifth channel makes the grid grow to two columns instead of adding a fifth
                // row.
                Assert.Equal(2, vm.ColumnCount);
                AssertEachChannelHasACellOfItsOwn(vm);
            }
            finally
            {
                channels.Cleanup();
            }
        }
    }
}
