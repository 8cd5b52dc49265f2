using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Dialogs;
using Xunit;
using static App.Tests.TestSupport;
using Event = App.PhoneStatusWindow.NotificationEvent;
using Kind = App.Indexer.Kind;
using Toggle = App.ContactSettings.Toggle;

namespace App.Tests
{
    // The contacts window's commands, run through its own code on a window made without its
    // constructor (which needs a skin). Pop-ups are answered as they open and noted as
    // "mode:caption:text"; hidden texts read "_<n>" or, for the window's own texts, "".
    [Collection("App.Indexer statics")]
    public class ContactsCommandsTests : IDisposable
    {
        readonly MainForm2 form = (MainForm2)FormatterServices.GetUninitializedObject(typeof(MainForm2));
        readonly List<string> popups = new List<string>();
        readonly List<Form> shown = new List<Form>();
        readonly List<int> buttons = new List<int>();
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        PhoneStatusWindow store;

        public ContactsCommandsTests()
        {
            Directory.CreateDirectory(dir);
            new FontLayoutLoader(240, 320);
            Set(form, "SyncRoot", new object());
            Set(form, "Strips", new List<SlotAllocator>());
            Set(form, "ContactChanges", new List<ProviderHolder>());
            Set(form, "ArchiveChanges", new List<ProviderHolder>());
            Set(form, "StateKind", Kind.Ready);
            Set(form, "CharSize", new NativeGdi.NativeSize(200, 20));
            MainForm2.TabSize = MainForm2.IndentSize = new NativeGdi.NativeSize(180, 30);
            Set(form, "Label", "TouchContact");
            Set(form, "permutationTable", new byte[1]);
            Set(form, "SourceBuffer", new byte[1]);
            Set(form, "inputHandler", new ContactSettings("App", false));
            MainForm2.Canvas = new OfflineConnection();
            MainForm2.PendingCount = 0;
            ContactSettings.IsRunning = false;
            ContactSettings.AppDirectory = dir;
            Indexer.Clauses.Clear(); Indexer.Lookups.Clear(); Indexer.Kinds.Clear(); Indexer.HistoryEntries.Clear(); Indexer.Archive.Clear(); Indexer.Nodes.Clear();
            Indexer.CurrentSlot = Kind.Contacts;
            File.WriteAllLines(PhoneStatusWindow.ContactsFile = dir + "contacts.txt", new[] {
                "101|GeneralField9=Taro|Number2=0312345678|Email1Address=taro@example.com",
                "102|GeneralField9=Hanako|Number0=5551234|Email1Address=hanako@example.com|Email2Address=ito@example.com" });
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            for (int i = 0; i < 2; i++)
                Indexer.Clauses.Add(new SortKey { SecondaryKey = PhoneStatusWindow.Contacts[i].Info.GeneralField9, Revision = PhoneStatusWindow.Contacts[i].Id, Priority = i });
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            form.StopTimer();
            if (store != null)
                ((FileSystemWatcher)typeof(PhoneStatusWindow).GetField("watcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(store)).EnableRaisingEvents = false;
            Directory.Delete(dir, true);
        }

        // Runs the form's method; each skinned pop-up gets answer when it asks, OK otherwise, and
        // other dialogs are cancelled.
        object Run(DialogResult answer, string name, params object[] args)
        {
            HashSet<Form> seen = new HashSet<Form>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form popup in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
                {
                    MainForm skinned = popup as MainForm;
                    shown.Add(popup);
                    int mode = skinned != null ? (int)typeof(MainForm).GetField("mode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(skinned) : -1;
                    popups.Add(skinned != null ? mode + ":" + skinned.Text + ":" + skinned.statusText : "box:" + popup.Text);
                    buttons.Add(popup.Controls.Count > 0 ? popup.Controls[0].Controls.OfType<Button>().Count() : 0);
                    popup.DialogResult = mode == 0 || mode == 3 || mode == 4 ? answer : skinned != null ? DialogResult.OK : DialogResult.Cancel;
                }
            };
            timer.Start();
            try
            {
                return typeof(MainForm2).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                    .Single(m => m.Name == name && m.GetParameters().Length == args.Length && !m.IsGenericMethod).Invoke(form, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                timer.Dispose();
            }
        }

        object Run(string name, params object[] args)
        {
            return Run(DialogResult.Yes, name, args);
        }

        // Job 1 and the licence: the call is asked for with the number in the prompt, then the
        // licence check refuses it with its own pop-up, so nothing is dialled or recorded. A
        // declined question stops before the licence check.
        [Fact]
        public void ACallIsConfirmedThenRefusedWithoutALicence()
        {
            ContactSettings.SetPrimaryFlag1(Toggle.On);
            SettingsLoader.ItemValues[9] = "_23194?";
            Run("SelectEntry", 0);

            Run("CallSelected");
            Assert.Equal(new[] { "0::0312345678?", "1::" }, popups);
            Run(DialogResult.No, "CallSelected");
            Assert.Equal(3, popups.Count);
            Assert.Empty(Indexer.Archive);
            Assert.DoesNotContain("Phone.Talk", output.ToString());

            // The dial route of the normal display mode, reached once a licence has verified.
            Run("DialNumber", "0312345678");
            Assert.Equal("Phone.Talk 0312345678", output.ToString().Trim());
        }

        // On the call log, Call asks for the selected row's number, not the selected contact's.
        [Fact]
        public void CallOnTheCallLogDialsTheSelectedRow()
        {
            ContactSettings.SetPrimaryFlag1(Toggle.On);
            SettingsLoader.ItemValues[9] = "_23194";
            Run("SelectEntry", 0);
            Indexer.Records.Clear();
            Indexer.Records.Add(new RecentEntry { Location = "5552001" });
            Indexer.Slots.Clear();
            Indexer.Slots.Add(new TextItem(false) { Owner = RecentEntry.EntryKind.Call });
            Indexer.Selections[(int)Kind.Recent] = 0;
            Indexer.CurrentSlot = Kind.Recent;
            Run(DialogResult.No, "CallSelected");
            Assert.Equal(new[] { "0::5552001" }, popups);
        }

        // The dial plan of the chosen prefix entry wraps the number; without one it is unchanged.
        [Fact]
        public void TheChosenDialPlanWrapsTheNumberOnce()
        {
            ContactSettings.SkinEntries.Clear();
            ContactSettings.SkinEntries.Add(new ContactSettings.SkinEntry());
            ContactSettings.SkinEntries.Add(new ContactSettings.SkinEntry { Path = "1234", Description = "#9", IsHidden = Toggle.Off });
            Indexer.Ranges.Clear();
            Indexer.Ranges.Add(new TextItem(false) { Index = 0 });
            Indexer.Ranges.Add(new TextItem(false) { Index = 1 });
            try
            {
                MainForm2.DialPlanIndex = 1;
                Assert.Equal("1234_23176312345678_23188#9", MainForm2.ApplyDialPlan("999", "312345678"));
                // A number that already holds the marker is left as it is.
                Assert.Equal("312_23152", MainForm2.ApplyDialPlan(null, "312_23152"));
                MainForm2.DialPlanIndex = 0;
                Assert.Equal("312345678", MainForm2.ApplyDialPlan(null, "312345678"));
            }
            finally
            {
                MainForm2.DialPlanIndex = 0;
            }
        }

        // Job 2: a missing program is refused with a warning naming it; a shell launch of a mail
        // target succeeds and goes to the recent list, which is saved.
        [Fact]
        public void AMissingProgramWarnsAndAShellLaunchIsRecorded()
        {
            Assert.Equal(false, Run("StartAndWatchProcess", RecentEntry.EntryKind.Program, 0, 0, "", "", "", "", "\\no\\such.exe", "", false));
            Assert.Equal(new[] { "1::\\no\\such.exe" }, popups);
            Assert.Empty(Indexer.HistoryEntries);

            Assert.Equal(true, Run("StartAndWatchProcess", RecentEntry.EntryKind.Email, 0, 0, "Taro", "", "", "", "mailto:taro@example.com", "", false));
            Assert.Equal(RecentEntry.EntryKind.Email, Indexer.HistoryEntries.Single().Kind);
            Assert.Equal("mailto:taro@example.com", Indexer.HistoryEntries[0].Arguments);
            Assert.True(File.Exists(dir + "recent.dat"));
        }

        // Job 3: the input box comes pre-filled, a button list gets one more button than asked
        // for and none without any; the full dialog and the plain error box follow.
        [Fact]
        public void EachPopUpKindShowsWhatItWasGiven()
        {
            string[] none = null;
            while (FontLayoutLoader.Fonts.Count < 20)
                FontLayoutLoader.Fonts.Add(new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 10));
            Run(DialogResult.Cancel, "ShowPopup", "_1", "_2", (MainForm.ViewMode)3, true, false, "abc", none);
            Assert.Equal("abc", ((MainForm)shown[0]).inputBox.Text);
            Assert.False(MainForm2.Aborted);
            Assert.Equal(false, Run("ShowPopup", "_1", "_2", (MainForm.ViewMode)4, true, false, null, none));
            Run("ShowPopup", "_1", "_2", (MainForm.ViewMode)4, true, false, null, new[] { "_3", "_4" });
            // Unfocused, the full dialog waits while the setting asks for that.
            Set(form, "IsFocused", true);
            Run("RunGuardedSection");
            Run("ShowErrorMessage", "_5", false);
            Assert.Equal(new[] { "3:_2:_1", "4:_2:_1", "5::", "box:" }, popups);
            Assert.Equal(new[] { 2, 3, 0 }, buttons.Take(3));
        }

        // Job 4: unlicensed, the check refuses with its pop-up when registration is allowed and
        // silently otherwise, and nothing marks the program as running.
        [Fact]
        public void TheLicenceCheckRefusesWithItsOwnPopUp()
        {
            Assert.Equal(false, Run("CheckActivation", true));
            Assert.Equal(new[] { "1::" }, popups);
            Assert.Equal(false, Run("CheckActivation", false));
            Assert.Single(popups);
            Assert.False(ContactSettings.IsRunning);
        }

        void Notify(Event kind, int id, int mode)
        {
            Run("HandleCommand", kind, PhoneStatusWindow.NotificationFlags.Synchronized, id, 0, mode);
        }

        static bool Within(int milliseconds, Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); !done(); Thread.Sleep(50))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        // The file is replaced whole, so the store's watcher never reads it half written.
        static void ReplaceContacts(params string[] lines)
        {
            File.WriteAllLines(PhoneStatusWindow.ContactsFile + ".new", lines);
            File.Replace(PhoneStatusWindow.ContactsFile + ".new", PhoneStatusWindow.ContactsFile, null);
        }

        string Names()
        {
            return string.Join(",", Indexer.Clauses.Select(k => k.SecondaryKey));
        }

        // Job 5: edits of contacts.txt reach the list through the store's notifications, applied at
        // once while idle and, during a pop-up, by the one-second timer after the last one. The
        // selection stays on its contact, and moves on when that contact goes; a recent entry
        // follows its contact and is unlinked when it goes.
        [Fact]
        public void ContactsFileEditsReachTheListAndTheSelectionAndRecentLinksFollow()
        {
            Set(form, "CharMetrics", new NativeGdi.NativeSize(240, 20));
            Set(form, "ItemMetrics", new NativeGdi.NativeSize(240, 10));
            Set(form, "BlockLocator", new Indexer());
            Set(form, "IsFocused", true);
            KanaConverter.LoadAllMappings();
            Run("RunPipeline", true, false);
            Run("SelectEntry", 0);
            store = new PhoneStatusWindow((Action<Event, PhoneStatusWindow.NotificationFlags, int, int, int>)Delegate.CreateDelegate(
                typeof(Action<Event, PhoneStatusWindow.NotificationFlags, int, int, int>), form, typeof(MainForm2).GetMethod("HandleCommand", BindingFlags.NonPublic | BindingFlags.Instance)));
            Set(form, "Document", store);
            RecentEntry recent = new RecentEntry { UseCount = 102, Position = 0 };
            Indexer.HistoryEntries.Add(recent);

            ReplaceContacts("101|GeneralField9=Aki", "102|GeneralField9=Hanako|Number0=5551234", "103|GeneralField9=Zed");
            Assert.True(Within(5000, () => Names() == "Aki,Hanako,Zed"));
            Assert.Equal("Hanako", Indexer.Clauses[(int)Run("SelectedEntry")].SecondaryKey);
            Assert.Equal(1, recent.Position);

            Set(form, "StateKind", Kind.Dialog);
            Set(form, "isPrimed", true);
            ReplaceContacts("101|GeneralField9=Aki", "103|GeneralField9=Zed");
            Assert.True(Within(5000, () => form.IsTimerRunning()));
            Set(form, "StateKind", Kind.Ready);
            Assert.Equal("Aki,Hanako,Zed", Names());
            Assert.True(Within(3000, () => Names() == "Aki,Zed" && recent.Position == -1));
            Assert.Equal("Zed", Indexer.Clauses[(int)Run("SelectedEntry")].SecondaryKey);
        }

        // After a contact goes, another comes in further down and a third moves to the end, Call
        // on each row still dials that row's own contact: the store positions follow the store.
        [Fact]
        public void AfterStoreChangesEachRowCallsItsOwnContact()
        {
            Set(form, "BlockLocator", new Indexer());
            KanaConverter.LoadAllMappings();
            ContactSettings.SetPrimaryFlag1(Toggle.On);
            SettingsLoader.ItemValues[9] = "_23194";
            string[] lines = Enumerable.Range(201, 5).Select(id => id + "|GeneralField9=N" + id + "|Number0=0" + id).ToArray();
            File.WriteAllLines(PhoneStatusWindow.ContactsFile, lines);
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            Run("RunPipeline", true, false);
            Run("SelectEntry", -1);

            lines[0] = "201|GeneralField9=Z201|Number0=0201";
            File.WriteAllLines(PhoneStatusWindow.ContactsFile, new[] { lines[0], lines[2], lines[3], "206|GeneralField9=N206|Number0=0206", lines[4] });
            PhoneStatusWindow.Contacts = PhoneStatusWindow.ReadContacts();
            Notify(Event.ItemDeletedLocal, 202, 0);
            Notify(Event.ItemCreatedLocal, 206, 0);
            Notify(Event.ItemChangedLocal, 201, 0);
            Assert.Equal(new[] { 203, 204, 205, 206, 201 }, Indexer.Clauses.Select(k => k.Revision));
            for (int i = 0; i < Indexer.Clauses.Count; i++)
            {
                Run("SelectEntry", i);
                Run(DialogResult.No, "CallSelected");
            }
            Assert.Equal(Indexer.Clauses.Select(k => "0::0" + k.Revision), popups);
        }

        // Recent entries come back from their file without a row; the start links each to its
        // contact's row again.
        [Fact]
        public void SavedRecentEntriesAreLinkedToTheirContactsAtStart()
        {
            Set(form, "BlockLocator", new Indexer());
            KanaConverter.LoadAllMappings();
            RecentEntry.AddAppEntry(RecentEntry.EntryKind.Email, 101, 0, "", "Taro", "", "mailto:taro@example.com", "", "Taro");
            Run("RunPipeline", true, false);
            Assert.Equal(1, Indexer.HistoryEntries.Single().Position);
        }

        // The queue: a repeat of one contact's notification is dropped, remote and local alike;
        // only changes and deletions wait for the archive refresh; a notification for another
        // contact ends the one-contact batch. Remote kinds queue without the timer.
        [Fact]
        public void QueuedNotificationsDropRepeatsAndEndTheBatchForAnotherContact()
        {
            Set(form, "StateKind", Kind.Dialog);
            Set(form, "isPrimed", true);
            List<ProviderHolder> items = (List<ProviderHolder>)typeof(MainForm2).GetField("ContactChanges", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            List<ProviderHolder> archive = (List<ProviderHolder>)typeof(MainForm2).GetField("ArchiveChanges", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

            Notify(Event.ItemCreatedRemote, 7, 1);
            Assert.False(form.IsTimerRunning());
            Notify(Event.ItemCreatedLocal, 7, 0);
            Assert.True(form.IsTimerRunning());
            Assert.Equal(Event.ItemCreatedRemote, items.Single().Provider);
            Assert.Empty(archive);

            Notify(Event.ItemDeletedLocal, 9, 0);
            Assert.Empty(items);
            Assert.Equal(9, archive.Single().Generation);
        }

        // Job 6: a picture that already fits the screen is copied as it is. (One that needs scaling
        // is drawn through the GDI stand-in, whose handles Mono's Image.FromHbitmap cannot read.)
        // The picker hands on to the file dialog, and cancelling it gives no file.
        [Fact]
        public void AFittingPictureIsCopiedAndTheCancelledPickerGivesNone()
        {
            MainForm2.ScreenSize = new NativeGdi.NativeSize(240, 320);
            new System.Drawing.Bitmap(240, 100).Save(dir + "fits.bmp", System.Drawing.Imaging.ImageFormat.Bmp);

            Assert.Equal(true, Run("DrawScaledImage", Indexer.Clauses[0], dir + "a.bmp", dir + "fits.bmp"));
            Assert.Equal(File.ReadAllBytes(dir + "fits.bmp"), File.ReadAllBytes(dir + "a.bmp"));

            Assert.Null(Run("PickPictureFile"));
            Assert.Equal(new[] { "box:_23272" }, popups);
        }

        // Job 7: each address of a marked contact is one recipient, joined with the separator;
        // length counts them, and the count goes into the 5000 limit with the text, so a report
        // that fits the caller's length exactly is refused by its three recipients. Message mails
        // the marked contacts.
        [Fact]
        public void MarkedContactsBecomeTheMailsRecipients()
        {
            Run("MarkEntry", Indexer.Clauses[0]);
            Run("MarkEntry", Indexer.Clauses[1]);
            Assert.Equal(2, MainForm2.PendingCount);
            object[] args = { 0, true };
            string report = (string)Run("BuildReport", args);

            Assert.Equal("_25434Taro_25536taro@example.com_25544_22168_25434Hanako_25536hanako@example.com_25544_22168_25434Hanako_25536ito@example.com_25544", report);
            Assert.Equal(3, args[0]);
            Assert.Equal("", Run("BuildReport", 5000 - report.Length, true));

            Run("SendMessage");
            Assert.Equal("mailto:" + report, Indexer.HistoryEntries.Single().Arguments);
        }

        // A group names the marked contacts only when they are exactly its members; locked
        // entries of a recent list give their addresses.
        [Fact]
        public void AGroupNamesExactlyItsMarkedMembers()
        {
            Indexer.Nodes.Add(new TextItem(false) { Text = "_1", IsLocked = true });
            Indexer.Clauses[0].IsEnabled = true;
            Indexer.Clauses[0].ShortValues = new List<ushort> { 0 };
            Indexer.Clauses[1].ShortValues = new List<ushort>();
            Assert.Equal("_1", Run("LookupEntryName"));
            Indexer.Clauses[1].ShortValues.Add(0);
            Assert.Null(Run("LookupEntryName"));

            List<RecentEntry> recent = new List<RecentEntry> { new RecentEntry { Location = "a" }, new RecentEntry { Location = "b" } };
            List<TextItem> rows = new List<TextItem> { new TextItem(false) { Index = 1, IsLocked = true }, new TextItem(false) { Index = 0 }, new TextItem(false) { Index = 0, IsLocked = true } };
            Assert.Equal("b_22168a", Run("JoinRecentEntries", rows, recent));
        }
    }
}
