using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Dialogs;
using Xunit;
using static App.Tests.TestSupport;
using Kind = App.Indexer.Kind;
using EntryKind = App.RecentEntry.EntryKind;

namespace App.Tests
{
    // MainForm2 and Indexer keep their state in static fields. The window is made without its
    // constructor, which needs a skin; the fields start-up sets are set here for a 240x320 board:
    // a 26-high header band, list rows 20 and header rows 10 high from y 26, 264 visible, 48-wide
    // bottom cells 30 high, and the shipped layout's letter bar 20 wide at the right edge. The
    // handlers then draw through the GDI stand-in with empty handles.
    [Collection("App.Indexer statics")]
    public class ContactsWindowTests : IDisposable
    {
        readonly MainForm2 form = (MainForm2)FormatterServices.GetUninitializedObject(typeof(MainForm2));
        readonly Indexer locator = new Indexer();
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public ContactsWindowTests()
        {
            Directory.CreateDirectory(dir);
            ContactSettings.AppDirectory = dir;
            ContactSettings.ThumbnailWidth = 200;
            ContactSettings.SortOrderSetting = 0;
            ContactSettings.PanelKindSetting = ContactSettings.PanelKind.Latin;
            KanaConverter.LoadAllMappings();
            // The shipped skin layout; the start moves its letter bar below the header band.
            Assert.True(new FontLayoutLoader(240, 320).LoadDocument(Path.GetDirectoryName(Path.GetDirectoryName(typeof(MainForm2).Assembly.Location)) + "_27118"));
            FontLayoutLoader.Placements[9, 1] += 26;
            Set(form, "SyncRoot", new object());
            Set(form, "ContactChanges", new List<ProviderHolder>());
            Set(form, "ArchiveChanges", new List<ProviderHolder>());
            Set(form, "StateKind", Kind.Ready);
            Set(form, "BlockLocator", locator);
            Set(form, "Scale", 1);
            Set(form, "IsFocused", true);
            Set(form, "Document", FormatterServices.GetUninitializedObject(typeof(PhoneStatusWindow)));
            Run("SelectEntry", -1);
            MainForm2.PendingCount = 0;
            Set(form, "handleTable", new IntPtr[2]);
            Set(form, "indexTable", new int[2]);
            Set(form, "SpriteHandles", new IntPtr[15]);
            Set(form, "Strips", new List<SlotAllocator> { new SlotAllocator(0), new SlotAllocator(1) });
            SlotAllocator.SetGlobalLevel(288);
            MainForm2.Canvas = new OfflineConnection();
            MainForm2.BoardRegion = new NativeGdi.NativeSize(240, 320);
            Set(form, "BoundsSize", MainForm2.BoardRegion);
            Set(form, "BackdropSize", new NativeGdi.NativeSize(240, 26));
            Set(form, "FooterSize", new NativeGdi.NativeSize(26, 26));
            Set(form, "MarginRegion", new NativeGdi.NativeSize(26, 26));
            Set(form, "CellRegion", new NativeGdi.NativeSize(48, 30));
            Set(form, "ItemSize", new NativeGdi.NativeSize(96, 30));
            Set(form, "CharMetrics", new NativeGdi.NativeSize(240, 20));
            Set(form, "ItemMetrics", new NativeGdi.NativeSize(240, 10));
            Set(form, "SpaceMetrics", new NativeGdi.NativeSize(240, 20));
            Set(form, "clientMetrics", new NativeGdi.NativeSize(240, 20));
            MainForm2.InsetSize = MainForm2.PadMetrics = MainForm2.IndentMetrics = MainForm2.GapSize = new NativeGdi.NativeSize(240, 20);
            Indexer.Kinds.Clear();
            Array.Clear(Indexer.Scrolls, 0, Indexer.Scrolls.Length);
            Array.Clear(Indexer.Selections, 0, Indexer.Selections.Length);
            Indexer.CurrentSlot = Kind.Contacts;
            Run("ConfigureLocator", locator, 240, 320, 20, 10);
            Run("SetLocatorBounds", locator, 0, 26, 240, 264);
            Run("ApplyLevel", (ushort)0);
            // Twenty contacts Adams..Young, one a letter, each named "name [reading]" with a number;
            // the first also has a company, a second number, a mail address, a home postal code and
            // a business address, the second an address without a postal code. Two calls a day apart.
            string[] last = { "Adams", "Baker", "Clark", "Davis", "Evans", "Fisher", "Garcia", "Harris", "Irwin", "Jones", "King", "Lewis", "Moore", "Nash", "Owen", "Parker", "Quinn", "Reed", "Scott", "Young" };
            File.WriteAllLines(PhoneStatusWindow.ContactsFile = dir + "contacts.txt", last.Select((name, i) =>
                (101 + i) + "|GeneralField9=First" + i + " " + name + " [" + name + " F" + i + "]|Number0=555" + i
                + (i == 0 ? "|GeneralField11=Acme|Number2=0312345678|Email1Address=adams@example.com|Address1PostalCode=2200012|Address2PostalCode=1000005|Address2City=Chiyoda|Address2Street=1-1" : "")
                + (i == 1 ? "|Address1City=London|Address1Street=1 Baker St" : "")));
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            File.WriteAllLines(PhoneStatusWindow.CallsFile = dir + "calls.txt", new[] {
                "2026-12-14 18:02:10|2026-12-14 18:09:45|5550|Call", "2026-12-15 09:30:00|2026-12-15 09:31:12|5551|Call" });
            Indexer.Current = null;
            Indexer.Process(RecordBase.Mode2.CallLog);
            Run("RunPipeline", true, true);
        }

