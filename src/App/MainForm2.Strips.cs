/*
 * Draws a column of cached strip bitmaps onto a target handle and fills strip bitmaps with a
 * repeating detail tile. RenderRuns resolves the current kind (falling back to the board's
 * orientation for auto) to a horizontal source page, then walks Strips from the scroll position.
 * It copies each visible slice until the visible height is used up. When the target is the window,
 * drawing goes through the Canvas back surface, which is locked before the loop and then unlocked
 * and presented afterwards. LayoutSpans works the other way round, copying DetailTile into a
 * strip's own bitmap.
 */
using System;
using Microsoft.WindowsCE.Forms;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Status;
using System.Runtime.CompilerServices;
using Microsoft.WindowsMobile.Telephony;
using Microsoft.WindowsMobile.Forms;
using Microsoft.WindowsMobile.PocketOutlook;
namespace App
{
	internal partial class MainForm2 : Form
	{
		/// <summary>
		/// The first strip is skipped when scroll is not positive and start falls outside its
		/// Anchor..Cursor range. Each strip's y is the previous y plus the height actually drawn.
		/// Height is clipped to the remaining visible area: with visibleHeight 100, y 80 below
		/// baseY and TailIndex minus skip of 30, only 20 rows are copied.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void RenderRuns(Indexer.Kind kind, IntPtr target)
		{
			bool first = true;
			Indexer.Kind mode = CurrentKind();
			if (mode == Indexer.Kind.auto) {
				mode = BoardOrientation();
			}
			int sourceX;
			switch (mode) {
			case Indexer.Kind.top:
				sourceX = kind == Indexer.Kind.down ? PageLeft(1) : PageLeft(0);
				break;
			case Indexer.Kind.last:
				sourceX = kind == Indexer.Kind.up ? PageLeft(0) : PageLeft(1);
				break;
			case Indexer.Kind.bottom:
			case Indexer.Kind.first:
				sourceX = kind == Indexer.Kind.pageup ? PageLeft(1) : PageLeft(0);
				break;
			case Indexer.Kind.end:
				sourceX = kind == Indexer.Kind.down ? PageLeft(0) : PageLeft(1);
				break;
			case Indexer.Kind.landscape:
				sourceX = kind == Indexer.Kind.left ? PageLeft(1) : PageLeft(0);
				break;
			case Indexer.Kind.portrait:
				sourceX = kind == Indexer.Kind.right ? PageLeft(0) : PageLeft(1);
				break;
			default:
				sourceX = 0;
				break;
			}
			int baseY = KindTop(kind);
			int scroll = KindOffset(kind);
			int start = -scroll;
			int visibleHeight = VisibleHeight();
			int visibleWidth = BoardRegion.Width;
			int index = 0;
			SlotAllocator slot = Strips[index];
			if (scroll <= 0 && (start < slot.Anchor || slot.Cursor <= start)) {
				index++;
				slot = Strips[index];
			}
			int y = baseY;
			int height = 0;
			IntPtr dest = target;
			// Drawing to the window goes through the Canvas back surface. The end of this method swaps it
			// back before the flush.
			if (NativeMethods.HandlesEqual(target, WindowHandle)) {
				Canvas.Lock();
				dest = Canvas.LockSurface(DisplaySurface.backSurface, dest);
			}
			int clipWidth = 0;
			for (; index < Indexer.ItemCount(Strips); index++) {
				slot = Strips[index];
				y += height;
				if (y >= visibleHeight + baseY) {
					break;
				}
				int skip;
				if (!first) {
					// Only the first strip can start mid-bitmap; every later one starts at its
					// HeadIndex.
					skip = slot.HeadIndex;
				}
				else if (start < slot.Anchor - slot.HeadIndex + SlotAllocator.GlobalLevel) {
					skip = start % SlotAllocator.GlobalLevel;
				}
				else {
					skip = start % SlotAllocator.GlobalLevel + SlotAllocator.GlobalLevel;
				}
				if (y - baseY + (slot.TailIndex - skip) <= visibleHeight) {
					height = slot.TailIndex - skip;
				}
				else {
					height = visibleHeight - (y - baseY);
				}
				if (height > 0) {
					int sourceY = 0;
					int destX;
					clipWidth = 0;
					if (NativeMethods.HandlesEqual(target, WindowHandle)) {
						destX = 0;
						// After the first call, these kinds leave OriginMetrics.Width free at the
						// right (or at the left when the read position is 0). The same clipWidth
						// from the last strip is used for Present.
						if (initialized && (kind == Indexer.Kind.down || kind == Indexer.Kind.pagedown || kind == Indexer.Kind.home)) {
							clipWidth = OriginMetrics.Width;
							sourceY = BaseLine;
							if (Indexer.ReadPosition(FontLayoutLoader.Positions, 8, 0) == 0) {
								destX = OriginMetrics.Width;
							}
						}
					}
					else {
						destX = sourceX;
						clipWidth = 0;
					}
					if (skip >= 0) {
						NativeGdi.BitBlt(dest, destX, y, visibleWidth - clipWidth, height, handleTable[slot.Slot], sourceY, skip, NativeGdi.RasterOp.SrcCopy);
					}
					else {
						if (kind == Indexer.Kind.pageup) {
							int done = 0;
							do {
								// The first piece takes the bottom of the tile so the pattern
								// lines up with the scroll. With scroll 250 and tile height 100,
								// the pieces are 50, 100 and 100 rows.
								int step = (scroll - done) % clientMetrics.Height;
								if (step == 0) {
									step = clientMetrics.Height;
								}
								NativeGdi.BitBlt(dest, destX, baseY + done, clientMetrics.Width - clipWidth, step, DetailTile, sourceY, clientMetrics.Height - step, NativeGdi.RasterOp.SrcCopy);
								done += step;
							} while (done < scroll);
						}
						else {
							NativeGdi.BitBlt(dest, destX, baseY, visibleWidth - clipWidth, Math.Abs(skip), SpacerBitmap, sourceY, 0, NativeGdi.RasterOp.SrcCopy);
						}
						NativeGdi.BitBlt(dest, destX, y - skip, visibleWidth - clipWidth, height + skip, handleTable[slot.Slot], sourceY, 0, NativeGdi.RasterOp.SrcCopy);
					}
				}
				first = false;
			}
			initialized = true;
			if (NativeMethods.HandlesEqual(target, WindowHandle)) {
				Canvas.UnlockSurface(DisplaySurface.backSurface, ref dest);
				Canvas.Unlock();
				Canvas.Present(0, baseY, visibleWidth - clipWidth, visibleHeight);
			}
		}
		/// <summary>
		/// Tiles DetailTile vertically into the strip bitmap, wrapping the tile offset each pass.
		/// With tile height 100, a starting offset of 30 and height 150, it copies 70 rows from
		/// offset 30, then 80 rows from offset 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void LayoutSpans(int width, int yoffset, int height, int fontIndex)
		{
			int offset;
			if (Indexer.ItemCount(Indexer.Entries) > 0) {
				// With no entries, the tiling starts at width itself.
				offset = width - (Indexer.Entries[0].Rank - KindTop(Indexer.Kind.pageup) + 1);
			}
			else {
				offset = width;
			}
			int step = 0;
			int drawn = 0;
			IntPtr src = handleTable[Strips[fontIndex].Slot];
			do {
				yoffset += step;
				offset = (offset + step) % clientMetrics.Height;
				step = clientMetrics.Height - offset;
				if (step > height - drawn) {
					step = height - drawn;
				}
				NativeGdi.BitBlt(src, 0, yoffset, clientMetrics.Width, step, DetailTile, 0, offset, NativeGdi.RasterOp.SrcCopy);
				drawn += step;
			} while (drawn < height);
		}

		// Auto follows the board: landscape when it is wider than high.
		private static Indexer.Kind BoardOrientation()
		{
			return BoardRegion.Width > BoardRegion.Height ? Indexer.Kind.landscape : Indexer.Kind.portrait;
		}

		// Page 0 is the board, page 1 the strip beside it.
		private static int PageLeft(int page)
		{
			return page * BoardRegion.Width;
		}

		private static int KindTop(Indexer.Kind kind)
		{
			return Indexer.Tops[Indexer.ReadKind(kind)];
		}
	}
}
