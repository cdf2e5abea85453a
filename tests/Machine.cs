/*
 * Lays out a fresh machine for each test. The registry lives in a temporary folder chosen through
 * MONO_REGISTRY_PATH, and the device list is a tab-separated file named by SETUPAPI_STUB_FILE. The
 * constructor wipes three registry hives and points the variable at a new file. Device and Port
 * append lines and rewrite both the file and the ComDB bitmap after each call. Static helpers open
 * dialogs, read values, press buttons and answer message boxes. The assembly attribute runs tests
 * one at a time because they share the registry, the environment and open forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarraRex.Tests
{
    /// <summary>
    /// A machine that a test lays out: the stand-in's device file and Mono's registry.
    /// </summary>
    internal sealed class Machine
    {
        public const string Board = @"PCI\VEN_1221&DEV_8102&REV_0A\4&1A2B&0&00E0";
        public const string Usb = @"USB\VID_1221&PID_0B02\TS0042";
        public const string Ghost = @"MF\VEN_1221&DEV_8101&REV_03&CH1\5&3C4D&0&01";
        public const string Enum = @"SYSTEM\CurrentControlSet\Enum\";
        public const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        public const string Arbiter = @"SYSTEM\CurrentControlSet\Control\COM Name Arbiter";
        public const string Ports = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Ports";

        /// <summary>
        /// One temporary folder serves the whole run, and each Machine gets its own device file
        /// inside it.
        /// </summary>
        private static readonly string root = Path.Combine(Path.GetTempPath(), "garrarex-tests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// In the ComDB bitmap, bit (n-1)%8 of byte (n-1)/8 marks COMn as taken, so 32 bytes cover
        /// COM1 to COM256. For example, COM12 is bit 3 of byte 1.
        /// </summary>
        private readonly byte[] comDB = new byte[32];
        public readonly string DeviceFile = Path.Combine(root, Guid.NewGuid().ToString("N") + ".txt");

        /// <summary>
        /// Runs once before the first Machine, so the registry variable is set before any test
        /// touches Registry.
        /// </summary>
        static Machine()
        {
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
        }

        public Machine()
        {
            foreach (string key in new[] { "SYSTEM", "HARDWARE", "SOFTWARE" })
            {
                // The false argument makes a hive that does not exist yet no error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            // SERIALCOMM and Ports must exist because Port and Setting open them with OpenSubKey,
            // which returns null for a missing key.
            Registry.LocalMachine.CreateSubKey(SerialComm).Close();
            Registry.LocalMachine.CreateSubKey(Ports).Close();
            Environment.SetEnvironmentVariable("SETUPAPI_STUB_FILE", this.DeviceFile);
        }

        /// <summary>
        /// The machine most tests use: a 2-channel board (ID:A) on COM1 and COM4, a 4-channel
        /// USB adapter on COM7, COM8, COM9 and COM12, a detached port on COM6, and another
        /// maker's USB device and serial port (COM2).
        /// </summary>
        public static Machine Standard()
        {
            Machine machine = new Machine()
                .Device(Board, "MultiFunction", true, "", "PELLETIX Co.,Ltd.-COM-2T(PCI)", @"PCI\VEN_1221&DEV_8102&REV_0A")
                .Device(Usb, "USB", true, "", "PELLETIX COM-4TU-USB", @"USB\VID_1221&PID_0B02")
                .Device(@"USB\VID_0999&PID_0001\0001", "USB", true, "", "USB 大容量記憶装置", @"USB\VID_0999&PID_0001");
            machine.Port(@"MF\VEN_1221&DEV_8102&REV_0A&CH1\5&2B3C&0&01", true, Board, "CONTEC COM-2T(PCI) CH1", @"MF\PELLETIX_CH1", 1, @"\Device\PxSerial0");
            machine.Port(@"MF\VEN_1221&DEV_8102&REV_0A&CH2\5&2B3C&0&02", true, Board, "CONTEC COM-2T(PCI) CH2", @"MF\PELLETIX_CH2", 4, @"\Device\PxSerial1");
            // 親で探すので、チャンネル順に並べない
            int[] coms = { 7, 8, 9, 12 };
            // coms[ch - 1] keeps each channel on its own number whatever the order; for example,
            // channel 2 always gets COM8.
            foreach (int ch in new[] { 2, 1, 3, 4 })
            {
                machine.Port(@"PXUSB\VID_1221+PID_0B02+TS0042" + ch + @"\0000", true, Usb, "CONTEC COM-4TU-USB CH" + ch + " Port", @"PXUSB\COMPORT", coms[ch - 1], @"\Device\PxUsbSerial" + ch);
            }
            // The detached port has no parent and no device name, so it gets an Enum key and a
            // ComDB bit but no SERIALCOMM value or DOS line.
            machine.Port(Ghost, false, "", "CONTEC COM-1T(PCI) CH1", @"MF\PELLETIX_CH1", 6, null);
            machine.Port(@"ACPI\PNP0501\0", true, "", "通信ポート", @"ACPI\PNP0501", 2, @"\Device\Serial0");
            // Only COM7 has a setting, so tests can see it move with its port.
            machine.Setting(7, "19200,n,8,1");
            return machine;
        }

        public Machine Device(string id, string className, bool present, string parent, string description, string hardwareId, string friendlyName = "")
        {
            // Each device is one tab-separated line: kind, instance ID, class, presence flag,
            // parent, description, hardware ID and friendly name.
            this.lines.Add(string.Join("\t", "device", id, className, present ? "1" : "0", parent, description, hardwareId, friendlyName));
            return this.Write();
        }

        /// <summary>
        /// A serial port: its device, its Enum key and its number in ComDB; a present port also
        /// gets its SERIALCOMM value and DOS name.
        /// </summary>
        public Machine Port(string id, bool present, string parent, string description, string hardwareId, int com, string deviceName)
        {
            // The friendly name ends in the number, for example "… CH1 Port (COM7)".
            this.Device(id, "Ports", present, parent, description, hardwareId, description + " (COM" + com + ")");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Enum + id))
            {
                key.SetValue("HardwareID", new[] { hardwareId }, RegistryValueKind.MultiString);
                key.SetValue("DeviceDesc", description);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Enum + id + @"\Device Parameters"))
            {
                key.SetValue("PortName", "COM" + com);
            }
            // For example, COM6 sets bit 5 of byte 0.
            this.comDB[(com - 1) / 8] |= (byte)(1 << ((com - 1) % 8));
            if (present)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SerialComm, true))
                {
                    key.SetValue(deviceName, "COM" + com);
                }
                this.lines.Add("dos\tCOM" + com + "\t" + deviceName);
            }
            return this.Write();
        }

        public Machine Setting(int com, string setting)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Ports, true))
            {
                key.SetValue("COM" + com + ":", setting);
            }
            // Returns without Write because only the registry changes.
            return this;
        }

        private Machine Write()
        {
            // Rewrites the whole file from the list, without a byte order mark, along with the
            // full ComDB, so both reflect every call so far.
            File.WriteAllLines(this.DeviceFile, this.lines, new UTF8Encoding(false));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Arbiter))
            {
                key.SetValue("ComDB", this.comDB, RegistryValueKind.Binary);
            }
            return this;
        }

        public string[] DeviceLines()
        {
            return File.ReadAllLines(this.DeviceFile);
        }

        public static object Value(string key, string name)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return registryKey.GetValue(name);
            }
        }

        public static bool ComDBBit(int com)
        {
            // Reads ComDB back from the registry, so it shows what the dialog wrote rather than
            // this machine's own array.
            byte[] bytes = (byte[])Value(Arbiter, "ComDB");
            return (bytes[(com - 1) / 8] & (1 << ((com - 1) % 8))) != 0;
        }

        /// <summary>
        /// The device file and every registry value, to show that nothing was written.
        /// </summary>
        public string Snapshot()
        {
            StringBuilder text = new StringBuilder(File.ReadAllText(this.DeviceFile));
            foreach (string key in new[] { "SYSTEM", "HARDWARE", "SOFTWARE" })
            {
                Dump(Registry.LocalMachine.OpenSubKey(key), text);
            }
            return text.ToString();
        }

        private static void Dump(RegistryKey key, StringBuilder text)
        {
            // Names are sorted so that two dumps of the same state compare equal. Arrays are
            // joined so multi-string and binary values compare by content.
            foreach (string name in key.GetValueNames().OrderBy(n => n))
            {
                object value = key.GetValue(name);
                text.Append(key.Name + "\\" + name + "=" + (value is Array ? string.Join(",", ((Array)value).Cast<object>()) : value) + "\n");
            }
            foreach (string name in key.GetSubKeyNames().OrderBy(n => n))
            {
                Dump(key.OpenSubKey(name), text);
            }
            // Each key opened during the walk, child keys included, is closed once dumped.
            key.Close();
        }

        /// <summary>
        /// Finds the maker's device of the class as the start does and opens its dialog.
        /// </summary>
        public static ComPortSetting Open(int type)
        {
            DeviceInfo.HardwareInfo info = new DeviceInfo.HardwareInfo();
            info.name = new StringBuilder();
            info.id = new StringBuilder();
            info.type = type;
            // In the standard machine, index 0 of each class is the maker's device, so the assert
            // stops the test early if enumeration rejects it.
            Assert.Equal(0, DeviceInfo.EnumerateDevices(0, type == DeviceInfo.BOARD ? "MultiFunction" : "USB", info.name, info.id));
            ComPortSetting form = new ComPortSetting(info);
            // Show is modeless, so it returns at once and the test can set boxes and press
            // buttons.
            form.Show();
            return form;
        }

        public static string Resource(string name)
        {
            // Reads from the program's own resources, so tests compare against the exact text the
            // dialog shows.
            return new System.Resources.ResourceManager("GarraRex.Properties.Resources", typeof(ComPortSetting).Assembly).GetString(name);
        }

        public static ComboBox Box(Form form, int ch)
        {
            return (ComboBox)form.Controls["cboCh" + ch];
        }

        public static void Click(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        /// <summary>
        /// Runs the action and answers the message box it shows with the button given; returns
        /// the box's caption and text, or null when none was shown.
        /// </summary>
        public static string Answer(string button, Action action)
        {
            string shown = null;
            // A message box runs its own modal loop, which still delivers this timer's ticks. That
            // lets the handler find the box among open forms and press the button while the action
            // is blocked inside it.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    Button answer = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button);
                    // Only the MessageBoxForm class used for message boxes is answered, even if
                    // another form has a button with that text.
                    if (form.GetType().Name == "MessageBoxForm" && answer != null)
                    {
                        // Stopping on the first match keeps a later message box from being
                        // answered too.
                        timer.Stop();
                        // Joins the caption and the box's private msgbox_text field with |.
                        shown = form.Text + "|" + form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                        answer.PerformClick();
                    }
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            // If no box appeared, shown stays null.
            return shown;
        }
    }
}