        public void Dispose()
        {
            form.StopTimer();
            Set(form, "CategoryIndex", (ushort)0);
            MainForm2.DialPlanIndex = 0;
            Directory.Delete(dir, true);
        }

        object Get(string name)
        {
            return typeof(MainForm2).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(form);
        }

        object Run(string name, params object[] args)
        {
            MethodInfo method = typeof(MainForm2).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length && (args.Length == 0 || m.GetParameters()[0].ParameterType.IsInstanceOfType(args[0])));
            try
            {
                return method.Invoke(form, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                return null;
            }
        }

        // A touch as WinForms delivers it: down, the moves, up.
        void Touch(int x, params int[] ys)
        {
            Run("HandleMouseDown", form, new MouseEventArgs(MouseButtons.Left, 1, x, ys[0], 0));
            foreach (int y in ys.Skip(1))
                Run("HandleMouseMove", form, new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
            Run("HandleMouseUp", form, new MouseEventArgs(MouseButtons.Left, 1, x, ys.Last(), 0));
        }

        void Key(Keys key)
        {
            Run("HandleKeyDown", form, new KeyEventArgs(key));
        }

        // Animation timer ticks, both handlers as the constructor joins them.
        void Tick(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Run("HandleTimer", form, EventArgs.Empty);
                Run("HandleTransition", form, EventArgs.Empty);
            }
        }

        static int Scroll(Kind kind)
        {
            return Indexer.Scrolls[(int)kind];
        }

        int Selected()
        {
            return (int)Get("selectedIndex");
        }

        [Fact]
        public void StartLoadsTheStoreIntoTheListUnderLetterHeadersAndTheCallLog()
        {
            // Shown by the name before the bracket, sorted by the reading in it.
            Assert.Equal("First0 Adams ", Indexer.Clauses[0].SecondaryKey);
            Assert.Equal("Adams F0", Indexer.Clauses[0].PrimaryKey);
            Assert.Equal(Enumerable.Range(101, 20), Indexer.Clauses.Select(k => k.Revision));
            // Each letter is a 10-high header with its own group on the letter bar, which is
            // split evenly between the groups.
            Assert.Equal(new[] { "A", null, "B", null }, Indexer.Lookups.Take(4).Select(r => r.Label));
            Assert.Equal(new[] { 26, 36, 56, 66 }, Indexer.Lookups.Take(4).Select(r => r.Rank));
            Assert.Equal(20, Indexer.Groups.Count);
            Assert.Equal(new[] { 'A', 'B' }, Indexer.Groups.Take(2).Select(g => g.Separator));
            Assert.Equal(new[] { 0, 2 }, Indexer.Groups.Take(2).Select(g => g.Index));
            Assert.Equal(new[] { 26, 39 }, Indexer.Groups.Take(2).Select(g => g.Rank));
            Assert.Equal(3, Indexer.Nodes.Count);
            // The call log: newest day first, each day under a header.
            Assert.Equal(new[] { EntryKind.Header, EntryKind.Call, EntryKind.Header, EntryKind.Call }, Indexer.Slots.Select(s => s.Owner).ToArray());
            Assert.Equal(new[] { 0, 1 }, Indexer.Slots.Where(s => s.Owner == EntryKind.Call).Select(s => s.Index));
            Assert.False(MainForm2.IsLoading);
        }

