/*
 * Handles pointer and key input for the main form's settings board. A pointer release can end a
 * horizontal drag, or commit a row toggle that was dragged sideways. A tap on a row opens that
 * row's editor or dialog, and any other release either pages between columns or keeps the board
 * scrolling. A pointer move either tracks the pointer or clamps the toggle drag offset, and the Up
 * and Down keys scroll by a fixed step. All three handlers lock syncRoot and share the session,
 * selection and drag fields (CurrentSession, selectedIndex, dragDelta, dragOrigin). Value edits go
 * through EditValue, write back through ref parameters and put the new text into the row's first
 * name; section toggles end in RefreshPlayback, which shows the record again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.WindowsMobile.Status;
using Microsoft.VisualBasic;
using App.Folders;
using BoardMode = Dialogs.Board.BoardMode;

namespace Dialogs
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Runs on pointer release and works out first which row item, record and anchor the
        /// gesture acts on, then acts according to the session's mode.
        /// </summary>
        private void HandleMouseUp(object sender, MouseEventArgs e)
        {
            // The whole release runs under syncRoot, so HandleMouseMove and HandleKeyDown, which
            // take the same lock, cannot change the session or selection while it is being
            // handled.
            lock (syncRoot)
            {
                // Runs before the press check, so it happens on every release, including one with
                // no press recorded.
                RunRedrawWorker(false);
                ItemIndex = 0;
                // A release without a recorded press stops here, and clearing IsPressed makes a
                // repeated release event do nothing.
                if (!IsPressed)
                {
                    return;
                }
                else
                {
                    IsPressed = false;
                }
                // An index past the last row ends handling, but a negative index (no row selected)
                // passes, so a release with no selection can still scroll or settle the board.
                if (selectedIndex >= Board.Items.Count)
                {
                    return;
                }
                // The pointer's travel since the press; the absolute values are compared later to
                // tell a mostly horizontal move from a vertical one.
                var deltaX = CurrentSession.DeltaX;
                var deltaY = CurrentSession.DeltaY;
                var absX = Math.Abs(deltaX);
                var absY = Math.Abs(deltaY);
                var mode = CurrentSession.Mode;
                // anchor and record stay null unless a row is selected in none or dragging mode,
                // and item stays null unless keyIndex lies inside the item list.
                Record anchor = null, record = null;
                var keyIndex = 0;
                SortableRecord item = null;
                if (selectedIndex >= 0)
                {
                    // The row at selectedIndex holds in SortKey the index of the item to act on; a
                    // SortKey of 7 makes keyIndex 7 and item Board.Items[7].
                    keyIndex = (int)Board.Items[selectedIndex].SortKey;
                    if (mode == BoardMode.none || mode == BoardMode.dragging)
                    {
                        if (Board.Items.Count > keyIndex)
                        {
                            item = Board.Items[keyIndex];
                            // Picks the record the row edits and the anchor it is compared with.
                            // In input mode the config editor uses currentRecord and anchorCell,
                            // the pattern editor picks none, and other panels use a pattern entry
                            // with the first entry as anchor. All other modes use currentRecord
                            // and anchorCell.
                            switch (ActiveMode)
                            {
                                case EditState.InputType:
                                    switch (CurrentMode)
                                    {
                                        case PanelState.PattenEditor:
                                            break;
                                        case PanelState.ConfigEditor:
                                            anchor = anchorCell;
                                            record = currentRecord;
                                            break;
                                        default:
                                            if (CurrentPattern != null)
                                            {
                                                // Timestamp is 1-based here: a Timestamp of 3 needs
                                                // at least 3 entries and picks Entries[2], while a
                                                // Timestamp of 0 leaves record and anchor null.
                                                if (item.Timestamp > 0 && CurrentPattern.Entries.Count >= item.Timestamp)
                                                {
                                                    anchor = CurrentPattern.Entries[0];
                                                    record = CurrentPattern.Entries[(int)item.Timestamp - 1];
                                                }
                                            }
                                            break;
                                    }
                                    break;
                                default:
                                    record = currentRecord;
                                    anchor = anchorCell;
                                    break;
                            }
                        }
                    }
                }
                // Only xDragging, dragging and none have work here; any other mode gets just the
                // steps above.
                switch (mode)
                {
                    // A horizontal drag ends by stopping the animation worker and marking the session
                    // released; the tick count is reset so timing starts again from this release.
                    case BoardMode.xDragging:
                        RunAnimationWorker(false);
                        CurrentSession.Mode = BoardMode.released;
                        elapsedTicks = 0;
                        RedrawBoard();
                        break;
                    case BoardMode.dragging:
                        if (selectedIndex >= 0)
                        {
                            // span is how far a toggle row can slide, the width gained from
                            // startPosition to currentPosition; HandleMouseMove keeps dragDelta
                            // within plus or minus span.
                            var span = currentPosition.Width - startPosition.Width;
                            // A toggle flips only when dragged past half the span toward the other
                            // side. With span 80, a row at Depth 1 drops to 0 when dragDelta is
                            // below -40, and any other row rises to 1 above 40; shorter drags keep
                            // the Depth.
                            if (item.Depth == 1)
                            {
                                if (dragDelta < -(span / 2))
                                {
                                    // DrawGroup redraws just this row's group as soon as its Depth
                                    // changes.
                                    item.Depth = 0; DrawGroup(keyIndex);
                                }
                            }
                            else
                            {
                                if (dragDelta > span / 2)
                                {
                                    item.Depth = 1; DrawGroup(keyIndex);
                                }
                            }
                            // The Depth, changed or not, is cast to ItemState and applied to
                            // whatever the row's Category controls, so a drag short of half the
                            // span applies the current state again.
                            SettingsManager.ItemState state = (SettingsManager.ItemState)item.Depth;
                            switch (item.Category)
                            {
                                case SettingsManager.SettingKey.cameraAfModeSelection:
                                    // ApplySessionState returns at once when the session's sample
                                    // already matches the state, so an unchanged toggle causes no
                                    // redraw.
                                    ApplySessionState(record.Level, record.Session, anchor.Session, state);
                                    break;
                                case SettingsManager.SettingKey.dispFinder:
                                    // On creates a Window section that starts from the Session's
                                    // offset and scale, and Off drops it. When the section already
                                    // matches the state, the break leaves the switch before
                                    // RefreshPlayback, so nothing is redrawn.
                                    if (record.Window == null)
                                    {
                                        if (state == SettingsManager.ItemState.Off) { break; }
                                        SaveUndoState();
                                        record.Window = new TimeWindow();
                                        record.Window.Offset = record.Session.Offset;
                                        record.Window.Scale = record.Session.Scale;
                                    }
                                    else
                                    {
                                        if (state == SettingsManager.ItemState.On) { break; }
                                        SaveUndoState();
                                        record.Window = null;
                                    }
                                    RefreshPlayback();
                                    break;
                                case SettingsManager.SettingKey.finderCompSel:
                                    // The window's new sample is copied from the anchor's window
                                    // in the config editor, or in config mode in the toggle editor
                                    // when the anchor's window has its own sample; otherwise it is
                                    // copied from the anchor's session.
                                    if (CurrentMode == PanelState.ConfigEditor || (ActiveMode == EditState.ConfigType && CurrentMode == PanelState.ToggleEditor && anchor.Window != null && anchor.Window.CurrentSample != null))
                                    {
                                        ApplySessionState(record.Level, record.Window, anchor.Window, state);
                                    }
                                    else
                                    {
                                        ApplySessionState(record.Level, record.Window, anchor.Session, state);
                                    }
                                    break;
                                case SettingsManager.SettingKey.expdButtons:
                                    // Same create-or-drop rule as the Window section, applied to
                                    // the Extended section, including the break that skips the
                                    // redraw when nothing changes.
                                    if (record.Extended == null)
                                    {
                                        if (state == SettingsManager.ItemState.Off) { break; }
                                        SaveUndoState();
                                        record.Extended = new ExtendedSession();
                                        record.Extended.Offset = record.Session.Offset;
                                        record.Extended.Scale = record.Session.Scale;
                                    }
                                    else
                                    {
                                        if (state == SettingsManager.ItemState.On) { break; }
                                        SaveUndoState();
                                        record.Extended = null;
                                    }
                                    RefreshPlayback();
                                    break;
                                case SettingsManager.SettingKey.previewPosType:
                                    // The state is stored on the Extended section's Binding
                                    // directly, with no undo call and no redraw.
                                    record.Extended.Binding = state;
                                    break;
                                case SettingsManager.SettingKey.expdCompSel:
                                    if (CurrentMode == PanelState.ConfigEditor || (ActiveMode == EditState.ConfigType && CurrentMode == PanelState.ToggleEditor && anchor.Extended != null && anchor.Extended.CurrentSample != null))
                                    {
                                        ApplySessionState(record.Level, record.Extended, anchor.Extended, state);
                                    }
                                    else
                                    {
                                        ApplySessionState(record.Level, record.Extended, anchor.Session, state);
                                    }
                                    break;
                                case SettingsManager.SettingKey.selftimerMode:
                                    // On sets CacheLimit to 0 and every other state sets 0xffff;
                                    // nothing is redrawn.
                                    if (state == SettingsManager.ItemState.On) { SettingsManager.CacheLimit = 0; }
                                    else { SettingsManager.CacheLimit = 0xffff; }
                                    break;
                                case SettingsManager.SettingKey.snapVC:
                                    // Same pattern as the previous row: On gives DisplayDensity 0,
                                    // and every other state gives 0xffff.
                                    if (state == SettingsManager.ItemState.On) { SettingsManager.DisplayDensity = 0; }
                                    else { SettingsManager.DisplayDensity = 0xffff; }
                                    break;
                                case SettingsManager.SettingKey.dispCompOptVal:
                                case SettingsManager.SettingKey.expCompOptVal:
                                    ApplyItemState(keyIndex, state);
                                    // Both compare options edit the record, but only the display
                                    // one also reconciles the pattern and shows the skin
                                    // entries again.
                                    if (item.Category == SettingsManager.SettingKey.dispCompOptVal)
                                    {
                                        EntryStore.Reconcile(CurrentPattern); ShowSkinEntries();
                                    }
                                    break;
                                case SettingsManager.SettingKey.rawDeveloping:
                                    // ApplyFlag writes the state into record.Source and redraws
                                    // only when Source actually changes.
                                    ApplyFlag(record, state);
                                    break;
                                default:
                                    // A category with no case of its own stores the state in
                                    // ItemStates, indexed by the Category's integer value.
                                    SettingsManager.ItemStates[(int)item.Category] = state;
                                    break;
                            }
                            // The session leaves dragging mode only when a row was selected; the
                            // drag offsets and selection below are cleared either way.
                            CurrentSession.Mode = BoardMode.none;
                        }
                        dragDelta = 0;
                        dragOrigin = 0;
                        // With selectedIndex at -1, a later drag or tap needs a new selection
                        // before it acts on a row.
                        selectedIndex = -1;
                        RedrawBoard();
                        break;
                    case BoardMode.none:
                        // A tap counts only when the session marks it as one and the pointer did
                        // not move at all; travel of even one pixel sends the release to the
                        // scrolling branch.
                        if (CurrentSession.IsTap && deltaX == 0 && deltaY == 0)
                        {
                            // The vertical delta and momentum are cleared so the board does not
                            // keep moving after the tap.
                            CurrentSession.DeltaY = 0;
                            CurrentSession.ResetMomentum();
                            // Input and config modes open an editor for the tapped settings row,
                            // and ParametersConfigType edits a field of the current column.
                            switch (ActiveMode)
                            {
                                case EditState.InputType:
                                case EditState.ConfigType:
                                    switch (item.Category)
                                    {
                                        case SettingsManager.SettingKey.diskIndex:
                                            // The state at index 29 decides which dialog picks the
                                            // value at index 30: On opens a file dialog and any
                                            // other state opens a DocumentDialog. Both start from
                                            // the stored file name, and on OK both store the
                                            // chosen path and show it as the row's name.
                                            if (SettingsManager.ItemStates[29] == SettingsManager.ItemState.On)
                                            {
                                                using (OpenFileDialog fileDialog = new OpenFileDialog())
                                                {
                                                    fileDialog.Filter = Resources2.StringTable.Text2(25300);
                                                    fileDialog.InitialDirectory = SettingsLoader.SupportEmail + Resources2.StringTable.Text2(25322);
                                                    fileDialog.FileName = Path.GetFileName(SettingsManager.ItemValues[30]);
                                                    if (fileDialog.ShowDialog() == DialogResult.OK)
                                                    {
                                                        SettingsManager.ItemValues[30] = fileDialog.FileName;
                                                        item.Names[0] = SettingsManager.ItemValues[30];
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                using (DocumentDialog documentDialog = new DocumentDialog())
                                                {
                                                    documentDialog.Title = SettingsLoader.HelpUrl;
                                                    documentDialog.InitialDirectory = SettingsLoader.SupportEmail + Resources2.StringTable.Text2(25348);
                                                    documentDialog.FileName = Path.GetFileName(SettingsManager.ItemValues[30]);
                                                    if (documentDialog.ShowDialog() == DialogResult.OK)
                                                    {
                                                        SettingsManager.ItemValues[30] = documentDialog.FileName;
                                                        item.Names[0] = SettingsManager.ItemValues[30];
                                                    }
                                                }
                                            }
                                            break;
                                        case SettingsManager.SettingKey.pdsIndex:
                                            // On OK the chosen folder plus a string-table suffix
                                            // is stored at index 31 and shown on the row;
                                            // cancelling keeps the old value.
                                            using (FolderDialog folderDialog = new FolderDialog())
                                            {
                                                folderDialog.Description = SettingsLoader.ContactPhone;
                                                folderDialog.SelectedPath = SettingsManager.ItemValues[31];
                                                folderDialog.ShowNewFolderButton = true;
                                                if (folderDialog.ShowDialog() == DialogResult.OK)
                                                {
                                                    SettingsManager.ItemValues[31] = folderDialog.SelectedPath + Resources2.StringTable.Text2(25374);
                                                    item.Names[0] = SettingsManager.ItemValues[31];
                                                }
                                            }
                                            break;
                                        case SettingsManager.SettingKey.sortedFile:
                                        case SettingsManager.SettingKey.sortedDir:
                                            // The file row and folder row of a pair share one
                                            // ShowFileDialog call, whose two ref slots (33 and 34
                                            // here) both take the new values on OK. The rows below
                                            // follow the same pattern with their own slot pairs.
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[33], ref SettingsManager.ItemValues[34], SettingsLoader.MenuLabel, SettingsLoader.RoleName);
                                            break;
                                        case SettingsManager.SettingKey.imageTableFile:
                                        case SettingsManager.SettingKey.imageTableDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[36], ref SettingsManager.ItemValues[37], SettingsLoader.StatusText, SettingsLoader.PermissionName);
                                            break;
                                        case SettingsManager.SettingKey.parametorFile:
                                        case SettingsManager.SettingKey.parametorDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[39], ref SettingsManager.ItemValues[40], SettingsLoader.ImagePath, SettingsLoader.ApproverName);
                                            break;
                                        case SettingsManager.SettingKey.paramFile:
                                            // Text rows are edited through SetStringValue straight
                                            // into their settings slot; a cancelled edit leaves
                                            // the slot unchanged.
                                            SetStringValue(record, item, ref SettingsManager.ItemValues[42]);
                                            break;
                                        case SettingsManager.SettingKey.kadinstanceFile:
                                        case SettingsManager.SettingKey.kadinstanceDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[44], ref SettingsManager.ItemValues[45], SettingsLoader.ShortcutKey, SettingsLoader.ReleaseTag);
                                            break;
                                        case SettingsManager.SettingKey.ocparamFile:
                                            SetStringValue(record, item, ref SettingsManager.ItemValues[47]);
                                            break;
                                        case SettingsManager.SettingKey.layoutFile:
                                        case SettingsManager.SettingKey.layoutDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[49], ref SettingsManager.ItemValues[50], SettingsLoader.ToolTipText, SettingsLoader.BuildNumber);
                                            break;
                                        case SettingsManager.SettingKey.layoutparamFile:
                                            SetStringValue(record, item, ref SettingsManager.ItemValues[52]);
                                            break;
                                        case SettingsManager.SettingKey.imageFile:
                                        case SettingsManager.SettingKey.imageDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[54], ref SettingsManager.ItemValues[55], SettingsLoader.IconName, SettingsLoader.AccessLevel);
                                            break;
                                        case SettingsManager.SettingKey.fileFile:
                                        case SettingsManager.SettingKey.fileDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[57], ref SettingsManager.ItemValues[58], SettingsLoader.ViewMode, SettingsLoader.OwnerName);
                                            break;
                                        case SettingsManager.SettingKey.genericFile:
                                        case SettingsManager.SettingKey.genericDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[60], ref SettingsManager.ItemValues[61], SettingsLoader.FilterMode, SettingsLoader.ModifierName);
                                            break;
                                        case SettingsManager.SettingKey.allFile:
                                        case SettingsManager.SettingKey.allDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[63], ref SettingsManager.ItemValues[64], SettingsLoader.FontFamily, SettingsLoader.CreatorName);
                                            break;
                                        case SettingsManager.SettingKey.modelFile:
                                        case SettingsManager.SettingKey.modelDir:
                                            ShowFileDialog(keyIndex, ref SettingsManager.ItemValues[66], ref SettingsManager.ItemValues[67], SettingsLoader.ColorScheme, SettingsLoader.ReviewerName);
                                            break;
                                        case SettingsManager.SettingKey.previewPosX:
                                            // Numeric rows edit a field of the record's Session in
                                            // place through ref, so the record changes as soon as
                                            // a number is accepted.
                                            SetDoubleValue(record, item, ref record.Session.Offset);
                                            break;
                                        case SettingsManager.SettingKey.previewPosY:
                                            SetDoubleValue(record, item, ref record.Session.Scale);
                                            break;
                                        case SettingsManager.SettingKey.dispButtons:
                                            // The duration row is entered in seconds through
                                            // SetDurationValue, while minimum and maximum are
                                            // plain numbers.
                                            SetDurationValue(record, item, ref record.Session.CurrentSample.Duration);
                                            break;
                                        case SettingsManager.SettingKey.dispPIOButton:
                                            SetDoubleValue(record, item, ref record.Session.CurrentSample.Minimum);
                                            break;
                                        case SettingsManager.SettingKey.dispAeb:
                                            SetDoubleValue(record, item, ref record.Session.CurrentSample.Maximum);
                                            break;
                                        case SettingsManager.SettingKey.finderSize:
                                            // The Window section's start and end are entered as
                                            // time text through SetDurationFromText; its other
                                            // fields are numbers or seconds.
                                            SetDurationFromText(record, item, ref record.Window.StartTime);
                                            break;
                                        case SettingsManager.SettingKey.finderPos:
                                            SetDurationFromText(record, item, ref record.Window.EndTime);
                                            break;
                                        case SettingsManager.SettingKey.focalX:
                                            SetDoubleValue(record, item, ref record.Window.Offset);
                                            break;
                                        case SettingsManager.SettingKey.focalY:
                                            SetDoubleValue(record, item, ref record.Window.Scale);
                                            break;
                                        case SettingsManager.SettingKey.meterAF:
                                            SetDoubleValue(record, item, ref record.Window.CurrentSample.Minimum);
                                            break;
                                        case SettingsManager.SettingKey.meterEF:
                                            SetDoubleValue(record, item, ref record.Window.CurrentSample.Maximum);
                                            break;
                                        case SettingsManager.SettingKey.afInput:
                                            SetDurationValue(record, item, ref record.Window.CurrentSample.Duration);
                                            break;
                                        case SettingsManager.SettingKey.expdPosX:
                                            // The Extended section's offset, scale and sample
                                            // fields are edited the same way as the Session's.
                                            SetDoubleValue(record, item, ref record.Extended.Offset);
                                            break;
                                        case SettingsManager.SettingKey.expdPosY:
                                            SetDoubleValue(record, item, ref record.Extended.Scale);
                                            break;
                                        case SettingsManager.SettingKey.excpExpd:
                                            SetDoubleValue(record, item, ref record.Extended.CurrentSample.Minimum);
                                            break;
                                        case SettingsManager.SettingKey.expdMeter:
                                            SetDoubleValue(record, item, ref record.Extended.CurrentSample.Maximum);
                                            break;
                                        case SettingsManager.SettingKey.avCompDSPValSel:
                                            SetDurationValue(record, item, ref record.Extended.CurrentSample.Duration);
                                            break;
                                        case SettingsManager.SettingKey.dispsnapCount:
                                            // This row's Timestamp is 1-based, so a Timestamp of 4
                                            // edits configuration.Entries[3].
                                            int entryIndex = (int)item.Timestamp - 1;
                                            string entryText, defaultText = NewEntryText();
                                            // When the clipboard holds text, a Yes/No box offers
                                            // it, and Yes stores that text. No, or an empty
                                            // clipboard, opens the text editor on the entry's
                                            // current text.
                                            if (CanOfferDefaultEntry() && MessageBox.Show(string.Format(SettingsLoader.CapacityValue, Resources2.StringTable.Text2(25380), defaultText), Resources2.StringTable.Text2(25388), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                                            {
                                                entryText = defaultText;
                                            }
                                            else
                                            {
                                                entryText = configuration.Entries[entryIndex];
                                                SetStringValue(record, item, ref entryText);
                                            }
                                            // The entry is written back and the plan is shown
                                            // again even when the editor was cancelled; in that
                                            // case entryText still holds the old text.
                                            configuration.Entries[entryIndex] = entryText; ShowPlan();
                                            break;
                                        case SettingsManager.SettingKey.settingName:
                                            SetStringValue(record, item, ref record.Label);
                                            break;
                                        case SettingsManager.SettingKey.auxiliaryDirection:
                                        case SettingsManager.SettingKey.meterAbbrOnOff:
                                        case SettingsManager.SettingKey.dispSS:
                                        case SettingsManager.SettingKey.dispAv:
                                            // In input mode these rows navigate. The list editor
                                            // saves mainScrollPosition and loads the pattern, and
                                            // the toggle editor saves scrollPositions[0] and loads
                                            // the plan. The pattern editor saves
                                            // scrollPositions[1] and loads one record, and each
                                            // panel resets the session before showing its view.
                                            if (ActiveMode == EditState.InputType)
                                            {
                                                switch (CurrentMode)
                                                {
                                                    case PanelState.ListEditor:
                                                        mainScrollPosition = CurrentSession.ScrollPosition;
                                                        CurrentSession.Reset();
                                                        CurrentPattern = EntryStore.LoadStore();
                                                        ShowPattern();
                                                        break;
                                                    case PanelState.ToggleEditor:
                                                        scrollPositions[0] = CurrentSession.ScrollPosition;
                                                        CurrentSession.Reset();
                                                        configuration = LoadConfiguration();
                                                        ShowPlan();
                                                        break;
                                                    case PanelState.PattenEditor:
                                                        scrollPositions[1] = CurrentSession.ScrollPosition;
                                                        CurrentSession.Reset();
                                                        // The chosen row's Timestamp becomes the record number
                                                        // and picks the pattern entry to show; the
                                                        // summary-level entry becomes the new anchor.
                                                        planRecordNumber = (int)item.Timestamp;
                                                        currentRecord = EntryStore.LoadRecord(CurrentPattern, planRecordNumber, true);
                                                        anchorCell = EntryStore.FindByKind(CurrentPattern, Record.PriorityLevel.Summary);
                                                        ShowRecord(currentRecord);
                                                        break;
                                                }
                                                // Every input-mode tap on these rows ends with the
                                                // status bar and board redrawn, including panels
                                                // that have no case above.
                                                PaintStatusBar(ActionKind.Refresh);
                                                RedrawBoard();
                                            }
                                            else if (item.Timestamp >= firstEntryRow)
                                            {
                                                // Outside input mode, rows whose Timestamp is at
                                                // least firstEntryRow are switched Off through
                                                // ApplyItemState, and earlier rows are left alone.
                                                ApplyItemState(keyIndex, SettingsManager.ItemState.Off);
                                            }
                                            break;
                                    }
                                    break;
                                case EditState.ParametersConfigType:
                                    // The column at CurrentEntryIndex receives the edits made in
                                    // the parameters view.
                                    var callRecord = Columns[CurrentEntryIndex];
                                    // Parameter rows are offset by two: a Timestamp of 5 uses
                                    // Entries[3]. When the pattern has too few entries, record
                                    // keeps the value chosen earlier.
                                    if (CurrentPattern.Entries.Count > item.Timestamp - 2)
                                    {
                                        record = CurrentPattern.Entries[(int)item.Timestamp - 2];
                                    }
                                    switch (item.Category)
                                    {
                                        case SettingsManager.SettingKey.startSassistRemocon: SetDoubleValueFormatted(record, item, ref callRecord.Charge, Resources2.StringTable.Text2(25406)); break;
                                        case SettingsManager.SettingKey.dateTime: SetDurationFromText(record, item, ref callRecord.Duration); break;
                                        // The slot arrays are indexed by the record's Level, so
                                        // each level keeps its own peak, off-peak and weekend
                                        // time.
                                        case SettingsManager.SettingKey.av: SetDurationFromText(record, item, ref callRecord.PeakSlots[(int)record.Level]); break;
                                        case SettingsManager.SettingKey.shootingMeasure: SetDurationFromText(record, item, ref callRecord.OffPeakSlots[(int)record.Level]); break;
                                        case SettingsManager.SettingKey.finderInfoShootingIso: SetDurationFromText(record, item, ref callRecord.WeekendSlots[(int)record.Level]); break;
                                    }
                                    break;
                            }
                            // For every category except dispAv, ResetItems(true) ends the
                            // selection and shows the session again.
                            if (item.Category != SettingsManager.SettingKey.dispAv)
                            { ResetItems(true); }
                        }
                        else
                        {
                            // Not a tap: the vertical delta and momentum are cleared first, and
                            // are set again below only when scrolling should continue.
                            CurrentSession.DeltaY = 0;
                            CurrentSession.ResetMomentum();
                            // In the parameters view a mostly horizontal move pages between
                            // columns. Positive deltaX goes to the next column and negative deltaX
                            // to the previous one, clamped to 0 through Columns.Count - 1; with 3
                            // columns at index 2, another right move stays at 2.
                            if (ActiveMode == EditState.ParametersConfigType && absX > absY)
                            {
                                if (deltaX > 0)
                                {
                                    CurrentEntryIndex++;
                                    if (CurrentEntryIndex >= Columns.Count)
                                    {
                                        CurrentEntryIndex--;
                                    }
                                }
                                else if (deltaX < 0)
                                {
                                    CurrentEntryIndex--;
                                    if (CurrentEntryIndex < 0)
                                    {
                                        CurrentEntryIndex = 0;
                                    }
                                }
                                // After a column move the entry, status bar and board are all
                                // redrawn, even when clamping left the index unchanged.
                                ShowCurrentEntry(); PaintStatusBar(ActionKind.Refresh); RedrawBoard();
                            }
                            else if (absY > 0)
                            {
                                // A vertical move puts its delta back on the session and starts
                                // the animation worker with it.
                                CurrentSession.DeltaY = deltaY;
                                RunAnimationWorker(true);
                            }
                            else
                            {
                                CurrentSession.DeltaY = 0;
                                // With no movement at all, Settle runs, and the animation worker
                                // starts only if momentum is left afterwards.
                                CurrentSession.Settle();
                                if (CurrentSession.Momentum != 0)
                                {
                                    RunAnimationWorker(true);
                                }
                            }
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Sets the record's Source to the state and shows it again. An unchanged Source returns
        /// before the undo call and the redraw.
        /// </summary>
        private static void ApplyFlag(object target, SettingsManager.ItemState state)
        {
            var record = (Record)target;
            if (record.Source == state)
            {
                return;
            }
            SaveUndoState();
            record.Source = state;
            // Input mode redraws the record in the config editor and the whole pattern anywhere
            // else; other modes show the record under entryRecordNumber.
            switch (ActiveMode)
            {
                case EditState.InputType:
                    if (CurrentMode == PanelState.ConfigEditor)
                    {
                        ShowRecord(record);
                    }
                    else
                    {
                        ShowPattern();
                    }
                    break;
                default:
                    ShowEntryRecord(record, entryRecordNumber);
                    break;
            }
        }
        /// <summary>
        /// Leaves drag mode, clears both drag offsets and redraws; unlike the dragging branch of
        /// HandleMouseUp, it leaves selectedIndex as it is.
        /// </summary>
        private static void ResetDragState()
        {
            CurrentSession.Mode = BoardMode.none;
            dragDelta = 0;
            dragOrigin = 0;
            RedrawBoard();
        }
        /// <summary>
        /// While the pointer is pressed, this either feeds pointer tracking in none mode or updates
        /// the toggle drag offset in dragging mode; other modes ignore moves.
        /// </summary>
        private void HandleMouseMove(object sender, MouseEventArgs e)
        {
            lock (syncRoot)
            {
                if (!IsPressed)
                {
                    return;
                }
                var mode = CurrentSession.Mode;
                switch (mode)
                {
                    case BoardMode.none:
                        CurrentSession.TrackPointer(e.X, e.Y);
                        break;
                    case BoardMode.dragging:
                        // A drag move without a selected row is ignored.
                        if (selectedIndex < 0)
                        {
                            return;
                        }
                        // dragDelta is measured from dragOrigin and clamped to plus or minus span;
                        // with span 80, a move 120 past the origin gives 80.
                        dragDelta = e.X - dragOrigin;
                        var span = currentPosition.Width - startPosition.Width;
                        if (dragDelta > span) { dragDelta = span; }
                        else if (dragDelta < -span) { dragDelta = -span; }
                        var keyIndex = (int)Board.Items[selectedIndex].SortKey;
                        // A row at Depth 1 can only slide to negative offsets and any other row
                        // only to positive ones, so a move the wrong way holds the offset at 0.
                        if (Board.Items[keyIndex].Depth == 1)
                        {
                            if (dragDelta > 0)
                            {
                                dragDelta = 0;
                            }
                        }
                        else
                        {
                            if (dragDelta < 0)
                            {
                                dragDelta = 0;
                            }
                        }
                        // The group is drawn again on every move so the row follows the finger.
                        DrawGroup(keyIndex);
                        break;
                }
            }
        }
        /// <summary>
        /// Shows currentRecord again in the view for the current mode: the record itself in the
        /// input-mode config editor, the whole pattern elsewhere in input mode, and the entry
        /// record under entryRecordNumber in other modes.
        /// </summary>
        private static void RefreshPlayback()
        {
            switch (ActiveMode)
            {
                case EditState.InputType:
                    if (CurrentMode == PanelState.ConfigEditor)
                    {
                        ShowRecord(currentRecord);
                    }
                    else
                    {
                        ShowPattern();
                    }
                    break;
                default:
                    ShowEntryRecord(currentRecord, entryRecordNumber);
                    break;
            }
        }
        /// <summary>
        /// Up and Down scroll the board by 100 while no gesture is active; every other key is
        /// ignored.
        /// </summary>
        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            lock (syncRoot)
            {
                var key = e.KeyCode;
                var step = 0;
                switch (key)
                {
                    case Keys.Up:
                        if (CurrentSession.Mode != BoardMode.none)
                        {
                            return;
                        }
                        // Up adds 100 but stops at MaxScroll: at 950 with MaxScroll 1000, the step
                        // becomes 50.
                        step = 100;
                        if (CurrentSession.ScrollPosition + step > CurrentSession.MaxScroll)
                        {
                            step = CurrentSession.MaxScroll - CurrentSession.ScrollPosition;
                        }
                        CurrentSession.ScrollBy(step);
                        // elapsedTicks is reset, as after a horizontal drag release, so timing
                        // starts again from this scroll.
                        elapsedTicks = 0;
                        RedrawBoard();
                        break;
                    case Keys.Down:
                        if (CurrentSession.Mode != BoardMode.none)
                        {
                            return;
                        }
                        // Down subtracts 100 but stops at MinScroll: at 30 with MinScroll 0, the
                        // step becomes -30.
                        step = -100;
                        if (CurrentSession.ScrollPosition + step < CurrentSession.MinScroll)
                        {
                            step = CurrentSession.MinScroll - CurrentSession.ScrollPosition;
                        }
                        CurrentSession.ScrollBy(step);
                        elapsedTicks = 0;
                        RedrawBoard();
                        break;
                }
            }
        }
        /// <summary>
        /// Copies files from one folder into another when their lowercased extension equals a
        /// string-table text. Both paths arrive as object and are cast to string, and if either
        /// folder is missing nothing is copied. Only the files directly in the source folder are
        /// read, not subfolders.
        /// </summary>
        private static void CopyFilesBetweenFolders(object sourcePath, object targetPath)
        {
            DirectoryInfo source;
            DirectoryInfo target;
            source = new DirectoryInfo((string)sourcePath);
            target = new DirectoryInfo((string)targetPath);
            if (!source.Exists || !target.Exists)
            {
                return;
            }
            var files = source.GetFiles();
            for (var index = 0; index < files.Length; index++)
            {
                var file = files[index];
                // The extension is lowercased before comparing, so names that differ only in case
                // still match.
                if (Path.GetExtension(file.Name).ToLower() != Resources2.StringTable.Text2(25412))
                {
                    continue;
                }
                try
                {
                    // The true argument overwrites a file of the same name in the target; a file
                    // whose copy throws is skipped and the loop moves on to the next one.
                    file.CopyTo(target.FullName + Resources2.StringTable.Text2(25424) + file.Name, true);
                }
                catch
                {
                }
            }
        }

        // Nothing in the program reads back a state kept before an edit, so there is nothing to keep.
        private static void SaveUndoState()
        {
        }
        /// <summary>
        /// On gives the section a sample of its own, a copy of the reference's or a new one; Off
        /// drops it, so the section uses the shared sample. The record is then shown again.
        /// </summary>
        private static void ApplySessionState(Record.PriorityLevel level, Session session, Session reference, SettingsManager.ItemState state)
        {
            // Returns before any change or redraw when the sample's presence already matches the
            // state: a session with a sample and On, or one without a sample and Off.
            if ((session.CurrentSample != null) == (state == SettingsManager.ItemState.On))
            {
                return;
            }
            // Off ends with the sample cleared. On starts from a new Sample and copies State,
            // Duration, Minimum and Maximum from the reference when it has a sample; otherwise the
            // new Sample keeps its defaults.
            session.CurrentSample = null;
            if (state == SettingsManager.ItemState.On)
            {
                session.CurrentSample = new Sample();
                if (reference != null && reference.CurrentSample != null)
                {
                    session.CurrentSample.State = reference.CurrentSample.State;
                    session.CurrentSample.Duration = reference.CurrentSample.Duration;
                    session.CurrentSample.Minimum = reference.CurrentSample.Minimum;
                    session.CurrentSample.Maximum = reference.CurrentSample.Maximum;
                }
            }
            RefreshPlayback();
        }
        /// <summary>
        /// Ends the selection; with true the rows are measured and drawn again.
        /// </summary>
        private static void ResetItems(bool redraw)
        {
            selectedIndex = -1;
            if (redraw)
            {
                ShowSession(CurrentSession, windowHandle);
            }
        }
        /// <summary>
        /// Chooses a program file for a file row and the folder row after it; a tap on the folder
        /// row opens the same dialog.
        /// </summary>
        private static void ShowFileDialog(int keyIndex, ref string file, ref string folder, string title, string text)
        {
            // The row before keyIndex decides the pair: unless it has Toggle status, keyIndex
            // steps back by one. The file name then goes to row keyIndex and the folder to row
            // keyIndex + 1.
            if (Board.Items[keyIndex - 1].Status != SortableRecord.RecordStatus.Toggle)
            {
                keyIndex--;
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = text;
                // The dialog opens in the stored folder with the stored file name and filters by
                // ExeFilter; cancelling changes neither the slots nor the rows.
                dialog.Filter = ExeFilter;
                dialog.InitialDirectory = folder;
                dialog.FileName = file;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // The chosen path is split in two: dir\tool.exe stores tool.exe as file and
                    // dir as folder, both in the ref slots and on the two rows.
                    Board.Items[keyIndex].Names[0] = file = Path.GetFileName(dialog.FileName);
                    Board.Items[keyIndex + 1].Names[0] = folder = Path.GetDirectoryName(dialog.FileName);
                }
            }
        }
        /// <summary>
        /// Asks for a new text for the row's value; null when the dialog is cancelled.
        /// </summary>
        private static string EditValue(SortableRecord item, string value)
        {
            // The dialog is disposed on both returns, including the null returned on cancel.
            using (SettingsDialog dialog = new SettingsDialog(SettingsLoader.LogFileName))
            {
                SetControlText(dialog.HeadingLabel, item.Label);
                SetControlText(dialog.InputBox, value);
                if (ShowDialogFor(dialog) == DialogResult.OK)
                {
                    return GetControlText(dialog.InputBox);
                }
                return null;
            }
        }
        private static void SetStringValue(Record record, SortableRecord item, ref string value)
        {
            // A cancelled dialog gives null and leaves both value and the row's name unchanged;
            // any accepted text, even an empty one, replaces both.
            string text = EditValue(item, value);
            if (text != null)
            {
                item.Names[0] = value = text;
            }
        }
        private static void SetDoubleValue(Record record, SortableRecord item, ref double value)
        {
            // A null format gives the default number text, both in the dialog and on the row.
            SetDoubleValueFormatted(record, item, ref value, null);
        }
        // Text that is not a number leaves the value as it was.
        private static void SetDoubleValueFormatted(Record record, SortableRecord item, ref double value, string format)
        {
            double number;
            // The value is shown with the format and the reply parsed back. A cancel gives null,
            // which TryParse rejects, so the value stays. The row shows the parsed number with the
            // same format, so 1.5 with format F2 reads 1.50.
            if (double.TryParse(EditValue(item, value.ToString(format)), out number))
            {
                value = number;
                item.Names[0] = number.ToString(format);
            }
        }
        // The duration is entered in seconds.
        private static void SetDurationValue(Record record, SortableRecord item, ref TimeSpan value)
        {
            double seconds;
            // The value is shown as total seconds, so ninety seconds shows as 90, and entering 2.5
            // stores two and a half seconds; text that is not a number keeps the old value.
            if (double.TryParse(EditValue(item, value.TotalSeconds.ToString()), out seconds))
            {
                value = TimeSpan.FromSeconds(seconds);
                item.Names[0] = seconds.ToString();
            }
        }
        // The time is entered as hours:minutes:seconds.
        private static void SetDurationFromText(Record record, SortableRecord item, ref TimeSpan value)
        {
            TimeSpan time;
            // The value is shown in TimeSpan's own text form, so 00:01:30 stores ninety seconds;
            // unparsable text or a cancel keeps the old value.
            if (TimeSpan.TryParse(EditValue(item, value.ToString()), out time))
            {
                value = time;
                item.Names[0] = time.ToString();
            }
        }
        // A text on the clipboard is offered as the new plan text.
        private static bool CanOfferDefaultEntry()
        {
            return Clipboard.ContainsText();
        }
        private static string NewEntryText()
        {
            // Gives the clipboard text, which the dispsnapCount row offers as the new entry.
            return Clipboard.GetText();
        }
        /// <summary>
        /// Builds a new PlanStore, trims it to SettingsManager.IndexLimit and returns it; the
        /// toggle editor's navigation puts the result into configuration.
        /// </summary>
        private static PlanStore LoadConfiguration()
        {
            PlanStore store = new PlanStore();
            TrimPlan(store, SettingsManager.IndexLimit);
            return store;
        }
    }
}
