using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Dialogs;
using Xunit;
using Kind = App.Indexer.Kind;

namespace App.Tests
{
    // MainForm2 and Indexer keep their state in static fields. The window is made without its
    // constructor, which needs a skin, so only the fields each job reads are set.
    [Collection("App.Indexer statics")]
    public class ContactsWindowTests
    {
        readonly MainForm2 form = (MainForm2)FormatterServices.GetUninitializedObject(typeof(MainForm2));

        public ContactsWindowTests()
        {
            new FontLayoutLoader(240, 320);
            Set("SyncRoot", new object());
            Set("PendingItems", new List<SlotAllocator>());
            Set("Items", new List<ProviderHolder>());
            Set("PendingItems2", new List<ProviderHolder>());
            Set("CharMetrics", new NativeGdi.NativeSize(240, 20));
            Set("ItemMetrics", new NativeGdi.NativeSize(240, 10));
            Set("StateKind", Kind.Ready);
            Indexer.Clauses.Clear(); Indexer.Lookups.Clear(); Indexer.Groups.Clear(); Indexer.Kinds.Clear();
            Array.Clear(Indexer.Tops, 0, Indexer.Tops.Length);
            Array.Clear(Indexer.Scrolls, 0, Indexer.Scrolls.Length);
            Indexer.Visible = 100;
            Indexer.CurrentSlot = Kind.Lookups;
        }

        void Set(string name, object value)
        {
            typeof(MainForm2).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).SetValue(form, value);
        }

        object Get(string name)
        {
            return typeof(MainForm2).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(form);
        }

        object Run(string name, params object[] args)
        {
            MethodInfo method = typeof(MainForm2).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                return method.Invoke(form, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        static PhoneStatusWindow.Contact Contact(int id, string first, string last)
        {
            PhoneStatusWindow.Contact contact = new PhoneStatusWindow.Contact();
            contact.Id = id;
            contact.Info.GeneralField4 = first;
            contact.Info.GeneralField3 = last;
            return contact;
        }

        [Fact]
        public void LoadingContactsSortsThemUnderOneHeaderPerLetter()
        {
            PhoneStatusWindow.Contacts = new List<PhoneStatusWindow.Contact> { Contact(7, "Zoe", "Brown"), Contact(3, "Al", "Adams"), Contact(5, "Bo", "Baker") };
            Run("RunPipeline", true, false);

            Assert.Equal(new[] { "Adams Al", "Baker Bo", "Brown Zoe" }, Indexer.Clauses.Select(k => k.PrimaryKey));
            Assert.Equal(new[] { 3, 5, 7 }, Indexer.Clauses.Select(k => k.Revision));
            Assert.Equal(new[] { "A", null, "B", null, null }, Indexer.Lookups.Select(r => r.Label));
            // Headers are 10 high and contact rows 20: A 0-9, Adams 10-29, B 30-39, Baker 40-59.
            Assert.Equal(new[] { 0, 10, 30, 40, 60 }, Indexer.Lookups.Select(r => r.Rank));
            Assert.Equal(new[] { "A", "B" }, Indexer.Groups.Select(g => g.Text));
            Assert.Equal(new[] { 0, 2 }, Indexer.Groups.Select(g => g.Index));
            Assert.False(MainForm2.IsLoading);
        }

        [Fact]
        public void DrawingStartsAtTheFirstRowThatReachesTheTopOfTheView()
        {
            List<RankedItem> rows = new List<RankedItem>();
            for (int i = 0; i < 4; i++)
                rows.Add(new RankedItem { Rank = 50 + i * 20, Score = 69 + i * 20 });
            Indexer.Tops[(int)Kind.Lookups] = 50;
            object[] args = { Kind.Lookups, rows, -25, 0, 0, 0 };
            typeof(MainForm2).GetMethod("SyncBlockWindow", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(RankedItem)).Invoke(null, args);

            // Scrolled 25 down, the second row (list position 20-39) is the first still in view.
            Assert.Equal(1, args[3]);
            Assert.Equal(0, args[4]);
            Assert.Equal(20, args[5]);

            args = new object[] { Kind.Lookups, rows, -200, 0, 0, 0 };
            typeof(MainForm2).GetMethod("SyncBlockWindow", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(RankedItem)).Invoke(null, args);
            Assert.Equal(4, args[3]);
        }

        [Fact]
        public void AStoreChangeDuringAPopupIsQueuedForTheTimer()
        {
            Set("StateKind", Kind.Dialog);
            Set("isPrimed", true);
            try
            {
                Run("HandleCommand", PhoneStatusWindow.NotificationEvent.ItemChangedLocal, PhoneStatusWindow.NotificationFlags.Synchronized, 9, 0, 0);
                Run("HandleCommand", PhoneStatusWindow.NotificationEvent.ItemChangedRemote, PhoneStatusWindow.NotificationFlags.Synchronized, 9, 0, 0);
                Run("HandleCommand", PhoneStatusWindow.NotificationEvent.ItemCreatedLocal, PhoneStatusWindow.NotificationFlags.Synchronized, 9, 0, 0);
                Assert.True(form.IsTimerRunning());
            }
            finally
            {
                form.StopTimer();
            }

            // The remote change folds onto the local one, so one change and one creation are kept;
            // only the change waits for the archive refresh.
            List<ProviderHolder> items = (List<ProviderHolder>)Get("Items");
            Assert.Equal(new[] { PhoneStatusWindow.NotificationEvent.ItemChangedLocal, PhoneStatusWindow.NotificationEvent.ItemCreatedLocal }, items.Select(i => i.Provider).ToArray());
            Assert.Equal(2, ((List<ProviderHolder>)Get("PendingItems2")).Count);
        }

        [Fact]
        public void NotificationsWithoutTheSynchronizedFlagAreIgnored()
        {
            Set("StateKind", Kind.Dialog);
            Run("HandleCommand", PhoneStatusWindow.NotificationEvent.ItemDeletedLocal, PhoneStatusWindow.NotificationFlags.None, 9, 0, 0);

            Assert.False(form.IsTimerRunning());
            Assert.Empty((List<ProviderHolder>)Get("PendingItems2"));
        }

        [Fact]
        public void TokensSkipModifiersAndRunOutAsEnd()
        {
            Indexer.Kinds.AddRange(new[] { Kind.Modifier0, Kind.Modifier7, Kind.Next, Kind.Redraw });
            Assert.Equal(Kind.Next, Run("ReadToken", true));
            Assert.Equal(Kind.Redraw, Run("ReadToken", false));
            Assert.Equal(Kind.Empty, Run("ReadToken", true));

            Indexer.Kinds.AddRange(new[] { Kind.Home, Kind.Next });
            Assert.Equal(Kind.End, Run("FindToken", 1));
        }

        [Fact]
        public void ADialPlanIsOnlyAppliedWithAnActiveRange()
        {
            MainForm2.ActiveIndex3 = 0;
            Assert.Equal("0123", MainForm2.ComposeDisplayText("0123", "+49123"));
            Assert.Equal("+49123", MainForm2.ComposeDisplayText(null, "+49123"));
        }

        [Fact]
        public void TheLicenceCheckFailsWithoutADeviceId()
        {
            Set("Label", "TouchContact");
            Set("permutationTable", new byte[1]);
            Set("SourceBuffer", new byte[1]);
            ContactSettings.IsRunning = false;

            Assert.Equal(false, Run("VerifySignature", false));
            Assert.False(ContactSettings.IsRunning);
        }
    }
}
