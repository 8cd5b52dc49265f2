/*
 * Loads and stores the contact application's settings in the current user's registry and keeps
 * them in static fields, so every instance shares them. The first line makes the nested Toggle
 * enum usable as Toggle across the project. The constructor builds the application, data and user
 * paths, then LoadSettings opens the settings key. It reads each value through ReadInt,
 * ReadString, ReadToggle and ReadFlags, which fall back to defaults and often write those defaults
 * back, and takes some defaults from the device OEM string and the current culture. Two packed
 * DWORD words hold most on/off options, and bit accessors read and write them, some with inverted
 * polarity. Other methods delete or write single values and build the skin list from a binary file
 * or two built-in entries.
 */
global using Toggle = App.ContactSettings.Toggle;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace App
{
    internal partial class ContactSettings
    {
        #region Variables
        /// <summary>
        /// Predefined root handles for the current-user and local-machine hives as the registry API
        /// defines them. LoadSettings and ResetSettings pass HkeyCurrentUser to RegCreateKeyEx.
        /// </summary>
        public const uint HkeyCurrentUser = 0x80000001;
        public const uint HkeyLocalMachine = 0x80000002;

        /// <summary>
        /// LoadSettings passes this as dwOptions when it opens the key, so a newly created key
        /// persists. ResetSettings passes the literal 0, which is the same value.
        /// </summary>
        const uint REG_OPTION_NON_VOLATILE = 0x00000000;
        public const ushort DefaultStatusCode = 168;
        const int intMinEditDistances = 30;
        const int intMaxEditDistances = 100;
        const int intEditGapLocked = 2;
        const int intEditGapUnlocked = 0;
        const int intIntervalLocked = 200;
        const int intIntervalUnlocked = 0;
        const int intMinIntervalSkinChange = 50;
        const int intMaxIntervalSkinChange = 200;
        const int intMinCallLength = 30;
        const ushort ushMaxMessageLength = 200;
        const ushort ushMaxEmailLength = 500;
        const ushort ushMaxStatusLength = 80;
        const byte bytMinPicturesCapacity = 50;
        const byte bytMaxPicturesCapacity = 1;
        const int intMaxIntervalTime = 200;
        const int intMinIntervalTime = 0;
        public const string SkinsFileName = "skins.txt";
        public const string SkinsLibraryFileName = "skinsDLL.dll";
        const string csStrPicturesFolder = "pictures\\";
        const string csStrOutlook = "\\Windows\\tmail.exe";
        const string csStrMailto = "mailto:%2;?cc=%3;";
        const string csStrSms = "sms:%1";
        public const string MessengerPath = "\\Windows\\WLMMessenger.exe";
        /// <summary>
        /// The same token appears in csStrSms, CalendarArguments and MapArguments. MapArguments and
        /// csStrMailto also carry %2, and csStrMailto carries %3.
        /// </summary>
        public const string UriPlaceholder = "%1";
        public const string PocketOutlookPath = "\\windows\\poutlook.exe";
        public const string CalendarArguments = "calendar -vd -d%1";
        public const string MapArguments = "-URL \"?action=locn&a=%1&title=%2\"";
        /// <summary>
        /// Hive-prefixed form, the shape Registry.GetValue and Registry.SetValue accept as a key
        /// name. SettingsRegistrySubKey is the same path relative to HkeyCurrentUser, for the raw
        /// RegCreateKeyEx calls.
        /// </summary>
        public const string SettingsRegistryPath = "HKEY_CURRENT_USER\\Software\\ExampleVendor\\TouchContact";
        public const string SettingsRegistrySubKey = "Software\\ExampleVendor\\TouchContact";

        /// <summary>
        /// The settings below are static although instance methods fill them, so every
        /// ContactSettings object reads and overwrites the same values. The constructor must set
        /// AppDirectory, DataDirectory and UserDataPath before LoadSettings uses them as defaults.
        /// </summary>
        public static string AppDirectory;
        /// <summary>
        /// Base for the default skins directory in LoadSettings and for the fallback skin paths in
        /// the constructor and Reload.
        /// </summary>
        public static string DataDirectory;
        /// <summary>
        /// Shared list that BuildSkinEntries clears and refills. ReadSkinFile only appends to it.
        /// </summary>
        public static List<SkinEntry> SkinEntries = new List<SkinEntry>();
        /// <summary>
        /// Upper bound on the entries ReadSkinFile takes from a skin file. LoadSettings keeps it in
        /// 2..100 with 30 as the default. While it is still 0, no entries are read.
        /// </summary>
        public static ushort MaxEntryCount;
        public static ushort ScrollStep;
        /// <summary>
        /// Cleared by LoadSettings and by ResetSettings for the Legacy scope.
        /// </summary>
        public static bool IsRunning = false;
        /// <summary>
        /// Read in 0..1. It is handed to Indexer.Process and, together with StateSetting, decides
        /// the polarity of secondary bit 1024.
        /// </summary>
        public static DisplayMode DisplayModeSetting;
        /// <summary>
        /// Not stored in the registry. DetectDevice sets it on every load.
        /// </summary>
        public static StateFlag StateSetting;
        public static PanelKind PanelKindSetting;
        public static SortOrder SortOrderSetting;
        public static LayoutStyle LayoutSetting;
        /// <summary>
        /// LoadSettings keeps it in 80..500, with the device-detected width as the default.
        /// GetThumbnailWidth raises any smaller value to 200.
        /// </summary>
        public static ushort ThumbnailWidth;
        /// <summary>
        /// Kept in 1..49 with default 30. The ushort cast in LoadSettings cannot change a value in
        /// that range.
        /// </summary>
        public static int RetryCount;
        public static ushort ViewportWidth;
        public static ushort ViewportHeight;
        public static TimeFormat TimeFormatSetting;
        public static DateFormat DateFormatSetting;
        public static byte ImageOpacity;
        public static ContactView ContactViewSetting;
        public static ColorScheme ColorSchemeSetting;
        public static SearchScope SearchScopeSetting;
        public static string SkinsDirectory;
        /// <summary>
        /// Derived from SkinsDirectory in LoadSettings. The constructor and Reload point both
        /// fields under DataDirectory when no file exists at this path.
        /// </summary>
        public static string SkinsFilePath;
        public static string StartupDirectory;
        /// <summary>
        /// Default for LocalizedDate in LoadSettings.
        /// </summary>
        public static string UserDataPath;
        /// <summary>
        /// Packed bits read and written by the GetPrimaryFlag and SetPrimaryFlag accessors and
        /// stored in the registry as one DWORD. secondaryFlags works the same way for the
        /// GetSecondaryFlag and SetSecondaryFlag accessors.
        /// </summary>
        private static uint primaryFlags;
        private static uint secondaryFlags;
        public static string PrimaryNumber;
        public static string AddressBookPath;
        public static string PhotoSourcePath;
        public static string BackupPath;
        public static string RestoreFilePath;
        public static string ExportPath;
        public static string ImportPath;
        public static string TemplatePath;
        public static string IconPath;
        public static string StylePath;
        public static string AccountName;
        public static string ServerAddress;
        public static string ProxyAddress;
        public static string EmailAddress;
        public static string LocalizedDate;
        public static string MessengerId;
        public static string PhoneNumber;
        public static string FaxNumber;
        public static string MobileNumber;
        public static string HomeAddress;
        public static string CompanyName;
        public static string Notes;
        public static string Nickname;
        public static string StatusText;
        #endregion

        #region DLL Imports
        /// <summary>
        /// DetectDevice calls this with SystemInfoKind.GetOemInfo, filling pvParam with the device
        /// OEM string. A non-zero return means success.
        /// </summary>
        [DllImport("coredll.dll")]
        private static extern int SystemParametersInfo(SystemInfoKind uiAction, int uiParam,
            StringBuilder pvParam, int fWinIni);

        /// <summary>
        /// Opens the key if it exists or creates it. A zero return means success, and phkResult
        /// then holds a handle that the caller must release with RegCloseKey.
        /// </summary>
        [DllImport("coredll.dll")]
        public extern static int RegCreateKeyEx(uint hKey, string lpSubKey,
            int Reserved, string lpClass, uint dwOptions, int samDesired,
            IntPtr lpSecurityAttributes, out IntPtr phkResult, IntPtr lpdwDisposition);

        [DllImport("coredll.dll")]
        public extern static int RegCloseKey(IntPtr hKey);

        [DllImport("coredll.dll")]
        public extern static int RegDeleteValue(IntPtr hKey, string lpValueName);

        /// <summary>
        /// DWORD overload. lpcbData must be 4 on entry, and lpData holds a value only when the
        /// return is 0.
        /// </summary>
        [DllImport("coredll.dll")]
        public extern static int RegQueryValueEx(IntPtr hKey,
            string lpValueName, IntPtr lpReserved, IntPtr lpType, out int lpData, ref int lpcbData);

        /// <summary>
        /// String overload. lpcbData is the buffer size in bytes, so ReadString passes twice the
        /// StringBuilder capacity.
        /// </summary>
        [DllImport("coredll.dll")]
        public extern static int RegQueryValueEx(IntPtr hKey,
            string lpValueName, IntPtr lpReserved, IntPtr lpType, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpData, ref int lpcbData);

        /// <summary>
        /// DWORD overload, used here with dwType 4 (REG_DWORD) and a length of 4.
        /// </summary>
        [DllImport("coredll.dll")]
        public extern static int RegSetValueEx(IntPtr hKey, string lpValueName,
            int Reserved, int dwType, ref int lpData, int lpcbData);

        /// <summary>
        /// Byte-array overload, used with dwType 1 (REG_SZ) for UTF-16 text.
        /// </summary>
        [DllImport("coredll.dll")]
        public extern static int RegSetValueEx(IntPtr hKey, string lpValueName,
            int Reserved, int dwType, byte[] lpData, int lpcbData);
        #endregion

        #region Properties
        /// <summary>
        /// Floors the stored width at 200: a stored 168 yields 200, while a stored 420 yields 420.
        /// </summary>
        public static ushort GetThumbnailWidth() { if (ThumbnailWidth > 200) return ThumbnailWidth; else return 200; }

        /// <summary>
        /// Each accessor tests or changes the one bit of primaryFlags named by its number. Bit 32
        /// has no accessor, bits 128 through 16384 have only getters, and 512, 1024 and 4096 read
        /// inverted, so a clear bit reads as On.
        /// </summary>
        public static Toggle GetPrimaryFlag1() { return IsFlagSet(primaryFlags, 1); }
        public static void SetPrimaryFlag1(Toggle value) { SetFlag(ref primaryFlags, value, 1); }
        public static Toggle GetPrimaryFlag2() { return IsFlagSet(primaryFlags, 2); }
        public static void SetPrimaryFlag2(Toggle value) { SetFlag(ref primaryFlags, value, 2); }
        public static Toggle GetPrimaryFlag4() { return IsFlagSet(primaryFlags, 4); }
        public static void SetPrimaryFlag4(Toggle value) { SetFlag(ref primaryFlags, value, 4); }
        public static Toggle GetPrimaryFlag8() { return IsFlagSet(primaryFlags, 8); }
        public static void SetPrimaryFlag8(Toggle value) { SetFlag(ref primaryFlags, value, 8); }
        public static Toggle GetPrimaryFlag16() { return IsFlagSet(primaryFlags, 16); }
        public static void SetPrimaryFlag16(Toggle value) { SetFlag(ref primaryFlags, value, 16); }
        public static Toggle GetPrimaryFlag64() { return IsFlagSet(primaryFlags, 64); }
        public static void SetPrimaryFlag64(Toggle value) { SetFlag(ref primaryFlags, value, 64); }
        public static Toggle GetPrimaryFlag128() { return IsFlagSet(primaryFlags, 128); }
        public static Toggle GetPrimaryFlag256() { return IsFlagSet(primaryFlags, 256); }
        public static Toggle GetPrimaryFlag512() { return IsFlagClear(primaryFlags, 512); }
        public static Toggle GetPrimaryFlag1024() { return IsFlagClear(primaryFlags, 1024); }
        public static Toggle GetPrimaryFlag4096() { return IsFlagClear(primaryFlags, 4096); }
        public static Toggle GetPrimaryFlag8192() { return IsFlagSet(primaryFlags, 8192); }
        public static Toggle GetPrimaryFlag16384() { return IsFlagSet(primaryFlags, 16384); }

        /// <summary>
        /// Bits 1 through 512 of secondaryFlags use normal polarity, so a set bit reads as On.
        /// </summary>
        public static Toggle GetSecondaryFlag1() { return IsFlagSet(secondaryFlags, 1); }
        public static void SetSecondaryFlag1(Toggle value) { SetFlag(ref secondaryFlags, value, 1); }
        public static Toggle GetSecondaryFlag2() { return IsFlagSet(secondaryFlags, 2); }
        public static void SetSecondaryFlag2(Toggle value) { SetFlag(ref secondaryFlags, value, 2); }
        public static Toggle GetSecondaryFlag4() { return IsFlagSet(secondaryFlags, 4); }
        public static void SetSecondaryFlag4(Toggle value) { SetFlag(ref secondaryFlags, value, 4); }
        public static Toggle GetSecondaryFlag8() { return IsFlagSet(secondaryFlags, 8); }
        public static void SetSecondaryFlag8(Toggle value) { SetFlag(ref secondaryFlags, value, 8); }
        public static Toggle GetSecondaryFlag16() { return IsFlagSet(secondaryFlags, 16); }
        public static void SetSecondaryFlag16(Toggle value) { SetFlag(ref secondaryFlags, value, 16); }
        public static Toggle GetSecondaryFlag32() { return IsFlagSet(secondaryFlags, 32); }
        public static void SetSecondaryFlag32(Toggle value) { SetFlag(ref secondaryFlags, value, 32); }
        public static Toggle GetSecondaryFlag64() { return IsFlagSet(secondaryFlags, 64); }
        public static void SetSecondaryFlag64(Toggle value) { SetFlag(ref secondaryFlags, value, 64); }
        public static Toggle GetSecondaryFlag128() { return IsFlagSet(secondaryFlags, 128); }
        public static void SetSecondaryFlag128(Toggle value) { SetFlag(ref secondaryFlags, value, 128); }
        public static Toggle GetSecondaryFlag256() { return IsFlagSet(secondaryFlags, 256); }
        public static void SetSecondaryFlag256(Toggle value) { SetFlag(ref secondaryFlags, value, 256); }
        public static Toggle GetSecondaryFlag512() { return IsFlagSet(secondaryFlags, 512); }
        public static void SetSecondaryFlag512(Toggle value) { SetFlag(ref secondaryFlags, value, 512); }
        /// <summary>
        /// Polarity of bit 1024 follows the current mode. With DisplayMode.Extended or
        /// StateFlag.Inactive a set bit means On; otherwise a clear bit means On. Changing
        /// DisplayModeSetting or StateSetting therefore changes how the same stored bit reads.
        /// </summary>
        public static Toggle GetSecondaryFlag1024() { if (DisplayModeSetting == DisplayMode.Extended || StateSetting == StateFlag.Inactive) return IsFlagSet(secondaryFlags, 1024); else return IsFlagClear(secondaryFlags, 1024); }
        /// <summary>
        /// Must see the same DisplayModeSetting and StateSetting as the getter, or a value written
        /// under one mode reads back inverted under the other.
        /// </summary>
        public static void SetSecondaryFlag1024(Toggle value) { if (DisplayModeSetting == DisplayMode.Extended || StateSetting == StateFlag.Inactive) SetFlag(ref secondaryFlags, value, 1024); else SetInvertedFlag(ref secondaryFlags, value, 1024); }
        /// <summary>
        /// Bits 2048 and 4096 are stored inverted: setting On clears the bit, so a word of 0 reads
        /// both as On.
        /// </summary>
        public static Toggle GetSecondaryFlag2048() { return IsFlagClear(secondaryFlags, 2048); }
        public static void SetSecondaryFlag2048(Toggle value) { SetInvertedFlag(ref secondaryFlags, value, 2048); }
        public static Toggle GetSecondaryFlag4096() { return IsFlagClear(secondaryFlags, 4096); }
        public static void SetSecondaryFlag4096(Toggle value) { SetInvertedFlag(ref secondaryFlags, value, 4096); }
        #endregion

        #region Construction
        /// <summary>
        /// Builds the directories from the running assembly's location. UserDataPath is
        /// AppDirectory with a resource-prefixed appName removed. Then settings load. With
        /// checkSkins true and no file at SkinsFilePath, the two skin paths are pointed under
        /// DataDirectory and a message is shown. These replacement paths live only in the static
        /// fields.
        /// </summary>
        public ContactSettings(string appName, bool checkSkins)
        {
            AppDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + AppStrings.Resources2.GetString(26226);
            DataDirectory = AppDirectory + AppStrings.Resources2.GetString(26232);
            UserDataPath = AppDirectory.Replace(AppStrings.Resources2.GetString(26248) + appName, "") + AppStrings.Resources2.GetString(26254);

            LoadSettings();

            if (checkSkins && !File.Exists(SkinsFilePath))
            {
                SkinsDirectory = DataDirectory + AppStrings.Resources2.GetString(26308);
                SkinsFilePath = DataDirectory + AppStrings.Resources2.GetString(26330);

                MessageBox.Show(AppStrings.Resources2.GetString(26358), AppStrings.Resources2.GetString(26476), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Runs the same missing-file check as the constructor with checkSkins true. It reuses the
        /// directories already set, so it relies on an earlier construction.
        /// </summary>
        public void Reload()
        {
            LoadSettings();

            if (!File.Exists(SkinsFilePath))
            {
                SkinsDirectory = DataDirectory + AppStrings.Resources2.GetString(26494);
                SkinsFilePath = DataDirectory + AppStrings.Resources2.GetString(26516);

                MessageBox.Show(AppStrings.Resources2.GetString(26544), AppStrings.Resources2.GetString(26660), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns On when any bit of the mask is set in the word. With the single-bit masks used
        /// here, that is just the one bit.
        /// </summary>
        static Toggle IsFlagSet(uint uintAllSettings, uint uintSpecificSetting)
        {
            if ((uintAllSettings & uintSpecificSetting) == 0)
            {
                return Toggle.Off;
            }
            else
            {
                return Toggle.On;
            }
        }

        /// <summary>
        /// Inverse of IsFlagSet: returns On when every bit of the mask is clear.
        /// </summary>
        static Toggle IsFlagClear(uint uintAllSettings, uint uintSpecificSetting)
        {
            if ((uintAllSettings & uintSpecificSetting) == 0)
            {
                return Toggle.On;
            }
            else
            {
                return Toggle.Off;
            }
        }

        /// <summary>
        /// Writes the mask bits to 1 for On and to 0 otherwise, so any Toggle other than On clears
        /// them.
        /// </summary>
        static void SetFlag(ref uint uintAllSettings, Toggle actv, uint uintSpecificSetting)
        {
            if (actv == Toggle.On)
            {
                // Change bit to 1.
                uintAllSettings |= uintSpecificSetting;
            }
            else
            {
                // Change bit to 0.
                uintAllSettings &= ~uintSpecificSetting;
            }
        }

        /// <summary>
        /// Mirror of SetFlag for bits stored inverted: On clears the bits, and any other value sets
        /// them.
        /// </summary>
        static void SetInvertedFlag(ref uint uintAllSettings, Toggle actv, uint uintSpecificSetting)
        {
            if (actv == Toggle.On)
            {
                // Change bit to 0.
                uintAllSettings &= ~uintSpecificSetting;
            }
            else
            {
                // Change bit to 1.
                uintAllSettings |= uintSpecificSetting;
            }
        }

        /// <summary>
        /// Reads a single DWORD toggle. A missing value, or any number other than 0 or 1, gives
        /// defaultValue. With removeAfterRead, a value that could be read is deleted and no default
        /// is written; without it, the default is stored back. Every call in this class passes
        /// true, so the individual toggles are consumed as they are folded into a packed word.
        /// </summary>
        Toggle ReadToggle(IntPtr phkResult, string csStrSetting, Toggle defaultValue, bool removeAfterRead)
        {
            int intlngLength = 4;
            int intValue;
            Toggle result;

            if (RegQueryValueEx(phkResult, csStrSetting, IntPtr.Zero, IntPtr.Zero,
                out intValue, ref intlngLength) == 0)
            {
                if (removeAfterRead)
                {
                    RegDeleteValue(phkResult, csStrSetting);
                }
            }
            else
            {
                // 2 is outside the accepted 0..1 range, so a failed read falls through to the
                // default.
                intValue = 2;
            }

            if (intValue >= 0 && intValue < 2)
            {
                // Example: a stored 1 returns Toggle.On, while a stored 5 skips this and yields
                // the default.
                return (Toggle)(byte)intValue;
            }

            result = defaultValue;

            if (!removeAfterRead)
            {
                intValue = (byte)result;
                intlngLength = 4;
                // Stores the default as a DWORD (type 4), so the next read finds a valid value.
                RegSetValueEx(phkResult, csStrSetting, 0, 4, ref intValue, intlngLength);
            }

            return result;
        }

        /// <summary>
        /// On success, copies the stored DWORD into uintSettings and returns 0. Otherwise it
        /// returns -1 and leaves uintSettings unchanged. LoadSettings uses the negative result to
        /// rebuild the word from individual toggles.
        /// </summary>
        int ReadFlags(IntPtr phkResult, string csStrSetting, ref uint uintSettings)
        {
            int intlngLength = 4;
            int intValue;

            if (RegQueryValueEx(phkResult, csStrSetting, IntPtr.Zero, IntPtr.Zero,
                out intValue, ref intlngLength) == 0)
            {
                uintSettings = (uint)intValue;
                return 0;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// The StringBuilder is reused as the receive buffer, so its Capacity limits how much is
        /// read; the size handed to the registry is in bytes, two for each UTF-16 character.
        /// An empty or missing value is replaced by strDefVal, which is also stored as REG_SZ
        /// (type 1) in UTF-16. The string argument is always assigned, so the caller's field is
        /// never left stale.
        /// </summary>
        void ReadString(IntPtr phkResult, StringBuilder stgStrBldPrdctName, ref string str, string csStrPropertyName, string strDefVal)
        {
            int intlngLength;
            byte[] stream;

            intlngLength = stgStrBldPrdctName.Capacity * 2;

            if (RegQueryValueEx(phkResult, csStrPropertyName, IntPtr.Zero, IntPtr.Zero, stgStrBldPrdctName, ref intlngLength) == 0)
            {
                str = stgStrBldPrdctName.ToString();
            }
            else
            {
                str = null;
            }

            if (str == null || str.Length <= 0)
            {
                str = strDefVal;

                stream = Encoding.Unicode.GetBytes(str);
                // Encoding.Unicode yields two bytes per character, so a three-character default is
                // stored with a length of 6.
                RegSetValueEx(phkResult, csStrPropertyName, 0, 1, stream, stream.Length);
            }
        }

        /// <summary>
        /// Overload that writes corrected values back to the registry.
        /// </summary>
        int ReadInt(IntPtr phkResult, string csStrSetting, int intDefVal, int intMaxValue, int intMinValue)
        {
            return ReadInt(phkResult, csStrSetting, intDefVal, intMaxValue, intMinValue, false);
        }

        /// <summary>
        /// Accepts values from intMinValue up to but not including intMaxValue. Anything else
        /// becomes intDefVal, including an unreadable value, which is set to intMaxValue so it
        /// fails the range test. Normally the default is written back; with blnNoWriteBack nothing
        /// is written and an unreadable value is deleted. Example: RetryCount with range 1..50 and
        /// a stored 50 returns 30 and writes 30.
        /// </summary>
        int ReadInt(IntPtr phkResult, string csStrSetting, int intDefVal, int intMaxValue, int intMinValue, bool blnNoWriteBack)
        {
            int intValue;
            int intlngLength = 4;

            if (RegQueryValueEx(phkResult, csStrSetting, IntPtr.Zero, IntPtr.Zero,
                out intValue, ref intlngLength) != 0)
            {
                intValue = intMaxValue;

                if (blnNoWriteBack)
                {
                    RegDeleteValue(phkResult, csStrSetting);
                }
            }

            if (intValue < intMinValue || intValue >= intMaxValue)
            {
                intValue = intDefVal;

                if (!blnNoWriteBack)
                {
                    intlngLength = 4;
                    RegSetValueEx(phkResult, csStrSetting, 0, 4, ref intValue, intlngLength);
                }
            }

            return intValue;
        }

        /// <summary>
        /// True only when the query into a 4-byte buffer succeeds. The data read is discarded.
        /// </summary>
        bool ValueExists(IntPtr phkResult, string csStrSetting)
        {
            int intDefVal;
            int intlngLength = 4;

            if (RegQueryValueEx(phkResult, csStrSetting, IntPtr.Zero, IntPtr.Zero,
                out intDefVal, ref intlngLength) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region Supplementary Methods For Opening
        /// <summary>
        /// Starts from width 200, SearchScope.Default, ColorScheme.Standard and StateFlag.Active,
        /// then matches the system OEM string against twelve resource strings. Indexes 0..8 give
        /// width 168. Indexes 9 and 10 give 196 with Extended search and the Alternate scheme.
        /// Index 11 gives 420 with Extended search and sets the shared StateSetting to Inactive. An
        /// unknown string or any exception keeps the starting values.
        /// </summary>
        void DetectDevice(ref StringBuilder stgStrBldOemInfo, out ushort ushThumbnailWidth, out SearchScope searchScope, out ColorScheme colorScheme)
        {
            ushThumbnailWidth = 200;
            searchScope = SearchScope.Default;
            colorScheme = ColorScheme.Standard;
            StateSetting = StateFlag.Active;

            try
            {
                if (SystemParametersInfo(SystemInfoKind.GetOemInfo, stgStrBldOemInfo.Capacity, stgStrBldOemInfo, 0) != 0)
                {
                    string strOemInfo = stgStrBldOemInfo.ToString();
                    int intModel;

                    if (strOemInfo != null)
                    {
                        // Dictionary.Add throws if two resource strings are equal, and the catch
                        // turns that into the starting values.
                        Dictionary<string, int> dictModels = new Dictionary<string, int>(12);
                        dictModels.Add(AppStrings.Resources2.GetString(26678), 0);
                        dictModels.Add(AppStrings.Resources2.GetString(26692), 1);
                        dictModels.Add(AppStrings.Resources2.GetString(26704), 2);
                        dictModels.Add(AppStrings.Resources2.GetString(26716), 3);
                        dictModels.Add(AppStrings.Resources2.GetString(26756), 4);
                        dictModels.Add(AppStrings.Resources2.GetString(26786), 5);
                        dictModels.Add(AppStrings.Resources2.GetString(26814), 6);
                        dictModels.Add(AppStrings.Resources2.GetString(26828), 7);
                        dictModels.Add(AppStrings.Resources2.GetString(26842), 8);
                        dictModels.Add(AppStrings.Resources2.GetString(26852), 9);
                        dictModels.Add(AppStrings.Resources2.GetString(26870), 10);
                        dictModels.Add(AppStrings.Resources2.GetString(26888), 11);

                        // The default string comparer is ordinal and case-sensitive, so the OEM
                        // string must match a key exactly.
                        if (dictModels.TryGetValue(strOemInfo, out intModel))
                        {
                            switch (intModel)
                            {
                                case 0:
                                case 1:
                                case 2:
                                case 3:
                                case 4:
                                case 5:
                                case 6:
                                case 7:
                                case 8:
                                    ushThumbnailWidth = 168;
                                    searchScope = SearchScope.Default;
                                    break;
                                case 9:
                                case 10:
                                    ushThumbnailWidth = 196;
                                    searchScope = SearchScope.Extended;
                                    colorScheme = ColorScheme.Alternate;
                                    break;
                                case 11:
                                    ushThumbnailWidth = 420;
                                    searchScope = SearchScope.Extended;
                                    StateSetting = StateFlag.Inactive;
                                    break;
                            }
                        }
                    }
                }
            }
            catch { }
        }
        #endregion

        #region Read Method
        /// <summary>
        /// Opens or creates the settings key and fills the static settings, checking ranges and
        /// writing defaults back where values are missing or invalid. If the key cannot be opened,
        /// it returns and every field keeps its earlier value. An exception closes the key and
        /// shows a message, leaving the fields read so far updated.
        /// </summary>
        public void LoadSettings()
        {
            IntPtr phkResult = IntPtr.Zero;

            try
            {
                int intlngSettings = 0;
                int intlngLength;
                // Shared default text for several string settings below.
                string strDefaultText = AppStrings.Resources2.GetString(26918);

                if (RegCreateKeyEx(HkeyCurrentUser, AppStrings.Resources2.GetString(26924), 0, null, REG_OPTION_NON_VOLATILE, 0,
                            IntPtr.Zero, out phkResult, IntPtr.Zero) != 0)
                {
                    return;
                }

                // 512 characters gives ReadString a 1024-byte buffer. DetectDevice fills it first,
                // and every ReadString call then reuses it.
                StringBuilder stgStrBldPrdctName = new StringBuilder(512);
                IsRunning = false;

                DisplayMode defaultDisplayMode;
                // The existence of a file at a resource-named path makes DisplayMode.Extended the
                // default.
                if (File.Exists(AppStrings.Resources2.GetString(27008)))
                {
                    defaultDisplayMode = DisplayMode.Extended;
                }
                else
                {
                    defaultDisplayMode = DisplayMode.Standard;
                }

                // Accepted range is 0..1, since the maximum of 2 is exclusive.
                DisplayModeSetting = (DisplayMode)ReadInt(phkResult, AppStrings.Resources2.GetString(27052), (int)defaultDisplayMode, 2, 0);

                ushort ushDefaultWidth;
                SearchScope defaultSearchScope;
                ColorScheme defaultColorScheme;
                // Must run before the secondary word is rebuilt, because it sets StateSetting,
                // which decides the polarity of secondary bit 1024.
                DetectDevice(ref stgStrBldPrdctName, out ushDefaultWidth, out defaultSearchScope, out defaultColorScheme);

                ReadString(phkResult, stgStrBldPrdctName, ref SkinsDirectory, AppStrings.Resources2.GetString(27076), DataDirectory + AppStrings.Resources2.GetString(27096));
                // Path.GetDirectoryName drops the last segment of SkinsDirectory, so the file
                // lands inside that folder only when SkinsDirectory ends with a separator.
                SkinsFilePath = Path.GetDirectoryName(SkinsDirectory) + AppStrings.Resources2.GetString(27118);
                ReadString(phkResult, stgStrBldPrdctName, ref StartupDirectory, AppStrings.Resources2.GetString(27148), AppDirectory + AppStrings.Resources2.GetString(27176));

                // With no packed word stored, the word is rebuilt from the individual toggles,
                // each deleted after reading, and the result is written as one DWORD.
                if (ReadFlags(phkResult, AppStrings.Resources2.GetString(27198), ref secondaryFlags) < 0)
                {
                    secondaryFlags = 0;
                    SetSecondaryFlag1(ReadToggle(phkResult, AppStrings.Resources2.GetString(27222), Toggle.Off, true));
                    SetSecondaryFlag2(ReadToggle(phkResult, AppStrings.Resources2.GetString(27244), Toggle.Off, true));
                    SetSecondaryFlag4(ReadToggle(phkResult, AppStrings.Resources2.GetString(27268), Toggle.Off, true));
                    SetSecondaryFlag8(ReadToggle(phkResult, AppStrings.Resources2.GetString(27292), Toggle.Off, true));
                    SetSecondaryFlag16(ReadToggle(phkResult, AppStrings.Resources2.GetString(27310), Toggle.Off, true));
                    SetSecondaryFlag32(ReadToggle(phkResult, AppStrings.Resources2.GetString(27328), Toggle.Off, true));
                    SetSecondaryFlag64(ReadToggle(phkResult, AppStrings.Resources2.GetString(27344), Toggle.Off, true));
                    SetSecondaryFlag128(ReadToggle(phkResult, AppStrings.Resources2.GetString(27370), Toggle.Off, true));
                    SetSecondaryFlag256(ReadToggle(phkResult, AppStrings.Resources2.GetString(27390), Toggle.Off, true));
                    SetSecondaryFlag512(ReadToggle(phkResult, AppStrings.Resources2.GetString(27408), Toggle.Off, true));

                    // Both branches leave bit 1024 clear: Off under normal polarity clears it, and
                    // On under inverted polarity clears it too. Bits 2048 and 4096 also end up
                    // clear, so all three read as On, except bit 1024 in Extended or Inactive
                    // mode.
                    if (DisplayModeSetting == DisplayMode.Extended || StateSetting == StateFlag.Inactive)
                    {
                        SetSecondaryFlag1024(Toggle.Off);
                    }
                    else
                    {
                        SetSecondaryFlag1024(Toggle.On);
                    }

                    SetSecondaryFlag2048(Toggle.On);
                    SetSecondaryFlag4096(Toggle.On);

                    intlngSettings = (int)secondaryFlags;
                    intlngLength = 4;
                    RegSetValueEx(phkResult, AppStrings.Resources2.GetString(27428), 0, 4, ref intlngSettings, intlngLength);
                }

                // Each string setting keeps its stored text or takes the default, which ReadString
                // also writes back.
                ReadString(phkResult, stgStrBldPrdctName, ref PrimaryNumber, AppStrings.Resources2.GetString(27452), strDefaultText);
                ReadString(phkResult, stgStrBldPrdctName, ref AddressBookPath, AppStrings.Resources2.GetString(27474), AppStrings.Resources2.GetString(27498));
                ReadString(phkResult, stgStrBldPrdctName, ref PhotoSourcePath, AppStrings.Resources2.GetString(27506), strDefaultText);
                ReadString(phkResult, stgStrBldPrdctName, ref BackupPath, AppStrings.Resources2.GetString(27530), AppStrings.Resources2.GetString(27556));
                ReadString(phkResult, stgStrBldPrdctName, ref RestoreFilePath, AppStrings.Resources2.GetString(27564), AppStrings.Resources2.GetString(27588));
                ReadString(phkResult, stgStrBldPrdctName, ref ExportPath, AppStrings.Resources2.GetString(27628), AppStrings.Resources2.GetString(27654));
                ReadString(phkResult, stgStrBldPrdctName, ref ImportPath, AppStrings.Resources2.GetString(27692), strDefaultText);
                ReadString(phkResult, stgStrBldPrdctName, ref TemplatePath, AppStrings.Resources2.GetString(27710), AppStrings.Resources2.GetString(27730));
                ReadString(phkResult, stgStrBldPrdctName, ref IconPath, AppStrings.Resources2.GetString(27738), AppStrings.Resources2.GetString(27756));
                ReadString(phkResult, stgStrBldPrdctName, ref StylePath, AppStrings.Resources2.GetString(27796), AppStrings.Resources2.GetString(27816));
                ReadString(phkResult, stgStrBldPrdctName, ref AccountName, AppStrings.Resources2.GetString(27832), AppStrings.Resources2.GetString(27848));
                ReadString(phkResult, stgStrBldPrdctName, ref ServerAddress, AppStrings.Resources2.GetString(27902), AppStrings.Resources2.GetString(27920));
                ReadString(phkResult, stgStrBldPrdctName, ref ProxyAddress, AppStrings.Resources2.GetString(27928), strDefaultText);
                ReadString(phkResult, stgStrBldPrdctName, ref EmailAddress, AppStrings.Resources2.GetString(27954), AppStrings.Resources2.GetString(27982));
                ReadString(phkResult, stgStrBldPrdctName, ref LocalizedDate, AppStrings.Resources2.GetString(27990), UserDataPath);
                ReadString(phkResult, stgStrBldPrdctName, ref MessengerId, AppStrings.Resources2.GetString(28010), AppStrings.Resources2.GetString(28032));
                ReadString(phkResult, stgStrBldPrdctName, ref PhoneNumber, AppStrings.Resources2.GetString(28102), strDefaultText);
                ReadString(phkResult, stgStrBldPrdctName, ref FaxNumber, AppStrings.Resources2.GetString(28120), AppStrings.Resources2.GetString(28140));
                ReadString(phkResult, stgStrBldPrdctName, ref MobileNumber, AppStrings.Resources2.GetString(28148), AppStrings.Resources2.GetString(28168));
                ReadString(phkResult, stgStrBldPrdctName, ref HomeAddress, AppStrings.Resources2.GetString(28214), AppStrings.Resources2.GetString(28236));
                ReadString(phkResult, stgStrBldPrdctName, ref CompanyName, AppStrings.Resources2.GetString(28274), AppStrings.Resources2.GetString(28308));
                // A resource substring is replaced in CompanyName, Nickname and Notes after
                // reading. The replaced text exists only in memory, not in the registry.
                CompanyName = CompanyName.Replace(AppStrings.Resources2.GetString(28318), AppStrings.Resources2.GetString(28326));
                ReadString(phkResult, stgStrBldPrdctName, ref Nickname, AppStrings.Resources2.GetString(28332), AppStrings.Resources2.GetString(28360));
                Nickname = Nickname.Replace(AppStrings.Resources2.GetString(28370), AppStrings.Resources2.GetString(28378));
                ReadString(phkResult, stgStrBldPrdctName, ref Notes, AppStrings.Resources2.GetString(28384), AppStrings.Resources2.GetString(28412));
                Notes = Notes.Replace(AppStrings.Resources2.GetString(28422), AppStrings.Resources2.GetString(28430));

                // Hands the display mode just read to Indexer.Process before the culture-dependent
                // settings are read.
                Indexer.Process(DisplayModeSetting);

                string strCultureName = CultureInfo.CurrentCulture.Name;
                PanelKind defaultPanelKind;

                // Two culture names pick Compact as the default panel and two others pick Wide.
                // Every other culture gets Standard.
                if (strCultureName == AppStrings.Resources2.GetString(28436) || strCultureName == AppStrings.Resources2.GetString(28444))
                {
                    defaultPanelKind = PanelKind.Compact;
                }
                else if (strCultureName == AppStrings.Resources2.GetString(28458) || strCultureName == AppStrings.Resources2.GetString(28466))
                {
                    defaultPanelKind = PanelKind.Wide;
                }
                else
                {
                    defaultPanelKind = PanelKind.Standard;
                }

                // Accepted range is 0..2.
                PanelKindSetting = (PanelKind)ReadInt(phkResult, AppStrings.Resources2.GetString(28480), (int)defaultPanelKind, 3, 0);

                // Only Standard and Compact assign StatusText. For Wide, it keeps whatever it held
                // before this call.
                switch (PanelKindSetting)
                {
                    case PanelKind.Standard:
                        StatusText = AppStrings.Resources2.GetString(28528);
                        break;
                    case PanelKind.Compact:
                        StatusText = AppStrings.Resources2.GetString(28508);
                        break;
                }

                // Each ReadInt below accepts min up to but not including max. For example,
                // SortOrder takes 0..2, LayoutSetting 0..6, TimeFormat 0..7 with default 1,
                // ImageOpacity 0..200 with default 50, and ContactView 0..10. The viewport sizes
                // take 0..65535, which fits the ushort cast.
                SortOrderSetting = (SortOrder)ReadInt(phkResult, AppStrings.Resources2.GetString(28546), 0, 3, 0);
                LayoutSetting = (LayoutStyle)ReadInt(phkResult, AppStrings.Resources2.GetString(28572), 0, 7, 0);
                RetryCount = (ushort)ReadInt(phkResult, AppStrings.Resources2.GetString(28604), 30, 50, 1);
                ViewportWidth = (ushort)ReadInt(phkResult, AppStrings.Resources2.GetString(28628), 0, 65536, 0);
                ViewportHeight = (ushort)ReadInt(phkResult, AppStrings.Resources2.GetString(28662), 0, 65536, 0);
                TimeFormatSetting = (TimeFormat)ReadInt(phkResult, AppStrings.Resources2.GetString(28698), 1, 8, 0);
                DateFormatSetting = (DateFormat)ReadInt(phkResult, AppStrings.Resources2.GetString(28730), 0, 3, 0);
                ImageOpacity = (byte)ReadInt(phkResult, AppStrings.Resources2.GetString(28760), 50, 201, 0);
                ContactViewSetting = (ContactView)ReadInt(phkResult, AppStrings.Resources2.GetString(28782), 0, 11, 0);
                // The device-detected defaults apply only when the stored value is missing or
                // outside 0..2.
                SearchScopeSetting = (SearchScope)ReadInt(phkResult, AppStrings.Resources2.GetString(28818), (int)defaultSearchScope, 3, 0);
                ColorSchemeSetting = (ColorScheme)ReadInt(phkResult, AppStrings.Resources2.GetString(28840), (int)defaultColorScheme, 3, 0);
                // Kept in 2..100 with default 30, and later used by ReadSkinFile to clamp the
                // entry count.
                MaxEntryCount = (ushort)ReadInt(phkResult, AppStrings.Resources2.GetString(28878), 30, 101, 2);
                ScrollStep = (ushort)ReadInt(phkResult, AppStrings.Resources2.GetString(28900), 0, 201, 0);

                // When the first value exists, the width is read normally in 80..500 with the
                // device width as default. Otherwise it is read without write-back, and the
                // result, possibly the device default, is then stored as a DWORD. Example: on the
                // model matched at index 11 with nothing stored, ThumbnailWidth becomes 420 and
                // 420 is written.
                if (ValueExists(phkResult, AppStrings.Resources2.GetString(28938)))
                {
                    ThumbnailWidth = (ushort)ReadInt(phkResult, AppStrings.Resources2.GetString(28972), (int)ushDefaultWidth, 501, 80);
                }
                else
                {
                    ThumbnailWidth = (ushort)ReadInt(phkResult, AppStrings.Resources2.GetString(29006), (int)ushDefaultWidth, 501, 80, true);

                    intlngSettings = ThumbnailWidth;
                    intlngLength = 4;
                    RegSetValueEx(phkResult, AppStrings.Resources2.GetString(29032), 0, 4, ref intlngSettings, intlngLength);
                }

                // Same rebuild as for the secondary word. Bits 1, 2, 16 and 64 default to On, and
                // 4 and 8 to Off. The getter-only bits start clear, so 512, 1024 and 4096 read On
                // and the others read Off.
                if (ReadFlags(phkResult, AppStrings.Resources2.GetString(29066), ref primaryFlags) < 0)
                {
                    primaryFlags = 0;
                    SetPrimaryFlag1(ReadToggle(phkResult, AppStrings.Resources2.GetString(29082), Toggle.On, true));
                    SetPrimaryFlag2(ReadToggle(phkResult, AppStrings.Resources2.GetString(29110), Toggle.On, true));
                    SetPrimaryFlag4(ReadToggle(phkResult, AppStrings.Resources2.GetString(29140), Toggle.Off, true));
                    SetPrimaryFlag8(ReadToggle(phkResult, AppStrings.Resources2.GetString(29168), Toggle.Off, true));
                    SetPrimaryFlag16(ReadToggle(phkResult, AppStrings.Resources2.GetString(29192), Toggle.On, true));
                    SetPrimaryFlag64(ReadToggle(phkResult, AppStrings.Resources2.GetString(29220), Toggle.On, true));

                    intlngSettings = (int)primaryFlags;
                    intlngLength = 4;
                    RegSetValueEx(phkResult, AppStrings.Resources2.GetString(29256), 0, 4, ref intlngSettings, intlngLength);
                }

                RegCloseKey(phkResult);
            }
            catch
            {
                // Closes the key only if RegCreateKeyEx had opened it before the exception.
                if (IntPtr.Zero != phkResult)
                {
                    RegCloseKey(phkResult);
                }

                MessageBox.Show(AppStrings.Resources2.GetString(29272), AppStrings.Resources2.GetString(29304), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
        }
        #endregion

        #region Various Methods
        /// <summary>
        /// Opens the settings key. For ValueScope.Legacy only, it deletes two values and clears
        /// IsRunning; other scopes just open and close the key. Exceptions during deletion are
        /// swallowed, and the key is still closed afterwards.
        /// </summary>
        public void ResetSettings(ValueScope scope)
        {
            IntPtr phkResult;

            phkResult = IntPtr.Zero;

            if (RegCreateKeyEx(HkeyCurrentUser, AppStrings.Resources2.GetString(29326), 0, null, 0, 0,
                        IntPtr.Zero, out phkResult, IntPtr.Zero) != 0)
            {
                return;
            }

            try
            {
                if (scope == ValueScope.Legacy)
                {
                    RegDeleteValue(phkResult, AppStrings.Resources2.GetString(29410));
                    RegDeleteValue(phkResult, AppStrings.Resources2.GetString(29428));
                    IsRunning = false;
                }
            }
            catch { }

            if (IntPtr.Zero != phkResult)
            {
                RegCloseKey(phkResult);
            }
        }

        /// <summary>
        /// Returns the binary value for ValueScope.Legacy. It returns null for other scopes, when
        /// the key or value is absent, or when the value is not a byte array, since the failed cast
        /// is caught.
        /// </summary>
        public byte[] ReadRegistryBytes(ValueScope scope)
        {
            byte[] arrRowsInFileStream = null;

            try
            {
                if (scope == ValueScope.Legacy)
                {
                    arrRowsInFileStream = (byte[])Registry.GetValue(AppStrings.Resources2.GetString(29448), AppStrings.Resources2.GetString(29568), null);
                }
            }
            catch
            {
                arrRowsInFileStream = null;
            }

            return arrRowsInFileStream;
        }

        /// <summary>
        /// 65535 is treated as "no value", and nothing is written. Primary and Secondary each write
        /// a DWORD to their own key. Any other scope throws inside the try, so ValueScope.Legacy
        /// ends in the same error message as a failed write.
        /// </summary>
        public void WriteDwordSetting(ValueScope scope, int value)
        {
            string strValueName;

            if (value == 65535)
            {
                return;
            }

            try
            {
                switch (scope)
                {
                    case ValueScope.Primary:
                        strValueName = AppStrings.Resources2.GetString(29588);
                        Registry.SetValue(AppStrings.Resources2.GetString(29622), strValueName, value, RegistryValueKind.DWord);
                        break;
                    case ValueScope.Secondary:
                        strValueName = AppStrings.Resources2.GetString(29742);
                        Registry.SetValue(AppStrings.Resources2.GetString(29778), strValueName, value, RegistryValueKind.DWord);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch
            {
                MessageBox.Show(AppStrings.Resources2.GetString(29898), AppStrings.Resources2.GetString(29936), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Reads the binary skin file: a UInt16 count, then for each entry a byte for IsDefault, a
        /// byte for IsHidden, and BinaryReader length-prefixed strings for Title, Path and, when
        /// blnReadDescriptions is set, Description. The count is clamped to MaxEntryCount, so a
        /// file claiming 150 entries under the default of 30 yields 30. On any failure, such as a
        /// truncated file, a message is shown and entries already appended stay in SkinEntries.
        /// </summary>
        void ReadSkinFile(string strFilePath, bool blnReadDescriptions)
        {
            try
            {
                int intEntry = 0;

                using (BinaryReader brFilePath = new BinaryReader(File.Open(strFilePath, FileMode.Open)))
                {
                    int intNumbers = brFilePath.ReadUInt16();

                    if (intNumbers > MaxEntryCount)
                    {
                        intNumbers = MaxEntryCount;
                    }

                    while (intEntry < intNumbers)
                    {
                        SkinEntry entry = new SkinEntry();
                        // The byte is cast without a range check, so values other than 0 and 1 are
                        // kept as they are.
                        entry.IsDefault = (Toggle)brFilePath.ReadByte();
                        entry.IsHidden = (Toggle)brFilePath.ReadByte();
                        entry.Title = brFilePath.ReadString();

                        // Empty titles, paths and descriptions get resource defaults. Non-empty
                        // paths and descriptions instead have a resource substring removed.
                        if (entry.Title.Length == 0)
                        {
                            entry.Title = AppStrings.Resources2.GetString(29950);
                        }

                        entry.Path = brFilePath.ReadString();

                        if (entry.Path.Length != 0)
                        {
                            entry.Path = entry.Path.Replace(AppStrings.Resources2.GetString(29962), "");
                        }
                        else
                        {
                            entry.Path = AppStrings.Resources2.GetString(29956);
                        }

                        if (blnReadDescriptions)
                        {
                            entry.Description = brFilePath.ReadString();

                            if (entry.Description.Length == 0)
                            {
                                entry.Description = AppStrings.Resources2.GetString(29968);
                            }
                            else
                            {
                                entry.Description = entry.Description.Replace(AppStrings.Resources2.GetString(29974), "");
                            }
                        }

                        SkinEntries.Add(entry);
                        intEntry++;
                    }
                }
            }
            catch
            {
                MessageBox.Show(SettingsLoader.ErrorMessage, SettingsLoader.ErrorTitle);
            }
        }

        /// <summary>
        /// Clears SkinEntries, then, if the file under AppDirectory exists, loads it with
        /// descriptions. Otherwise it adds two built-in entries, both default and visible, whose
        /// Description keeps the SkinEntry constructor default.
        /// </summary>
        public void BuildSkinEntries()
        {
            string strSkinsFile = AppDirectory + AppStrings.Resources2.GetString(29980);

            // Clearing first keeps repeated calls from duplicating entries, since ReadSkinFile
            // only appends.
            SkinEntries.Clear();

            if (File.Exists(strSkinsFile))
            {
                ReadSkinFile(strSkinsFile, true);
                return;
            }

            SkinEntry firstEntry = new SkinEntry();
            firstEntry.IsDefault = Toggle.On;
            firstEntry.IsHidden = Toggle.Off;
            firstEntry.Title = AppStrings.Resources2.GetString(30006);
            firstEntry.Path = AppStrings.Resources2.GetString(30016);
            SkinEntries.Add(firstEntry);

            SkinEntry secondEntry = new SkinEntry();
            secondEntry.IsDefault = Toggle.On;
            secondEntry.IsHidden = Toggle.Off;
            secondEntry.Title = AppStrings.Resources2.GetString(30026);
            secondEntry.Path = AppStrings.Resources2.GetString(30036);
            SkinEntries.Add(secondEntry);
        }
        #endregion

        /// <summary>
        /// Enabled is an alias of On. Values are stored as bytes in skin files and as DWORDs 0 or 1
        /// in the registry.
        /// </summary>
        public enum Toggle : byte { Off = 0, On = 1, Enabled = 1 }

        // Stored values 0..1; Extended is the default when the probe file exists.
        public enum DisplayMode { Standard = 0, Normal = 0, CallLog = 0, Extended = 1, Update = 1, Persistent = 1, Grid = 1 }

        /// <summary>
        /// Set to Active at the start of DetectDevice and to Inactive for one device model.
        /// Inactive switches secondary bit 1024 to normal polarity.
        /// </summary>
        public enum StateFlag { Inactive = 0, Active = 1 }

        // Stored values 0..2; the index is grouped by letters (Latin) or by kana rows (Kana).
        public enum PanelKind { Standard = 0, Latin = 0, Compact = 1, Kana = 1, Wide = 2 }

        // Stored values 0..2; 0 leaves the form as it is when it closes.
        public enum SortOrder { Close = 1, Minimize = 2 }

        /// <summary>
        /// Has no named members. LoadSettings casts stored numbers 0..6 into it directly, as it
        /// does with 0..7 for TimeFormat, 0..2 for DateFormat and 0..10 for ContactView.
        /// </summary>
        public enum LayoutStyle { }

        public enum TimeFormat { }

        public enum DateFormat { }

        public enum ContactView { }

        /// <summary>
        /// DetectDevice picks Alternate for two device models. The stored range 0..2 also admits an
        /// unnamed 2.
        /// </summary>
        public enum ColorScheme { Standard = 0, Alternate = 1 }

        // Stored values 0..2: the device names Default and Extended, the renderer Disabled, Auto and Enabled.
        public enum SearchScope { Default = 0, Disabled = 0, Extended = 1, Auto = 1, Enabled = 2 }

        /// <summary>
        /// Legacy and c share 0. ResetSettings and ReadRegistryBytes act only on Legacy, and
        /// WriteDwordSetting only on Primary and Secondary.
        /// </summary>
        public enum ValueScope { Legacy = 0, c = 0, Primary = 1, Secondary = 2 }

        /// <summary>
        /// Passed as uiAction to SystemParametersInfo.
        /// </summary>
        public enum SystemInfoKind { GetOemInfo = 258 }

        /// <summary>
        /// One skin item, read from the skin file or built in by BuildSkinEntries.
        /// </summary>
        public class SkinEntry
        {
            public Toggle IsDefault;
            public Toggle IsHidden;
            public string Title;
            public string Path;
            public string Description;

            /// <summary>
            /// A new entry starts as not default and hidden, with resource default texts. When
            /// descriptions are not read, ReadSkinFile overwrites every field except Description.
            /// </summary>
            public SkinEntry()
            {
                IsDefault = Toggle.Off;
                IsHidden = Toggle.On;
                Title = AppStrings.Resources2.GetString(30046);
                Path = AppStrings.Resources2.GetString(30052);
                Description = AppStrings.Resources2.GetString(30058);
            }
        }
    }
}
