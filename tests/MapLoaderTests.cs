using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Dialogs;
using Xunit;
using static App.Tests.TestSupport;

namespace App.Tests
{
    // Message boxes are closed through the process-wide form list, so these tests run alone.
    [CollectionDefinition("Message boxes", DisableParallelization = true)]
    public class MessageBoxes { }

    [Collection("Message boxes")]
    public class MapLoaderTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "maploader-" + Guid.NewGuid().ToString("N"));
        readonly List<string> captions = new List<string>();

        public MapLoaderTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        string Theme(string recipe, params object[] args)
        {
            return WriteLayout(dir, recipe, args);
        }

        string CurrentTheme(int layout = 0, int tr = 0, int br = 0, int brv = 0, int bl = 0, int blv = 0, int color = 7, int style = 2, uint version = 30000, int detail = 0)
        {
            return Theme(Current, version, detail, color, style, layout, tr, br, brv, bl, blv);
        }

        // Loads with the message boxes closed as they open; their captions are kept.
        bool Load(MapLoader loader, string path)
        {
            using (Timer timer = new Timer { Interval = 20 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in new ArrayList(Application.OpenForms))
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                return loader.LoadMap(path);
            }
        }

        [Fact]
        public void LoadsBothLayoutsLaysOutATileAndDisposesFonts()
        {
            foreach (string path in new[] { Theme(Legacy, 29999, 1), CurrentTheme() })
            {
                MapLoader loader = new MapLoader(240, 320);
                Assert.True(Load(loader, path));
                Assert.Equal(25, MapLoader.Fonts.Count);
                Graphics graphics = Graphics.FromImage(new Bitmap(1, 1));
                loader.LayoutTile(ref graphics, MapLoader.TileId.Toolbar, new NativeGdi.NativeSize(240, 26));
                Assert.Equal(240 - (MapLoader.TileCoords[1, 0] - MapLoader.TileOffsets[1, 0]), MapLoader.TileWidths[1]);
                Assert.Equal(26, MapLoader.TileHeights[1]);
                loader.DisposeFonts();
                Assert.Empty(MapLoader.Fonts);
            }
            Assert.Empty(captions);
        }

        [Fact]
        public void LegacyFilesTakeDefaultsWhereCurrentFilesReadTheirOwn()
        {
            // Width 240 at detail level 0 scales by 0.5, at level 1 by 1.
            Assert.True(Load(new MapLoader(240, 320), Theme(Legacy, 29999, 0)));
            Assert.Equal(29999u, MapLoader.FileVersion);
            Assert.Equal(20, MapLoader.TileCoords[1, 0]);
            Assert.Equal(167, MapLoader.TileCoords[2, 0]);
            Assert.Equal((byte)MapLoader.TileStyle.MiddleCenter, MapLoader.TileKinds[2]);
            Assert.Equal(20, MapLoader.TileOffsets[16, 0]);
            Assert.Equal(192, MapLoader.Theme);

            Assert.True(Load(new MapLoader(240, 320), CurrentTheme(detail: 1)));
            Assert.Equal(40, MapLoader.TileCoords[2, 0]);
            Assert.Equal((byte)MapLoader.TileStyle.TopLeft, MapLoader.TileKinds[2]);
            Assert.Equal(10, MapLoader.TileOffsets[16, 0]);
            Assert.Equal(0x34, MapLoader.Theme);
            Assert.Null(MapLoader.Fonts[15]);
        }

        [Fact]
        public void ScrollingLayoutsTakeTheLargerCornerDistanceAndRejectCrossedCorners()
        {
            // Corners scale by 0.5: top-left (tile 10 offset) 5,2, top-right 25,0, bottom-right
            // 50,5, bottom-left 20,12. X: max(25-5, 50-20) = 30; Y: max(12-2, 5-0) = 10.
            Assert.True(Load(new MapLoader(240, 320), CurrentTheme(1, 50, 100, 10, 40, 24)));
            Assert.Equal(30, MapLoader.ScrollX);
            Assert.Equal(10, MapLoader.ScrollY);
            Assert.True(Load(new MapLoader(240, 320), CurrentTheme(3, 50, 100, 10, 40, 24)));
            Assert.Empty(captions);

            Assert.False(Load(new MapLoader(240, 320), CurrentTheme(1, 4, 100, 10, 40, 24)));
            Assert.False(Load(new MapLoader(240, 320), CurrentTheme(2)));
            Assert.Equal(new[] { "Kernel Panic!", "Kernel Panic!" }, captions);
        }

        [Fact]
        public void LayoutTileTurnsAlignmentIntoAnchorAndMovesY()
        {
            MapLoader loader = new MapLoader(240, 320);
            Graphics graphics = Graphics.FromImage(new Bitmap(1, 1));
            Font font = new Font("Tahoma", 8f);
            for (int i = 0; i < 25; i++)
            {
                MapLoader.Fonts.Add(font);
            }
            int[] codes = { 0, 2, 6, 8, 10, 14, 0, 2, 6 };
            for (int style = 0; style < 9; style++)
            {
                MapLoader.TileKinds[style] = (byte)style;
                MapLoader.TileCoords[style, 0] = 20;
                MapLoader.TileCoords[style, 1] = 10;
                MapLoader.TileOffsets[style, 0] = 5;
                loader.LayoutTile(ref graphics, (MapLoader.TileId)style, new NativeGdi.NativeSize(240, 56));
                Assert.Equal(codes[style], MapLoader.TileKinds[style]);
                Assert.Equal(225, MapLoader.TileWidths[style]);
                Assert.Equal(56, MapLoader.TileHeights[style]);
                Assert.Equal(new[] { 20, 245, 132 }[style % 3], MapLoader.TileCenters[style]);
            }
            float text = graphics.MeasureString("_33586", font).Height;
            Assert.Equal(10, MapLoader.TileCoords[2, 1]);
            Assert.Equal(66, MapLoader.TileCoords[5, 1]);
            Assert.Equal((short)(10 + (short)(28 - text / 2f)), MapLoader.TileCoords[8, 1]);
        }

        [Fact]
        public void AMapOpenElsewhereForReadingStillLoads()
        {
            string path = CurrentTheme();
            using (File.OpenRead(path))
            {
                Assert.True(Load(new MapLoader(240, 320), path));
            }
            Assert.Empty(captions);
        }

        [Fact]
        public void MissingFileAndBadDataShowTheirMessageAndFail()
        {
            MapLoader loader = new MapLoader(240, 320);
            Assert.False(Load(loader, Path.Combine(dir, "none")));
            Assert.False(Load(loader, CurrentTheme(version: 30001)));
            Assert.False(Load(loader, CurrentTheme(style: 5)));
            Assert.False(Load(loader, CurrentTheme(color: 256)));
            Assert.Equal(new[] { "_33636", "Kernel Panic!", "Kernel Panic!", "Kernel Panic!", "Attention", "Kernel Panic!" }, captions);
        }
    }
}
