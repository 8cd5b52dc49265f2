using System.Collections.Generic;

namespace Dialogs
{
    /// <summary>
    /// One row of the board: its label, the names it can show and the value it edits.
    /// </summary>
    internal class SortableRecord
    {
        // The other files' names follow each kind. Title, Caption, Option, Checked and Spacer rows
        // carry no field.
        public enum RecordStatus
        {
            Entry, Title = Entry,
            Record, Caption = Record,
            Choice, Selection = Choice, TextList = Choice,
            Numeric, Slider = Numeric,
            Toggle, Draggable = Toggle,
            Text, Option, Checked, Spacer,
        }

        public string Label;
        // Index of the row that holds the value of this row's group.
        public uint SortKey;
        // Rows with the same number form one group.
        public uint Timestamp;
        public RecordStatus Status;
        // Choices and toggles show Names[Depth], other rows Names[0].
        public string[] Names = new string[1];
        // Width of the text area.
        public int Height;
        // The value, its highest and lowest value, and the divisor it is shown with.
        public int Depth;
        public int Scale;
        public int Offset;
        public int Limit;
        public SettingsManager.SettingKey Category;
        // How many characters of the shown value fit its tile, and their width in pixels.
        public List<short> Codes = new List<short>();
        public int Width;
        public bool IsHidden;
        // Distance of the row from the top of the list, set when the board is shown.
        public int Top;
    }
}
