using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Dialogs;
using Xunit;
using static App.Tests.TestSupport;

namespace App.Tests
{
    // The layout tables, the settings and the registry stand-in are process-wide statics.
    [Collection("App.ContactSettings statics")]
    public class PlanStoreTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "planstore-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly string savedDirectory = ContactSettings.AppDirectory;

        public PlanStoreTests()
        {
            Directory.CreateDirectory(dir);
            ContactSettings.AppDirectory = dir;
        }

        public void Dispose()
        {
            ContactSettings.AppDirectory = savedDirectory;
            Directory.Delete(dir, true);
        }

        // Runs the action and closes the message boxes it shows; returns their captions.
        static List<string> Answer(Action action)
        {
            List<string> captions = new List<string>();
            using (Timer timer = new Timer { Interval = 20 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        captions.Add(form.Text);
                        form.Close();
                        break;
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }

        string Layout(string recipe, params object[] args)
        {
            return WriteLayout(dir, recipe, args);
        }

        string CurrentLayout(int alignment = 0, int topRight = 0, int bottomRight = 0, int bottomRightY = 0, int bottomLeft = 0, int bottomLeftY = 0, int color = 7, int style = 2, uint revision = 30000)
        {
            return Layout(Current, revision, 1, color, style, alignment, topRight, bottomRight, bottomRightY, bottomLeft, bottomLeftY);
        }

        [Fact]
        public void LoadsLegacyAndCurrentLayoutsAndLaysOutASlot()
        {
            FontLayoutLoader loader = new FontLayoutLoader(240, 320);
            // Legacy, mode 0 on a 240-wide display: scale 0.5; slot 2 and slots 16-24 get defaults.
            Assert.Empty(Answer(() => Assert.True(loader.LoadDocument(Layout(Legacy, 29999, 0)))));
            Assert.Equal(25, FontLayoutLoader.Fonts.Count);
            Assert.Equal(167, FontLayoutLoader.Positions[2, 0]);
            Assert.Equal(20, FontLayoutLoader.Placements[1, 0]);
            Assert.Equal(192, FontLayoutLoader.Opacity);
            Assert.False(FontLayoutLoader.GetLoadingState());

            // Current, mode 1: scale 1, every slot read from the file.
            Assert.Empty(Answer(() => Assert.True(loader.LoadDocument(CurrentLayout()))));
            Assert.Equal(10, FontLayoutLoader.Positions[2, 0]);
            Assert.Equal(0x34, FontLayoutLoader.Opacity);
            Assert.Null(FontLayoutLoader.Fonts[15]);

            // A zero width reaches the screen's right edge; a zero height takes the screen's.
            Graphics graphics = Graphics.FromImage(new Bitmap(1, 1));
            loader.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Toolbar, new NativeGdi.NativeSize(240, 26));
            Assert.Equal(240 - (40 - 10), FontLayoutLoader.Widths[1]);
            Assert.Equal(26, FontLayoutLoader.Heights[1]);
            Assert.Equal(40, FontLayoutLoader.Baselines[1]);
            loader.DisposeFonts();
        }

        [Fact]
        public void FramedAlignmentsSizeTheLabelFromTheLargerCornerDistance()
        {
            // Corners: top-left 10,4 (slot 10), top-right 50,0, bottom-right 100,10, bottom-left
            // 40,24. Width max(50-10, 100-40) = 60; height max(24-4, 10-0) = 20.
            FontLayoutLoader loader = new FontLayoutLoader(240, 320);
            Assert.Empty(Answer(() => Assert.True(loader.LoadDocument(CurrentLayout(3, 50, 100, 10, 40, 24)))));
            Assert.Equal(60, FontLayoutLoader.LabelWidth);
            Assert.Equal(20, FontLayoutLoader.LabelHeight);
        }

        [Fact]
        public void MissingFileAndBadDataShowTheirMessageAndLeaveTheLayoutPending()
        {
            FontLayoutLoader loader = new FontLayoutLoader(240, 320);
            bool loaded = true;
            Assert.Equal(new[] { "_26154" }, Answer(() => loaded = loader.LoadDocument(dir + "none")));
            Assert.False(loaded);
            foreach (string path in new[] { CurrentLayout(revision: 30001), CurrentLayout(style: 5), CurrentLayout(color: 256), CurrentLayout(2), CurrentLayout(1, 4, 100, 10, 40, 24) })
            {
                Assert.Equal(new[] { "_26212" }, Answer(() => loaded = loader.LoadDocument(path)));
                Assert.False(loaded);
                Assert.True(FontLayoutLoader.GetLoadingState());
            }
        }

        // A plan part: prices for outgoing and other calls, then an optional timer (mode, free
        // time in minutes, prices).
        static void Part(BinaryWriter w, double outgoing, double other, int timerMode = -1, int minutes = 0)
        {
            w.Write(outgoing);
            w.Write(other);
            w.Write(timerMode >= 0);
            if (timerMode >= 0)
            {
                w.Write((byte)timerMode);
                w.Write(TimeSpan.FromMinutes(minutes).Ticks);
                w.Write(0d);
                w.Write(0d);
            }
        }

        // A version-1 plan with day, night (22:00 to 06:00) and off-peak parts.
        static void Plan(BinaryWriter w, Job.JobKind kind, bool enabled, string label = null)
        {
            w.Write((byte)kind);
            w.Write((byte)(enabled ? 1 : 0));
            if (label != null)
                w.Write(label);
            w.Write((ushort)60);
            Part(w, 0.5, 0.25, 0, 10);
            w.Write(true);
            w.Write(TimeSpan.FromHours(22).Ticks);
            w.Write(TimeSpan.FromHours(6).Ticks);
            Part(w, 0.1, 0.05);
            w.Write(true);
            w.Write((byte)1);
            Part(w, 0.2, 0.1);
            w.Write(false);
            w.Write(false);
        }

        string PlanFile(string name, byte version, params Action<BinaryWriter>[] plans)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(dir + name)))
            {
                w.Write(version);
                if (name == "_30064")
                {
                    w.Write((byte)1);
                    w.Write((ushort)plans.Length);
                }
                foreach (Action<BinaryWriter> plan in plans)
                    plan(w);
            }
            return dir + name;
        }

        // Turns call plans on (primary flag 16384) through the settings in the registry stand-in.
        void CallPlans(bool on)
        {
            SetDword("_29066", on ? 16384 : 0);
            new ContactSettings("App", false);
            ContactSettings.AppDirectory = dir;
        }

        [Fact]
        public void PlansLoadAndAnUnlicensedCallIsNotBilled()
        {
            CallPlans(true);
            PlanFile("_30064", 1, w => Plan(w, Job.JobKind.Listed, true, "0800,0900"), w => Plan(w, Job.JobKind.Prefix, false), w => Plan(w, Job.JobKind.Basic, true));
            PlanStore store = null;

            Assert.True(PlanStore.TryLoad(ref store, true));
            Assert.Equal(new[] { Job.JobKind.Listed, Job.JobKind.Basic }, store.Plans.ConvertAll(p => p.Kind).ToArray());
            Assert.Same(store.Plans[1], store.CurrentPlan);
            Assert.Equal("0800,0900", store.Plans[0].Label);
            Assert.Equal(TimeSpan.FromHours(22), store.Plans[0].NightPart.Interval);
            Assert.Equal(ContactSettings.Toggle.On, store.Plans[0].OffPeakPart.Callback);
            Assert.Equal(TimeSpan.FromMinutes(10), store.CurrentPlan.DayPart.ActiveTimer.Duration);

            // A call from Friday 21:59:30 to Saturday 00:01:00 has a day part, a night part and a
            // weekend part; unlicensed, nothing is billed and the charge is not touched.
            RecentEntry call = new RecentEntry();
            call.Kind = RecentEntry.EntryKind.Outgoing;
            call.Location = "0800123";
            call.LastUsed = new DateTime(2024, 3, 1, 21, 59, 30);
            call.Added = new DateTime(2024, 3, 2, 0, 1, 0);
            CallRecord charge = new CallRecord();
            Assert.False(ContactSettings.IsRunning);
            PlanStore.ChargeCall(charge, store, call, false, null);
            Assert.Equal(0d, charge.Charge);
            Assert.Equal(TimeSpan.Zero, charge.Duration);
            Assert.Equal(DateTime.MinValue, charge.ModifiedAt);
        }

        [Fact]
        public void APlanFileIsUsedOnlyWithPlansOnAndABasicPlanElseTheDefaultStoreStays()
        {
            PlanStore store = new PlanStore();
            CallPlans(false);
            Assert.True(PlanStore.TryLoad(ref store, true));
            Assert.Null(store);

            CallPlans(true);
            // No file, a newer file and a file without a basic plan all leave the default store.
            Assert.True(PlanStore.TryLoad(ref store, true));
            Assert.Equal(Job.JobKind.Basic, store.CurrentPlan.Kind);
            PlanFile("_30064", 2, w => Plan(w, Job.JobKind.Listed, true, "1"));
            Assert.True(PlanStore.TryLoad(ref store, true));
            Assert.Single(store.Plans);
            PlanFile("_30064", 1, w => Plan(w, Job.JobKind.Listed, true, "1"), w => Plan(w, Job.JobKind.Basic, false));
            Assert.True(PlanStore.TryLoad(ref store, true));
            Assert.Single(store.Plans);
            Assert.Equal(Job.JobKind.Basic, store.CurrentPlan.Kind);

            // A truncated file shows the read error and leaves the default store.
            File.WriteAllBytes(dir + "_30064", new byte[] { 1, 1, 1, 0, 0 });
            bool loaded = true;
            Assert.Single(Answer(() => loaded = PlanStore.TryLoad(ref store, true)));
            Assert.False(loaded);
            Assert.Single(store.Plans);
        }

        static object Rule(string name, params object[] args)
        {
            return typeof(PlanStore).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void CallPartsSplitIntoNightAndOffPeakDaysWithHolidaysFromTheCalendar()
        {
            // A night from 22:00 to 06:00 in steps of 60 s: 21:59:30 to 22:01:00 has 60 s of night,
            // 05:59:30 to 06:00:30 has 60 s before 06:00, and a day call has none.
            TimeSpan from = TimeSpan.FromHours(22), to = TimeSpan.FromHours(6);
            Func<string, string, object> night = (a, b) => Rule("CountPeriodOverlap", from, to, TimeSpan.Parse(a), TimeSpan.Parse(b), (ushort)60);
            Assert.Equal(TimeSpan.FromSeconds(60), night("21:59:30", "22:01:00"));
            Assert.Equal(TimeSpan.FromSeconds(60), night("05:59:30", "06:00:30"));
            Assert.Equal(TimeSpan.Zero, night("12:00:00", "12:30:00"));

            // Weekends are off-peak; a weekday only with a holiday appointment and the plan's
            // holiday switch on.
            Microsoft.WindowsMobile.PocketOutlook.OutlookSession.DataFile = dir + "appointments.txt";
            File.WriteAllText(dir + "appointments.txt", "2024-03-05 00:00|Holiday|Closed\n2024-03-06 10:00|Work|Meeting\n");
            ReadyTask offPeak = new ReadyTask();
            offPeak.Callback = ContactSettings.Toggle.On;
            Func<int, bool> offPeakDay = day => (bool)Rule("IsOffPeakDay", offPeak, new DateTime(2024, 3, day), false);
            Assert.True(offPeakDay(2));
            Assert.True(offPeakDay(5));
            Assert.False(offPeakDay(6));
            offPeak.Callback = ContactSettings.Toggle.Off;
            Assert.False(offPeakDay(5));
            Assert.False((bool)Rule("IsOffPeakDay", null, new DateTime(2024, 3, 2), false));
        }

        [Fact]
        public void RoamingPlansAreFoundByNameAndMergedWithTheBaseRoamingPlan()
        {
            CallPlans(true);
            ContactSettings.ScrollStep = 3;
            PlanStore store = new PlanStore();
            Job baseRoam = new Job((Job.JobKind)13);
            baseRoam.NightPart = new DelayedTask();
            store.Plans.Insert(0, baseRoam);
            using (BinaryWriter w = new BinaryWriter(File.Create(dir + "_1986")))
            {
                w.Write((byte)0);
                w.Write((ushort)1);
                w.Write("Net A");
            }
            RoamPlanCatalog catalog = null;

            // The list is padded to ScrollStep; a name is trimmed and numbers its plan file from 1.
            Assert.True(RoamPlanCatalog.TryLoadPlans(store, ref catalog, true));
            Assert.Equal(new[] { "Net A", "", "" }, catalog.Plans.ToArray());
            Assert.Null(RoamPlanCatalog.FindPlan(store, catalog, null));
            Assert.Null(RoamPlanCatalog.FindPlan(store, catalog, "Net B"));
            Job plan = RoamPlanCatalog.FindPlan(store, catalog, " Net A ");
            Assert.Equal((Job.JobKind)13, plan.Kind);
            Assert.Equal(1, plan.BillingStep);

            // A plan file takes its parts from the file, and the missing ones from the base plan.
            PlanFile("_2034_2054", 1, w => { w.Write((byte)13); w.Write((byte)1); w.Write((ushort)30); Part(w, 0.3, 0.3); w.Write(false); w.Write(false); w.Write(false); w.Write(false); });
            plan = RoamPlanCatalog.FindPlan(store, catalog, "Net A");
            Assert.Equal(30, plan.BillingStep);
            Assert.Equal(0.3, plan.DayPart.OutgoingRate);
            Assert.Same(baseRoam.NightPart, plan.NightPart);

            // A plan file that breaks off is not used.
            File.WriteAllBytes(dir + "_2034_2054", new byte[] { 1, 13, 1 });
            Assert.Single(Answer(() => plan = RoamPlanCatalog.FindPlan(store, catalog, "Net A")));
            Assert.Null(plan);
        }
    }
}
