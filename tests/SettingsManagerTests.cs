using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dialogs;
using Microsoft.Win32;
using Xunit;
using static App.Tests.TestSupport;
using ItemState = Dialogs.SettingsManager.ItemState;

namespace App.Tests
{
    // SettingsManager keeps its settings in static fields.
    [Collection("Dialogs.SettingsManager statics")]
    public class SettingsManagerTests
    {
        // The companion window's own start: the key is "_18840_23930", which the registry rejects.
        static SettingsManager Start()
        {
            SettingsManager config = null;
            Assert.Equal("_21966", Answer(() => config = new SettingsManager("_23930", false)));
            return config;
        }

        static void InTempFolder(Action<string> test)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            try
            {
                SettingsManager.AppDirectory = dir;
                test(dir);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // Points the instance at a key the registry accepts (a private field, so by reflection).
        static void WithValidKey(SettingsManager config, Action<string> test)
        {
            string sub = @"Software\SettingsManagerTests" + Guid.NewGuid().ToString("N");
            typeof(SettingsManager).GetField("registryKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(config, @"HKEY_CURRENT_USER\" + sub);
            try { test(@"HKEY_CURRENT_USER\" + sub); }
            finally { Registry.CurrentUser.DeleteSubKeyTree(sub, false); }
        }

        static void Set(string key, string name, int value)
        {
            Registry.SetValue(key, name, value, RegistryValueKind.DWord);
        }

        [Fact]
        public void StartBuildsThePathsAndFallsBackToDefaultsWhenTheRegistryRejectsTheKey()
        {
            Array.Clear(SettingsManager.ItemValues, 0, SettingsManager.ItemValues.Length);
            Array.Clear(SettingsManager.ItemStates, 0, SettingsManager.ItemStates.Length);
            SettingsManager.ScreenWidth = 0;

            Start();

            string app = Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location) + "_18936";
            Assert.Equal(app, SettingsManager.AppDirectory);
            Assert.Equal(app + "_18942", SettingsManager.UserDirectory);
            Assert.Equal(app + "_18942_18958", SettingsManager.SkinFilePath);
            Assert.Equal(app + "_18992", SettingsManager.ImageDirectory);
            // Device fallback: no OEM string, so width 200, no transparency, large background.
            Assert.Equal(200, SettingsManager.ScreenWidth);
            Assert.Equal(SettingsManager.TransparencyLevel2.None, SettingsManager.TransparencyLevel);
            Assert.Equal(SettingsManager.BackgroundStyle2.Large, SettingsManager.BackgroundStyle);
            Assert.Equal(SettingsManager.SyncMode2.On, SettingsManager.SyncMode);
            Assert.Equal(SettingsManager.ServiceMode2.Disabled, SettingsManager.ServiceMode);
            Assert.Equal(SettingsManager.DisplayMode2.Default, SettingsManager.DisplayMode);
            Assert.Equal(new[] { 30, 50, 30, 0 }, new[] { SettingsManager.ScreenHeight, SettingsManager.VibrateLevel, SettingsManager.EntryCount, SettingsManager.IndexLimit });
            Assert.Equal(new[] { 30, 31, 33, 34, 36, 37, 39, 40, 42, 44, 45, 47, 49, 50, 52, 54, 55, 57, 58, 60, 61, 63, 64, 66, 67 },
                Enumerable.Range(0, 73).Where(i => SettingsManager.ItemValues[i] != null));
            Assert.Equal(SettingsManager.UserDirectory + "_23128", SettingsManager.ItemValues[30]);
            Assert.Equal(SettingsManager.ImageDirectory, SettingsManager.ItemValues[60]);
            Assert.Equal(new[] { 7, 8, 11, 13, 23, 25, 41, 46, 51 }, Enumerable.Range(0, 73).Where(i => SettingsManager.ItemStates[i] == ItemState.On));
        }

        [Fact]
        public void SaveReportsTheRejectedKeyAndResetRestoresTheDefaults()
        {
            SettingsManager config = Start();
            Assert.Equal("_23106", Answer(config.SaveSettings));

            SettingsManager.ScreenHeight = 7;
            SettingsManager.EntryCount = 3;
            SettingsManager.DisplayMode = SettingsManager.DisplayMode2.Document;
            SettingsManager.TransparencyLevel = SettingsManager.TransparencyLevel2.Hardware;
            SettingsManager.ItemStates[7] = ItemState.Off;
            SettingsManager.ItemStates[21] = ItemState.On;
            SettingsManager.ItemValues[42] = "x";
            Assert.Null(Answer(config.ResetDefaults));

            Assert.Equal(30, SettingsManager.ScreenHeight);
            Assert.Equal(30, SettingsManager.EntryCount);
            Assert.Equal(SettingsManager.DisplayMode2.Default, SettingsManager.DisplayMode);
            Assert.Equal(SettingsManager.TransparencyLevel2.None, SettingsManager.TransparencyLevel);
            Assert.Equal(ItemState.On, SettingsManager.ItemStates[7]);
            Assert.Equal(ItemState.Off, SettingsManager.ItemStates[21]);
            Assert.Equal("_23636", SettingsManager.ItemValues[42]);
        }

        [Fact]
        public void EntryListStartsWithTwoFixedEntriesAndIsSavedAndLoadedFromTheFile()
        {
            SettingsManager config = Start();
            InTempFolder(dir =>
            {
                SettingsManager.EntryCount = 4;
                config.BuildEntries(true);
                Assert.Equal(new[] { "_23782", "_23802", "_23912", "_23912" }, SettingsManager.Entries.Select(e => e.Caption));
                Assert.Equal(new[] { "_23792", "_23812", "_23918", "_23918" }, SettingsManager.Entries.Select(e => e.Location));
                Assert.Equal(new byte[] { 1, 1, 0, 0 }, SettingsManager.Entries.Select(e => (byte)e.Visibility));
                Assert.Equal(new byte[] { 0, 0, 1, 1 }, SettingsManager.Entries.Select(e => (byte)e.Availability));

                SettingsManager.Entries[2].Caption = "third";
                Assert.Null(Answer(config.SaveEntries));
                Assert.Equal(new[] { "_23822" }, Directory.GetFiles(dir).Select(Path.GetFileName));

                // The loader reads the list under its own name.
                File.Move(dir + "_23822", dir + "_23756");
                config.BuildEntries(true);
                Assert.Equal(new[] { "_23782", "_23802", "third", "_23912" }, SettingsManager.Entries.Select(e => e.Caption));
                config.BuildEntries(false);
                Assert.Equal("_23912", SettingsManager.Entries[2].Caption);
            });
        }

        [Fact]
        public void LoadAcceptsValuesInRangeAndWritesTheDefaultBackForOthers()
        {
            SettingsManager config = Start();
            WithValidKey(config, key =>
            {
                Set(key, "_21480", 50);
                Set(key, "_21754", 1);
                Set(key, "_21636", 201);
                Set(key, "_21882", 320);
                Registry.SetValue(key, "_20232", "");
                Assert.Null(Answer(config.LoadSettings));

                // The editor row offers screen height 1..50, so 50 stays.
                Assert.Equal(50, SettingsManager.ScreenHeight);
                Assert.Equal(30, SettingsManager.EntryCount);
                Assert.Equal(30, Registry.GetValue(key, "_21754", null));
                Assert.Equal(50, SettingsManager.VibrateLevel);
                // Width from the older name when the current one is absent, written under the new name.
                Assert.Equal(320, SettingsManager.ScreenWidth);
                Assert.Equal(320, Registry.GetValue(key, "_21908", null));
                Assert.Equal("_20232", SettingsManager.ItemValues[33]);
                Assert.Equal("_20232", Registry.GetValue(key, "_20210", null));

                Set(key, "_21480", 51);
                Assert.Null(Answer(config.LoadSettings));
                Assert.Equal(30, SettingsManager.ScreenHeight);
            });
        }

        [Fact]
        public void PackedFlagsLoadWithTheirInvertedTwinsAndSaveBackTheSameBits()
        {
            SettingsManager config = Start();
            WithValidKey(config, key =>
            {
                Set(key, "_19980", 1 | 2048);
                Set(key, "_21182", 1 | 32 | 512 | 1024 | 4096 | 16384);
                Assert.Null(Answer(config.LoadSettings));

                // Set bits 512, 1024, 4096 (items 11, 14, 23) and 2048 (item 51) mean Off, clear 4096
                // (item 46) means On; item 41 is inverted too while the service is off and sync on.
                Assert.Equal(new[] { 7, 21, 32, 41, 46 }, Enumerable.Range(0, 73).Where(i => SettingsManager.ItemStates[i] == ItemState.On));

                Assert.Null(Answer(config.SaveSettings));
                Assert.Equal(1 | 2048, Registry.GetValue(key, "_22060", null));
                // Bit 32 is always written clear.
                Assert.Equal(1 | 512 | 1024 | 4096 | 16384, Registry.GetValue(key, "_23060", null));

                // With the service enabled, item 41 is stored plain and item 21 is forced off.
                SettingsManager.ServiceMode = SettingsManager.ServiceMode2.Enabled;
                Assert.Null(Answer(config.SaveSettings));
                Assert.Equal(ItemState.Off, SettingsManager.ItemStates[21]);
                Assert.Equal(1 | 1024 | 2048, Registry.GetValue(key, "_22060", null));
                Assert.Equal(1 | 512 | 1024 | 4096, Registry.GetValue(key, "_23060", null));
            });
        }

        [Fact]
        public void AbsentPackedFlagsFallBackToTheOlderPerItemValuesWithoutWritingThem()
        {
            SettingsManager config = Start();
            WithValidKey(config, key =>
            {
                Set(key, "_21182", 0x0FFFFFFF);
                Set(key, "_21198", 1);
                Set(key, "_21222", 7);
                Assert.Null(Answer(config.LoadSettings));

                // Item 12 takes its stored 1; item 13's 7 is out of range and gives its default On.
                Assert.Equal(ItemState.On, SettingsManager.ItemStates[12]);
                Assert.Equal(ItemState.On, SettingsManager.ItemStates[13]);
                Assert.Equal(ItemState.On, SettingsManager.ItemStates[7]);
                Assert.Equal(ItemState.Off, SettingsManager.ItemStates[9]);
                Assert.Equal(7, Registry.GetValue(key, "_21222", null));
                Assert.Null(Registry.GetValue(key, "_21250", null));
                // Without the first packed field, item 41 is On while the service is off and sync on.
                Assert.Equal(ItemState.On, SettingsManager.ItemStates[41]);
            });
        }

        [Fact]
        public void DocumentModeLoadsTheTextDocumentsBesideTheProgramOrFallsBackToDefault()
        {
            // The documents are read from beside the program's folder, so they go there for the test.
            string bin = Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location);
            string xml = "<root><_15232><_15262>Ver</_15262></_15232>";
            foreach (int tag in new[] { 15376, 15446, 16076, 16178, 16240, 16544, 16684, 16938, 17144, 18782 })
            {
                xml += "<_" + tag + "/>";
            }
            SettingsManager config = Start();
            WithValidKey(config, key =>
            {
                try
                {
                    Set(key, "_21394", 2);
                    Assert.Equal("_19440", Answer(config.LoadSettings));
                    Assert.Equal(SettingsManager.DisplayMode2.Default, SettingsManager.DisplayMode);

                    File.WriteAllText(bin + "_19364", "<root/>");
                    File.WriteAllText(bin + "_19454", xml + "</root>");
                    Assert.Null(Answer(config.LoadSettings));
                    Assert.Equal(SettingsManager.DisplayMode2.Document, SettingsManager.DisplayMode);
                    Assert.True(new Dialogs.SettingsLoader().LoadSettings());
                    Assert.Equal("Ver", Dialogs.SettingsLoader.VersionText);
                }
                finally
                {
                    File.Delete(bin + "_19364");
                    File.Delete(bin + "_19454");
                    DocumentCache.ReleaseDocument();
                    SettingsManager.DisplayMode = SettingsManager.DisplayMode2.Default;
                }
            });
        }

        [Fact]
        public void SavedEntryListHasTheBinaryFormatThatLoadReadsBackCappedAndPadded()
        {
            SettingsManager config = Start();
            InTempFolder(dir =>
            {
                SettingsManager.Entries.Clear();
                for (int i = 0; i < 3; i++)
                {
                    SettingsManager.Entries.Add(new SettingsManager.SkinEntry());
                }
                SettingsManager.Entries[0].Visibility = ItemState.On;
                SettingsManager.Entries[0].Caption = "  one";
                SettingsManager.Entries[0].Location = "a_23860b_23700c";
                SettingsManager.Entries[0].Parameters = "p_23866q_23712r";
                SettingsManager.Entries[1].Caption = "";
                SettingsManager.Entries[1].Location = "";
                SettingsManager.Entries[1].Parameters = "";
                Assert.Null(Answer(config.SaveEntries));

                string path = dir + "_23822";
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    Assert.Equal(3, reader.ReadUInt16());
                    Assert.Equal(new byte[] { 1, 1 }, reader.ReadBytes(2));
                    Assert.Equal(new[] { "one", "ab_23700c", "pq_23712r" }, new[] { reader.ReadString(), reader.ReadString(), reader.ReadString() });
                }

                SettingsManager.Entries.Clear();
                SettingsManager.EntryCount = 5;
                config.LoadEntries(path, true);
                Assert.Equal(new[] { "one", "_23688", "_23912", "_23912", "_23912" }, SettingsManager.Entries.Select(e => e.Caption));
                Assert.Equal(new[] { "abc", "_23694", "_23918" }, SettingsManager.Entries.Take(3).Select(e => e.Location));
                Assert.Equal(new[] { "pqr", "_23706", "_23924" }, SettingsManager.Entries.Take(3).Select(e => e.Parameters));
                Assert.Equal(ItemState.On, SettingsManager.Entries[0].Visibility);

                SettingsManager.Entries.Clear();
                SettingsManager.EntryCount = 2;
                config.LoadEntries(path, true);
                Assert.Equal(new[] { "one", "_23688" }, SettingsManager.Entries.Select(e => e.Caption));
            });
        }
    }
}
