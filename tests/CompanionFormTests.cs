using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Dialogs;
using Xunit;

namespace App.Tests
{
    using MainForm = Dialogs.MainForm;
    // The companion window keeps its state in static fields, as SettingsManager does.
    [Collection("Dialogs.SettingsManager statics")]
    public class CompanionFormTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        // The text skin of the current layout (version 30000) in the order the import reads it:
        // per import call its letter and the string offset of its key.
        const string Layout = "U26958 B27060 H27080 R27102 A27118 E27142 H27166 B27202 H27238 A27392 R27418 A27444 E27478 H27512 H27548 A27596 R27624 A27652 E27688 H27724 H27762 R27812 A27828 E27852 H27876 B27910 R27982 A28006 E28038 H28070 R28112 A28124 E28144 H28164 H28194 R28236 A28254 E28280 H28306 H28342 R28390 A28404 E28426 H28448 B28480 H28514 R28558 H28572 H28604 A28648 W28670 A28704 W28724 W28754 B28786 S28836 S28880 W28924 W28968 W29012 W29056 W29100 W29144 R29298 A29330 E29370 H29410 R29460 A29484 E29516 H29548 A29590 H29614 R29652 A29678 E29712 H29746 H29790 R29846 A29870 E29902 H29934 H29976 A30096 E30126 H30156 H30196 A30248 H30264 B30302 W30330 B30378 R30406 A30422 E30446 H30470 A30504 R30524 A30544 E30572 H30600 H30638 B30678 H30718 H30768 A30820 A30842 R30870 A30898 E30934 H30970 H31016 B31064 H31112 H31170 A31230 H31248 R31288 A31306 E31332 H31358 A31394 H31420 A31468 E31502 H31536 H31580 A31636 E31672 H31708 H31754 A31812 H31836 A31882 E31914 H31946 H31988 A32042 E32076 H32110 H32154";

        // The 27 skin images the window loads at start.
        static readonly int[] Images = { 23978, 24002, 24038, 24076, 24118, 24160, 24202, 24244, 24286, 24328, 24364, 24402, 24442, 24480, 24524, 24570, 24608, 24648, 24686, 24730, 24776, 24818, 24858, 24918, 24978, 25028, 25082 };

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

        // Runs the action and closes the message boxes it shows; returns the last box's caption.
        static string Answer(Action action)
        {
            string caption = null;
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (!(form is MainForm))
                    {
                        caption = form.Text;
                        form.Close();
                        break;
                    }
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return caption;
        }

        // The import as the window runs it, on the text skin at ItemValues[30]; the compiled skin
        // goes beside the text skin's folder, the temporary file into AppDirectory.
        static bool Import(string dir, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(dir + "in");
            File.WriteAllLines(dir + "in/skin.txt", lines);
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
                Assert.Equal("_27046", Answer(() => imported = Import(dir, SkinLines("30001"))));
                Assert.False(imported);
                // A later refused line gets the message with its line number.
                List<string> lines = new List<string>(SkinLines("30000"));
                lines[2] = "_27080_26776=256";
                Assert.Equal("_32558", Answer(() => imported = Import(dir, lines)));
                Assert.False(imported);
                Assert.False(File.Exists(dir + "_26856"));
                Assert.False(File.Exists(dir + "in_26928"));
            });
        }

        [Fact]
        public void ImportTakesOnlyFontStylesAndAlignmentsTheLoaderReads()
        {
            Assert.True(Read("ReadRecord", "_1", FontLines("_1", "4")));
            Assert.False(Read("ReadRecord", "_1", FontLines("_1", "5")));
            Assert.True(Read("ReadEntryBlock", "_1", BlockLines("_1", "8")));
            Assert.False(Read("ReadEntryBlock", "_1", BlockLines("_1", "9")));
        }

        [Fact]
        public void StartsInTheSettingsEditorWithItsList()
        {
            // The window builds its paths from the program's folder, so the skin and its images
            // go beside that folder and are removed afterwards.
            string bin = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
            string skin = bin + "_18936_18942_18958";
            List<string> files = new List<string> { skin };
            try
            {
                InTempFolder(dir =>
                {
                    Assert.True(Import(dir, SkinLines("30000")));
                    File.Copy(dir + "in_26928", skin, true);
                });
                foreach (int image in Images)
                {
                    files.Add(Path.GetDirectoryName(bin) + "_25822_" + image);
                    using (Bitmap bitmap = new Bitmap(60, 40))
                    {
                        bitmap.Save(files[files.Count - 1], ImageFormat.Png);
                    }
                }
                MainForm.ActiveMode = MainForm.EditState.Caption;
                MainForm form = null;
                Answer(() => form = new MainForm());
                using (form)
                {
                    Assert.False(form.IsDisposed);
                    Assert.Equal("Overview", typeof(MainForm).GetField("CurrentMode", Any).GetValue(null).ToString());
                    Assert.Equal(SortableRecord.RecordStatus.Entry, Board.Items[0].Status);
                    Assert.Contains(Board.Items, row => row.Category == SettingsManager.SettingKey.TraceFile);
                }
            }
            finally
            {
                files.ForEach(File.Delete);
            }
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
