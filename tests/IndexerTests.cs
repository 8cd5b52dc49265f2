using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Dialogs;
using Xunit;
using Kind = App.Indexer.Kind;

namespace App.Tests
{
    // Indexer keeps its lists and scroll state in static fields.
    [Collection("App.Indexer statics")]
    public class IndexerTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public IndexerTests()
        {
            Directory.CreateDirectory(folder);
            ContactSettings.AppDirectory = folder + Path.DirectorySeparatorChar;
            ContactSettings.RetryCount = 30;
            ContactSettings.ImageOpacity = 50;
            PhoneStatusWindow.ContactsFile = Path.Combine(folder, "contacts.txt");
            PhoneStatusWindow.CallsFile = Path.Combine(folder, "calls.txt");
            PhoneStatusWindow.Contacts = new List<PhoneStatusWindow.Contact>();
            SettingsLoader.Items = new string[] { "M", "H", "W" };
            SettingsLoader.SeparatorChar = '#';
            SettingsLoader.AltSeparatorChar = '?';
            Indexer.Clauses.Clear(); Indexer.Lookups.Clear(); Indexer.Groups.Clear(); Indexer.Nodes.Clear();
            Indexer.Ranges.Clear(); Indexer.Gaps.Clear(); Indexer.Slots.Clear(); Indexer.Entries.Clear();
            Indexer.HistoryEntries.Clear(); Indexer.Records.Clear(); Indexer.Archive.Clear(); Indexer.Index.Clear();
            Indexer.Current = null;
            Indexer.Stamps = null;
            foreach (int[] values in new int[][] { Indexer.Values, Indexer.Limits, Indexer.Offsets, Indexer.Spans, Indexer.Flags, Indexer.Tops, Indexer.Scrolls })
                Array.Clear(values, 0, values.Length);
            for (int i = 0; i <= (int)Kind.Slots; i++)
                Indexer.Sizes[i] = 20;
            Indexer.Sizes[(int)Kind.Header] = 10;
            Indexer.Visible = 100;
            Indexer.CurrentSlot = Kind.Lookups;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        static object Run(object target, string name, params object[] args)
        {
            return typeof(Indexer).GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        static SortKey Key(string primary, int revision)
        {
            SortKey key = new SortKey();
            key.PrimaryKey = primary;
            key.SecondaryKey = primary;
            key.Revision = revision;
            return key;
        }

        static void Letters(ContactSettings.PanelKind kind, params string[] keys)
        {
            ContactSettings.PanelKindSetting = kind;
            KanaConverter.LoadAllMappings();
            for (int i = 0; i < keys.Length; i++)
                Indexer.Clauses.Add(Key(keys[i], 100 + i));
        }

        static string Labels()
        {
            StringBuilder text = new StringBuilder();
            foreach (RankedItem item in Indexer.Lookups)
                text.Append(item.Owner == RecentEntry.EntryKind.Standard ? "[" + item.Label + "] " : Indexer.Clauses[item.Index].PrimaryKey + " ");
            return text.ToString().Trim();
        }

        // --- contact index ---

        [Fact]
        public void ContactsOfTheStoreAreKeyedSortedAndGrouped()
        {
            SettingsLoader.LastNameTemplate = "_24726"; SettingsLoader.FirstNameTemplate = "_24734"; SettingsLoader.NameTemplate = "_24790 _24766"; SettingsLoader.xo = "_24826";
            SettingsLoader.IsEnabledFlag = false;
            File.WriteAllText(PhoneStatusWindow.ContactsFile, "101|GeneralField6=Taro|GeneralField8=Yamada|GeneralField11=Acme\n102|GeneralField6=John|GeneralField8=Smith|GeneralField9=Smith [brown]\n103|GeneralField8=abe\n");
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            Letters(ContactSettings.PanelKind.Latin);
            Indexer indexer = new Indexer();
            indexer.LoadContacts();
            indexer.BuildLookups(0);
            Assert.Equal("[A] abe [B] brown [Y] Yamada Taro", Labels());
            Assert.Equal(new string[] { "abe", "Smith John", "Yamada Taro" }, Indexer.Clauses.ConvertAll(k => k.SecondaryKey).ToArray());
            Assert.Equal("Acme", Indexer.Clauses[2].TertiaryKey);
            Assert.Equal(5, indexer.IndexOfLink(101));
        }

        [Fact]
        public void BracketInFileAsGivesTheSortKeyOnlyWhenAsked()
        {
            SettingsLoader.LastNameTemplate = "_24726"; SettingsLoader.FirstNameTemplate = "_24734"; SettingsLoader.NameTemplate = "_24790 _24766"; SettingsLoader.xo = "_24826";
            SettingsLoader.IsEnabledFlag = false;
            PhoneStatusWindow.ContactGeneralInfo info = new PhoneStatusWindow.ContactGeneralInfo();
            info.GeneralField6 = "Taro"; info.GeneralField8 = "Yamada"; info.GeneralField9 = "Yamada [yamada]";
            SortKey asked = (SortKey)Run(new Indexer(), "BuildSortKey", info, true, false, true, null);
            SortKey plain = (SortKey)Run(new Indexer(), "BuildSortKey", info, true, false, false, null);
            Assert.Equal("yamada", asked.PrimaryKey);
            Assert.Equal("Yamada Taro", asked.SecondaryKey);
            Assert.Equal("Yamada Taro", plain.PrimaryKey);
        }

        [Fact]
        public void DecodeGroupsContactsUnderLetterHeaders()
        {
            Letters(ContactSettings.PanelKind.Latin, "Abe", "adams", "Baker", "Ito");
            Assert.Equal(0, new Indexer().BuildLookups(0));
            Assert.Equal("[A] Abe adams [B] Baker [I] Ito", Labels());
            Assert.Equal(new int[] { 0, 3, 5 }, Indexer.Groups.ConvertAll(g => g.Index).ToArray());
            Assert.Equal(3 * 10 + 4 * 20, Indexer.Values[(int)Kind.Lookups]);
        }

        [Fact]
        public void DecodeShowsOnlyTheChosenCategory()
        {
            Letters(ContactSettings.PanelKind.Latin, "Abe", "adams", "Baker");
            Indexer indexer = new Indexer();
            Indexer.Nodes.Add(new TextItem(true)); Indexer.Nodes.Add(new TextItem(true));
            Run(indexer, "AddClauseText", 0, "Work");
            Run(indexer, "AddClauseText", 2, "Work");
            Assert.Equal(2, Indexer.Nodes[2].Codes[0]);
            Assert.Equal(2, indexer.BuildLookups(2));
            Assert.Equal("[A] Abe [B] Baker", Labels());
            Assert.Equal(0, indexer.BuildLookups(3));
        }

        [Fact]
        public void KanaHeadersFoldVoicedKanaAndGroupsFollowTheRow()
        {
            Letters(ContactSettings.PanelKind.Kana, "あべ", "いとう", "かとう", "がもう");
            new Indexer().BuildLookups(0);
            Assert.Equal("[あ] あべ [い] いとう [か] かとう がもう", Labels());
            Assert.Equal(2, Indexer.Groups.Count);
            Assert.Equal(new short[] { 2 }, Indexer.Groups[0].Codes.ToArray());
            Assert.Equal('か', Indexer.Groups[1].Separator);
        }

        [Fact]
        public void LatinKeysOutsideTheAlphabetGoUnderTheSeparator()
        {
            Letters(ContactSettings.PanelKind.Latin, "1st", "Abe");
            new Indexer().BuildLookups(0);
            Assert.Equal("[#] 1st [A] Abe", Labels());
        }

        [Fact]
        public void RenderFillsTheSecondLine()
        {
            SettingsLoader.SecondLineTemplate = "_25074 (_25086)"; SettingsLoader.TertiaryTemplate = "_25042"; SettingsLoader.DescriptionTemplate = "_25050";
            SortKey key = Key("Abe", 1);
            key.TertiaryKey = "Acme"; key.Description = "Sales"; key.Owner = ""; key.Tag = "";
            Assert.Equal("Acme (Sales)", Indexer.Render(key, ""));
            key.TertiaryKey = ""; key.Description = "";
            Assert.Equal("", Indexer.Render(key, ""));
        }

        // --- rows, hit-test, scrolling ---

        [Fact]
        public void RowOfAContactAndHitTestFollowTheScroll()
        {
            Letters(ContactSettings.PanelKind.Latin, "Abe", "adams", "Baker");
            Indexer indexer = new Indexer();
            indexer.BuildLookups(0);
            Assert.Equal(4, indexer.IndexOfLink(102));
            Assert.Equal(-1, indexer.IndexOfLink(7));
            Assert.Equal(4, indexer.Locate(0, 65));
            Assert.True(Indexer.Lookups[4].IsActive);
            Assert.Equal(-1, indexer.Locate(0, 55));
            Indexer.Scrolls[(int)Kind.Lookups] = -20;
            Assert.Equal(4, indexer.Locate(0, 45));
        }

        [Fact]
        public void DragStopsAtTheLimitAndBouncesBack()
        {
            Letters(ContactSettings.PanelKind.Latin, "Abe", "adams", "Baker", "Ito");
            Indexer indexer = new Indexer();
            indexer.BuildLookups(0);
            indexer.elapsed = 200000000L;
            indexer.Record(0, 100);
            Assert.Equal(-20, indexer.Advance(0, 80));
            indexer.Advance(0, -1000);
            Assert.Equal(-50, Indexer.ReadIndex());
            indexer.ResetRatio();
            indexer.UpdateProgress();
            indexer.UpdateProgress();
            Assert.Equal(-30, Indexer.ReadIndex());
            Assert.Equal(0f, indexer.Ratio);
        }

        [Fact]
        public void ScrollBoundsPerKind()
        {
            Indexer.Values[(int)Kind.Gaps] = 50;
            Indexer.UpdateState(Kind.History);
            Assert.Equal(-20, Indexer.Limits[(int)Kind.Gaps]);
            Assert.Equal(0, Indexer.Offsets[(int)Kind.Gaps]);
            Indexer.Values[(int)Kind.Slots] = 500;
            Indexer.UpdateState(Kind.Calls);
            Assert.Equal(-440, Indexer.Limits[(int)Kind.Slots]);
            Assert.Equal(-420, Indexer.Offsets[(int)Kind.Slots]);
            new Indexer().SetThreshold(300);
            Indexer.UpdateState(Kind.Layout);
            Assert.Equal(-295, Indexer.Limits[(int)Kind.Entries]);
            Assert.Equal(-200, Indexer.Offsets[(int)Kind.Entries]);
            Assert.Equal(100, Indexer.Spans[(int)Kind.Entries]);
        }

        [Fact]
        public void OnlyListKindsFling()
        {
            foreach (Kind kind in new Kind[] { Kind.Lookups, Kind.Alpha })
            {
                Indexer.CurrentSlot = kind;
                Indexer indexer = new Indexer();
                indexer.divisor = 2;
                indexer.elapsed = 20000L;
                indexer.Record(0, 0);
                indexer.Advance(0, 20);
                indexer.FlushPending();
                Assert.Equal(kind == Kind.Lookups ? 15f : 0f, indexer.Ratio);
            }
        }

        // --- caller ID, call log, history ---

        void Contacts()
        {
            File.WriteAllText(PhoneStatusWindow.ContactsFile, "101|Number0=09012345678\n102|Number2=03-1234-5678\n");
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            SortKey key = Key("Yamada Taro", 101);
            Indexer.Clauses.Add(key);
            Indexer.Clauses.Add(Key("Ito", 102));
        }

        [Fact]
        public void CallerIdFindsTheContactAndCachesTheNumber()
        {
            Contacts();
            RecentEntry row = new RecentEntry();
            Assert.True(Indexer.TryReadEntry("+819012345678", row));
            Assert.Equal("M", row.Label);
            Assert.Equal("09012345678", row.DisplayName);
            Assert.Equal(101, Indexer.Archive[0].UseCount);
            Assert.Equal(0, Indexer.Archive[0].Position);
            Assert.Equal(0, Indexer.Index["+819012345678"]);
        }

        // Two cached numbers of Yamada that read the same; the number moves to a new contact, Aoki,
        // and both cache entries follow it to Aoki's row.
        [Fact]
        public void CachedNumbersFollowTheirNumberToAnotherContact()
        {
            Contacts();
            Assert.True(Indexer.TryReadEntry("+819012345678", new RecentEntry()));
            Assert.True(Indexer.TryReadEntry("09012345678", new RecentEntry()));
            File.WriteAllText(PhoneStatusWindow.ContactsFile, "101|GeneralField6=Taro\n102|Number2=03-1234-5678\n103|Number0=09012345678\n");
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            Indexer.Clauses.Insert(0, Key("Aoki", 103));
            for (int i = 0; i < 3; i++)
                Indexer.Clauses[i].Priority = new[] { 2, 0, 1 }[i];
            Run(new Indexer(), "ShiftEntryIndex", 0, 0, true);
            Assert.Equal(new[] { "103 0", "103 0" }, Indexer.Archive.ConvertAll(e => e.UseCount + " " + e.Position).ToArray());
        }

        [Fact]
        public void StoredNumberMustAppearInTheDialledNumber()
        {
            Contacts();
            RecentEntry row = new RecentEntry();
            row.Label = "x";
            Assert.False(Indexer.TryReadEntry("0312345678", row));
            Assert.Equal(-1, row.Position);
            Assert.Equal("", row.Label);
            Assert.False(Indexer.TryReadEntry("0999999999", row));
            Assert.Empty(Indexer.Archive);
        }

        [Fact]
        public void CallLogListHasDayHeadersAndContactNames()
        {
            Contacts();
            DateTime today = DateTime.Today.AddHours(9);
            File.WriteAllLines(PhoneStatusWindow.CallsFile, new string[] {
                today.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss") + "|" + today.AddDays(-1).AddMinutes(2).ToString("yyyy-MM-dd HH:mm:ss") + "|0999999999",
                today.ToString("yyyy-MM-dd HH:mm:ss") + "|" + today.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss") + "|0555" + new string('7', 28),
                today.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss") + "|" + today.AddHours(1).AddMinutes(5).ToString("yyyy-MM-dd HH:mm:ss") + "|+81 90 1234 5678" });
            Indexer.Process(ContactSettings.DisplayMode.Standard);
            // New rows find their contacts.
            Indexer.Apply(true, true);
            Assert.Equal(new RecentEntry.EntryKind[] { RecentEntry.EntryKind.Header, RecentEntry.EntryKind.Call, RecentEntry.EntryKind.Call, RecentEntry.EntryKind.Header, RecentEntry.EntryKind.Call },
                Indexer.Slots.ConvertAll(s => s.Owner).ToArray());
            Assert.Equal(new int[] { 0, 0, 1, 2, 2 }, Indexer.Slots.ConvertAll(s => s.Index).ToArray());
            Assert.Equal("Yamada Taro", Indexer.Slots[1].Text);
            // An over-long number keeps its first RetryCount (30) characters.
            Assert.Equal("0555" + new string('7', 26), Indexer.Slots[2].Text);
            Assert.Equal(0, Indexer.Index["+819012345678"]);
            // A call that leaves the log takes its row along; the rows below follow it.
            Indexer.AdvanceSlots(2);
            Assert.Equal(new int[] { 0, 0, 1, 1 }, Indexer.Slots.ConvertAll(s => s.Index).ToArray());
            // A call that arrives later finds its contact on the next refresh.
            File.AppendAllText(PhoneStatusWindow.CallsFile, "\n" + today.AddHours(2).ToString("yyyy-MM-dd HH:mm:ss") + "|" + today.AddHours(2).AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss") + "|09012345678");
            File.SetLastWriteTimeUtc(PhoneStatusWindow.CallsFile, DateTime.UtcNow.AddSeconds(5));
            Indexer.Apply(false, false);
            Assert.Equal("Yamada Taro", Indexer.Slots[1].Text);
        }

        [Fact]
        public void WithCallPlansTheCallLogGetsAChargeRowButUnlicensedNothingIsBilled()
        {
            FieldInfo flags = typeof(ContactSettings).GetField("primaryFlags", BindingFlags.NonPublic | BindingFlags.Static);
            flags.SetValue(null, 16384u);
            try
            {
                // Loaded as MainForm2 loads them; the charge periods live in the companion's folder.
                SettingsManager.AppDirectory = ContactSettings.AppDirectory;
                Assert.True(PlanStore.TryLoad(ref Indexer.CallPlans, true));
                Dialogs.MainForm.CurrentPattern = EntryStore.LoadStore();
                Indexer.Stamps = new List<CallRecord>();
                CallRecord.LoadRecords(Indexer.Stamps);
                DateTime start = DateTime.Today.AddHours(9);
                File.WriteAllText(PhoneStatusWindow.CallsFile, start.ToString("yyyy-MM-dd HH:mm:ss") + "|" + start.AddMinutes(3).ToString("yyyy-MM-dd HH:mm:ss") + "|0555|Outgoing");
                Indexer.Process(ContactSettings.DisplayMode.Standard);
                Indexer.Labels.Add(new Alert());
                Indexer.Apply(true, true);
                Assert.Equal(new RecentEntry.EntryKind[] { RecentEntry.EntryKind.Item, RecentEntry.EntryKind.Header, RecentEntry.EntryKind.Call },
                    Indexer.Slots.ConvertAll(s => s.Owner).ToArray());
                Assert.Contains("_24640", Indexer.Slots[0].Text);
                // The period of today is the only one kept, and it was saved; unlicensed, the call is not billed.
                CallRecord charge = Assert.Single(Indexer.Stamps);
                Assert.True(charge.StartedAt <= start && start < charge.EndedAt);
                Assert.Equal(0d, charge.Charge);
                Assert.Equal(TimeSpan.Zero, charge.Duration);
                Assert.Equal(DateTime.MinValue, charge.ModifiedAt);
                Assert.True(File.Exists(SettingsManager.AppDirectory + "_254"));
                // Calls are charged, consuming the pending alerts, while the setting reads On (0).
                Assert.Empty(Indexer.Labels);
                ContactSettings.ViewportHeight = 0xffff;
                Indexer.Labels.Add(new Alert());
                Indexer.Apply(true, true);
                Assert.Single(Indexer.Labels);
            }
            finally
            {
                flags.SetValue(null, 0u);
                ContactSettings.ViewportHeight = 0;
                Indexer.Labels.Clear();
            }
        }

        [Fact]
        public void HistoryListGroupsActionsByDay()
        {
            RecentEntry.AddAppEntry(RecentEntry.EntryKind.Program, 0, -1, "", "Notes", "", "notes.exe", "", "Notes");
            RecentEntry.AddAppEntry(RecentEntry.EntryKind.Program, 0, -1, "", "Calc", "", "calc.exe", "", "Calc");
            Indexer.BuildSchedule();
            Assert.Equal(3, Indexer.Gaps.Count);
            Assert.Equal(RecentEntry.EntryKind.Header, Indexer.Gaps[0].Owner);
            Assert.Equal("Calc", Indexer.Gaps[1].Text);
            Assert.Equal(10 + 2 * 20, Indexer.Values[(int)Kind.Gaps]);
        }

        static RecentEntry Link(List<RecentEntry> list, int contactId, int position, string number)
        {
            RecentEntry entry = new RecentEntry();
            entry.UseCount = contactId;
            entry.Position = position;
            entry.DisplayName = number;
            list.Add(entry);
            return entry;
        }

        [Fact]
        public void RecentLinksFollowContactsThatAreAddedMovedOrDeleted()
        {
            File.WriteAllText(PhoneStatusWindow.ContactsFile, "101|Number0=111\n102|Number2=0222\n");
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            Indexer.Clauses.Add(Key("Abe", 101)); Indexer.Clauses.Add(Key("Ito", 102));
            RecentEntry recentAbe = Link(Indexer.HistoryEntries, 101, 0, ""), recentIto = Link(Indexer.HistoryEntries, 102, 1, "");
            RecentEntry cachedAbe = Link(Indexer.Archive, 101, 0, "111"), cachedIto = Link(Indexer.Archive, 102, 1, "0222");
            Indexer indexer = new Indexer();
            // Added in front: every link moves down one row.
            Indexer.Clauses.Insert(0, Key("Aaron", 100));
            indexer.RebuildIndex();
            Assert.Equal(new int[] { 1, 2, 1, 2 }, new int[] { recentAbe.Position, recentIto.Position, cachedAbe.Position, cachedIto.Position });
            // Deleted: a recent link is dropped, a cached one is marked broken, later rows move up.
            Indexer.Clauses.RemoveAt(1);
            Run(indexer, "RemoveEntry", 1);
            Assert.Equal(-1, recentAbe.Position);
            Assert.True(cachedAbe.IsBroken);
            Assert.Equal(1, recentIto.Position);
            // Moved to the top: the cached number is checked against the store again.
            Indexer.Clauses.Reverse();
            Indexer.Clauses[0].Priority = 5;
            Run(indexer, "ShiftEntryIndex", 5, 1, true);
            Assert.Equal(0, recentIto.Position);
            Assert.Equal(0, cachedIto.Position);
            Assert.Equal("W", cachedIto.Label);
            Assert.True(File.Exists(ContactSettings.AppDirectory + "recent_cache.dat"));
        }

        // --- detail rows, prefixes, export ---

        [Fact]
        public void PostalCodeGetsTheMarkAndReversedOrderIsForeign()
        {
            ContactSettings.StatusText = "_25260";
            object[] args = { 0, "", "1234567", "Taro", "Yamada", "" };
            ExtendedItem item = (ExtendedItem)Run(new Indexer(), "BuildAddressCell", args);
            Assert.Equal(ExtendedItem.CellKind.Postal, item.Kind);
            Assert.Equal("〒123_253804567_25386Taro_25392Yamada_25398", item.Details);
            Assert.Equal(1, args[0]);
            item = (ExtendedItem)Run(new Indexer(), "BuildAddressCell", 0, "USA", "1 Main St", "John", "Smith", "");
            Assert.Equal(ExtendedItem.CellKind.Foreign, item.Kind);
            Assert.Equal("Smith_25416_25410John_254041 Main St", item.Details);
            Assert.Equal("〒_25188_25218", Run(new Indexer(), "ExpandTemplate", "〒１６"));
        }

        [Fact]
        public void DetailRowsAreWrappedAndFramed()
        {
            FontLayoutLoader.Positions = new short[20, 2];
            FontLayoutLoader.Widths = new ushort[20];
            FontLayoutLoader.Flags = new bool[20];
            FontLayoutLoader.Widths[14] = 40;
            FontLayoutLoader.Flags[14] = true;
            FontLayoutLoader.FileRevision = 30000;
            ExtendedItem item = new ExtendedItem();
            item.Kind = ExtendedItem.CellKind.Plain;
            item.Label = "Tel";
            item.Details = "0312345678";
            Indexer.Entries.Add(item);
            new Indexer().LayoutSegments(IntPtr.Zero);
            Assert.Equal(new short[] { 0, 5, 10 }, item.ShortItems.ToArray());
            Assert.Equal(new ExtendedItem.CellKind[] { ExtendedItem.CellKind.Spacer, ExtendedItem.CellKind.Plain, ExtendedItem.CellKind.GroupText, ExtendedItem.CellKind.TextLine, ExtendedItem.CellKind.GroupEnd, ExtendedItem.CellKind.Spacer },
                Indexer.Entries.ConvertAll(e => e.Kind).ToArray());
        }

        [Fact]
        public void PrefixListIsSortedBelowTheDefault()
        {
            SettingsLoader.DefaultLabel = "None";
            ContactSettings.SkinEntries.Clear();
            foreach (string title in new string[] { "Work", "", "Home", "Hidden" })
            {
                ContactSettings.SkinEntry entry = new ContactSettings.SkinEntry();
                entry.Title = title;
                entry.IsDefault = title == "Hidden" ? ContactSettings.Toggle.Off : ContactSettings.Toggle.On;
                ContactSettings.SkinEntries.Add(entry);
            }
            new Indexer().Rebuild();
            Assert.Equal(new string[] { "None", "Home", "Work" }, Indexer.Ranges.ConvertAll(r => r.Text).ToArray());
            Assert.Equal(new int[] { -1, 2, 0 }, Indexer.Ranges.ConvertAll(r => r.Index).ToArray());
        }

        [Fact]
        public void ExportWrapsTheBody()
        {
            Assert.Equal("_25434body_25536tail_25544", Indexer.FormatRecipient("body", "tail"));
        }
    }
}