        // Each contact is keyed by BuildSortKey's own rules: "name [reading]", the stored name, or
        // with no name the defaults. Each category gets a node after the two fixed ones, counts
        // its members, and as the chosen category shows only them.
        [Fact]
        public void ContactsAreKeyedByTheirFieldsAndCountedIntoTheirCategories()
        {
            File.WriteAllLines(PhoneStatusWindow.ContactsFile, new[] { "201|GeneralField9=山田 太郎 [やまだ たろう]|GeneralField11=Golf",
                "202|GeneralField15=Zed Support|GeneralField11=Work", "203|Number0=0311112222", "204|GeneralField9=Abe [abe]|GeneralField11=Work" });
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            Run("RunPipeline", true, false);
            Assert.Equal(new[] { "_24910", "abe", "Zed Support", "やまだ たろう" }, Indexer.Clauses.Select(k => k.PrimaryKey));
            Assert.Equal(new[] { "_24916", "Abe ", "Zed Support", "山田 太郎 " }, Indexer.Clauses.Select(k => k.SecondaryKey));
            Assert.Equal(new[] { "Golf", "Work" }, Indexer.Nodes.Skip(2).Select(n => n.Text));
            Assert.Equal(new[] { 1, 2 }, Indexer.Nodes.Skip(2).Select(n => (int)n.Codes[0]));

            Set(form, "CategoryIndex", (ushort)3);
            Run("RunPipeline", false, false);
            Assert.Equal(new[] { 204, 202 }, Indexer.Lookups.Where(r => r.Owner > EntryKind.Header).Select(r => Indexer.Clauses[r.Index].Revision));
            Set(form, "CategoryIndex", (ushort)0);
        }

        [Fact]
        public void TappingARowSelectsItsContactAndMovesTheMark()
        {
            Touch(100, 40);
            Assert.Equal(101, Selected());
            Assert.True(Indexer.Lookups[1].IsActive);
            // Baker's row, 66-85, after the B header.
            Touch(100, 70);
            Assert.Equal(102, Selected());
            Assert.Equal(new[] { 3 }, Indexer.Lookups.Select((r, i) => r.IsActive ? i : -1).Where(i => i >= 0));
            // A header row is no contact: the selection stays.
            Touch(100, 58);
            Assert.Equal(102, Selected());
        }

        [Fact]
        public void TheLetterBarJumpsToAGroupAndScrubsThroughIt()
        {
            // The bar's fourth group, D at y 65-77: the D header (list position 90) goes to the top.
            Run("HandleMouseDown", form, new MouseEventArgs(MouseButtons.Left, 1, 230, 70, 0));
            Assert.Equal(Kind.GroupIndex, Indexer.CurrentSlot);
            Assert.Equal(-90, Scroll(Kind.Contacts));
            // Beside the bar the 220 pixels are split between the group's two stops, the header
            // and Davis; past half way the list is at Davis.
            Run("HandleMouseMove", form, new MouseEventArgs(MouseButtons.Left, 0, 70, 70, 0));
            Assert.Equal(-100, Scroll(Kind.Contacts));
            Run("HandleMouseUp", form, new MouseEventArgs(MouseButtons.Left, 1, 70, 70, 0));
            Assert.Equal(Kind.Contacts, Indexer.CurrentSlot);
            // Y jumps as far as the list goes: its last row ends at the bottom, one row beyond.
            Touch(230, 280);
            Assert.Equal(locator.GetOffset(Kind.Contacts), Scroll(Kind.Contacts));
            // Adams and thirty Youngs: the last group's 31 stops, its header and each Young, share
            // the 220 pixels; 80 pixels from the bar is stop 11, Young20 at list position 266.
            File.WriteAllLines(PhoneStatusWindow.ContactsFile, new[] { "201|GeneralField9=Adams" }.Concat(Enumerable.Range(0, 30).Select(i => (202 + i) + "|GeneralField9=Young" + (10 + i))));
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            Run("RunPipeline", true, false);
            Run("HandleMouseDown", form, new MouseEventArgs(MouseButtons.Left, 1, 230, 250, 0));
            Run("HandleMouseMove", form, new MouseEventArgs(MouseButtons.Left, 0, 140, 250, 0));
            Assert.Equal(26 - Indexer.Lookups[13].Rank, Scroll(Kind.Contacts));
        }

