using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Dialogs;
using Timer = System.Windows.Forms.Timer;
using Xunit;

namespace App.Tests
{
    using MainForm = Dialogs.MainForm;
    using Record = Dialogs.Record;
    using SettingsLoader = Dialogs.SettingsLoader;
    // The companion window keeps its state in static fields, as SettingsManager does.
    [Collection("Dialogs.SettingsManager statics")]
    public class CompanionFormTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        // The text skin of the current layout (version 30000) in the order the import reads it:
        // per import call its letter and the string offset of its key.
        const string Layout = "U26958 B27060 H27080 R27102 A27118 E27142 H27166 B27202 H27238 A27392 R27418 A27444 E27478 H27512 H27548 A27596 R27624 A27652 E27688 H27724 H27762 R27812 A27828 E27852 H27876 B27910 R27982 A28006 E28038 H28070 R28112 A28124 E28144 H28164 H28194 R28236 A28254 E28280 H28306 H28342 R28390 A28404 E28426 H28448 B28480 H28514 R28558 H28572 H28604 A28648 W28670 A28704 W28724 W28754 B28786 S28836 S28880 W28924 W28968 W29012 W29056 W29100 W29144 R29298 A29330 E29370 H29410 R29460 A29484 E29516 H29548 A29590 H29614 R29652 A29678 E29712 H29746 H29790 R29846 A29870 E29902 H29934 H29976 A30096 E30126 H30156 H30196 A30248 H30264 B30302 W30330 B30378 R30406 A30422 E30446 H30470 A30504 R30524 A30544 E30572 H30600 H30638 B30678 H30718 H30768 A30820 A30842 R30870 A30898 E30934 H30970 H31016 B31064 H31112 H31170 A31230 H31248 R31288 A31306 E31332 H31358 A31394 H31420 A31468 E31502 H31536 H31580 A31636 E31672 H31708 H31754 A31812 H31836 A31882 E31914 H31946 H31988 A32042 E32076 H32110 H32154";

        // Every value is the smallest the loader takes; fonts are Sans 10 regular.
        static IEnumerable<string> SkinLines(string version)
        {
            foreach (string token in Layout.Split(' '))
            {
                string key = "_" + token.Substring(1);
                switch (token[0])
                {
                    case 'U': yield return key + "=" + version; break;
                    case 'W': yield return key + "=20"; break;
                    case 'R': foreach (string line in FontLines(key, "2")) yield return line; break;
                    case 'A': yield return key + "_26706=0"; yield return key + "_26712=0"; break;
                    case 'E': foreach (string line in BlockLines(key, "0")) yield return line; break;
                    case 'H': yield return key + "_26776=0"; yield return key + "_26782=0"; yield return key + "_26788=0"; break;
                    default: yield return key + "=0"; break;
                }
            }
        }

        static string[] FontLines(string key, string style)
        {
            return new[] { key + "_26794=Sans", key + "_26814=10", key + "_26834=" + style };
        }

        static string[] BlockLines(string key, string alignment)
        {
            return new[] { key + "_26718=" + alignment, key + "_26734=0", key + "_26746=20", key + "_26760=20" };
        }

