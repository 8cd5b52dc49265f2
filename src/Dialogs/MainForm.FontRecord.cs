/*
 * Reads three prefixed key-value lines in order, writes each parsed value to the writer, and
 * returns false at the first line that fails.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Dialogs
{
	internal partial class MainForm : Form
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ReadRecord(TextReader reader, BinaryWriter writer, string prefix, ref int lineNumber)
		{
			// The three calls share the reader and lineNumber, so their order decides which line
			// each key is checked against.
			if (!this.ParseKeyValueLine(reader, ref lineNumber, ConcatText(prefix, Resources2.StringTable.Text2(26794)), ParseMode.Flag, writer, 0, 0))
			{
				return false;
			}
			// The second field is parsed as a byte with limits 0 and MaxFontSize.
			if (!this.ParseKeyValueLine(reader, ref lineNumber, ConcatText(prefix, Resources2.StringTable.Text2(26814)), ParseMode.Byte, writer, 0, MainForm.MaxFontSize))
			{
				return false;
			}
			// Third field is read as a byte with limits 0 and 4.
			return this.ParseKeyValueLine(reader, ref lineNumber, ConcatText(prefix, Resources2.StringTable.Text2(26834)), ParseMode.Byte, writer, 0, 4);
		}
	}
}
