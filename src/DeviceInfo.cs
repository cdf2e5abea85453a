/*
 * Wraps the Windows SetupAPI and configuration manager through P/Invoke to list serial-port
 * devices, read their COM names and port numbers from the registry, renumber a port, and remove
 * devices that are no longer present. Device access follows one pattern: open a device information
 * set with SetupDiGetClassDevs, fetch an element by index with SetupDiEnumDeviceInfo, read
 * properties, then destroy the set before returning. GetHardwareInformation fills caller arrays
 * indexed by port number. SetComNo then rewrites a COM name in the SERIALCOMM map, the device
 * parameters, the COM Name Arbiter bitmap, the Ports settings and the friendly name, in that
 * order. The static portNamesSelectedCurrently is shared state that RegisterSetValue reads to
 * decide whether an old COM name may be released.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;		// レジストリ操作用
using System.Runtime.InteropServices;	// 個々の機器を操作する為
using System.Security.Principal;				// 権限チェック（管理者権限）

namespace GarraRex
{
    /// <summary>
    /// All members are static, and nothing is kept per instance; portNamesSelectedCurrently is the
    /// only mutable shared value.
    /// </summary>
    public class DeviceInfo
    {
        /// <remarks>
        /// ■ SetupDiClassGuidsFromName
        ///	   Class 名を指定し、カテゴリに属するデバイスの GUID を取得する関数。
        /// </remarks>
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiClassGuidsFromName(
            string ClassName,
            ref Guid ClassGuid,
            uint ClassGuidListSize,
            ref uint RequiredSize);

        /// <remarks>
        /// ■ SetupDiGetClassDevs
        ///		インストールされているデバイス情報セットのへのハンドルを取得する関数
        /// </remarks>
        [DllImport("setupapi.dll")]
        private static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            uint Enumerator,
            IntPtr hwndParent,
            uint Flags);

        /// <remarks>
        /// ■ SetupDiEnumDeviceInfo
        ///	    デバイス情報セット内の指定したデバイスの情報を取得する関数
        /// </remarks>
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet,
            uint MemberIndex,
            SP_DEVINFO_DATA DeviceInfoData);

        /// <remarks>
        /// ■ SetupDiDestroyDeviceInfoList
        ///	    デバイス情報セットを削除する関数
        /// </remarks>
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiDestroyDeviceInfoList(
            IntPtr DeviceInfoSet);

        /// <remarks>
        /// ■ SetupDiGetDeviceRegistryProperty
        ///	   デバイスのプロパティ値を取得する関数
        /// </remarks>
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            uint PropertyRegDataType,
            StringBuilder PropertyBuffer,
            uint PropertyBufferSize,
            IntPtr RequiredSize);

        /// <remarks>
        /// ■ SetupDiSetDeviceRegistryProperty
        ///	   デバイスのプロパティ値を設定する関数
        /// </remarks>
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiSetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            StringBuilder PropertyBuffer,
            uint PropertyBufferSize);

        /// <remarks>
        /// ■ SetupDiGetClassDescription
	    /// ターゲット・デバイスのクラスの「インストール行」セクションで指定されたクラスの説明を返す。
        /// </remarks>
		[DllImport("setupapi.dll")]
		private static extern bool SetupDiGetClassDescription(
			ref Guid ClassGuid,
			StringBuilder ClassDescription,
			int ClassDescriptionSize,
			ref int RequiredSize);

        /// <remarks>
        /// ■ SetupDiGetDeviceInstanceId
	    /// 指定されたデバイスインスタンスのデバイスインスタンスID を返す。
        /// </remarks>
		[DllImport("setupapi.dll")]
		private static extern bool SetupDiGetDeviceInstanceId(
			IntPtr DeviceInfoSet,
			SP_DEVINFO_DATA DeviceInfoData,
			StringBuilder DeviceInstanceId,
			int DeviceInstanceIdSize,
			ref int RequiredSize);

        /// <remarks>
        /// ■ SetupDiOpenDevRegKey
        ///	   レジストリのView関連 needs XP or newer
        /// </remarks>
        [DllImport("Setupapi")]
        private static extern IntPtr SetupDiOpenDevRegKey(
            IntPtr DeviceInfoSet,
            SP_DEVINFO_DATA DeviceInfoData,
            uint Scope,
            uint Profile,
            uint ParameterRegistryValueKind,
            uint SamDesired);

        /// <remarks>
        /// ■ DefineDosDevice
        ///	   DOS デバイス名を定義または再定義する関数
        /// </remarks>
		[DllImport("kernel32.dll")]
		private static extern bool DefineDosDevice (
			Int32 Flags,
			string DeviceName,
			string TargetPath);

        /// <remarks>
        /// ■ CM_Get_Parent
        ///	   指定されたデバイスノードの親デバイス ノードを返す関数
        /// </remarks>
		[DllImport("cfgmgr32.dll")]
		private static extern Int32 CM_Get_Parent(
			out UInt32 pdnDevInst,
			UInt32 dnDevInst,
			UInt32 ulFlags);

        /// <remarks>
        /// ■ CM_Get_Device_ID_Size
        ///	   指定されたデバイス インスタンスの長さ (ヌル終端部分は除く) を返す関数
        /// </remarks>
		[DllImport("cfgmgr32.dll")]
		private static extern Int32 CM_Get_Device_ID_Size(
			out Int32 pulLen,
			UInt32 dnDevInst,
			UInt32 ulFlags);

        /// <remarks>
        /// ■ CM_Get_Device_ID
        ///	   指定されたデバイス インスタンスを示す文字列を取得する関数
        /// </remarks>
		[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
		private static extern Int32 CM_Get_Device_ID(
			UInt32 dnDevInst,
			char[] Buffer,
			Int32 BufferLen,
			UInt32 ulFlags);

        /// <remarks>
		/// ■ SetupDiRemoveDevice
		///	ローカルコンピュータ上のデバイスを削除する関数
        /// </remarks>
		[DllImport("setupapi.dll")]
		public static extern bool SetupDiRemoveDevice(
			IntPtr DeviceInfoSet,
			SP_DEVINFO_DATA DeviceInfoData);

        /// <remarks>
        /// ■ DiUninstallDevice
		/// ローカル コンピュータ上のデバイスをアンインストールする関数
        /// </remarks>
		[DllImport("Newdev.dll")]
		public static extern bool DiUninstallDevice(
			IntPtr hwndParent,
			IntPtr DeviceInfoSet,
			SP_DEVINFO_DATA DeviceInfoData,
			uint Flags,
			IntPtr NeedReboot);

		/// <summary>
		/// Declared as a class so the native functions receive it as a pointer. Its native layout
		/// is 4 + 16 + 4 bytes plus a pointer, which after padding is 28 bytes in a 32-bit process
		/// and 32 in a 64-bit one.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SP_DEVINFO_DATA
		{
			/// <summary>
			/// Must hold the structure size before every SetupDiEnumDeviceInfo call, because the
			/// native side checks it against its own layout.
			/// </summary>
			public int cbSize;
			public Guid classGuid;
			/// <summary>
			/// Device node handle filled in by SetupDiEnumDeviceInfo; the USB branch of
			/// GetHardwareInformation casts it to uint to ask for the parent node.
			/// </summary>
			public int devInst;
			public IntPtr reserved;
		}

		/// <summary>
		/// Pairs a COM name with a device instance ID, the same two strings EnumerateGhostComPorts
		/// returns through its out parameters.
		/// </summary>
		public struct GhostComPort
		{
			public string name;
			public string id;
		}

		/// <summary>
		/// Describes the device whose ports are looked up: id is the identifier that ports are
		/// matched against, and type selects the BOARD or USB branch in GetHardwareInformation and
		/// GetPortNo.
		/// </summary>
		public struct HardwareInfo
		{
			public StringBuilder name;
			public StringBuilder id;
			public int type;	/* 0: Board, 1: USB */
		}
		// 定数[EnumerateDevices]
		private const int MAX_DEV_LEN = 1000;
		/// <summary>
		/// Limits a device set to devices that are currently present. Calls that pass 0 instead
		/// also see installed but absent devices, and the ghost-handling methods rely on this.
		/// </summary>
		private const int DIGCF_PRESENT = 0x00000002;
		/// <summary>
		/// With this flag SetupDiGetClassDevs ignores the class GUID and returns every setup class,
		/// so GetHardwareInformation has to filter by class description itself.
		/// </summary>
		private const int DIGCF_ALLCLASSES = 0x00000004;
		private const string GUID_DEVCLASS_PORTS = "4D36E978-E325-11CE-BFC1-08002BE10318";		// 「RRAFFIC」ドライバから取得

		/// <summary>
		/// Property codes passed to SetupDiGetDeviceRegistryProperty and
		/// SetupDiSetDeviceRegistryProperty to select the friendly name, description, hardware ID
		/// or install state.
		/// </summary>
		private const int SPDRP_FRIENDLYNAME = 12;
		private const int SPDRP_DEVICEDESC = 0;
		private const int SPDRP_HARDWAREID = 1;
		private const int SPDRP_INSTALL_STATE = 34;

		/// <summary>
		/// DefineDosDevice flags: the first treats the target as a raw NT path, and the second
		/// deletes an existing mapping of the DOS name.
		/// </summary>
		private const int DDD_RAW_TARGET_PATH = 1;
		private const int DDD_REMOVE_DEFINITION = 2;

		/// <summary>
		/// SetupDiGetClassDevs signals failure with this value (-1), not with IntPtr.Zero.
		/// </summary>
		private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		public const int BOARD = 0;
		public const int USB = 1;
		/// <summary>
		/// Comma-separated COM names such as "COM3,COM5". RegisterSetValue splits it on commas and
		/// compares whole entries, so it must be non-null before index 1 or 2 writes.
		/// </summary>
		public static string portNamesSelectedCurrently;	// アプリで選択している「COM-RAW01」のポート情報

		///<remarks>
		///**** 指定したクラスのデバイスの名称と ID を取得する
		///</remarks>
		public static int EnumerateDevices(uint deviceIndex, string className, StringBuilder deviceName, StringBuilder deviceID)
		{
			// Returns 0 on success. Returns -1 when deviceIndex is past the last present device,
			// -2 when className maps to no class GUID, -3 when the set cannot be opened, and -4
			// when a property read fails or a MultiFunction/USB description lacks the expected
			// prefix. Other class names return the unfiltered description and leave deviceID
			// untouched.
			uint guidListSize = 0;
			IntPtr deviceInfoSet;

			// Starts as the Ports class GUID and is replaced only when SetupDiClassGuidsFromName
			// writes the GUID registered for className.
			Guid classGuid = new Guid(GUID_DEVCLASS_PORTS);

			SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();

			// クラスのデバイス数を数える
			bool flag = SetupDiClassGuidsFromName(className, ref classGuid, guidListSize, ref guidListSize);

			// The first call passes a list size of 0, so its only job is to report how many GUIDs
			// className maps to; a count of 0 means the name is unknown.
			if (guidListSize == 0)
			{
				deviceName = new StringBuilder("");
				return -2;
			}

			// A failed first call with a non-zero count is the ordinary too-small-buffer case. The
			// retry passes that count and writes the class GUID into classGuid, so the set opened
			// below is of that class.
			if (!flag)
			{
				// クラスのデバイス数を数え直す
				flag = SetupDiClassGuidsFromName(className, ref classGuid, guidListSize, ref guidListSize);

				if (!flag || guidListSize == 0)
				{
					deviceName = new StringBuilder("");
					return -2;
				}
			}

			// 接続されているデバイスのみ
			deviceInfoSet = SetupDiGetClassDevs(ref classGuid, 0, IntPtr.Zero, DIGCF_PRESENT);

			if (deviceInfoSet == INVALID_HANDLE_VALUE)
			{
				deviceName = new StringBuilder("");
				return -3;
			}

			// These hard-coded sizes equal Marshal.SizeOf for this class in each process bitness,
			// which the other methods compute at run time instead.
			if (Environment.Is64BitProcess == true)
			{
				deviceInfoData.cbSize = 32;
			}
			else
			{
				deviceInfoData.cbSize = 28;
			}
			deviceInfoData.devInst = 0;
			deviceInfoData.classGuid = System.Guid.Empty;
			deviceInfoData.reserved = IntPtr.Zero;

			// The set is rebuilt on every call, so walking indices from 0 costs one
			// SetupDiGetClassDevs call per index.
			flag = SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, deviceInfoData);

			if (!flag)
			{
				SetupDiDestroyDeviceInfoList(deviceInfoSet);
				deviceName = new StringBuilder("");
				return -1;
			}

			// デバイスの説明を取得
			deviceName.Capacity = MAX_DEV_LEN; // 1000

			// Reads the device description rather than the friendly name into the caller's
			// builder, whose capacity was first raised to MAX_DEV_LEN so it has room for that many
			// characters.
			flag = SetupDiGetDeviceRegistryProperty(
				deviceInfoSet,
				deviceInfoData,
				SPDRP_DEVICEDESC,
				0,
				deviceName,
				MAX_DEV_LEN,
				IntPtr.Zero);

			if (!flag)
			{
				SetupDiDestroyDeviceInfoList(deviceInfoSet);
				deviceName = new StringBuilder("");
				return -4;
			}

			// メーカー名を取り除く
			if (className == "MultiFunction")
			{
				// StringBuilder.Replace edits the caller's builder in place, so the stripped name
				// reaches the caller. A description without the prefix returns -4, which skips
				// devices that do not carry it.
				if (Regex.Match(deviceName.ToString(), "PELLETIX Co.,Ltd.-").Success)
				{
					deviceName = deviceName.Replace("PELLETIX Co.,Ltd.-", "");
				}
				else
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					deviceName = new StringBuilder("");
					return -4;
				}
			}
			else if (className == "USB")
			{
				if (Regex.Match(deviceName.ToString(), "PELLETIX ").Success)
				{
					deviceName = deviceName.Replace("PELLETIX ", "");
				}
				else
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					deviceName = new StringBuilder("");
					return -4;
				}
			}

			// ハードウェア ID を取得
			if (className == "MultiFunction")
			{
				// For MultiFunction the hardware ID property is what the caller receives as
				// deviceID.
				deviceID.Capacity = MAX_DEV_LEN; // 1000

				flag = SetupDiGetDeviceRegistryProperty(
					deviceInfoSet,
					deviceInfoData,
					SPDRP_HARDWAREID,
					0,
					deviceID,
					MAX_DEV_LEN,
					IntPtr.Zero);

				if (!flag)
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					deviceID = new StringBuilder("");
					return -4;
				}
			}
			else if (className == "USB")
			{
				deviceID.Capacity = MAX_DEV_LEN; // 1000

				flag = SetupDiGetDeviceRegistryProperty(
					deviceInfoSet,
					deviceInfoData,
					SPDRP_HARDWAREID,
					0,
					deviceID,
					MAX_DEV_LEN,
					IntPtr.Zero);

				if (!flag)
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					deviceID = new StringBuilder("");
					return -4;
				}

				// USB はデバイスインスタンス ID で上書きする
				int requiredSize = MAX_DEV_LEN;
				flag = SetupDiGetDeviceInstanceId(deviceInfoSet, deviceInfoData, deviceID, MAX_DEV_LEN, ref requiredSize);

				if (!flag)
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					deviceID = new StringBuilder("");
					return -4;
				}
			}

			// Also reached for class names other than MultiFunction and USB, which skip both the
			// prefix check and the ID read.
			SetupDiDestroyDeviceInfoList(deviceInfoSet);
			return 0;
		}

		///<remarks>
		///**** ハードウェア情報を取得する
		///</remarks>
		public static int GetHardwareInformation(HardwareInfo deviceInfo, string[] comNumNow, string[] instanceIdArray)
		{
			// COM ポートクラスのGuid
			Guid classGuid = new Guid(GUID_DEVCLASS_PORTS);

			// Present and allclasses
			IntPtr deviceInfoSet = SetupDiGetClassDevs(
				ref classGuid, 0, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);

			// Scans every present device and keeps those whose class description equals the
			// localized Ports resource string. For each port that belongs to deviceInfo, it stores
			// the COM name and instance ID at index portNumber - 1 of comNumNow and
			// instanceIdArray, so both arrays must be long enough for the highest port number.
			// Returns -1 only when the set cannot be opened, otherwise 0.
			if (deviceInfoSet == INVALID_HANDLE_VALUE)
			{
				return -1;
			}

			uint deviceIndex = 0;
			while (true)
			{
				// A fresh structure, with cbSize taken from Marshal.SizeOf, is built for each
				// index so no devInst from the previous device carries over.
				SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
				deviceInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
				deviceInfoData.classGuid = classGuid;
				deviceInfoData.devInst = 0;
				deviceInfoData.reserved = IntPtr.Zero;
				// Enumeration ends at the first index that has no element.
				if (!SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, deviceInfoData))
				{
					break;
				}
				// Comparing descriptions rather than GUIDs depends on the resource string matching
				// the class description shown by the running Windows language.
				if (GetClassDescriptionFromGuid(deviceInfoData.classGuid) == GarraRex.Properties.Resources.IDS_DEVICE_MNG_PORTS)
				{
					if(deviceInfo.type == DeviceInfo.BOARD)
					{	// BOARD
						string instanceId = DeviceInfo.GetDeviceInstanceId(deviceInfoSet, deviceInfoData);
						string deviceID = deviceInfo.id.ToString().Substring(4);		// "PCI\"のような先頭の4文字を削除する

						// deviceID is used as a regular expression pattern, so it matches anywhere
						// inside the port's instance ID, not only as a whole.
						if (Regex.Match(instanceId, deviceID).Success)
						{// IDが一致
							string portNo = GetPortNo(deviceInfo ,instanceId);

							string comNo = GetComNo(instanceId);
							int num = GetNumFromStr(portNo);

							// The port label becomes a 1-based number. For example, a label whose
							// first digit is 2 fills slot 1, and a label with no digit falls back
							// to 1 and fills slot 0.
							comNumNow[num - 1] = comNo;
							instanceIdArray[num - 1] = instanceId;

						}
					}
					else if (deviceInfo.type == DeviceInfo.USB)
					{	// USB
						string instanceId = DeviceInfo.GetDeviceInstanceId(deviceInfoSet, deviceInfoData);
						string deviceID = deviceInfo.id.ToString();

						// 自分の親の identifier	引数：(に出力される文字列, 自分の devInst, 未使用)
						uint parentIdentifier = 0;
						int parentIdentLen = 0;
						// The USB branch matches by topology: a port belongs to deviceInfo when
						// the device ID of its parent node equals deviceInfo.id exactly.
						CM_Get_Parent(out parentIdentifier, (uint)deviceInfoData.devInst, 0);

						// 親の ID の文字数を取得	引数：(Lengthの出力, 親の identifier, 未使用)
						CM_Get_Device_ID_Size(out parentIdentLen, parentIdentifier, 0);

						// 親の ID の文字列を取得	引数：(親の identifier, Stringの出力, 文字列の文字数, 未使用)
						char[] parentIdent = new char[parentIdentLen];
						// The buffer is sized from CM_Get_Device_ID_Size, which counts characters
						// without the terminating null, so the string built from it holds only the
						// ID characters.
						CM_Get_Device_ID(parentIdentifier, parentIdent, parentIdentLen, 0);

						// 親の ID
						string parentID = new string(parentIdent);
						if (parentID.Equals(deviceID))
						{// IDが一致
							string portNo = GetPortNo(deviceInfo ,instanceId);
							string comNo = GetComNo(instanceId);
							int num = GetNumFromStr(portNo);

							comNumNow[num - 1] = comNo;
							instanceIdArray[num - 1] = instanceId;

						}
					}
				}
				// The index advances for matching and non-matching devices alike, and the set is
				// destroyed once, after the loop.
				deviceIndex++;
			}
			SetupDiDestroyDeviceInfoList(deviceInfoSet);
			return 0;
		}

		///<remarks>
		/// 文字列を数値に変換する
		///</remarks>
		public static int GetNumFromStr(string str)
		{
			// Only the first digit character is kept, because the loop breaks right after
			// appending it: "CH2" gives 2 and "CH12" gives 1. An empty string or one with no digit
			// returns the default 1.
			String temp = "";
			int num = 1;

			for (int i = 0; i < str.Length; i++)
			{
				if (Char.IsNumber(str, i))
				{
					temp = temp + str.Substring(i, 1);
					break;
				}
			}

			if (temp != "")
			{
				num = int.Parse(temp);
			}
			return num;
		}

		///<remarks>
		///**** レジストリからポート番号を取得
		///</remarks>
		public static string GetPortNo(HardwareInfo deviceInfo, string instanceId)
		{
			// Reads the device's key HKLM\System\CurrentControlSet\Enum\<instanceId>. Returns ""
			// when the key does not open or when the type is neither BOARD nor USB.
			string path = "System\\CurrentControlSet\\Enum\\";

			string regDataStr = "";

			// レジストリのフルパスを作成
			string regPath = path + instanceId;

			// レジストリキーをオープンする（レジストリを読み込む）
			RegistryKey registryKeyHardware = Registry.LocalMachine.OpenSubKey(regPath);

			if (registryKeyHardware != null)
			{
				if (deviceInfo.type == DeviceInfo.BOARD)
				{// BOARD

					// HardwareID is a multi-string, and its first entry is taken as the port
					// label. The cast and the index require the value to exist with at least one
					// entry.
					String[] stringValues = (string[])registryKeyHardware.GetValue("HardwareID");
					if (stringValues[0] == null)
					{
						stringValues[0] = "";
					}
					regDataStr = stringValues[0];

				}
				else if (deviceInfo.type == DeviceInfo.USB)
				{// USB

					string stringValues = (string)registryKeyHardware.GetValue("DeviceDesc");

					if (stringValues == null)
					{
						stringValues = "";
					}

					// For matching descriptions the label is the second-to-last space-separated
					// word. For example, "A B CH2 (COM5)" splits into four words, and index 4 - 2
					// = 2 gives "CH2".
					if (Regex.Match(stringValues, @"COM-4\w+-USB").Success)
					{
						String[] dataArray = stringValues.Split(' ');
						regDataStr = dataArray[dataArray.Length - 2];
					}
					else
					{// 480の製品のチャンネルについて
						// Any other USB description is treated as a single channel, which
						// GetNumFromStr then maps to port 1.
						regDataStr = "CH1";	
					}

				}
				registryKeyHardware.Close();
			}

			return regDataStr;
		}

		///<remarks>
		///**** レジストリからCOMポート名「PortName」を取得
		///</remarks>
		public static string GetComNo(string instanceId)
		{
			// Reads PortName, such as "COM3", from the Device Parameters subkey of the device's
			// Enum key. A missing key or value yields "" rather than null, so callers can compare
			// the result directly.
			string path = "System\\CurrentControlSet\\Enum\\";

			string regDataStr = "";

			// レジストリのフルパスを作成
			string regPath = path + instanceId + "\\Device Parameters";

			// レジストリキーをオープンする（レジストリを読み込む）
			RegistryKey registryKeyHardware = Registry.LocalMachine.OpenSubKey(regPath);

			if (registryKeyHardware != null)
			{
				regDataStr = (string)registryKeyHardware.GetValue("PortName");
				if (regDataStr == null)
				{
					regDataStr = "";
				}
				registryKeyHardware.Close();
			}

			return regDataStr;
		}

		///<remarks>
		///**** レジストリにデータを書き込む
		///</remarks>
		public static bool RegisterSetValue(string pathString, string keyWord, string setString, int index , string comNoOld)
		{
			// value stays false unless the index 1 branch succeeds, so indexes 0, 2 and 3 and any
			// call made without administrator rights return false. SetComNo checks only the result
			// of the SERIALCOMM call.
			bool value = false;

			// 権限チェック
			WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

			// 現在コードを実行しているユーザーが、Administrator グループのメンバかどうか
			if (principal.IsInRole(WindowsBuiltInRole.Administrator))
			{
				// The keys written here live under HKLM, which is why administrator membership is
				// checked first; without it nothing is written.
				RegistryKey registryKeyHardware = null;

				// HKEY_LOCAL_MACHINE 以下のキーを書き込み可能で開く
				registryKeyHardware = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(pathString, true);

				// A key that does not exist leaves the registry untouched and returns false.
				if (registryKeyHardware != null)
				{
					// index selects the registry layout: 0 writes one named value, 1 edits the
					// SERIALCOMM device map, 2 the ComDB bitmap and 3 the Ports settings value.
					if(index == 0)
					{// "RAW01"を出力
						registryKeyHardware.SetValue(keyWord, setString);
					}
					else if (index == 1)
					{
						// SERIALCOMM
						string[] names = registryKeyHardware.GetValueNames();
						// Value names are visited in reverse of GetValueNames order, and only the
						// first one whose data equals comNoOld is changed, so a second entry with
						// the same COM name is left as it is.
						Array.Reverse(names);
						foreach (string name in names)
						{
							if ((string)registryKeyHardware.GetValue(name) == comNoOld)
							{
								// portNamesSelectedCurrently must be set before this runs.
								// Whole entries are compared, so "COM1" does not match "COM10".
								string comPorts = DeviceInfo.portNamesSelectedCurrently;

								if (Array.IndexOf(comPorts.Split(','), comNoOld) == -1)
								{// 現在割り当てられている以外の場合
									value = DefineDosDevice(DDD_REMOVE_DEFINITION, comNoOld, null);	// 現在割り当てられているデバイスを解放する 
								}
								else
								{
									value = true;
								}

								// If removing the old DOS name fails, the loop stops before the
								// new name is defined, value stays false and SetComNo skips its
								// remaining writes.
								if (!value)
								{
									break;
								}
								// The new COM name is defined with the SERIALCOMM value name as a
								// raw NT target path, and then the map entry is rewritten, so the
								// DOS namespace and the registry agree.
								DefineDosDevice(DDD_RAW_TARGET_PATH, setString , name);	// 割り当て 

								registryKeyHardware.SetValue(name, setString);
								break;
							}
						}
					}
					else if (index == 2)
					{	// COM Name Arbiter
						// COM Name Arbiter
						Byte[] regDataB = (Byte[])registryKeyHardware.GetValue("ComDB");

						// ComDB is a bitmap with one bit per COM number: COMn is bit (n-1)%8 of
						// byte (n-1)/8. Remove(0, 3) drops the "COM" prefix, so COM10 gives byte
						// 1, bit 1.
						int oldByte = (int.Parse(comNoOld.Remove(0, 3)) - 1) / 8;
						int oldBit = (int.Parse(comNoOld.Remove(0, 3)) - 1) % 8;

						int newByte = (int.Parse(setString.Remove(0, 3)) - 1) / 8;
						int newBit = (int.Parse(setString.Remove(0, 3)) - 1) % 8;

						// 現在割り当てられていない場合には、旧ポートの設定の開放を行う
						
						string comPorts = DeviceInfo.portNamesSelectedCurrently;

						// The old number's bit is cleared only when it is not an entry of
						// portNamesSelectedCurrently. A number still shown as selected keeps its
						// reservation.
						if (Array.IndexOf(comPorts.Split(','), comNoOld) == -1)
						{// 割り当てられていない場合

							// 旧ポートを開放する(割り当てられていない場合のみ)
							string text = Convert.ToString(regDataB[oldByte], 2).PadLeft(8, '0');
							// The binary string holds the most significant bit first, so bit oldBit
							// sits at string index 7 - oldBit. For oldBit = 1 that is index 6, so
							// "00000010" becomes "00000000".
							text = text.Remove(7 - oldBit, 1);
							text = text.Insert(7 - oldBit, "0");
							regDataB[oldByte] = Convert.ToByte(text.Substring(0, 8), 2);
						}

						// 「ON」に設定中
						string text2 = Convert.ToString(regDataB[newByte], 2).PadLeft(8, '0');
						text2 = text2.Remove(7 - newBit, 1);
						text2 = text2.Insert(7 - newBit, "1");
						regDataB[newByte] = Convert.ToByte(text2.Substring(0, 8), 2);

						// The whole bitmap is written back as binary, so the reservation bits of
						// other ports are preserved.
						registryKeyHardware.SetValue("ComDB",regDataB,RegistryValueKind.Binary);
					}
					else if (index == 3)
					{	// ポートのトランスファーボード. 例[COM-RAW01:]
						// The Ports key holds one value per port, named "COMn:", with a settings
						// string. The settings move from the old name to the new one, and a port
						// without settings gets "9600,n,8,1".
						string portSettings = (string)registryKeyHardware.GetValue(comNoOld + ":");

						if (portSettings == null)
						{
							portSettings = "9600,n,8,1";

							registryKeyHardware.SetValue(setString + ":", portSettings);
						}
						else
						{
							registryKeyHardware.SetValue(setString + ":", portSettings);
							registryKeyHardware.DeleteValue(comNoOld + ":");
						}
					}

					registryKeyHardware.Close();
				}
			}

			return value;
		}

		// 変更後のCOMポート番号で「表示名称」を変更する
		///<remarks>
		///**** レジストリにデータを書き込む
		///</remarks>
		public static void RegisterSetFriendlyName(string instanceId, string comNoNew)
		{
			// Rebuilds the present-device set for every index and compares instance IDs. The loop
			// ends only when SetupDiEnumDeviceInfo finds no element at deviceIndex, and it returns
			// without action if a set cannot be opened.
			uint deviceIndex = 0;

			while (true)
			{
				Guid classGuid = new Guid(GUID_DEVCLASS_PORTS);
				IntPtr deviceInfoSet;
				SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();

				deviceInfoSet = SetupDiGetClassDevs(ref classGuid, 0, IntPtr.Zero, DIGCF_PRESENT);

				if (deviceInfoSet == INVALID_HANDLE_VALUE)
				{
					return;
				}

				if (Environment.Is64BitProcess == true)
				{
					deviceInfoData.cbSize = 32;
				}
				else
				{
					deviceInfoData.cbSize = 28;
				}
				deviceInfoData.devInst = 0;
				deviceInfoData.classGuid = classGuid;
				deviceInfoData.reserved = IntPtr.Zero;

				if (!SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, deviceInfoData))
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					return;
				}

				if (GetDeviceInstanceId(deviceInfoSet, deviceInfoData) == instanceId)
				{
					StringBuilder friendlyName = new StringBuilder("");
					friendlyName.Capacity = MAX_DEV_LEN;

					SetupDiGetDeviceRegistryProperty(
						deviceInfoSet,
						deviceInfoData,
						SPDRP_FRIENDLYNAME,
						0,
						friendlyName,
						MAX_DEV_LEN,
						IntPtr.Zero);
					// Every "COM" followed by digits in the friendly name is replaced by comNoNew.
					// For example, "Serial Port (COM4)" with COM7 becomes "Serial Port (COM7)".
					StringBuilder tempValue = new StringBuilder(Regex.Replace(friendlyName.ToString(),@"COM\d+",comNoNew));
					SetupDiSetDeviceRegistryProperty(
						deviceInfoSet, 
						deviceInfoData, 
						SPDRP_FRIENDLYNAME, 
						tempValue,
						(uint)(Encoding.Default.GetByteCount(tempValue.ToString()) + 1));	// ANSI のバイト数（終端を含む）
				}

				// The set is destroyed before the next index, including after a match, and the
				// scan continues past a matching device.
				SetupDiDestroyDeviceInfoList(deviceInfoSet);
				deviceIndex++;
			}
		}
		/// <remarks>
		/// ポート番号変更
		///		変更後のComポート番号(COM3など)を設定する
		/// </remarks>
		public static void SetComNo(string instanceId, string comNoOld, string comNoNew)
		{
			// The SERIALCOMM change runs first and gates the rest. Only when the old name was
			// released, or kept because it is selected, and the new one defined, are PortName, the
			// ComDB bit, the Ports settings and the friendly name updated; the results of those
			// later calls are not checked.
			if (RegisterSetValue("Hardware\\DeviceMap\\SERIALCOMM", "", comNoNew, 1, comNoOld))
			{
				RegisterSetValue("System\\CurrentControlSet\\Enum\\" + instanceId + "\\Device Parameters", "PortName", comNoNew, 0, comNoOld);
				RegisterSetValue("System\\CurrentControlSet\\Control\\COM Name Arbiter", "", comNoNew, 2,comNoOld);
				RegisterSetValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Ports", "", comNoNew, 3,comNoOld);

				RegisterSetFriendlyName(instanceId, comNoNew);
			}
		}

		/// <remarks>
		/// 指定されたデバイスをローカル コンピュータから削除する
		/// </remarks>
		public static int RemoveGhostDevices(uint deviceIndex, string className)
		{
			// Checks the single device at deviceIndex, absent devices included, and uninstalls it
			// only when its description carries the expected prefix and its install state cannot
			// be read. Returns 0 after uninstalling or for other class names, -1 past the last
			// index, -2 for an unknown class and -3 when no set opens. Returns -4 for an
			// unreadable description, -5 for a prefix mismatch, -6 for a device with a readable
			// state and -7 when uninstalling fails.
			uint guidListSize = 0;
			IntPtr deviceInfoSet;

			Guid ClassGUID = new Guid(GUID_DEVCLASS_PORTS);

			SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();

			StringBuilder deviceName = new StringBuilder("");
			StringBuilder installState = new StringBuilder("");

			// クラスのデバイス数を数える
			bool flag = SetupDiClassGuidsFromName(className, ref ClassGUID, guidListSize, ref guidListSize);

			if (guidListSize == 0)
			{
				return -2;
			} // 空のデータは返却する

			if (!flag)
			{
				// クラスのデバイス数を数え直し（モデムの場合タイミングの問題で数えられない場合があるため）
				flag =  SetupDiClassGuidsFromName(className, ref ClassGUID, guidListSize, ref guidListSize);

				if(!flag || guidListSize == 0)
				{
					return -2;
				} // 空のデータは返却する
			}

			// Passing flags 0 without DIGCF_PRESENT keeps absent devices in the set, which is what
			// makes them visible to this method.
			deviceInfoSet = SetupDiGetClassDevs(
				ref ClassGUID, 0, IntPtr.Zero, 0);

			if (deviceInfoSet == INVALID_HANDLE_VALUE)
			{
				// ここは取れないケースが考えられない
				return -3; // 空のデータは返却する
			}

			if (Environment.Is64BitProcess == true)
			{
				deviceInfoData.cbSize = 32;
			}
			else
			{
				deviceInfoData.cbSize = 28;
			}
			deviceInfoData.devInst = 0;
			deviceInfoData.classGuid = System.Guid.Empty;
			deviceInfoData.reserved = IntPtr.Zero;

			flag = SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, deviceInfoData);

			if (!flag)
			{
				SetupDiDestroyDeviceInfoList(deviceInfoSet);
				return -1; // 空のデータは返却する
			}

			deviceName.Capacity = MAX_DEV_LEN; // 1000

			flag = SetupDiGetDeviceRegistryProperty(
				deviceInfoSet,
				deviceInfoData,
				SPDRP_DEVICEDESC,
				0,
				deviceName,
				MAX_DEV_LEN,
				IntPtr.Zero);

			if (!flag)
			{
				SetupDiDestroyDeviceInfoList(deviceInfoSet);
				return -4; // 空のデータは返却する
			}
			
			if (className == "MultiFunction")
			{
				if (Regex.Match(deviceName.ToString(), "PELLETIX Co.,Ltd.-COM").Success)
				{
					// 状態取得 "INSTALL_STATE"
					installState.Capacity = MAX_DEV_LEN; // 1000

					flag = SetupDiGetDeviceRegistryProperty(
						deviceInfoSet,
						deviceInfoData,
						SPDRP_INSTALL_STATE,
						0,
						installState,
						MAX_DEV_LEN, // 1000
						IntPtr.Zero);

					if (!flag)
					{
						// 取れない（デバイスが接続されていない状態）ならアンインストールする
						flag = DiUninstallDevice(IntPtr.Zero, deviceInfoSet, deviceInfoData, 0, IntPtr.Zero);

						if (!flag)
						{
							SetupDiDestroyDeviceInfoList(deviceInfoSet);
							return -7; // 空のデータは返却する
						}
					}
					else
					{
						SetupDiDestroyDeviceInfoList(deviceInfoSet);
						return -6; // 空のデータは返却する
					}
				}
				else
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					return -5; // 空のデータは返却する
				}
			}
			else if (className == "USB")
			{
				if (Regex.Match(deviceName.ToString(), "PELLETIX COM").Success)
				{
					// 状態取得 "INSTALL_STATE"
					installState.Capacity = MAX_DEV_LEN; // 1000

					flag = SetupDiGetDeviceRegistryProperty(
						deviceInfoSet,
						deviceInfoData,
						SPDRP_INSTALL_STATE,
						0,
						installState,
						MAX_DEV_LEN, // 1000
						IntPtr.Zero);

					if (!flag)
					{
						// 取れない（デバイスが接続されていない状態）ならアンインストールする
						flag = DiUninstallDevice(IntPtr.Zero, deviceInfoSet, deviceInfoData, 0, IntPtr.Zero);

						if (!flag)
						{
							SetupDiDestroyDeviceInfoList(deviceInfoSet);
							return -7; // 空のデータは返却する
						}
					}
					else
					{
						SetupDiDestroyDeviceInfoList(deviceInfoSet);
						return -6; // 空のデータは返却する
					}
				}
				else
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					return -5; // 空のデータは返却する
				}
			}
			SetupDiDestroyDeviceInfoList(deviceInfoSet);
			return 0;
		}

		/// <remarks>
		/// ブランクしているCOMポートだけを返す。
		///		ブランクしているCOMポート　＝　ゴーストになっているCOMポート
		/// 　※ゴーストとは以下のようなケースに出来る。
		/// 　　COMポートをリッスンしているアプリを異常終了した場合、「Close」メソッドが走らないままアプリケーションが終了してしまうため、
		/// 　　そのままの状態が残ってしまう。
		/// </remarks>
		public static int EnumerateGhostComPorts(uint deviceIndex, out string deviceName, out string deviceID)
		{
			// Both outputs start empty, so every non-zero return leaves them as "". Returns 0 with
			// the COM name and instance ID of a ghost port at deviceIndex, -1 past the last index,
			// -2 when no set opens, -3 for an unreadable description and -4 for any other device.
			deviceName = "";	// 返却値その１を初期化
			deviceID = "";		// 返却値その２を初期化

			Guid classGuid = new Guid(GUID_DEVCLASS_PORTS);
			SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
			StringBuilder deviceData = new StringBuilder("");
			StringBuilder installState = new StringBuilder("");

			// Flags 0 includes devices that are not present; the class is still filtered below by
			// description, not by the GUID passed here.
			IntPtr deviceInfoSet = SetupDiGetClassDevs(ref classGuid, 0, IntPtr.Zero, 0);	// 「classGuid」で取得する

			if (deviceInfoSet == INVALID_HANDLE_VALUE)
			{
				// ここが取れないケースが考えられない
				return -2; // 空のデータは返却する
			}

			deviceInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
			deviceInfoData.classGuid = classGuid;
			deviceInfoData.devInst = 0;
			deviceInfoData.reserved = IntPtr.Zero;
			if (!SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, deviceInfoData))
			{
				SetupDiDestroyDeviceInfoList(deviceInfoSet);
				return -1; // 空のデータは返却する
			}
			else if (GetClassDescriptionFromGuid(deviceInfoData.classGuid) == GarraRex.Properties.Resources.IDS_DEVICE_MNG_PORTS)
			{
				//	製品情報の判定を行う
				deviceData.Capacity = MAX_DEV_LEN; // 1000

				if (!SetupDiGetDeviceRegistryProperty(
					deviceInfoSet,
					deviceInfoData,
					SPDRP_DEVICEDESC,
					0,
					deviceData,
					MAX_DEV_LEN, // 1000
					IntPtr.Zero))
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					return -3; // 空のデータは返却する
				}

				// The pattern is anchored at the start of the description, matches its first
				// letter exactly and the rest case-insensitively through the inline (?i), and
				// requires whitespace after it.
				if (Regex.Match(deviceData.ToString(), @"^C(?i)ONTEC\s").Success)
				{
					installState.Capacity = MAX_DEV_LEN; // 1000

					// 自分の状態取得 "INSTALL_STATE"
					if (!SetupDiGetDeviceRegistryProperty(
						deviceInfoSet,
						deviceInfoData,
						SPDRP_INSTALL_STATE,
						0,
						installState,
						MAX_DEV_LEN, // 1000
						IntPtr.Zero))
					{
						// deviceName receives the PortName read by GetComNo from the registry, so
						// a ghost whose key lacks PortName is reported with an empty name.
						deviceID = GetDeviceInstanceId(deviceInfoSet, deviceInfoData);
						deviceName = GetComNo(deviceID);
					}
					else
					{
						SetupDiDestroyDeviceInfoList(deviceInfoSet);
						return -4; // 空のデータは返却する
					}
				}
				else
				{
					SetupDiDestroyDeviceInfoList(deviceInfoSet);
					return -4; // 空のデータは返却する
				}
			}
			else
			{
				SetupDiDestroyDeviceInfoList(deviceInfoSet);
				return -4; // 空のデータは返却する
			}
			SetupDiDestroyDeviceInfoList(deviceInfoSet);
			return 0;
		}

		///<remarks>
		/// ポートのブランクを削除する
		///</remarks>
		public static void RemoveGhostComPort(string instanceId)
		{
			// Looks for instanceId among all devices in the set, present or not, and removes it
			// with SetupDiRemoveDevice only when its install state cannot be read. A match whose
			// state is readable is left alone, and the scan continues.
			Guid classGuid = new Guid(GUID_DEVCLASS_PORTS);
			SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();

			StringBuilder installState = new StringBuilder("");

			// RAW
			IntPtr deviceInfoSet = SetupDiGetClassDevs(ref classGuid, 0, IntPtr.Zero, 0);

			if (deviceInfoSet == INVALID_HANDLE_VALUE)
			{
				// ここは取れないケースが考えられない
				return;
			}

			uint deviceIndex = 0;
			while (true)
			{
				// The same structure is reused across indices, so every field is reset before each
				// enumeration call.
				deviceInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
				deviceInfoData.classGuid = classGuid;
				deviceInfoData.devInst = 0;
				deviceInfoData.reserved = IntPtr.Zero;
				if (!SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, deviceInfoData))
				{
					break;
				}
				if (GetDeviceInstanceId(deviceInfoSet, deviceInfoData) == instanceId)
				{
					installState.Capacity = MAX_DEV_LEN; // 1000

					// 自分の状態取得 "INSTALL_STATE"
					if (!SetupDiGetDeviceRegistryProperty(
						deviceInfoSet,
						deviceInfoData,
						SPDRP_INSTALL_STATE,
						0,
						installState,
						MAX_DEV_LEN, // 1000
						IntPtr.Zero))
					{
						// 取れない（デバイスが接続されていない状態）ので削除する
						SetupDiRemoveDevice(deviceInfoSet, deviceInfoData);
						break;
					}
				}
				deviceIndex++;
			}
			SetupDiDestroyDeviceInfoList(deviceInfoSet);
		}

		/// <remarks>
		/// GUIDからクラス名を取得
		/// </remarks>
		public static string GetClassDescriptionFromGuid(Guid guid)
		{
			// Uses the size-query pattern: the first call, with a zero-length buffer, only reports
			// the required length, and the second fills a builder of that capacity. Returns ""
			// when the second call fails.
			string classDescription = string.Empty;
			StringBuilder desc = new StringBuilder(0);
			int requiredLength = 0;
			int RequiredSize = 0;
			int DescSize = 0;
			SetupDiGetClassDescription(ref guid, desc, DescSize, ref requiredLength);
			desc = new StringBuilder(requiredLength);
			DescSize = requiredLength;
			if (SetupDiGetClassDescription(ref guid, desc, DescSize, ref RequiredSize))
			{
				classDescription = desc.ToString();
			}
			return classDescription;
		}

		/// <remarks>
		/// デバイスインスタンスを表す文字列を取得
		/// </remarks>
		public static string GetDeviceInstanceId(IntPtr deviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
		{
			// Same two-call pattern as GetClassDescriptionFromGuid. On failure it returns ""
			// rather than null, so the == comparisons in RegisterSetFriendlyName and
			// RemoveGhostComPort simply do not match.
			string instanceId = string.Empty;
			StringBuilder idBuffer = new StringBuilder(0);
			int requiredLength = 0;
			int RequiredSize = 0;
			int idBufferSize = 0;
			SetupDiGetDeviceInstanceId(deviceInfoSet, deviceInfoData, idBuffer, idBufferSize, ref requiredLength);
			idBuffer = new StringBuilder(requiredLength);
			idBufferSize = requiredLength;
			if (SetupDiGetDeviceInstanceId(deviceInfoSet, deviceInfoData, idBuffer, idBufferSize, ref RequiredSize))
			{
				instanceId = idBuffer.ToString();
			}
			return instanceId;
		}
	}
}
