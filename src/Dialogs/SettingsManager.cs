/*
 * Loads, checks, defaults and saves an application's settings in a registry key whose name ends
 * with the application name. The values live in static fields and in two 73-slot static arrays,
 * ItemStates and ItemValues, indexed by row number. The constructor fixes the directory paths and
 * then calls LoadSettings. LoadSettings probes the device model, reads text values, two packed
 * bit-flag words and range-checked numbers, and writes back defaults for anything missing or out
 * of range. SaveSettings packs the values back with the inverse bit mappings, ResetDefaults
 * rebuilds them in memory only, and a separate path reads and writes a binary list of skin entries
 * padded to EntryCount.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Globalization;
using StringTable = Resources2.StringTable;

namespace Dialogs
{
    partial class SettingsManager
    {
        #region For importing functions that aren't part of the Managed API
        /// <summary>
        /// DetectPlatform uses this to ask for the OEM model string. uiParam carries the buffer
        /// capacity, and a nonzero return means the buffer was filled.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "SystemParametersInfo")]
        private static extern int SystemParametersInfo(SystemParameterAction uiAction, int uiParam, StringBuilder pvParam, int fWinIni);
        #endregion

        #region Variables
        public const ushort DefaultHeight = 168;
        private const int supportend = 30;
        public const int MediumLimit = 100;
        public const int RetryCount = 2;
        private const int flashVersion = 0;
        /// <summary>
        /// Same value as the floor GetEffectiveWidth applies and the width DetectPlatform starts
        /// from.
        /// </summary>
        public const int WidthLimit = 200;
        public const int NoneValue = 0;
        private const int screenold = 50;
        private const int broken = 30;

        private const ushort skinnumber = 200;
        /// <summary>
        /// MaxSize and FrameSize equal the upper and lower bounds LoadSettings enforces on
        /// ScreenWidth, 80 to 500.
        /// </summary>
        public const ushort MaxSize = 500;
        public const ushort FrameSize = 80;
        public const int MinimumLevel = 50;
        public const int UnitStep = 1;
        public const int ThumbWidth = 200;
        public const int DefaultFlags = 0;
        public const string SkinsFileName = "skins.txt";
        public const string SkinsLibraryName = "skinsDLL.dll";
        private const string pdir = @"pictures\";
        private const string TMAIL = @"\Windows\tmail.exe";
        private const string EMAIL = "mailto:%2;?cc=%3;";
        private const string SMS = "sms:%1";
        public const string MessengerPath = @"\Windows\WLMMessenger.exe";
        public const string ArgumentPlaceholder = "%1";
        public const string OutlookPath = @"\windows\poutlook.exe";
        public const string CalendarArguments = "calendar -vd -d%1";
        public const string LocationArguments = "-URL \"?action=locn&a=%1&title=%2\"";

        /// <summary>
        /// AppDirectory, UserDirectory, SkinFilePath and ImageDirectory are static but set by the
        /// instance constructor, so each new SettingsManager overwrites them for every user of the
        /// class.
        /// </summary>
        public static string AppDirectory;
        public static string UserDirectory;
        /// <summary>
        /// BuildEntries and LoadEntries fill this shared list. After a complete build it holds
        /// EntryCount entries, with the tail padded by blank SkinEntry objects.
        /// </summary>
        public static List<SkinEntry> Entries = new List<SkinEntry>();
        /// <summary>
        /// LoadSettings accepts 2 to 100 here and defaults to 30. It bounds both how many records
        /// LoadEntries reads and how far the list is padded.
        /// </summary>
        public static ushort EntryCount;
        public static ushort IndexLimit;
        /// <summary>
        /// This is the full key path passed to every registry read and write in this class, built
        /// in the constructor from a table prefix plus appName.
        /// </summary>
        string registryKey;
        /// <summary>
        /// Slots that nothing in this class writes keep the array default 0, which is Off. The
        /// slots used here run from 7 to 67.
        /// </summary>
        public static ItemState[] ItemStates = new ItemState[73];
        /// <summary>
        /// ReadText fills these slots from the registry. A missing or empty value is replaced by
        /// its default and written back, so each slot it reads holds either the stored text or the
        /// default.
        /// </summary>
        public static string[] ItemValues = new string[73];

        public static ServiceMode2 ServiceMode;
        /// <summary>
        /// SyncMode is never read from the registry. DetectPlatform sets it on every call, and
        /// LoadSettings, SaveSettings and ResetDefaults use it to choose row 41's bit polarity and
        /// default.
        /// </summary>
        public static SyncMode2 SyncMode;
        public static DisplayMode2 DisplayMode;
        public static LayoutStyle2 LayoutStyle;
        public static ThemeStyle2 ThemeStyle;
        public static ushort ScreenWidth;
        public static int ScreenHeight;
        public static ushort CacheLimit;
        public static ushort DisplayDensity;
        public static OrientationMode2 OrientationMode;
        public static ShortcutMode2 ShortcutMode;
        public static byte VibrateLevel;
        public static BrightnessLevel2 BrightnessLevel;
        public static BackgroundStyle2 BackgroundStyle;
        public static TransparencyLevel2 TransparencyLevel;

        public static string SkinFilePath;
        public static string ImageDirectory;

        /// <summary>
        /// This lookup maps an exact OEM model string to a screen class from 0 to 11. It is built
        /// on the first DetectPlatform call that gets a model string and reused afterwards.
        /// </summary>
        private static Dictionary<string, int> oemModels;
        #endregion

        #region Methods
        /// <summary>
        /// Returns ScreenWidth with a floor of 200: 168 gives 200, 200 gives 200 and 420 gives 420.
        /// </summary>
        public static ushort GetEffectiveWidth()
        {
            if (ScreenWidth > 200)
                return ScreenWidth;
            return 200;
        }

        public SettingsManager(string appName, bool checkSkinFile)
        {
            // Each appName gets its own settings key, because the path is a fixed prefix plus that
            // name.
            registryKey = StringTable.Text2(18840) + appName;
            // AppDirectory is the running assembly's folder plus a table suffix. UserDirectory and
            // SkinFilePath chain onto it in turn, so this assignment must come first.
            AppDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringTable.Text2(18936);
            UserDirectory = AppDirectory + StringTable.Text2(18942);
            SkinFilePath = UserDirectory + StringTable.Text2(18958);
            // ImageDirectory is AppDirectory with one segment that includes appName removed, so it
            // sits outside the per-argument folder.
            ImageDirectory = AppDirectory.Replace(StringTable.Text2(18986) + appName, "") + StringTable.Text2(18992);
            // LoadSettings needs the paths set above: the text defaults for slots 30, 31 and 60,
            // and ResetDefaults in its failure path, are built from them.
            LoadSettings();
            // With checkSkinFile, a missing skin file shows a message and asks the application to
            // exit. Without the flag, a missing file is tolerated here.
            if (checkSkinFile)
            {
                if (!File.Exists(SkinFilePath))
                {
                    MessageBox.Show(StringTable.Text2(19046), StringTable.Text2(19164), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    // Application.Exit does not abort the constructor. It returns normally, and
                    // the exit takes effect as the message loops wind down.
                    Application.Exit();
                }
            }
        }

        #region settings
        //retrieves the current settings
        public void ApplySkin(bool checkSkinFile)
        {
            // Every setting is re-read. Unlike the constructor, a missing skin file here switches
            // to a fallback file and keeps the application running.
            LoadSettings();
            if (checkSkinFile)
            {
                if (!File.Exists(SkinFilePath))
                {
                    // Both the stored skin setting in slot 30 and the live SkinFilePath are
                    // pointed at the fallback, so a later SaveSettings persists the switch.
                    ItemValues[30] = UserDirectory + StringTable.Text2(19182);
                    SkinFilePath = UserDirectory + StringTable.Text2(19204);
                    MessageBox.Show(StringTable.Text2(19232), StringTable.Text2(19346), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                }
            }
        }

        /// <summary>
        /// Loads two documents from the assembly folder in sequence. Any failure drops DisplayMode
        /// to Default in memory only and shows a message.
        /// </summary>
        private void LoadDocuments()
        {
            string path;
            DocumentCache.EnsureDocument();
            path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringTable.Text2(19364);
            try
            {
                DocumentCache.LoadDocument(path);
                // The first document is released right after a successful load; only the second
                // one stays loaded.
                DocumentCache.ReleaseDocument();
            }
            catch
            {
                DocumentCache.ReleaseDocument();
                DisplayMode = DisplayMode2.Default;
                MessageBox.Show(StringTable.Text2(19396), StringTable.Text2(19440), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                // Returning here skips the second document when the first one fails.
                return;
            }
            path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringTable.Text2(19454);
            try
            {
                // On success this document stays loaded. A later LoadSettings releases it when the
                // display mode is Default or Localized.
                DocumentCache.LoadDocument(path);
            }
            catch
            {
                DocumentCache.ReleaseDocument();
                DisplayMode = DisplayMode2.Default;
                MessageBox.Show(StringTable.Text2(19504), StringTable.Text2(19566), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// 0x0FFFFFFF is the not-found default, so a missing value, or a stored value of exactly
        /// 0x0FFFFFFF, returns -1 and leaves flags unchanged. Any other integer comes back in flags
        /// as its unsigned bit pattern with result 0; for example, a stored -1 becomes 0xFFFFFFFF.
        /// </summary>
        private int ReadFlags(string name, ref uint flags)
        {
            int value = (int)Registry.GetValue(registryKey, name, 0x0FFFFFFF);
            if (value == 0x0FFFFFFF)
                return -1;
            flags = (uint)value;
            return 0;
        }

        /// <summary>
        /// Only 0 and 1 are valid. Anything else, including the -1 read for a missing value, yields
        /// defaultState, which is written back unless skipWrite is set. LoadSettings always passes
        /// true, so fallback reads never create these per-row values.
        /// </summary>
        private void ReadState(int index, string name, ItemState defaultState, bool skipWrite)
        {
            int value = (int)Registry.GetValue(registryKey, name, -1);
            if (value >= 0 && value < 2)
            {
                ItemStates[index] = (ItemState)value;
                return;
            }
            ItemStates[index] = defaultState;
            if (!skipWrite)
                Registry.SetValue(registryKey, name, (int)ItemStates[index], RegistryValueKind.DWord);
        }

        /// <summary>
        /// A missing value and an empty string both count as unset. The default then goes into the
        /// slot and is written back as a string, so the next load finds it.
        /// </summary>
        private void ReadText(int index, string name, string defaultValue)
        {
            ItemValues[index] = (string)Registry.GetValue(registryKey, name, null);
            if (ItemValues[index] != null && ItemValues[index].Length > 0)
                return;
            ItemValues[index] = defaultValue;
            Registry.SetValue(registryKey, name, ItemValues[index], RegistryValueKind.String);
        }

        /// <summary>
        /// A set bit means On. For flags 0x0A, mask 2 gives On and mask 4 gives Off.
        /// </summary>
        private void SetStateFromFlag(int index, uint flags, uint mask)
        {
            if ((flags & mask) != 0u)
                ItemStates[index] = ItemState.On;
            else ItemStates[index] = ItemState.Off;
        }

        /// <summary>
        /// Polarity is inverted: a set bit means Off, so a flag word of zero decodes these rows as
        /// On.
        /// </summary>
        private void SetStateFromClearedFlag(int index, uint flags, uint mask)
        {
            if ((flags & mask) != 0u)
                ItemStates[index] = ItemState.Off;
            else ItemStates[index] = ItemState.On;
        }

        /// <summary>
        /// This is the inverse of SetStateFromFlag: On sets the mask bit and any other state clears
        /// it. For example, flags 0 with mask 8 and state On becomes 8.
        /// </summary>
        private void ApplyFlag(ref uint flags, ItemState state, uint mask)
        {
            if (state == ItemState.On)
                flags = flags | mask;
            else flags = flags & ~mask;
        }

        /// <summary>
        /// This is the inverse of SetStateFromClearedFlag: On clears the bit and Off sets it, so
        /// reading the word back with SetStateFromClearedFlag returns the same state.
        /// </summary>
        private void ApplyClearedFlag(ref uint flags, ItemState state, uint mask)
        {
            if (state == ItemState.On)
                flags = flags & ~mask;
            else flags = flags | mask;
        }

        /// <summary>
        /// This overload writes the default back to the registry whenever the stored value is
        /// rejected.
        /// </summary>
        private int ReadNumber(string name, int defaultValue, int max, int min)
        {
            return ReadNumber(name, defaultValue, max, min, false);
        }

        /// <summary>
        /// min is inclusive and max exclusive. With min 1, max 51 and default 30, a stored 50 is
        /// returned, while 0, 51 or a missing value (read as -1) give 30, which is written back
        /// unless skipWrite is set.
        /// </summary>
        private int ReadNumber(string name, int defaultValue, int max, int min, bool skipWrite)
        {
            int value = (int)Registry.GetValue(registryKey, name, -1);
            if (value >= min && value < max)
                return value;
            value = defaultValue;
            if (!skipWrite)
                Registry.SetValue(registryKey, name, value, RegistryValueKind.DWord);
            return value;
        }

        /// <summary>
        /// Any stored integer of 0 or more gives true. A missing value reads as the -1 default and
        /// gives false, as does a stored negative number.
        /// </summary>
        private bool HasValue(string name)
        {
            int value = (int)Registry.GetValue(registryKey, name, -1);
            if (value < 0)
                return false;
            return true;
        }

        /// <summary>
        /// The defaults are assigned before the probe, so an unknown model, a failed query or a
        /// swallowed exception leaves width 200, no transparency and a large background. SyncMode
        /// is written to the shared static field: On before the probe, and Off only for class 11.
        /// </summary>
        private void DetectPlatform(out ushort width, out TransparencyLevel2 transparency, out BackgroundStyle2 background)
        {
            StringBuilder oemInfo;
            string model;
            int screenClass;
            width = 200;
            transparency = TransparencyLevel2.None;
            background = BackgroundStyle2.Large;
            SyncMode = SyncMode2.On;
            try
            {
                // The buffer holds 256 characters, and its capacity is also the size passed to the
                // query.
                oemInfo = new StringBuilder(256);
                if (SystemParametersInfo(SystemParameterAction.GetOemInfo, oemInfo.Capacity, oemInfo, 0) != 0)
                {
                    model = oemInfo.ToString();
                    if (model != null)
                    {
                        if (oemModels == null)
                        {
                            // The capacity matches the twelve models added. Each value is the
                            // screen class that the switch below acts on.
                            Dictionary<string, int> models = new Dictionary<string, int>(12);
                            models.Add(StringTable.Text2(19580), 0);
                            models.Add(StringTable.Text2(19594), 1);
                            models.Add(StringTable.Text2(19606), 2);
                            models.Add(StringTable.Text2(19618), 3);
                            models.Add(StringTable.Text2(19658), 4);
                            models.Add(StringTable.Text2(19688), 5);
                            models.Add(StringTable.Text2(19716), 6);
                            models.Add(StringTable.Text2(19730), 7);
                            models.Add(StringTable.Text2(19744), 8);
                            models.Add(StringTable.Text2(19754), 9);
                            models.Add(StringTable.Text2(19772), 10);
                            models.Add(StringTable.Text2(19790), 11);
                            oemModels = models;
                        }
                        // The lookup needs an exact, case-sensitive match of the whole model
                        // string; an unlisted model keeps the defaults.
                        if (oemModels.TryGetValue(model, out screenClass))
                        {
                            // Classes 0 to 8 give width 168 and no transparency. Classes 9 and 10
                            // give 196, full transparency and a small background. Class 11 gives
                            // 420, full transparency and turns SyncMode off. The width only
                            // becomes the ScreenWidth default, and GetEffectiveWidth later lifts
                            // 168 and 196 to 200.
                            switch (screenClass)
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
                                    width = 168;
                                    transparency = TransparencyLevel2.None;
                                    break;
                                case 9:
                                case 10:
                                    width = 196;
                                    transparency = TransparencyLevel2.Full;
                                    background = BackgroundStyle2.Small;
                                    break;
                                case 11:
                                    width = 420;
                                    transparency = TransparencyLevel2.Full;
                                    SyncMode = SyncMode2.Off;
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        //retrieves the current settings
        public void LoadSettings()
        {
            // Order matters here. ServiceMode and DetectPlatform, which sets SyncMode, must run
            // before the first flag word because they decide row 41's polarity. Any exception
            // anywhere falls into the catch, which replaces every value through ResetDefaults.
            ServiceMode2 serviceDefault;
            ushort widthDefault;
            TransparencyLevel2 transparencyDefault;
            BackgroundStyle2 backgroundDefault;
            uint flags;
            DisplayMode2 displayDefault;
            try
            {
                ReadText(30, StringTable.Text2(19820), UserDirectory + StringTable.Text2(19840));
                ReadText(31, StringTable.Text2(19862), AppDirectory + StringTable.Text2(19890));
                // The service default depends only on whether a fixed file exists; a stored 0 or 1
                // overrides it.
                if (File.Exists(StringTable.Text2(19912)))
                    serviceDefault = ServiceMode2.Enabled;
                else serviceDefault = ServiceMode2.Disabled;
                ServiceMode = (ServiceMode2)ReadNumber(StringTable.Text2(19956), (int)serviceDefault, 2, 0);
                DetectPlatform(out widthDefault, out transparencyDefault, out backgroundDefault);

                // In the first flag word, bits 1 to 512 map to the group toggles 32, 35, 38 and so
                // on up to 65, and bits 1024, 2048 and 4096 map to rows 41, 51 and 46. When the
                // word is absent, per-row values are read instead and nothing is written back.
                flags = 0u;
                if (ReadFlags(StringTable.Text2(19980), ref flags) >= 0)
                {
                    SetStateFromFlag(32, flags, 1u);
                    SetStateFromFlag(35, flags, 2u);
                    SetStateFromFlag(38, flags, 4u);
                    SetStateFromFlag(43, flags, 8u);
                    SetStateFromFlag(48, flags, 16u);
                    SetStateFromFlag(53, flags, 32u);
                    SetStateFromFlag(56, flags, 64u);
                    SetStateFromFlag(59, flags, 128u);
                    SetStateFromFlag(62, flags, 256u);
                    SetStateFromFlag(65, flags, 512u);
                    // With the service enabled or sync off, a set 1024 bit means On; otherwise a
                    // clear bit means On. A stored word of 0 therefore gives the same states for
                    // rows 41, 46 and 51 as the no-word fallback below.
                    if (ServiceMode == ServiceMode2.Enabled || SyncMode == SyncMode2.Off)
                        SetStateFromFlag(41, flags, 1024u);
                    else SetStateFromClearedFlag(41, flags, 1024u);
                    SetStateFromClearedFlag(51, flags, 2048u);
                    SetStateFromClearedFlag(46, flags, 4096u);
                }
                else
                {
                    ReadState(32, StringTable.Text2(20004), ItemState.Off, true);
                    ReadState(35, StringTable.Text2(20026), ItemState.Off, true);
                    ReadState(38, StringTable.Text2(20050), ItemState.Off, true);
                    ReadState(43, StringTable.Text2(20074), ItemState.Off, true);
                    ReadState(48, StringTable.Text2(20092), ItemState.Off, true);
                    ReadState(53, StringTable.Text2(20110), ItemState.Off, true);
                    ReadState(56, StringTable.Text2(20126), ItemState.Off, true);
                    ReadState(59, StringTable.Text2(20152), ItemState.Off, true);
                    ReadState(62, StringTable.Text2(20172), ItemState.Off, true);
                    ReadState(65, StringTable.Text2(20190), ItemState.Off, true);
                    if (ServiceMode != ServiceMode2.Enabled && SyncMode != SyncMode2.Off)
                        ItemStates[41] = ItemState.On;
                    else ItemStates[41] = ItemState.Off;
                    ItemStates[51] = ItemState.On;
                    ItemStates[46] = ItemState.On;
                }

                // Each missing text gets its table default written back at once, so the first
                // LoadSettings on a fresh key also creates these values.
                ReadText(33, StringTable.Text2(20210), StringTable.Text2(20232));
                ReadText(34, StringTable.Text2(20238), StringTable.Text2(20262));
                ReadText(36, StringTable.Text2(20270), StringTable.Text2(20294));
                ReadText(37, StringTable.Text2(20300), StringTable.Text2(20326));
                ReadText(39, StringTable.Text2(20334), StringTable.Text2(20358));
                ReadText(40, StringTable.Text2(20398), StringTable.Text2(20424));
                ReadText(44, StringTable.Text2(20462), StringTable.Text2(20480));
                ReadText(45, StringTable.Text2(20486), StringTable.Text2(20506));
                ReadText(49, StringTable.Text2(20514), StringTable.Text2(20532));
                ReadText(50, StringTable.Text2(20572), StringTable.Text2(20592));
                ReadText(54, StringTable.Text2(20608), StringTable.Text2(20624));
                ReadText(55, StringTable.Text2(20678), StringTable.Text2(20696));
                ReadText(57, StringTable.Text2(20704), StringTable.Text2(20730));
                ReadText(58, StringTable.Text2(20736), StringTable.Text2(20764));
                ReadText(60, StringTable.Text2(20772), ImageDirectory);
                ReadText(61, StringTable.Text2(20792), StringTable.Text2(20814));
                ReadText(63, StringTable.Text2(20884), StringTable.Text2(20902));
                ReadText(64, StringTable.Text2(20908), StringTable.Text2(20928));
                ReadText(66, StringTable.Text2(20936), StringTable.Text2(20956));
                ReadText(67, StringTable.Text2(21002), StringTable.Text2(21024));
                ReadText(42, StringTable.Text2(21062), StringTable.Text2(21096));
                ReadText(52, StringTable.Text2(21106), StringTable.Text2(21134));
                ReadText(47, StringTable.Text2(21144), StringTable.Text2(21172));

                // The second flag word skips bit 32, and SaveSettings always writes that bit
                // clear. Rows 11, 14 and 23 use inverted polarity.
                flags = 0u;
                if (ReadFlags(StringTable.Text2(21182), ref flags) >= 0)
                {
                    SetStateFromFlag(12, flags, 8u);
                    SetStateFromFlag(13, flags, 16u);
                    SetStateFromFlag(7, flags, 1u);
                    SetStateFromFlag(8, flags, 2u);
                    SetStateFromFlag(9, flags, 4u);
                    SetStateFromFlag(25, flags, 64u);
                    SetStateFromFlag(15, flags, 128u);
                    SetStateFromFlag(16, flags, 256u);
                    SetStateFromClearedFlag(11, flags, 512u);
                    SetStateFromClearedFlag(14, flags, 1024u);
                    SetStateFromFlag(29, flags, 2048u);
                    SetStateFromClearedFlag(23, flags, 4096u);
                    SetStateFromFlag(24, flags, 8192u);
                    SetStateFromFlag(21, flags, 16384u);
                }
                else
                {
                    // Without the word, only rows 12, 13, 7, 8, 9 and 25 have per-row fallbacks.
                    // The remaining rows take fixed defaults that equal those set by
                    // ResetDefaults.
                    ReadState(12, StringTable.Text2(21198), ItemState.Off, true);
                    ReadState(13, StringTable.Text2(21222), ItemState.On, true);
                    ReadState(7, StringTable.Text2(21250), ItemState.On, true);
                    ReadState(8, StringTable.Text2(21278), ItemState.On, true);
                    ReadState(9, StringTable.Text2(21308), ItemState.Off, true);
                    ReadState(25, StringTable.Text2(21336), ItemState.On, true);
                    ItemStates[15] = ItemState.Off;
                    ItemStates[16] = ItemState.Off;
                    ItemStates[11] = ItemState.On;
                    ItemStates[14] = ItemState.Off;
                    ItemStates[29] = ItemState.Off;
                    ItemStates[23] = ItemState.On;
                    ItemStates[24] = ItemState.Off;
                    ItemStates[21] = ItemState.Off;
                }

                // Two culture names from the table make Localized the default display mode; every
                // other culture gets Default.
                if (CultureInfo.CurrentCulture.Name.Equals(StringTable.Text2(21372)) || CultureInfo.CurrentCulture.Name.Equals(StringTable.Text2(21380)))
                    displayDefault = DisplayMode2.Localized;
                else displayDefault = DisplayMode2.Default;
                // Values 0 to 2 are accepted. Default and Localized release any loaded document,
                // and Document loads both. If that load fails, DisplayMode becomes Default in
                // memory while the stored value stays 2.
                DisplayMode = (DisplayMode2)ReadNumber(StringTable.Text2(21394), (int)displayDefault, 3, 0);
                switch (DisplayMode)
                {
                    case DisplayMode2.Default:
                    case DisplayMode2.Localized:
                        DocumentCache.ReleaseDocument();
                        break;
                    default:
                        LoadDocuments();
                        break;
                }

                // Each read below accepts min up to max minus 1: LayoutStyle 0 to 2, ThemeStyle 0
                // to 6, and ScreenHeight as noted above.
                LayoutStyle = (LayoutStyle2)ReadNumber(StringTable.Text2(21422), 0, 3, 0);
                ThemeStyle = (ThemeStyle2)ReadNumber(StringTable.Text2(21448), 0, 7, 0);
                // ScreenHeight accepts 1 to 50, the editor row's range, and defaults to 30.
                ScreenHeight = ReadNumber(StringTable.Text2(21480), 30, 51, 1);
                // CacheLimit and DisplayDensity accept 0 to 65535, so the ushort cast never
                // truncates, and 0xFFFF (Tag.None) falls inside that range.
                CacheLimit = (ushort)ReadNumber(StringTable.Text2(21504), 0, 65536, 0);
                DisplayDensity = (ushort)ReadNumber(StringTable.Text2(21538), 0, 65536, 0);
                // OrientationMode accepts 0 to 7 and defaults to 1 (Standard); ShortcutMode
                // accepts 0 to 2.
                OrientationMode = (OrientationMode2)ReadNumber(StringTable.Text2(21574), 1, 8, 0);
                ShortcutMode = (ShortcutMode2)ReadNumber(StringTable.Text2(21606), 0, 3, 0);
                // VibrateLevel accepts 0 to 200, which fits the byte cast. BrightnessLevel accepts
                // 0 to 10. Transparency and background accept 0 to 2, with the device-derived
                // defaults.
                VibrateLevel = (byte)ReadNumber(StringTable.Text2(21636), 50, 201, 0);
                BrightnessLevel = (BrightnessLevel2)ReadNumber(StringTable.Text2(21658), 0, 11, 0);
                TransparencyLevel = (TransparencyLevel2)ReadNumber(StringTable.Text2(21694), (int)transparencyDefault, 3, 0);
                BackgroundStyle = (BackgroundStyle2)ReadNumber(StringTable.Text2(21716), (int)backgroundDefault, 3, 0);
                // The EntryCount minimum of 2 leaves room for the two built-in entries
                // BuildEntries seeds. IndexLimit accepts 0 to 200.
                EntryCount = (ushort)ReadNumber(StringTable.Text2(21754), 30, 101, 2);
                IndexLimit = (ushort)ReadNumber(StringTable.Text2(21776), 0, 201, 0);

                // ScreenWidth accepts 80 to 500 and defaults to the DetectPlatform width. If the
                // first-named value is absent, the stored width is read without writing back, and
                // the result is then written under the last name.
                if (HasValue(StringTable.Text2(21814)))
                    ScreenWidth = (ushort)ReadNumber(StringTable.Text2(21848), widthDefault, 501, 80);
                else
                {
                    ScreenWidth = (ushort)ReadNumber(StringTable.Text2(21882), widthDefault, 501, 80, true);
                    Registry.SetValue(registryKey, StringTable.Text2(21908), (int)ScreenWidth, RegistryValueKind.DWord);
                }
            }
            catch
            {
                // Only the in-memory values are reset here; nothing reaches the registry until
                // SaveSettings runs.
                ResetDefaults();
                MessageBox.Show(StringTable.Text2(21942), StringTable.Text2(21966), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
        }

        //Writes the settings back to the registry
        public void SaveSettings()
        {
            // This writes the values LoadSettings reads, with the inverse bit mappings, so a saved
            // group toggle reads back as the same state given the same ServiceMode and SyncMode.
            // An exception stops the remaining writes, keeps the earlier ones, and shows a single
            // message.
            uint flags;
            try
            {
                Registry.SetValue(registryKey, StringTable.Text2(21988), ItemValues[30], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22008), ItemValues[31], RegistryValueKind.String);

                #region BinarySettings
                flags = 0u;
                ApplyFlag(ref flags, ItemStates[32], 1u);
                ApplyFlag(ref flags, ItemStates[35], 2u);
                ApplyFlag(ref flags, ItemStates[38], 4u);
                ApplyFlag(ref flags, ItemStates[43], 8u);
                ApplyFlag(ref flags, ItemStates[48], 16u);
                ApplyFlag(ref flags, ItemStates[53], 32u);
                ApplyFlag(ref flags, ItemStates[56], 64u);
                ApplyFlag(ref flags, ItemStates[59], 128u);
                ApplyFlag(ref flags, ItemStates[62], 256u);
                ApplyFlag(ref flags, ItemStates[65], 512u);
                // ServiceMode is stored before row 41's polarity is chosen. Both steps use the
                // same in-memory value, so the saved mode and the saved bit agree on the next
                // load.
                Registry.SetValue(registryKey, StringTable.Text2(22036), (int)ServiceMode, RegistryValueKind.DWord);
                if (ServiceMode == ServiceMode2.Enabled || SyncMode == SyncMode2.Off)
                    ApplyFlag(ref flags, ItemStates[41], 1024u);
                else ApplyClearedFlag(ref flags, ItemStates[41], 1024u);
                ApplyClearedFlag(ref flags, ItemStates[51], 2048u);
                ApplyClearedFlag(ref flags, ItemStates[46], 4096u);
                // The word is stored as a signed DWORD; the uint bit pattern carries over, and
                // ReadFlags casts it back.
                Registry.SetValue(registryKey, StringTable.Text2(22060), (int)flags, RegistryValueKind.DWord);
                #endregion

                #region StringSettings
                Registry.SetValue(registryKey, StringTable.Text2(22084), ItemValues[33], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22106), ItemValues[34], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22130), ItemValues[36], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22154), ItemValues[37], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22180), ItemValues[39], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22204), ItemValues[40], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22230), ItemValues[44], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22248), ItemValues[45], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22268), ItemValues[49], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22286), ItemValues[50], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22306), ItemValues[54], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22322), ItemValues[55], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22340), ItemValues[57], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22366), ItemValues[58], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22394), ItemValues[60], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22414), ItemValues[61], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22436), ItemValues[63], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22454), ItemValues[64], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22474), ItemValues[66], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22494), ItemValues[67], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22516), ItemValues[42], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22550), ItemValues[52], RegistryValueKind.String);
                Registry.SetValue(registryKey, StringTable.Text2(22578), ItemValues[47], RegistryValueKind.String);
                #endregion

                // The reload runs before DisplayMode is written. A failed load sets DisplayMode to
                // Default, so Default is the value saved just below.
                if (DisplayMode == DisplayMode2.Document)
                    LoadDocuments();

                #region NumericSettings
                Registry.SetValue(registryKey, StringTable.Text2(22606), (int)DisplayMode, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22634), (int)LayoutStyle, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22660), (int)ThemeStyle, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22692), (int)ScreenWidth, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22726), ScreenHeight, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22750), (int)CacheLimit, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22784), (int)DisplayDensity, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22820), (int)OrientationMode, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22852), (int)ShortcutMode, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22882), (int)VibrateLevel, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22904), (int)BrightnessLevel, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22940), (int)BackgroundStyle, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(22978), (int)TransparencyLevel, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(23000), (int)EntryCount, RegistryValueKind.DWord);
                Registry.SetValue(registryKey, StringTable.Text2(23022), (int)IndexLimit, RegistryValueKind.DWord);
                #endregion

                #region IndexSettings
                flags = 0u;
                ApplyFlag(ref flags, ItemStates[7], 1u);
                ApplyFlag(ref flags, ItemStates[8], 2u);
                ApplyFlag(ref flags, ItemStates[9], 4u);
                ApplyFlag(ref flags, ItemStates[12], 8u);
                ApplyFlag(ref flags, ItemStates[13], 16u);
                ApplyFlag(ref flags, ItemStates[25], 64u);
                // Bit 32 is always written clear, independent of any row.
                ApplyFlag(ref flags, ItemState.Off, 32u);
                ApplyFlag(ref flags, ItemStates[15], 128u);
                ApplyFlag(ref flags, ItemStates[16], 256u);
                ApplyClearedFlag(ref flags, ItemStates[11], 512u);
                ApplyClearedFlag(ref flags, ItemStates[14], 1024u);
                ApplyFlag(ref flags, ItemStates[29], 2048u);
                ApplyClearedFlag(ref flags, ItemStates[23], 4096u);
                ApplyFlag(ref flags, ItemStates[24], 8192u);
                // With the service enabled, row 21 is forced Off both in memory and in the stored
                // bit.
                if (ServiceMode == ServiceMode2.Enabled)
                    ItemStates[21] = ItemState.Off;
                ApplyFlag(ref flags, ItemStates[21], 16384u);
                Registry.SetValue(registryKey, StringTable.Text2(23060), (int)flags, RegistryValueKind.DWord);
                #endregion
            }
            catch
            {
                MessageBox.Show(StringTable.Text2(23076), StringTable.Text2(23106), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Fills one group: the toggle at index, the command at index+1 and the arguments at
        /// index+2. The index must leave two more slots below 73.
        /// </summary>
        private void SetDefault(int index, ItemState state, string command, string arguments)
        {
            ItemStates[index] = state;
            ItemValues[index + 1] = command;
            ItemValues[index + 2] = arguments;
        }

        //Resets all settings to Default
        public void ResetDefaults()
        {
            // Only memory changes here; callers that want these defaults stored must call
            // SaveSettings afterwards.
            DisplayMode2 displayDefault;
            ItemValues[30] = UserDirectory + StringTable.Text2(23128);
            ItemValues[31] = AppDirectory + StringTable.Text2(23150);
            if (File.Exists(StringTable.Text2(23172)))
                ServiceMode = ServiceMode2.Enabled;
            else ServiceMode = ServiceMode2.Disabled;
            // DetectPlatform writes straight into ScreenWidth, TransparencyLevel and
            // BackgroundStyle and also sets SyncMode. Row 41 below depends on SyncMode, so this
            // call must come first.
            DetectPlatform(out ScreenWidth, out TransparencyLevel, out BackgroundStyle);

            SetDefault(32, ItemState.Off, StringTable.Text2(23216), StringTable.Text2(23222));
            SetDefault(35, ItemState.Off, StringTable.Text2(23230), StringTable.Text2(23236));
            SetDefault(38, ItemState.Off, StringTable.Text2(23244), StringTable.Text2(23284));
            SetDefault(43, ItemState.Off, StringTable.Text2(23322), StringTable.Text2(23328));
            SetDefault(48, ItemState.Off, StringTable.Text2(23336), StringTable.Text2(23376));
            SetDefault(53, ItemState.Off, StringTable.Text2(23392), StringTable.Text2(23446));
            SetDefault(56, ItemState.Off, StringTable.Text2(23454), StringTable.Text2(23460));
            // Group 59's command defaults to ImageDirectory, the same default LoadSettings gives
            // slot 60.
            SetDefault(59, ItemState.Off, ImageDirectory, StringTable.Text2(23468));
            SetDefault(62, ItemState.Off, StringTable.Text2(23538), StringTable.Text2(23544));
            SetDefault(65, ItemState.Off, StringTable.Text2(23552), StringTable.Text2(23598));
            ItemValues[42] = StringTable.Text2(23636);
            ItemValues[52] = StringTable.Text2(23646);
            ItemValues[47] = StringTable.Text2(23656);

            // This uses the same rule as the LoadSettings fallback: row 41 is On only when the
            // service is not enabled and sync is not off.
            if (ServiceMode != ServiceMode2.Enabled && SyncMode != SyncMode2.Off)
                ItemStates[41] = ItemState.On;
            else ItemStates[41] = ItemState.Off;
            ItemStates[51] = ItemState.On;
            ItemStates[46] = ItemState.On;

            if (CultureInfo.CurrentCulture.Name.Equals(StringTable.Text2(23666)) || CultureInfo.CurrentCulture.Name.Equals(StringTable.Text2(23674)))
                displayDefault = DisplayMode2.Localized;
            else displayDefault = DisplayMode2.Default;
            DisplayMode = displayDefault;

            LayoutStyle = LayoutStyle2.Default;
            ThemeStyle = ThemeStyle2.Default;
            ScreenHeight = 30;
            ItemStates[7] = ItemState.On;
            ItemStates[8] = ItemState.On;
            ItemStates[9] = ItemState.Off;
            CacheLimit = 0;
            DisplayDensity = 0;
            ItemStates[12] = ItemState.Off;
            ItemStates[13] = ItemState.On;
            OrientationMode = OrientationMode2.Standard;
            ShortcutMode = ShortcutMode2.None;
            ItemStates[25] = ItemState.On;
            ItemStates[15] = ItemState.Off;
            ItemStates[16] = ItemState.Off;
            ItemStates[11] = ItemState.On;
            ItemStates[14] = ItemState.Off;
            ItemStates[29] = ItemState.Off;
            ItemStates[23] = ItemState.On;
            ItemStates[24] = ItemState.Off;
            ItemStates[21] = ItemState.Off;
            // The numeric defaults match those LoadSettings passes to ReadNumber: height 30,
            // vibrate 50, entry count 30, orientation 1, and 0 elsewhere.
            VibrateLevel = 50;
            BrightnessLevel = BrightnessLevel2.Default;
            EntryCount = 30;
            IndexLimit = 0;
        }

        #endregion

        #region Large lists
        /// <summary>
        /// The file holds a ushort record count, then for each record two bytes (Visibility,
        /// Availability) and length-prefixed strings for the caption, the location and, when
        /// readParameters is set, the parameters. A count of 40 with EntryCount 30 reads 30 records
        /// and ignores the rest. A count of 5 reads 5 and pads 25 blanks. Records are appended to
        /// Entries, which this method does not clear.
        /// </summary>
        public void LoadEntries(string path, bool readParameters)
        {
            SkinEntry entry;
            try
            {
                int count = 0;
                using (BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open)))
                {
                    int total = reader.ReadUInt16();
                    if (total > EntryCount)
                        total = EntryCount;
                    while (count < total)
                    {
                        entry = new SkinEntry();
                        entry.Visibility = (ItemState)reader.ReadByte();
                        entry.Availability = (ItemState)reader.ReadByte();
                        entry.Caption = reader.ReadString();
                        // An empty caption or location falls back to a table text. A non-empty
                        // location or parameters string has one table substring removed.
                        if (entry.Caption.Length == 0)
                            entry.Caption = StringTable.Text2(23688);
                        entry.Location = reader.ReadString();
                        if (entry.Location.Length != 0)
                            entry.Location = entry.Location.Replace(StringTable.Text2(23700), "");
                        else entry.Location = StringTable.Text2(23694);
                        // Without readParameters the record has no third string, and Parameters
                        // keeps the SkinEntry constructor default.
                        if (readParameters)
                        {
                            entry.Parameters = reader.ReadString();
                            if (entry.Parameters.Length != 0)
                                entry.Parameters = entry.Parameters.Replace(StringTable.Text2(23712), "");
                            else entry.Parameters = StringTable.Text2(23706);
                        }
                        Entries.Add(entry);
                        count++;
                    }
                    reader.Close();
                }
                // Padding runs only after a complete read. An exception skips it and leaves the
                // records added so far.
                while (count < EntryCount)
                {
                    Entries.Add(new SkinEntry());
                    count++;
                }
            }
            catch
            {
                MessageBox.Show(StringTable.Text2(23718), StringTable.Text2(23742));
            }
        }

        /// <summary>
        /// Entries is cleared first. When asked and the file exists, the stored list is loaded with
        /// parameters. Otherwise two visible built-in entries are seeded and the rest padded with
        /// blanks; EntryCount 30 gives 2 plus 28.
        /// </summary>
        public void BuildEntries(bool loadFile)
        {
            string path = AppDirectory + StringTable.Text2(23756);
            Entries.Clear();
            if (loadFile && File.Exists(path))
            {
                LoadEntries(path, true);
                return;
            }

            int count = 0;
            SkinEntry first = new SkinEntry();
            first.Visibility = ItemState.On;
            first.Availability = ItemState.Off;
            first.Caption = StringTable.Text2(23782);
            first.Location = StringTable.Text2(23792);
            Entries.Add(first);
            count++;

            SkinEntry second = new SkinEntry();
            second.Visibility = ItemState.On;
            second.Availability = ItemState.Off;
            second.Caption = StringTable.Text2(23802);
            second.Location = StringTable.Text2(23812);
            Entries.Add(second);
            count++;

            while (count < EntryCount)
            {
                Entries.Add(new SkinEntry());
                count++;
            }
        }

        /// <summary>
        /// The whole list goes to a temporary file beside the target and is copied over the target
        /// only afterwards, so a write failure leaves the old file intact. Convert.ToUInt16 throws
        /// for more than 65535 entries, which ends in the message catch.
        /// </summary>
        public void SaveEntries()
        {
            try
            {
                string target = AppDirectory + StringTable.Text2(23822);
                string temp = AppDirectory + StringTable.Text2(23848) + Path.GetFileName(target);
                using (BinaryWriter writer = new BinaryWriter(File.Open(temp, FileMode.Create)))
                {
                    writer.Write(Convert.ToUInt16(Entries.Count));
                    foreach (SkinEntry entry in Entries)
                    {
                        writer.Write((byte)entry.Visibility);
                        writer.Write((byte)entry.Availability);
                        // Leading spaces of the caption are dropped before writing.
                        writer.Write(entry.Caption.TrimStart(new char[] { ' ' }));
                        writer.Write(entry.Location.Replace(StringTable.Text2(23860), ""));
                        // Parameters is always written, so the file layout matches LoadEntries
                        // with readParameters true.
                        writer.Write(entry.Parameters.Replace(StringTable.Text2(23866), ""));
                    }
                    writer.Close();
                }
                // Overwriting is allowed. A failed copy leaves the temp file behind and shows the
                // message.
                File.Copy(temp, target, true);
                try
                {
                    // A failure to remove the temp file is ignored, since the target already holds
                    // the new data.
                    File.Delete(temp);
                }
                catch
                {
                }
            }
            catch
            {
                MessageBox.Show(StringTable.Text2(23872), StringTable.Text2(23898));
            }
        }

        //For the skins as read from the skin list file
        public class SkinEntry
        {
            public ItemState Visibility;
            public ItemState Availability;
            public string Caption;
            public string Location;
            public string Parameters;

            /// <summary>
            /// Blank padding entries keep these values: Visibility Off, Availability On, and table
            /// default texts.
            /// </summary>
            public SkinEntry()
            {
                Visibility = ItemState.Off;
                Availability = ItemState.On;
                Caption = StringTable.Text2(23912);
                Location = StringTable.Text2(23918);
                Parameters = StringTable.Text2(23924);
            }

            // The editor's names for the same five fields, in file order.
            public ItemState State { get { return Visibility; } set { Visibility = value; } }
            public string EnvironmentValue { get { return Caption; } set { Caption = value; } }
            public ItemState AlternateState { get { return Availability; } set { Availability = value; } }
            public string RegionValue { get { return Location; } set { Location = value; } }
            public string CountryValue { get { return Parameters; } set { Parameters = value; } }
        }

        // Stored as a byte; the editor casts toggle depths 0 and 1 to it.
        public enum ItemState : byte { Off = 0, Disabled = 0, On = 1, Enabled = 1 }

        // Stored values 0..1; None and Active are the editor's names.
        public enum ServiceMode2 { Disabled = 0, None = 0, Enabled = 1, Active = 1 }

        /// <summary>
        /// Only DetectPlatform assigns this in the class; Enabled is another name for On.
        /// </summary>
        public enum SyncMode2 { Off = 0, On = 1, Enabled = 1 }

        // Stored values 0..2; SettingsLoader names the first two Standard and Alternative.
        public enum DisplayMode2 { Default = 0, Standard = 0, Localized = 1, Alternative = 1, Document = 2 }

        /// <summary>
        /// LoadSettings accepts stored values 0 to 2 for this field.
        /// </summary>
        public enum LayoutStyle2 { Default = 0, Compact = 1 }

        /// <summary>
        /// LoadSettings accepts stored values 0 to 6 for this field; Default is also the value
        /// ResetDefaults sets.
        /// </summary>
        public enum ThemeStyle2 { Default = 0 }

        /// <summary>
        /// Standard is both the LoadSettings default and the reset value; stored values 0 to 7 are
        /// accepted.
        /// </summary>
        public enum OrientationMode2 { Standard = 1 }

        public enum ShortcutMode2 { None = 0 }

        public enum BrightnessLevel2 { Default = 0 }

        /// <summary>
        /// DetectPlatform picks Small only for screen classes 9 and 10; stored values 0 to 2 are
        /// accepted.
        /// </summary>
        public enum BackgroundStyle2 { Large = 0, Small = 1 }

        // Stored values 0..2: the device names None and Full, the renderer Software, Auto and Hardware.
        public enum TransparencyLevel2 { None = 0, Software = 0, Full = 1, Auto = 1, Hardware = 2 }

        /// <summary>
        /// This action code is passed to SystemParametersInfo by DetectPlatform.
        /// </summary>
        public enum SystemParameterAction { GetOemInfo = 258 }

        // A cache limit or display density of 0xFFFF means the option is off.
        public enum Tag { None = 0xFFFF }

        // Keys of the editor rows. Toggle and text rows index ItemStates and ItemValues; a group is
        // its state at n, command at n+1 and arguments at n+2. Lower-case names are the edit
        // switches' names for the same rows.
        public enum SettingKey
        {
            /// <summary>
            /// Aliases share numbers, so a switch over this enum cannot list two names for one
            /// value as separate cases.
            /// </summary>
            UserName = 0, ServiceMode = 0, PasswordHint = 1, DisplayMode = 1, BackupPath = 2, LayoutStyle = 2,
            TemplateName = 3, TransparencyLevel = 3, WindowCaption = 4, ScreenWidth = 4, ExportFormat = 5, ThemeStyle = 5,
            ErrorMessage = 6, EntryCount = 6,
            ImportFormat = 7, PrinterName = 8, DatabaseName = 9, ArchiveFolder = 10, selftimerMode = 10,
            ThemeName = 11, CacheFolder = 12, TempFolder = 13, ReportTitle = 14, HeaderText = 15, FooterText = 16,
            LanguageCode = 17, ScreenHeight = 17, ProfileName = 18, OrientationMode = 18, TimeoutValue = 19, ShortcutMode = 19,
            LicenseKey = 20, snapVC = 20, ProxyPassword = 21, LogLevel = 22, IndexLimit = 22,
            ProxyAddress = 23, ProxyUser = 24, SmtpHost = 25, SyncInterval = 26, BrightnessLevel = 26,
            RetryPolicy = 27, BackgroundStyle = 27, SmtpSender = 28, VibrateLevel = 28, UpdateUrl = 29,
            HelpUrl = 30, diskIndex = 30, ContactPhone = 31, pdsIndex = 31,
            MenuLabel = 32, sortedFile = 33, sortedDir = 34, StatusText = 35, imageTableFile = 36, imageTableDir = 37,
            ImagePath = 38, parametorFile = 39, parametorDir = 40, FirstDialog = 41, FirstGroup = 42, paramFile = 42,
            ShortcutKey = 43, kadinstanceFile = 44, kadinstanceDir = 45, SecondDialog = 46, SecondGroup = 47, ocparamFile = 47,
            ToolTipText = 48, layoutFile = 49, layoutDir = 50, ThirdDialog = 51, ThirdGroup = 52, layoutparamFile = 52,
            IconName = 53, imageFile = 54, imageDir = 55, ViewMode = 56, fileFile = 57, fileDir = 58,
            FilterMode = 59, genericFile = 60, genericDir = 61, FontFamily = 62, allFile = 63, allDir = 64,
            ColorScheme = 65, modelFile = 66, modelDir = 67,
            // Rows of the entry list, the plan texts and the pattern; they index no array.
            SkinVisibility, dispCompOptVal = SkinVisibility, SkinAvailability, expCompOptVal = SkinAvailability,
            SkinCaption, auxiliaryDirection = SkinCaption, SkinLocation, meterAbbrOnOff = SkinLocation,
            SkinParameters, dispSS = SkinParameters, TraceFile, dispAv = TraceFile, PlanEntry, dispsnapCount = PlanEntry,
            /// <summary>
            /// Timeout and the members after it take consecutive values following StartDate, which
            /// is 75.
            /// </summary>
            StartDate, PatternVersion = StartDate, Timeout, SessionSample, WindowSample, ExtendedSample,
            cameraAfModeSelection, dispFinder, finderCompSel, expdButtons, previewPosType, expdCompSel, rawDeveloping,
            previewPosX, previewPosY, dispButtons, dispPIOButton, dispAeb, finderSize, finderPos, focalX, focalY,
            meterAF, meterEF, afInput, expdPosX, expdPosY, excpExpd, expdMeter, avCompDSPValSel, settingName,
            startSassistRemocon, dateTime, av, shootingMeasure, finderInfoShootingIso
        }
        #endregion
        #endregion
    }
}