        // Runs the action and answers the dialogs it shows, topmost first: a text dialog gets
        // Text and OK, a file list its first file, a folder picker Open, any other box is closed.
        // Returns the captions in the order shown.
        static List<string> Answer(Action action, string text = "")
        {
            List<string> captions = new List<string>();
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(form => !(form is MainForm) && form.Visible);
                    if (top == null || captions.Count > 0 && ReferenceEquals(top.Tag, captions)) return;
                    top.Tag = captions;
                    captions.Add(top.Text);
                    top.BeginInvoke((Action)delegate
                    {
                        SettingsDialog dialog = top as SettingsDialog;
                        ListView files = top.Controls.OfType<ListView>().FirstOrDefault();
                        if (dialog != null) { dialog.InputBox.Text = text; dialog.DialogResult = DialogResult.OK; }
                        else if (files != null) { files.Items[0].Selected = true; top.Menu.MenuItems[0].PerformClick(); }
                        else if (top.Menu != null) top.Menu.MenuItems[0].PerformClick();
                        else top.Close();
                    });
                };
                timer.Start();
                action();
            }
            return captions;
        }

        // The import as the window runs it, on the text skin at ItemValues[30]; the compiled skin
        // goes beside the text skin's folder, the temporary file into AppDirectory.
        static bool Import(string dir, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(dir + "in");
            if (lines != null) File.WriteAllLines(dir + "in/skin.txt", lines);
            SettingsManager.AppDirectory = dir;
            SettingsManager.ItemValues[30] = dir + "in/skin.txt";
            typeof(MainForm).GetMethod("PrepareStartup", Any).Invoke(null, null);
            object form = FormatterServices.GetUninitializedObject(typeof(MainForm));
            return (bool)typeof(MainForm).GetMethod("RunImport", Any).Invoke(form, null);
        }

        static bool Read(string method, string prefix, params string[] lines)
        {
            object form = FormatterServices.GetUninitializedObject(typeof(MainForm));
            typeof(MainForm).GetMethod("PrepareStartup", Any).Invoke(null, null);
            object[] args = { new StringReader(string.Join("\n", lines)), new BinaryWriter(new MemoryStream()), prefix, 0 };
            return (bool)typeof(MainForm).GetMethod(method, Any).Invoke(form, args);
        }

        static void InTempFolder(Action<string> test)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            try { test(dir); }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ImportCompilesTheTextSkinIntoOneTheLoaderReads()
        {
            InTempFolder(dir =>
            {
                Assert.True(Import(dir, SkinLines("30000")));
                Assert.False(File.Exists(dir + "_26856"));
                Assert.True(new MapLoader(480, 640).LoadMap(dir + "in_26928"));
                Assert.Equal(25, MapLoader.Fonts.Count);
                Assert.Equal(30000u, MapLoader.FileVersion);
            });
        }

        [Fact]
        public void ImportStopsAtTheFirstValueOutOfRangeAndKeepsNothing()
        {
            InTempFolder(dir =>
            {
                bool imported = true;
                // The version line takes 1..30000; a refused first line gets the general message.
                Assert.Equal(new[] { "_27046" }, Answer(() => imported = Import(dir, SkinLines("30001"))));
                Assert.False(imported);
                // A later refused line gets the message with its line number.
                List<string> lines = new List<string>(SkinLines("30000"));
                lines[2] = "_27080_26776=256";
                Assert.Equal(new[] { "_32558" }, Answer(() => imported = Import(dir, lines)));
                Assert.False(imported);
                Assert.False(File.Exists(dir + "_26856"));
                Assert.False(File.Exists(dir + "in_26928"));
                // A value that is no number ends in the catch, which names the line reached and
                // leaves the temporary file; a missing text skin gets its own message.
                lines[2] = "_27080_26776=x";
                Assert.Equal(new[] { "_32588" }, Answer(() => imported = Import(dir, lines)));
                Assert.True(File.Exists(dir + "_26856"));
                File.Delete(dir + "in/skin.txt");
                Assert.Equal(new[] { "_26914" }, Answer(() => imported = Import(dir, null)));
                Assert.False(imported || File.Exists(dir + "in_26928"));
            });
        }

        [Fact]
        public void ImportLinesSkipBlanksAndCommentsButCountThemAndNeedTheirKey()
        {
            MemoryStream output = new MemoryStream();
            // Reader, line number, key, mode, writer, lowest and highest value.
            object[] args = { new StringReader("\n# note\n_1=7=9\n_2=1"), 0, "_1", MainForm.ParseMode.Byte, new BinaryWriter(output), 0, 9 };
            Func<bool> parse = () => (bool)typeof(MainForm).GetMethod("ParseKeyValueLine", Any).Invoke(FormatterServices.GetUninitializedObject(typeof(MainForm)), args);
            Assert.True(parse());
            Assert.Equal(3, args[1]);
            Assert.Equal(new byte[] { 7 }, output.ToArray());
            // The next line has another key, then the text ends.
            Assert.False(parse());
            Assert.False(parse());
            Assert.Equal(4, args[1]);
        }

        [Fact]
        public void ImportTakesOnlyFontStylesAndAlignmentsTheLoaderReads()
        {
            Assert.True(Read("ReadRecord", "_1", FontLines("_1", "4")));
            Assert.False(Read("ReadRecord", "_1", FontLines("_1", "5")));
            Assert.True(Read("ReadEntryBlock", "_1", BlockLines("_1", "8")));
            Assert.False(Read("ReadEntryBlock", "_1", BlockLines("_1", "9")));
        }

        static readonly string Bin = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

        // The form's own method of that name taking these arguments.
        static object Call(object form, string method, params object[] args)
        {
            return typeof(MainForm).GetMethods(Any).Single(m => m.Name == method && m.DeclaringType == typeof(MainForm) && m.GetParameters().Length == args.Length
                && m.GetParameters().Zip(args, (parameter, arg) => parameter.ParameterType.IsInstanceOfType(arg)).All(fits => fits)).Invoke(form, args);
        }

        static T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, Any).GetValue(null);
        }

        static NativeGdi.NativeSize Size(string field)
        {
            return Get<NativeGdi.NativeSize>(field);
        }

        static MainForm.PanelState Screen
        {
            get { return Get<MainForm.PanelState>("CurrentMode"); }
        }

        // Opens the window in a mode as the program starts it, with the shipped theme and images
        // beside the program's folder (or without the theme), the call records there when given
        // (both restored afterwards); the data files then go to a temp folder, which is also the
        // working folder with the folder forms' start folders.
        static void Window(MainForm.EditState mode, Action<MainForm, string> test, byte[] calls = null, bool theme = true)
        {
            string[] files = { Bin + "_18936_18942_18958", Bin + "_18936_126" };
            string folder = Environment.CurrentDirectory;
            InTempFolder(dir =>
            {
                Array.ForEach(files, file => File.Copy(file, dir + Path.GetFileName(file)));
                if (!theme) File.Delete(files[0]);
                if (calls != null) File.WriteAllBytes(files[1], calls);
                Directory.CreateDirectory(dir + "_34062");
                Directory.CreateDirectory(dir + "_34180");
                Environment.CurrentDirectory = dir;
                MainForm.ActiveMode = mode;
                // One window a process: an earlier window's failed start must not count for this one.
                typeof(MainForm).GetField("HasError", Any).SetValue(null, false);
                MainForm form = null;
                try
                {
                    // The registry's placeholder key takes SettingsManager's own error path first.
                    Assert.Equal(theme ? new[] { "_21966" } : new[] { "_21966", "_33636" }, Answer(() => form = new MainForm()));
                    SettingsManager.AppDirectory = dir;
                    form.Show();
                    using (form) test(form, dir);
                }
                finally
                {
                    Call(form, "HandleDeactivate", form, EventArgs.Empty);
                    Environment.CurrentDirectory = folder;
                    Array.ForEach(files, file => File.Copy(dir + Path.GetFileName(file), file, true));
                }
            });
        }

        static void Mouse(MainForm form, string handler, int x, int y)
        {
            Call(form, handler, form, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        // Press, ten moves to the end point and release.
        static void Drag(MainForm form, int x, int y, int dx, int dy)
        {
            Mouse(form, "OnMouseDown", x, y);
            for (int i = 1; i <= 10; i++)
            {
                Mouse(form, "HandleMouseMove", x + dx * i / 10, y + dy * i / 10);
            }
            Mouse(form, "HandleMouseUp", x + dx, y + dy);
        }

        static void Tap(MainForm form, int x, int y)
        {
            Drag(form, x, y, 0, 0);
        }

        static void Key(MainForm form, Keys key)
        {
            Call(form, "HandleKeyDown", form, new KeyEventArgs(key));
        }

        // The first value row of the key (not a heading) from a row on.
        static int Find(SettingsManager.SettingKey key, int from = 0)
        {
            return Board.Items.FindIndex(from, row => row.Category == key && row.Status > SortableRecord.RecordStatus.Record);
        }

        // Scrolls the row as near the top of the list as the list goes; returns its y.
        static int Row(int row)
        {
            Board board = Get<Board>("CurrentSession");
            board.ScrollPosition = Math.Max(board.MinScroll, -Board.Items[row].Top);
            return Size("ClientSize2").Height + board.ScrollPosition + Board.Items[row].Top + 1;
        }

        // Right edge of a row's card; the forward arrow ends there, the back arrow lies left of the
        // value tile and the toggle's track starts its width before it.
        static int Edge
        {
            get { return MapLoader.TileOffsets[14, 0] + Size("Clock").Width - Get<int>("Padding") - 1; }
        }

        static int Back
        {
            get { return Edge - Size("borderBounds").Width - Size("TileSize").Width; }
        }

        // Drags a toggle's knob along its track towards its other state.
        static void Flip(MainForm form, int row)
        {
            int span = Size("currentPosition").Width - Size("startPosition").Width;
            Drag(form, Edge + 2 - Size("currentPosition").Width, Row(row), Board.Items[row].Depth == 1 ? -span : span, 0);
        }

        // A tap on zone 1..5 of the bottom bar.
        static void Bar(MainForm form, MainForm.ActionKind action)
        {
            Tap(form, Size("BottomMargin").Width * (int)action - 1, Size("ClientSize2").Height + Get<Board>("CurrentSession").Height + 1);
        }

        static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        // Until a value slide or a flick has ended.
        static void Settle()
        {
            Wait(() => Get<Board>("CurrentSession").Mode == Board.BoardMode.Idle && !Get<bool>("workerRunning"));
        }

        [Fact]
        public void StartsInTheSettingsEditorWithItsListOnTheGdiPath()
        {
            Window(MainForm.EditState.Caption, (form, dir) =>
            {
                Assert.True(form.Visible);
                Assert.Equal(MainForm.PanelState.Overview, Screen);
                Assert.Equal(SortableRecord.RecordStatus.Entry, Board.Items[0].Status);
                Assert.True(Find(SettingsManager.SettingKey.TraceFile) > 0);
                // Auto tries DirectX first; its stand-in fails, so GDI draws and Auto becomes Software.
                Assert.IsType<FallbackSession>(Get<RenderContext>("Canvas"));
                Assert.NotEqual(IntPtr.Zero, Get<RenderContext>("Canvas").TargetHandle);
                SettingsManager.TransparencyLevel = SettingsManager.TransparencyLevel2.Auto;
                Call(form, "ApplyMode", true, false);
                Assert.IsType<FallbackSession>(Get<RenderContext>("Canvas"));
                Assert.Equal(SettingsManager.TransparencyLevel2.Software, SettingsManager.TransparencyLevel);
            });
        }

        [Fact]
        public void WithoutItsThemeTheWindowShowsTheMessageAndClosesAsItLoads()
        {
            Window(MainForm.EditState.Caption, (form, dir) => Assert.True(form.IsDisposed), theme: false);
        }

        [Fact]
        public void MainListTogglesByDragAndStepsByArrowsRepeatingWhileHeld()
        {
            Window(MainForm.EditState.Caption, (form, dir) =>
            {
                Flip(form, Find(SettingsManager.SettingKey.ImportFormat));
                Assert.Equal(SettingsManager.ItemState.Off, SettingsManager.ItemStates[7]);
                Tap(form, Edge, Row(Find(SettingsManager.SettingKey.ServiceMode)));
                Settle();
                Assert.Equal(SettingsManager.ServiceMode2.Enabled, SettingsManager.ServiceMode);
                int row = Row(Find(SettingsManager.SettingKey.ScreenWidth));
                SortableRecord width = Board.Items[Find(SettingsManager.SettingKey.ScreenWidth)];
                Mouse(form, "OnMouseDown", Back, row);
                Wait(() => width.Depth <= 198);
                Mouse(form, "HandleMouseUp", Back, row);
                Settle();
                Assert.Equal(width.Depth, SettingsManager.ScreenWidth);
            });
        }

        [Fact]
        public void GroupVisibilityHidesOptionRowsUpToTheEndOfTheList()
        {
            Board.Items.Clear();
            foreach (SortableRecord.RecordStatus status in new[] { SortableRecord.RecordStatus.Title, SortableRecord.RecordStatus.Option, SortableRecord.RecordStatus.Text })
            {
                Board.Items.Add(new SortableRecord { SortKey = Board.Items.Count == 0 ? 0u : 1u, Status = status, IsHidden = status == SortableRecord.RecordStatus.Text });
            }
            Call(FormatterServices.GetUninitializedObject(typeof(MainForm)), "UpdateGroupVisibility", 1);
            Assert.Equal(new[] { false, true, false }, Board.Items.Select(row => row.IsHidden));
        }

        [Fact]
        public void TextFileAndFolderRowsOpenTheirDialogsAndKeepTheAnswer()
        {
            Window(MainForm.EditState.Caption, (form, dir) =>
            {
                Assert.Equal(new[] { SettingsLoader.LogFileName }, Answer(() => Tap(form, 1, Row(Find(SettingsManager.SettingKey.FirstGroup))), "Group"));
                Assert.Equal("Group", SettingsManager.ItemValues[42]);
                File.WriteAllText(dir + "_34062/_33834", "");
                Assert.Equal(new[] { SettingsLoader.HelpUrl }, Answer(() => Tap(form, 1, Row(Find(SettingsManager.SettingKey.HelpUrl)))));
                Assert.Equal(Path.Combine(dir + "_34062", "_33834"), SettingsManager.ItemValues[30]);
                Assert.Equal(new[] { SettingsLoader.ContactPhone }, Answer(() => Tap(form, 1, Row(Find(SettingsManager.SettingKey.ContactPhone)))));
                // The tree selects its root as it opens; with the placeholder names no folder has that path.
                Assert.Equal("_34198_25374", SettingsManager.ItemValues[31]);
            });
        }

        [Fact]
        public void MainListSavesReimportsAsksAboutTheNewFolderResetsAndBackCloses()
        {
            Window(MainForm.EditState.Caption, (form, dir) =>
            {
                Directory.CreateDirectory(dir + "in");
                File.WriteAllLines(dir + "in/skin.txt", SkinLines("30000"));
                SettingsManager.ItemValues[30] = dir + "in/skin.txt";
                SettingsManager.ItemValues[31] = dir + "data";
                // The registry's error message, then the question about the changed data folder.
                Assert.Equal(new[] { "_23106", "_26688" }, Answer(() => Bar(form, MainForm.ActionKind.Save)));
                Assert.True(new MapLoader(480, 640).LoadMap(dir + "in_26928"));
                Assert.Equal(new[] { "_23106" }, Answer(() => Bar(form, MainForm.ActionKind.Save)));
                Bar(form, MainForm.ActionKind.Next);
                Bar(form, MainForm.ActionKind.Previous);
                Assert.Equal(dir + "in/skin.txt", SettingsManager.ItemValues[30]);
                Bar(form, MainForm.ActionKind.Reset);
                Assert.Equal(SettingsManager.UserDirectory + "_23128", SettingsManager.ItemValues[30]);
                Bar(form, MainForm.ActionKind.Back);
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void PatternPlanAndRecordScreensOpenFromTheListEditSaveAndGoBack()
        {
            Window(MainForm.EditState.Caption, (form, dir) =>
            {
                SettingsManager.IndexLimit = 1;
                Tap(form, 1, Row(Find(SettingsManager.SettingKey.TraceFile)));
                Assert.Equal(MainForm.PanelState.Pattern, Screen);
                Tap(form, Edge, Row(Find(SettingsManager.SettingKey.Timeout)));
                Settle();
                Assert.Equal(2, MainForm.CurrentPattern.Entries[0].TimeoutSeconds);
                Bar(form, MainForm.ActionKind.Save);
                Assert.True(File.Exists(dir + "_968"));
                // The Base entry's last row opens the plan, a plan text row its dialog.
                Tap(form, 1, Row(Find(SettingsManager.SettingKey.TraceFile)));
                Assert.Equal(MainForm.PanelState.Plan, Screen);
                Answer(() => Tap(form, 1, Row(Find(SettingsManager.SettingKey.PlanEntry))), "Plan one");
                Bar(form, MainForm.ActionKind.Save);
                Assert.True(File.Exists(dir + "_1202_1222"));
                Tap(form, 1, Row(Find(SettingsManager.SettingKey.TraceFile)));
                Assert.Equal(MainForm.PanelState.Record, Screen);
                // The record screen's timeout is the record's own.
                Tap(form, Edge, Row(Find(SettingsManager.SettingKey.Timeout)));
                Settle();
                Assert.Equal(2, Get<Record>("currentRecord").TimeoutSeconds);
                Tap(form, Edge, Row(Find(SettingsManager.SettingKey.Timeout)));
                Settle();
                Assert.Equal(3, Get<Record>("currentRecord").TimeoutSeconds);
                Assert.Equal(2, MainForm.CurrentPattern.Entries[0].TimeoutSeconds);
                foreach (MainForm.PanelState back in new[] { MainForm.PanelState.Plan, MainForm.PanelState.Pattern })
                {
                    Bar(form, MainForm.ActionKind.Back);
                    Assert.Equal(back, Screen);
                }
                Bar(form, MainForm.ActionKind.Reset);
                Assert.Equal(1, MainForm.CurrentPattern.Entries[0].TimeoutSeconds);
                Bar(form, MainForm.ActionKind.Back);
                Assert.Equal(MainForm.PanelState.Overview, Screen);
                Assert.False(form.IsDisposed);
            });
        }

        [Fact]
        public void EntryListEditsTextsTogglesAndTheEntrysRecordThenSaves()
        {
            Window(MainForm.EditState.Settings, (form, dir) =>
            {
                Answer(() => Tap(form, 1, Row(Find(SettingsManager.SettingKey.SkinCaption))), "Home");
                Assert.Equal("Home", SettingsManager.Entries[0].Caption);
                Flip(form, Find(SettingsManager.SettingKey.SkinAvailability));
                Assert.Equal(SettingsManager.ItemState.On, SettingsManager.Entries[0].Availability);
                Tap(form, 1, Row(Find(SettingsManager.SettingKey.TraceFile)));
                Assert.Equal(MainForm.PanelState.Items, Screen);
                Flip(form, Find(SettingsManager.SettingKey.dispFinder));
                Assert.NotNull(Get<Record>("currentRecord").Window);
                Bar(form, MainForm.ActionKind.Save);
                Assert.True(File.Exists(dir + "_1202_1222"));
                Assert.True(File.Exists(dir + "_23822"));
                Bar(form, MainForm.ActionKind.Back);
                Assert.Equal(MainForm.PanelState.Overview, Screen);
            });
        }

        [Fact]
        public void CallRecordsPageByTitleButtonsAndSwipesEditSaveAndReset()
        {
            MemoryStream calls = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(calls))
            {
                writer.Write((ushort)2);
                for (int day = 1; day <= 2; day++)
                {
                    Array.ForEach(new[] { new DateTime(2025, 12, day).Ticks, 0, 0, TimeSpan.FromMinutes(day).Ticks }, writer.Write);
                    writer.Write(10.0 * day);
                    writer.Write(new byte[] { 3, 0, 0, 0 });
                    writer.Write(0UL);
                    writer.Write("");
                }
            }
            Window(MainForm.EditState.Records, (form, dir) =>
            {
                Tap(form, 1, 1);
                Assert.Equal(1, Get<int>("CurrentEntryIndex"));
                Tap(form, Size("ClientSize2").Width - 1, 1);
                Assert.Equal(0, Get<int>("CurrentEntryIndex"));
                Drag(form, 1, Row(1), 100, 0);
                Assert.Equal(1, Get<int>("CurrentEntryIndex"));
                Answer(() => Tap(form, 1, Row(Find(SettingsManager.SettingKey.startSassistRemocon))), "7.25");
                Assert.Equal(7.25, Get<List<CallRecord>>("Columns")[1].Charge);
                Bar(form, MainForm.ActionKind.Save);
                Assert.True(File.Exists(dir + "_254"));
                Bar(form, MainForm.ActionKind.Reset);
                Assert.Single(Get<List<CallRecord>>("Columns"));
            }, calls.ToArray());
        }

        [Fact]
        public void KeysAndFlicksScrollTheListWithinItsEnds()
        {
            Window(MainForm.EditState.Caption, (form, dir) =>
            {
                Board board = Get<Board>("CurrentSession");
                Key(form, Keys.Up);
                Assert.Equal(board.MaxScroll, board.ScrollPosition);
                while (board.ScrollPosition > board.MinScroll)
                {
                    Key(form, Keys.Down);
                }
                Assert.Equal(board.MinScroll, board.ScrollPosition);
                Key(form, Keys.Up);
                Assert.Equal(board.MinScroll + 100, board.ScrollPosition);
                // A drag moves the list with the pointer, and after the release it goes on.
                Drag(form, 1, Size("ClientSize2").Height + 1, 0, 200);
                int released = board.ScrollPosition;
                Assert.Equal(board.MinScroll + 300, released);
                Settle();
                Assert.True(board.ScrollPosition > released && board.ScrollPosition <= board.MaxScroll);
            });
        }

        [Fact]
        public void EachToggleWritesWhatItsRowStandsFor()
        {
            Window(MainForm.EditState.Caption, (form, dir) =>
            {
                // Two toggles store a limit, 0xFFFF when off.
                Flip(form, Find(SettingsManager.SettingKey.ArchiveFolder));
                Assert.Equal(0xFFFF, SettingsManager.CacheLimit);
                Flip(form, Find(SettingsManager.SettingKey.LicenseKey));
                Assert.Equal(0xFFFF, SettingsManager.DisplayDensity);
                Flip(form, Find(SettingsManager.SettingKey.ArchiveFolder));
                Assert.Equal(0, SettingsManager.CacheLimit);
                // On the pattern they make or drop the first entry's parts.
                Tap(form, 1, Row(Find(SettingsManager.SettingKey.TraceFile)));
                Record entry = MainForm.CurrentPattern.Entries[0];
                foreach (SettingsManager.SettingKey key in new[] { SettingsManager.SettingKey.rawDeveloping, SettingsManager.SettingKey.dispFinder, SettingsManager.SettingKey.expdButtons, SettingsManager.SettingKey.cameraAfModeSelection, SettingsManager.SettingKey.previewPosType })
                {
                    Flip(form, Find(key));
                }
                Assert.Equal(SettingsManager.ItemState.On, entry.Source);
                Assert.NotNull(entry.Window);
                Assert.Equal(SettingsManager.ItemState.On, entry.Extended.Binding);
                Assert.NotNull(entry.Session.CurrentSample);
                Flip(form, Find(SettingsManager.SettingKey.dispFinder));
                Assert.Null(entry.Window);
            });
        }

        [Fact]
        public void StepsGrowWhileHeldAndStopAtTheRowsBounds()
        {
            Window(MainForm.EditState.Caption, (form, dir) =>
            {
                // Screen width: 80..500, shown in tenths; the repeat count picks 1, 10 or 50.
                int row = Find(SettingsManager.SettingKey.ScreenWidth);
                SortableRecord item = Board.Items[row];
                typeof(MainForm).GetField("selectedIndex", Any).SetValue(null, row);
                IntPtr hdc = Get<IntPtr>("windowHandle");
                Func<string, int, int> step = (method, repeat) => { Call(form, method, hdc, (ushort)repeat); return item.Depth; };
                Assert.Equal(new[] { 201, 211, 261 }, new[] { 1, 10, 20 }.Select(repeat => step("AdvanceItemValue", repeat)).ToArray());
                item.Depth = 480;
                Assert.Equal(new[] { 500, 500 }, new[] { 20, 1 }.Select(repeat => step("AdvanceItemValue", repeat)).ToArray());
                Assert.Equal((500 / 10.0).ToString(), item.Names[0]);
                item.Depth = 95;
                Assert.Equal(new[] { 85, 80, 80 }, new[] { 10, 20, 1 }.Select(repeat => step("LowerItemValue", repeat)).ToArray());
                // A tap on an arrow at its end leaves the value.
                Tap(form, Back, Row(row));
                Settle();
                Assert.Equal(80, item.Depth);
            });
        }

        [Fact]
        public void FlickEndsPastTheEndAndTheListSpringsBack()
        {
            Board board = new Board { MinScroll = -200, Margin = 10, Friction = 10, Speed = 10000, MaxSpeed = 50 };
            board.DeltaY = -80;
            board.Step(1);
            // The speed is held to MaxSpeed and loses Friction percent a frame.
            Assert.Equal(-50, board.ScrollPosition);
            Assert.Equal(-45, board.DeltaY);
            board.Step(5);
            Assert.Equal(0, board.DeltaY);
            Assert.True(board.ScrollPosition < board.MinScroll - board.Margin);
            board.Step(20);
            Assert.Equal(board.MinScroll, board.ScrollPosition);
            Assert.Equal(0, board.Momentum);
        }

        [Fact]
        public void ListFollowsThePointerOnlyPastTheToleranceAndNoFurtherThanTheMargin()
        {
            Board board = new Board { MinScroll = -200, Margin = 10, Tolerance = 4 };
            board.SetPointer(0, 100);
            board.IsTap = true;
            board.TrackPointer(0, 103);
            Assert.True(board.IsTap);
            Assert.Equal(0, board.ScrollPosition);
            board.TrackPointer(0, 150);
            Assert.False(board.IsTap);
            Assert.Equal(board.MaxScroll + board.Margin, board.ScrollPosition);
        }
    }
}
