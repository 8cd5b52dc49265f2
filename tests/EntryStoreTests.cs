using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dialogs;
using Xunit;
using Record = Dialogs.Record;

namespace App.Tests
{
    using MainForm = Dialogs.MainForm;
    // SettingsManager.AppDirectory and Entries are static: same collection as the other SettingsManager tests.
    [Collection("Dialogs.SettingsManager statics")]
    public class EntryStoreTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "entrystore-" + Path.GetRandomFileName());

        public EntryStoreTests()
        {
            Directory.CreateDirectory(dir);
            SettingsManager.AppDirectory = dir + Path.DirectorySeparatorChar;
            SettingsManager.Entries.Clear();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Hidden strings read "_<n>", so the files are named by their offsets. The save and load
        // names differ (e.g. _968 and _882), so a saved file is moved to the name the loader reads.
        private string At(string name)
        {
            return Path.Combine(dir, name);
        }

        private static EntryStore DefaultPattern()
        {
            EntryStore store = null;
            EntryStore.ResetToDefaults(ref store);
            return store;
        }

        [Fact]
        public void DefaultPatternHoldsFifteenSortedLevelsWithOnlyLevel12Enabled()
        {
            EntryStore store = DefaultPattern();
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }, store.Entries.Select(e => (byte)e.Level).ToArray());
            Assert.Equal(12, (byte)store.Entries.Single(e => e.Source == SettingsManager.ItemState.Enabled).Level);
        }

        [Fact]
        public void SavedPatternLoadsBackWithEveryField()
        {
            EntryStore store = DefaultPattern();
            store.Version = 7;
            Record custom = EntryStore.FindByKind(store, Record.PriorityLevel.CustomA);
            custom.Source = SettingsManager.ItemState.Enabled;
            custom.Label = "0301,0302";
            custom.TimeoutSeconds = 30;
            custom.Session.Offset = 0.5;
            custom.Session.Scale = 1.25;
            custom.Window = new TimeWindow { StartTime = TimeSpan.FromHours(20), EndTime = TimeSpan.FromHours(7), Scale = 0.75 };
            custom.Window.CurrentSample = new Sample { State = Sample.SampleState.Idle, Duration = TimeSpan.FromMinutes(3), Minimum = 0.1, Maximum = 0.9 };
            custom.Extended = new ExtendedSession { Binding = SettingsManager.ItemState.On, Offset = 2 };

            EntryStore.SaveAll(store);

            // Version 1, store version, 15 records, and the Base record first.
            Assert.False(File.Exists(At("_1016")));
            Assert.Equal(new byte[] { 1, 7, 15, 0, 4 }, File.ReadAllBytes(At("_968")).Take(5).ToArray());
            File.Move(At("_968"), At("_882"));
            EntryStore loaded = EntryStore.LoadStore();
            Record back = EntryStore.FindByKind(loaded, Record.PriorityLevel.CustomA);
            Assert.Equal(7, loaded.Version);
            Assert.Equal(15, loaded.Entries.Count);
            Assert.Equal(SettingsManager.ItemState.Enabled, back.Source);
            Assert.Equal("0301,0302", back.Label);
            Assert.Equal(30, back.TimeoutSeconds);
            Assert.Equal(new[] { 0.5, 1.25 }, new[] { back.Session.Offset, back.Session.Scale });
            Assert.Null(back.Session.CurrentSample);
            Assert.Equal(new[] { TimeSpan.FromHours(20), TimeSpan.FromHours(7), TimeSpan.FromMinutes(3) }, new[] { back.Window.StartTime, back.Window.EndTime, back.Window.CurrentSample.Duration });
            Assert.Equal(new[] { 0.75, 0.1, 0.9 }, new[] { back.Window.Scale, back.Window.CurrentSample.Minimum, back.Window.CurrentSample.Maximum });
            Assert.Equal(Sample.SampleState.Idle, back.Window.CurrentSample.State);
            Assert.Equal(SettingsManager.ItemState.On, back.Extended.Binding);
            Assert.Equal(2, back.Extended.Offset);
        }

        [Fact]
        public void PatternFileOfANewerVersionIsIgnored()
        {
            File.WriteAllBytes(At("_882"), new byte[] { 2, 9, 1, 0, 0 });
            EntryStore loaded = EntryStore.LoadStore();
            Assert.Equal(1, loaded.Version);
            Assert.Equal(15, loaded.Entries.Count);
        }

        [Fact]
        public void VersionZeroPatternMapsSetSamplesToTheSectionDefaults()
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(At("_882"))))
            {
                w.Write((byte)0);
                w.Write((byte)1);
                w.Write((ushort)2);
                WriteVersionZeroRecord(w, 0, 9, 9, 0);
                WriteVersionZeroRecord(w, 7, 9, 9, 9);
            }
            EntryStore loaded = EntryStore.LoadStore();
            // Version 0 kept no enabled flag, and only whether each sample was set.
            Record basic = EntryStore.FindByKind(loaded, Record.PriorityLevel.Default);
            Record other = loaded.Entries.Single(e => (byte)e.Level == 7);
            Assert.Equal(SettingsManager.ItemState.Enabled, basic.Source);
            Assert.Equal(new[] { Sample.SampleState.Session, Sample.SampleState.Session, Sample.SampleState.None }, States(basic));
            Assert.Equal(new[] { Sample.SampleState.Session, Sample.SampleState.Windowed, Sample.SampleState.Extended }, States(other));
        }

        private static Sample.SampleState[] States(Record record)
        {
            return new[] { record.Session.CurrentSample.State, record.Window.CurrentSample.State, record.Extended.CurrentSample.State };
        }

        private static void WriteVersionZeroRecord(BinaryWriter w, byte level, byte session, byte window, byte extended)
        {
            w.Write(level);
            w.Write((ushort)60);
            WriteVersionZeroSession(w, session);
            w.Write(true);
            w.Write(0L);
            w.Write(0L);
            WriteVersionZeroSession(w, window);
            w.Write(true);
            w.Write((byte)1);
            WriteVersionZeroSession(w, extended);
        }

        private static void WriteVersionZeroSession(BinaryWriter w, byte state)
        {
            w.Write(0.0);
            w.Write(0.0);
            w.Write(true);
            w.Write(state);
            w.Write(0L);
            w.Write(0.0);
            w.Write(0.0);
        }

        [Fact]
        public void SaveGivesTheFirstRecordTheSamplesThatEnabledEntriesLinkTo()
        {
            EntryStore store = DefaultPattern();
            Record first = store.Entries[0];
            first.Session.Offset = 0.2;
            first.Session.Scale = 3;
            // Level 12 is enabled and links to the windowed sample; level 7 is disabled.
            store.Entries[10].Session.CurrentSample = new Sample { State = Sample.SampleState.Windowed };
            store.Entries[5].Session.CurrentSample = new Sample { State = Sample.SampleState.Extended };

            EntryStore.SaveAll(store);

            Assert.NotNull(first.Window.CurrentSample);
            Assert.Equal(new[] { 0.2, 3 }, new[] { first.Window.Offset, first.Window.Scale });
            Assert.Null(first.Extended);
            Assert.Null(first.Session.CurrentSample);
        }

        [Fact]
        public void NumberedRecordIsSavedSharedWithBaseAndLoadedBack()
        {
            EntryStore store = DefaultPattern();
            Record baseRecord = EntryStore.FindByKind(store, Record.PriorityLevel.Base);
            Record entry = new Record(Record.PriorityLevel.Base) { Source = SettingsManager.ItemState.Enabled, TimeoutSeconds = 60 };
            entry.Window = new TimeWindow { StartTime = TimeSpan.FromHours(18) };

            EntryStore.SaveRecord(store, entry, 3);

            Assert.False(File.Exists(At("_1270_1282")));
            Assert.Same(entry.Session, baseRecord.Session);
            Assert.Same(entry.Window, baseRecord.Window);
            File.Move(At("_1202_1222"), At("_1096_1116"));
            // A section the file lacks comes from Base.
            baseRecord.Extended = new ExtendedSession();
            Record loaded = EntryStore.LoadRecord(store, 3, false);
            Assert.Equal(Record.PriorityLevel.Base, loaded.Level);
            Assert.Equal(SettingsManager.ItemState.Enabled, loaded.Source);
            Assert.Equal(60, loaded.TimeoutSeconds);
            Assert.Equal(TimeSpan.FromHours(18), loaded.Window.StartTime);
            Assert.NotSame(baseRecord.Window, loaded.Window);
            Assert.Same(baseRecord.Extended, loaded.Extended);
        }

        [Fact]
        public void NumberedRecordLoadNeedsANumberFromOneAndAFileUnlessMerging()
        {
            EntryStore store = DefaultPattern();
            Record baseRecord = EntryStore.FindByKind(store, Record.PriorityLevel.Base);
            baseRecord.Window = new TimeWindow();
            Assert.Null(EntryStore.LoadRecord(store, 0, true));
            Assert.Null(EntryStore.LoadRecord(store, 1, false));
            Record fresh = EntryStore.LoadRecord(store, 1, true);
            Assert.Equal(Record.PriorityLevel.Base, fresh.Level);
            Assert.Same(baseRecord.Window, fresh.Window);
        }

        [Fact]
        public void FindByKindReturnsTheRecordOfThatLevelOrNull()
        {
            EntryStore store = DefaultPattern();
            Assert.Same(store.Entries[4], EntryStore.FindByKind(store, Record.PriorityLevel.Base));
            Assert.Null(EntryStore.FindByKind(store, (Record.PriorityLevel)5));
        }

        [Fact]
        public void ReconcileEnablesBaseOnlyForAVisibleEntryWithAnEnabledNumberedFile()
        {
            EntryStore store = DefaultPattern();
            Record baseRecord = EntryStore.FindByKind(store, Record.PriorityLevel.Base);
            SettingsManager.Entries.Add(new SettingsManager.SkinEntry());
            EntryStore.SaveRecord(store, new Record(Record.PriorityLevel.Base) { Source = SettingsManager.ItemState.Enabled }, 1);
            File.Move(At("_1202_1222"), At("_1096_1116"));

            // The only entry is not visible.
            baseRecord.Source = SettingsManager.ItemState.Enabled;
            EntryStore.Reconcile(store);
            Assert.Equal(SettingsManager.ItemState.Disabled, baseRecord.Source);

            SettingsManager.Entries[0].Visibility = SettingsManager.ItemState.On;
            EntryStore.Reconcile(store);
            Assert.Equal(SettingsManager.ItemState.Enabled, baseRecord.Source);
            Assert.True(File.Exists(At("_968")));
        }

        // The companion's plan (a PlanStore) as its window loads and saves it.
        private static PlanStore Plan(string method, params object[] args)
        {
            return (PlanStore)typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void PlanTextsLoadFromTheNumberedRecordsAndANewOrChangedTextIsSaved()
        {
            MainForm.CurrentPattern = DefaultPattern();
            SettingsManager.IndexLimit = 1;
            PlanStore plan = Plan("LoadConfiguration");
            plan.Entries[0] = "0800";
            Plan("SaveEntries", plan.Entries);
            File.Move(At("_1202_1222"), At("_1096_1116"));

            plan = Plan("LoadConfiguration");
            Assert.Equal(new[] { "0800" }, plan.Entries);
            plan.Entries[0] = "0900";
            Plan("SaveEntries", plan.Entries);
            File.Copy(At("_1202_1222"), At("_1096_1116"), true);
            Assert.Equal(new[] { "0900" }, Plan("LoadConfiguration").Entries);
            SettingsManager.IndexLimit = 0;
        }

        private static EntryStore PatternUsingPeak()
        {
            EntryStore store = DefaultPattern();
            // Level 12, the one enabled entry, links its session to rate state 1.
            store.Entries[10].Session.CurrentSample = new Sample { State = Sample.SampleState.Session };
            return store;
        }

        [Fact]
        public void SavedCallRecordsLoadBackFittedToThePattern()
        {
            MainForm.CurrentPattern = PatternUsingPeak();
            CallRecord record = new CallRecord { StartedAt = new DateTime(2024, 5, 1), EndedAt = new DateTime(2024, 5, 31), ModifiedAt = new DateTime(2024, 5, 2, 8, 30, 0), Duration = TimeSpan.FromMinutes(90), Charge = 12.5 };
            record.PeakSlots = new TimeSpan[17];
            record.PeakSlots[12] = TimeSpan.FromMinutes(7);
            record.WeekendSlots = new TimeSpan[17];

            CallRecord.SaveRecords(new List<CallRecord> { record, new CallRecord() });

            Assert.False(File.Exists(At("_210")));
            File.Move(At("_254"), At("_126"));
            List<CallRecord> loaded = new List<CallRecord>();
            CallRecord.LoadRecords(loaded);
            Assert.Equal(2, loaded.Count);
            Assert.Equal(new[] { record.StartedAt, record.EndedAt, record.ModifiedAt }, new[] { loaded[0].StartedAt, loaded[0].EndedAt, loaded[0].ModifiedAt });
            Assert.Equal(TimeSpan.FromMinutes(90), loaded[0].Duration);
            Assert.Equal(12.5, loaded[0].Charge);
            Assert.Equal(TimeSpan.FromMinutes(7), loaded[0].PeakSlots[12]);
            // The pattern uses only the peak set: the weekend set is dropped, a missing peak set made.
            Assert.Null(loaded[0].WeekendSlots);
            Assert.Equal(new TimeSpan[17], loaded[1].PeakSlots);
        }

        [Fact]
        public void CallRecordsWithoutAFileStartAsOneEmptyRecord()
        {
            List<CallRecord> list = new List<CallRecord> { new CallRecord(), new CallRecord() };
            CallRecord.LoadRecords(list);
            Assert.Single(list);
            Assert.Equal(0, list[0].Charge);
            Assert.Null(list[0].PeakSlots);
        }

        [Fact]
        public void CallRecordLoadKeepsSeventeenSlotsAndSkipsExtraSets()
        {
            MainForm.CurrentPattern = PatternUsingPeak();
            using (BinaryWriter w = new BinaryWriter(File.Create(At("_126"))))
            {
                w.Write((ushort)2);
                for (int r = 0; r < 2; r++)
                {
                    w.Write(0L);
                    w.Write(0L);
                    w.Write(0L);
                    w.Write(0L);
                    w.Write(r + 0.5);
                    w.Write((byte)4);
                    w.Write(true);
                    w.Write((ushort)18);
                    for (int i = 0; i < 18; i++)
                    {
                        w.Write((long)i);
                    }
                    w.Write(false);
                    w.Write(false);
                    w.Write(true);
                    w.Write((ushort)1);
                    w.Write(99L);
                    w.Write(0UL);
                    w.Write("");
                }
            }
            List<CallRecord> loaded = new List<CallRecord>();
            CallRecord.LoadRecords(loaded);
            Assert.Equal(new[] { 0.5, 1.5 }, loaded.Select(c => c.Charge).ToArray());
            Assert.Equal(17, loaded[1].PeakSlots.Length);
            Assert.Equal(new TimeSpan(16), loaded[1].PeakSlots[16]);
        }

        [Fact]
        public void ClearRecordZeroesTheRecordAndRemakesTheSetsInUse()
        {
            MainForm.CurrentPattern = DefaultPattern();
            // Enabled level 12: a state outside 1..3 turns on its own section's set. Disabled level 0
            // counts for nothing.
            MainForm.CurrentPattern.Entries[10].Extended = new ExtendedSession { CurrentSample = new Sample { State = Sample.SampleState.None } };
            MainForm.CurrentPattern.Entries[0].Session.CurrentSample = new Sample { State = Sample.SampleState.Windowed };
            CallRecord record = new CallRecord { Charge = 3, Duration = TimeSpan.FromMinutes(4), PeakSlots = new TimeSpan[17] };
            record.OffPeakSlots = Enumerable.Repeat(TimeSpan.FromMinutes(1), 17).ToArray();

            CallRecord.ClearRecord(record);

            Assert.Equal(0, record.Charge);
            Assert.Equal(TimeSpan.Zero, record.Duration);
            Assert.Null(record.PeakSlots);
            Assert.Equal(new TimeSpan[17], record.OffPeakSlots);
            Assert.Null(record.WeekendSlots);
        }

        [Theory]
        [InlineData(0, false, "")]
        [InlineData(1, true, "peak")]
        [InlineData(2, true, "offpeak")]
        [InlineData(3, true, "weekend")]
        [InlineData(4, false, "")]
        public void RateStatesOneToThreeEachPickTheirSlotSet(int state, bool applicable, string set)
        {
            bool peak = false, offPeak = false, weekend = false;
            Assert.Equal(applicable, CallRecord.IsRateApplicable((Sample.SampleState)state, ref peak, ref offPeak, ref weekend, false, null));
            Assert.Equal(set, (peak ? "peak" : "") + (offPeak ? "offpeak" : "") + (weekend ? "weekend" : ""));
        }

        [Fact]
        public void StrictRateCheckFlagsOnlyMissingSamplesAndClearsASelfLink()
        {
            Record first = new Record(Record.PriorityLevel.Default);
            first.Session.CurrentSample = new Sample();
            first.Window = new TimeWindow { CurrentSample = new Sample { State = Sample.SampleState.Windowed } };
            bool peak = false, offPeak = false, weekend = false;
            CallRecord.IsRateApplicable(Sample.SampleState.Session, ref peak, ref offPeak, ref weekend, true, first);
            CallRecord.IsRateApplicable(Sample.SampleState.Extended, ref peak, ref offPeak, ref weekend, true, first);
            CallRecord.IsRateApplicable(Sample.SampleState.Windowed, ref peak, ref offPeak, ref weekend, true, first);
            Assert.Equal(new[] { false, true, false }, new[] { peak, offPeak, weekend });
            Assert.Equal(Sample.SampleState.None, first.Window.CurrentSample.State);
        }
    }
}
