/*
 * RunImport reads a line-oriented text file whose path is settings item 30 and checks it entry by
 * entry with ParseKeyValueLine and the ReadHeaderEntry, ReadRecord, ReadPairedEntry and
 * ReadEntryBlock helpers, each of which is handed a BinaryWriter over a temporary file in the
 * application directory. The first value read becomes skinVersion, and comparing it with 30000
 * decides which entries are expected at several points in the sequence. After some calls the value
 * just parsed is taken from a shared field (uintField, byteField, shortField or ushortField) to
 * build a layout and four corner points. For the Framed and FramedAlternate layouts those corners
 * are checked for consistency. If everything succeeds, the temporary file is copied into the input
 * file's folder and deleted; every failure shows a message box and returns false.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Dialogs
{
	internal partial class MainForm : Form
	{
		/// <summary>
		/// Returns true only when the file parses completely, the corner checks pass and the final
		/// copy succeeds. Each failure path shows its own message before returning false, and only
		/// the parse-failure path also deletes the temporary file itself.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool RunImport()
		{
			// Temporary output path. File.Create below creates it or truncates an existing file.
			// The successful path and the parse-failure path delete it, but the catch path does
			// not.
			string outputPath = ConcatText(SettingsManager.AppDirectory, Resources2.StringTable.Text2(26856));
			// Keeps its default value unless a layout entry is read from byteField. The corner
			// checks after parsing run only when it ends up as Framed or FramedAlternate.
			MapLoader.SceneLayout layout = default(MapLoader.SceneLayout);
			// Each corner starts at (0,0). Any coordinate that the chosen version branch never
			// reads stays 0 and still takes part in the corner checks.
			NativeGdi.UShortPair topLeft = new NativeGdi.UShortPair(0, 0);
			NativeGdi.UShortPair topRight = new NativeGdi.UShortPair(0, 0);
			NativeGdi.UShortPair bottomRight = new NativeGdi.UShortPair(0, 0);
			NativeGdi.UShortPair bottomLeft = new NativeGdi.UShortPair(0, 0);
			// The input path comes from settings item 30. That item is read again from
			// SettingsManager for the target folder and for both error messages, rather than from
			// this local.
			string inputPath = SettingsManager.ItemValues[30];
			// A missing input file is reported before anything is created, so no temporary file is
			// left behind in this case.
			if (!FileExists(inputPath))
			{
				ShowMessage(ConcatText(inputPath, Resources2.StringTable.Text2(26892)), Resources2.StringTable.Text2(26914), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				return false;
			}
			// The destination sits in the same folder as the input file. File.Copy later
			// overwrites it if it already exists.
			string targetPath = ConcatText(GetFolder(SettingsManager.ItemValues[30]), Resources2.StringTable.Text2(26928));
			// Cleared only when the very first line fails. That case shows its own message, so the
			// generic line-number message is then suppressed.
			bool reportLine = true;
			// Starts true and is cleared only after a complete parse. A failed copy sets it true
			// again, so it decides the final return value.
			bool failed = true;
			// Passed by ref to every parse call, so after a failure it holds the position the
			// reader reached. Both failure messages report this number.
			int lineNumber = 0;
			try
			{
				// The writer is the outermost using, so it is disposed last, after the input
				// reader and stream.
				using (BinaryWriter writer = new BinaryWriter(File.Create(outputPath)))
				{
					// FileShare.Read lets other readers open the input file while it is being
					// parsed, but not writers.
					using (FileStream stream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						// Text is decoded with Encoding.Default, whose code page depends on the
						// runtime and the system.
						using (TextReader reader = new StreamReader(stream, Encoding.Default))
						{
							// Stays false if the first line fails, which makes every later guarded
							// chain skip.
							bool parsed = false;
							// The first line is read in UInt32 mode with 1 and 30000 as its last
							// two arguments. If it fails, none of the remaining entries are read.
							if (!ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(26958), ParseMode.UInt32, writer, 1, 30000))
							{
								reportLine = false;
								ShowMessage(Resources2.StringTable.Text2(26984), Resources2.StringTable.Text2(27046), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
							}
							else
							{
								// skinVersion is copied right after the first line is read and before later
								// reads can overwrite uintField. Every branch below tests this
								// copy.
								skinVersion = uintField;
								// Each && chain runs its helpers in file order and stops at the
								// first false. No later line is read after that, and lineNumber
								// keeps pointing at the failing entry. The order of calls has to
								// match the order of entries in the file.
								parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(27060), ParseMode.Byte, writer, 0, 1)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27080), ref lineNumber)
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(27102), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(27118), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(27142), ref lineNumber);
								// From here on the expected entries differ by skinVersion. For
								// example, 29999 takes every "< 30000u" branch and 30000 takes
								// every ">= 30000u" branch.
								if (parsed)
								{
									if (skinVersion < 30000u)
									{
										// Below 30000 there is a single Byte entry here, called
										// with 0 and 1. The newer branch reads two header entries
										// around a Byte entry called with 0 and 2.
										parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(27284), ParseMode.Byte, writer, 0, 1);
									}
									else
									{
										parsed = ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27166), ref lineNumber)
											&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(27202), ParseMode.Byte, writer, 0, 2)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27238), ref lineNumber);
									}
								}
								// A second block used only below 30000 adds two more header
								// entries. It sits after the version split above and before the
								// shared chain.
								if (parsed && skinVersion < 30000u)
								{
									parsed = ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27320), ref lineNumber)
										&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27356), ref lineNumber);
								}
								// The "parsed = parsed && ..." form makes a failure in any earlier
								// block skip this whole chain, so no line is consumed after an
								// error.
								parsed = parsed
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(27392), ref lineNumber)
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(27418), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(27444), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(27478), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27512), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27548), ref lineNumber);
								// At 30000 and above, six extra entries are expected between the
								// two shared chains.
								if (parsed && skinVersion >= 30000u)
								{
									parsed = ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(27596), ref lineNumber)
										&& ReadRecord(reader, writer, Resources2.StringTable.Text2(27624), ref lineNumber)
										&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(27652), ref lineNumber)
										&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(27688), ref lineNumber)
										&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27724), ref lineNumber)
										&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27762), ref lineNumber);
								}
								parsed = parsed
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(27812), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(27828), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(27852), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(27876), ref lineNumber);
								// Both versions read one Byte entry called with 0 and 1 at this
								// point. Only the key text passed in differs.
								if (parsed)
								{
									if (skinVersion < 30000u)
									{
										parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(27944), ParseMode.Byte, writer, 0, 1);
									}
									else
									{
										parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(27910), ParseMode.Byte, writer, 0, 1);
									}
								}
								// A long shared chain that every version reads identically,
								// provided everything before it succeeded.
								parsed = parsed
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(27982), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(28006), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(28038), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28070), ref lineNumber)
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(28112), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(28124), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(28144), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28164), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28194), ref lineNumber)
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(28236), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(28254), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(28280), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28306), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28342), ref lineNumber)
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(28390), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(28404), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(28426), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28448), ref lineNumber);
								// Only versions at 30000 and above have this Byte entry (called
								// with 0 and 2) and the header entry after it.
								if (parsed && skinVersion >= 30000u)
								{
									parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28480), ParseMode.Byte, writer, 0, 2)
										&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28514), ref lineNumber);
								}
								// Ends with three UInt16 entries called with 0 and maxLineLength.
								// Their values are not kept in locals.
								parsed = parsed
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(28558), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28572), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(28604), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(28648), ref lineNumber)
									&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28670), ParseMode.UInt16, writer, 0, maxLineLength)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(28704), ref lineNumber)
									&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28724), ParseMode.UInt16, writer, 0, maxLineLength)
									&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28754), ParseMode.UInt16, writer, 0, maxLineLength);
								// First corner block. Below 30000 it reads only topLeft here, and
								// the layout and the other three corners come much later. At 30000
								// and above it reads the layout and all four corners here.
								if (parsed)
								{
									if (skinVersion < 30000u)
									{
										// A ParseMode.None entry called with 0 and 0 comes first.
										// Then two Int16 entries give topLeft, and each value is
										// copied out of shortField right after its call.
										parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(29188), ParseMode.None, writer, 0, 0)
											&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(29234), ParseMode.Int16, writer, minFieldCount, maxLineLength);
										if (parsed)
										{
											// The cast reinterprets the Int16 bits. For example,
											// -1 becomes 65535, and that larger number is what the
											// later ordering checks compare.
											topLeft.Horizontal = (ushort)shortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(29266), ParseMode.Int16, writer, minFieldCount, maxLineLength);
										}
										if (parsed)
										{
											topLeft.Vertical = (ushort)shortField;
										}
									}
									else
									{
										// Layout byte, called with 0 and 1. It has to be copied
										// from byteField before the next call, which may overwrite
										// shared fields.
										parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28786), ParseMode.Byte, writer, 0, 1);
										if (parsed)
										{
											layout = (MapLoader.SceneLayout)byteField;
											// The Int16 entries for topLeft use minFieldCount and
											// maxLineLength as their last two arguments. The other
											// corners use UInt16 mode with 0 and maxLineLength.
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28836), ParseMode.Int16, writer, minFieldCount, maxLineLength);
										}
										if (parsed)
										{
											topLeft.Horizontal = (ushort)shortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28880), ParseMode.Int16, writer, minFieldCount, maxLineLength);
										}
										if (parsed)
										{
											topLeft.Vertical = (ushort)shortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28924), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											// Every ushortField copy sits inside the next "if
											// (parsed)". A failed read therefore leaves the corner
											// at 0 instead of taking a stale value.
											topRight.Horizontal = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(28968), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											topRight.Vertical = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(29012), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											bottomRight.Horizontal = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(29056), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											bottomRight.Vertical = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(29100), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											bottomLeft.Horizontal = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(29144), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											bottomLeft.Vertical = ushortField;
										}
									}
								}
								// A shared chain of twenty entries that both versions read after
								// the first corner block.
								parsed = parsed
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(29298), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(29330), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(29370), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(29410), ref lineNumber)
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(29460), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(29484), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(29516), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(29548), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(29590), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(29614), ref lineNumber)
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(29652), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(29678), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(29712), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(29746), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(29790), ref lineNumber)
									&& ReadRecord(reader, writer, Resources2.StringTable.Text2(29846), ref lineNumber)
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(29870), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(29902), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(29934), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(29976), ref lineNumber);
								// Below 30000, a ParseMode.None entry called with 0 and 0 and one
								// record come next. Newer versions do not have these.
								if (parsed && skinVersion < 30000u)
								{
									parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(30030), ParseMode.None, writer, 0, 0)
										&& ReadRecord(reader, writer, Resources2.StringTable.Text2(30074), ref lineNumber);
								}
								// Four shared entries, after which the versions diverge for the
								// last time.
								parsed = parsed
									&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(30096), ref lineNumber)
									&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(30126), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30156), ref lineNumber)
									&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30196), ref lineNumber);
								// Below 30000 the file ends with the layout and the remaining
								// three corners. At 30000 and above the file ends with the long
								// chain in the else branch instead.
								if (parsed)
								{
									if (skinVersion < 30000u)
									{
										// Same layout entry shape as the newer format, called with
										// 0 and 1, but read near the end of the file here.
										parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(32210), ParseMode.Byte, writer, 0, 1);
										if (parsed)
										{
											layout = (MapLoader.SceneLayout)byteField;
											// topLeft is not read again in this branch. It keeps
											// the values from the earlier Int16 entries.
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(32260), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											topRight.Horizontal = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(32304), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											topRight.Vertical = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(32348), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											bottomRight.Horizontal = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(32392), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											bottomRight.Vertical = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(32436), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											bottomLeft.Horizontal = ushortField;
											parsed = ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(32480), ParseMode.UInt16, writer, 0, maxLineLength);
										}
										if (parsed)
										{
											bottomLeft.Vertical = ushortField;
										}
									}
									else
									{
										// Final chain for versions at 30000 and above. It mixes
										// Byte entries called with 0 and 1 or 0 and 2, and a
										// UInt16 entry called with 0 and 255. None of its values
										// are stored in locals.
										parsed = ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(30248), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30264), ref lineNumber)
											&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(30302), ParseMode.Byte, writer, 0, 1)
											&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(30330), ParseMode.UInt16, writer, 0, 255)
											&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(30378), ParseMode.Byte, writer, 0, 1)
											&& ReadRecord(reader, writer, Resources2.StringTable.Text2(30406), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(30422), ref lineNumber)
											&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(30446), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30470), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(30504), ref lineNumber)
											&& ReadRecord(reader, writer, Resources2.StringTable.Text2(30524), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(30544), ref lineNumber)
											&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(30572), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30600), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30638), ref lineNumber)
											&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(30678), ParseMode.Byte, writer, 0, 2)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30718), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30768), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(30820), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(30842), ref lineNumber)
											&& ReadRecord(reader, writer, Resources2.StringTable.Text2(30870), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(30898), ref lineNumber)
											&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(30934), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(30970), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31016), ref lineNumber)
											&& ParseKeyValueLine(reader, ref lineNumber, Resources2.StringTable.Text2(31064), ParseMode.Byte, writer, 0, 2)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31112), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31170), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(31230), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31248), ref lineNumber)
											&& ReadRecord(reader, writer, Resources2.StringTable.Text2(31288), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(31306), ref lineNumber)
											&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(31332), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31358), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(31394), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31420), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(31468), ref lineNumber)
											&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(31502), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31536), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31580), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(31636), ref lineNumber)
											&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(31672), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31708), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31754), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(31812), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31836), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(31882), ref lineNumber)
											&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(31914), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31946), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(31988), ref lineNumber)
											&& ReadPairedEntry(reader, writer, Resources2.StringTable.Text2(32042), ref lineNumber)
											&& ReadEntryBlock(reader, writer, Resources2.StringTable.Text2(32076), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(32110), ref lineNumber)
											&& ReadHeaderEntry(reader, writer, Resources2.StringTable.Text2(32154), ref lineNumber);
									}
								}
							}
							// The reader, stream and writer are closed here only after a complete
							// parse. On failure they are just disposed by the using blocks.
							if (parsed)
							{
								// Success is recorded before the explicit closes. Once these run,
								// the failure branch after the using blocks is skipped.
								failed = false;
								reader.Close();
								stream.Close();
								writer.Close();
							}
						}
					}
				}
				// This runs after all three using blocks have closed, so the output file is no
				// longer held open when it is deleted after a failed parse.
				if (failed)
				{
					File.Delete(outputPath);
					// False only when the first line failed, which has already been reported.
					if (reportLine)
					{
						// The message is built from the input path, a text, the line number
						// reached and another text, joined by ConcatText.
						object[] lineMessage = new object[4];
						lineMessage[0] = SettingsManager.ItemValues[30];
						lineMessage[1] = Resources2.StringTable.Text2(32524);
						lineMessage[2] = lineNumber;
						lineMessage[3] = Resources2.StringTable.Text2(32540);
						ShowMessage(ConcatText(lineMessage), Resources2.StringTable.Text2(32558), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
					}
					// Returns before the corner checks and the copy, so nothing is installed.
					return false;
				}
			}
			catch
			{
				// Any exception from opening, reading or writing lands here, reported with the
				// line number reached so far. The output file is not deleted on this path.
				ShowMessage(ConcatText(SettingsManager.ItemValues[30], Resources2.StringTable.Text2(32572), lineNumber), Resources2.StringTable.Text2(32588), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				// Also returns before the corner checks and the copy.
				return false;
			}
			// Only these two layouts get corner validation. Any other layout value goes straight
			// to the copy.
			if (layout == MapLoader.SceneLayout.Framed || layout == MapLoader.SceneLayout.FramedAlternate)
			{
				// In both the top row and the bottom row, the right corner must not lie left of
				// the left corner. For example, topLeft.Horizontal 100 with topRight.Horizontal 80
				// fails here. Equal values pass.
				if (topRight.Horizontal < topLeft.Horizontal || bottomRight.Horizontal < bottomLeft.Horizontal)
				{
					object[] array = new object[8];
					array[0] = Resources2.StringTable.Text2(32602);
					array[1] = topLeft.Horizontal;
					array[2] = Resources2.StringTable.Text2(32662);
					array[3] = topRight.Horizontal;
					array[4] = Resources2.StringTable.Text2(32676);
					array[5] = bottomRight.Horizontal;
					array[6] = Resources2.StringTable.Text2(32688);
					array[7] = bottomLeft.Horizontal;
					ShowMessage(ConcatText(array), Resources2.StringTable.Text2(32702), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
					return false;
				}
				// In both columns, the bottom corner must not lie above the top corner. The
				// comparison is on ushort values, so a wrapped negative Int16 on topLeft makes
				// this check fail.
				if (bottomLeft.Vertical < topLeft.Vertical || bottomRight.Vertical < topRight.Vertical)
				{
					object[] array2 = new object[8];
					array2[0] = Resources2.StringTable.Text2(32716);
					array2[1] = topLeft.Vertical;
					array2[2] = Resources2.StringTable.Text2(32776);
					array2[3] = topRight.Vertical;
					array2[4] = Resources2.StringTable.Text2(32790);
					array2[5] = bottomRight.Vertical;
					array2[6] = Resources2.StringTable.Text2(32802);
					array2[7] = bottomLeft.Vertical;
					ShowMessage(ConcatText(array2), Resources2.StringTable.Text2(32816), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
					return false;
				}
				// The corners pass if either both columns share their horizontal values or both
				// rows share their vertical values. For example, TL(10,20) TR(50,20) BR(60,90)
				// BL(10,90) has columns that are not aligned (50 is not 60) but rows that are
				// (20=20, 90=90), so it passes.
				bool columnsAligned = topLeft.Horizontal == bottomLeft.Horizontal && topRight.Horizontal == bottomRight.Horizontal;
				bool rowsAligned = topLeft.Vertical == topRight.Vertical && bottomRight.Vertical == bottomLeft.Vertical;
				// Fails only when neither alignment holds. The message lists all eight coordinates
				// in the same corner order as the two messages above.
				if (!columnsAligned && !rowsAligned)
				{
					object[] array3 = new object[16];
					array3[0] = Resources2.StringTable.Text2(32830);
					array3[1] = topLeft.Horizontal;
					array3[2] = Resources2.StringTable.Text2(32890);
					array3[3] = topRight.Horizontal;
					array3[4] = Resources2.StringTable.Text2(32902);
					array3[5] = bottomRight.Horizontal;
					array3[6] = Resources2.StringTable.Text2(32914);
					array3[7] = bottomLeft.Horizontal;
					array3[8] = Resources2.StringTable.Text2(32926);
					array3[9] = topLeft.Vertical;
					array3[10] = Resources2.StringTable.Text2(32938);
					array3[11] = topRight.Vertical;
					array3[12] = Resources2.StringTable.Text2(32950);
					array3[13] = bottomRight.Vertical;
					array3[14] = Resources2.StringTable.Text2(32962);
					array3[15] = bottomLeft.Vertical;
					ShowMessage(ConcatText(array3), Resources2.StringTable.Text2(32974), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
					return false;
				}
			}
			// Runs only after a full parse and passing corner checks. The copy overwrites an
			// existing target file.
			try
			{
				File.Copy(outputPath, targetPath, true);
			}
			catch
			{
				ShowMessage(Resources2.StringTable.Text2(32988), Resources2.StringTable.Text2(33012), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				// A failed copy is reported here, and failed makes the method return false. The
				// temporary file is still deleted below.
				failed = true;
			}
			// Errors while deleting the temporary file are ignored; the result is whether the
			// install succeeded.
			try
			{
				File.Delete(outputPath);
			}
			catch
			{
			}
			// True only when failed was cleared by the parse and never set again by the copy.
			return !failed;
		}
	}
}