        [Fact]
        public void KeysDragsAndFlingsScrollAndSettleOnTheTimer()
        {
            Key(Keys.Down);
            Assert.Equal(-40, Scroll(Kind.Contacts));
            // Up past the top overshoots by one row, and the next tick brings the list back.
            Key(Keys.Up);
            Key(Keys.Up);
            Assert.Equal(20, Scroll(Kind.Contacts));
            Tick(2);
            Assert.Equal(0, Scroll(Kind.Contacts));
            // A drag moves the list with the finger; let go, it flings on and slows down.
            Touch(100, 250, 220, 190, 160);
            Assert.Equal(-90, Scroll(Kind.Contacts));
            Tick(1);
            int first = Scroll(Kind.Contacts) + 90;
            Tick(1);
            int second = Scroll(Kind.Contacts) + 90 - first;
            Assert.True(first < 0 && second < 0, first + " " + second);
            Tick(40);
            int rest = Scroll(Kind.Contacts);
            Tick(5);
            Assert.Equal(rest, Scroll(Kind.Contacts));
            Assert.InRange(rest, locator.GetOffset(Kind.Contacts), 0);
        }

        [Fact]
        public void TheToolbarIconSlidesToTheCallLogAndTheCellRowOpensItsMenu()
        {
            Touch(10, 10);
            Assert.Equal(Kind.SlideUp, Indexer.CurrentSlot);
            Tick(40);
            Assert.Equal(Kind.SlotList, Indexer.CurrentSlot);
            // The call log's menu: Select, Call, Add, Message and Back, stacked above the first
            // cell. A tap beside it closes it again.
            Touch(20, 300);
            Assert.Equal(Kind.AlphaList, Indexer.CurrentSlot);
            Assert.Equal(new[] { 140, 170, 200, 230, 260 }, Indexer.AlphaItems.Select(r => r.Rank));
            Touch(200, 100);
            Assert.Equal(Kind.SlotList, Indexer.CurrentSlot);
            // The recent list, then back to the contacts.
            Touch(10, 10);
            Tick(40);
            Assert.Equal(Kind.GapList, Indexer.CurrentSlot);
            Touch(10, 10);
            Tick(40);
            Assert.Equal(Kind.Contacts, Indexer.CurrentSlot);
        }

        // The second bottom cell opens the category list: a tap on a category lists only its
        // members, a second tap marks it with them, so a mail to them is named after it.
        [Fact]
        public void TheSecondCellsCategoryListFiltersTheContactsAndMarksAGroup()
        {
            Touch(60, 300);
            Tick(40);
            Assert.Equal(Kind.NodeList, Indexer.CurrentSlot);
            // The third row, 66-85, is Acme, the category of Adams alone.
            Touch(100, 70);
            Assert.Equal(new[] { 101 }, Indexer.Lookups.Where(r => r.Owner > EntryKind.Header).Select(r => Indexer.Clauses[r.Index].Revision));
            Touch(100, 70);
            Assert.True(Indexer.Nodes[2].IsLocked && Indexer.Clauses[0].IsEnabled);
            Assert.Equal(1, MainForm2.PendingCount);
            Assert.Equal("Acme", Run("LookupEntryName"));
        }

        // While the chosen category hides the selected contact, a new contact and a change that
        // the list cannot place leave the selection on its contact.
        [Fact]
        public void StoreChangesKeepASelectionThatTheChosenCategoryHides()
        {
            Touch(100, 70);
            Touch(60, 300);
            Tick(40);
            Touch(100, 70);
            File.AppendAllLines(PhoneStatusWindow.ContactsFile, new[] { "121|GeneralField9=Zoe", "122|GeneralField9=Zack" });
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            Run("ApplyOperation", PhoneStatusWindow.NotificationEvent.ItemCreatedLocal, 121);
            Run("ApplyOperation", PhoneStatusWindow.NotificationEvent.ItemChangedLocal, 122);
            Assert.Equal(102, Selected());
            Assert.Equal(21, Indexer.Clauses.Count);
        }

