/*
 * Builds the screens of a settings panel as rows on the shared Board. Each Show method clears
 * Board.Items, may set CurrentMode and CaptionText, and adds SortableRecord rows through the
 * builder helpers. Every helper takes a running index by ref, which becomes each row's SortKey,
 * and a row number, stored in Timestamp, that groups related records. The rows are then handed to
 * ShowSession, which stacks the visible ones, measures their value text and redraws. All rows must
 * be added before ShowSession runs, because it lays out whatever Board.Items holds at that moment.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.Remoting;
using Microsoft.WindowsMobile.Status;
using Microsoft.Win32;
using Microsoft.VisualBasic;

namespace Dialogs
{
    internal partial class MainForm : Form
    {
        #region Record Handling
        /// <summary>
        /// Add a row that offers two choices.
        /// Depth tells whether the value differs from the unset tag.
        /// </summary>
        private static void BuildEntry( SettingsManager.SettingKey key, ref uint index, object text, uint row, ushort value, SettingsManager.Tag unset ) {
            SortableRecord record_l;

            record_l = new SortableRecord( );
            record_l.Label = ( string ) text;
            // SortKey takes the caller's counter and then advances it, so rows added one after
            // another get keys in the order they were added.
            record_l.SortKey = index++;
            record_l.Category = key;
            // Timestamp receives the caller's row number, so every record added with the same row
            // value carries the same number.
            record_l.Timestamp = row;
            record_l.Status = SortableRecord.RecordStatus.Toggle;
            // Depth chooses which of the two Names entries GetValueText shows. For example, with
            // unset Tag.None, a value equal to (int)Tag.None gives Depth 0 and Names[0], and any
            // other value gives Depth 1 and Names[1].
            if( value != ( int ) unset ) {
                record_l.Depth = 1;
            } else {
                record_l.Depth = 0;
            };
            record_l.Scale = 1;
            record_l.Offset = 0;
            // Names is sized Scale + 1, so with Scale 1 it holds two entries, one for each Depth
            // value, 0 and 1.
            record_l.Names = new string[record_l.Scale + 1];
            record_l.Names[0] = Resources2.StringTable.Text2( 25150 );
            record_l.Names[1] = Resources2.StringTable.Text2( 25156 );
            // Toggle rows use the full Clock.Width, while text rows from AppendEntry and
            // AppendRecord subtract Padding * 4.
            record_l.Height = Clock.Width;

            Board.Items.Add( record_l );
        }

        private static void AppendLookupEntry( SettingsManager.SettingKey key, ref uint index, object text, uint row ) {
            // The shown value is read from SettingsManager.ItemValues at the key's integer value,
            // so every key passed here must be a valid index into that array.
            AppendEntry( key, ref index, text, row, SettingsManager.ItemValues[( int ) key] );
        }

        /// <summary>
        /// Add a row that shows a choice value.
        /// </summary>
        private static void AppendEntry( SettingsManager.SettingKey key, ref uint index, object text, uint row, object value ) {
            SortableRecord record_l;

            record_l = new SortableRecord( );
            record_l.Label = ( string ) text;
            record_l.SortKey = index++;
            record_l.Category = key;
            record_l.Timestamp = row;
            record_l.Status = SortableRecord.RecordStatus.Text;
            // Names is not created in this method, so this write relies on the array the new
            // SortableRecord already holds. The cast means value must already be a string or null.
            record_l.Names[0] = ( string ) value;
            // Text rows are narrower than toggle rows by four times Padding.
            record_l.Height = Clock.Width - Padding * 4;

            Board.Items.Add( record_l );
        }

        private static void AppendLookupRecord( SettingsManager.SettingKey key, ref uint index, object text, uint row ) {
            // This works like AppendLookupEntry but routes through AppendRecord, again reading the
            // value from ItemValues by the key's integer value.
            AppendRecord( key, ref index, text, row, SettingsManager.ItemValues[( int ) key] );
        }

        /// <summary>
        /// Add a row that shows a text value.
        /// </summary>
        private static void AppendRecord( SettingsManager.SettingKey key, ref uint index, object text, uint row, object value ) {
            SortableRecord record_l;

            record_l = new SortableRecord( );
            record_l.Label = ( string ) text;
            record_l.SortKey = index++;
            record_l.Category = key;
            record_l.Timestamp = row;
            record_l.Status = SortableRecord.RecordStatus.Text;
            // The value is cast, not converted, so numeric values must be turned into strings
            // first, as WriteEntryFields does with ToString().
            record_l.Names[0] = ( string ) value;
            record_l.Height = Clock.Width - Padding * 4;

            Board.Items.Add( record_l );
        }

        /// <summary>
        /// Add three rows for one setting: the setting itself, its choice and its text.
        /// </summary>
        private static void EmitSequence( SettingsManager.SettingKey key, ref uint index, object text, uint row ) {
            string label_l;

            // The shared label is SettingsLoader.SortOrder with every occurrence of the
            // string-table token 25162 replaced by the given text.
            label_l = CombineText( SettingsLoader.SortOrder, Resources2.StringTable.Text2( 25162 ), text );

            // The three rows use key, key + 1 and key + 2. The SettingKey enumeration must
            // therefore list each such setting's three members next to each other and in this
            // order.
            AddRecordOfKind( key, ref index, label_l, row );
            AppendLookupEntry( ( SettingsManager.SettingKey ) ( ( int ) key + 1 ), ref index, label_l, row );
            AppendLookupRecord( ( SettingsManager.SettingKey ) ( ( int ) key + 2 ), ref index, label_l, row );
        }
        #endregion

        #region Form Handling
        /// <summary>
        /// Fill the board with all configuration rows and show it.
        /// </summary>
        private void ShowSettings() {
            uint index_l;
            uint row_l;

            // Clearing first makes each call rebuild the whole list instead of adding to an
            // earlier screen.
            ClearList( Board.Items );
            CurrentMode = PanelState.Overview;
            // index_l is the SortKey counter shared by all builders. row_l is raised before each
            // group, so the first group is row 1 and the records of one group share a row number.
            index_l = 0;
            row_l = 0;

            row_l++;
            AddEntry( ref index_l, row_l, SettingsLoader.VersionText );
            row_l++;
            // Each choice row gets the current enum value as an int, together with the names array
            // for that setting, passed by ref.
            AddRecordWithNames( SettingsManager.SettingKey.UserName, ref index_l, SettingsLoader.UserName, row_l, ( int ) SettingsManager.ServiceMode, ref SettingsLoader.ColumnNames );
            AddRecordWithNames( SettingsManager.SettingKey.PasswordHint, ref index_l, SettingsLoader.PasswordHint, row_l, ( int ) SettingsManager.DisplayMode, ref SettingsLoader.HeaderNames );
            AddRecordWithNames( SettingsManager.SettingKey.BackupPath, ref index_l, SettingsLoader.BackupPath, row_l, ( int ) SettingsManager.LayoutStyle, ref SettingsLoader.FieldNames );
            row_l++;
            AddRecordWithNames( SettingsManager.SettingKey.TemplateName, ref index_l, SettingsLoader.TemplateName, row_l, ( int ) SettingsManager.TransparencyLevel, ref SettingsLoader.KeyNames );
            AddValueRecord( SettingsManager.SettingKey.WindowCaption, ref index_l, SettingsLoader.WindowCaption, row_l, SettingsManager.ScreenWidth, 500, 80, 10 );
            row_l++;
            AddRecordWithNames( SettingsManager.SettingKey.ExportFormat, ref index_l, SettingsLoader.ExportFormat, row_l, ( int ) SettingsManager.ThemeStyle, ref SettingsLoader.ValueNames );
            AddRecordOfKind( SettingsManager.SettingKey.ImportFormat, ref index_l, SettingsLoader.ImportFormat, row_l );
            AddRecordOfKind( SettingsManager.SettingKey.PrinterName, ref index_l, SettingsLoader.PrinterName, row_l );
            AddRecordOfKind( SettingsManager.SettingKey.DatabaseName, ref index_l, SettingsLoader.DatabaseName, row_l );
            // This toggle shows its second name when CacheLimit differs from Tag.None and its
            // first name otherwise.
            BuildEntry( SettingsManager.SettingKey.ArchiveFolder, ref index_l, SettingsLoader.ArchiveFolder, row_l, SettingsManager.CacheLimit, SettingsManager.Tag.None );
            row_l++;
            AddRecordOfKind( SettingsManager.SettingKey.ThemeName, ref index_l, SettingsLoader.ThemeName, row_l );
            AddRecordOfKind( SettingsManager.SettingKey.CacheFolder, ref index_l, SettingsLoader.CacheFolder, row_l );
            AddRecordOfKind( SettingsManager.SettingKey.TempFolder, ref index_l, SettingsLoader.TempFolder, row_l );
            AddRecordOfKind( SettingsManager.SettingKey.ReportTitle, ref index_l, SettingsLoader.ReportTitle, row_l );
            AddRecordOfKind( SettingsManager.SettingKey.HeaderText, ref index_l, SettingsLoader.HeaderText, row_l );
            AddRecordOfKind( SettingsManager.SettingKey.FooterText, ref index_l, SettingsLoader.FooterText, row_l );
            AddValueRecord( SettingsManager.SettingKey.LanguageCode, ref index_l, SettingsLoader.LanguageCode, row_l, SettingsManager.ScreenHeight, 50, 1, 1 );
            AddRecordWithNames( SettingsManager.SettingKey.ProfileName, ref index_l, SettingsLoader.ProfileName, row_l, ( int ) SettingsManager.OrientationMode, ref SettingsLoader.NodeNames );
            AddRecordWithNames( SettingsManager.SettingKey.TimeoutValue, ref index_l, SettingsLoader.TimeoutValue, row_l, ( int ) SettingsManager.ShortcutMode, ref SettingsLoader.AttributeNames );
            row_l++;
            AddEntry( ref index_l, row_l, SettingsLoader.CopyrightText );
            row_l++;
            BuildEntry( SettingsManager.SettingKey.LicenseKey, ref index_l, SettingsLoader.LicenseKey, row_l, SettingsManager.DisplayDensity, SettingsManager.Tag.None );
            AddValueRecord( SettingsManager.SettingKey.ErrorMessage, ref index_l, SettingsLoader.ErrorMessage, row_l, SettingsManager.EntryCount, 100, 2, 1 );
            row_l++;
            AddEntry( ref index_l, row_l, SettingsLoader.CommentText );
            row_l++;
            // These three rows exist only when ServiceMode is None. When they are skipped, index_l
            // does not advance, so every later row gets a SortKey three lower.
            if( SettingsManager.ServiceMode == SettingsManager.ServiceMode2.None ) {
                AddRecordOfKind( SettingsManager.SettingKey.ProxyPassword, ref index_l, SettingsLoader.ProxyPassword, row_l );
                AddValueRecord( SettingsManager.SettingKey.LogLevel, ref index_l, SettingsLoader.LogLevel, row_l, SettingsManager.IndexLimit, 200, 0, 1 );
                // The empty label leaves this row showing only the TraceFile text.
                AppendRecord( SettingsManager.SettingKey.TraceFile, ref index_l, "", row_l, SettingsLoader.TraceFile );
            };
            row_l++;
            AddRecordOfKind( SettingsManager.SettingKey.ProxyAddress, ref index_l, SettingsLoader.ProxyAddress, row_l );
            // ProxyUser follows the same ServiceMode rule as the rows above, while the rows around
            // it in this group are always added.
            if( SettingsManager.ServiceMode == SettingsManager.ServiceMode2.None ) {
                AddRecordOfKind( SettingsManager.SettingKey.ProxyUser, ref index_l, SettingsLoader.ProxyUser, row_l );
            };
            AddRecordOfKind( SettingsManager.SettingKey.SmtpHost, ref index_l, SettingsLoader.SmtpHost, row_l );
            AddRecordWithNames( SettingsManager.SettingKey.SyncInterval, ref index_l, SettingsLoader.SyncInterval, row_l, ( int ) SettingsManager.BrightnessLevel, ref SettingsLoader.TagNames );
            AddRecordWithNames( SettingsManager.SettingKey.RetryPolicy, ref index_l, SettingsLoader.RetryPolicy, row_l, ( int ) SettingsManager.BackgroundStyle, ref SettingsLoader.LabelNames );
            row_l++;
            AddEntry( ref index_l, row_l, SettingsLoader.TrademarkText );
            row_l++;
            AddValueRecord( SettingsManager.SettingKey.SmtpSender, ref index_l, SettingsLoader.SmtpSender, row_l, SettingsManager.VibrateLevel, 200, 0, 1 );
            row_l++;
            AddEntry( ref index_l, row_l, SettingsLoader.DescriptionText );
            row_l++;
            AddRecordOfKind( SettingsManager.SettingKey.UpdateUrl, ref index_l, SettingsLoader.UpdateUrl, row_l );
            row_l++;
            // A plain record heads the row, and the lookup entry after it adds the HelpUrl value
            // from ItemValues on the same row number.
            AddRecord( ref index_l, row_l, SettingsLoader.HelpUrl );
            AppendLookupEntry( SettingsManager.SettingKey.HelpUrl, ref index_l, SettingsLoader.HelpUrl, row_l );
            row_l++;
            AddRecord( ref index_l, row_l, SettingsLoader.ContactPhone );
            AppendLookupEntry( SettingsManager.SettingKey.ContactPhone, ref index_l, SettingsLoader.ContactPhone, row_l );
            row_l++;
            AddEntry( ref index_l, row_l, SettingsLoader.KeywordText );
            row_l++;
            // Each EmitSequence puts three records on a single row number, all with the label
            // built from SortOrder.
            EmitSequence( SettingsManager.SettingKey.MenuLabel, ref index_l, SettingsLoader.MenuLabel, row_l );
            row_l++;
            EmitSequence( SettingsManager.SettingKey.StatusText, ref index_l, SettingsLoader.StatusText, row_l );
            row_l++;
            EmitSequence( SettingsManager.SettingKey.ImagePath, ref index_l, SettingsLoader.ImagePath, row_l );
            // The FirstDialog and FirstGroup records share the row of the ImagePath sequence
            // instead of getting a row of their own.
            AddRecordOfKind( SettingsManager.SettingKey.FirstDialog, ref index_l, SettingsLoader.DialogTitle, row_l );
            AddRecord( ref index_l, row_l, SettingsLoader.GroupName );
            AppendLookupRecord( SettingsManager.SettingKey.FirstGroup, ref index_l, SettingsLoader.GroupName, row_l );
            row_l++;
            EmitSequence( SettingsManager.SettingKey.ShortcutKey, ref index_l, SettingsLoader.ShortcutKey, row_l );
            AddRecordOfKind( SettingsManager.SettingKey.SecondDialog, ref index_l, SettingsLoader.DialogTitle, row_l );
            AddRecord( ref index_l, row_l, SettingsLoader.GroupName );
            AppendLookupRecord( SettingsManager.SettingKey.SecondGroup, ref index_l, SettingsLoader.GroupName, row_l );
            row_l++;
            EmitSequence( SettingsManager.SettingKey.ToolTipText, ref index_l, SettingsLoader.ToolTipText, row_l );
            // The third dialog group is added only when ServiceMode is not Active and SyncMode is
            // Enabled. Both conditions must hold.
            if( SettingsManager.ServiceMode != SettingsManager.ServiceMode2.Active &&
                SettingsManager.SyncMode == SettingsManager.SyncMode2.Enabled ) {
                AddRecordOfKind( SettingsManager.SettingKey.ThirdDialog, ref index_l, SettingsLoader.DialogTitle, row_l );
                AddRecord( ref index_l, row_l, SettingsLoader.GroupName );
                AppendLookupRecord( SettingsManager.SettingKey.ThirdGroup, ref index_l, SettingsLoader.GroupName, row_l );
            };
            row_l++;
            EmitSequence( SettingsManager.SettingKey.IconName, ref index_l, SettingsLoader.IconName, row_l );
            row_l++;
            EmitSequence( SettingsManager.SettingKey.ViewMode, ref index_l, SettingsLoader.ViewMode, row_l );
            row_l++;
            EmitSequence( SettingsManager.SettingKey.FilterMode, ref index_l, SettingsLoader.FilterMode, row_l );
            row_l++;
            EmitSequence( SettingsManager.SettingKey.FontFamily, ref index_l, SettingsLoader.FontFamily, row_l );
            row_l++;
            EmitSequence( SettingsManager.SettingKey.ColorScheme, ref index_l, SettingsLoader.ColorScheme, row_l );

            // Layout and drawing happen once, after the last row, because ShowSession places rows
            // by walking Board.Items. windowHandle is passed as the drawing handle.
            ShowSession( CurrentSession, windowHandle );
        }

        /// <summary>
        /// Fill the board with one group of rows per skin entry and show it.
        /// </summary>
        private void ShowSkinEntries() {
            uint index_l;
            uint row_l;
            int i;
            int number_l;
            SettingsManager.SkinEntry entry_l;

            ClearList( Board.Items );
            CurrentMode = PanelState.Overview;
            // Unlike ShowSettings, this screen sets the caption to the application title.
            CaptionText = SettingsLoader.ApplicationTitle;
            index_l = 0;
            row_l = 0;
            row_l++;
            AddEntry( ref index_l, row_l, SettingsLoader.CopyrightText );
            firstEntryRow = row_l + 1;

            for( i = 0 ; i < CountList( SettingsManager.Entries ) ; i++ ) {
                entry_l = SettingsManager.Entries[i];
                row_l++;
                // Labels count from one. For example, Entries[0] shows "1" in place of the
                // string-table token 25170 inside SearchScope.
                number_l = i + 1;
                AddTypedRecord( SettingsManager.SettingKey.SkinVisibility, ref index_l, CombineText( SettingsLoader.SearchScope, Resources2.StringTable.Text2( 25170 ), number_l.ToString( ) ), row_l, entry_l.Visibility );
                AppendRecord( SettingsManager.SettingKey.SkinCaption, ref index_l, "", row_l, entry_l.Caption );
                // Entries whose Visibility is not On show only their visibility and caption.
                // Availability, location, parameters and, when ServiceMode is None, the TraceFile
                // text follow only for entries that are On.
                if( entry_l.Visibility == SettingsManager.ItemState.On ) {
                    AddTypedRecord( SettingsManager.SettingKey.SkinAvailability, ref index_l, SettingsLoader.CategoryName, row_l, entry_l.Availability );
                    AppendRecord( SettingsManager.SettingKey.SkinLocation, ref index_l, "", row_l, entry_l.Location );
                    AppendRecord( SettingsManager.SettingKey.SkinParameters, ref index_l, "", row_l, entry_l.Parameters );
                    if( SettingsManager.ServiceMode == SettingsManager.ServiceMode2.None ) {
                        AppendRecord( SettingsManager.SettingKey.TraceFile, ref index_l, "", row_l, SettingsLoader.TraceFile );
                    };
                };
            };

            ShowSession( CurrentSession, windowHandle );
        }

        /// <summary>
        /// Fill the board with the items of the current pattern and show it.
        /// </summary>
        private static void ShowPattern() {
            uint index_l;
            uint row_l;

            ClearList( Board.Items );
            CurrentMode = PanelState.Items;
            index_l = 0;
            row_l = 0;
            // The header and version rows share row 0, so entry rows counted up from 1 never
            // collide with them.
            AddEntry( ref index_l, row_l, SettingsLoader.TraceFile );
            AddValueRecord( SettingsManager.SettingKey.StartDate, ref index_l, SettingsLoader.StartDate, row_l, CurrentPattern.Version, 31, 1, 1 );

            foreach( Record record_l in CurrentPattern.Entries ) {
                // An entry is listed only if its Level, read as a byte, indexes into
                // ConfigEntries, where WriteEntryFields takes its title, and its Level is not
                // Hidden.
                if( ( byte ) record_l.Level < SettingsLoader.ConfigEntries.Length &&
                    record_l.Level != Record.PriorityLevel.Hidden ) {
                    row_l++;
                    // Passing -1 marks this as the pattern list, which makes WriteEntryFields add
                    // the TraceFile row under a Base entry.
                    WriteEntryFields( record_l, ref index_l, row_l, -1 );
                };
            };

            ShowSession( CurrentSession, windowHandle );
            RedrawBoard( );
        }

        /// <summary>
        /// Show a single entry with the given count; nothing is shown for a count below one.
        /// </summary>
        private static void ShowEntryRecord(object item, int count) {
            uint index_l;
            uint row_l;

            ClearList( Board.Items );
            // A count of zero or less returns after clearing, so the board is left empty and the
            // mode, caption and entryRecordNumber stay as they were.
            if( count <= 0 ) {
                return;
            };

            CurrentMode = PanelState.Items;
            // The count is kept in entryRecordNumber so later reads see the same value that
            // was passed to WriteEntryFields.
            entryRecordNumber = count;
            CaptionText = SettingsLoader.TraceFile;
            index_l = 0;
            // The single entry goes on row 1 and the counter restarts at 0, since the board was
            // just cleared.
            row_l = 1;
            // count is positive here, so the count < 0 test in WriteEntryFields fails and no
            // TraceFile row is added, even for a Base entry.
            WriteEntryFields( item, ref index_l, row_l, entryRecordNumber );

            ShowSession( CurrentSession, windowHandle );
            RedrawBoard( );
        }

        /// <summary>
        /// Fill the board with the texts of the plan and show it.
        /// </summary>
        private static void ShowPlan() {
            uint index_l;
            uint row_l;
            int number_l;

            ClearList( Board.Items );
            CurrentMode = PanelState.Plan;
            CaptionText = SettingsLoader.TraceFile;
            index_l = 0;
            row_l = 0;
            number_l = 0;

            // Each text gets its own row: a heading, the text and the TraceFile text. For example,
            // the third text's heading has "3" in place of token 25178 inside AttributeKey.
            foreach( string text_l in configuration.Entries ) {
                row_l++;
                number_l++;
                AddRecord( ref index_l, row_l, CombineText( SettingsLoader.AttributeKey, Resources2.StringTable.Text2( 25178 ), number_l.ToString( ) ) );
                AppendRecord( SettingsManager.SettingKey.PlanEntry, ref index_l, "", row_l, text_l );
                AppendRecord( SettingsManager.SettingKey.TraceFile, ref index_l, "", row_l, SettingsLoader.TraceFile );
            };

            ShowSession( CurrentSession, windowHandle );
            RedrawBoard( );
        }

        /// <summary>
        /// Show a single entry.
        /// </summary>
        private static void ShowRecord(object item) {
            uint index_l;
            uint row_l;

            ClearList( Board.Items );
            // This mode is Entry, while ShowEntryRecord uses Items for a similar single-entry
            // view.
            CurrentMode = PanelState.Entry;
            CaptionText = SettingsLoader.TraceFile;
            index_l = 0;
            // If planRecordNumber is negative, WriteEntryFields treats this call like the pattern
            // list and adds the TraceFile row after a Base entry.
            row_l = 1;
            // The single entry is written with planRecordNumber, unlike ShowEntryRecord, which passes the
            // given count.
            WriteEntryFields( item, ref index_l, row_l, planRecordNumber );

            ShowSession( CurrentSession, windowHandle );
            RedrawBoard( );
        }
        #endregion

        #region Board Handling
        /// <summary>
        /// Callers pass Board.Items, a record's Codes and SettingsManager.Entries, so each of them
        /// is a generic List.
        /// </summary>
        private static void ClearList<T>( System.Collections.Generic.List<T> list ) {
            list.Clear( );
        }

        private static int CountList<T>( System.Collections.Generic.List<T> list ) {
            return list.Count;
        }

        /// <summary>
        /// Puts the value in place of the token in the template.
        /// </summary>
        private static string CombineText( string template, string token, object value ) {
            // String.Replace swaps every occurrence of token, not just the first. Value is cast,
            // so callers convert numbers with ToString first.
            return template.Replace( token, ( string ) value );
        }

        /// <summary>
        /// Places the rows one below the other, measures their values and draws the screen.
        /// </summary>
        private static void ShowSession( Board board, IntPtr hdc ) {
            // top_l collects the height of the visible rows placed so far and later gives the
            // content height.
            int top_l = 0;

            // Entry 14 of PrimaryColors is used, the same index as the TileWidths entry used to
            // measure the values.
            activeStyle = MapLoader.PrimaryColors[14];
            foreach( SortableRecord record_l in Board.Items ) {
                // Every record gets a Top, but only visible ones advance top_l, so a hidden row
                // shares the Top of the next visible row. For example, with a row height of 20 and
                // rows visible, hidden, visible, the Tops are 0, 20 and 20.
                record_l.Top = top_l;
                if( !record_l.IsHidden ) {
                    top_l += GetRowHeight( );
                };
                // Codes is emptied so RenderLabel starts from an empty list on each layout.
                // RenderLabel fills Codes and writes Width back through ref.
                ClearList( record_l.Codes );
                Board.RenderLabel( hdc, ref record_l.Codes, GetValueText( record_l ), ValueFont, MapLoader.TileWidths[14], ref record_l.Width, false );
            };
            // MinScroll stays 0 when the content fits and otherwise goes negative by the overflow.
            // For example, a height of 300 with content of 420 gives -120, and content of 200
            // gives 0.
            board.MinScroll = Math.Min( 0, board.Height - top_l );
            UpdateScreen( );
            RedrawBoard( );
        }

        private static string GetValueText( SortableRecord record ) {
            // Choice and Toggle rows pick the name at Depth, so Depth must stay within Names. All
            // other rows show Names[0].
            if( record.Status == SortableRecord.RecordStatus.Choice || record.Status == SortableRecord.RecordStatus.Toggle ) {
                return record.Names[record.Depth];
            };
            return record.Names[0];
        }

        /// <summary>
        /// Add the rows of one pattern entry: its title, its state, its label for the custom levels,
        /// its timeout, then the rate sections it has. The pattern list (count below 0) also gets
        /// the row that opens the plan under the Base entry.
        /// </summary>
        private static void WriteEntryFields( object item, ref uint index, uint row, int count ) {
            // The cast means item must be a Record, or an InvalidCastException is thrown.
            Record record_l = ( Record ) item;

            // ConfigEntries must hold an entry for the record's Level. ShowPattern and
            // ShowCurrentEntry check this before using it.
            AddEntry( ref index, row, SettingsLoader.ConfigEntries[( byte ) record_l.Level] );
            AddTypedRecord( SettingsManager.SettingKey.rawDeveloping, ref index, SettingsLoader.EndDate, row, record_l.Source );
            // The label row appears only for the two custom levels.
            if( record_l.Level == Record.PriorityLevel.CustomA || record_l.Level == Record.PriorityLevel.CustomB ) {
                AppendRecord( SettingsManager.SettingKey.settingName, ref index, SettingsLoader.ReferenceId, row, record_l.Label );
            };
            AddValueRecord( SettingsManager.SettingKey.Timeout, ref index, SettingsLoader.ParentId, row, record_l.TimeoutSeconds, 3600, 1, 1 );
            AppendRecord( SettingsManager.SettingKey.previewPosX, ref index, SettingsLoader.ObjectId, row, record_l.Session.Offset.ToString( ) );
            AppendRecord( SettingsManager.SettingKey.previewPosY, ref index, SettingsLoader.ItemName, row, record_l.Session.Scale.ToString( ) );
            // The Session section uses cameraAfModeSelection as its toggle key, and
            // WriteSampleFields maps that key to the Session detail keys.
            WriteSampleFields( record_l.Session, SettingsManager.SettingKey.cameraAfModeSelection, ref index, row );
            // The toggle is derived from presence: a null Window gives ItemState 0, and any other
            // value gives 1. The detail rows follow only when the Window is present.
            AddTypedRecord( SettingsManager.SettingKey.dispFinder, ref index, SettingsLoader.NodeKey, row, ( SettingsManager.ItemState ) ( record_l.Window != null ? 1 : 0 ) );
            if( record_l.Window != null ) {
                AppendRecord( SettingsManager.SettingKey.finderSize, ref index, SettingsLoader.TextValue, row, record_l.Window.StartTime.ToString( ) );
                AppendRecord( SettingsManager.SettingKey.finderPos, ref index, SettingsLoader.LabelText, row, record_l.Window.EndTime.ToString( ) );
                AppendRecord( SettingsManager.SettingKey.focalX, ref index, SettingsLoader.ObjectId, row, record_l.Window.Offset.ToString( ) );
                AppendRecord( SettingsManager.SettingKey.focalY, ref index, SettingsLoader.ItemName, row, record_l.Window.Scale.ToString( ) );
                WriteSampleFields( record_l.Window, SettingsManager.SettingKey.finderCompSel, ref index, row );
            };
            // Extended follows the same pattern as Window: a toggle from presence, then its
            // binding, position and sample rows only when it is not null.
            AddTypedRecord( SettingsManager.SettingKey.expdButtons, ref index, SettingsLoader.CaptionText, row, ( SettingsManager.ItemState ) ( record_l.Extended != null ? 1 : 0 ) );
            if( record_l.Extended != null ) {
                AddTypedRecord( SettingsManager.SettingKey.previewPosType, ref index, SettingsLoader.TitleText, row, record_l.Extended.Binding );
                AppendRecord( SettingsManager.SettingKey.expdPosX, ref index, SettingsLoader.ObjectId, row, record_l.Extended.Offset.ToString( ) );
                AppendRecord( SettingsManager.SettingKey.expdPosY, ref index, SettingsLoader.ItemName, row, record_l.Extended.Scale.ToString( ) );
                WriteSampleFields( record_l.Extended, SettingsManager.SettingKey.expdCompSel, ref index, row );
            };
            // A negative count, as ShowPattern passes, adds the TraceFile row after a Base entry.
            // ShowEntryRecord always passes a positive count.
            if( count < 0 && record_l.Level == Record.PriorityLevel.Base ) {
                AppendRecord( SettingsManager.SettingKey.TraceFile, ref index, "", row, SettingsLoader.TraceFile );
            };
        }

        /// <summary>
        /// Add the toggle for a section's own sample and, when it has one, the sample's state,
        /// duration, minimum and maximum. The keys of the three sections follow each other in
        /// SettingKey only for the toggles, so each section's keys are picked here.
        /// </summary>
        private static void WriteSampleFields( Session session, SettingsManager.SettingKey toggle, ref uint index, uint row ) {
            SettingsManager.SettingKey[] keys_l;
            // session is used directly, so it must not be null. WriteEntryFields checks Window and
            // Extended before passing them, but CurrentSample may be null.
            Sample sample_l = session.CurrentSample;

            // Any toggle other than the two tested falls through to the Extended keys, so a fourth
            // section would need its own branch here.
            if( toggle == SettingsManager.SettingKey.cameraAfModeSelection ) {
                keys_l = new SettingsManager.SettingKey[] { SettingsManager.SettingKey.SessionSample, SettingsManager.SettingKey.dispButtons, SettingsManager.SettingKey.dispPIOButton, SettingsManager.SettingKey.dispAeb };
            } else if( toggle == SettingsManager.SettingKey.finderCompSel ) {
                keys_l = new SettingsManager.SettingKey[] { SettingsManager.SettingKey.WindowSample, SettingsManager.SettingKey.afInput, SettingsManager.SettingKey.meterAF, SettingsManager.SettingKey.meterEF };
            } else {
                keys_l = new SettingsManager.SettingKey[] { SettingsManager.SettingKey.ExtendedSample, SettingsManager.SettingKey.avCompDSPValSel, SettingsManager.SettingKey.excpExpd, SettingsManager.SettingKey.expdMeter };
            };
            // The toggle shows 1 when the section has a current sample and 0 when it does not.
            // With no sample, only this row is added.
            AddTypedRecord( toggle, ref index, SettingsLoader.ListName, row, ( SettingsManager.ItemState ) ( sample_l != null ? 1 : 0 ) );
            if( sample_l == null ) {
                return;
            };
            // keys_l is in the order state, duration, minimum, maximum, and the four rows below
            // read it in that order.
            AddRecordWithNames( keys_l[0], ref index, SettingsLoader.GroupKey, row, ( int ) sample_l.State, ref SettingsLoader.ElementNames );
            // The duration is shown in seconds as a double. For example, a one-and-a-half-minute
            // sample shows 90.
            AppendRecord( keys_l[1], ref index, SettingsLoader.FieldKey, row, sample_l.Duration.TotalSeconds.ToString( ) );
            AppendRecord( keys_l[2], ref index, SettingsLoader.ElementName, row, sample_l.Minimum.ToString( ) );
            AppendRecord( keys_l[3], ref index, SettingsLoader.ContainerName, row, sample_l.Maximum.ToString( ) );
        }

        /// <summary>
        /// Fill the board with the call record at CurrentEntryIndex: its charge and duration, then
        /// per pattern entry the times of the rate sets it has; the entry's rows carry its index
        /// plus two.
        /// </summary>
        private static void ShowCurrentEntry( ) {
            uint index_l = 0;
            // CurrentEntryIndex must be a valid index into Columns.
            CallRecord column_l = Columns[CurrentEntryIndex];
            Record record_l;
            uint row_l;

            ClearList( Board.Items );
            // The start time, charge and duration records all use row 1, above the per-entry rows.
            AddEntry( ref index_l, 1, column_l.StartedAt.ToString( ) );
            // Charge is formatted with the format string taken from string-table entry 25406.
            AppendRecord( SettingsManager.SettingKey.startSassistRemocon, ref index_l, SettingsLoader.SourceName, 1, column_l.Charge.ToString( Resources2.StringTable.Text2( 25406 ) ) );
            AppendRecord( SettingsManager.SettingKey.dateTime, ref index_l, SettingsLoader.TargetName, 1, column_l.Duration.ToString( ) );
            for( int i = 0 ; i < CurrentPattern.Entries.Count ; i++ ) {
                record_l = CurrentPattern.Entries[i];
                // Entry rows are the entry's position plus two, so entry 0 goes on row 2. A
                // skipped entry leaves its row number unused.
                row_l = ( uint ) i + 2;
                // Levels beyond ConfigEntries are skipped before any row is added. Unlike
                // ShowPattern, this loop does not skip Hidden entries.
                if( ( byte ) record_l.Level >= SettingsLoader.ConfigEntries.Length ) {
                    continue;
                };
                AddEntry( ref index_l, row_l, SettingsLoader.ConfigEntries[( byte ) record_l.Level] );
                // Each slot array is optional and is indexed by the Level value. For example, an
                // entry at Level 3 reads PeakSlots[3], so a present array must reach the highest
                // Level used.
                if( column_l.PeakSlots != null ) {
                    AppendRecord( SettingsManager.SettingKey.av, ref index_l, SettingsLoader.FooterLabel, row_l, column_l.PeakSlots[( int ) record_l.Level].ToString( ) );
                };
                if( column_l.OffPeakSlots != null ) {
                    AppendRecord( SettingsManager.SettingKey.shootingMeasure, ref index_l, SettingsLoader.BodyText, row_l, column_l.OffPeakSlots[( int ) record_l.Level].ToString( ) );
                };
                if( column_l.WeekendSlots != null ) {
                    AppendRecord( SettingsManager.SettingKey.finderInfoShootingIso, ref index_l, SettingsLoader.SectionName, row_l, column_l.WeekendSlots[( int ) record_l.Level].ToString( ) );
                };
            };
            // This screen sets neither CurrentMode nor CaptionText, so both keep the values left
            // by the previous screen.
            ShowSession( CurrentSession, windowHandle );
        }
        #endregion
    }
}
