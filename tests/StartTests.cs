/*
 * Runs the program's entry point on the standard machine plus three detached devices of the maker.
 * A timer tick records each dialog's title and presses Back. The test checks that the two present
 * devices open in board-then-USB order and that every detached line is gone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GarraRex.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_removes_detached_devices_then_opens_each_present_one()
        {
            // 切断された機器が続いても、削除した番号に留まって全て消す
            Machine machine = Machine.Standard()
                .Device(@"PCI\VEN_1221&DEV_8103&REV_0B\4&5E6F&0&00E8", "MultiFunction", false, "", "PELLETIX Co.,Ltd.-COM-8T(PCI)", @"PCI\VEN_1221&DEV_8103&REV_0B")
                .Device(@"PCI\VEN_1221&DEV_8103&REV_0C\4&5E6F&0&00F0", "MultiFunction", false, "", "PELLETIX Co.,Ltd.-COM-8T(PCI)", @"PCI\VEN_1221&DEV_8103&REV_0C")
                .Device(@"USB\VID_1221&PID_0B02\TS0043", "USB", false, "", "PELLETIX COM-4TU-USB", @"USB\VID_1221&PID_0B02");
            List<string> opened = new List<string>();
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                // The array copy lets Back close forms while looping, without changing the
                // collection being enumerated.
                foreach (ComPortSetting form in Application.OpenForms.OfType<ComPortSetting>().ToArray())
                {
                    opened.Add(form.Text);
                    Machine.Click(form, "btnBack");
                }
            };
            timer.Start();
            // Main shows each dialog with ShowDialog, whose modal loop runs the timer, so each
            // tick closes the open dialog and Main moves on to the next.
            typeof(ComPortSetting).Assembly.EntryPoint.Invoke(null, null);
            timer.Dispose();

            Assert.Equal(new[] { "COM-2T(PCI)   ID:A", "COM-4TU-USB   ID:TS0042" }, opened);
            Assert.DoesNotContain(machine.DeviceLines(), line => line.Contains("DEV_8103") || line.Contains("TS0043"));
        }
    }
}
