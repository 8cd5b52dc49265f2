/*
 * Draws the lookups list into a set of off-screen strips and then passes the result to RenderRuns.
 * SyncBlockWindow finds the first row to draw and its list offset, and clears each strip's
 * recorded ranges. DrawTextRuns then walks the rows from there, drawing header and entry rows at
 * the list offset modulo SlotAllocator.GlobalLevel and moving to the next strip whenever that
 * position wraps. It records in each strip its in-strip span (HeadIndex to TailIndex) and its list
 * span (Anchor to Cursor). If the rows run out before the view is full, spacer blits pad the rest.
 * RenderRuns runs on both exit paths.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsMobile.Telephony;
using Microsoft.WindowsMobile.PocketOutlook;
#pragma warning disable 0168, 0169, 0219, 0414
namespace App
{
    internal partial class MainForm2 : Form {
        /// <summary>
        /// Draws from the row chosen by SyncBlockWindow down to the visible limit, always using the
        /// Lookups kind. Items are passed by reference, and each item's IsVisible is updated as it
        /// is drawn.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DrawTextRuns(IntPtr target, Indexer.Kind kind, ref List<RankedItem> items) {
            NativeGdi.RasterOp copyMode = NativeGdi.RasterOp.SrcCopy;
            int offset = 0;
            // slotOffset is the row's y inside the current strip; offset is the row's y in the
            // whole list. Both advance by the same heights.
            int slotOffset = offset;
            // reserve is the scroll value, added to offset when testing against the visible
            // height.
            int reserve = KindOffset(Indexer.Kind.Lookups);
            int limit = VisibleHeight();
            int itemIndex;
            int slotIndex;
            SyncBlockWindow<RankedItem>(Indexer.Kind.Lookups, ref items, reserve, out itemIndex, out slotIndex, ref offset);
            // With GlobalLevel 100 and a start offset of 250, drawing begins at y 50 of the first
            // strip.
            slotOffset = offset % SlotAllocator.GlobalLevel;
            int shift = 0;
            int destX;
            int srcX;
            int itemWidth;
            int rowWidth;
            int activeWidth;
            // When drawing to a handle other than the window, rows use their full widths from x 0.
            // For the window itself, OriginMetrics.Width is taken off every width and rows start
            // at BaseLine.
            if (!NativeMethods.HandlesEqual(target, WindowHandle)) {
                itemWidth = ItemMetrics.Width;
                rowWidth = CharMetrics.Width;
                activeWidth = CharMetrics.Width;
                destX = 0;
                srcX = 0;
            } else {
                itemWidth = ItemMetrics.Width - OriginMetrics.Width;
                rowWidth = CharMetrics.Width - OriginMetrics.Width;
                activeWidth = rowWidth;
                destX = BaseLine;
                if (Indexer.ReadPosition(FontLayoutLoader.Positions, 8, 0) != 0) {
                    srcX = 0;
                    shift = destX;
                } else {
                    srcX = OriginMetrics.Width;
                    // Text is shifted left by the part of the origin not covered by BaseLine. With
                    // OriginMetrics.Width 10 and BaseLine 4, shift is -6 and the bitmaps are read
                    // from x 10.
                    shift = -1 * (OriginMetrics.Width - BaseLine);
                }
            }

            // Layout entries 5, 6 and 7 hold the alignment, position, size and colours for the
            // primary text, the secondary text and the header label.
            int labelFlags = FontLayoutLoader.Kinds[7];
            int primaryFlags = FontLayoutLoader.Kinds[5];
            int secondaryFlags = FontLayoutLoader.Kinds[6];
            int primaryLeft = FontLayoutLoader.Baselines[5] + shift;
            int primaryTop = Indexer.ReadPosition(FontLayoutLoader.Placements, 5, 1);
            int secondaryLeft = FontLayoutLoader.Baselines[6] + shift;
            int secondaryTop = Indexer.ReadPosition(FontLayoutLoader.Placements, 6, 1);
            int labelLeft = FontLayoutLoader.Baselines[7] + shift;
            int labelTop = Indexer.ReadPosition(FontLayoutLoader.Placements, 7, 1);
            int primaryBoxLeft = Indexer.ReadPosition(FontLayoutLoader.Placements, 5, 0) + shift;
            int secondaryBoxLeft = Indexer.ReadPosition(FontLayoutLoader.Placements, 6, 0) + shift;
            int primaryWidth = FontLayoutLoader.Widths[5];
            int secondaryWidth = FontLayoutLoader.Widths[6];
            int primaryHeight = FontLayoutLoader.Heights[5];
            int secondaryHeight = FontLayoutLoader.Heights[6];
            // The tints are set per row, from the fill colours for active or enabled rows and from
            // the outline colours otherwise.
            NativeGdi.ColorRef primaryTint = default(NativeGdi.ColorRef);
            NativeGdi.ColorRef secondaryTint = default(NativeGdi.ColorRef);
            NativeGdi.ColorRef primaryOutline = new NativeGdi.ColorRef(FontLayoutLoader.Outlines[5].Value);
            NativeGdi.ColorRef secondaryOutline = new NativeGdi.ColorRef(FontLayoutLoader.Outlines[6].Value);
            NativeGdi.ColorRef primaryFill = new NativeGdi.ColorRef(FontLayoutLoader.Fills[5].Value);
            NativeGdi.ColorRef secondaryFill = new NativeGdi.ColorRef(FontLayoutLoader.Fills[6].Value);
            SlotAllocator slot = Strips[slotIndex];
            NativeMethods.BoundsRect bounds = default(NativeMethods.BoundsRect);
            IntPtr hdc = handleTable[slot.Slot];
            int savedAnchor = slot.Anchor;
            // The category node's text is read once and passed to Indexer.Render for every row.
            string nodeText = Indexer.Nodes[CategoryIndex].Text;

            while (itemIndex < Indexer.ItemCount(items)) {
                RankedItem item = items[itemIndex];
                SortKey key = Indexer.Clauses[item.Index];
                // Offset and slotOffset advance together, so the wrapped offset falls below
                // slotOffset only when the last row crossed the strip's end. With GlobalLevel 100,
                // a row ending at 110 gives 10 < 110, and the next row goes on the next strip.
                if (offset % SlotAllocator.GlobalLevel < slotOffset) {
                    // The strip being left gets the list offset of its first drawn row as its
                    // Anchor.
                    slot.Anchor = savedAnchor;
                    slotIndex++;
                    // If no further slot exists, a new allocator is made on the same handle slot
                    // as the first one. The count changes and the index is stepped back by one so
                    // it addresses the slot chosen after RemoveSlotAt reorders the list.
                    if (Indexer.ItemCount(Strips) <= slotIndex) {
                        SlotAllocator extra = new SlotAllocator(Strips[0].Slot);
                        Strips.Add(extra);
                        RemoveSlotAt(Strips, 0);
                        slotIndex--;
                    }
                    slot = Strips[slotIndex];
                    hdc = handleTable[slot.Slot];
                    savedAnchor = slot.Anchor;
                }
                slotOffset = offset % SlotAllocator.GlobalLevel;
                int head = slotOffset;
                // head and anchor capture this row's top before the heights are added, for the
                // span update below.
                int anchor = offset;
                if (item.Owner == EntryKind.Header) {
                    // A row is redrawn when its offset lies outside the strip's recorded
                    // Anchor..Cursor range. After SyncBlockWindow resets both to -1, the Cursor
                    // test holds for every offset.
                    if (offset < slot.Anchor || slot.Cursor <= offset) {
                        NativeGdi.BitBlt(hdc, destX, slotOffset, itemWidth, ItemMetrics.Height, HeaderRowBitmap, srcX, 0, copyMode);
                        NativeGdi.SelectObject(hdc, LabelFont);
                        NativeGdi.SetTextAlign(hdc, labelFlags);
                        int labelY = slotOffset + labelTop;
                        DrawTextRun(hdc, FontLayoutLoader.Thicknesses[1], FontLayoutLoader.FrameKind.Pen, FontLayoutLoader.Outlines[7].Value, labelLeft, labelY, item.Label, ref bounds, false);
                    }
                    offset += ItemMetrics.Height;
                    slotOffset += ItemMetrics.Height;
                } else {
                    // An entry is also redrawn when its active state differs from what was last
                    // drawn. IsVisible is set true only by the active branch, so it records
                    // whether the active background is showing.
                    if (offset < slot.Anchor || slot.Cursor <= offset || item.IsActive != item.IsVisible) {
                        if (item.IsActive) {
                            NativeGdi.BitBlt(hdc, destX, slotOffset, activeWidth, CharMetrics.Height, BackgroundBitmap, srcX, 0, copyMode);
                            item.IsVisible = true;
                            primaryTint.Set(primaryFill);
                            secondaryTint.Set(secondaryFill);
                        } else if (key.IsEnabled) {
                            NativeGdi.BitBlt(hdc, destX, slotOffset, activeWidth, CharMetrics.Height, CursorBitmap, srcX, 0, copyMode);
                            item.IsVisible = false;
                            primaryTint.Set(primaryFill);
                            secondaryTint.Set(secondaryFill);
                        } else {
                            NativeGdi.BitBlt(hdc, destX, slotOffset, rowWidth, CharMetrics.Height, HighlightBitmap, srcX, 0, copyMode);
                            item.IsVisible = false;
                            primaryTint.Set(primaryOutline);
                            secondaryTint.Set(secondaryOutline);
                        }
                        NativeGdi.SelectObject(hdc, PrimaryFont);
                        NativeGdi.SetTextAlign(hdc, primaryFlags);
                        NativeGdi.SetTextColor(hdc, primaryTint.Value);
                        int primaryY = slotOffset + primaryTop;
                        // Bit 8 is GDI's bottom-align flag. With it, the reference y is the text's
                        // bottom, so the clip box is moved up by the text height to keep covering
                        // the glyphs.
                        if ((primaryFlags & 8) == 8) {
                            primaryY -= primaryHeight;
                        }
                        bounds.SetBounds(primaryBoxLeft, primaryY, primaryBoxLeft + primaryWidth, primaryY + primaryHeight);
                        // Option 4 clips the output to bounds, so long text cannot spill into the
                        // neighbouring column or row.
                        NativeGdi.ExtTextOut(hdc, primaryLeft, slotOffset + primaryTop, 4u, ref bounds, key.SecondaryKey, Indexer.TextLength(key.SecondaryKey), IntPtr.Zero);
                        string secondaryText = Indexer.Render(key, nodeText);
                        // The secondary line is skipped when Render returns empty text, leaving
                        // just the primary line and the row bitmap.
                        if (Indexer.TextLength(secondaryText) > 0) {
                            NativeGdi.SelectObject(hdc, SecondaryFont);
                            NativeGdi.SetTextAlign(hdc, secondaryFlags);
                            NativeGdi.SetTextColor(hdc, secondaryTint.Value);
                            int secondaryY = slotOffset + secondaryTop;
                            if ((secondaryFlags & 8) == 8) {
                                secondaryY -= secondaryHeight;
                            }
                            bounds.SetBounds(secondaryBoxLeft, secondaryY, secondaryBoxLeft + secondaryWidth, secondaryY + secondaryHeight);
                            NativeGdi.ExtTextOut(hdc, secondaryLeft, slotOffset + secondaryTop, 4u, ref bounds, secondaryText, Indexer.TextLength(secondaryText), IntPtr.Zero);
                        }
                    }
                    offset += CharMetrics.Height;
                    slotOffset += CharMetrics.Height;
                }
                // The strip keeps the smallest head it has seen, and savedAnchor keeps that row's
                // list offset.
                if (slot.HeadIndex < 0 || head < slot.HeadIndex) {
                    slot.HeadIndex = head;
                    savedAnchor = anchor;
                }
                // TailIndex grows to the row's bottom inside the strip, and Cursor is set to the
                // matching list offset.
                if (slot.TailIndex < slotOffset) {
                    slot.TailIndex = slotOffset;
                    slot.Cursor = offset;
                }
                // Drawing stops once the row's bottom plus the scroll reaches the visible height.
                // With reserve 40 and limit 300, a row ending at 270 stops the loop. itemIndex
                // then still points inside the list.
                if (offset + reserve >= limit) {
                    break;
                }
                itemIndex++;
            }
            slot.Anchor = savedAnchor;
            // Rows remain, so the view is full and needs no padding.
            if (itemIndex < Indexer.ItemCount(items)) {
                RenderRuns(Indexer.Kind.Lookups, target);
                return;
            }

            // Padding fills the space below the last row with spacer blits until the same limit is
            // reached.
            while (offset + reserve < limit) {
                // Strip switching here does not write back Anchor. The HeadIndex test below sets
                // it directly for the first spacer on a strip.
                if (offset % SlotAllocator.GlobalLevel < slotOffset) {
                    slotIndex++;
                    if (Indexer.ItemCount(Strips) <= slotIndex) {
                        SlotAllocator extra = new SlotAllocator(Strips[0].Slot);
                        Strips.Add(extra);
                        RemoveSlotAt(Strips, 0);
                        slotIndex--;
                    }
                    slot = Strips[slotIndex];
                    hdc = handleTable[slot.Slot];
                }
                slotOffset = offset % SlotAllocator.GlobalLevel;
                int head = slotOffset;
                int anchor = offset;
                if (offset < slot.Anchor || slot.Cursor <= offset) {
                    NativeGdi.BitBlt(hdc, destX, slotOffset, SpaceMetrics.Width, SpaceMetrics.Height, SpacerBitmap, srcX, 0, copyMode);
                }
                offset += SpaceMetrics.Height;
                slotOffset += SpaceMetrics.Height;
                if (slot.HeadIndex < 0) {
                    slot.HeadIndex = head;
                    slot.Anchor = anchor;
                }
                if (slot.TailIndex < slotOffset) {
                    slot.TailIndex = slotOffset;
                    slot.Cursor = offset;
                }
                itemIndex++;
            }
            // Reached only when every row was drawn, after the padding.
            RenderRuns(Indexer.Kind.Lookups, target);
        }

        /// <summary>
        /// Finds where drawing starts for the scroll position: the first row that reaches the top
        /// of the view, its position in the list (rows are laid out from the list's top), and the
        /// first strip.
        /// </summary>
        private static void SyncBlockWindow<T>(Indexer.Kind kind, ref List<T> items, int scroll, out int itemIndex, out int slotIndex, ref int offset) where T : RankedItem
        {
            int top = KindTop(kind);
            // The first row whose Score minus the kind's top is at least the negated scroll. With
            // top 100 and scroll 40, that is the first Score of 60 or more.
            itemIndex = items.FindIndex(item => item.Score - top >= -scroll);
            if (itemIndex < 0)
            {
                // When no row matches, drawing starts past the end, so DrawTextRuns only pads.
                itemIndex = Indexer.ItemCount(items);
            }
            // The start offset comes from the row's Rank, not the Score used to find it, measured
            // from the kind's top.
            offset = itemIndex < Indexer.ItemCount(items) ? items[itemIndex].Rank - top : 0;
            slotIndex = 0;
            // The strips start empty on every draw, so rows moved, marked or changed since the
            // last one are never shown stale.
            Strips.ForEach(slot => slot.HeadIndex = slot.TailIndex = slot.Anchor = slot.Cursor = -1);
        }

        private static void RemoveSlotAt(List<SlotAllocator> slots, int index)
        {
            // Removing index 0 shifts later strips down by one, which is why callers step their
            // index back after calling this.
            slots.RemoveAt(index);
        }

        // The scroll position of kind.
        private static int KindOffset(Indexer.Kind kind)
        {
            return Indexer.Scrolls[Indexer.ReadKind(kind)];
        }

        // The height of the list area.
        private static int VisibleHeight()
        {
            return Indexer.Visible;
        }
    }
}