        // The third opens the dial-prefix list; the entry tapped there wraps every number dialled.
        [Fact]
        public void TheThirdCellsPrefixListChoosesTheDialPlan()
        {
            ContactSettings.SkinEntries.Clear();
            ContactSettings.SkinEntries.Add(new ContactSettings.SkinEntry { IsDefault = ContactSettings.Toggle.On, IsHidden = ContactSettings.Toggle.Off, Title = "_1", Path = "184", Description = "" });
            locator.Rebuild();
            Touch(110, 300);
            Tick(40);
            Assert.Equal(Kind.RangeView, Indexer.CurrentSlot);
            Touch(100, 50);
            Assert.Equal(1, MainForm2.DialPlanIndex);
            Assert.Equal("184_231765550", MainForm2.ApplyDialPlan(null, "5550"));
        }

        // On the call log a second tap marks a row; Message sends one message to the marked rows.
        [Fact]
        public void MarkedCallLogRowsGetOneMessage()
        {
            ContactSettings.ImageOpacity = 50;
            Touch(10, 10);
            Tick(40);
            Touch(100, 40);
            Touch(100, 40);
            Touch(100, 70);
            Touch(100, 70);
            Assert.Equal(new[] { 1, 3 }, Indexer.Slots.Select((s, i) => s.IsLocked ? i : -1).Where(i => i >= 0));
            // The menu's fourth row, 230-259, is Message.
            Touch(20, 300);
            Touch(50, 240);
            Assert.Equal("sms:5551_221685550", Indexer.HistoryEntries.Single().Arguments);
        }

        // Back in the window on another day, the day headers are labelled again.
        [Fact]
        public void ActivationOnAnotherDayLabelsTheDayHeadersAgain()
        {
            Indexer.Slots[0].Text = "";
            Set(form, "LabelDay", DateTime.Today);
            form.RunLifecycle(true);
            Assert.Equal("", Indexer.Slots[0].Text);
            Set(form, "LabelDay", DateTime.Today.AddDays(-1));
            form.RunLifecycle(true);
            DateTime day = new DateTime(2026, 12, 15);
            Assert.StartsWith(Indexer.FormatDate(ref day), Indexer.Slots[0].Text);
        }

        // The detail's text rows, in the order they are drawn.
        static IEnumerable<ExtendedItem> DetailTexts()
        {
            return Indexer.Entries.Where(e => e.Kind >= ExtendedItem.CellKind.GroupText && e.Kind <= ExtendedItem.CellKind.TextLine);
        }

        [Fact]
        public void TheActionKeyOpensTheSelectedContactsDetailAndEscapeLeavesIt()
        {
            // The setting under which postal codes get their mark.
            ContactSettings.StatusText = "_25260";
            Key(Keys.Return);
            Assert.Equal(Kind.Contacts, Indexer.CurrentSlot);
            Touch(100, 40);
            Key(Keys.Return);
            Tick(40);
            Assert.Equal(Kind.CustomView, Indexer.CurrentSlot);
            // The header with the name and company, then the numbers, the mail address and the
            // two postal addresses, the complete one first, each group opened by a spacer.
            Assert.Equal(new[] { "First0 Adams ", "Acme" }, Indexer.Entries.Skip(1).Take(2).Select(e => e.Details));
            Assert.Equal(new[] { "5550", "0312345678", "adams@example.com" }, DetailTexts().Take(3).Select(e => e.Details));
            Assert.Equal(new[] { "〒100_253800005_25386Chiyoda_253981-1", "〒220_253800012_25386" }, DetailTexts().Skip(3).Select(e => e.Details));
            Assert.Equal(4, Indexer.Entries.Count(e => e.Kind == ExtendedItem.CellKind.Spacer));
            // Drawn through the strips from the header at the top of the view down to the row that
            // crosses its bottom (264), the second address, which ends at 281.
            Assert.Equal(new[] { 0, 281 }, new[] { ((List<SlotAllocator>)Get("Strips"))[0].Anchor, ((List<SlotAllocator>)Get("Strips"))[0].Cursor });
            Key(Keys.Escape);
            Tick(40);
            Assert.Equal(Kind.Contacts, Indexer.CurrentSlot);
        }

