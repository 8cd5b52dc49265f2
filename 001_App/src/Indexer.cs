namespace App {
    using System;
    using System.Windows.Forms;
    using Microsoft.WindowsMobile.Forms;
    using System.Runtime.CompilerServices;
    using System.Collections.Generic;
    using Microsoft.WindowsCE.Forms;
    using Microsoft.WindowsMobile.PocketOutlook;
    using Microsoft.WindowsMobile.Status;
    using Microsoft.WindowsMobile.Telephony;
    
    internal partial class Indexer {
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int FindIndex(Kind kind, int x, int y) {
            int width = GetKindWidth(kind);
            switch (kind) {
                case Kind.Nodes:
                    // Text-based lists are hit-tested on both x and y; the ranked lists below use
                    // only y.
                    return FindTextItem(ref Nodes, x, y, width);
                case Kind.Lookups:
                    return FindRankedItem(ref Lookups, y, width);
                case Kind.Entries:
                    for (int i = 0; i < CountSegments(Entries); i++) {
                        // A row is hit when y lies within [Rank + width, Score + width], inclusive
                        // at both ends. A negative Rank marks a row that is not laid out and is
                        // never hit.
                        if (Entries[i].Rank < 0 || y < Entries[i].Rank + width || y > Entries[i].Score + width) {
                            continue;
                        }
                        return i;
                    }
                    return -1;
                case Kind.Alpha:
                    return FindRankedItem(ref AlphaItems, y, 0);
                case Kind.Beta:
                    return FindRankedItem(ref BetaItems, y, 0);
                case Kind.Gamma:
                    return FindRankedItem(ref GammaItems, y, 0);
                case Kind.Columns:
                    return FindRankedItem(ref Columns, y, 0);
                case Kind.Ranges:
                    return FindTextItem(ref Ranges, x, y, width);
                case Kind.Gaps:
                    return FindTextItem(ref Gaps, x, y, width);
                case Kind.Slots:
                    return FindTextItem(ref Slots, x, y, width);
                default:
                    return -1;
            }
        }
        
        /// <summary>
        /// Returns the hit index, or -1 when nothing is hit or the hit item's Owner is 0 or 1. Only
        /// an accepted item gets IsActive set. SelectIndex is always called, so a miss passes -1
        /// and still updates the selection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int FindAndMark<T>(List<T> list, Kind kind, int x, int y) where T : RankedItem {
            int index = FindIndex(kind, x, y);
            if (index >= 0) {
                // Items whose Owner is at most 1 can be located but not picked, so they count as a
                // miss.
                if ((int)list[index].Owner <= 1) {
                    index = -1;
                }
                else {
                    list[index].IsActive = true;
                }
            }
            SelectIndex(kind, index);
            return index;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ComputeStartBound() {
            int bound;
            // Uses whichever is smaller, the stored position or the padding, so the start bound
            // never goes past Padding.X. For example, a position of 12 with padding 8 gives 8.
            if (ReadPosition(FontLayoutLoader.Positions, 10, 0) <= FontLayoutLoader.Padding.X) {
                bound = ReadPosition(FontLayoutLoader.Positions, 10, 0);
            }
            else {
                bound = FontLayoutLoader.Padding.X;
            }
            return bound;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ComputeEndBound() {
            int bound;
            // Same rule as ComputeStartBound, this time capped by Origin.Y.
            if (ReadPosition(FontLayoutLoader.Positions, 10, 1) <= FontLayoutLoader.Origin.Y) {
                bound = ReadPosition(FontLayoutLoader.Positions, 10, 1);
            }
            else {
                bound = FontLayoutLoader.Origin.Y;
            }
            return bound;
        }
        
        /// <summary>
        /// Hit-tests a tap against the list for CurrentSlot, marks the hit, and turns highlighting
        /// on only when something was hit. Returns the index or -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Locate(int x, int y) {
            int index;
            Kind kind = CurrentSlot;
            switch (kind) {
                case Kind.Nodes:
                    index = FindAndMark(Nodes, CurrentSlot, x, y);
                    break;
                case Kind.Lookups:
                    index = FindAndMark(Lookups, CurrentSlot, x, y);
                    break;
                case Kind.Entries:
                    index = -1;
                    int width = GetKindWidth(CurrentSlot);
                    for (int i = 0; i < CountSegments(Entries); i++) {
                        ExtendedItem entry = Entries[i];
                        // Every row that is skipped gets IsActive cleared, so an earlier highlight
                        // does not stay on.
                        if (entry.Rank < 0) {
                            entry.IsActive = false;
                            continue;
                        }
                        // Decorative cell kinds are never selectable, even when the tap falls
                        // inside their rows.
                        switch (Entries[entry.Index].CellType) {
                            case ExtendedItem.CellKind.Title:
                            case ExtendedItem.CellKind.Caption:
                            case ExtendedItem.CellKind.Label:
                            case ExtendedItem.CellKind.Note:
                            case ExtendedItem.CellKind.Spacer:
                            case ExtendedItem.CellKind.Divider:
                            case ExtendedItem.CellKind.Separator:
                                entry.IsActive = false;
                                continue;
                        }
                        if (y < entry.Rank + width || y > entry.Score + width) {
                            entry.IsActive = false;
                            continue;
                        }
                        int left = ReadWidth();
                        int top = ReadDepth() + Entries[entry.Index].Rank;
                        // A button row also needs the tap inside the button's own rectangle. That
                        // rectangle starts at ReadWidth() across and ReadDepth() plus the group
                        // head's Rank down, and takes its size from Source. A miss here leaves
                        // IsActive untouched and moves on to the next row.
                        if (Entries[entry.Index].CellType == ExtendedItem.CellKind.Button
                            && (x < left || left + entry.Source.Width < x || y < top || top + entry.Source.Height < y)) {
                            continue;
                        }
                        // Rows with the same Index form one group that starts at the row at that
                        // Index. Every member is activated and hidden together. The loop stops at
                        // the first row whose Index differs, so a group must sit in consecutive
                        // rows.
                        int group = entry.Index;
                        for (int member = group; Entries[member].Index == group; member++) {
                            Entries[member].IsActive = true;
                            Entries[member].IsVisible = false;
                        }
                        index = i;
                        break;
                    }
                    break;
                case Kind.Alpha:
                    index = FindAndMark(AlphaItems, CurrentSlot, x, y);
                    break;
                case Kind.Beta:
                    index = FindAndMark(BetaItems, CurrentSlot, x, y);
                    break;
                case Kind.Gamma:
                    index = FindAndMark(GammaItems, CurrentSlot, x, y);
                    break;
                case Kind.Columns:
                    index = FindAndMark(Columns, CurrentSlot, x, y);
                    break;
                case Kind.Ranges:
                    index = FindAndMark(Ranges, CurrentSlot, x, y);
                    break;
                case Kind.Gaps:
                    index = FindAndMark(Gaps, CurrentSlot, x, y);
                    break;
                case Kind.Slots:
                    index = FindAndMark(Slots, CurrentSlot, x, y);
                    break;
                default:
                    index = -1;
                    break;
            }
            if (index < 0) {
                SetHighlight(false);
            }
            else {
                SetHighlight(true);
            }
            return index;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetThreshold(int value) {
            Threshold = value;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetValue(Kind kind, int value) {
            Values[ReadKind(kind)] = value;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadValue() {
            return Values[ReadKind(CurrentSlot)];
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadValue(Kind kind) {
            return Values[ReadKind(kind)];
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateState(Kind kind) {
            switch (kind) {
                case Kind.Nodes:
                case Kind.Lookups:
                case Kind.Details:
                case Kind.Ranges:
                case Kind.Gaps:
                case Kind.Slots:
                    // When the content depth fits within the visible limit, there is nothing to
                    // scroll. The limit becomes minus one size and the offset becomes 0. Otherwise
                    // both are negative: the offset allows one size of overshoot and the limit
                    // allows two. For example, depth 500, visible 300, size 20 gives an offset of
                    // -220 and a limit of -240.
                    if (GetKindDepth(kind) < ReadLimit() + ReadKindValue(kind)) {
                        Limits[ReadKind(kind)] = -1 * GetKindSize(kind);
                        Offsets[ReadKind(kind)] = 0;
                    }
                    else {
                        Limits[ReadKind(kind)] = -1 * (GetKindDepth(kind) - (ReadLimit() + ReadKindValue(kind) - GetKindSize(kind) * 2));
                        Offsets[ReadKind(kind)] = -1 * (GetKindDepth(kind) - (ReadLimit() + ReadKindValue(kind) - GetKindSize(kind)));
                    }
                    Spans[ReadKind(kind)] = GetKindSize(kind);
                    Flags[ReadKind(kind)] = 0;
                    break;
                case Kind.Entries:
                    // Entries bound the scroll by Threshold instead of depth, with 5 extra units
                    // of slack.
                    Limits[ReadKind(kind)] = -1 * (Threshold - ReadKindValue(kind) - 5);
                    Spans[ReadKind(kind)] = ReadLimit();
                    // The offset goes negative only when the visible area is smaller than
                    // Threshold. For example, 300 against 400 gives -100.
                    if (ReadLimit() + ReadKindValue(kind) < Threshold) {
                        Offsets[ReadKind(kind)] = ReadLimit() + ReadKindValue(kind) - Threshold;
                    }
                    else {
                        Offsets[ReadKind(kind)] = 0;
                    }
                    Flags[ReadKind(kind)] = 0;
                    break;
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetLimit() {
            return Limits[ReadKind(CurrentSlot)];
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetSpan() {
            return Spans[ReadKind(CurrentSlot)];
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetOffset() {
            return Offsets[ReadKind(CurrentSlot)];
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetOffset(Kind kind) {
            return Offsets[ReadKind(kind)];
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetFlag() {
            return Flags[ReadKind(CurrentSlot)];
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetFlag(Kind kind) {
            return Flags[ReadKind(kind)];
        }
        
        /// <summary>
        /// Starts a new drag. Both index lists are cleared and then seeded with the touch point, so
        /// each drag begins with exactly one sample.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Record(int x, int y) {
            Cursor = x;
            Anchor = y;
            RunStart = Cursor;
            RunEnd = Anchor;
            Offset = 0;
            ClearInts(StartIndices);
            ClearInts(EndIndices);
            StartIndices.Add(RunStart);
            EndIndices.Add(RunEnd);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Advance(int x, int y) {
            // Offset is the vertical movement since the previous sample. When it is valid and
            // would carry the index past the span, or below the limit, it is shortened so the
            // index lands exactly on that bound.
            Offset = y - RunEnd;
            if (IsRangeValid(Offset) && ReadIndex() + Offset > GetSpan()) {
                Offset = GetSpan() - ReadIndex();
            }
            else if (IsIndexValid(Offset) && ReadIndex() + Offset < GetLimit()) {
                Offset = GetLimit() - ReadIndex();
            }
            SetCounter(Offset);
            RunStart = x;
            RunEnd = y;
            return Offset;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetRatio() {
            // A reset only happens while idle, so a fling in progress keeps its ratio.
            if (GetMode() != Mode.Idle) {
                return;
            }
            Ratio = 0f;
            // An index outside [GetOffset(), GetFlag()] means the list is over-scrolled, so it
            // starts bouncing back.
            if (ReadIndex() > GetFlag() || ReadIndex() < GetOffset()) {
                SetMode(Mode.Rebound);
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyRatio(int velocity) {
            // A zero velocity stops any motion.
            if (velocity == 0) {
                SetMode(Mode.Idle);
                return;
            }
            // A velocity against the direction of the current fling is ignored, so it cannot
            // reverse that fling mid-way.
            if (GetMode() == Mode.FlingBack && velocity > 0) {
                return;
            }
            if (GetMode() == Mode.FlingForward && velocity < 0) {
                return;
            }
            if (velocity <= 0) {
                SetMode(Mode.FlingBack);
            }
            else {
                SetMode(Mode.FlingForward);
            }
            // A new fling restarts the count and takes the velocity as its ratio, and PendingRatio
            // goes back to BaseRatio.
            ResetCount = 0;
            Ratio = velocity;
            PendingRatio = BaseRatio;
        }
    }
}
