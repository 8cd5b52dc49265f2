/*
 * Turns taps on the main form into actions and turns key=value text lines into binary fields. The
 * hit-test helpers (TryStepRecord, IsOnBottomBar, IsOnToggleTrack, ComputeZone) compare a tap
 * point against layout sizes. HandleBottomBarTap picks a bottom-bar slot from x, then saves, goes
 * back or resets according to ActiveMode and CurrentMode, painting the status bar, pausing and
 * redrawing in a fixed order. The reader methods take the next meaningful line from a TextReader,
 * check its key and range, and append the typed value to a BinaryWriter, advancing a line counter
 * the caller passes by ref. Static helpers save, trim and refill plan texts against the records of
 * CurrentPattern.
 */
namespace Dialogs {
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;
    using Microsoft.WindowsMobile.Status;
    internal partial class MainForm : Form {
        /// <summary>
        /// Steps CurrentEntryIndex through Columns, in Records mode only. A tap in the area from
        /// tile offset (1,0),(1,1) to ToolbarSize.Width and the bottom of ClientSize2 moves
        /// forward, and a tap in the right strip FooterSize.Width wide moves back. The forward area
        /// is tested first, so a point in both areas moves forward. True means the index changed; a
        /// tap at either end of the list or outside both areas returns false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool TryStepRecord(int x, int y) {
            if (ActiveMode != EditState.Records) {
                return false;
            }
            if (GetOffset(MapLoader.TileOffsets, 1, 0) <= x && x <= ToolbarSize.Width
                && GetOffset(MapLoader.TileOffsets, 1, 1) <= y && y < ClientSize2.Height) {
                // Forward needs a next element: with 3 columns and index 2, the test 3 > 3 fails
                // and the index stays on the last entry.
                if (Columns.Count > CurrentEntryIndex + 1) {
                    CurrentEntryIndex++;
                    return true;
                }
                return false;
            }
            // The strip includes both x ends but excludes y == ClientSize2.Height. Example: width
            // 240 and footer 40 accept x from 200 to 240.
            if (ClientSize2.Width - FooterSize.Width > x || x > ClientSize2.Width || 0 > y || y >= ClientSize2.Height) {
                return false;
            }
            // Back stops at index 0, so the index never goes negative.
            if (CurrentEntryIndex > 0) {
                CurrentEntryIndex--;
                return true;
            }
            return false;
        }
        /// <summary>
        /// The test is strict, so a tap exactly at board height plus ClientSize2.Height is not on
        /// the bar; x is ignored, so the whole width counts.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsOnBottomBar(int x, int y) {
            if (y > GetListHeight(CurrentSession) + ClientSize2.Height) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// True from the threshold left + Clock.Width - currentPosition.Width - Padding rightwards,
        /// with no right or vertical limit. Example: left 10, Clock.Width 200,
        /// currentPosition.Width 30 and Padding 4 give 176, so x 176 is on the track and 175 is
        /// not.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsOnToggleTrack(int x, int y) {
            int left = GetOffset(MapLoader.TileOffsets, 14, 0);
            int limit = left + (Clock.Width - currentPosition.Width - Padding);
            if (x < limit) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Splits the row right of tile offset (14,0) into four bands from edges that build on one
        /// another: a margin band 1.5 times marginBounds.Width wide (multiplied before dividing, so
        /// 21 gives 31), then a band TileSize.Width wide that ends borderBounds.Width plus Padding
        /// short of Clock.Width.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private DragPhase ComputeZone(int x, int y) {
            int left = GetOffset(MapLoader.TileOffsets, 14, 0);
            // Example: left 10, Clock.Width 200, margin 20, tile 40, border 6 and Padding 4 give
            // 130. x below 130 is Before, 130 to 160 is Margin, 161 to 200 is OnTile, and above
            // 200 is After.
            int edge = left + (Clock.Width - marginBounds.Width * 3 / 2 - TileSize.Width - borderBounds.Width - Padding);
            if (x < edge) {
                return DragPhase.Before;
            }
            edge += marginBounds.Width * 3 / 2;
            if (x <= edge) {
                return DragPhase.Margin;
            }
            edge += TileSize.Width;
            if (x > edge) {
                return DragPhase.After;
            }
            return DragPhase.OnTile;
        }
        /// <summary>
        /// The bar is split into slots BottomMargin.Width wide. The first slot whose right edge is
        /// at or right of x gives the action by its number, 1 to 5, and a tap beyond the fifth slot
        /// keeps Back. Example: width 48 and x 100 fail slot 1 (48) and slot 2 (96) and stop at
        /// slot 3 (144), so the action is (ActionKind)3.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleBottomBarTap(int x, int y) {
            ActionKind action = ActionKind.Back;
            int zone = 1;
            while (zone <= 5) {
                if (x <= BottomMargin.Width * zone) {
                    action = (ActionKind)zone;
                    break;
                }
                zone++;
            }
            // RunAnimationWorker(false) is called before every branch, including Next and
            // Previous, which do nothing else.
            RunAnimationWorker(false);
            switch (action) {
            // Save paints its own status, writes whatever ActiveMode and CurrentMode point at, and
            // ends with the status bar painted as None.
            case ActionKind.Save:
                PaintStatusBar(ActionKind.Save);
                IsPressed = true;
                switch (ActiveMode) {
                case EditState.Caption:
                    switch (CurrentMode) {
                    case PanelState.Options: {
                        // Item 21 stays On only in a non-compact layout, and only if the user
                        // confirms when it was Off at the last save. A compact layout, or a No
                        // answer, forces it Off after a message.
                        if (SettingsManager.ItemStates[21] == SettingsManager.ItemState.On) {
                            if (SettingsManager.LayoutStyle == SettingsManager.LayoutStyle2.Compact) {
                                MessageBox.Show(SettingsLoader.DefaultValue, Resources2.StringTable.Text2(26634), MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                                SettingsManager.ItemStates[21] = SettingsManager.ItemState.Off;
                            } else if (activeFilter == SettingsManager.ItemState.Off) {
                                if (MessageBox.Show(SettingsLoader.LimitValue, Resources2.StringTable.Text2(26652), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No) {
                                    MessageBox.Show(SettingsLoader.ThresholdValue, Resources2.StringTable.Text2(26670), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                                    SettingsManager.ItemStates[21] = SettingsManager.ItemState.Off;
                                }
                            }
                        }
                        // activeFilter keeps the value just settled, so the Yes/No prompt comes
                        // back only after item 21 has been saved Off and then turned On again.
                        activeFilter = SettingsManager.ItemStates[21];
                        // Settings are written before a new SettingsLoader loads them, and only
                        // then do the import, item reset, display and redraw run.
                        Config.SaveSettings();
                        SettingsLoader settingsLoader = new SettingsLoader();
                        settingsLoader.LoadSettings();
                        RunImport();
                        ResetItems(false);
                        ShowSettings();
                        RedrawBoard();
                        UpdateScreen();
                        // Item value 31 holds a folder. When it differs from the recorded one, the
                        // user may copy files from the old folder to the new one; a null
                        // savedDataFolder skips the offer.
                        if (savedDataFolder != null && savedDataFolder != SettingsManager.ItemValues[31]) {
                            if (MessageBox.Show(SettingsLoader.PreferenceName, Resources2.StringTable.Text2(26688), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes) {
                                CopyFilesBetweenFolders(savedDataFolder, SettingsManager.ItemValues[31]);
                            }
                            // This is recorded whatever the user answered, so the same folder
                            // is not offered again on the next save.
                            savedDataFolder = SettingsManager.ItemValues[31];
                        }
                        break;
                    }
                    case PanelState.Pattern:
                        EntryStore.SaveAll(CurrentPattern);
                        ShowPattern();
                        UpdateScreen();
                        Pause(200);
                        break;
                    // The edited record is saved at planRecordNumber, then the plan texts through
                    // ClosePlan, and SaveAll runs last, after both kinds of change are written.
                    case PanelState.Record:
                        EntryStore.SaveRecord(CurrentPattern, currentRecord, planRecordNumber);
                        ClosePlan(configuration);
                        EntryStore.SaveAll(CurrentPattern);
                        ShowRecord(currentRecord);
                        UpdateScreen();
                        Pause(200);
                        break;
                    case PanelState.Plan:
                        ClosePlan(configuration);
                        EntryStore.SaveAll(CurrentPattern);
                        ShowPlan();
                        UpdateScreen();
                        Pause(200);
                        break;
                    }
                    break;
                // Patterns mode saves the record at entryRecordNumber rather than
                // planRecordNumber, and only from the Pattern panel; the entries are saved and
                // reconciled from any panel.
                case EditState.Patterns:
                    if (CurrentMode == PanelState.Pattern) {
                        EntryStore.SaveRecord(CurrentPattern, currentRecord, entryRecordNumber);
                    }
                    Config.SaveEntries();
                    EntryStore.Reconcile(CurrentPattern);
                    Pause(200);
                    break;
                case EditState.Records:
                    // Records mode writes the whole Columns list in one call.
                    CallRecord.SaveRecords(Columns);
                    Pause(200);
                    break;
                }
                PaintStatusBar(ActionKind.None);
                break;
            // Back ends with the status bar painted Done, not None, when it returns to a panel,
            // and closes the form from any other panel.
            case ActionKind.Back:
                IsPressed = true;
                switch (CurrentMode) {
                case PanelState.Record:
                case PanelState.Plan:
                    PaintStatusBar(ActionKind.Back);
                    Pause(200);
                    RefreshBoard(CurrentSession);
                    // Record goes back to the scroll position in scrollPositions[1] and Plan to
                    // scrollPositions[0]. Plan entries are saved before configuration is dropped,
                    // because it is read here and nowhere after.
                    if (CurrentMode == PanelState.Record) {
                        anchorCell = null;
                        currentRecord = null;
                        ShowPlan();
                        ScrollBoard(CurrentSession, scrollPositions[1]);
                    } else {
                        SaveEntries(configuration.Entries);
                        configuration = null;
                        ShowPattern();
                        ScrollBoard(CurrentSession, scrollPositions[0]);
                    }
                    RedrawBoard();
                    PaintStatusBar(ActionKind.Done);
                    UpdateScreen();
                    break;
                case PanelState.Pattern:
                    PaintStatusBar(ActionKind.Back);
                    Pause(200);
                    // In Patterns mode this shows the skin entries and drops the edited record;
                    // otherwise the settings are shown again before the board is redrawn.
                    if (ActiveMode == EditState.Patterns) {
                        ShowSkinEntries();
                        anchorCell = null;
                        currentRecord = null;
                    } else {
                        ShowSettings();
                    }
                    RefreshBoard(CurrentSession);
                    ScrollBoard(CurrentSession, mainScrollPosition);
                    RedrawBoard();
                    PaintStatusBar(ActionKind.Done);
                    UpdateScreen();
                    break;
                // Any other panel, such as Options, closes the form with no pause or redraw.
                default:
                    PaintStatusBar(ActionKind.Back);
                    CloseForm(this);
                    break;
                }
                break;
            // Reset restores defaults for whatever is being edited, then redraws, updates, pauses
            // 200 ms and paints the status bar None in every mode.
            case ActionKind.Reset:
                PaintStatusBar(ActionKind.Reset);
                IsPressed = true;
                switch (ActiveMode) {
                case EditState.Caption:
                    switch (CurrentMode) {
                    case PanelState.Options: {
                        // Defaults are written first and then reloaded through a new
                        // SettingsLoader; ResetItems gets true here, where Save passes false.
                        Config.ResetDefaults();
                        SettingsLoader defaultsLoader = new SettingsLoader();
                        defaultsLoader.LoadSettings();
                        ResetItems(true);
                        ShowSettings();
                        break;
                    }
                    case PanelState.Pattern:
                        EntryStore.ResetToDefaults(ref CurrentPattern);
                        ShowPattern();
                        break;
                    case PanelState.Record:
                        // The reloaded record replaces currentRecord, so edits held only in the
                        // old object are lost.
                        currentRecord = EntryStore.LoadRecord(CurrentPattern, 9999, true);
                        ShowRecord(currentRecord);
                        break;
                    case PanelState.Plan:
                        // Plan texts are saved to their records before the list is cut or padded
                        // to SettingsManager.IndexLimit, so texts past the limit are still written
                        // before they are dropped.
                        SaveEntries(configuration.Entries);
                        TrimPlan(configuration, SettingsManager.IndexLimit);
                        ShowPlan();
                        break;
                    }
                    RefreshBoard(CurrentSession);
                    break;
                case EditState.Patterns:
                    switch (CurrentMode) {
                    case PanelState.Pattern:
                        currentRecord = EntryStore.LoadRecord(CurrentPattern, 999, true);
                        ShowEntryRecord(currentRecord, entryRecordNumber);
                        break;
                    case PanelState.Options:
                        Config.BuildEntries(false);
                        ShowSkinEntries();
                        break;
                    }
                    RefreshBoard(CurrentSession);
                    break;
                // Records mode restarts with one blank CallRecord at index 0, so Columns is not
                // empty after a reset and TryStepRecord can't move forward until more entries are
                // added. No RefreshBoard is called in this mode.
                case EditState.Records: {
                    CurrentEntryIndex = 0;
                    ClearList(Columns);
                    CallRecord entry = new CallRecord();
                    CallRecord.ClearRecord(entry);
                    Columns.Add(entry);
                    ShowCurrentEntry();
                    break;
                }
                }
                RedrawBoard();
                UpdateScreen();
                Pause(200);
                PaintStatusBar(ActionKind.None);
                break;
            // Next and Previous do nothing here and leave IsPressed unchanged. Stepping is
            // handled by TryStepRecord.
            case ActionKind.Next:
            case ActionKind.Previous:
                break;
            // Any other action only marks the button as pressed.
            default:
                IsPressed = true;
                break;
            }
        }
        /// <summary>
        /// Parses text into byteField, which keeps the value even when it is out of range, and
        /// writes it only when min &lt;= value &lt;= max. The comparisons widen the byte to int, so
        /// min 0 and max 8 accept 0 through 8. A parse failure throws instead of returning false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool WriteByteField(System.IO.BinaryWriter writer, string text, int min, int max) {
            byteField = ParseByte(text);
            if (min > byteField) {
                return false;
            }
            if (byteField <= max) {
                writer.Write(byteField);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same as WriteByteField for a ushort: ushortField keeps the value either way, and the
        /// value is written as two bytes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool WriteUShortField(System.IO.BinaryWriter writer, string text, int min, int max) {
            ushortField = ParseUShort(text);
            if (min > ushortField) {
                return false;
            }
            if (ushortField <= max) {
                writer.Write(ushortField);
                return true;
            }
            return false;
        }
        /// <summary>
        /// As above for a signed short; a negative min such as -100 lets values down to -100
        /// through.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool WriteShortField(System.IO.BinaryWriter writer, string text, int min, int max) {
            shortField = ParseShort(text);
            if (min > shortField) {
                return false;
            }
            if (shortField <= max) {
                writer.Write(shortField);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The uint and the int bounds are both widened to long before comparing, so a negative min
        /// never rejects a value and max can admit at most int.MaxValue.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool WriteUIntField(System.IO.BinaryWriter writer, string text, int min, int max) {
            uintField = ParseUInt(text);
            if (min > uintField) {
                return false;
            }
            if (uintField <= max) {
                writer.Write(uintField);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Blank lines and lines starting with '#' are skipped, but every line read adds one to
        /// lineNumber, so the caller's counter ends on the last line consumed. End of input returns
        /// false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ParseKeyValueLine(System.IO.TextReader reader, ref int lineNumber, string key, ParseMode mode, System.IO.BinaryWriter writer, int min, int max) {
            string line;
            do {
                line = reader.ReadLine();
                if (line == null) {
                    return false;
                }
                lineNumber = lineNumber + 1;
            } while (line.Length == 0 || line[0] == '#');
            char[] separators = new char[1];
            separators[0] = '=';
            // Split keeps every piece: 'k=1=2' gives three parts and only '1' is used. 'k=' gives
            // an empty value, which the numeric parsers reject by throwing.
            string[] parts = line.Split(separators);
            if (parts.Length < 2) {
                return false;
            }
            // The key must match exactly, with no trimming or case folding, so 'k =1' fails.
            if (parts[0] != key) {
                return false;
            }
            string value = parts[1];
            switch (mode) {
            case ParseMode.Byte:
                return WriteByteField(writer, value, min, max);
            case ParseMode.Short:
                return WriteShortField(writer, value, min, max);
            case ParseMode.UShort:
                return WriteUShortField(writer, value, min, max);
            case ParseMode.UInt:
                return WriteUIntField(writer, value, min, max);
            case ParseMode.Text:
                // BinaryWriter.Write(string) writes the encoded length before the text.
                writer.Write(value);
                return true;
            }
            // A mode not listed above writes nothing and fails.
            return false;
        }
        /// <summary>
        /// Reads two signed shorts under keys built from prefix, each limited to minFieldCount
        /// through maxLineLength. The first value is already written if the second fails, and
        /// lineNumber carries across both reads.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ReadPairedEntry(System.IO.TextReader reader, System.IO.BinaryWriter writer, string prefix, ref int lineNumber) {
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26706), ParseMode.Short, writer, minFieldCount, maxLineLength)) {
                return false;
            }
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26712), ParseMode.Short, writer, minFieldCount, maxLineLength)) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The fields are read in a fixed order: a byte 0..8, a byte 0..1, then two ushorts up to
        /// maxLineLength. Any failure stops the block, and the bytes written so far stay in the
        /// stream.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ReadEntryBlock(System.IO.TextReader reader, System.IO.BinaryWriter writer, string prefix, ref int lineNumber) {
            // Each key is the prefix joined with a string-table text, so the same block layout can
            // be read under different prefixes.
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26718), ParseMode.Byte, writer, 0, 8)) {
                return false;
            }
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26734), ParseMode.Byte, writer, 0, 1)) {
                return false;
            }
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26746), ParseMode.UShort, writer, 0, maxLineLength)) {
                return false;
            }
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26760), ParseMode.UShort, writer, 0, maxLineLength)) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Three ushorts, each limited to maxColorChannel, are expected in this order under the given
        /// prefix.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ReadHeaderEntry(System.IO.TextReader reader, System.IO.BinaryWriter writer, string prefix, ref int lineNumber) {
            // As in ReadEntryBlock, a matching key with an out-of-range value stops the sequence
            // and leaves the earlier channels written.
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26776), ParseMode.UShort, writer, 0, maxColorChannel)) {
                return false;
            }
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26782), ParseMode.UShort, writer, 0, maxColorChannel)) {
                return false;
            }
            if (!ParseKeyValueLine(reader, ref lineNumber, prefix + Resources2.StringTable.Text2(26788), ParseMode.UShort, writer, 0, maxColorChannel)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocks the calling thread; the tap handler calls it with 200 ms after its main work.
        /// </summary>
        private static void Pause(int milliseconds) {
            System.Threading.Thread.Sleep(milliseconds);
        }
        /// <summary>
        /// Only the texts are written back; the store object is left as it is.
        /// </summary>
        private static void ClosePlan(PlanStore store) {
            SaveEntries(store.Entries);
        }
        /// <summary>
        /// The plan's texts are the labels of the prefix records numbered from 1; a record is
        /// written only when its text changed.
        /// </summary>
        private static void SaveEntries(System.Collections.Generic.List<string> entries) {
            // Entry i maps to record i + 1: with two texts, records 1 and 2 are loaded and
            // compared by exact string equality.
            for (int i = 0; i < entries.Count; i++) {
                Record record = EntryStore.LoadRecord(CurrentPattern, i + 1, true);
                if (record.Label != entries[i]) {
                    // A record not yet saved is Base; only the custom levels store a label.
                    if (record.Level == Record.PriorityLevel.Base) record.Level = Record.PriorityLevel.CustomA;
                    record.Label = entries[i];
                    EntryStore.SaveRecord(CurrentPattern, record, i + 1);
                }
            }
        }
        // The plan keeps count texts: later ones are dropped, missing ones read from their records.
        private static void TrimPlan(PlanStore store, int count) {
            if (store.Entries.Count > count) {
                // Example: count 3 with five texts removes two, starting at index 3; count 0
                // empties the list.
                store.Entries.RemoveRange(count, store.Entries.Count - count);
            }
            while (store.Entries.Count < count) {
                // Count + 1 is the next record number: with one text, record 2 is read next.
                store.Entries.Add(EntryStore.LoadRecord(CurrentPattern, store.Entries.Count + 1, true).Label);
            }
        }
        /// <summary>
        /// Sets the position directly, with no range check here.
        /// </summary>
        private static void ScrollBoard(Board board, int position) {
            board.ScrollPosition = position;
        }
        // The height of the list; a tap below it and the title bar is on the bottom bar.
        private static int GetListHeight(Board board) {
            return board.Height;
        }
        /// <summary>
        /// Throws FormatException on non-numeric text and OverflowException on values out of range,
        /// such as '300', so bad input ends a read with an exception rather than false.
        /// </summary>
        private static byte ParseByte(string text) {
            return byte.Parse(text);
        }
        /// <summary>
        /// Throws as ParseByte does, for values outside 0 to 65535.
        /// </summary>
        private static ushort ParseUShort(string text) {
            return ushort.Parse(text);
        }
        /// <summary>
        /// Throws as ParseByte does, for values outside -32768 to 32767.
        /// </summary>
        private static short ParseShort(string text) {
            return short.Parse(text);
        }
        /// <summary>
        /// Throws as ParseByte does; a leading minus sign on a nonzero value overflows.
        /// </summary>
        private static uint ParseUInt(string text) {
            return uint.Parse(text);
        }
    }
}
