/*
 * Reads a binary layout file describing 25 tiles into static arrays, scaling positions and sizes
 * to the display width given to the constructor. LoadMap checks the file, disposes old fonts and
 * reads a header. It then walks Tile0 to Tile24 in a fixed order whose fields differ between a
 * legacy and a current format, adding one Fonts entry per tile so that Fonts[i] belongs to tile i.
 * The read helpers report bad input by returning false or throwing ApplicationException, which
 * LoadMap catches to show a message and return false. LayoutTile later fills a loaded tile's zero
 * sizes and turns its alignment into an anchor point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace Dialogs
{
    /// <summary>
    /// Keeps all loaded data in static fields, so constructing any instance resets the data that
    /// every other instance sees; only the display size is held per instance.
    /// </summary>
    class MapLoader
    {
        #region Types
        /// <summary>
        /// Names the 25 tile indexes used by every per-tile array; the named members are aliases of
        /// numbered ones, so Clock and Tile13, for example, are the same index.
        /// </summary>
        public enum TileId
        {
            Tile0, Tile1, Tile2, Tile3, Tile4, Tile5, Tile6, Tile7, Tile8, Tile9,
            Tile10, Tile11, Tile12, Tile13, Tile14, Tile15, Tile16, Tile17, Tile18, Tile19,
            Tile20, Tile21, Tile22, Tile23, Tile24,
            Client = Tile0, Toolbar = Tile1, Footer = Tile2, Margin = Tile3, Clock = Tile13, ClockFace = Tile14
        }

        /// <summary>
        /// Font records store this as a byte, and codes 0 to 4 map to these members in declaration
        /// order, so reordering them changes how stored fonts are read.
        /// </summary>
        public enum FontVariant
        {
            Bold,
            Italic,
            Regular,
            Strikeout,
            Underline
        }

        /// <summary>
        /// The nine alignment codes 0 to 8 as stored in a tile's kind byte; readAlignmentAndFlag
        /// rejects any byte of 9 or more, and LayoutTile turns each code into an anchor rule.
        /// </summary>
        public enum TileStyle
        {
            TopLeft,
            TopRight,
            TopCenter,
            BottomLeft,
            BottomRight,
            BottomCenter,
            MiddleLeft,
            MiddleRight,
            MiddleCenter
        }

        /// <summary>
        /// Read from one file byte that must be below 4; Framed and FramedAlternate share the
        /// values of Scrolling and ScrollingWide, and a Paged value passes the read check but is
        /// rejected by the layout switch at the end of LoadMap.
        /// </summary>
        public enum SceneLayout
        {
            Fixed,
            Scrolling,
            Paged,
            ScrollingWide,
            Framed = Scrolling,
            FramedAlternate = ScrollingWide
        }

        /// <summary>
        /// Indexes into the six-entry TileAlphas and ShadowColors arrays; LoadMap picks the slot
        /// that goes with the tile being read.
        /// </summary>
        public enum SlotId
        {
            Slot0,
            Slot1,
            Slot2,
            Slot3,
            Slot4,
            Slot5
        }
        #endregion

        #region Constants
        public const UInt32 SlotCount = 51;
        /// <summary>
        /// Highest file version accepted; a file with exactly this version is read in the current
        /// format and any lower version in the legacy format.
        /// </summary>
        public const UInt32 VersionLimit = 30000;
        #endregion

        #region Fields
        /// <summary>
        /// Display width from the constructor; LoadMap divides it by 480 or 240 to get the scale
        /// factor for all positions and sizes.
        /// </summary>
        private int mDispWidth;
        private int mDispHeight;

        /// <summary>
        /// Every field from here on is static, so all MapLoader instances read and write the same
        /// storage; per-tile arrays are indexed by TileId.
        /// </summary>
        public static uint FileVersion;
        public static byte DetailLevel;
        public static NativeGdi.ColorRef BorderColor;
        public static byte Variant;
        /// <summary>
        /// Per-tile pairs, with [tile, 0] used against widths and [tile, 1] against heights,
        /// already scaled by the load factor.
        /// </summary>
        public static short[,] TileOffsets;
        /// <summary>
        /// After a successful load this holds exactly one entry per tile, with null for tiles that
        /// have no font of their own.
        /// </summary>
        public static List<Font> Fonts;
        public static short[,] TileCoords;
        /// <summary>
        /// Holds TileStyle codes as read from the file until LayoutTile replaces a tile's entry
        /// with a different number.
        /// </summary>
        public static byte[] TileKinds;
        public static ushort[] TileWidths;
        public static ushort[] TileHeights;
        public static NativeGdi.ColorRef[] PrimaryColors;
        public static NativeGdi.ColorRef[] SecondaryColors;
        public static NativeGdi.ColorRef[] HighlightColors;
        public static bool[] TileFlags;
        /// <summary>
        /// Anchor x computed by LayoutTile from the tile's position, width and alignment.
        /// </summary>
        public static short[] TileCenters;
        public static NativeGdi.ColorRef[] AccentColors;
        /// <summary>
        /// Indexed by SlotId, not TileId; filled from a file byte, or set to 0 or 1 for slots built
        /// for legacy files.
        /// </summary>
        public static byte[] TileAlphas;
        public static NativeGdi.ColorRef[] ShadowColors;
        public static SceneLayout Layout;
        /// <summary>
        /// Pairs with Horizontal and Vertical parts, scaled on read and combined with Tile10's
        /// offset to derive ScrollX and ScrollY.
        /// </summary>
        public static NativeGdi.UShortPair Origin;
        public static NativeGdi.UShortPair ViewportMax;
        public static NativeGdi.UShortPair Bounds;
        /// <summary>
        /// Set only for scrolling layouts, by the checks at the end of LoadMap.
        /// </summary>
        public static ushort ScrollX;
        public static ushort ScrollY;
        /// <summary>
        /// Read from the file in the current format and set to fixed values when a legacy file is
        /// loaded.
        /// </summary>
        public static bool UsesExtendedFormat;
        public static bool HasExtraBlock;
        public static byte Theme;
        #endregion

        #region Ctors
        /// <summary>
        /// Reallocates every per-tile and per-slot array and resets version, layout, origin,
        /// viewport, bounds and scroll values; because these are static, this wipes data that any
        /// other instance loaded. DetailLevel, BorderColor, Variant, Theme and the two bool flags
        /// keep their values until the next load.
        /// </summary>
        public MapLoader(int width, int height)
        {
            this.mDispWidth = width;
            this.mDispHeight = height;

            FileVersion = 0;
            // Sizes of 25 match TileId, 6 match SlotId, and the 7 AccentColors entries are the
            // indexes 0 to 6 that LoadMap fills.
            TileOffsets = new short[25, 2];
            // Fonts of an earlier loader are disposed before their list is replaced.
            if (null != Fonts)
            {
                this.DisposeFonts();
            }
            Fonts = new List<Font>();
            TileCoords = new short[25, 2];
            TileKinds = new byte[25];
            TileWidths = new ushort[25];
            TileHeights = new ushort[25];
            PrimaryColors = new NativeGdi.ColorRef[25];
            SecondaryColors = new NativeGdi.ColorRef[25];
            HighlightColors = new NativeGdi.ColorRef[6];
            TileFlags = new bool[25];
            TileCenters = new short[25];
            AccentColors = new NativeGdi.ColorRef[7];
            TileAlphas = new byte[6];
            ShadowColors = new NativeGdi.ColorRef[6];
            Layout = SceneLayout.Fixed;
            Origin = new NativeGdi.UShortPair(0, 0);
            ViewportMax = new NativeGdi.UShortPair(0, 0);
            Bounds = new NativeGdi.UShortPair(0, 0);
            ScrollX = 0;
            ScrollY = 0;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Releases allocated fonts.
        /// </summary>
        public void DisposeFonts()
        {
            // Null entries are the placeholders that LoadMap adds for tiles without a font, so
            // they are skipped rather than disposed.
            foreach (Font font in Fonts)
            {
                if (null != font)
                {
                    font.Dispose();
                }
            }
            // Clearing after disposal leaves the list empty, so the next LoadMap starts adding at
            // index 0 and Fonts[i] lines up with tile i again.
            Fonts.Clear();
        }

        /// <summary>
        /// Resolves one tile after LoadMap has filled the arrays and Fonts. A zero width or height
        /// from the file is replaced from the given size, then the alignment chooses TileCenters
        /// and may move the vertical coordinate. The graphics argument is used only to measure text
        /// for middle alignments.
        /// </summary>
        public void LayoutTile(ref Graphics graphics, TileId tile, NativeGdi.NativeSize size)
        {
            int index = (int)tile;
            SizeF textSize = new SizeF(0f, 0f);

            // A zero width means the tile fills the rest: the given width minus the tile's x
            // measured from its offset. For example, width 480, x 40 and offset x 10 give 480 -
            // (40 - 10) = 450.
            if (TileWidths[index] == 0)
            {
                TileWidths[index] = (ushort)(size.Width - (TileCoords[index, 0] - TileOffsets[index, 0]));
            }

            if (TileHeights[index] == 0)
            {
                // A zero height takes the full given height.
                TileHeights[index] = (ushort)size.Height;
            }

            // Only middle alignments need the height of a sample text, measured with this tile's
            // own Fonts entry, to center that text vertically; other styles leave textSize at
            // zero.
            switch ((TileStyle)TileKinds[index])
            {
                case TileStyle.MiddleLeft:
                case TileStyle.MiddleRight:
                case TileStyle.MiddleCenter:
                    textSize = graphics.MeasureString(Resources2.StringTable.Text2(33586), Fonts[index]);
                    break;
            }

            // Each alignment picks the anchor x as the left edge, the right edge (x + width) or
            // the middle (x + width / 2), and the bottom styles move y down by the height. The
            // kind byte is then overwritten with another number, so after this call
            // TileKinds[index] no longer holds the TileStyle read from the file; a second call
            // would read 2 as TopCenter and store 6.
            switch ((TileStyle)TileKinds[index])
            {
                case TileStyle.TopLeft:
                    TileKinds[index] = 0;
                    TileCenters[index] = TileCoords[index, 0];
                    break;
                case TileStyle.TopRight:
                    TileKinds[index] = 2;
                    TileCenters[index] = (short)(TileCoords[index, 0] + TileWidths[index]);
                    break;
                case TileStyle.TopCenter:
                    TileKinds[index] = 6;
                    // For example, x 20 and width 100 give an anchor of 20 + 50 = 70; width / 2
                    // uses integer division.
                    TileCenters[index] = (short)(TileCoords[index, 0] + TileWidths[index] / 2);
                    break;
                case TileStyle.BottomLeft:
                    TileKinds[index] = 8;
                    TileCenters[index] = TileCoords[index, 0];
                    TileCoords[index, 1] = (short)(TileCoords[index, 1] + (short)TileHeights[index]);
                    break;
                case TileStyle.BottomRight:
                    TileKinds[index] = 10;
                    TileCenters[index] = (short)(TileCoords[index, 0] + TileWidths[index]);
                    TileCoords[index, 1] = (short)(TileCoords[index, 1] + (short)TileHeights[index]);
                    break;
                case TileStyle.BottomCenter:
                    TileKinds[index] = 14;
                    TileCenters[index] = (short)(TileCoords[index, 0] + TileWidths[index] / 2);
                    TileCoords[index, 1] = (short)(TileCoords[index, 1] + (short)TileHeights[index]);
                    break;
                case TileStyle.MiddleLeft:
                    TileKinds[index] = 0;
                    TileCenters[index] = TileCoords[index, 0];
                    // Moves y to where text of the measured height sits vertically centered:
                    // height 56 and text height 16 add 28 - 8 = 20. The height is halved as an
                    // integer before the float subtraction, and the result is truncated to short.
                    TileCoords[index, 1] = (short)(TileCoords[index, 1] + (short)(TileHeights[index] / 2 - textSize.Height / 2f));
                    break;
                case TileStyle.MiddleRight:
                    TileKinds[index] = 2;
                    TileCenters[index] = (short)(TileCoords[index, 0] + TileWidths[index]);
                    TileCoords[index, 1] = (short)(TileCoords[index, 1] + (short)(TileHeights[index] / 2 - textSize.Height / 2f));
                    break;
                case TileStyle.MiddleCenter:
                    TileKinds[index] = 6;
                    TileCenters[index] = (short)(TileCoords[index, 0] + TileWidths[index] / 2);
                    TileCoords[index, 1] = (short)(TileCoords[index, 1] + (short)(TileHeights[index] / 2 - textSize.Height / 2f));
                    break;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// LoadMap calls this before reading, so the fonts of the previous load are disposed before
        /// new ones are added.
        /// </summary>
        private void releaseFonts()
        {
            this.DisposeFonts();
        }

        /// <summary>
        /// Reads red, green and blue as three UInt16 values in that order and accepts only 0 to 255
        /// for each. On the first value out of range it shows a message and returns false without
        /// touching color, leaving the stream just after the value that failed.
        /// </summary>
        private bool readRgb(BinaryReader reader, ref NativeGdi.ColorRef color)
        {
            int[] clrValues = new int[3];


            clrValues[0] = reader.ReadUInt16();
            if (clrValues[0] > Byte.MaxValue)
            {
                MessageBox.Show(
                    "The Red value of some of your colors is out of range - " + clrValues[0],
                    "Attention",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
                return false;
            }

            clrValues[1] = reader.ReadUInt16();
            if (clrValues[1] > Byte.MaxValue)
            {
                MessageBox.Show(
                    "The Green value of some of your colors is out of range - " + clrValues[1],
                    "Attention",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
                return false;
            }

            clrValues[2] = reader.ReadUInt16();
            if (clrValues[2] > Byte.MaxValue)
            {
                MessageBox.Show(
                    "The Blue value of some of your colors is out of range - " + clrValues[2],
                    "Attention",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
                return false;
            }

            // Set is reached only after all three checks pass, so color is written whole or not at
            // all.
            color.Set(
                (byte)clrValues[0],
                (byte)clrValues[1],
                (byte)clrValues[2]);

            return true;
        }

        /// <summary>
        /// Reads one font record: a length-prefixed name as BinaryReader stores strings, a size
        /// byte used as points, and a FontVariant byte. A known variant adds exactly one new Font
        /// to flist. Any other byte shows a message and returns false without adding anything. A
        /// size of 0 makes the Font constructor throw, which ends the load in LoadMap's catch.
        /// </summary>
        private bool readFonts(BinaryReader reader, ref List<Font> flist)
        {
            String fontName = null;
            byte fontSize = 0;
            FontVariant fontVariant;
            Font fnRegular = null, fnItalic = null, fnBold = null, fnStrikethrough = null, fnUnderline = null;

            fontName = (String)reader.ReadString();
            fontSize = reader.ReadByte();
            fontVariant = (FontVariant)reader.ReadByte();

            if (fontVariant == FontVariant.Bold)
            {
                fnBold = new Font(fontName, fontSize, FontStyle.Bold);
                flist.Add(fnBold);
            }
            else if (fontVariant == FontVariant.Italic)
            {
                fnItalic = new Font(fontName, fontSize, FontStyle.Italic);
                flist.Add(fnItalic);
            }
            else if (fontVariant == FontVariant.Regular)
            {
                fnRegular = new Font(fontName, fontSize, FontStyle.Regular);
                flist.Add(fnRegular);
            }
            else if (fontVariant == FontVariant.Strikeout)
            {
                fnStrikethrough = new Font(fontName, fontSize, FontStyle.Strikeout);
                flist.Add(fnStrikethrough);
            }
            else if (fontVariant == FontVariant.Underline)
            {
                fnUnderline = new Font(fontName, fontSize, FontStyle.Underline);
                flist.Add(fnUnderline);
            }
            else
            {
                MessageBox.Show(
                    "Font style violated - " + fontVariant,
                    "Kernel Panic!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the tile's alignment byte, which must be a TileStyle code 0 to 8, then a flag byte
        /// that must be 0 or 1. The alignment is stored before it is checked, so a rejected byte
        /// stays in TileKinds; the flag is stored only when both checks pass.
        /// </summary>
        private bool readAlignmentAndFlag(BinaryReader reader, TileId tile)
        {
            int flag;

            TileKinds[(int)tile] = reader.ReadByte();
            if (TileKinds[(int)tile] >= 9)
            {
                return false;
            }

            flag = reader.ReadByte();
            if (flag > 1)
            {
                return false;
            }

            TileFlags[(int)tile] = flag != 0;

            return true;
        }

        /// <summary>
        /// Any nonzero byte counts as true, unlike the flag in readAlignmentAndFlag, which rejects
        /// values above 1.
        /// </summary>
        private bool readBool(BinaryReader reader)
        {
            if (reader.ReadByte() == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a rejected font record into an exception so that LoadMap's catch ends the whole
        /// read; it always appends to the static Fonts list.
        /// </summary>
        private void requireFont(BinaryReader reader)
        {
            if (!this.readFonts(reader, ref Fonts))
            {
                throw new ApplicationException();
            }
        }

        /// <summary>
        /// Reads into a local first and copies to target only on success; it throws when readRgb
        /// rejects a value, so the load stops at the first bad color.
        /// </summary>
        private void readColor(BinaryReader reader, ref NativeGdi.ColorRef target)
        {
            NativeGdi.ColorRef color = new NativeGdi.ColorRef();

            if (!this.readRgb(reader, ref color))
            {
                throw new ApplicationException();
            }

            target.Set(color);
        }

        /// <summary>
        /// Reads x then y as Int16 and scales them; the cast truncates the float product toward
        /// zero, so a raw 7 with factor 1.5 gives 10.
        /// </summary>
        private void readOffset(BinaryReader reader, TileId tile, float factor)
        {
            TileOffsets[(int)tile, 0] = (short)(reader.ReadInt16() * factor);
            TileOffsets[(int)tile, 1] = (short)(reader.ReadInt16() * factor);
        }

        /// <summary>
        /// Reads one placement record in this order: x and y as Int16, the alignment and flag
        /// bytes, then width and height as UInt16, scaling all four lengths by factor. Callers must
        /// invoke it exactly where the file stores this record, because nothing in the stream marks
        /// field boundaries.
        /// </summary>
        private void readPlacement(BinaryReader reader, TileId tile, float factor)
        {
            TileCoords[(int)tile, 0] = (short)(reader.ReadInt16() * factor);
            TileCoords[(int)tile, 1] = (short)(reader.ReadInt16() * factor);

            if (!this.readAlignmentAndFlag(reader, tile))
            {
                throw new ApplicationException();
            }

            TileWidths[(int)tile] = (ushort)(reader.ReadUInt16() * factor);
            TileHeights[(int)tile] = (ushort)(reader.ReadUInt16() * factor);
        }

        /// <summary>
        /// Copies alignment, flag, size and both colors from source to target, but not positions,
        /// offsets, centers or fonts; the legacy callers set the target's coordinates and its Fonts
        /// entry themselves.
        /// </summary>
        private void copyTile(TileId target, TileId source)
        {
            TileKinds[(int)target] = TileKinds[(int)source];
            TileFlags[(int)target] = TileFlags[(int)source];
            TileWidths[(int)target] = TileWidths[(int)source];
            TileHeights[(int)target] = TileHeights[(int)source];
            PrimaryColors[(int)target].Set(PrimaryColors[(int)source]);
            SecondaryColors[(int)target].Set(SecondaryColors[(int)source]);
        }

        /// <summary>
        /// Returns true only when the whole file is read, all 25 Fonts entries are present and the
        /// layout checks pass. Every read error, range check and font failure inside the try lands
        /// in the single catch, which shows one message and returns false; fields written before
        /// the failure keep their new values.
        /// </summary>
        public bool LoadMap(String fileName)
        {
            float factor = 1.0f;

            // A missing file returns before the old fonts are released, so the previous load's
            // Fonts stay in place.
            if (!File.Exists(fileName))
            {
                MessageBox.Show(
                    Resources2.StringTable.Text2(33592),
                    Resources2.StringTable.Text2(33636),
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

                return false;
            }

            // Fonts must start empty because each tile appends its entry in order; without this
            // step a second load would fail the count check of 25.
            this.releaseFonts();

            try
            {
                using (BinaryReader finStream = new BinaryReader(File.OpenRead(fileName)))
                {
                    TileId tile;
                    SlotId slot;
                    short offset;

                    // Versions above VersionLimit throw. An equal version means the current format
                    // and a lower one means legacy, which changes field order and decides which
                    // tiles are read and which are built.
                    FileVersion = finStream.ReadUInt32();
                    if (FileVersion > VersionLimit)
                    {
                        throw new ApplicationException();
                    }

                    bool isLegacy = FileVersion < VersionLimit;

                    // The detail byte must be 0 or 1 and picks the base width: 0 divides the
                    // display width by 480 and 1 by 240, so a 480-wide display gives a factor of
                    // 1.0 or 2.0.
                    DetailLevel = finStream.ReadByte();
                    if (DetailLevel > 1)
                    {
                        throw new ApplicationException();
                    }

                    switch (DetailLevel)
                    {
                        case 0:
                            factor = this.mDispWidth / 480f;
                            break;
                        case 1:
                            factor = this.mDispWidth / 240f;
                            break;
                    }

                    this.readColor(finStream, ref BorderColor);

                    // Tile0 reads its font and placement, then one Slot0 byte and its primary
                    // color, and finally the Slot0 shadow color.
                    tile = TileId.Tile0;
                    slot = SlotId.Slot0;
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    // Legacy files store the slot byte before the color; current files store it
                    // after.
                    if (isLegacy)
                    {
                        TileAlphas[(int)slot] = finStream.ReadByte();
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    }
                    else
                    {
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        TileAlphas[(int)slot] = finStream.ReadByte();
                    }
                    this.readColor(finStream, ref ShadowColors[(int)slot]);

                    // Tile1 is the first tile with an offset, which is read before its font.
                    tile = TileId.Tile1;
                    this.readOffset(finStream, tile, factor);
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    this.readColor(finStream, ref AccentColors[0]);

                    tile = TileId.Tile2;
                    // Legacy files have no Tile2 record, so it is built from Tile1: same font,
                    // size and color, placed at a scaled x of 334 with middle-center alignment,
                    // and AccentColors[1] is copied from AccentColors[0]. The font is a new Font,
                    // so disposing one does not affect the other, and adding it keeps Fonts[2] as
                    // Tile2's entry.
                    if (isLegacy)
                    {
                        TileOffsets[(int)tile, 0] = (short)(334f * factor);
                        TileOffsets[(int)tile, 1] = 0;
                        Fonts.Add(new Font(Fonts[1].Name, Fonts[1].Size, Fonts[1].Style));
                        TileCoords[(int)tile, 0] = TileOffsets[(int)tile, 0];
                        TileCoords[(int)tile, 1] = 0;
                        TileKinds[(int)tile] = (byte)TileStyle.MiddleCenter;
                        TileFlags[(int)tile] = false;
                        TileWidths[(int)tile] = TileWidths[1];
                        TileHeights[(int)tile] = TileHeights[1];
                        PrimaryColors[(int)tile].Set(PrimaryColors[1]);
                        AccentColors[1].Set(AccentColors[0]);
                    }
                    else
                    {
                        this.readOffset(finStream, tile, factor);
                        this.requireFont(finStream);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        this.readColor(finStream, ref AccentColors[1]);
                    }

                    tile = TileId.Tile3;
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    // One extra byte follows Tile3's color.
                    Variant = finStream.ReadByte();

                    tile = TileId.Tile4;
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);

                    tile = TileId.Tile5;
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    this.readColor(finStream, ref SecondaryColors[(int)tile]);

                    tile = TileId.Tile6;
                    slot = SlotId.Slot1;
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    this.readColor(finStream, ref SecondaryColors[(int)tile]);

                    tile = TileId.Tile7;
                    slot = SlotId.Slot1;
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    // In legacy files Tile7 has only a color after its placement, and Slot1 is set
                    // to 0 with no shadow color read; the current format adds the slot byte and
                    // the shadow color.
                    if (isLegacy)
                    {
                        TileAlphas[(int)slot] = 0;
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    }
                    else
                    {
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        TileAlphas[(int)slot] = finStream.ReadByte();
                        this.readColor(finStream, ref ShadowColors[(int)slot]);
                    }

                    tile = TileId.Tile8;
                    // Tile8 has no placement record: after its font and colors come an offset and
                    // a height only, so its coordinates, alignment, flag and width keep whatever
                    // they held before this read.
                    this.requireFont(finStream);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    this.readColor(finStream, ref SecondaryColors[(int)tile]);
                    this.readOffset(finStream, tile, factor);
                    TileHeights[(int)tile] = (ushort)(finStream.ReadUInt16() * factor);

                    tile = TileId.Tile9;
                    // Tile9 gets a null font placeholder and only position and size; no alignment
                    // or flag byte is read for it.
                    Fonts.Add(null);
                    TileCoords[(int)tile, 0] = (short)(finStream.ReadInt16() * factor);
                    TileCoords[(int)tile, 1] = (short)(finStream.ReadInt16() * factor);
                    TileWidths[(int)tile] = (ushort)(finStream.ReadUInt16() * factor);
                    TileHeights[(int)tile] = (ushort)(finStream.ReadUInt16() * factor);

                    tile = TileId.Tile10;
                    // Both formats give Tile10 an offset and a null font. Only the current format
                    // stores layout, origin, viewport and bounds here; legacy files skip a string
                    // in their place and store those values after Tile15.
                    if (isLegacy)
                    {
                        finStream.ReadString();
                        this.readOffset(finStream, tile, factor);
                    }
                    else
                    {
                        Layout = (SceneLayout)finStream.ReadByte();
                        // Values 0 to 3 pass here; Paged still fails the layout switch after the
                        // read.
                        if ((int)Layout >= 4)
                        {
                            throw new ApplicationException();
                        }
                        this.readOffset(finStream, tile, factor);
                        Origin.Assign((ushort)(finStream.ReadUInt16() * factor), (ushort)(finStream.ReadUInt16() * factor));
                        ViewportMax.Assign((ushort)(finStream.ReadUInt16() * factor), (ushort)(finStream.ReadUInt16() * factor));
                        Bounds.Assign((ushort)(finStream.ReadUInt16() * factor), (ushort)(finStream.ReadUInt16() * factor));
                    }
                    Fonts.Add(null);

                    tile = TileId.Tile11;
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);

                    tile = TileId.Tile12;
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);

                    tile = TileId.Tile13;
                    this.readOffset(finStream, tile, factor);
                    this.readColor(finStream, ref AccentColors[2]);
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    this.readColor(finStream, ref SecondaryColors[(int)tile]);

                    tile = TileId.Tile14;
                    // Tile14 shares Tile13's offset, so this copy depends on Tile13 having been
                    // read just above.
                    TileOffsets[(int)tile, 0] = TileOffsets[13, 0];
                    TileOffsets[(int)tile, 1] = TileOffsets[13, 1];
                    this.requireFont(finStream);
                    this.readPlacement(finStream, tile, factor);
                    this.readColor(finStream, ref PrimaryColors[(int)tile]);
                    this.readColor(finStream, ref SecondaryColors[(int)tile]);

                    tile = TileId.Tile15;
                    // Legacy Tile15 skips a string and then has its own font record; current files
                    // give it a null placeholder.
                    if (isLegacy)
                    {
                        finStream.ReadString();
                        this.requireFont(finStream);
                    }
                    else
                    {
                        Fonts.Add(null);
                    }
                    this.readPlacement(finStream, tile, factor);

                    if (isLegacy)
                    {
                        // Skips six UInt16 values, the size of two colors as readRgb reads them,
                        // and takes Tile15's colors from Tile5 instead.
                        for (int index = 0; index < 6; index++)
                        {
                            finStream.ReadUInt16();
                        }
                        PrimaryColors[(int)tile].Set(PrimaryColors[5]);
                        SecondaryColors[(int)tile].Set(SecondaryColors[5]);

                        // The legacy layout block is read in the same order as the current
                        // format's block at Tile10, but without the Tile10 offset.
                        Layout = (SceneLayout)finStream.ReadByte();
                        if ((int)Layout >= 4)
                        {
                            throw new ApplicationException();
                        }
                        Origin.Assign((ushort)(finStream.ReadUInt16() * factor), (ushort)(finStream.ReadUInt16() * factor));
                        ViewportMax.Assign((ushort)(finStream.ReadUInt16() * factor), (ushort)(finStream.ReadUInt16() * factor));
                        Bounds.Assign((ushort)(finStream.ReadUInt16() * factor), (ushort)(finStream.ReadUInt16() * factor));

                        // Legacy files end here. Tiles 16 to 24 and the flags below are built with
                        // fixed values scaled by factor, and each tile adds exactly one Fonts
                        // entry so the total still reaches 25.
                        tile = TileId.Tile16;
                        TileOffsets[(int)tile, 0] = (short)(40f * factor);
                        TileOffsets[(int)tile, 1] = (short)(10f * factor);
                        AccentColors[3].Set(32, 32, 32);
                        UsesExtendedFormat = true;
                        Theme = 192;
                        HasExtraBlock = true;
                        // Fonts[4] is Tile4's font, so Tile16 copies it and Tile17 and Tile19 take
                        // its family, while Tile20 copies Tile3's font.
                        Fonts.Add(new Font(Fonts[4].Name, Fonts[4].Size, Fonts[4].Style));
                        TileCoords[(int)tile, 0] = (short)(20f * factor);
                        TileCoords[(int)tile, 1] = (short)(-30f * factor);
                        TileKinds[(int)tile] = (byte)TileStyle.TopLeft;
                        TileFlags[(int)tile] = true;
                        TileWidths[(int)tile] = (ushort)(360f * factor);
                        // A zero height lets LayoutTile fill it from the size it is given.
                        TileHeights[(int)tile] = 0;
                        PrimaryColors[(int)tile].Set(PrimaryColors[4]);

                        tile = TileId.Tile17;
                        slot = SlotId.Slot2;
                        TileOffsets[(int)tile, 0] = (short)(14f * factor);
                        TileOffsets[(int)tile, 1] = 0;
                        // Tile17 and Tile19 get the same 10-point bold font, white colors, and a
                        // black shadow in their slot and in the slot after it.
                        Fonts.Add(new Font(Fonts[4].Name, 10f, FontStyle.Bold));
                        TileCoords[(int)tile, 0] = 0;
                        TileCoords[(int)tile, 1] = 0;
                        TileKinds[(int)tile] = (byte)TileStyle.MiddleCenter;
                        TileFlags[(int)tile] = false;
                        TileWidths[(int)tile] = (ushort)(180f * factor);
                        TileHeights[(int)tile] = (ushort)(56f * factor);
                        PrimaryColors[(int)tile].Set(255, 255, 255);
                        SecondaryColors[(int)tile].Set(255, 255, 255);
                        TileAlphas[(int)slot] = 1;
                        ShadowColors[(int)slot].Set(0, 0, 0);
                        ShadowColors[3].Set(0, 0, 0);

                        tile = TileId.Tile18;
                        TileOffsets[(int)tile, 0] = (short)(110f * factor);
                        TileOffsets[(int)tile, 1] = 0;
                        Fonts.Add(null);

                        tile = TileId.Tile19;
                        slot = SlotId.Slot4;
                        TileOffsets[(int)tile, 0] = (short)(204f * factor);
                        TileOffsets[(int)tile, 1] = 0;
                        Fonts.Add(new Font(Fonts[4].Name, 10f, FontStyle.Bold));
                        TileCoords[(int)tile, 0] = 0;
                        TileCoords[(int)tile, 1] = 0;
                        TileKinds[(int)tile] = (byte)TileStyle.MiddleCenter;
                        TileFlags[(int)tile] = false;
                        TileWidths[(int)tile] = (ushort)(180f * factor);
                        TileHeights[(int)tile] = (ushort)(56f * factor);
                        PrimaryColors[(int)tile].Set(255, 255, 255);
                        SecondaryColors[(int)tile].Set(255, 255, 255);
                        TileAlphas[(int)slot] = 1;
                        ShadowColors[(int)slot].Set(0, 0, 0);
                        ShadowColors[5].Set(0, 0, 0);

                        tile = TileId.Tile20;
                        TileOffsets[(int)tile, 0] = 0;
                        TileOffsets[(int)tile, 1] = 0;
                        AccentColors[4].Set(48, 48, 48);
                        Fonts.Add(new Font(Fonts[3].Name, Fonts[3].Size, Fonts[3].Style));
                        TileCoords[(int)tile, 0] = 0;
                        TileCoords[(int)tile, 1] = 0;
                        TileKinds[(int)tile] = (byte)TileStyle.MiddleCenter;
                        TileFlags[(int)tile] = false;
                        // Zero width and height let LayoutTile fill both from the size it is
                        // given.
                        TileWidths[(int)tile] = 0;
                        TileHeights[(int)tile] = 0;
                        PrimaryColors[(int)tile].Set(PrimaryColors[3]);

                        tile = TileId.Tile21;
                        // Tile21 and Tile23 take their offsets from Tile5's position with negative
                        // parts clamped to 0, sit 44 scaled units right of Tile5 and copy its
                        // style, size and colors; Tile22 and Tile24 sit on Tile6 and copy it.
                        offset = TileCoords[5, 0];
                        if (offset < 0)
                        {
                            offset = 0;
                        }
                        TileOffsets[(int)tile, 0] = offset;
                        offset = TileCoords[5, 1];
                        if (offset < 0)
                        {
                            offset = 0;
                        }
                        TileOffsets[(int)tile, 1] = offset;
                        AccentColors[5].Set(0, 0, 0);
                        Fonts.Add(null);
                        TileCoords[(int)tile, 0] = (short)(TileCoords[5, 0] + 44f * factor);
                        TileCoords[(int)tile, 1] = TileCoords[5, 1];
                        this.copyTile(tile, TileId.Tile5);

                        tile = TileId.Tile22;
                        Fonts.Add(null);
                        TileCoords[(int)tile, 0] = TileCoords[6, 0];
                        TileCoords[(int)tile, 1] = TileCoords[6, 1];
                        this.copyTile(tile, TileId.Tile6);

                        tile = TileId.Tile23;
                        offset = TileCoords[5, 0];
                        if (offset < 0)
                        {
                            offset = 0;
                        }
                        TileOffsets[(int)tile, 0] = offset;
                        offset = TileCoords[5, 1];
                        if (offset < 0)
                        {
                            offset = 0;
                        }
                        TileOffsets[(int)tile, 1] = offset;
                        AccentColors[6].Set(0, 0, 0);
                        Fonts.Add(null);
                        TileCoords[(int)tile, 0] = (short)(TileCoords[5, 0] + 44f * factor);
                        TileCoords[(int)tile, 1] = TileCoords[5, 1];
                        this.copyTile(tile, TileId.Tile5);

                        tile = TileId.Tile24;
                        Fonts.Add(null);
                        TileCoords[(int)tile, 0] = TileCoords[6, 0];
                        TileCoords[(int)tile, 1] = TileCoords[6, 1];
                        this.copyTile(tile, TileId.Tile6);
                    }
                    else
                    {
                        // Current files store Tile15's colors directly, then a full record for
                        // every tile from 16 to 24.
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        this.readColor(finStream, ref SecondaryColors[(int)tile]);

                        tile = TileId.Tile16;
                        this.readOffset(finStream, tile, factor);
                        this.readColor(finStream, ref AccentColors[3]);
                        UsesExtendedFormat = this.readBool(finStream);
                        // Theme is stored as a UInt16 but kept as a byte, so in an unchecked
                        // context only the low 8 bits survive: 300 becomes 44.
                        Theme = (byte)finStream.ReadUInt16();
                        HasExtraBlock = this.readBool(finStream);
                        this.requireFont(finStream);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);

                        tile = TileId.Tile17;
                        slot = SlotId.Slot2;
                        this.readOffset(finStream, tile, factor);
                        this.requireFont(finStream);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        this.readColor(finStream, ref SecondaryColors[(int)tile]);
                        // Slot2 takes the byte and shadow read with Tile17, and ShadowColors[3]
                        // follows as a second shadow; Tile19 does the same for Slot4 and
                        // ShadowColors[5].
                        TileAlphas[(int)slot] = finStream.ReadByte();
                        this.readColor(finStream, ref ShadowColors[(int)slot]);
                        this.readColor(finStream, ref ShadowColors[3]);

                        tile = TileId.Tile18;
                        this.readOffset(finStream, tile, factor);
                        // Tile18 has only an offset and a null font placeholder.
                        Fonts.Add(null);

                        tile = TileId.Tile19;
                        slot = SlotId.Slot4;
                        this.readOffset(finStream, tile, factor);
                        this.requireFont(finStream);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        this.readColor(finStream, ref SecondaryColors[(int)tile]);
                        TileAlphas[(int)slot] = finStream.ReadByte();
                        this.readColor(finStream, ref ShadowColors[(int)slot]);
                        this.readColor(finStream, ref ShadowColors[5]);

                        tile = TileId.Tile20;
                        this.readOffset(finStream, tile, factor);
                        this.readColor(finStream, ref AccentColors[4]);
                        this.requireFont(finStream);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);

                        tile = TileId.Tile21;
                        this.readOffset(finStream, tile, factor);
                        this.readColor(finStream, ref AccentColors[5]);
                        // Tile21 to Tile24 use null font placeholders but still have full
                        // placements and colors.
                        Fonts.Add(null);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        this.readColor(finStream, ref SecondaryColors[(int)tile]);

                        tile = TileId.Tile22;
                        Fonts.Add(null);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        this.readColor(finStream, ref SecondaryColors[(int)tile]);

                        tile = TileId.Tile23;
                        this.readOffset(finStream, tile, factor);
                        this.readColor(finStream, ref AccentColors[6]);
                        Fonts.Add(null);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        this.readColor(finStream, ref SecondaryColors[(int)tile]);

                        tile = TileId.Tile24;
                        Fonts.Add(null);
                        this.readPlacement(finStream, tile, factor);
                        this.readColor(finStream, ref PrimaryColors[(int)tile]);
                        this.readColor(finStream, ref SecondaryColors[(int)tile]);
                    }
                }

                // Guards the rule that Fonts[i] belongs to tile i: with one append per tile above,
                // a complete walk reaches exactly 25, and this exception is caught below like
                // every other failure.
                if (Fonts.Count != 25)
                {
                    throw new ArgumentOutOfRangeException();
                }

                // Scrolling layouts derive the scroll ranges, Fixed needs none, and Paged falls to
                // default and fails the load.
                switch (Layout)
                {
                    case SceneLayout.Scrolling:
                    case SceneLayout.ScrollingWide:
                        // ScrollX is the larger of origin x minus Tile10's x offset and viewport
                        // max x minus bounds x, and either one being negative rejects the file.
                        // For example, 300 - 20 = 280 and 400 - 200 = 200 give a ScrollX of 280.
                        Size szOffset = new Size(
                            Origin.Horizontal - TileOffsets[10, 0],
                            ViewportMax.Horizontal - Bounds.Horizontal);
                        if (szOffset.Width < 0 || szOffset.Height < 0)
                        {
                            throw new ArgumentOutOfRangeException();
                        }

                        if (szOffset.Width > szOffset.Height)
                        {
                            ScrollX = (ushort)szOffset.Width;
                        }
                        else
                        {
                            ScrollX = (ushort)szOffset.Height;
                        }

                        // ScrollY uses a different pairing: bounds y minus Tile10's y offset
                        // against viewport max y minus origin y, again rejecting negatives and
                        // keeping the larger.
                        szOffset.Width = Bounds.Vertical - TileOffsets[10, 1];
                        szOffset.Height = ViewportMax.Vertical - Origin.Vertical;
                        if (szOffset.Width < 0 || szOffset.Height < 0)
                        {
                            throw new ArgumentOutOfRangeException();
                        }

                        if (szOffset.Width > szOffset.Height)
                        {
                            ScrollY = (ushort)szOffset.Width;
                        }
                        else
                        {
                            ScrollY = (ushort)szOffset.Height;
                        }

                        break;
                    case SceneLayout.Fixed:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return true;
            }
            catch
            {
                // Any exception from the read reaches here, including end of stream, range checks
                // and font creation; static fields already written keep their partial values, and
                // the using block has already closed the stream.
                MessageBox.Show(
                    "Your recipe might be not good at all! Please check your theme art!",
                    "Kernel Panic!",
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

                return false;
            }
        }

        #endregion

    }
}
