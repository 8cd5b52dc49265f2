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
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DrawTextRuns(IntPtr target, Indexer.Kind kind, ref List<RankedItem> items) {
            Codec.DrawMode copyMode = (Codec.DrawMode)0xCC0020;
            int offset = 0;
            int slotOffset = offset;
            // Reserve is kept free at the bottom. Both loops stop before offset plus reserve
            // reaches the limit.
            int reserve = cqu((Indexer.Kind)3);
            int limit = cih();
            int itemIndex;
            int slotIndex;
            SyncBlockWindow<RankedItem>((Indexer.Kind)3, ref items, reserve, out itemIndex, out slotIndex, ref offset);
            // slotOffset is the position inside the current strip. Strips are GlobalLevel units
            // tall.
            slotOffset = offset % SlotAllocator.GlobalLevel;
            int shift = 0;
            int destX;
            int srcX;
            int itemWidth;
            int rowWidth;
            int activeWidth;
            // Drawing to the window itself narrows every row by the origin width. It also moves
            // text by shift: for example, BaseLine 4 and origin width 10 give shift -6 in the
            // second case.
            if (!ayr(target, WindowHandle)) {
                itemWidth = ItemMetrics.bbh;
                rowWidth = CharMetrics.bbh;
                activeWidth = CharMetrics.bbh;
                destX = 0;
                srcX = 0;
            } else {
                itemWidth = ItemMetrics.bbh - OriginMetrics.bbh;
                rowWidth = CharMetrics.bbh - OriginMetrics.bbh;
                activeWidth = rowWidth;
                destX = BaseLine;
                if (cqm(FontLayoutLoader.Positions, 8, 0) != 0) {
                    srcX = 0;
                    shift = destX;
                } else {
                    srcX = OriginMetrics.bbh;
                    shift = -1 * (OriginMetrics.bbh - BaseLine);
                }
            }

            int labelFlags = FontLayoutLoader.Kinds[7];
            int primaryFlags = FontLayoutLoader.Kinds[5];
            int secondaryFlags = FontLayoutLoader.Kinds[6];
            int primaryLeft = FontLayoutLoader.Baselines[5] + shift;
            int primaryTop = cqm(FontLayoutLoader.Placements, 5, 1);
            int secondaryLeft = FontLayoutLoader.Baselines[6] + shift;
            int secondaryTop = cqm(FontLayoutLoader.Placements, 6, 1);
            int labelLeft = FontLayoutLoader.Baselines[7] + shift;
            int labelTop = cqm(FontLayoutLoader.Placements, 7, 1);
            int primaryBoxLeft = cqm(FontLayoutLoader.Placements, 5, 0) + shift;
            int secondaryBoxLeft = cqm(FontLayoutLoader.Placements, 6, 0) + shift;
            int primaryWidth = FontLayoutLoader.Widths[5];
            int secondaryWidth = FontLayoutLoader.Widths[6];
            int primaryHeight = FontLayoutLoader.Heights[5];
            int secondaryHeight = FontLayoutLoader.Heights[6];
            Codec.Tint primaryTint = default(Codec.Tint);
            Codec.Tint secondaryTint = default(Codec.Tint);
            Codec.Tint primaryOutline = new Codec.Tint(FontLayoutLoader.Outlines[5].baz);
            Codec.Tint secondaryOutline = new Codec.Tint(FontLayoutLoader.Outlines[6].baz);
            Codec.Tint primaryFill = new Codec.Tint(FontLayoutLoader.Fills[5].baz);
            Codec.Tint secondaryFill = new Codec.Tint(FontLayoutLoader.Fills[6].baz);
            SlotAllocator slot = PendingItems[slotIndex];
            NativeMethods.BoundsRect bounds = default(NativeMethods.BoundsRect);
            IntPtr hdc = handleTable[slot.Slot];
            int savedAnchor = slot.Anchor;
            string nodeText = Indexer.Nodes[ActiveIndex2].aep;

            while (itemIndex < clf(items)) {
                RankedItem item = items[itemIndex];
                SortKey key = Indexer.Clauses[item.Index];
                // A strip position that wraps below the previous one means this row starts in the
                // next strip. The current slot's anchor is restored before switching.
                if (offset % SlotAllocator.GlobalLevel < slotOffset) {
                    slot.Anchor = savedAnchor;
                    slotIndex++;
                    // If no further slot exists, a new allocator is made on the same handle slot
                    // as the first one. The count changes and the index is stepped back by one so
                    // it addresses the slot chosen after cpv reorders the list.
                    if (cnl(PendingItems) <= slotIndex) {
                        SlotAllocator extra = new SlotAllocator(PendingItems[0].Slot);
                        PendingItems.Add(extra);
                        cpv(PendingItems, 0);
                        slotIndex--;
                    }
                    slot = PendingItems[slotIndex];
                    hdc = handleTable[slot.Slot];
                    savedAnchor = slot.Anchor;
                }
                slotOffset = offset % SlotAllocator.GlobalLevel;
                int head = slotOffset;
                int anchor = offset;
                if (item.Owner == (EntryKind)1) {
                    // Rows inside [Anchor, Cursor) are already drawn in this strip and are
                    // skipped. Only rows outside that range are repainted.
                    if (offset < slot.Anchor || slot.Cursor <= offset) {
                        Codec.azi(hdc, destX, slotOffset, itemWidth, ItemMetrics.bbi, DimPen, srcX, 0, copyMode);
                        Codec.azm(hdc, HintBitmap);
                        Codec.azp(hdc, labelFlags);
                        int labelY = slotOffset + labelTop;
                        DrawTextRun(hdc, FontLayoutLoader.Thicknesses[1], (FontLayoutLoader.FrameKind)1, FontLayoutLoader.Outlines[7].baz, labelLeft, labelY, item.Label, ref bounds, false);
                    }
                    offset += ItemMetrics.bbi;
                    slotOffset += ItemMetrics.bbi;
                } else {
                    // Entry rows are also redrawn when IsActive and IsVisible disagree. This way a
                    // selection change repaints even inside the cached range.
                    if (offset < slot.Anchor || slot.Cursor <= offset || item.IsActive != item.IsVisible) {
                        if (item.IsActive) {
                            Codec.azi(hdc, destX, slotOffset, activeWidth, CharMetrics.bbi, BackgroundBitmap, srcX, 0, copyMode);
                            // IsVisible records which background was painted, so the next pass can
                            // detect a change.
                            item.IsVisible = true;
                            primaryTint.bbd(primaryFill);
                            secondaryTint.bbd(secondaryFill);
                        } else if (key.IsEnabled) {
                            Codec.azi(hdc, destX, slotOffset, activeWidth, CharMetrics.bbi, CursorBitmap, srcX, 0, copyMode);
                            item.IsVisible = false;
                            primaryTint.bbd(primaryFill);
                            secondaryTint.bbd(secondaryFill);
                        } else {
                            // Plain rows use rowWidth. Active and enabled rows use activeWidth.
                            // Both are the same value today, but they come from separate
                            // variables.
                            Codec.azi(hdc, destX, slotOffset, rowWidth, CharMetrics.bbi, HighlightBitmap, srcX, 0, copyMode);
                            item.IsVisible = false;
                            primaryTint.bbd(primaryOutline);
                            secondaryTint.bbd(secondaryOutline);
                        }
                        Codec.azm(hdc, ErrorBitmap);
                        Codec.azp(hdc, primaryFlags);
                        Codec.azs(hdc, primaryTint.baz);
                        int primaryY = slotOffset + primaryTop;
                        // When bit 8 of the flags is set, the clip box is moved up by its full
                        // height so that it ends at the text y. The text itself is still drawn at
                        // the unshifted y.
                        if ((primaryFlags & 8) == 8) {
                            primaryY -= primaryHeight;
                        }
                        bounds.SetBounds(primaryBoxLeft, primaryY, primaryBoxLeft + primaryWidth, primaryY + primaryHeight);
                        Codec.azq(hdc, primaryLeft, slotOffset + primaryTop, 4u, ref bounds, key.SecondaryKey, clp(key.SecondaryKey), IntPtr.Zero);
                        string secondaryText = (string)cot(key, nodeText);
                        // The second line is optional. An empty or zero-length result draws
                        // nothing below the name.
                        if (clp(secondaryText) > 0) {
                            Codec.azm(hdc, ClearBitmap);
                            Codec.azp(hdc, secondaryFlags);
                            Codec.azs(hdc, secondaryTint.baz);
                            int secondaryY = slotOffset + secondaryTop;
                            if ((secondaryFlags & 8) == 8) {
                                secondaryY -= secondaryHeight;
                            }
                            bounds.SetBounds(secondaryBoxLeft, secondaryY, secondaryBoxLeft + secondaryWidth, secondaryY + secondaryHeight);
                            Codec.azq(hdc, secondaryLeft, slotOffset + secondaryTop, 4u, ref bounds, secondaryText, clp(secondaryText), IntPtr.Zero);
                        }
                    }
                    offset += CharMetrics.bbi;
                    slotOffset += CharMetrics.bbi;
                }
                // A HeadIndex below zero means the slot has no rows yet. Otherwise the head only
                // moves upward, and savedAnchor follows it.
                if (slot.HeadIndex < 0 || head < slot.HeadIndex) {
                    slot.HeadIndex = head;
                    savedAnchor = anchor;
                }
                // TailIndex and Cursor only grow. Together they mark the end of the drawn range in
                // this slot.
                if (slot.TailIndex < slotOffset) {
                    slot.TailIndex = slotOffset;
                    slot.Cursor = offset;
                }
                // Drawing stops once the next reserve would reach the limit, leaving itemIndex on
                // the last row drawn.
                if (offset + reserve >= limit) {
                    break;
                }
                itemIndex++;
            }
            // The anchor is written back once at the end. Inside the loop it is held in
            // savedAnchor so the skip test uses the old range.
            slot.Anchor = savedAnchor;
            // If items remain, the space is full, so no spacer rows are added.
            if (itemIndex < clf(items)) {
                ayr((Indexer.Kind)3, target);
                return;
            }

            // Leftover height is filled with blank spacer rows, using the same wrap and slot
            // switching as above.
            while (offset + reserve < limit) {
                if (offset % SlotAllocator.GlobalLevel < slotOffset) {
                    slotIndex++;
                    if (cnl(PendingItems) <= slotIndex) {
                        SlotAllocator extra = new SlotAllocator(PendingItems[0].Slot);
                        PendingItems.Add(extra);
                        cpv(PendingItems, 0);
                        slotIndex--;
                    }
                    slot = PendingItems[slotIndex];
                    hdc = handleTable[slot.Slot];
                }
                slotOffset = offset % SlotAllocator.GlobalLevel;
                int head = slotOffset;
                int anchor = offset;
                if (offset < slot.Anchor || slot.Cursor <= offset) {
                    Codec.azi(hdc, destX, slotOffset, SpaceMetrics.bbh, SpaceMetrics.bbi, AltPen, srcX, 0, copyMode);
                }
                offset += SpaceMetrics.bbi;
                slotOffset += SpaceMetrics.bbi;
                // Spacers set the head only when the slot is still empty, so they never move an
                // existing head.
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
            ayr((Indexer.Kind)3, target);
        }
    }
}
