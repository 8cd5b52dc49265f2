using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Dialogs
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Handles a chosen state or text edit on a settings row. It finds the first row of the
        /// row's entry, works out which value slot of that entry the row at index is, and then does
        /// one of three things: stores the state, edits a text field in a modal dialog, or opens
        /// the entry's record screen.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyItemState(int index, SettingsManager.ItemState state)
        {
            // Walks backward to the start of the entry. Each pass jumps to the current row's
            // SortKey. While that row has the same Timestamp as the row at index, the walk steps
            // one row above it. At the first row with another Timestamp, first moves one row down
            // and the walk ends.
            int first = index;
            while (first >= 0)
            {
                first = (int)Board.Items[first].SortKey;
                if (Board.Items[first].Timestamp != Board.Items[index].Timestamp)
                {
                    first++;
                    break;
                }
                first--;
            }

            // position starts at -1 and counts only value rows from first through index, skipping
            // Title, Option, Checked, Caption and Spacer rows. It ends as the zero-based slot of
            // the row at index within its entry; for example, statuses Title, value, value from
            // first to index give position 1, the environment text.
            int position = -1;
            for (int i = first; i <= index; i++)
            {
                switch (Board.Items[i].Status)
                {
                    case SortableRecord.RecordStatus.Title:
                    case SortableRecord.RecordStatus.Option:
                    case SortableRecord.RecordStatus.Checked:
                    case SortableRecord.RecordStatus.Caption:
                    case SortableRecord.RecordStatus.Spacer:
                        break;
                    default:
                        position++;
                        break;
                }
            }

            // Timestamp minus firstEntryRow gives the index into SettingsManager.Entries; for example
            // Timestamp 12 with firstEntryRow 10 selects entry 2.
            int entry = (int)(Board.Items[index].Timestamp - firstEntryRow);
            // Slots 0 and 2 store the passed state directly. Slots 1, 3 and 4 open a text dialog,
            // and slot 5 opens the entry's record screen. Any other position changes nothing.
            switch (position)
            {
                case 0:
                    SettingsManager.Entries[entry].State = state;
                    break;
                case 1:
                    {
                        // The heading joins EnvironmentName, a string-table text and the label of
                        // row first, and the input box starts with the entry's current text. On OK
                        // the typed text goes both to the entry and to Names[0], which
                        // DrawItemText shows for non-Selection rows. The finally block disposes
                        // the dialog even if showing it throws.
                        SettingsDialog dialog = new SettingsDialog(SettingsLoader.LogFileName);
                        try
                        {
                            SetControlText(dialog.HeadingLabel, CombineText(SettingsLoader.EnvironmentName, Resources2.StringTable.Text2(25798), Board.Items[first].Label));
                            SetControlText(dialog.BodyLabel, "");
                            SetControlText(dialog.InputBox, SettingsManager.Entries[entry].EnvironmentValue);
                            // Environment text is typed in the Hiragana conversion mode, while
                            // region and country text below use Alphanumeric.
                            dialog.ConversionMode = SettingsDialog.ImeConversionMode.Hiragana;
                            if (ShowDialogFor(dialog) == DialogResult.OK)
                            {
                                SettingsManager.Entries[entry].EnvironmentValue = GetControlText(dialog.InputBox);
                                Board.Items[index].Names[0] = SettingsManager.Entries[entry].EnvironmentValue;
                            }
                            CloseForm(dialog);
                        }
                        finally
                        {
                            if (dialog != null)
                            {
                                DisposeObject(dialog);
                            }
                        }
                        break;
                    }
                case 2:
                    SettingsManager.Entries[entry].AlternateState = state;
                    break;
                case 3:
                    {
                        SettingsDialog dialog = new SettingsDialog(SettingsLoader.LogFileName);
                        try
                        {
                            // Same flow as the environment dialog, but it reads and writes
                            // RegionValue and uses the region heading.
                            SetControlText(dialog.HeadingLabel, CombineText(SettingsLoader.RegionName, Resources2.StringTable.Text2(25806), Board.Items[first].Label));
                            SetControlText(dialog.BodyLabel, "");
                            SetControlText(dialog.InputBox, SettingsManager.Entries[entry].RegionValue);
                            dialog.ConversionMode = SettingsDialog.ImeConversionMode.Alphanumeric;
                            if (ShowDialogFor(dialog) == DialogResult.OK)
                            {
                                SettingsManager.Entries[entry].RegionValue = GetControlText(dialog.InputBox);
                                Board.Items[index].Names[0] = SettingsManager.Entries[entry].RegionValue;
                            }
                            CloseForm(dialog);
                        }
                        finally
                        {
                            if (dialog != null)
                            {
                                DisposeObject(dialog);
                            }
                        }
                        break;
                    }
                case 4:
                    {
                        SettingsDialog dialog = new SettingsDialog(SettingsLoader.LogFileName);
                        try
                        {
                            // Same flow again, for CountryValue with the country heading.
                            SetControlText(dialog.HeadingLabel, CombineText(SettingsLoader.CountryName, Resources2.StringTable.Text2(25814), Board.Items[first].Label));
                            SetControlText(dialog.BodyLabel, "");
                            SetControlText(dialog.InputBox, SettingsManager.Entries[entry].CountryValue);
                            dialog.ConversionMode = SettingsDialog.ImeConversionMode.Alphanumeric;
                            if (ShowDialogFor(dialog) == DialogResult.OK)
                            {
                                SettingsManager.Entries[entry].CountryValue = GetControlText(dialog.InputBox);
                                Board.Items[index].Names[0] = SettingsManager.Entries[entry].CountryValue;
                            }
                            CloseForm(dialog);
                        }
                        finally
                        {
                            if (dialog != null)
                            {
                                DisposeObject(dialog);
                            }
                        }
                        break;
                    }
                case 5:
                    // The record is loaded with the index one past the settings entry. The current
                    // scroll position is saved in mainScrollPosition before CurrentSession.Reset
                    // is called.
                    entry++;
                    mainScrollPosition = CurrentSession.ScrollPosition;
                    CurrentSession.Reset();
                    // currentRecord becomes the chosen entry and anchorCell the pattern's Summary
                    // entry; ApplySetting later uses both as target and owner of linked samples.
                    currentRecord = EntryStore.LoadRecord(CurrentPattern, entry, true);
                    anchorCell = EntryStore.FindByKind(CurrentPattern, Record.PriorityLevel.Summary);
                    ShowEntryRecord(currentRecord, entry);
                    PaintStatusBar(ActionKind.Refresh);
                    UpdateLayout();
                    break;
            }
        }

        /// <summary>
        /// Makes the group of rows whose SortKey equals index visible, starting at index itself,
        /// but hides that group's Option and Checked rows. Calling it again gives the same result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateGroupVisibility(int index)
        {
            int i = index;
            // The loop stops at the first row whose SortKey is not index, or at the end of the
            // list, so the group has to be contiguous and start at index.
            while (i < Board.Items.Count && Board.Items[i].SortKey == index)
            {
                switch (Board.Items[i].Status)
                {
                    case SortableRecord.RecordStatus.Option:
                    case SortableRecord.RecordStatus.Checked:
                        Board.Items[i].IsHidden = true;
                        break;
                    default:
                        Board.Items[i].IsHidden = false;
                        break;
                }
                i++;
            }
        }

        /// <summary>
        /// Draws a row's current text at (x, y) with ValueFont in the active style's colour.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawItemText(nint hdc, int index, int depth, int x, int y, SortableRecord.RecordStatus status)
        {
            string text;
            // Selection rows keep one name per choice and show the one at Depth. Other rows show
            // the single text in Names[0], which AdvanceItemValue and ApplyItemState rewrite.
            if (status != SortableRecord.RecordStatus.Selection)
            {
                text = Board.Items[index].Names[0];
            }
            else
            {
                text = Board.Items[index].Names[Board.Items[index].Depth];
            }
            NativeGdi.SelectObject(hdc, ValueFont);
            // Alignment 6 is TA_CENTER with TA_TOP, so x is the horizontal centre of the text and
            // y its top. AdvanceItemValue passes the middle of each tile for this reason.
            NativeGdi.SetTextAlign(hdc, 6);
            NativeGdi.SetTextColor(hdc, activeStyle.Value);
            NativeGdi.ExtTextOut(hdc, x, y, 4u, IntPtr.Zero, text, GetTextLength(text), IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HideInputPanelButton()
        {
            // Flag 8u of SHFullScreen (SHFS_HIDESIPBUTTON) hides the input panel button.
            NativeGdi.SHFullScreen(ContextHandle, 8u);
        }

        /// <summary>
        /// Writes the value chosen on a settings row back to SettingsManager, to the pattern, or to
        /// one of its entry records, choosing the destination by item.Category.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplySetting(int index, bool apply)
        {
            // item.Depth carries the chosen value and is cast to the setting's enum or integer
            // type. For example, Depth 2 on a DisplayMode row sets DisplayMode to the enum member
            // whose value is 2.
            SortableRecord item = Board.Items[index];
            Record owner;
            Record target;
            // Current-entry mode, or no edit mode with the panel Linked, makes sample links use
            // anchorCell and currentRecord in place of the pattern's own entries.
            bool useCurrent = (ActiveMode == EditState.None && CurrentMode == PanelState.Linked) || ActiveMode == EditState.Current;
            switch (item.Category)
            {
                case SettingsManager.SettingKey.ServiceMode:
                    SettingsManager.ServiceMode = (SettingsManager.ServiceMode2)item.Depth;
                    break;
                case SettingsManager.SettingKey.DisplayMode:
                    SettingsManager.DisplayMode = (SettingsManager.DisplayMode2)item.Depth;
                    break;
                case SettingsManager.SettingKey.LayoutStyle:
                    SettingsManager.LayoutStyle = (SettingsManager.LayoutStyle2)item.Depth;
                    break;
                case SettingsManager.SettingKey.TransparencyLevel:
                    SettingsManager.TransparencyLevel = (SettingsManager.TransparencyLevel2)item.Depth;
                    break;
                case SettingsManager.SettingKey.ThemeStyle:
                    SettingsManager.ThemeStyle = (SettingsManager.ThemeStyle2)item.Depth;
                    break;
                case SettingsManager.SettingKey.ScreenWidth:
                    SettingsManager.ScreenWidth = (ushort)item.Depth;
                    // Screen width is the only setting in this switch that also calls ApplyScale
                    // straight away.
                    ApplyScale(0);
                    break;
                case SettingsManager.SettingKey.ScreenHeight:
                    SettingsManager.ScreenHeight = item.Depth;
                    break;
                case SettingsManager.SettingKey.OrientationMode:
                    SettingsManager.OrientationMode = (SettingsManager.OrientationMode2)item.Depth;
                    break;
                case SettingsManager.SettingKey.ShortcutMode:
                    SettingsManager.ShortcutMode = (SettingsManager.ShortcutMode2)item.Depth;
                    break;
                case SettingsManager.SettingKey.EntryCount:
                    SettingsManager.EntryCount = (ushort)item.Depth;
                    break;
                case SettingsManager.SettingKey.IndexLimit:
                    SettingsManager.IndexLimit = (ushort)item.Depth;
                    break;
                case SettingsManager.SettingKey.BrightnessLevel:
                    SettingsManager.BrightnessLevel = (SettingsManager.BrightnessLevel2)item.Depth;
                    break;
                case SettingsManager.SettingKey.BackgroundStyle:
                    SettingsManager.BackgroundStyle = (SettingsManager.BackgroundStyle2)item.Depth;
                    break;
                case SettingsManager.SettingKey.VibrateLevel:
                    SettingsManager.VibrateLevel = (byte)item.Depth;
                    break;
                case SettingsManager.SettingKey.PatternVersion:
                    CurrentPattern.Version = (byte)item.Depth;
                    break;
                case SettingsManager.SettingKey.Timeout:
                    // In EditState.None Timestamp counts from 1, so the pattern entry is Timestamp
                    // - 1, and the record screen (Linked) edits its record; any other mode besides
                    // Current leaves the timeout unchanged.
                    switch (ActiveMode)
                    {
                        case EditState.None:
                            (useCurrent ? currentRecord : CurrentPattern.Entries[(int)item.Timestamp - 1]).TimeoutSeconds = (ushort)item.Depth;
                            break;
                        case EditState.Current:
                            currentRecord.TimeoutSeconds = (ushort)item.Depth;
                            break;
                    }
                    break;
                case SettingsManager.SettingKey.SessionSample:
                    // Sample rows change only when apply is true, unlike the settings above, which
                    // are written regardless. The owner is the pattern's first entry, or
                    // anchorCell in current mode, and its Session group supplies the duration
                    // UpdateSampleState may copy. The target is the entry at Timestamp - 1, or
                    // currentRecord.
                    if (apply)
                    {
                        if (useCurrent)
                        {
                            owner = anchorCell;
                            target = currentRecord;
                        }
                        else
                        {
                            owner = CurrentPattern.Entries[0];
                            target = CurrentPattern.Entries[(int)item.Timestamp - 1];
                        }
                        UpdateSampleState(owner, owner.Session, target, target.Session.CurrentSample, item.Depth, apply);
                    }
                    break;
                // Same as SessionSample, but it passes the owner's Window group and the target's
                // Window sample.
                case SettingsManager.SettingKey.WindowSample:
                    if (apply)
                    {
                        if (useCurrent)
                        {
                            owner = anchorCell;
                            target = currentRecord;
                        }
                        else
                        {
                            owner = CurrentPattern.Entries[0];
                            target = CurrentPattern.Entries[(int)item.Timestamp - 1];
                        }
                        UpdateSampleState(owner, owner.Window, target, target.Window.CurrentSample, item.Depth, apply);
                    }
                    break;
                // Same as SessionSample, but it passes the owner's Extended group and the target's
                // Extended sample.
                case SettingsManager.SettingKey.ExtendedSample:
                    if (apply)
                    {
                        if (useCurrent)
                        {
                            owner = anchorCell;
                            target = currentRecord;
                        }
                        else
                        {
                            owner = CurrentPattern.Entries[0];
                            target = CurrentPattern.Entries[(int)item.Timestamp - 1];
                        }
                        UpdateSampleState(owner, owner.Extended, target, target.Extended.CurrentSample, item.Depth, apply);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets the state of one sample and, when it goes Idle, its duration. The arguments arrive
        /// as object and are cast here to Record, Session and Sample, so a non-null argument of
        /// another type throws InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UpdateSampleState(object owner, object session, object target, object sample, int stateValue, bool refresh)
        {
            // stateValue is the row's Depth read as a SampleState. An unchanged state returns at
            // once, so neither Duration nor the board is touched.
            Sample.SampleState state = (Sample.SampleState)stateValue;
            Sample current = (Sample)sample;
            if (current.State == state)
            {
                return;
            }
            current.State = state;
            // Going Idle sets Duration. Aggregate targets always take the owner's Session instead
            // of the passed group. With no session or no current sample, the duration becomes
            // zero. In EditState.None it copies the session sample's duration, and in other modes
            // it keeps its value.
            if (state == Sample.SampleState.Idle)
            {
                if (((Record)target).Level == Record.PriorityLevel.Aggregate)
                {
                    session = ((Record)owner).Session;
                }
                if (session == null || ((Session)session).CurrentSample == null)
                {
                    current.Duration = default(TimeSpan);
                }
                else if (ActiveMode == EditState.None)
                {
                    current.Duration = ((Session)session).CurrentSample.Duration;
                }
            }
            // ApplySetting passes its apply flag here and calls only when that flag is true, so
            // from there each state change ends in a board redraw.
            if (refresh)
            {
                RedrawBoard();
            }
        }

        /// <summary>
        /// Raises the value of the row group under the selection by one step. It draws the old and
        /// new values side by side in two tiles at y = ClientSize2.Height, then rebuilds the row's
        /// rendered label codes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AdvanceItemValue(nint hdc, ushort step)
        {
            // The selected row's SortKey leads to the row that holds the value, the same first-row
            // link UpdateGroupVisibility follows.
            int itemIndex = (int)Board.Items[selectedIndex].SortKey;
            SortableRecord item = Board.Items[itemIndex];
            // A value that is already at Scale is not changed; ScrollPosition is set to the tile width and
            // nothing is drawn.
            if (item.Depth >= item.Scale)
            {
                ScrollPosition = TileSize.Width;
                return;
            }

            int x = 0;
            int y = ClientSize2.Height + GetOffset(MapLoader.TileCoords, 14, 1);
            // Both tiles are first filled from ScrollbarHandle. The left one then gets the old
            // value, centred at half a tile width, before Depth changes.
            NativeGdi.BitBlt(hdc, x, ClientSize2.Height, TileSize.Width, TileSize.Height, ScrollbarHandle, 0, 0, NativeGdi.RasterOp.SourceCopy);
            x += TileSize.Width;
            NativeGdi.BitBlt(hdc, x, ClientSize2.Height, TileSize.Width, TileSize.Height, ScrollbarHandle, 0, 0, NativeGdi.RasterOp.SourceCopy);
            x = TileSize.Width / 2;
            DrawItemText(hdc, itemIndex, item.Depth, x, y, item.Status);

            // step chooses the increment: 20 or more adds 50, 10 to 19 adds 10, and anything
            // smaller adds 1. The result is clamped to Scale; for example, Depth 95 with Scale 100
            // and step 25 gives 145, then 100.
            if (step >= 20)
            {
                item.Depth += 50;
            }
            else if (step >= 10)
            {
                item.Depth += 10;
            }
            else
            {
                item.Depth++;
            }
            if (item.Depth > item.Scale)
            {
                item.Depth = item.Scale;
            }

            string text;
            if (item.Status == SortableRecord.RecordStatus.Selection)
            {
                text = item.Names[item.Depth];
            }
            else
            {
                // Non-Selection rows show Depth divided by Limit in double arithmetic, formatted
                // with the current culture; for example, Depth 25 and Limit 10 give 2.5. A Limit
                // of 0 yields Infinity, or NaN when Depth is also 0, rather than an exception.
                double ratio = (double)item.Depth / (double)item.Limit;
                item.Names[0] = ratio.ToString();
                text = item.Names[0];
            }

            // The new value is drawn centred in the right tile, one tile width further than the
            // old one.
            x += TileSize.Width;
            DrawItemText(hdc, itemIndex, item.Depth, x, y, item.Status);
            ScrollPosition = 0;
            // The old value codes are released first, because RenderLabel fills item.Codes again by
            // reference.
            ClearList(item.Codes);
            Board.RenderLabel(hdc, ref item.Codes, text, ValueFont, MapLoader.TileWidths[14], ref item.Width, false);
        }

        /// <summary>
        /// These small helpers only forward to the Control, Form and IDisposable members they name.
        /// </summary>
        private static void SetControlText(Control control, string text)
        {
            control.Text = text;
        }

        private static string GetControlText(Control control)
        {
            return control.Text;
        }

        /// <summary>
        /// ShowDialog shows the form modally and returns only after it closes, so the callers read
        /// the input box after the user has finished.
        /// </summary>
        private static DialogResult ShowDialogFor(Form form)
        {
            return form.ShowDialog();
        }

        private static void DisposeObject(IDisposable value)
        {
            value.Dispose();
        }

        private static int GetTextLength(string text)
        {
            return text.Length;
        }
    }
}
