/*
 * Hit-tests touch points against the rows of the per-kind lists, marks and records the row that
 * was hit, and keeps the scroll bounds and drag and fling state that move those lists. Locate
 * picks the list of CurrentSlot and, through FindAndMark or its own walk over grouped Entries
 * rows, calls FindIndex, stores the result in Selections and sets the highlight. UpdateState fills
 * the per-kind Limits, Spans, Offsets and Flags arrays, which the Advance clamp and the ResetRatio
 * rebound check later read through CurrentSlot, so it has to run for a kind before that kind is
 * dragged. A drag starts with Record, continues with one Advance per move, and ends in ApplyRatio
 * or ResetRatio, which set the Mode. Most remaining members are thin static wrappers over lists,
 * hashtables, strings, dates, files and GDI text measurement, the last one splitting text into
 * lines.
 */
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
        
        /// <summary>
        /// Returns the position, in the list of the given kind, of the first row whose vertical
        /// span holds y, or -1 on a miss or for a kind with no case here. Nodes, Lookups, Ranges,
        /// Gaps and Slots rows are shifted by that kind's scroll, while Alpha, Beta, Gamma and
        /// Columns rows are tested unscrolled. For example, with a scroll of -120 a row with Rank
        /// 200 and Score 239 is hit by any y from 80 to 119.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int FindIndex(Kind kind, int x, int y) {
            // The scroll is read once, ahead of the switch, even for the kinds that then pass 0.
            int scroll = GetKindScroll(kind);
            switch (kind) {
                case Kind.Nodes:
                    return FindTextItem(ref Nodes, x, y, scroll);
                case Kind.Lookups:
                    return FindRankedItem(ref Lookups, y, scroll);
                case Kind.Entries:
                    // The walk is bounded by CountSegments(Entries), and the first row that passes
                    // the test wins.
                    for (int i = 0; i < CountSegments(Entries); i++) {
                        // A row is hit when y lies within [Rank + scroll, Score + scroll], inclusive
                        // at both ends. A negative Rank marks a row that is not laid out and is
                        // never hit.
                        if (Entries[i].Rank < 0 || y < Entries[i].Rank + scroll || y > Entries[i].Score + scroll) {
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
                    return FindTextItem(ref Ranges, x, y, scroll);
                case Kind.Gaps:
                    return FindTextItem(ref Gaps, x, y, scroll);
                case Kind.Slots:
                    return FindTextItem(ref Slots, x, y, scroll);
                default:
                    return -1;
            }
        }
        
        /// <summary>
        /// Hit-tests kind and, on a hit, sets IsActive on that row of list, so list has to be the
        /// list FindIndex reads for kind, as Locate pairs them. A row whose Owner is at or below
        /// EntryKind.Header counts as a miss and stays unmarked. The result, hit or -1, is stored
        /// as the kind's selection, so a miss also clears an earlier selection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int FindAndMark<T>(List<T> list, Kind kind, int x, int y) where T : RankedItem {
            int index = FindIndex(kind, x, y);
            if (index >= 0) {
                if (list[index].Owner <= EntryKind.Header) {
                    index = -1;
                }
                else {
                    list[index].IsActive = true;
                }
            }
            SelectIndex(kind, index);
            return index;
        }
        
        /// <summary>
        /// Returns the smaller of Positions[10, 0] and Padding.Horizontal; for example 12 against 8
        /// gives 8, and a tie gives the table value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ComputeStartBound() {
            int bound;
            if (ReadPosition(FontLayoutLoader.Positions, 10, 0) <= FontLayoutLoader.Padding.Horizontal) {
                bound = ReadPosition(FontLayoutLoader.Positions, 10, 0);
            }
            else {
                bound = FontLayoutLoader.Padding.Horizontal;
            }
            return bound;
        }
        
        /// <summary>
        /// Same minimum as ComputeStartBound, taken from column 1 of row 10 and Origin.Vertical; 30
        /// against 45 gives 30.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ComputeEndBound() {
            int bound;
            if (ReadPosition(FontLayoutLoader.Positions, 10, 1) <= FontLayoutLoader.Origin.Vertical) {
                bound = ReadPosition(FontLayoutLoader.Positions, 10, 1);
            }
            else {
                bound = FontLayoutLoader.Origin.Vertical;
            }
            return bound;
        }
        
        /// <summary>
        /// Hit-tests the list of CurrentSlot, marks the row that was hit, and turns the highlight
        /// on only when the result is 0 or more. Kinds without a case here return -1.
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
                    int scroll = GetKindScroll(CurrentSlot);
                    for (int i = 0; i < CountSegments(Entries); i++) {
                        ExtendedItem entry = Entries[i];
                        if (entry.Rank < 0) {
                            entry.IsActive = false;
                            continue;
                        }
                        // The cell kind is read from the group's head row, Entries[entry.Index],
                        // so every row of a group takes its head's kind. The listed kinds are
                        // never hit and are marked inactive as the walk passes them.
                        switch (Entries[entry.Index].Kind) {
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
                        // Rows before the hit are cleared as they are passed, but rows after it
                        // keep whatever IsActive they had.
                        if (y < entry.Rank + scroll || y > entry.Score + scroll) {
                            entry.IsActive = false;
                            continue;
                        }
                        // A Button head also needs the point inside its Source rectangle, placed
                        // ReadWidth() across and ReadDepth() plus the head's Rank down. For
                        // example, with left 10 and width 60, x from 10 to 70 passes. A point
                        // outside skips the row without clearing its IsActive.
                        int left = ReadWidth();
                        int top = ReadDepth() + Entries[entry.Index].Rank;
                        if (Entries[entry.Index].Kind == ExtendedItem.CellKind.Button
                            && (x < left || left + entry.Source.Width < x || y < top || top + entry.Source.Height < y)) {
                            continue;
                        }
                        // The group is marked from its head onward for as long as rows carry the
                        // head's Index, so members have to follow their head in one unbroken run.
                        // Locate returns i, the row that was touched, not the head.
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
            // The highlight follows the final index, so a rejected Owner or Button miss also
            // clears it.
            if (index < 0) {
                SetHighlight(false);
            }
            else {
                SetHighlight(true);
            }
            return index;
        }
        
        /// <summary>
        /// Threshold is static, so every instance shares it; UpdateState reads it for Kind.Entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetThreshold(int value) {
            Threshold = value;
        }
        
        /// <summary>
        /// Values holds one int per kind slot; ReadValue() reads the slot of CurrentSlot, and
        /// ReadValue(kind) reads a named one.
        /// </summary>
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
        
        /// <summary>
        /// Sets each kind's two pairs of bounds. Offsets up to Flags (0) is the resting range that
        /// ResetRatio rebounds into. Limits up to Spans is the wider range that Advance clamps a
        /// drag to, one row past each end for list kinds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateState(Kind kind) {
            // Alpha, Beta, Gamma, Columns and every other kind fall through with their arrays
            // untouched.
            switch (kind) {
                case Kind.Nodes:
                case Kind.Lookups:
                case Kind.Details:
                case Kind.Ranges:
                case Kind.Gaps:
                case Kind.Slots:
                    // When the content is shallower than the visible area plus the top, the
                    // resting range is just 0, and a drag may still move one row either way.
                    if (GetKindDepth(kind) < ReadVisible() + GetKindTop(kind)) {
                        Limits[ReadKind(kind)] = -1 * GetKindSize(kind);
                        Offsets[ReadKind(kind)] = 0;
                    }
                    else {
                        // For example, with depth 500, Visible 300, top 20 and size 40, Limits
                        // becomes -260 and Offsets -220, so a drag can run one row past the last
                        // resting position.
                        Limits[ReadKind(kind)] = -1 * (GetKindDepth(kind) - (ReadVisible() + GetKindTop(kind) - GetKindSize(kind) * 2));
                        Offsets[ReadKind(kind)] = -1 * (GetKindDepth(kind) - (ReadVisible() + GetKindTop(kind) - GetKindSize(kind)));
                    }
                    Spans[ReadKind(kind)] = GetKindSize(kind);
                    Flags[ReadKind(kind)] = 0;
                    break;
                case Kind.Entries:
                    // Threshold takes the place of the content depth here. For example, with
                    // Threshold 800, top 20 and Visible 300, Limits is -775, Spans 300 and Offsets
                    // 320 - 800 = -480. Offsets is 0 once the visible area reaches Threshold.
                    Limits[ReadKind(kind)] = -1 * (Threshold - GetKindTop(kind) - 5);
                    Spans[ReadKind(kind)] = ReadVisible();
                    if (ReadVisible() + GetKindTop(kind) < Threshold) {
                        Offsets[ReadKind(kind)] = ReadVisible() + GetKindTop(kind) - Threshold;
                    }
                    else {
                        Offsets[ReadKind(kind)] = 0;
                    }
                    Flags[ReadKind(kind)] = 0;
                    break;
            }
        }
        
        /// <summary>
        /// These getters read the bounds UpdateState wrote for CurrentSlot, or for the given kind;
        /// before that they read 0.
        /// </summary>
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
        /// Starts a drag at (x, y): the start point and the last point both become it, the pending
        /// delta is zeroed, and both index lists restart holding only this point.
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
        
        /// <summary>
        /// Scrolls by the vertical move since the last point, clamped so that ReadIndex() plus the
        /// move stays within GetLimit() and GetSpan(). For example, with position 30, span 40 and a
        /// move of 25, the move is cut to 10. Returns the move actually applied.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Advance(int x, int y) {
            Offset = y - RunEnd;
            if (IsPositive(Offset) && ReadIndex() + Offset > GetSpan()) {
                Offset = GetSpan() - ReadIndex();
            }
            else if (IsNegative(Offset) && ReadIndex() + Offset < GetLimit()) {
                Offset = GetLimit() - ReadIndex();
            }
            ScrollBy(Offset);
            RunStart = x;
            RunEnd = y;
            return Offset;
        }
        
        /// <summary>
        /// Acts only when Idle: it zeroes Ratio and, if ReadIndex() lies outside GetOffset() to
        /// GetFlag(), starts a rebound. With Offset -220 and Flag 0, positions 15 and -230 rebound,
        /// and -100 does not.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetRatio() {
            if (GetMode() != Mode.Idle) {
                return;
            }
            Ratio = 0f;
            if (ReadIndex() > GetFlag() || ReadIndex() < GetOffset()) {
                SetMode(Mode.Rebound);
            }
        }
        
        /// <summary>
        /// A velocity of 0 always sets Idle, even mid-fling. A velocity against the current fling's
        /// direction is ignored, while one along it restarts the fling with the new Ratio. Negative
        /// velocities fling back and positive ones fling forward.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyRatio(int velocity) {
            if (velocity == 0) {
                SetMode(Mode.Idle);
                return;
            }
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
            ResetCount = 0;
            Ratio = velocity;
            PendingRatio = BaseRatio;
        }
        
        // List kinds come first, so their values index the per-kind arrays below; the other
        // members are view, token, state, field and edge kinds. Modifier0..Modifier7 and the
        // token ranges First..State and Input..Redraw are tested by order, and the view kinds
        // after Group by "kind > Group".
        public enum Kind {
            Nodes = 0, NodeList = 0, Home = 0, Main = 0,
            Details = 1,
            Entries = 2, CustomView = 2, Layout = 2, Favorites = 2, pageup = 2,
            Lookups = 3, LookupList = 3, Group = 3, Contacts = 3,
            Alpha = 4, AlphaList = 4,
            Beta = 5, BetaList = 5,
            Gamma = 6, GammaList = 6,
            Columns = 7, ColumnList = 7,
            Ranges = 8, RangeView = 8, Skins = 8, Groups = 8,
            Gaps = 9, GapList = 9, History = 9,
            Slots = 10, SlotList = 10, Calls = 10, Queue = 10, Recent = 10,
            Ready = 11,
            Header = 12,
            GroupIndex = 13,
            /// <summary>
            /// Values continue by one from GroupIndex = 13, so First is 14 and Redraw is 27, just
            /// below the fixed Dialog = 28.
            /// </summary>
            First, Previous, Next, Select, PageUp, PageDown, Refresh, Buffers, Reload, Reset, State,
            Input, InputAlt, Redraw,
            Dialog = 28,
            Repeat, Bars,
            /// <summary>
            /// Modifier7 = Modifier0 + 7 fills eight values, 31 to 38, so Empty continues at 39.
            /// </summary>
            Modifier0, Modifier7 = Modifier0 + 7,
            Empty, End, Pending, Complete, Queued,
            Expanded, Detail, Loading, Viewer, SlideUp, SlideUpAlt, CloseUp, CloseUpAlt, SlideDown, Expand, Static,
            Backdrop, OpenDetail, StartLoading, OpenViewer, Keypad, Edit, Back, Board,
            Name, Company, Mobile, Phone, Email, Address, Birthday, Notes, Search, CallLog, Messages, SpeedDial, Frequent,
            auto, top, bottom, left, right, up, end, first, last, landscape, portrait,
            // The kinds RenderRuns draws beside the letter bar's column, as DrawTextRuns draws the
            // contact list.
            down = Lookups, pagedown = Lookups, home = Lookups,
            // The two lists DrawItems draws with icons: the history list (icons from HistoryEntries) and
            // the call log.
            データ情報通信モジュール相当 = GapList, 送信 = SlotList
        }
        
        // FlingBack is FlingBackward and Rebound is Settling: ApplyRatio and ResetRatio set the
        // names that RunStateMachine and UpdateProgress animate.
        public enum Mode {
            Idle, Backward, Forward, FlingBackward, FlingForward, Settling,
            FlingBack = FlingBackward, Rebound = Settling
        }
        
        public enum SegmentCursor {
            Forward = 1
        }
        
        public enum ContactChange {
            Added, Removed, Changed
        }
        
        public static List<SortKey> Clauses;
        public static List<RankedItem> Lookups, AlphaItems, BetaItems, GammaItems, Columns;
        public static List<ExtendedItem> Entries;
        public static List<TextItem> Groups, Nodes, Ranges, Gaps, Slots;
        public static List<RecentEntry> HistoryEntries, Records, Archive;
        public static List<Alert> Labels;
        public static System.Collections.Hashtable Index;
        public static List<Kind> Kinds;
        public static List<CallRecord> Stamps;
        /// <summary>
        /// Record empties both lists and seeds them with the drag's start x and y.
        /// </summary>
        public static List<int> StartIndices, EndIndices;
        public static bool Flag, IsReady;
        public static RecordBase Current;
        public static PlanStore CallPlans;
        public static RoamPlanCatalog RoamPlans;
        // Per-kind scroll state, indexed by ReadKind: content depth, bounds, top, row size, scroll
        // position and selected row; Visible is the height of the list area.
        public static int[] Values = new int[128], Limits = new int[128], Offsets = new int[128], Spans = new int[128], Flags = new int[128];
        public static int[] Tops = new int[128], Sizes = new int[128], Scrolls = new int[128], Selections = new int[128];
        /// <summary>
        /// Visible is shared by every kind; Threshold is read only for the Entries bounds.
        /// </summary>
        public static int Visible, Threshold;
        public static long idleTimeoutTicks;
        public static Kind CurrentSlot;
        /// <summary>
        /// Cursor and Anchor keep the drag's start point, RunStart and RunEnd its latest point, and
        /// Offset the last move Advance applied.
        /// </summary>
        public int Cursor, Anchor, RunStart, RunEnd, Offset, ResetCount, maxAttempts, divisor, threshold, recentThreshold;
        /// <summary>
        /// Ratio holds the fling velocity, and PendingRatio is reset to BaseRatio each time a fling
        /// starts.
        /// </summary>
        public float Ratio, PendingRatio, BaseRatio, offset;
        public long elapsed;
        /// <summary>
        /// Defaults to Idle, the first Mode member, until ApplyRatio or ResetRatio changes it.
        /// </summary>
        private Mode mode;
        private bool highlight;
        
        /// <summary>
        /// Tests y alone: the first row whose Rank to Score span, shifted by scroll, holds y wins,
        /// and List.FindIndex returns -1 when none does.
        /// </summary>
        private static int FindRankedItem(ref List<RankedItem> list, int y, int scroll) { return list.FindIndex(item => y >= item.Rank + scroll && y <= item.Score + scroll); }
        /// <summary>
        /// Takes x but tests y alone, with the same span rule as FindRankedItem.
        /// </summary>
        private static int FindTextItem(ref List<TextItem> list, int x, int y, int scroll) { return list.FindIndex(item => y >= item.Rank + scroll && y <= item.Score + scroll); }
        /// <summary>
        /// Stores -1 as well, so a miss replaces the kind's earlier selection.
        /// </summary>
        private void SelectIndex(Kind kind, int index) { Selections[ReadKind(kind)] = index; }
        private void SetHighlight(bool value) { highlight = value; }
        private Mode GetMode() { return mode; }
        private void SetMode(Mode value) { mode = value; }
        private Kind CurrentKind() { return CurrentSlot; }
        private static float AbsoluteRatio(float value) { return Math.Abs(value); }
        private static int AbsoluteTotal(int value) { return Math.Abs(value); }
        // The distance from the scroll position back to the nearer bound it has passed; ReadRemaining
        // gives it in hundredths, as UpdateProgress divides it by 100 more than ReadProgress.
        private int ReadRemaining() { return ReadProgress() * 100; }
        /// <summary>
        /// Positive past either resting bound and 0 or less inside it. With Flag 0 and Offset -220,
        /// position 30 and position -250 both give 30, and -100 gives -120.
        /// </summary>
        private int ReadProgress() { return ReadIndex() > GetFlag() ? ReadIndex() - GetFlag() : GetOffset() - ReadIndex(); }
        private bool CheckPending() { return GetMode() == Mode.Idle; }
        /// <summary>
        /// A recent average of 0 makes ApplyRatio set Idle.
        /// </summary>
        private void ApplyPending() { ApplyRatio(ComputeRecentAverage()); }
        /// <summary>
        /// The short table entry is widened to int.
        /// </summary>
        internal static int ReadPosition(short[,] table, int row, int column) { return table[row, column]; }
        internal static int ItemCount<T>(List<T> list) { return list.Count; }
        internal static int CountOf<T>(List<T> list) { return list.Count; }
        internal static int CountEntries(List<RecentEntry> list) { return list.Count; }
        internal static int CountAlerts(List<Alert> list) { return list.Count; }
        internal static int CountCharges(List<CallRecord> list) { return list.Count; }
        internal static int CountSkins(List<ContactSettings.SkinEntry> list) { return list.Count; }
        internal static void RemoveItemAt(List<int> list, int index) { list.RemoveAt(index); }
        internal static void RemoveItem(List<TextItem> list, int index) { list.RemoveAt(index); }
        internal static void RemoveSlotAt(List<TextItem> list, int index) { list.RemoveAt(index); }
        internal static void RemoveRecordAt(List<RecentEntry> list, int index) { list.RemoveAt(index); }
        internal static void RemoveAlertAt(List<Alert> list, int index) { list.RemoveAt(index); }
        internal static void RemoveChargeRange(List<CallRecord> list, int index, int count) { list.RemoveRange(index, count); }
        internal static bool HasKey(System.Collections.Hashtable table, object key) { return table.Contains(key); }
        /// <summary>
        /// Hashtable.Add throws ArgumentException on a key already present, while WriteKey and
        /// SetItem replace its value.
        /// </summary>
        internal static void AddKey(System.Collections.Hashtable table, object key, object value) { table.Add(key, value); }
        internal static void WriteKey(System.Collections.Hashtable table, object key, object value) { table[key] = value; }
        internal static void SetItem(System.Collections.Hashtable table, object key, object value) { table[key] = value; }
        /// <summary>
        /// Hashtable's indexer returns null for a missing key.
        /// </summary>
        internal static object ReadKey(System.Collections.Hashtable table, object key) { return table[key]; }
        /// <summary>
        /// List.Sort uses the default comparer, so TextItem has to be comparable or the sort throws
        /// InvalidOperationException.
        /// </summary>
        internal static void SortItems(List<TextItem> list) { list.Sort(); }
        /// <summary>
        /// The cast throws InvalidCastException for a non-string, and reading Length on null throws
        /// NullReferenceException; the same holds for the other string wrappers here.
        /// </summary>
        internal static int TextLength(object text) { return ((string)text).Length; }
        internal static int LengthOf(object text) { return ((string)text).Length; }
        /// <summary>
        /// string.Concat treats null arguments as empty strings.
        /// </summary>
        internal static object Concat(object first, object second) { return string.Concat(first, second); }
        internal static object Concat(object first, object second, object third) { return string.Concat(first, second, third); }
        internal static object ConcatText(object first, object second) { return string.Concat(first, second); }
        internal static object ConcatChar(object text, char c) { return (string)text + c; }
        internal static object JoinParts(object first, object second, object third) { return string.Concat(first, second, third); }
        /// <summary>
        /// Substring throws ArgumentOutOfRangeException when start and length run past the end of
        /// the text.
        /// </summary>
        internal static object Slice(object text, int start, int length) { return ((string)text).Substring(start, length); }
        internal static object SliceFrom(object text, int start) { return ((string)text).Substring(start); }
        internal static char CharAt(object text, int index) { return ((string)text)[index]; }
        internal static object TrimText(object text) { return ((string)text).Trim(); }
        internal static object AsText(object value) { return value.ToString(); }
        internal static object NormalizeText(object text) { return ((string)text).Trim(); }
        internal static object NormalizeText(object text, bool trim) { return trim ? ((string)text).Trim() : (string)text; }
        internal static object ReplaceText(object text, object oldText, object newText) { return ((string)text).Replace((string)oldText, (string)newText); }
        /// <summary>
        /// Ordinal search that returns -1 when part is absent and 0 when part is empty.
        /// </summary>
        internal static int FindText(object text, object part) { return ((string)text).IndexOf((string)part, StringComparison.Ordinal); }
        internal static int IndexOfAny(object text, char[] chars) { return ((string)text).IndexOfAny(chars); }
        internal static object InsertText(object text, int index, object part) { return ((string)text).Insert(index, (string)part); }
        internal static void Append(object builder, object value) { ((System.Text.StringBuilder)builder).Append(value); }
        internal static void AppendText(System.Text.StringBuilder builder, object value) { builder.Append(value); }
        internal static void InsertAt(System.Text.StringBuilder builder, int index, object value) { builder.Insert(index, value); }
        internal static int BuilderLength(System.Text.StringBuilder builder) { return builder.Length; }
        /// <summary>
        /// The string == operator compares by value and ordinally, and two nulls count as equal.
        /// </summary>
        internal static bool AreEqual(object first, object second) { return (string)first == (string)second; }
        internal static bool SameText(object first, object second) { return (string)first == (string)second; }
        internal static bool TextMatches(object first, object second) { return (string)first == (string)second; }
        internal static bool Matches(object first, object second) { return (string)first == (string)second; }
        // A title (the country line) reverses the address into Western order.
        internal static bool HasText(object text) { return TextLength(text) > 0; }
        /// <summary>
        /// DateTime.Today is the local date at midnight, as GetToday also returns.
        /// </summary>
        internal static DateTime CurrentDate() { return DateTime.Today; }
        internal static DateTime GetNow() { return DateTime.Now; }
        internal static DateTime GetToday() { return DateTime.Today; }
        /// <summary>
        /// Compares calendar dates only, so 9:00 and 23:59 on one day match; IsNewDay and
        /// DatesDiffer give the reverse.
        /// </summary>
        internal static bool MatchesDay(DateTime first, DateTime second) { return first.Date == second.Date; }
        internal static bool IsNewDay(DateTime first, DateTime second) { return first.Date != second.Date; }
        internal static bool DatesDiffer(DateTime first, DateTime second) { return first.Date != second.Date; }
        internal static bool IsAfter(DateTime first, DateTime second) { return first > second; }
        internal static bool IsBlankSpan(DateTime end, DateTime start) { return end == start; }
        /// <summary>
        /// Any span under one second counts, including a negative one where end comes before start.
        /// </summary>
        internal static bool IsShortSpan(DateTime end, DateTime start) { return end.Subtract(start).TotalSeconds < 1d; }
        /// <summary>
        /// Returns the position in Clauses of the first key whose Priority equals index, or -1.
        /// </summary>
        internal static int MapIndex(int index) { return Clauses.FindIndex(key => key.Priority == index); }
        /// <summary>
        /// File.Exists returns false, not an exception, for a missing file or an unusable path, and
        /// File.Delete does nothing when the file is absent.
        /// </summary>
        internal static bool FileExists(object path) { return System.IO.File.Exists((string)path); }
        internal static void DeleteFile(object path) { System.IO.File.Delete((string)path); }
        internal static void ResetScroll(Kind kind) { Scrolls[ReadKind(kind)] = 0; }
        // Removed rows above the view move the scroll position back by their height.
        internal static void ScrollByRows(Kind kind, int rows) { Scrolls[ReadKind(kind)] += rows * GetKindSize(kind); }
        internal static void SetRefreshing(bool value) { Flag = value; }
        internal static void SetReady(bool value) { IsReady = value; }
        internal static void ClearView() { ClearMarkers(Slots); }
        internal static bool TryGetCount(RecordBase record, ref int count) { return record.TryPeekValue(ref count); }
        /// <summary>
        /// SetFlag writes through the reference, so the caller's own variable changes.
        /// </summary>
        internal static bool GetFlag(ref bool flag) { return flag; }
        internal static void SetFlag(ref bool flag, bool value) { flag = value; }
        // No setting chooses the toggle, so the row details always show. Calls are
        // charged while the companion's 0 = On / 0xffff = Off setting reads On (0).
        internal static ContactSettings.Toggle GetToggle() { return ContactSettings.Toggle.On; }
        internal static int GetChargeLimit() { return ContactSettings.ViewportHeight; }
        /// <summary>
        /// Ignores slot and always returns the Header kind's row size.
        /// </summary>
        internal static int GetLineHeight(int slot) { return GetKindSize(Kind.Header); }
        /// <summary>
        /// Uses slot directly as an index into Sizes, with no ReadKind step.
        /// </summary>
        internal static int GetBlockHeight(int slot) { return Sizes[slot]; }
        /// <summary>
        /// List.Insert shifts the rows from position onward up by one; position may equal the count
        /// to append.
        /// </summary>
        private void InsertItem(ExtendedItem.CellKind kind, int position, int owner, int rank, int score) { Entries.Insert(position, new ExtendedItem { Index = owner, Kind = kind, Rank = rank, Score = score }); }
        
        /// <summary>
        /// Splits text into lines for the font: breaks gets the start of every line and then the
        /// text length, and count the widest line. Lines end after a '\n' and, with wrap, also
        /// where the next character would pass width.
        /// </summary>
        public static void ParseFieldIndices(IntPtr hdc, ref List<short> breaks, object text, IntPtr font, ushort width, ref int count, bool wrap) {
            string s = (string)text;
            NativeGdi.NativeSize size;
            // The font is selected into the device context so that each extent is measured in it.
            NativeGdi.SelectObject(hdc, font);
            // Any earlier list is replaced. Line i spans breaks[i] to breaks[i + 1]; breaks are
            // stored as short, so positions are meant to stay within 32767.
            breaks = new List<short>();
            breaks.Add(0);
            count = 0;
            int start = 0;
            // Each step measures the current line from start up to end; the GDI call gets no
            // maximum extent and no arrays, so it only fills size.
            for (int end = 1; end <= s.Length; end++) {
                NativeGdi.GetTextExtentExPoint(hdc, s.Substring(start, end - start), end - start, 0, IntPtr.Zero, IntPtr.Zero, out size);
                // An overflowing line breaks before its last character, which starts the next
                // line, and its width is not counted. A line of one character is never broken,
                // however wide. For example, with width 100 and "abc" measuring 40, 80 and 120,
                // breaks becomes 0, 2, 3 and count 80.
                if (wrap && size.Width > width && end - 1 > start) {
                    breaks.Add((short)(start = end - 1));
                }
                else {
                    count = Math.Max(count, size.Width);
                }
                // The '\n' stays in the measured line and the next line starts after it. A
                // trailing '\n' adds no empty line.
                if (s[end - 1] == '\n' && end < s.Length) {
                    breaks.Add((short)(start = end));
                }
            }
            // Empty text leaves breaks holding only 0 and count 0.
            if (s.Length > 0) {
                breaks.Add((short)s.Length);
            }
        }
    }
}