        [Fact]
        public void AMarkedContactsFirstNumberMailAndAddressTakePart()
        {
            Touch(100, 40);
            Assert.All(DetailTexts(), e => Assert.False(e.IsLocked));
            // A second tap marks the contact.
            Touch(100, 40);
            Assert.Equal(new[] { true, false, true, true, false }, DetailTexts().Select(e => e.IsLocked));
            Touch(100, 40);
            Assert.All(DetailTexts(), e => Assert.False(e.IsLocked));
        }

        [Fact]
        public void EachContactsAddressesGiveTheirOwnCellKind()
        {
            // Adams: postal code and address, then only a postal code. Baker: an address without
            // a postal code. Clark: no address, so no address row.
            Touch(100, 40);
            Assert.Equal(new[] { ExtendedItem.CellKind.Postal, ExtendedItem.CellKind.PostalOnly }, Indexer.Entries.Where(e => e.Flags == 2 && e.Rank < 0).Select(e => e.Kind).ToArray());
            Touch(100, 70);
            Assert.Equal(new[] { ExtendedItem.CellKind.Plain }, Indexer.Entries.Where(e => e.Flags == 2 && e.Rank < 0).Select(e => e.Kind).ToArray());
            Touch(100, 100);
            Assert.DoesNotContain(Indexer.Entries, e => e.Flags == 2);
        }

        [Fact]
        public void DeactivationStopsAFlingAndMinimiseKeepsTheWindowOpen()
        {
            locator.ApplyRatio(-30);
            Set(form, "IsFocused", false);
            form.RunLifecycle(false);
            Tick(3);
            Assert.Equal(0, Scroll(Kind.Contacts));

            FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
            Run("HandleClosing", form, closing);
            Assert.False(closing.Cancel);
            ContactSettings.SortOrderSetting = ContactSettings.SortOrder.Minimize;
            Run("HandleClosing", form, closing);
            Assert.True(closing.Cancel);
        }

