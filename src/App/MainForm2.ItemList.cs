/*
 * Draws a kind's list of text rows into a ring of off-screen strips and hit-tests screen points
 * against layout regions. DrawItems resumes at the item and strip chosen by SyncBlockWindow. It
 * maps a running vertical position onto strips of height SlotAllocator.GlobalLevel, and each
 * strip's Anchor–Cursor range marks rows already drawn, so those are skipped. It pads with spacer
 * rows up to the visible limit, then calls RenderRuns. The predicate methods compare a point with
 * rectangles taken from the FontLayoutLoader tables and form sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft;
using Microsoft.WindowsMobile;
using Microsoft.WindowsMobile.Telephony;
using Microsoft.WindowsCE;
using Microsoft.WindowsCE.Forms;

namespace App
{
	internal partial class MainForm2 : Form
	{
		/// <summary>
		/// Position starts at zero and grows by each row's height, and drawing stops once position
		/// plus the kind's offset reaches VisibleHeight.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void DrawItems(nint target, Indexer.Kind kind, ref List<TextItem> items)
		{
			int left = 0;
			int position = 0;
			int y = position;
			int offset = KindOffset(kind);
			int limit = VisibleHeight();
			FontLayoutLoader.LayoutSlot primary;
			FontLayoutLoader.LayoutSlot secondary;
			// The kind picks two layout slots, one styling the main text and one the caption; any
			// kind not listed uses Configation and Phone.
			switch (kind)
			{
				case Indexer.Kind.データ情報通信モジュール相当:
					primary = FontLayoutLoader.LayoutSlot.RapiConnection;
					secondary = FontLayoutLoader.LayoutSlot.Cal;
					break;
				case Indexer.Kind.送信:
					primary = FontLayoutLoader.LayoutSlot.Start;
					secondary = FontLayoutLoader.LayoutSlot.Menu;
					break;
				default:
					primary = FontLayoutLoader.LayoutSlot.Configation;
					secondary = FontLayoutLoader.LayoutSlot.Phone;
					break;
			}

			// ReadPosition takes component 0 as x and component 1 as y, and every metric below is
			// read once here rather than per row.
			int iconX = Indexer.ReadPosition(FontLayoutLoader.Positions, (int)primary, 0);
			int iconY = Indexer.ReadPosition(FontLayoutLoader.Positions, (int)primary, 1);
			int textX = FontLayoutLoader.Baselines[(int)primary];
			int textYOffset = Indexer.ReadPosition(FontLayoutLoader.Placements, (int)primary, 1);
			int textAlign = FontLayoutLoader.Kinds[(int)primary];
			int textHeight = FontLayoutLoader.Heights[(int)primary];
			int captionAlign = FontLayoutLoader.Kinds[(int)secondary];
			int captionX = FontLayoutLoader.Baselines[(int)secondary];
			int captionYOffset = Indexer.ReadPosition(FontLayoutLoader.Placements, (int)secondary, 1);
			int captionHeight = FontLayoutLoader.Heights[(int)secondary];
			int textLeft = Indexer.ReadPosition(FontLayoutLoader.Placements, (int)primary, 0);
			int captionLeft = Indexer.ReadPosition(FontLayoutLoader.Placements, (int)secondary, 0);
			int textRight = FontLayoutLoader.Widths[(int)primary] + textLeft;
			int captionRight = FontLayoutLoader.Widths[(int)secondary] + captionLeft;
			NativeGdi.ColorRef textOutline = new NativeGdi.ColorRef(FontLayoutLoader.Outlines[(int)primary].Value);
			NativeGdi.ColorRef textFill = new NativeGdi.ColorRef(FontLayoutLoader.Fills[(int)primary].Value);
			NativeGdi.ColorRef captionOutline = new NativeGdi.ColorRef(FontLayoutLoader.Outlines[(int)secondary].Value);
			NativeGdi.ColorRef captionFill = new NativeGdi.ColorRef(FontLayoutLoader.Fills[(int)secondary].Value);
			// Header rows always use layout slot 7, whatever the kind.
			int headerAlign = FontLayoutLoader.Kinds[7];
			int headerX = FontLayoutLoader.Baselines[7];
			int headerYOffset = Indexer.ReadPosition(FontLayoutLoader.Placements, 7, 1);

			int index;
			int slotIndex;
			SyncBlockWindow<TextItem>(kind, ref items, offset, out index, out slotIndex, ref position);
			// y is the offset inside the current strip; with GlobalLevel 320 and position 700, y
			// is 60.
			y = position % SlotAllocator.GlobalLevel;
			int anchor = Strips[slotIndex].Anchor;
			NativeGdi.ColorRef textTint = default(NativeGdi.ColorRef);
			NativeGdi.ColorRef captionTint = default(NativeGdi.ColorRef);
			NativeMethods.BoundsRect bounds = default(NativeMethods.BoundsRect);
			SlotAllocator slot = Strips[slotIndex];
			nint hdc = handleTable[slot.Slot];

			while (index < Indexer.ItemCount(items))
			{
				TextItem item = items[index];
				// A wrapped offset smaller than the last y means position crossed into the next
				// strip. The pending anchor is saved, and past the list's end a strip reusing the
				// first strip's Slot is appended and the first removed, so slotIndex stays on the
				// last entry.
				if (position % SlotAllocator.GlobalLevel < y)
				{
					slot.Anchor = anchor;
					slotIndex++;
					if (Indexer.ItemCount(Strips) <= slotIndex)
					{
						SlotAllocator added = new SlotAllocator(Strips[0].Slot);
						Strips.Add(added);
						RemoveSlotAt(Strips, 0);
						slotIndex--;
					}
					slot = Strips[slotIndex];
					hdc = handleTable[slot.Slot];
					anchor = slot.Anchor;
				}
				y = position % SlotAllocator.GlobalLevel;
				int startY = y;
				int startPosition = position;

				// Owners above Header are content rows of CharMetrics height; the rest are header
				// rows of ItemMetrics height.
				if (item.Owner > EntryKind.Header)
				{
					// A content row is repainted when it lies outside the strip's drawn range, or
					// when IsActive differs from IsVisible, the state recorded at its last draw.
					if (position < slot.Anchor || slot.Cursor <= position || item.IsActive != item.IsVisible)
					{
						// Active rows get BackgroundBitmap with fill tints and are marked visible,
						// locked rows get CursorBitmap with fill tints, and all others get
						// HighlightBitmap with outline tints.
						if (item.IsActive)
						{
							NativeGdi.BitBlt(hdc, left, y, CharMetrics.Width, CharMetrics.Height, BackgroundBitmap, 0, 0, NativeGdi.RasterOp.SourceCopy);
							item.IsVisible = true;
							textTint.Set(textFill);
							captionTint.Set(captionFill);
						}
						else if (item.IsLocked)
						{
							NativeGdi.BitBlt(hdc, left, y, CharMetrics.Width, CharMetrics.Height, CursorBitmap, 0, 0, NativeGdi.RasterOp.SourceCopy);
							item.IsVisible = false;
							textTint.Set(textFill);
							captionTint.Set(captionFill);
						}
						else
						{
							NativeGdi.BitBlt(hdc, left, y, CharMetrics.Width, CharMetrics.Height, HighlightBitmap, 0, 0, NativeGdi.RasterOp.SourceCopy);
							item.IsVisible = false;
							textTint.Set(textOutline);
							captionTint.Set(captionOutline);
						}

						// Op3 rows add an icon whose kind is read from HistoryEntries for the
						// first listed kind and from Records otherwise; the shadow is ANDed in
						// before the icon is ORed over it.
						if (item.Owner == EntryKind.Op3)
						{
							nint icon;
							if (kind != Indexer.Kind.データ情報通信モジュール相当)
							{
								icon = ResolveSprite(Indexer.Records[item.Index].Kind);
							}
							else
							{
								icon = ResolveSprite(Indexer.HistoryEntries[item.Index].Kind);
							}
							NativeGdi.BitBlt(hdc, iconX, y + iconY, TitleRegion.Width, TitleRegion.Height, ShadowBitmap, 0, 0, NativeGdi.RasterOp.SourceAnd);
							NativeGdi.BitBlt(hdc, iconX, y + iconY, TitleRegion.Width, TitleRegion.Height, icon, 0, 0, NativeGdi.RasterOp.SourcePaint);
						}

						NativeGdi.SelectObject(hdc, PrimaryFont);
						NativeGdi.SetTextAlign(hdc, textAlign);
						NativeGdi.SetTextColor(hdc, textTint.Value);
						int textY = y + textYOffset;
						int textTop = textY;
						// Alignment flag 8 is GDI's TA_BOTTOM, where y marks the bottom edge, so
						// the clip box is moved up by the text height; option 4 passed to
						// ExtTextOut is ETO_CLIPPED.
						if ((textAlign & 8) == 8)
						{
							textTop -= textHeight;
						}
						bounds.SetBounds(textLeft, textTop, textRight, textTop + textHeight);
						NativeGdi.ExtTextOut(hdc, textX, textY, 4u, ref bounds, item.Text, Indexer.TextLength(item.Text), System.IntPtr.Zero);

						// An empty caption skips the second font and colour setup entirely.
						if (Indexer.TextLength(item.Caption) > 0)
						{
							NativeGdi.SelectObject(hdc, SecondaryFont);
							NativeGdi.SetTextAlign(hdc, captionAlign);
							NativeGdi.SetTextColor(hdc, captionTint.Value);
							int captionY = y + captionYOffset;
							int captionTop = captionY;
							if ((captionAlign & 8) == 8)
							{
								captionTop -= captionHeight;
							}
							bounds.SetBounds(captionLeft, captionTop, captionRight, captionTop + textHeight);
							NativeGdi.ExtTextOut(hdc, captionX, captionY, 4u, ref bounds, item.Caption, Indexer.TextLength(item.Caption), System.IntPtr.Zero);
						}
					}
					position += CharMetrics.Height;
					y += CharMetrics.Height;
				}
				else
				{
					// Header rows are redrawn only by position, since they carry no active state.
					if (position < slot.Anchor || slot.Cursor <= position)
					{
						NativeGdi.BitBlt(hdc, left, y, ItemMetrics.Width, ItemMetrics.Height, HeaderRowBitmap, 0, 0, NativeGdi.RasterOp.SourceCopy);
						NativeGdi.SelectObject(hdc, LabelFont);
						NativeGdi.SetTextAlign(hdc, headerAlign);
						int headerY = y + headerYOffset;
						DrawTextRun(hdc, FontLayoutLoader.Thicknesses[1], FontLayoutLoader.FrameKind.Pen, FontLayoutLoader.Outlines[7].Value, headerX, headerY, item.Text, ref bounds, false);
					}
					position += ItemMetrics.Height;
					y += ItemMetrics.Height;
				}

				// A HeadIndex below zero marks a strip with no rows yet. The smallest start y and
				// its position become the strip's head, although the anchor is only written back
				// when the strip is left or the loop ends.
				if (slot.HeadIndex < 0 || startY < slot.HeadIndex)
				{
					slot.HeadIndex = startY;
					anchor = startPosition;
				}
				// TailIndex and Cursor advance to the furthest row end, which closes the range
				// tested on the next pass.
				if (slot.TailIndex < y)
				{
					slot.TailIndex = y;
					slot.Cursor = position;
				}
				// Breaking here leaves index on the last drawn item, so the check below sees that
				// items remain and skips the padding.
				if (position + offset >= limit)
				{
					break;
				}
				index++;
			}
			slot.Anchor = anchor;

			// Only when items ran out before filling the visible height are spacer rows added,
			// using the same strip switching and range bookkeeping.
			if (index >= Indexer.ItemCount(items))
			{
				while (position + offset < limit)
				{
					if (position % SlotAllocator.GlobalLevel < y)
					{
						slotIndex++;
						if (Indexer.ItemCount(Strips) <= slotIndex)
						{
							SlotAllocator added = new SlotAllocator(Strips[0].Slot);
							Strips.Add(added);
							RemoveSlotAt(Strips, 0);
							slotIndex--;
						}
						slot = Strips[slotIndex];
						hdc = handleTable[slot.Slot];
					}
					y = position % SlotAllocator.GlobalLevel;
					int startY = y;
					int startPosition = position;
					if (position < slot.Anchor || slot.Cursor <= position)
					{
						NativeGdi.BitBlt(hdc, left, y, SpaceMetrics.Width, SpaceMetrics.Height, SpacerBitmap, 0, 0, NativeGdi.RasterOp.SourceCopy);
					}
					position += SpaceMetrics.Height;
					y += SpaceMetrics.Height;
					if (slot.HeadIndex < 0)
					{
						slot.HeadIndex = startY;
						slot.Anchor = startPosition;
					}
					if (slot.TailIndex < y)
					{
						slot.TailIndex = y;
						slot.Cursor = position;
					}
				}
			}
			// The strips are composed onto the target only after every row has been drawn.
			RenderRuns(kind, target);
		}

		/// <summary>
		/// Checks the rectangle of layout slot 9, edges included. With top 40, KindTop 30 and
		/// VisibleHeight 200, a zero height becomes 230 − 40 = 190.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsPointInColumn(int x, int y)
		{
			int left = Indexer.ReadPosition(FontLayoutLoader.Placements, 9, 0);
			int top = Indexer.ReadPosition(FontLayoutLoader.Placements, 9, 1);
			int width = FontLayoutLoader.Widths[9];
			int height = FontLayoutLoader.Heights[9];
			// A zero configured height means the column stretches down to the bottom of the list
			// area.
			if (height == 0)
			{
				int bottom = KindTop(Indexer.Kind.Main) + VisibleHeight();
				height = bottom - top;
			}
			if (left <= x && x <= left + width && top <= y && y <= top + height)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// x may equal the backdrop width, while y must stay below the backdrop height.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsWithinBounds(int x, int y)
		{
			if (0 <= x && x <= BackdropSize.Width && 0 <= y && y < BackdropSize.Height)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// The toolbar region runs from layout slot 1's position to the footer width and down to
		/// the backdrop bottom.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsOnToolbarIcon(int x, int y)
		{
			if (Indexer.ReadPosition(FontLayoutLoader.Positions, 1, 0) <= x && x <= FooterSize.Width
				&& Indexer.ReadPosition(FontLayoutLoader.Positions, 1, 1) <= y && y < BackdropSize.Height)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// True for points in the right-hand margin strip, MarginRegion.Width wide, across the full
		/// backdrop height.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool CanMoveVertically(int x, int y)
		{
			if (BackdropSize.Width - MarginRegion.Width <= x && x <= BackdropSize.Width
				&& 0 <= y && y < BackdropSize.Height)
			{
				return true;
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsOnBottomCells(int x, int y)
		{
			// Compares the point against the bottom of the list area, where the bottom cells
			// start. The x value is ignored.
			if (y > VisibleHeight() + BackdropSize.Height)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// The current kind gives the menu's item count and its one-based cell column. With
		/// CellRegion.Width 48, column 5 and ItemSize.Width 100, left is 192 and right 292. If
		/// BoardRegion.Width is 240, the menu is moved to end at 240 and starts at 140.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsOnMenu(int x, int y)
		{
			int count;
			int column;
			switch (CurrentKind())
			{
				case Indexer.Kind.Beta:
					count = Indexer.ItemCount(Indexer.BetaItems);
					column = 2;
					break;
				case Indexer.Kind.Alpha:
					count = Indexer.ItemCount(Indexer.AlphaItems);
					column = 1;
					break;
				case Indexer.Kind.Columns:
					count = Indexer.ItemCount(Indexer.Columns);
					column = 5;
					break;
				default:
					count = Indexer.ItemCount(Indexer.GammaItems);
					column = 3;
					break;
			}
			int left = CellRegion.Width * (column - 1);
			int right = left + ItemSize.Width;
			if (right >= BoardRegion.Width)
			{
				right = CellRegion.Width * column;
				left = right - ItemSize.Width;
			}
			// The items stack upward from one cell height above the bottom of BoundsSize. With
			// height 320, cell 40, item 30 and three items, y must lie in 190–280.
			if (left <= x && x <= right
				&& BoundsSize.Height - CellRegion.Height - ItemSize.Height * count <= y
				&& y <= BoundsSize.Height - CellRegion.Height)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Creates a Phone for each call and passes the number to Talk.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DialNumber(string number)
		{
			Phone phone = new Phone();
			phone.Talk(number);
		}
	}
}
