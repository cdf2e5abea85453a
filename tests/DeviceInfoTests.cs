/*
 * Calls the device functions directly on the standard machine and checks the code returned at each
 * index. For enumeration, 0 keeps the maker's adapter, -4 skips another maker's device and -1
 * marks the end. For removal, only the maker's detached board is deleted, while the present board
 * and the other maker's board stay.
 */
using System.Text;
using Xunit;

namespace GarraRex.Tests
{
    public class DeviceInfoTests
    {
        [Fact]
        public void EnumerateDevices_keeps_the_makers_adapter_and_skips_another_makers_device()
        {
            Machine.Standard();
            StringBuilder name = new StringBuilder();
            StringBuilder id = new StringBuilder();

            Assert.Equal(0, DeviceInfo.EnumerateDevices(0, "USB", name, id));
            Assert.Equal("COM-4TU-USB", name.ToString());
            Assert.Equal(Machine.Usb, id.ToString());
            // USB index 1 is the other maker's storage device; index 2 lies past both USB devices.
            Assert.Equal(-4, DeviceInfo.EnumerateDevices(1, "USB", new StringBuilder(), new StringBuilder()));
            Assert.Equal(-1, DeviceInfo.EnumerateDevices(2, "USB", new StringBuilder(), new StringBuilder()));
        }

        [Fact]
        public void RemoveGhostDevices_removes_a_detached_board_only()
        {
            string detached = @"PCI\VEN_1221&DEV_8103&REV_0B\4&5E6F&0&00E8";
            string other = @"PCI\VEN_0999&DEV_0001\4&7A8B&0&00F0";
            Machine machine = Machine.Standard()
                .Device(detached, "MultiFunction", false, "", "PELLETIX Co.,Ltd.-COM-8T(PCI)", @"PCI\VEN_1221&DEV_8103&REV_0B")
                .Device(other, "MultiFunction", false, "", "Other Co.,Ltd.-COM-8(PCI)", @"PCI\VEN_0999&DEV_0001");

            // The present board at index 0 gives -6. The detached board at index 1 gives 0 and is
            // removed, so the other maker's board slides into index 1 and gives -5. Index 2 is
            // then past the end.
            Assert.Equal(-6, DeviceInfo.RemoveGhostDevices(0, "MultiFunction"));
            Assert.Equal(0, DeviceInfo.RemoveGhostDevices(1, "MultiFunction"));
            Assert.Equal(-5, DeviceInfo.RemoveGhostDevices(1, "MultiFunction"));
            Assert.Equal(-1, DeviceInfo.RemoveGhostDevices(2, "MultiFunction"));
            Assert.DoesNotContain(machine.DeviceLines(), line => line.Contains(detached));
            Assert.Contains(machine.DeviceLines(), line => line.Contains(Machine.Board));
            Assert.Contains(machine.DeviceLines(), line => line.Contains(other));
        }
    }
}
