/*
 * Deletes detached devices of the multifunction and USB classes, then collects each device for
 * which enumeration returns 0, and finally opens one modal COM port dialog per collected device.
 * Dialogs come in board-then-USB order, and each one opens only after the previous one closes.
 * Both scans walk a device index upward until a code from -1 to -3 ends the class.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace GarraRex
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Both calls must run before any window is created; SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.SetCompatibleTextRenderingDefault(false);

            // 添字は DeviceInfo.BOARD / DeviceInfo.USB
            string[] classNames = new string[] { "MultiFunction", "USB" };
            List<DeviceInfo.HardwareInfo> devices = new List<DeviceInfo.HardwareInfo>();

            // 接続されていないデバイスを削除する
            foreach (string className in classNames)
            {
                uint index = 0;
                while (true)
                {
                    // Codes -1 to -3 end the class, and 0 keeps the index. Any other code moves
                    // on. With a present board, a detached board and another maker's board, the
                    // calls return -6 at index 0, 0 at index 1, -5 at index 1 again and -1 at
                    // index 2.
                    int result = DeviceInfo.RemoveGhostDevices(index, className);
                    if (result == -1 || result == -2 || result == -3)
                    {
                        break;
                    }
                    // 削除した場合は同じ番号に次のデバイスが来る
                    if (result != 0)
                    {
                        index++;
                    }
                }
            }

            // 接続されているデバイスを取得する
            for (int type = DeviceInfo.BOARD; type <= DeviceInfo.USB; type++)
            {
                for (uint index = 0; ; index++)
                {
                    DeviceInfo.HardwareInfo hardwareInfo = new DeviceInfo.HardwareInfo();
                    // New builders are made for each index because a kept entry holds these
                    // builders, and reusing them would change the text of entries already added.
                    hardwareInfo.name = new StringBuilder();
                    hardwareInfo.id = new StringBuilder();
                    hardwareInfo.type = type;

                    int result = DeviceInfo.EnumerateDevices(index, classNames[type], hardwareInfo.name, hardwareInfo.id);
                    if (result == -1 || result == -2 || result == -3)
                    {
                        break;
                    }
                    // Only 0 keeps the device; other codes, such as -4 for another maker's device,
                    // go on to the next index.
                    if (result == 0)
                    {
                        devices.Add(hardwareInfo);
                    }
                }
            }

            foreach (DeviceInfo.HardwareInfo hardwareInfo in devices)
            {
                // ShowDialog blocks until the dialog closes, so dialogs appear one at a time. The
                // using disposes each form, because a form shown with ShowDialog is not disposed
                // on close.
                using (ComPortSetting form = new ComPortSetting(hardwareInfo))
                {
                    form.ShowDialog();
                }
            }
        }
    }
}
