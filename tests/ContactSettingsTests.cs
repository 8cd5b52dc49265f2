using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static App.Tests.TestSupport;
using Toggle = App.ContactSettings.Toggle;

namespace App.Tests
{
    // ContactSettings, the recent lists and the kana tables live in static fields, and the registry
    // stand-in keeps its values for the whole process.
    [Collection("App.ContactSettings statics")]
    public class ContactSettingsTests
    {
        static void InTempFolder(Action<string> test)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            string saved = ContactSettings.AppDirectory;
            try
            {
                ContactSettings.AppDirectory = dir;
                test(dir);
            }
            finally
            {
                ContactSettings.AppDirectory = saved;
                Directory.Delete(dir, true);
            }
        }

        static int? GetDword(string name)
        {
            int value, length = 4;
            return ContactSettings.RegQueryValueEx(SettingsKey(), name, IntPtr.Zero, IntPtr.Zero, out value, ref length) == 0 ? value : (int?)null;
        }

        static void Clear(params string[] names)
        {
            foreach (string name in names)
            {
                ContactSettings.RegDeleteValue(SettingsKey(), name);
            }
        }

        [Fact]
        public void SettingsLoadThroughTheRegistryWithDefaultsAndTheDeviceFallback()
        {
            Clear("_27052", "_27076", "_27452", "_28480", "_28604", "_28698", "_28760", "_28818", "_28878", "_29006");
            SetDword("_28900", 12);

            ContactSettings settings = new ContactSettings("App", false);

            // The stand-in has no OEM info, so the unknown-device defaults apply.
            Assert.Equal(ContactSettings.DisplayMode.Standard, ContactSettings.DisplayModeSetting);
            Assert.Equal(ContactSettings.StateFlag.Active, ContactSettings.StateSetting);
            Assert.Equal(ContactSettings.SearchScope.Default, ContactSettings.SearchScopeSetting);
            Assert.Equal(200, ContactSettings.ThumbnailWidth);
            Assert.Equal(ContactSettings.PanelKind.Standard, ContactSettings.PanelKindSetting);
            Assert.Equal("_28528", ContactSettings.StatusText);
            Assert.Equal(30, ContactSettings.MaxEntryCount);
            Assert.Equal(30, ContactSettings.RetryCount);
            Assert.Equal(50, ContactSettings.ImageOpacity);
            Assert.Equal(1, (int)ContactSettings.TimeFormatSetting);
            Assert.Equal(12, ContactSettings.ScrollStep);
            Assert.Equal("_26918", ContactSettings.PrimaryNumber);
            Assert.Equal(ContactSettings.DataDirectory + "_27096", ContactSettings.SkinsDirectory);
            Assert.Equal(Path.GetDirectoryName(ContactSettings.SkinsDirectory) + "_27118", ContactSettings.SkinsFilePath);
            // Defaults are written back; the legacy width is read without write-back and stored under its new name.
            Assert.Equal(30, GetDword("_28604"));
            Assert.Equal(200, GetDword("_29032"));
            Assert.Null(GetDword("_29006"));
        }

        [Fact]
        public void ValuesOutsideTheirRangeTakeTheDefaultAndValidOnesAreKept()
        {
            SetDword("_28604", 50);   // RetryCount 1..49
            SetDword("_28760", 200);  // ImageOpacity 0..200
            SetDword("_28878", 1);    // MaxEntryCount 2..100
            SetDword("_27052", 1);    // DisplayMode 0..1
            // A text of 300 characters (600 bytes) is read whole.
            byte[] folder = System.Text.Encoding.Unicode.GetBytes(new string('\u3042', 300));
            ContactSettings.RegSetValueEx(SettingsKey(), "_27148", 0, 1, folder, folder.Length);

            new ContactSettings("App", false);

            Assert.Equal(30, ContactSettings.RetryCount);
            Assert.Equal(30, GetDword("_28604"));
            Assert.Equal(200, ContactSettings.ImageOpacity);
            Assert.Equal(30, ContactSettings.MaxEntryCount);
            Assert.Equal(ContactSettings.DisplayMode.Extended, ContactSettings.DisplayModeSetting);
            Assert.Equal(new string('\u3042', 300), ContactSettings.StartupDirectory);
            Clear("_27052", "_27148");
        }