        [Fact]
        public void NavigationTokensMoveTheSelectionPastHeadersAndStopAtTheEnds()
        {
            Touch(100, 40);
            Run("DispatchToken", Kind.Next);
            Assert.Equal(102, Selected());
            Assert.True(Indexer.Lookups[3].IsActive);
            Assert.False(Indexer.Lookups[1].IsActive);
            Run("DispatchToken", Kind.Previous);
            Run("DispatchToken", Kind.Previous);
            Assert.Equal(101, Selected());
            Run("DispatchToken", Kind.PageDown);
            Run("DispatchToken", Kind.PageDown);
            Run("DispatchToken", Kind.PageDown);
            Run("DispatchToken", Kind.PageDown);
            Run("DispatchToken", Kind.PageDown);
            Run("DispatchToken", Kind.PageDown);
            Run("DispatchToken", Kind.Next);
            Assert.Equal(120, Selected());
            Run("DispatchToken", Kind.First);
            Assert.Equal(101, Selected());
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
        public void HitTestsKnowEachRegion()
        {
            // The letter bar: its 20-pixel column from the header band down.
            Assert.Equal(new[] { true, true, false, false }, new[] { (220, 26), (240, 286), (219, 100), (230, 25) }.Select(p => (bool)Run("IsPointInColumn", p.Item1, p.Item2)));
            // The header band includes its right edge but not its bottom row; the toolbar icon
            // is its first 26 pixels and the scroll strip its last.
            Assert.Equal(new[] { true, false }, new[] { (240, 25), (0, 26) }.Select(p => (bool)Run("IsWithinBounds", p.Item1, p.Item2)));
            Assert.Equal(new[] { true, false }, new[] { (26, 0), (27, 0) }.Select(p => (bool)Run("IsOnToolbarIcon", p.Item1, p.Item2)));
            Assert.Equal(new[] { true, false }, new[] { (214, 0), (213, 0) }.Select(p => (bool)Run("CanMoveVertically", p.Item1, p.Item2)));
            // Below the list is the bottom cell row.
            Assert.Equal(new[] { true, false }, new[] { (0, 291), (0, 290) }.Select(p => (bool)Run("IsOnBottomCells", p.Item1, p.Item2)));
            // An open menu of two rows sits above its cell, 96 wide, from the board's left.
            Indexer.CurrentSlot = Kind.AlphaList;
            Indexer.AlphaItems.Clear();
            Indexer.AlphaItems.AddRange(new[] { new RankedItem(), new RankedItem() });
            Assert.Equal(new[] { true, true, false, false }, new[] { (0, 230), (96, 290), (97, 250), (50, 229) }.Select(p => (bool)Run("IsOnMenu", p.Item1, p.Item2)));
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
            Set(form, "StateKind", Kind.Dialog);
            Set(form, "isPrimed", true);
            Run("HandleCommand", PhoneStatusWindow.NotificationEvent.ItemChangedLocal, PhoneStatusWindow.NotificationFlags.Synchronized, 9, 0, 0);
            Run("HandleCommand", PhoneStatusWindow.NotificationEvent.ItemChangedRemote, PhoneStatusWindow.NotificationFlags.Synchronized, 9, 0, 0);
            Run("HandleCommand", PhoneStatusWindow.NotificationEvent.ItemCreatedLocal, PhoneStatusWindow.NotificationFlags.Synchronized, 9, 0, 0);
            Assert.True(form.IsTimerRunning());

            // The remote change folds onto the local one, so one change and one creation are kept;
            // only the change waits for the archive refresh.
            List<ProviderHolder> items = (List<ProviderHolder>)Get("ContactChanges");
            Assert.Equal(new[] { PhoneStatusWindow.NotificationEvent.ItemChangedLocal, PhoneStatusWindow.NotificationEvent.ItemCreatedLocal }, items.Select(i => i.Provider).ToArray());
            Assert.Equal(2, ((List<ProviderHolder>)Get("ArchiveChanges")).Count);
        }

        [Fact]
        public void NotificationsWithoutTheSynchronizedFlagAreIgnored()
        {
            Set(form, "StateKind", Kind.Dialog);
            Run("HandleCommand", PhoneStatusWindow.NotificationEvent.ItemDeletedLocal, PhoneStatusWindow.NotificationFlags.None, 9, 0, 0);

            Assert.False(form.IsTimerRunning());
            Assert.Empty((List<ProviderHolder>)Get("ArchiveChanges"));
        }

        [Fact]
        public void ADialPlanIsOnlyAppliedWithAnActiveRange()
        {
            MainForm2.DialPlanIndex = 0;
            Assert.Equal("0123", MainForm2.ApplyDialPlan("0123", "+49123"));
            Assert.Equal("+49123", MainForm2.ApplyDialPlan(null, "+49123"));
        }

        [Fact]
        public void TheLicenceCheckFailsWithoutADeviceId()
        {
            Set(form, "Label", "TouchContact");
            Set(form, "permutationTable", new byte[1]);
            Set(form, "SourceBuffer", new byte[1]);
            ContactSettings.IsRunning = false;

            Assert.Equal(false, Run("VerifySignature", false));
            Assert.False(ContactSettings.IsRunning);
        }
    }
    // The window's own start on a skin folder whose image _18632 is a text file: the code shows its
    // box, and the window closes once the message loop shows it, as with a missing layout.
    [Collection("Message boxes")]
    public class ContactsWindowStartTests
    {
        [Fact]
        public void ASkinImageThatFailsToLoadShowsTheBoxAndTheWindowClosesOnceShown()
        {
            string bin = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            string appDirectory = SettingsManager.AppDirectory;
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(bin), Path.GetFileName(bin) + "_*"))
                File.Copy(file, dir + "skin" + Path.GetFileName(file).Substring(Path.GetFileName(bin).Length));
            File.WriteAllText(dir + "skin_21218_18632", "not an image");
            byte[] skins = System.Text.Encoding.Unicode.GetBytes(dir + "skin" + Path.DirectorySeparatorChar + "x");
            ContactSettings.RegSetValueEx(SettingsKey(), "_27076", 0, 1, skins, skins.Length);
            List<string> boxes = new List<string>();
            MainForm2 form;
            try
            {
                using (Timer timer = new Timer { Interval = 50 })
                {
                    timer.Tick += delegate
                    {
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm2) && f.Visible).ToList())
                        {
                            boxes.Add(box.Text);
                            box.Close();
                        }
                    };
                    timer.Start();
                    form = new MainForm2();
                    Application.Run(form);
                }
            }
            finally
            {
                ContactSettings.RegDeleteValue(SettingsKey(), "_27076");
                SettingsManager.AppDirectory = appDirectory;
                Directory.Delete(dir, true);
            }
            Assert.Single(boxes);
            Assert.True(form.IsDisposed);
        }
    }
}
