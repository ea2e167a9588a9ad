/*
 * Drives a Jump To BL request through the driver for each of the four adapter choices to simulated
 * units at addresses 3 and 16. It also checks that setting the Vector adapter on the view model
 * raises one property-change event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using priveRia.Communication;
using priveRia.Flash;
using priveRia.Model;
using Xunit;

namespace priveRia.Tests
{
    /// <summary>
    /// Jump To BL through each adapter's driver and stand-in reaches two simulated units.
    /// </summary>
    public class AdapterTests
    {
        [Theory]
        [InlineData(CanDevice.TALRETOR)]
        [InlineData(CanDevice.TALRETOR_STR)]
        [InlineData(CanDevice.PCAN)]
        [InlineData(CanDevice.VECTOR)]
        public void JumpToBlReachesTwoUnits(CanDevice device)
        {
            using (var rig = new Rig(device, 3, 16))
            {
                Assert.True(rig.FlashHandler.SendProgSessionToSelectedDevices());

                foreach (int address in new[] { 3, 16 })
                {
                    Assert.Equal(DiagnosticMessageState.Positive, rig.Line($"Jump To BL - Address {address} - Response received").MessageState);
                    Assert.Equal(0x02, rig.Units[address].Session);
                }
                // Where the rig has a converter, the driver must have sent a bitrate command for
                // 500 kbit, in binary or text framing alike.
                if (rig.Converter != null)
                    Assert.Equal(500u, rig.Converter.BitrateKbit);
            }
        }

        [Fact]
        public void AdapterSetInCodeIsAnnouncedToTheWindowBindings()
        {
            var viewModel = new ViewModel();
            var changed = new List<string>();
            // WPF bindings listen through INotifyPropertyChanged.
            ((INotifyPropertyChanged)viewModel).PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            viewModel.IsVectorSelected = true;

            // Exactly one event is expected, so also raising change events for other adapter flags
            // would fail this test.
            Assert.Equal(new[] { "IsVectorSelected" }, changed);
        }
    }
}
