/*
 * Drives the dialog's buttons against the standard machine and checks what each writes. OK moves
 * changed ports across SERIALCOMM, the Enum PortName, the ComDB bits, the per-port settings and
 * the device file's DOS names. It refuses a number used twice and asks before taking a detached
 * port's number. The sort buttons reorder numbers by value, and Back discards edits. Snapshots
 * taken before a click prove that refused or cancelled actions leave the registry and device file
 * unchanged.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace GarraRex.Tests
{
    public class ButtonTests
    {
        /// <summary>
        /// Builds the instance ID of the standard USB adapter's port for channel ch, in the same
        /// form Machine.Standard registers it.
        /// </summary>
        private static string UsbPort(int ch)
        {
            return @"PXUSB\VID_1221+PID_0B02+TS0042" + ch + @"\0000";
        }

        /// <summary>
        /// Returns the texts of the first channels boxes in channel order, so a whole ordering
        /// compares in one assert.
        /// </summary>
        private static string[] Numbers(Form form, int channels)
        {
            return Enumerable.Range(1, channels).Select(ch => Machine.Box(form, ch).Text).ToArray();
        }

        [Fact]
        public void Ok_moves_each_changed_port_to_its_new_number()
        {
            Machine machine = Machine.Standard();
            ComPortSetting form = Machine.Open(DeviceInfo.USB);
            // COM7 は通信設定あり、COM8 はなし
            Machine.Box(form, 1).Text = "COM3";
            // Channel 1 moves from COM7 to COM3 and channel 2 from COM8 to COM5; channels 3 and 4
            // stay on COM9 and COM12.
            Machine.Box(form, 2).Text = "COM5";
            Machine.Click(form, "btnOk");

            Assert.True(form.IsDisposed);
            Assert.Equal("COM3", Machine.Value(Machine.SerialComm, @"\Device\PxUsbSerial1"));
            Assert.Equal("COM5", Machine.Value(Machine.SerialComm, @"\Device\PxUsbSerial2"));
            Assert.Equal("COM3", Machine.Value(Machine.Enum + UsbPort(1) + @"\Device Parameters", "PortName"));
            Assert.Equal("COM5", Machine.Value(Machine.Enum + UsbPort(2) + @"\Device Parameters", "PortName"));
            // Each bit pairs with a number: the new COM3 and COM5 are set, and the released COM7
            // and COM8 are cleared.
            Assert.Equal(new[] { true, false, true, false }, new[] { 3, 7, 5, 8 }.Select(Machine.ComDBBit));
            // COM7's 19200 setting moves to COM3, while COM5 gets 9600,n,8,1 although COM8 had no
            // setting.
            Assert.Equal("19200,n,8,1", Machine.Value(Machine.Ports, "COM3:"));
            Assert.Null(Machine.Value(Machine.Ports, "COM7:"));
            Assert.Equal("9600,n,8,1", Machine.Value(Machine.Ports, "COM5:"));
            string[] lines = machine.DeviceLines();
            Assert.Contains(@"dos	COM3	\Device\PxUsbSerial1", lines);
            Assert.Contains(@"dos	COM5	\Device\PxUsbSerial2", lines);
            Assert.DoesNotContain(lines, line => line.StartsWith("dos\tCOM7\t") || line.StartsWith("dos\tCOM8\t"));
            // The friendly name's number follows the port to COM3.
            Assert.Contains(lines, line => line.StartsWith("device\t" + UsbPort(1)) && line.EndsWith("CH1 Port (COM3)"));
            // 変更していないチャンネルは書き込まない
            Assert.Null(Machine.Value(Machine.Ports, "COM9:"));
            Assert.Null(Machine.Value(Machine.Ports, "COM12:"));
        }

        [Fact]
        public void Ok_releases_an_old_number_that_the_new_one_starts_with()
        {
            Machine.Standard();
            ComPortSetting form = Machine.Open(DeviceInfo.BOARD);
            // COM10 begins with the old name COM1; the two bit checks show the old bit is cleared
            // and the new one set despite that overlap.
            Machine.Box(form, 1).Text = "COM10";
            Machine.Click(form, "btnOk");

            Assert.False(Machine.ComDBBit(1));
            Assert.True(Machine.ComDBBit(10));
        }

        [Fact]
        public void Ok_with_one_number_on_two_channels_writes_nothing()
        {
            Machine machine = Machine.Standard();
            string before = machine.Snapshot();
            using (ComPortSetting form = Machine.Open(DeviceInfo.BOARD))
            {
                // Channel 2 takes channel 1's COM1. The expected text starts with | because that
                // message box has an empty caption.
                Machine.Box(form, 2).Text = "COM1";
                string shown = Machine.Answer("OK", () => Machine.Click(form, "btnOk"));

                Assert.Equal("|" + Machine.Resource("IDS_DIAG_SAME_COM_NUM"), shown);
                Assert.True(form.Visible);
                Assert.Equal(before, machine.Snapshot());
            }
        }

        [Fact]
        public void Ok_with_a_detached_ports_number_writes_only_when_answered_yes()
        {
            Machine machine = Machine.Standard();
            string before = machine.Snapshot();
            ComPortSetting form = Machine.Open(DeviceInfo.BOARD);
            // COM6 belongs to the detached port. Answering No keeps the form and the snapshot as
            // they were. Yes removes the detached port's line and gives COM6 to channel 2.
            Machine.Box(form, 2).Text = "COM6";

            string shown = Machine.Answer("No", () => Machine.Click(form, "btnOk"));
            Assert.Equal(Machine.Resource("IDS_DIAG_CAPTION_COM_SET") + "|" + string.Format(Machine.Resource("IDS_DIAG_TEXT_COM_IN_USE"), "COM6"), shown);
            Assert.True(form.Visible);
            Assert.Equal(before, machine.Snapshot());

            Machine.Answer("Yes", () => Machine.Click(form, "btnOk"));
            Assert.True(form.IsDisposed);
            Assert.DoesNotContain(machine.DeviceLines(), line => line.Contains(Machine.Ghost));
            Assert.Equal("COM6", Machine.Value(Machine.Enum + @"MF\VEN_1221&DEV_8102&REV_0A&CH2\5&2B3C&0&02\Device Parameters", "PortName"));
        }

        [Fact]
        public void Descending_and_ascending_sort_the_numbers_by_value()
        {
            Machine.Standard();
            using (ComPortSetting form = Machine.Open(DeviceInfo.USB))
            {
                Machine.Click(form, "btnDesending");
                // Sorting compares numbers by value, so COM12 comes before COM9 even though it
                // sorts after it as text.
                Assert.Equal(new[] { "COM12", "COM9", "COM8", "COM7" }, Numbers(form, 4));
                Machine.Click(form, "btnAscending");
                Assert.Equal(new[] { "COM7", "COM8", "COM9", "COM12" }, Numbers(form, 4));
            }

            // 番号のないチャンネルはその場に残る
            Machine.Standard();
            // Deleting PortName from channel 3's Enum key before opening leaves its box empty.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Machine.Enum + UsbPort(3) + @"\Device Parameters", true))
            {
                key.DeleteValue("PortName");
            }
            using (ComPortSetting form = Machine.Open(DeviceInfo.USB))
            {
                Machine.Click(form, "btnDesending");
                Assert.Equal(new[] { "COM12", "COM8", "", "COM7" }, Numbers(form, 4));
                Machine.Click(form, "btnAscending");
                Assert.Equal(new[] { "COM7", "COM8", "", "COM12" }, Numbers(form, 4));
            }
        }

        [Fact]
        public void Back_closes_without_writing_and_typing_is_refused()
        {
            Machine machine = Machine.Standard();
            string before = machine.Snapshot();
            ComPortSetting form = Machine.Open(DeviceInfo.BOARD);
            KeyPressEventArgs key = new KeyPressEventArgs('5');
            // OnKeyPress is protected, so reflection raises it directly; Handled being true shows
            // the box rejects typed characters.
            typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Machine.Box(form, 1), new object[] { key });
            Assert.True(key.Handled);

            Machine.Box(form, 1).Text = "COM3";
            // A changed number followed by Back must close the form with the snapshot unchanged.
            Machine.Click(form, "btnBack");
            Assert.True(form.IsDisposed);
            Assert.Equal(before, machine.Snapshot());
        }
    }
}
