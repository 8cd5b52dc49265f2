/*
 * Loads a binary layout file into static per-slot tables (positions, placements, fonts, kinds,
 * sizes and colours) for 25 numbered slots, and prepares one slot at a time for drawing. The
 * constructor must run first: it allocates every table and records the display width that
 * LoadDocument turns into a scale factor. LoadDocument reads the fields in one fixed order that
 * depends on the file's revision, fills missing slots with defaults for older files, and then
 * checks the font count and the label box. LayoutItem later reads these tables for a slot, fills
 * in zero sizes from the screen and turns the slot's kind into an output code, a baseline x and a
 * y offset. All of the state is static, so every instance and caller shares the result of the most
 * recent construction or load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace App
{
	internal partial class FontLayoutLoader
	{
		/// <summary>
		/// The file's alignment byte, 0 to 3 (the same values as Dialogs.MapLoader.SceneLayout);
		/// 1 and 3 size the label, 2 is rejected.
		/// </summary>
		public enum Alignment2 { Fixed, Scrolling, Paged, ScrollingWide }

		/// <summary>
		/// Index into Thicknesses and Gradients: frame 0 is slot 0's, 1 slot 7's, 2 and 3 slot 17's,
		/// 4 and 5 slot 19's.
		/// </summary>
		public enum FrameKind { Normal, Pen, HeaderOutline, HeaderFill, FooterOutline, FooterFill }

		/// <summary>
		/// Slot index into the per-slot tables; names for one slot are the callers' names for it.
		/// </summary>
		public enum LayoutSlot
		{
			/// <summary>
			/// Several names share one value (1, 2, 5 and 6), and the values 3, 8 to 14 and 16 to
			/// 19 have no name here. LayoutItem casts the value straight to a table index, so any
			/// value must stay below 25.
			/// </summary>
			Backdrop = 0, Toolbar = 1, Footer = 1, Header = 2, Margin = 2, Cell = 4, Character = 5, Configation = 5,
			Label = 6, Phone = 6, Item = 7, ErrorText = 15, Cursor = 20, RapiConnection = 21, Cal = 22, Start = 23, Menu = 24
		}

		/// <summary>
		/// Revision number the loader is written against. LoadDocument only reads the file's own
		/// revision against MaxSupportedRevision and never compares it with this value.
		/// </summary>
		public const uint FormatRevision = 51u;

		/// <summary>
		/// Revisions above this value are rejected. Every revision below it is treated as an older
		/// layout: later elements get built-in defaults, and some fields are read in a different
		/// order or skipped. Only a file whose revision equals this value takes the full read path.
		/// </summary>
		public const uint MaxSupportedRevision = 30000u;

		/// <summary>
		/// Display width in pixels. LoadDocument divides it by 480 or 240 to get the scale applied
		/// to every coordinate and size it reads.
		/// </summary>
		private int displayWidth;

		private int displayHeight;

		/// <summary>
		/// Revision taken from the first four bytes of the file and compared with
		/// MaxSupportedRevision to choose between the older and the current read path. The
		/// constructor resets it to 0.
		/// </summary>
		public static uint FileRevision;

		/// <summary>
		/// Second field of the file. It must be 0 or 1 and selects whether file units are based on
		/// a width of 480 or 240.
		/// </summary>
		public static byte Mode;

		/// <summary>
		/// Colour read right after the mode byte, before any slot record.
		/// </summary>
		public static NativeGdi.ColorRef Background;

		/// <summary>
		/// Raw byte that follows slot 3's outline colour. It is stored without any range check.
		/// </summary>
		public static byte Category;

		/// <summary>
		/// Per-slot [x, y] pairs, 25 slots. These are scaled by the same factor as everything else
		/// read from the file.
		/// </summary>
		public static short[,] Positions;

		/// <summary>
		/// One entry per slot, so index i is the font for slot i. Slots without a font hold null,
		/// which keeps the indexes aligned. LayoutItem reads Fonts[index] directly.
		/// </summary>
		public static List<Font> Fonts;

		/// <summary>
		/// Per-slot [x, y] pairs, scaled on read. LayoutItem derives Baselines from x and moves y
		/// down for the kinds that shift text vertically.
		/// </summary>
		public static short[,] Placements;

		/// <summary>
		/// Per-slot kind, 0 to 8 as checked by ReadKind. LayoutItem overwrites each entry in place
		/// with its output code (0, 2, 6, 8, 10 or 14).
		/// </summary>
		public static byte[] Kinds;

		/// <summary>
		/// Scaled per-slot widths. A width of 0 is replaced by LayoutItem with the distance to the
		/// right edge of the screen.
		/// </summary>
		public static ushort[] Widths;

		/// <summary>
		/// Scaled per-slot heights. A height of 0 is replaced by LayoutItem with the full screen
		/// height.
		/// </summary>
		public static ushort[] Heights;

		/// <summary>
		/// Per-slot outline colour. Every slot that the loader fills reads or copies one, except
		/// slots 9, 10 and 18.
		/// </summary>
		public static NativeGdi.ColorRef[] Outlines;

		/// <summary>
		/// Per-slot fill colour. It is set only for slots 5, 6, 8, 13, 14, 15, 17, 19 and 21 to 24.
		/// </summary>
		public static NativeGdi.ColorRef[] Fills;

		/// <summary>
		/// Per-slot flag taken from the second byte that ReadKind reads, which must be 0 or 1.
		/// </summary>
		public static bool[] Flags;

		/// <summary>
		/// Per-slot x reference computed by LayoutItem from placement x and width. It is never read
		/// from the file.
		/// </summary>
		public static short[] Baselines;

		/// <summary>
		/// Seven colours indexed by the order in which they appear rather than by slot: 0 comes
		/// from slot 1, 1 from slot 2, 2 from slot 13, 3 from slot 16, 4 from slot 20, 5 from slot
		/// 21 and 6 from slot 23.
		/// </summary>
		public static NativeGdi.ColorRef[] Overlays;

		/// <summary>
		/// Frame thickness bytes. The loader writes indexes 0, 1, 2 and 4; indexes 3 and 5 exist
		/// only for Gradients.
		/// </summary>
		public static byte[] Thicknesses;

		/// <summary>
		/// Frame colours. Indexes 0 and 2 to 5 are set on both paths, and index 1 is set only when
		/// the file has the current revision.
		/// </summary>
		public static NativeGdi.ColorRef[] Gradients;

		/// <summary>
		/// Read as one byte and range-checked to 0..3. After the read it chooses whether
		/// LoadDocument computes LabelWidth and LabelHeight.
		/// </summary>
		public static Alignment2 Alignment;

		/// <summary>
		/// Scaled pair read after the alignment. Its horizontal part is measured against slot 10's
		/// x, and its vertical part is subtracted from Extent's.
		/// </summary>
		public static NativeGdi.UShortPair Origin;

		public static NativeGdi.UShortPair Extent;

		public static NativeGdi.UShortPair Padding;

		/// <summary>
		/// Set only for alignments 1 and 3. It is 0 after the constructor and otherwise keeps the
		/// value from the last load that computed it.
		/// </summary>
		public static ushort LabelWidth;

		public static ushort LabelHeight;

		/// <summary>
		/// Slot 16 extra. Older revisions fix it to true, and the current revision reads it with
		/// ReadBool.
		/// </summary>
		public static bool HasBorder;

		/// <summary>
		/// Slot 16 extra. Older revisions fix it to true, and the current revision reads it with
		/// ReadBool.
		/// </summary>
		public static bool HasShadow;

		/// <summary>
		/// Slot 16 extra. Older revisions fix it to 192, and the current revision reads a 16-bit
		/// value and keeps its low byte.
		/// </summary>
		public static byte Opacity;

		/// <summary>
		/// True from the start of a load until it succeeds. It stays true after a failed load, so
		/// GetLoadingState reports true until a later load completes.
		/// </summary>
		private static bool loadPending;

		/// <summary>
		/// Sets up the display size the scale is taken from, and gives every per-slot table 25
		/// entries. Overlays has 7 entries, while Thicknesses and Gradients have 6, indexed by
		/// frame number rather than slot.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public FontLayoutLoader(int screenWidth, int screenHeight)
		{
			// Runs the same initialisation as the static constructor before any table is touched.
			InitializeStatics();
			AttachInstance(this);
			displayWidth = screenWidth;
			displayHeight = screenHeight;
			// The tables are static, so constructing a second loader replaces everything an
			// earlier one loaded or allocated.
			FileRevision = 0u;
			Background = default(NativeGdi.ColorRef);
			Positions = new short[25, 2];
			// Starts empty. LoadDocument appends exactly one entry per slot in slot order.
			Fonts = new List<Font>();
			Placements = new short[25, 2];
			Kinds = new byte[25];
			Widths = new ushort[25];
			Heights = new ushort[25];
			Outlines = new NativeGdi.ColorRef[25];
			Fills = new NativeGdi.ColorRef[25];
			Flags = new bool[25];
			Baselines = new short[25];
			Overlays = new NativeGdi.ColorRef[7];
			Thicknesses = new byte[6];
			Gradients = new NativeGdi.ColorRef[6];
			Alignment = default(Alignment2);
			Origin = new NativeGdi.UShortPair(0, 0);
			Extent = new NativeGdi.UShortPair(0, 0);
			Padding = new NativeGdi.UShortPair(0, 0);
			LabelWidth = 0;
			LabelHeight = 0;
		}

		/// <summary>
		/// Empties the list without disposing its items, and does nothing for a null list. The ref
		/// parameter is never reassigned.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ClearList<T>(ref List<T> list)
		{
			if (list == null)
			{
				return;
			}
			list.Clear();
		}

		/// <summary>
		/// Disposes every non-null font and then empties the list, which skips the null
		/// placeholders for slots without a font. It returns at once if Fonts is null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DisposeFonts()
		{
			if (Fonts == null)
			{
				return;
			}
			// The count is read again on each pass through GetFontCount. Nothing in the loop
			// changes it, because clearing happens only afterwards.
			for (int i = 0; i < GetFontCount(Fonts); i++)
			{
				if (Fonts[i] != null)
				{
					DisposeFont(Fonts[i]);
				}
			}
			ClearList<Font>(ref Fonts);
		}

		/// <summary>
		/// LoadDocument calls this before reading, so the list starts at zero entries and ends at
		/// exactly 25 on success.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ResetFonts()
		{
			DisposeFonts();
		}

		/// <summary>
		/// Reads red, green and blue as three 16-bit values, taking 6 bytes in all. It returns
		/// false at the first component above 255, leaving color unchanged and the rest unread;
		/// every caller then throws. Example: 255, 128 and 0 give the colour (255, 128, 0), while
		/// 256 for red stops the read at once.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ReadColor(BinaryReader reader, ref NativeGdi.ColorRef color)
		{
			int[] rgb = new int[3];
			rgb[0] = ReadUShortValue(reader);
			if (rgb[0] > 255)
			{
				return false;
			}
			rgb[1] = ReadUShortValue(reader);
			if (rgb[1] > 255)
			{
				return false;
			}
			rgb[2] = ReadUShortValue(reader);
			if (rgb[2] > 255)
			{
				return false;
			}
			// color is written only after all three components have passed the check, so a
			// rejected colour never changes the scratch value.
			color.Set((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]);
			return true;
		}

		/// <summary>
		/// Reads a length-prefixed name, a size byte in points and a style byte, then appends one
		/// Font. Style codes map 0 to Bold, 1 to Italic, 2 to Regular, 3 to Strikeout and 4 to
		/// Underline. Any other code returns false without appending. A size of 0 makes the Font
		/// constructor throw, which LoadDocument's catch turns into a failed load.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ReadFont(BinaryReader reader, ref List<Font> fonts)
		{
			string name = (string)ReadStringValue(reader);
			byte size = ReadByteValue(reader);
			byte style = ReadByteValue(reader);
			switch (style)
			{
			case 0:
				fonts.Add(new Font(name, size, FontStyle.Bold));
				return true;
			case 1:
				fonts.Add(new Font(name, size, FontStyle.Italic));
				return true;
			case 2:
				fonts.Add(new Font(name, size, FontStyle.Regular));
				return true;
			case 3:
				fonts.Add(new Font(name, size, FontStyle.Strikeout));
				return true;
			case 4:
				fonts.Add(new Font(name, size, FontStyle.Underline));
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Reads the kind byte, which must be below 9 so that LayoutItem's switch covers it, and
		/// then a flag byte that must be 0 or 1. A rejected kind is already stored in Kinds, and in
		/// that case the flag byte is not read.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ReadKind(BinaryReader reader, int slot)
		{
			Kinds[slot] = ReadByteValue(reader);
			if (Kinds[slot] >= 9)
			{
				return false;
			}
			byte flag = ReadByteValue(reader);
			if (flag > 1)
			{
				return false;
			}
			Flags[slot] = flag != 0;
			return true;
		}

		/// <summary>
		/// Finishes one slot for drawing. Kinds 0 to 2 keep y, 3 to 5 move y down by the full
		/// height and 6 to 8 centre the text vertically. Within each group the baseline is the left
		/// edge x, the right edge x + width or the centre x + width / 2. The output codes are 0, 2
		/// and 6 for the first and third groups and 8, 10 and 14 for the second. The graphics
		/// reference is used only to measure text.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LayoutItem(ref Graphics graphics, LayoutSlot slot, NativeGdi.NativeSize screen)
		{
			// Stays 0 by 0 for kinds 0 to 5, which do not use it.
			SizeF textSize = new SizeF(0f, 0f);
			int index = (int)slot;
			// A zero width means "to the right edge". Example: screen width 240, placement x 20,
			// position x 10 gives 240 - (20 - 10) = 230.
			if (Widths[index] == 0)
			{
				Widths[index] = (ushort)(screen.Width - (GetElement(Placements, index, 0) - GetElement(Positions, index, 0)));
			}
			// The height uses the whole screen height. Unlike the width, no offset is subtracted.
			if (Heights[index] == 0)
			{
				Heights[index] = (ushort)screen.Height;
			}
			// The kind is captured before the switch overwrites Kinds[index], so the switch always
			// acts on the value that was read from the file.
			byte kind = Kinds[index];
			// Text is measured only for the vertically centred kinds, because only they need its
			// height. Fonts[index] must not be null for these kinds.
			if (kind == 6 || kind == 7 || kind == 8)
			{
				textSize = MeasureText(graphics, AppStrings.Resources2.GetString(26104), Fonts[index]);
			}
			switch (kind)
			{
			case 0:
				Kinds[index] = 0;
				Baselines[index] = GetElement(Placements, index, 0);
				break;
			case 1:
				Kinds[index] = 2;
				// Right edge. Example: x 20 and width 200 give a baseline of 220.
				Baselines[index] = (short)(GetElement(Placements, index, 0) + Widths[index]);
				break;
			case 2:
				Kinds[index] = 6;
				// Integer division. Example: width 201 halves to 100, so x 20 gives a baseline of
				// 120.
				Baselines[index] = (short)(GetElement(Placements, index, 0) + Widths[index] / 2);
				break;
			case 3:
				Kinds[index] = 8;
				Baselines[index] = GetElement(Placements, index, 0);
				// Example: y 30 and height 56 move the text to y 86.
				Placements[index, 1] += (short)Heights[index];
				break;
			case 4:
				Kinds[index] = 10;
				Baselines[index] = (short)(GetElement(Placements, index, 0) + Widths[index]);
				Placements[index, 1] += (short)Heights[index];
				break;
			case 5:
				Kinds[index] = 14;
				Baselines[index] = (short)(GetElement(Placements, index, 0) + Widths[index] / 2);
				Placements[index, 1] += (short)Heights[index];
				break;
			case 6:
				Kinds[index] = 0;
				Baselines[index] = GetElement(Placements, index, 0);
				// Vertical centring. Example: height 56 and text height 20 give 56/2 - 20/2 = 18
				// added to y.
				Placements[index, 1] += (short)(Heights[index] / 2 - textSize.Height / 2f);
				break;
			case 7:
				Kinds[index] = 2;
				Baselines[index] = (short)(GetElement(Placements, index, 0) + Widths[index]);
				// Heights[index] / 2 is integer division before the float subtraction, and the
				// cast truncates. Example: height 55 and text height 21 give 27 - 10.5 = 16.5,
				// which becomes 16. Text taller than the box gives a negative offset and moves it
				// up.
				Placements[index, 1] += (short)(Heights[index] / 2 - textSize.Height / 2f);
				break;
			case 8:
				Kinds[index] = 6;
				Baselines[index] = (short)(GetElement(Placements, index, 0) + Widths[index] / 2);
				Placements[index, 1] += (short)(Heights[index] / 2 - textSize.Height / 2f);
				break;
			}
		}

		/// <summary>
		/// Any non-zero byte is true. Unlike the flag in ReadKind, values above 1 are accepted.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ReadBool(BinaryReader reader)
		{
			return ReadByteValue(reader) != 0;
		}

		/// <summary>
		/// False only before any load has started or after the most recent load succeeded.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool GetLoadingState()
		{
			return loadPending;
		}

		/// <summary>
		/// Reads the whole file in one fixed field order and returns true only when every field
		/// validates, exactly 25 font entries have been added and the label checks pass. Tables are
		/// written as reading proceeds, so a failed load leaves them partly updated. Any exception
		/// from opening, reading, creating fonts or the final checks is caught and reported with a
		/// message box.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool LoadDocument(string path)
		{
			float scale = 1f;
			// A missing file returns before ResetFonts and before loadPending is set, so the
			// previous fonts and tables stay as they were.
			if (!FileExists(path))
			{
				ShowMessage(AppStrings.Resources2.GetString(26110), AppStrings.Resources2.GetString(26154), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				return false;
			}
			// Fonts are cleared before reading because ReadFont and the default slots append to
			// the list. Without this, the count check at the end would fail on the second load.
			ResetFonts();
			bool result;
			try
			{
				// Set before the file is opened, so anything polling GetLoadingState sees a load
				// in progress.
				loadPending = true;
				// If opening throws, reader is never assigned and control goes straight to the
				// outer catch.
				BinaryReader reader = new BinaryReader((Stream)OpenFile(path, FileMode.Open));
				try
				{
					// One scratch colour is reused for every ReadColor call. Each value is passed
					// to its table's Set before the next read overwrites it.
					NativeGdi.ColorRef color = default(NativeGdi.ColorRef);
					int slot;
					// Index into Thicknesses and Gradients. It changes only at slots 0, 6, 7, 17
					// and 19.
					int frame;
					// Holds a coordinate while it is clamped at 0 for slots 21 and 23 on the older
					// path.
					int value;
					FileRevision = ReadUInt32Value(reader);
					if (FileRevision > MaxSupportedRevision)
					{
						// ApplicationException only signals failure to the outer catch, which does
						// not inspect the exception type.
						throw new ApplicationException();
					}
					Mode = ReadByteValue(reader);
					if (Mode > 1)
					{
						throw new ApplicationException();
					}
					// File coordinates are authored for a 480-wide (mode 0) or 240-wide (mode 1)
					// screen and scaled to the display. Example: a 240-pixel display in mode 0
					// gives scale 0.5, so a stored x of 334 becomes 167. Casts truncate toward
					// zero.
					if (Mode == 0)
					{
						scale = displayWidth / 480f;
					}
					else
					{
						scale = displayWidth / 240f;
					}
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Background.Set(color);

					// Slot 0 record: font, placement, kind, size, then frame 0's thickness and
					// outline in revision-dependent order, and finally the gradient. Slot 0 has no
					// position in the file.
					slot = 0;
					frame = 0;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					// Each coordinate is multiplied by scale and truncated. Example: scale 1.5 and
					// a stored -7 give -10.5, which becomes -10.
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					// Sizes are read unsigned. Example: scale 0.5 and a stored 57 give 28.
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					// Older revisions store the frame thickness before the outline colour. The
					// current revision stores the outline colour first.
					if (FileRevision < MaxSupportedRevision)
					{
						Thicknesses[frame] = ReadByteValue(reader);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
					}
					else
					{
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						Thicknesses[frame] = ReadByteValue(reader);
					}
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Gradients[frame].Set(color);

					// Slot 1 record: position, font, placement, kind, size, outline, and then an
					// overlay colour that goes to Overlays[0].
					slot = 1;
					SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Overlays[0].Set(color);

					slot = 2;
					// Older revisions have no record for slot 2. It copies slot 1's font, size and
					// outline colour and is placed at x 334 in file units.
					if (FileRevision < MaxSupportedRevision)
					{
						// Example: scale 1.5 gives x 501.
						SetElement(Positions, slot, 0, (short)(334f * scale));
						SetElement(Positions, slot, 1, 0);
						// A new Font is built instead of reusing Fonts[1], so each list entry can
						// be disposed on its own by DisposeFonts.
						Fonts.Add(new Font((string)GetFontName(Fonts[1]), GetFontSize(Fonts[1]), GetFontStyle(Fonts[1])));
						// The placement x equals the position x just computed, and y is 0.
						SetElement(Placements, slot, 0, GetElement(Positions, slot, 0));
						SetElement(Placements, slot, 1, 0);
						// Kind 8 makes LayoutItem centre this slot's text both horizontally and
						// vertically.
						Kinds[slot] = 8;
						Flags[slot] = false;
						Widths[slot] = Widths[1];
						Heights[slot] = Heights[1];
						Outlines[slot].Set(Outlines[1]);
						Overlays[1].Set(Overlays[0]);
					}
					else
					{
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadFont(reader, ref Fonts))
						{
							throw new ApplicationException();
						}
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Overlays[1].Set(color);
					}

					// Slot 3 has no position and no second colour. A Category byte follows its
					// outline.
					slot = 3;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);
					Category = ReadByteValue(reader);

					// Slot 4 is the plain record: font, placement, kind, size and outline. Later
					// default slots copy its font.
					slot = 4;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);

					// Slot 5 adds a fill colour to the plain record. On the older path slots 15,
					// 21 and 23 copy their values from it.
					slot = 5;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Fills[slot].Set(color);

					// Frame 1 is set here but no frame data is read for slot 6. Slot 7 sets it
					// again before using it.
					slot = 6;
					frame = 1;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Fills[slot].Set(color);

					// Slot 7 uses frame 1. Only the current revision supplies its thickness and
					// gradient.
					slot = 7;
					frame = 1;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					// Older revisions have no thickness or gradient for frame 1. The thickness is
					// set to 0 and the gradient colour is left as it was.
					if (FileRevision < MaxSupportedRevision)
					{
						Thicknesses[frame] = 0;
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
					}
					else
					{
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						Thicknesses[frame] = ReadByteValue(reader);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Gradients[frame].Set(color);
					}

					// Slot 8 has a different order: font, outline, fill, then position and a
					// height. It has no placement, kind or width.
					slot = 8;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Fills[slot].Set(color);
					SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);

					slot = 9;
					// Slot 9 has no font, only a placement and size. The null keeps Fonts indexed
					// by slot.
					Fonts.Add(null);
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);

					slot = 10;
					// Older revisions store a string here that is read and discarded. Alignment
					// and the three boxes are read later, after slot 15.
					if (FileRevision < MaxSupportedRevision)
					{
						// The string is read only to move past it.
						ReadStringValue(reader);
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
					}
					else
					{
						// The cast performs no range check; the next line does.
						Alignment = (Alignment2)ReadByteValue(reader);
						// Only alignments 0 to 3 are accepted. The label sizing after the read
						// also rejects 2.
						if ((int)Alignment < 0 || (int)Alignment >= 4)
						{
							throw new ApplicationException();
						}
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						// Within each Assign call the two arguments are evaluated left to right,
						// so the first 16-bit value read becomes the first argument.
						Origin.Assign((ushort)(ReadUShortValue(reader) * scale), (ushort)(ReadUShortValue(reader) * scale));
						Extent.Assign((ushort)(ReadUShortValue(reader) * scale), (ushort)(ReadUShortValue(reader) * scale));
						Padding.Assign((ushort)(ReadUShortValue(reader) * scale), (ushort)(ReadUShortValue(reader) * scale));
					}
					// Slot 10 has no font in either revision, and this null is added on both
					// paths.
					Fonts.Add(null);

					// Plain record: font, placement, kind, size and outline.
					slot = 11;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);

					// Same plain record as slot 11.
					slot = 12;
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);

					// Slot 13 starts with a position and an overlay colour, then continues with
					// the plain record plus a fill.
					slot = 13;
					SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Overlays[2].Set(color);
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Fills[slot].Set(color);

					slot = 14;
					// Slot 14 takes its position from slot 13 rather than from the file.
					SetElement(Positions, slot, 0, GetElement(Positions, 13, 0));
					SetElement(Positions, slot, 1, GetElement(Positions, 13, 1));
					if (!ReadFont(reader, ref Fonts))
					{
						throw new ApplicationException();
					}
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Outlines[slot].Set(color);
					if (!ReadColor(reader, ref color))
					{
						throw new ApplicationException();
					}
					Fills[slot].Set(color);

					slot = 15;
					// In older revisions slot 15 has a skipped string followed by a font. In the
					// current revision it has no font entry.
					if (FileRevision < MaxSupportedRevision)
					{
						ReadStringValue(reader);
						if (!ReadFont(reader, ref Fonts))
						{
							throw new ApplicationException();
						}
					}
					else
					{
						Fonts.Add(null);
					}
					// Placement, kind and size are read the same way on both paths.
					SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
					SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
					if (!ReadKind(reader, slot))
					{
						throw new ApplicationException();
					}
					Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
					Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
					// Older revisions carry six 16-bit values here that are skipped, and slot 15
					// takes slot 5's outline and fill colours.
					if (FileRevision < MaxSupportedRevision)
					{
						// Six values are read only to stay aligned with the next field, and their
						// contents are not used.
						ReadUShortValue(reader);
						ReadUShortValue(reader);
						ReadUShortValue(reader);
						ReadUShortValue(reader);
						ReadUShortValue(reader);
						ReadUShortValue(reader);
						Outlines[slot].Set(Outlines[5]);
						Fills[slot].Set(Fills[5]);
					}
					else
					{
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Fills[slot].Set(color);
					}

					// Older revisions end after slot 15. Alignment and the boxes come next, and
					// slots 16 to 24 are filled with built-in defaults in file units times scale.
					// Each default slot still appends exactly one font entry, keeping the total at
					// 25.
					if (FileRevision < MaxSupportedRevision)
					{
						// Same range check as on the current revision's slot 10 read.
						Alignment = (Alignment2)ReadByteValue(reader);
						if ((int)Alignment < 0 || (int)Alignment >= 4)
						{
							throw new ApplicationException();
						}
						// These three pairs are the last fields an older file supplies. Everything
						// after them is constants scaled by scale.
						Origin.Assign((ushort)(ReadUShortValue(reader) * scale), (ushort)(ReadUShortValue(reader) * scale));
						Extent.Assign((ushort)(ReadUShortValue(reader) * scale), (ushort)(ReadUShortValue(reader) * scale));
						Padding.Assign((ushort)(ReadUShortValue(reader) * scale), (ushort)(ReadUShortValue(reader) * scale));

						slot = 16;
						SetElement(Positions, slot, 0, (short)(40f * scale));
						SetElement(Positions, slot, 1, (short)(10f * scale));
						Overlays[3].Set((byte)32, (byte)32, (byte)32);
						HasBorder = true;
						Opacity = 192;
						HasShadow = true;
						// Slot 16 copies slot 4's font. Its height of 0 makes LayoutItem use the
						// screen height.
						Fonts.Add(new Font((string)GetFontName(Fonts[4]), GetFontSize(Fonts[4]), GetFontStyle(Fonts[4])));
						// Example: scale 0.5 gives placement (10, -15) and width 180.
						SetElement(Placements, slot, 0, (short)(20f * scale));
						SetElement(Placements, slot, 1, (short)(-30f * scale));
						Kinds[slot] = 0;
						Flags[slot] = true;
						Widths[slot] = (ushort)(360f * scale);
						Heights[slot] = 0;
						Outlines[slot].Set(Outlines[4]);

						// Frame 2 uses fixed values. With scale 2 the box is 360 by 112, with a
						// thickness of 1 and black gradients at indexes 2 and 3.
						slot = 17;
						frame = 2;
						SetElement(Positions, slot, 0, (short)(14f * scale));
						SetElement(Positions, slot, 1, 0);
						// Fonts[4] must exist here, which holds because slots 0 to 4 always add a
						// font before this point.
						Fonts.Add(new Font((string)GetFontName(Fonts[4]), 10f, FontStyle.Bold));
						SetElement(Placements, slot, 0, 0);
						SetElement(Placements, slot, 1, 0);
						Kinds[slot] = 8;
						Flags[slot] = false;
						Widths[slot] = (ushort)(180f * scale);
						Heights[slot] = (ushort)(56f * scale);
						Outlines[slot].Set((byte)255, (byte)255, (byte)255);
						Fills[slot].Set((byte)255, (byte)255, (byte)255);
						Thicknesses[frame] = 1;
						Gradients[frame].Set((byte)0, (byte)0, (byte)0);
						Gradients[3].Set((byte)0, (byte)0, (byte)0);

						// Slot 18 receives only a position and a null font entry.
						slot = 18;
						SetElement(Positions, slot, 0, (short)(110f * scale));
						SetElement(Positions, slot, 1, 0);
						Fonts.Add(null);

						// Slot 19 repeats slot 17's defaults at x 204, using frame 4 and gradient
						// index 5.
						slot = 19;
						frame = 4;
						SetElement(Positions, slot, 0, (short)(204f * scale));
						SetElement(Positions, slot, 1, 0);
						Fonts.Add(new Font((string)GetFontName(Fonts[4]), 10f, FontStyle.Bold));
						SetElement(Placements, slot, 0, 0);
						SetElement(Placements, slot, 1, 0);
						Kinds[slot] = 8;
						Flags[slot] = false;
						Widths[slot] = (ushort)(180f * scale);
						Heights[slot] = (ushort)(56f * scale);
						Outlines[slot].Set((byte)255, (byte)255, (byte)255);
						Fills[slot].Set((byte)255, (byte)255, (byte)255);
						Thicknesses[frame] = 1;
						Gradients[frame].Set((byte)0, (byte)0, (byte)0);
						Gradients[5].Set((byte)0, (byte)0, (byte)0);

						// Slot 20 copies slot 3's font and outline. Its zero width and height make
						// LayoutItem fill both from the screen.
						slot = 20;
						SetElement(Positions, slot, 0, 0);
						SetElement(Positions, slot, 1, 0);
						Overlays[4].Set((byte)48, (byte)48, (byte)48);
						Fonts.Add(new Font((string)GetFontName(Fonts[3]), GetFontSize(Fonts[3]), GetFontStyle(Fonts[3])));
						SetElement(Placements, slot, 0, 0);
						SetElement(Placements, slot, 1, 0);
						Kinds[slot] = 8;
						Flags[slot] = false;
						Widths[slot] = 0;
						Heights[slot] = 0;
						Outlines[slot].Set(Outlines[3]);

						slot = 21;
						// Slots 21 and 23 are positioned at slot 5's placement with negative
						// coordinates clamped to 0. Their own placement is moved 44 file units to
						// the right of slot 5's. Example: scale 0.5 and slot 5 x 100 give x 122.
						// Their other attributes copy slot 5, and slots 22 and 24 copy slot 6.
						value = GetElement(Placements, 5, 0);
						// Only the position is clamped. The placement below uses slot 5's
						// unclamped x, which can stay negative.
						if (value < 0)
						{
							value = 0;
						}
						SetElement(Positions, slot, 0, (short)value);
						value = GetElement(Placements, 5, 1);
						if (value < 0)
						{
							value = 0;
						}
						SetElement(Positions, slot, 1, (short)value);
						Overlays[5].Set((byte)0, (byte)0, (byte)0);
						Fonts.Add(null);
						// The sum is computed in float and truncated by the cast.
						SetElement(Placements, slot, 0, (short)(GetElement(Placements, 5, 0) + 44f * scale));
						SetElement(Placements, slot, 1, GetElement(Placements, 5, 1));
						Kinds[slot] = Kinds[5];
						Flags[slot] = Flags[5];
						Widths[slot] = Widths[5];
						Heights[slot] = Heights[5];
						Outlines[slot].Set(Outlines[5]);
						Fills[slot].Set(Fills[5]);

						// No position is written for slot 22, so Positions[22] keeps its earlier
						// value, which is 0 after the constructor.
						slot = 22;
						Fonts.Add(null);
						SetElement(Placements, slot, 0, GetElement(Placements, 6, 0));
						SetElement(Placements, slot, 1, GetElement(Placements, 6, 1));
						Kinds[slot] = Kinds[6];
						Flags[slot] = Flags[6];
						Widths[slot] = Widths[6];
						Heights[slot] = Heights[6];
						Outlines[slot].Set(Outlines[6]);
						Fills[slot].Set(Fills[6]);

						// Same as slot 21, except that the overlay colour goes to Overlays[6].
						slot = 23;
						value = GetElement(Placements, 5, 0);
						if (value < 0)
						{
							value = 0;
						}
						SetElement(Positions, slot, 0, (short)value);
						value = GetElement(Placements, 5, 1);
						if (value < 0)
						{
							value = 0;
						}
						SetElement(Positions, slot, 1, (short)value);
						Overlays[6].Set((byte)0, (byte)0, (byte)0);
						Fonts.Add(null);
						SetElement(Placements, slot, 0, (short)(GetElement(Placements, 5, 0) + 44f * scale));
						SetElement(Placements, slot, 1, GetElement(Placements, 5, 1));
						Kinds[slot] = Kinds[5];
						Flags[slot] = Flags[5];
						Widths[slot] = Widths[5];
						Heights[slot] = Heights[5];
						Outlines[slot].Set(Outlines[5]);
						Fills[slot].Set(Fills[5]);

						// Same as slot 22. Positions[24] is likewise left as it was.
						slot = 24;
						Fonts.Add(null);
						SetElement(Placements, slot, 0, GetElement(Placements, 6, 0));
						SetElement(Placements, slot, 1, GetElement(Placements, 6, 1));
						Kinds[slot] = Kinds[6];
						Flags[slot] = Flags[6];
						Widths[slot] = Widths[6];
						Heights[slot] = Heights[6];
						Outlines[slot].Set(Outlines[6]);
						Fills[slot].Set(Fills[6]);
					}
					else
					{
						// Slot 16: position, overlay colour, border flag, 16-bit opacity and
						// shadow flag, then the plain record.
						slot = 16;
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Overlays[3].Set(color);
						HasBorder = ReadBool(reader);
						// Only the low byte of the 16-bit value is kept. Example: 300 becomes 44.
						Opacity = (byte)ReadUShortValue(reader);
						HasShadow = ReadBool(reader);
						if (!ReadFont(reader, ref Fonts))
						{
							throw new ApplicationException();
						}
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);

						// Slot 17: position, font, placement, kind, size, outline, fill, then
						// frame 2's thickness and gradient, followed by gradient index 3.
						slot = 17;
						frame = 2;
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadFont(reader, ref Fonts))
						{
							throw new ApplicationException();
						}
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Fills[slot].Set(color);
						Thicknesses[frame] = ReadByteValue(reader);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Gradients[frame].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Gradients[3].Set(color);

						// Slot 18 has only a position, and its font entry is null.
						slot = 18;
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						Fonts.Add(null);

						// Slot 19 follows slot 17's layout using frame 4 and gradient index 5.
						slot = 19;
						frame = 4;
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadFont(reader, ref Fonts))
						{
							throw new ApplicationException();
						}
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Fills[slot].Set(color);
						Thicknesses[frame] = ReadByteValue(reader);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Gradients[frame].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Gradients[5].Set(color);

						// Slot 20: position and overlay colour 4, then the plain record.
						slot = 20;
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Overlays[4].Set(color);
						if (!ReadFont(reader, ref Fonts))
						{
							throw new ApplicationException();
						}
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);

						// Slot 21: position, overlay colour 5, a null font, then placement, kind,
						// size, outline and fill.
						slot = 21;
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Overlays[5].Set(color);
						Fonts.Add(null);
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Fills[slot].Set(color);

						// Slot 22 has no position or overlay. It adds a null font, then placement,
						// kind, size, outline and fill.
						slot = 22;
						Fonts.Add(null);
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Fills[slot].Set(color);

						// Same field order as slot 21, with the overlay colour going to
						// Overlays[6].
						slot = 23;
						SetElement(Positions, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Positions, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Overlays[6].Set(color);
						Fonts.Add(null);
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Fills[slot].Set(color);

						// Same field order as slot 22.
						slot = 24;
						Fonts.Add(null);
						SetElement(Placements, slot, 0, (short)(ReadInt16Value(reader) * scale));
						SetElement(Placements, slot, 1, (short)(ReadInt16Value(reader) * scale));
						if (!ReadKind(reader, slot))
						{
							throw new ApplicationException();
						}
						Widths[slot] = (ushort)(ReadUShortValue(reader) * scale);
						Heights[slot] = (ushort)(ReadUShortValue(reader) * scale);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Outlines[slot].Set(color);
						if (!ReadColor(reader, ref color))
						{
							throw new ApplicationException();
						}
						Fills[slot].Set(color);
					}
					// The reader is closed here on success. The finally block also disposes it, so
					// the stream is released even when a read throws.
					CloseReader(reader);
				}
				finally
				{
					// Runs on both success and failure. On success it follows the CloseReader
					// call.
					if (reader != null)
					{
						DisposeObject(reader);
					}
				}
				// Every path must add exactly one font entry per slot. Any other count means the
				// field sequence and slot numbering have drifted apart, and the load fails.
				if (GetFontCount(Fonts) != 25)
				{
					// This exception is caught by the same catch as the read errors, so a count
					// mismatch shows the read-error message.
					throw new ArgumentOutOfRangeException();
				}
				// Both variables are reused for the vertical pass.
				int horizontal;
				int available;
				// Alignments 1 and 3 size the label from the boxes read earlier, and 0 leaves the
				// label size unchanged. Any other value, including 2, fails the load.
				switch ((int)Alignment)
				{
				case 1:
				case 3:
					// Each dimension is the larger of two differences, and both must be
					// non-negative. Example: origin x 100, slot 10 x 20, extent x 90 and padding x
					// 10 give max(80, 80) = 80.
					horizontal = Origin.Horizontal - GetElement(Positions, 10, 0);
					available = Extent.Horizontal - Padding.Horizontal;
					if (horizontal < 0 || available < 0)
					{
						throw new ArgumentOutOfRangeException();
					}
					// The larger of the two differences is kept.
					LabelWidth = (ushort)(horizontal > available ? horizontal : available);
					// The vertical pass pairs Padding.Vertical with slot 10's y, and
					// Extent.Vertical with Origin.Vertical. Example: padding y 60, slot 10 y 10,
					// extent y 40 and origin y 30 give max(50, 10) = 50.
					horizontal = Padding.Vertical - GetElement(Positions, 10, 1);
					available = Extent.Vertical - Origin.Vertical;
					if (horizontal < 0 || available < 0)
					{
						throw new ArgumentOutOfRangeException();
					}
					LabelHeight = (ushort)(horizontal > available ? horizontal : available);
					break;
				// Alignment 0 leaves LabelWidth and LabelHeight at their earlier values, which are
				// 0 after the constructor.
				case 0:
					break;
				default:
					throw new ArgumentOutOfRangeException();
				}
				// This is reached only after every check, so loadPending turns false only for a
				// complete load.
				loadPending = false;
				result = true;
			}
			catch
			{
				// Shows the read-error message, separate from the missing-file message, and leaves
				// loadPending true so callers can tell the layout is not usable.
				loadPending = true;
				// The catch has no filter, so this message follows any exception from opening,
				// reading, font creation or the final checks.
				ShowMessage(AppStrings.Resources2.GetString(26168), AppStrings.Resources2.GetString(26212), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Runs once before the type is first used. loadPending starts false, so GetLoadingState
		/// reports false until a load begins.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static FontLayoutLoader()
		{
			InitializeStatics();
			loadPending = false;
		}

		/// <summary>
		/// Called by both the static constructor and the instance constructor.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeStatics()
		{
			global::Platform.Bootstrapper.Initialize();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AttachInstance(FontLayoutLoader loader)
		{
		}

		/// <summary>
		/// The row is the slot, column 0 is x and column 1 is y. Indexes outside 25 by 2 throw
		/// IndexOutOfRangeException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetElement(short[,] table, int row, int column, short value)
		{
			table[row, column] = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static short GetElement(short[,] table, int row, int column)
		{
			return table[row, column];
		}

		/// <summary>
		/// Disposes the font passed in. An argument that is not a Font throws InvalidCastException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void DisposeFont(object font)
		{
			((Font)font).Dispose();
		}

		/// <summary>
		/// Returns the number of entries in the list, including null placeholders.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetFontCount(object fonts)
		{
			return ((List<Font>)fonts).Count;
		}

		/// <summary>
		/// Reads two bytes as little-endian. At the end of the stream BinaryReader throws
		/// EndOfStreamException, which LoadDocument's catch handles.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort ReadUShortValue(object reader)
		{
			return ((BinaryReader)reader).ReadUInt16();
		}

		/// <summary>
		/// Reads a BinaryReader string: a 7-bit encoded length prefix followed by that many bytes,
		/// decoded as UTF-8 because the reader was created without an encoding.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ReadStringValue(object reader)
		{
			return ((BinaryReader)reader).ReadString();
		}

		/// <summary>
		/// Reads one byte. At the end of the stream it throws EndOfStreamException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static byte ReadByteValue(object reader)
		{
			return ((BinaryReader)reader).ReadByte();
		}

		/// <summary>
		/// A null font makes Graphics.MeasureString throw ArgumentNullException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static SizeF MeasureText(object graphics, object text, object font)
		{
			return ((Graphics)graphics).MeasureString((string)text, (Font)font);
		}

		/// <summary>
		/// File.Exists returns false for a null, empty or invalid path instead of throwing.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool FileExists(object path)
		{
			return File.Exists((string)path);
		}

		/// <summary>
		/// Shows a modal message box and blocks until the user dismisses it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DialogResult ShowMessage(object text, object caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			return MessageBox.Show((string)text, (string)caption, buttons, icon, defaultButton);
		}

		/// <summary>
		/// File.Open with only a mode opens the file for read and write with no sharing, so a
		/// read-only or locked file throws and fails the load.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object OpenFile(object path, FileMode mode)
		{
			return File.Open((string)path, mode);
		}

		/// <summary>
		/// Reads four bytes as a little-endian unsigned 32-bit value.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint ReadUInt32Value(object reader)
		{
			return ((BinaryReader)reader).ReadUInt32();
		}

		/// <summary>
		/// Reads a signed value, so stored coordinates may be negative.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static short ReadInt16Value(object reader)
		{
			return ((BinaryReader)reader).ReadInt16();
		}

		/// <summary>
		/// Used with GetFontSize and GetFontStyle to build a separate copy of a font.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetFontName(object font)
		{
			return ((Font)font).Name;
		}

		/// <summary>
		/// Fonts made by ReadFont use the default point unit, so copying Size keeps the same point
		/// size.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static float GetFontSize(object font)
		{
			return ((Font)font).Size;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static FontStyle GetFontStyle(object font)
		{
			return ((Font)font).Style;
		}

		/// <summary>
		/// Closing a BinaryReader also closes the stream it wraps.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CloseReader(object reader)
		{
			((BinaryReader)reader).Close();
		}

		/// <summary>
		/// Releases any IDisposable. LoadDocument calls it from its finally block to release the
		/// reader.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void DisposeObject(object disposable)
		{
			((IDisposable)disposable).Dispose();
		}
	}
}
