/*
 * Runs a dialog that lets the user reassign the Windows COM port numbers of a device with 1, 2, 4
 * or 8 channels. The constructor has DeviceInfo fill comNumNow and instanceIdArray,
 * ScreenAdjustment sizes the form and seeds one combo box per channel with its current number, and
 * UnusedComNum then appends every number that is free or held only by a ghost port. The sort
 * buttons reorder the chosen numbers among the channels. OK runs ChangeComsNo, which checks for
 * duplicates, asks before taking numbers held by ghost ports, removes those ports and applies each
 * changed number through DeviceInfo.SetComNo. comNumNow, instanceIdArray and ghostComPorts are
 * shared by channel index or by contents across these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace GarraRex
{
    /// <summary>
    /// COMポート番号変更ダイアログクラス
    /// </summary>
    public partial class ComPortSetting : Form
    {
        #region メンバ変数

        // 保存されているCOMポート番号
        public string[] comNumNow = new string[8]{ "", "", "", "", "", "", "", "" };

        // インスタンスIDリスト
        public string[] instanceIdArray = new string[8];

        // 未使用ゴーストCOMポート情報
        public List<DeviceInfo.GhostComPort> ghostComPorts = new List<DeviceInfo.GhostComPort>();
        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ComPortSetting()
        {
            // Builds the controls only: no device data is loaded and UnusedComNum is not run, so
            // comNumNow keeps its empty entries and no channel gets port choices from this
            // constructor.
            this.InitializeComponent();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="deviceInfo">COMポート番号変更デバイス情報</param>
        public ComPortSetting(DeviceInfo.HardwareInfo deviceInfo)
        {
            this.InitializeComponent();
            string deviceInfoName = deviceInfo.name.ToString();
            string hardwareId = deviceInfo.id.ToString();

            // ChangeComsNo and both sort handlers read the channel count back from the caption
            // built here through DeviceInfo.GetNumFromStr, rather than from the device name, so
            // the caption's format feeds into that count and not only into what is displayed.
            if (deviceInfo.type == DeviceInfo.BOARD)
            {
                // Keeps only the last two characters of the hardware ID and reads them as hex,
                // then prints the value back in upper-case hex without leading zeros; for example
                // "1f" becomes 31 and shows as "1F", and "0a" becomes 10 and shows as "A".
                string result = hardwareId.Remove(0, hardwareId.Length - 2);
                int value = int.Parse(result, System.Globalization.NumberStyles.HexNumber);
                this.Text = deviceInfoName + "   ID:" + string.Format("{0:X}", value);
            }
            else if (deviceInfo.type == DeviceInfo.USB)
            {
                // Shows the ID with its first 22 characters removed; a device of any other type
                // keeps the caption the designer resources set.
                this.Text = deviceInfoName + "   ID:" + hardwareId.Remove(0, 22);
            }

            // Must run before ScreenAdjustment and UnusedComNum, which both read comNumNow; the
            // same channel index is used in instanceIdArray when ChangeComsNo passes a channel to
            // DeviceInfo.SetComNo.
            DeviceInfo.GetHardwareInformation(deviceInfo, this.comNumNow, this.instanceIdArray);
            this.ScreenAdjustment(deviceInfoName);
            // Runs after ScreenAdjustment because that method clears every list; in this order
            // each list starts with the channel's current number, followed by the numbers
            // UnusedComNum finds.
            this.UnusedComNum();

        }
        #endregion

        #region メソッド

        /// <summary>
        /// 画面表示処理
        /// </summary>
        /// <param name="devicesName"></param>
        private void ScreenAdjustment(string devicesName)
        {
            // The channel count comes from the device name here; only 8, 4, 2 and 1 change the
            // layout, and any other count keeps the designer layout with all lists emptied.
            int channelValue = DeviceInfo.GetNumFromStr(devicesName);

            //ドロップダウンリストの消去
            this.cboCh1.Items.Clear();
            this.cboCh2.Items.Clear();
            this.cboCh3.Items.Clear();
            this.cboCh4.Items.Clear();
            this.cboCh5.Items.Clear();
            this.cboCh6.Items.Clear();
            this.cboCh7.Items.Clear();
            this.cboCh8.Items.Clear();

            // The 8-channel case keeps the designer positions of the labels, combo boxes and sort
            // buttons, and only puts OK and back on the bottom row at y 125.
            if (channelValue == 8)
            {
                this.Size = new System.Drawing.Size(340, 200);
                this.btnOk.Location = new System.Drawing.Point(12, 125);
                this.btnBack.Location = new System.Drawing.Point(253, 125);
                this.lblCh2.Visible = true;
                this.lblCh3.Visible = true;
                this.lblCh4.Visible = true;
                this.lblCh5.Visible = true;
                this.lblCh6.Visible = true;
                this.lblCh7.Visible = true;
                this.lblCh8.Visible = true;
                this.cboCh2.Visible = true;
                this.cboCh3.Visible = true;
                this.cboCh4.Visible = true;
                this.cboCh5.Visible = true;
                this.cboCh6.Visible = true;
                this.cboCh7.Visible = true;
                this.cboCh8.Visible = true;

                // Text is set even when the stored number is empty, which blanks that channel;
                // only a non-empty number becomes a list item, and UnusedComNum also skips that
                // channel, so it gets no choices at all.
                this.cboCh1.Text = this.comNumNow[0];
                this.cboCh2.Text = this.comNumNow[1];
                this.cboCh3.Text = this.comNumNow[2];
                this.cboCh4.Text = this.comNumNow[3];
                this.cboCh5.Text = this.comNumNow[4];
                this.cboCh6.Text = this.comNumNow[5];
                this.cboCh7.Text = this.comNumNow[6];
                this.cboCh8.Text = this.comNumNow[7];

                if (this.comNumNow[0] != "")
                {
                    this.cboCh1.Items.Add(this.comNumNow[0]);
                }
                if (this.comNumNow[1] != "")
                {
                    this.cboCh2.Items.Add(this.comNumNow[1]);
                }
                if (this.comNumNow[2] != "")
                {
                    this.cboCh3.Items.Add(this.comNumNow[2]);
                }
                if (this.comNumNow[3] != "")
                {
                    this.cboCh4.Items.Add(this.comNumNow[3]);
                }
                if (this.comNumNow[4] != "")
                {
                    this.cboCh5.Items.Add(this.comNumNow[4]);
                }
                if (this.comNumNow[5] != "") 
                {
                    this.cboCh6.Items.Add(this.comNumNow[5]);
                }
                if (this.comNumNow[6] != "")
                {
                    this.cboCh7.Items.Add(this.comNumNow[6]);
                }
                if (this.comNumNow[7] != "")
                {
                    this.cboCh8.Items.Add(this.comNumNow[7]);
                }
            }
            else if (channelValue == 4)
            {
                // Four channels use the same form size as eight but move the single column of
                // labels and combo boxes to x 87 and 117, with rows 27 pixels apart (15, 42, 69,
                // 96) and all four buttons on the row at y 125.
                this.Size = new System.Drawing.Size(340, 200);
                this.btnOk.Location = new System.Drawing.Point(12, 125);
                this.btnBack.Location = new System.Drawing.Point(253, 125);
                this.btnAscending.Location = new System.Drawing.Point(87, 125);
                this.btnDesending.Location = new System.Drawing.Point(169, 125);

                this.lblCh1.Location = new System.Drawing.Point(87, 18);
                this.cboCh1.Location = new System.Drawing.Point(117, 15);
                this.lblCh2.Location = new System.Drawing.Point(87, 45);
                this.cboCh2.Location = new System.Drawing.Point(117, 42);
                this.lblCh3.Location = new System.Drawing.Point(87, 72);
                this.cboCh3.Location = new System.Drawing.Point(117, 69);
                this.lblCh4.Location = new System.Drawing.Point(87, 99);
                this.cboCh4.Location = new System.Drawing.Point(117, 96);

                this.lblCh2.Visible = true;
                this.lblCh3.Visible = true;
                this.lblCh4.Visible = true;
                // Channels 5 to 8 are hidden rather than removed, so their controls keep any text
                // and items; the 4-channel paths of ChangeComsNo and the sort handlers read only
                // the first four combo boxes.
                this.lblCh5.Visible = false;
                this.lblCh6.Visible = false;
                this.lblCh7.Visible = false;
                this.lblCh8.Visible = false;
                this.cboCh2.Visible = true;
                this.cboCh3.Visible = true;
                this.cboCh4.Visible = true;
                this.cboCh5.Visible = false;
                this.cboCh6.Visible = false;
                this.cboCh7.Visible = false;
                this.cboCh8.Visible = false;

                this.cboCh1.Text = this.comNumNow[0];
                this.cboCh2.Text = this.comNumNow[1];
                this.cboCh3.Text = this.comNumNow[2];
                this.cboCh4.Text = this.comNumNow[3];

                if (this.comNumNow[0] != "")
                {
                    this.cboCh1.Items.Add(this.comNumNow[0]);
                }
                if (this.comNumNow[1] != "")
                {
                    this.cboCh2.Items.Add(this.comNumNow[1]);
                }
                if (this.comNumNow[2] != "")
                {
                    this.cboCh3.Items.Add(this.comNumNow[2]);
                }
                if (this.comNumNow[3] != "")
                {
                    this.cboCh4.Items.Add(this.comNumNow[3]);
                }
            }
            else if (channelValue == 2)
            {
                // Two channels shrink the form to 150 high and raise the button row to y 72, just
                // under the second combo box at y 42.
                this.Size = new System.Drawing.Size(340, 150);
                this.btnOk.Location = new System.Drawing.Point(12, 72);
                this.btnBack.Location = new System.Drawing.Point(253, 72);
                this.btnAscending.Location = new System.Drawing.Point(87, 72);
                this.btnDesending.Location = new System.Drawing.Point(169, 72);

                this.lblCh1.Location = new System.Drawing.Point(87, 18);
                this.cboCh1.Location = new System.Drawing.Point(117, 15);
                this.lblCh2.Location = new System.Drawing.Point(87, 45);
                this.cboCh2.Location = new System.Drawing.Point(117, 42);

                this.lblCh2.Visible = true;
                this.lblCh3.Visible = false;
                this.lblCh4.Visible = false;
                this.lblCh5.Visible = false;
                this.lblCh6.Visible = false;
                this.lblCh7.Visible = false;
                this.lblCh8.Visible = false;
                this.cboCh2.Visible = true;
                this.cboCh3.Visible = false;
                this.cboCh4.Visible = false;
                this.cboCh5.Visible = false;
                this.cboCh6.Visible = false;
                this.cboCh7.Visible = false;
                this.cboCh8.Visible = false;

                this.cboCh1.Text = this.comNumNow[0];
                this.cboCh2.Text = this.comNumNow[1];

                if (this.comNumNow[0] != "")
                {
                    this.cboCh1.Items.Add(this.comNumNow[0]);
                }
                if (this.comNumNow[1] != "")
                {
                    this.cboCh2.Items.Add(this.comNumNow[1]);
                }
            }
            else if (channelValue == 1)
            {
                // One channel shrinks the form to 120 high, with the button row at y 50 under the
                // only combo box at y 15.
                this.Size = new System.Drawing.Size(340, 120);
                this.btnOk.Location = new System.Drawing.Point(12, 50);
                this.btnBack.Location = new System.Drawing.Point(253, 50);
                this.btnAscending.Location = new System.Drawing.Point(87, 50);
                this.btnDesending.Location = new System.Drawing.Point(169, 50);

                this.lblCh1.Location = new System.Drawing.Point(87, 18);
                this.cboCh1.Location = new System.Drawing.Point(117, 15);

                // A single channel has nothing to reorder, and the sort handlers only fill their
                // arrays for 2, 4 or 8 channels, so both sort buttons are disabled here.
                btnAscending.Enabled = false;
                btnDesending.Enabled = false;

                this.lblCh2.Visible = false;
                this.lblCh3.Visible = false;
                this.lblCh4.Visible = false;
                this.lblCh5.Visible = false;
                this.lblCh6.Visible = false;
                this.lblCh7.Visible = false;
                this.lblCh8.Visible = false;
                this.cboCh2.Visible = false;
                this.cboCh3.Visible = false;
                this.cboCh4.Visible = false;
                this.cboCh5.Visible = false;
                this.cboCh6.Visible = false;
                this.cboCh7.Visible = false;
                this.cboCh8.Visible = false;

                this.cboCh1.Text = this.comNumNow[0];

                if (this.comNumNow[0] != "")
                {
                    this.cboCh1.Items.Add(this.comNumNow[0]);
                }
            }
        }

        /// <summary>
        /// ドロップダウンにコンピュータが使用していないCOM番号を追加する。
        /// </summary>
        private void UnusedComNum()
        {
            string  comName     = "";
            bool    duplicated  = false;
            int     result      = 0;
            uint    deviceIndex = 0;
            string  subKeyStr   = "";

            //幽霊COMポートサーチ
            subKeyStr = @"System\CurrentControlSet\Control\COM Name Arbiter";
            // ComDB under the COM Name Arbiter key is the Windows bitmap of reserved COM numbers,
            // one bit per number, with COM1 in the lowest bit of the first byte.
            Microsoft.Win32.RegistryKey comNameArbiter = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyStr);
            byte[] comDB = (byte[])comNameArbiter.GetValue("ComDB");
            comNameArbiter.Close();

            // Cleared first so that a repeated call rebuilds the list instead of appending the
            // same ports again.
            this.ghostComPorts.Clear();
            // Asks DeviceInfo for ghost ports by index until it reports no more items (-2) or an
            // option not found (-1); a success (0) is kept and any other code just skips that
            // index, since deviceIndex is incremented on every call.
            for (; ; )
            {
                DeviceInfo.GhostComPort ghostComPort = new DeviceInfo.GhostComPort();
                result = DeviceInfo.EnumerateGhostComPorts(deviceIndex++, out ghostComPort.name, out ghostComPort.id);
                if (result == (-2/*ERROR_NO_MORE_ITEMS*/) ||
                    result == (-1/*ERROR_OPTION_NOT_FOUND*/)) break;
                if (result == 0/*ERROR_SUCCESS*/)
                {
                    this.ghostComPorts.Add(ghostComPort);
                }
            }

            // Checks COM1 to COM256, which reads bytes 0 to 31 of ComDB.
            for (int checkNum = 1; checkNum <= 256; checkNum++)
            {
                comName = "COM" + checkNum;

                duplicated = false;

                // For COM10, checkNum - 1 is 9, giving byte 1 and bit 1; the byte's binary string
                // is padded to 8 digits with the most significant bit first, so Substring(7 - 1,
                // 1) picks the bit worth 2.
                int bufNum = (checkNum - 1) / 8;
                int bufNumAmari = (checkNum - 1) % 8;

                // A number reserved in ComDB counts as taken unless a ghost port carries that
                // name, so numbers held by ghost ports are still offered and ChangeComsNo asks
                // before reclaiming them.
                if (Convert.ToString(comDB[bufNum], 2).PadLeft(8, '0').Substring(7 - bufNumAmari, 1) == "1")
                {
                    duplicated = true;
                    foreach (DeviceInfo.GhostComPort ghostComPort in ghostComPorts)
                    {
                        if (ghostComPort.name.Equals(comName))
                        {
                            duplicated = false;
                            break;
                        }
                    }
                }

                // Each offered number is added to every channel that has a current number, so all
                // those lists share the same choices after their own current number, in ascending
                // order from COM1.
                if (duplicated == false)
                {   //ドロップダウンリストに登録
                    if (comNumNow[0] != "")
                    {
                        this.cboCh1.Items.Add(comName);
                    }
                    if (comNumNow[1] != "")
                    {
                        this.cboCh2.Items.Add(comName);
                    }
                    if (comNumNow[2] != "")
                    {
                        this.cboCh3.Items.Add(comName);
                    }
                    if (comNumNow[3] != "")
                    {
                        this.cboCh4.Items.Add(comName);
                    }
                    if (comNumNow[4] != "")
                    {
                        this.cboCh5.Items.Add(comName);
                    }
                    if (comNumNow[5] != "")
                    {
                        this.cboCh6.Items.Add(comName);
                    }
                    if (comNumNow[6] != "")
                    {
                        this.cboCh7.Items.Add(comName);
                    }
                    if (comNumNow[7] != "")
                    {
                        this.cboCh8.Items.Add(comName);
                    }
                }

            }
        }

        /// <summary>
        /// COMポートNo.の変更
        /// </summary>
        private bool ChangeComsNo()
        {
            // Returns false, leaving the device unchanged, when two channels share a number or the
            // user declines to take numbers held by ghost ports; otherwise it removes those ghost
            // ports, records the selection in DeviceInfo.portNamesSelectedCurrently and applies
            // each changed number, then returns true. A channel count other than 8, 4, 2 or 1
            // returns true with nothing done.
            bool inUse = false;
            List<string> portIDs = new List<string>();
            List<string> portNames = new List<string>();
            // Read from the caption the constructor built, not from the device name used by
            // ScreenAdjustment.
            int channelValue = DeviceInfo.GetNumFromStr(this.Text);
            string[] comNumbers = new string[8];

            if (channelValue == 8)
            {
                string[] comNumbersBefore = new string[8]{  this.cboCh1.Text, this.cboCh2.Text, this.cboCh3.Text, this.cboCh4.Text,
                                                            this.cboCh5.Text, this.cboCh6.Text, this.cboCh7.Text, this.cboCh8.Text };

                //重複番号チェック
                for (int checkBf = 0; checkBf < 8; checkBf++)
                {
                    // Compares every ordered pair, so a duplicate would be seen twice but the
                    // first hit returns; empty channels never count as duplicates. For COM3, COM5,
                    // COM3 the check stops at indices 0 and 2.
                    for (int checkAf = 0; checkAf < 8; checkAf++)
                    {
                        if ((checkBf != checkAf) &&
                            (comNumbersBefore[checkBf] == comNumbersBefore[checkAf]) &&
                            (comNumbersBefore[checkBf] != "") &&
                            (comNumbersBefore[checkAf] != ""))
                        {
                            MessageBox.Show(Properties.Resources.IDS_DIAG_SAME_COM_NUM);
                            return false;
                        }
                    }
                }

                //利用可能なものチェック
                for (int check = 0; check < 8; check++)
                {
                    // Collects the ID and name of every ghost port whose name matches a chosen
                    // number; these lists drive both the warning and the removal below.
                    for (int i = 0; i < this.ghostComPorts.Count; i++)
                    {
                        if (comNumbersBefore[check] == this.ghostComPorts[i].name)
                        {
                            inUse = true;
                            portIDs.Add(ghostComPorts[i].id);
                            portNames.Add(ghostComPorts[i].name);
                        }
                    }
                }

                if (inUse == true)
                {
                    // Joins the collected names for the warning, so COM3 and COM7 become "COM3,
                    // COM7".
                    string comNo = "";
                    for (int i = 0; i < portNames.Count; i++)
                    {
                        if (i == 0)
                        {
                            comNo += portNames[i];
                        }
                        else
                        {
                            comNo += (", " + portNames[i]);
                        }
                    }
                    // Answering No returns false before any ghost port is removed or any number
                    // changed, and the dialog stays open.
                    if (MessageBox.Show(string.Format(Properties.Resources.IDS_DIAG_TEXT_COM_IN_USE, comNo),
                        Properties.Resources.IDS_DIAG_CAPTION_COM_SET, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                    {
                        return false;
                    }
                }

                // 未使用COMポートリストから消去
                for (int i = 0; i < portIDs.Count; i++)
                {
                    // Runs only after the user agreed or no ghost port matched, and before any
                    // SetComNo call below.
                    DeviceInfo.RemoveGhostComPort(portIDs[i]);
                }

                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
                comNumbers[2] = this.cboCh3.Text;
                comNumbers[3] = this.cboCh4.Text;
                comNumbers[4] = this.cboCh5.Text;
                comNumbers[5] = this.cboCh6.Text;
                comNumbers[6] = this.cboCh7.Text;
                comNumbers[7] = this.cboCh8.Text;                
                // Rebuilt from scratch as the chosen names joined by commas without spaces, for
                // example "COM3,COM4,COM5,COM6"; an empty channel leaves an empty field, as in
                // "COM3,,COM5,COM6".
                DeviceInfo.portNamesSelectedCurrently = "";
                for (int i = 0; i < channelValue; i++)
                {
                    DeviceInfo.portNamesSelectedCurrently += comNumbers[i];
                    if (i != (channelValue - 1))
                    {
                        DeviceInfo.portNamesSelectedCurrently += ",";
                    }
                }

                // Only channels whose number changed call SetComNo, with their instance ID and old
                // number, and comNumNow is updated right after, so a second OK with the same
                // choices makes no further calls.
                for (int i = 0; i < 8; i++)
                {
                    if ((this.comNumNow[i] != comNumbers[i]) &&    // 変更
                        (this.comNumNow[i] != ""))                 // 1行を画像へ変更してる場合があるため
                    {
                        DeviceInfo.SetComNo(this.instanceIdArray[i], this.comNumNow[i], comNumbers[i]);    // COMポートNo.の変更
                        this.comNumNow[i] = comNumbers[i];
                    }
                }
            }
            else if (channelValue == 4)
            {
                // Same steps as the 8-channel case, limited to the first four combo boxes.
                string[] comNumbersBefore = new string[4] { this.cboCh1.Text, this.cboCh2.Text, this.cboCh3.Text, this.cboCh4.Text };

                //重複番号チェック
                for (int checkBf = 0; checkBf < 4; checkBf++)
                {
                    for (int checkAf = 0; checkAf < 4; checkAf++)
                    {
                        if ((checkBf != checkAf) &&
                            (comNumbersBefore[checkBf] == comNumbersBefore[checkAf]) &&
                            (comNumbersBefore[checkBf] != "") &&
                            (comNumbersBefore[checkAf] != ""))
                        {
                            MessageBox.Show(Properties.Resources.IDS_DIAG_SAME_COM_NUM);
                            return false;
                        }
                    }
                }

                //利用可能なものチェック
                for (int check = 0; check < 4; check++)
                {
                    for (int i = 0; i < this.ghostComPorts.Count; i++)
                    {
                        if (comNumbersBefore[check] == this.ghostComPorts[i].name)
                        {
                            inUse = true;
                            portIDs.Add(ghostComPorts[i].id);
                            portNames.Add(ghostComPorts[i].name);
                        }
                    }
                }

                if (inUse == true)
                {
                    string comNo = "";
                    for (int i = 0; i < portNames.Count; i++)
                    {
                        if (i == 0)
                        {
                            comNo += portNames[i];
                        }
                        else
                        {
                            comNo += (", " + portNames[i]);
                        }
                    }
                    if (MessageBox.Show(string.Format(Properties.Resources.IDS_DIAG_TEXT_COM_IN_USE, comNo),
                        Properties.Resources.IDS_DIAG_CAPTION_COM_SET, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                    {
                        return false;
                    }
                }

                // 未使用COMポートリストから消去
                for (int i = 0; i < portIDs.Count; i++)
                {
                    DeviceInfo.RemoveGhostComPort(portIDs[i]);
                }

                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
                comNumbers[2] = this.cboCh3.Text;
                comNumbers[3] = this.cboCh4.Text;


                DeviceInfo.portNamesSelectedCurrently = "";
                for (int i = 0; i < channelValue; i++)
                {
                    DeviceInfo.portNamesSelectedCurrently += comNumbers[i];
                    if (i != (channelValue - 1))
                    {
                        DeviceInfo.portNamesSelectedCurrently += ",";
                    }
                }

                // Only indices 0 to 3 are compared, so hidden channels 5 to 8 are never changed
                // here.
                for (int index = 0; index < 4; index++)
                {
                    if ((this.comNumNow[index] != comNumbers[index]) &&     // 変更
                        (this.comNumNow[index] != ""))                      // 1行を画像へ変更してる場合があるため
                    {
                        DeviceInfo.SetComNo(this.instanceIdArray[index], this.comNumNow[index], comNumbers[index]);    // COMポートNo.の変更
                        this.comNumNow[index] = comNumbers[index];
                    }
                }
            }
            else if (channelValue == 2)
            {
                //重複番号チェック
                if( (this.cboCh1.Text == this.cboCh2.Text) &&
                    (this.cboCh1.Text != "") &&
                    (this.cboCh2.Text != ""))
                {
                    MessageBox.Show(Properties.Resources.IDS_DIAG_SAME_COM_NUM);
                    return false;
                }
                //利用可能なものチェック
                for (int i = 0; i < this.ghostComPorts.Count; i++)
                {
                    if (this.cboCh1.Text == this.ghostComPorts[i].name || this.cboCh2.Text == this.ghostComPorts[i].name)
                    {
                        inUse = true;
                        portIDs.Add(ghostComPorts[i].id);
                        portNames.Add(ghostComPorts[i].name);
                    }
                }

                if (inUse == true)
                {
                    string comNo = "";
                    for (int i = 0; i < portNames.Count; i++)
                    {
                        if (i == 0)
                        {
                            comNo += portNames[i];
                        }
                        else
                        {
                            comNo += (", " + portNames[i]);
                        }
                    }
                    if (MessageBox.Show(string.Format(Properties.Resources.IDS_DIAG_TEXT_COM_IN_USE, comNo),
                        Properties.Resources.IDS_DIAG_CAPTION_COM_SET, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                    {
                        return false;
                    }
                }

                // 未使用COMポートリストから消去
                for (int i = 0; i < portIDs.Count; i++)
                {
                    DeviceInfo.RemoveGhostComPort(portIDs[i]);
                }
                
                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
                DeviceInfo.portNamesSelectedCurrently = "";
                for (int i = 0; i < channelValue; i++)
                {
                    DeviceInfo.portNamesSelectedCurrently += comNumbers[i];
                    if (i != (channelValue - 1))
                    {
                        DeviceInfo.portNamesSelectedCurrently += ",";
                    }
                }

                // Same change rule as the larger cases, over the two visible channels.
                for (int index = 0; index < 2; index++)
                {
                    if ((this.comNumNow[index] != comNumbers[index]) &&     // 変更
                        (this.comNumNow[index] != ""))                       // 1行を画像へ変更してる場合があるため
                    {
                        DeviceInfo.SetComNo(this.instanceIdArray[index], this.comNumNow[index], comNumbers[index]);    // COMポートNo.の変更
                        this.comNumNow[index] = comNumbers[index];
                    }
                }
            }
            else if (channelValue == 1)
            {
                //利用可能なものチェック
                for (int i = 0; i < this.ghostComPorts.Count; i++)
                {
                    if (this.cboCh1.Text == this.ghostComPorts[i].name)
                    {
                        inUse = true;
                        portIDs.Add(ghostComPorts[i].id);
                        portNames.Add(ghostComPorts[i].name);
                    }
                }

                if (inUse == true)
                {
                    // Only the first collected name is put in the warning instead of a joined
                    // list.
                    if (MessageBox.Show(string.Format(Properties.Resources.IDS_DIAG_TEXT_COM_IN_USE, portNames[0]),
                        Properties.Resources.IDS_DIAG_CAPTION_COM_SET, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                    {
                        return false;
                    }
                }
                // 未使用COMポートリストから消去
                for (int i = 0; i < portIDs.Count; i++)
                {
                    // Every collected port is removed, even if more than one ghost port carried
                    // the chosen name.
                    DeviceInfo.RemoveGhostComPort(portIDs[i]);
                }
  
                comNumbers[0] = this.cboCh1.Text;
                DeviceInfo.portNamesSelectedCurrently = "";
                for (int i = 0; i < channelValue; i++)
                {
                    DeviceInfo.portNamesSelectedCurrently += comNumbers[i];
                    if (i != (channelValue - 1))
                    {
                        DeviceInfo.portNamesSelectedCurrently += ",";
                    }
                }
                
                // The single channel is changed only when its stored number was not empty and
                // differs from the combo box text.
                if ((this.comNumNow[0] != comNumbers[0]) &&     // 変更
                    (this.comNumNow[0] != ""))                  // 1行を画像へ変更してる場合があるため
                {
                    DeviceInfo.SetComNo(this.instanceIdArray[0], this.comNumNow[0], comNumbers[0]);    // COMポートNo.の変更
                    this.comNumNow[0] = comNumbers[0];
                }
            }
            return true;
        }
        #endregion

        #region イベント処理

        /// <summary>
        /// OKボタン押下時の処理
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // Closes only when ChangeComsNo returns true; after a duplicate or a declined warning
            // the dialog stays open with the user's choices intact.
            if (this.ChangeComsNo())
            {
                Close();
            }
            else
            {
                // キャンセルしたら何も処理をしない
            }
        }

        /// <summary>
        /// bckボタン押下時の処理
        /// </summary>
        private void btnBack_Click(object sender, EventArgs e)
        {
            // Closes without calling ChangeComsNo, so no port number is changed, no ghost port is
            // removed, and the combo box choices are discarded.
            Close();
        }

        /// <summary>
        /// Ascendingボタン押下時の処理
        /// </summary>
        private void btnAscending_Click(object sender, EventArgs e)
        {
            // Reads the channel count from the caption; the array is cut to that count so hidden
            // combo boxes take no part in the sort.
            int channelValue = DeviceInfo.GetNumFromStr(this.Text);
            string[] comNumbers = new string[8];

            if (channelValue == 8)
            {
                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
                comNumbers[2] = this.cboCh3.Text;
                comNumbers[3] = this.cboCh4.Text;
                comNumbers[4] = this.cboCh5.Text;
                comNumbers[5] = this.cboCh6.Text;
                comNumbers[6] = this.cboCh7.Text;
                comNumbers[7] = this.cboCh8.Text;
            }
            else if (channelValue == 4)
            {
                Array.Resize(ref comNumbers, 4);
                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
                comNumbers[2] = this.cboCh3.Text;
                comNumbers[3] = this.cboCh4.Text;
            }
            else if (channelValue == 2)
            {
                Array.Resize(ref comNumbers, 2);
                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
            }

            //数値のみを取り出しソートする。番号のないチャンネルはその場に残す
            Queue<string> sorted = new Queue<string>(comNumbers.Where((string s) => s != "").OrderBy((string s)=>int.Parse(Regex.Match(s, @"\d+").Value)));
            // Walks the original slots in order: an empty slot stays empty and each filled slot
            // takes the next number from the sorted queue, so numbers only move between channels
            // that already had one. For COM9, (empty), COM3, COM12 the queue is COM3, COM9, COM12
            // by numeric value, not text order, giving COM3, (empty), COM9, COM12.
            string[] output = comNumbers.Select((string s) => s == "" ? s : sorted.Dequeue()).ToArray<string>();

            // Writes back only the visible combo boxes; nothing is applied to the device until OK
            // runs ChangeComsNo.
            switch (channelValue)
            {
            case 4:

                this.cboCh1.Text = output.ElementAt(0);
                this.cboCh2.Text = output.ElementAt(1);
                this.cboCh3.Text = output.ElementAt(2);
                this.cboCh4.Text = output.ElementAt(3);
                break;

            case 2:

                this.cboCh1.Text = output.ElementAt(0);
                this.cboCh2.Text = output.ElementAt(1);
                break;

            case 8:

                this.cboCh1.Text = output.ElementAt(0);
                this.cboCh2.Text = output.ElementAt(1);
                this.cboCh3.Text = output.ElementAt(2);
                this.cboCh4.Text = output.ElementAt(3);
                this.cboCh5.Text = output.ElementAt(4);
                this.cboCh6.Text = output.ElementAt(5);
                this.cboCh7.Text = output.ElementAt(6);
                this.cboCh8.Text = output.ElementAt(7);
                break;
            }
        }
        
        /// <summary>
        /// Descendingボタン押下時の処理
        /// </summary>
        private void btnDescending_Click(object sender, EventArgs e)
        {
            // Same preparation as the ascending handler, with the array cut to the caption-derived
            // channel count.
            int channelValue = DeviceInfo.GetNumFromStr(this.Text);
            string[] comNumbers = new string[8];

            if (channelValue == 8)
            {
                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
                comNumbers[2] = this.cboCh3.Text;
                comNumbers[3] = this.cboCh4.Text;
                comNumbers[4] = this.cboCh5.Text;
                comNumbers[5] = this.cboCh6.Text;
                comNumbers[6] = this.cboCh7.Text;
                comNumbers[7] = this.cboCh8.Text;
            }
            else if (channelValue == 4)
            {
                Array.Resize(ref comNumbers, 4);
                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
                comNumbers[2] = this.cboCh3.Text;
                comNumbers[3] = this.cboCh4.Text;
            }
            else if (channelValue == 2)
            {
                Array.Resize(ref comNumbers, 2);
                comNumbers[0] = this.cboCh1.Text;
                comNumbers[1] = this.cboCh2.Text;
            }

            // Orders by descending port number and refills the filled slots as the ascending
            // handler does, so COM9, (empty), COM3, COM12 becomes COM12, (empty), COM9, COM3.
            Queue<string> sorted = new Queue<string>(comNumbers.Where((string s) => s != "").OrderByDescending((string s) => int.Parse(Regex.Match(s, @"\d+").Value)));
            string[] output = comNumbers.Select((string s) => s == "" ? s : sorted.Dequeue()).ToArray<string>();
            // The new order stays in the combo boxes only; comNumNow and the device are updated
            // when OK runs ChangeComsNo.
            switch (channelValue)
            {
                case 4:

                    this.cboCh1.Text = output.ElementAt(0);
                    this.cboCh2.Text = output.ElementAt(1);
                    this.cboCh3.Text = output.ElementAt(2);
                    this.cboCh4.Text = output.ElementAt(3);
                    break;

                case 2:

                    this.cboCh1.Text = output.ElementAt(0);
                    this.cboCh2.Text = output.ElementAt(1);
                    break;

                case 8:

                    this.cboCh1.Text = output.ElementAt(0);
                    this.cboCh2.Text = output.ElementAt(1);
                    this.cboCh3.Text = output.ElementAt(2);
                    this.cboCh4.Text = output.ElementAt(3);
                    this.cboCh5.Text = output.ElementAt(4);
                    this.cboCh6.Text = output.ElementAt(5);
                    this.cboCh7.Text = output.ElementAt(6);
                    this.cboCh8.Text = output.ElementAt(7);
                    break;
            }
        }

        /// <summary>
        /// コンボボックスキー入力拒否
        /// </summary>
        private void cboCh_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Marks every typed character as handled, so a channel's text changes only by picking
            // a list item or from code, which keeps values in the COM-plus-digits form whose
            // number the sort handlers parse.
            e.Handled = true;
        }
        #endregion
    }
}