        [Fact]
        public void AMissingSkinsFileFallsBackToTheDataFolderWithAMessage()
        {
            // The stored skins folder points where no skins file is.
            byte[] missing = System.Text.Encoding.Unicode.GetBytes(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "skins") + "\0");
            ContactSettings.RegSetValueEx(SettingsKey(), "_27076", 0, 1, missing, missing.Length);
            ContactSettings settings = null;

            Assert.Equal("_26476", Answer(() => settings = new ContactSettings("App", true)));
            Clear("_27076");
            Assert.Equal(ContactSettings.DataDirectory + "_26308", ContactSettings.SkinsDirectory);
            Assert.Equal(ContactSettings.DataDirectory + "_26330", ContactSettings.SkinsFilePath);
        }

        [Fact]
        public void OptionFlagsAreMigratedFromTheOldValuesAndInvertedTwinsReadAClearedBitAsOn()
        {
            Clear("_27198", "_29066", "_27052");
            SetDword("_27222", 1);   // secondary 1, default Off
            SetDword("_27244", 7);   // secondary 2: not 0/1, so the default
            SetDword("_29082", 0);   // primary 1, default On
            SetDword("_29140", 1);   // primary 4, default Off

            new ContactSettings("App", false);

            Assert.Equal(Toggle.On, ContactSettings.GetSecondaryFlag1());
            Assert.Equal(Toggle.Off, ContactSettings.GetSecondaryFlag2());
            Assert.Equal(Toggle.Off, ContactSettings.GetPrimaryFlag1());
            Assert.Equal(Toggle.On, ContactSettings.GetPrimaryFlag2());
            Assert.Equal(Toggle.On, ContactSettings.GetPrimaryFlag4());
            Assert.Equal(Toggle.On, ContactSettings.GetPrimaryFlag16());
            // The old per-option values are retired.
            Assert.Null(GetDword("_27222"));
            Assert.Null(GetDword("_29082"));

            // Inverted twins: a cleared bit reads On, and the setters keep the meaning.
            Assert.Equal(Toggle.On, ContactSettings.GetSecondaryFlag2048());
            Assert.Equal(Toggle.On, ContactSettings.GetPrimaryFlag512());
            ContactSettings.SetSecondaryFlag2048(Toggle.Off);
            Assert.Equal(Toggle.Off, ContactSettings.GetSecondaryFlag2048());
            Assert.Equal(Toggle.On, ContactSettings.GetSecondaryFlag4096());

            // Bit 1024 was stored cleared: On in Standard mode, Off once the mode is Extended.
            Assert.Equal(Toggle.On, ContactSettings.GetSecondaryFlag1024());
            ContactSettings.DisplayModeSetting = ContactSettings.DisplayMode.Extended;
            Assert.Equal(Toggle.Off, ContactSettings.GetSecondaryFlag1024());
            ContactSettings.SetSecondaryFlag1024(Toggle.On);
            Assert.Equal(Toggle.On, ContactSettings.GetSecondaryFlag1024());
            ContactSettings.DisplayModeSetting = ContactSettings.DisplayMode.Standard;
            Assert.Equal(Toggle.Off, ContactSettings.GetSecondaryFlag1024());
        }

        [Fact]
        public void DiallingPrefixesComeFromTheListFileUpToTheCapOrFromTwoBuiltInEntries()
        {
            ContactSettings settings = new ContactSettings("App", false);
            InTempFolder(dir =>
            {
                settings.BuildSkinEntries();
                Assert.Equal(new[] { "_30006/_30016", "_30026/_30036" }, ContactSettings.SkinEntries.ConvertAll(e => e.Title + "/" + e.Path).ToArray());
                Assert.True(ContactSettings.SkinEntries.TrueForAll(e => e.IsDefault == Toggle.On && e.IsHidden == Toggle.Off));

                using (BinaryWriter writer = new BinaryWriter(File.Create(dir + "_29980")))
                {
                    writer.Write((ushort)3);
                    foreach (string title in new[] { "Home", "", "Third" })
                    {
                        writer.Write((byte)1);
                        writer.Write((byte)0);
                        writer.Write(title);
                        writer.Write(title.Length > 0 ? "0049" : "");
                        writer.Write("");
                    }
                }
                ContactSettings.MaxEntryCount = 2;
                settings.BuildSkinEntries();
                Assert.Equal(new[] { "Home/0049/_29968", "_29950/_29956/_29968" }, ContactSettings.SkinEntries.ConvertAll(e => e.Title + "/" + e.Path + "/" + e.Description).ToArray());
            });
        }

        static void WriteOldEntry(BinaryWriter writer, RecentEntry.EntryKind kind, string target, string location, int useCount)
        {
            writer.Write((byte)kind);
            writer.Write(new DateTime(2020, 5, 1, 10, 30, 0).Ticks);
            writer.Write(target);
            writer.Write(location);
            writer.Write("args");
            writer.Write("name");
            writer.Write("note");
            writer.Write(useCount);
        }

        static void ResetLists(byte cap)
        {
            ContactSettings.ImageOpacity = cap;
            ContactSettings.RetryCount = 30;
            Indexer.HistoryEntries.Clear();
            Indexer.Archive.Clear();
        }

        [Fact]
        public void RecentListsMigrateTheOldFileThenRecordCacheSaveAndLoadBack()
        {
            InTempFolder(dir =>
            {
                ResetLists(50);
                using (BinaryWriter writer = new BinaryWriter(File.Create(dir + "recent_apps.dat")))
                {
                    writer.Write((ushort)2);
                    WriteOldEntry(writer, RecentEntry.EntryKind.Program, "Notes", "\\Windows\\notes.exe", 0);
                    WriteOldEntry(writer, RecentEntry.EntryKind.Call, "Anna", "M, 555 1234", 7);
                }

                RecentEntry.LoadEntries(Indexer.HistoryEntries, Indexer.Archive);
                Assert.Equal(RecentEntry.EntryKind.Program, Assert.Single(Indexer.HistoryEntries).Kind);
                RecentEntry cached = Assert.Single(Indexer.Archive);
                Assert.Equal(new[] { "5551234", "M", "555 1234" }, new[] { cached.Location, cached.Label, cached.DisplayName });
                Assert.Equal(0, Indexer.Index["5551234"]);

                RecentEntry.AddAppEntry(RecentEntry.EntryKind.Sms, 3, 1, "", "Ben", "Mobile", "555 9876", "", "Ben B");
                RecentEntry.AddCacheEntry(9, 2, "", "Carl", "", "555 4321", "", "Carl C", RecentEntry.Category.Custom);

                ResetLists(50);
                RecentEntry.LoadEntries(Indexer.HistoryEntries, Indexer.Archive);
                Assert.Equal(new[] { "Sms 5559876 M", "Program \\Windows\\notes.exe " }, Indexer.HistoryEntries.ConvertAll(e => e.Kind + " " + e.Location + " " + e.Label).ToArray());
                Assert.Equal(new[] { "5554321", "5551234" }, Indexer.Archive.ConvertAll(e => e.Location).ToArray());
                Assert.Equal(RecentEntry.Category.Custom, Indexer.Archive[0].Origin);
            });
        }

        [Fact]
        public void RecentListsAreCappedDeduplicatedAndTrimmed()
        {
            InTempFolder(dir =>
            {
                ResetLists(2);
                ContactSettings.RetryCount = 5;
                RecentEntry.AddAppEntry(RecentEntry.EntryKind.Program, 0, -1, "", "first", "", "", "a", "A");
                RecentEntry.AddAppEntry(RecentEntry.EntryKind.Program, 0, -1, "", "second", "", "", "b", "B");
                RecentEntry.AddAppEntry(RecentEntry.EntryKind.Program, 0, -1, "", "again", "", "", "a", "A");
                Assert.Equal(new[] { "again", "secon" }, Indexer.HistoryEntries.ConvertAll(e => e.Target).ToArray());
                RecentEntry.AddAppEntry(RecentEntry.EntryKind.Folder, 0, -1, "", "third", "", "", "c", "C");
                Assert.Equal(new[] { "third", "again" }, Indexer.HistoryEntries.ConvertAll(e => e.Target).ToArray());

                // Cacheable kinds are unique by their normalised location.
                RecentEntry.AddCacheEntry(1, 0, "", "x", "", "555 1", "", "", RecentEntry.Category.Custom);
                RecentEntry.AddCacheEntry(2, 0, "", "y", "", "5551", "", "", RecentEntry.Category.Custom);
                Assert.Equal(2, Assert.Single(Indexer.Archive).UseCount);

                // A zero limit disables the list: nothing is added, and saving empties it.
                ContactSettings.ImageOpacity = 0;
                RecentEntry.AddAppEntry(RecentEntry.EntryKind.Program, 0, -1, "", "none", "", "", "d", "D");
                Assert.Empty(Indexer.HistoryEntries);
            });
        }

        [Fact]
        public void BrokenEntriesAreLeftOutOfTheSavedListAndItsCount()
        {
            InTempFolder(dir =>
            {
                ResetLists(50);
                RecentEntry.AddCacheEntry(1, 0, "", "", "", "111", "", "", RecentEntry.Category.Custom);
                RecentEntry.AddCacheEntry(2, 0, "", "", "", "222", "", "", RecentEntry.Category.Custom);
                Indexer.Archive[0].IsBroken = true;
                RecentEntry.SaveCache();
                RecentEntry.SaveApps();

                ResetLists(50);
                Assert.Null(Answer(() => RecentEntry.LoadEntries(Indexer.HistoryEntries, Indexer.Archive)));
                Assert.Equal("111", Assert.Single(Indexer.Archive).Location);
            });
        }

        [Fact]
        public void KanaAndLatinIndexesGroupCharactersUnderTheirHeads()
        {
            ContactSettings.PanelKind saved = ContactSettings.PanelKindSetting;
            try
            {
                ContactSettings.PanelKindSetting = ContactSettings.PanelKind.Kana;
                KanaConverter.LoadAllMappings();
                Assert.Equal('つ', KanaConverter.LookupSecondary('ッ'));
                Assert.Equal('つ', KanaConverter.LookupSecondary('っ'));
                Assert.Equal('た', KanaConverter.LookupPrimary('つ'));
                Assert.Equal('き', KanaConverter.LookupSecondary('ギ'));
                Assert.Equal('か', KanaConverter.LookupPrimary('き'));
                Assert.Equal('か', KanaConverter.LookupSecondary('ｶ'));
                Assert.Equal('1', KanaConverter.LookupSecondary('７'));
                Assert.Equal('A', KanaConverter.LookupPrimary('q'));

                ContactSettings.PanelKindSetting = ContactSettings.PanelKind.Latin;
                KanaConverter.LoadAllMappings();
                Assert.Equal('E', KanaConverter.LookupSecondary('é'));
                Assert.Equal('Q', KanaConverter.LookupPrimary('q'));
                Assert.Equal(SettingsLoader.AltSeparatorChar, KanaConverter.LookupSecondary('か'));
            }
            finally
            {
                ContactSettings.PanelKindSetting = saved;
            }
        }
    }
}
