/*
 * Opens the dialog for the board and for the USB adapter and checks its title, which channel boxes
 * are visible, the number each shows and the candidates offered.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GarraRex.Tests
{
    public class DialogTests
    {
        [Fact]
        public void Board_dialog_shows_its_channels_numbers_and_candidates()
        {
            Machine.Standard();
            using (ComPortSetting form = Machine.Open(DeviceInfo.BOARD))
            {
                Assert.Equal("COM-2T(PCI)   ID:A", form.Text);
                Assert.True(Machine.Box(form, 2).Visible);
                Assert.False(Machine.Box(form, 3).Visible);
                Assert.Equal("COM1", Machine.Box(form, 1).Text);
                Assert.Equal("COM4", Machine.Box(form, 2).Text);
                // 空き番号と、切断されたポートの COM6
                Assert.Equal(new[] { "COM4", "COM3", "COM5", "COM6", "COM10" }, Machine.Box(form, 2).Items.Cast<string>().Take(5));
                // The box offers its current COM4, plus COM1 to COM256 minus the eight numbers in
                // use (1, 2, 4, 6, 7, 8, 9, 12), plus the detached COM6 offered again: 1 + 248 + 1
                // = 250.
                Assert.Equal(1 + 256 - 8 + 1, Machine.Box(form, 2).Items.Count);
            }
        }

        [Fact]
        public void Usb_dialog_finds_its_ports_by_their_parent()
        {
            Machine.Standard();
            using (ComPortSetting form = Machine.Open(DeviceInfo.USB))
            {
                Assert.Equal("COM-4TU-USB   ID:TS0042", form.Text);
                // Standard registers these ports in the order 2, 1, 3, 4. Getting COM7 to COM12 on
                // channels 1 to 4 shows each port lands on its own channel, not in registry order.
                Assert.Equal(new[] { "COM7", "COM8", "COM9", "COM12" }, Enumerable.Range(1, 4).Select(ch => Machine.Box(form, ch).Text));
                Assert.True(Machine.Box(form, 4).Visible);
                Assert.False(Machine.Box(form, 5).Visible);
                Assert.Contains("COM6", Machine.Box(form, 4).Items.Cast<string>());
            }
        }
    }
}
