/*
 * Builds a filtered, scrollable index list and formats contact cells and recipient entries for it.
 * BuildLookups walks Clauses, optionally keeps only clauses carrying a given short value, and adds
 * a header entry whenever the first letter changes, plus one row per clause. Each entry spans a
 * position range from Rank to Score, and headers are gathered into Groups by their folded letter.
 * BuildAddressCell assembles one cell's text from title, postal code, address lines and note, and
 * classifies it into a kind that CellWeight turns into a weight. ProcessRecord appends one
 * formatted recipient for each email address of a contact.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace App
{
	internal partial class Indexer
	{
		/// <summary>
		/// Returns the filter actually applied, which is 0 when the requested filter is out of
		/// range.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ushort BuildLookups(ushort filter)
		{
			bool refresh = true;
			return this.BuildLookupsCore(filter, ref refresh);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private ushort BuildLookupsCore(ushort filter, ref bool refresh)
		{
			// Scroll state, Lookups and Groups are cleared first so entries from an earlier build
			// are not kept.
			ResetScrolls();
			ClearSpans(Lookups);
			ClearMarkers(Groups);
			// A filter at or past the Nodes count means no filter: with 5 nodes, a filter of 7
			// becomes 0, and the method returns 0.
			if (filter >= CountMarkers(Nodes))
			{
				filter = 0;
			}
			// Position advances by the header and row heights, so an entry's Rank is its first
			// position and its Score its last: a row of height 20 starting at 100 covers 100 to
			// 119.
			int position = ReadTop();
			// A space means no header or group has been emitted yet.
			char lastHeader = ' ';
			char lastGroup = ' ';
			// Marker counts every entry added, headers and rows alike, so it matches an entry's
			// index in the freshly cleared Lookups. Group Index and Codes hold these indexes.
			int marker = 0;
			int groupCount = 0;
			for (int index = 0; index < ItemCount(Clauses); index++)
			{
				SortKey key = Clauses[index];
				// Clauses whose ShortValues lack the filter add no entry and do not advance the
				// position.
				if (filter > 0)
				{
					bool found = false;
					for (int i = 0; i < CountOf(key.ShortValues); i++)
					{
						if (key.ShortValues[i] == filter)
						{
							found = true;
							break;
						}
					}
					if (!found)
					{
						continue;
					}
				}
				char letter = KanaConverter.LookupSecondary(CharAt(key.PrimaryKey, 0));
				// The alternate separator counts as the separator when there is no header yet or
				// the last header was the separator. That way the two never produce back-to-back
				// headers.
				if ((lastHeader == ' ' || lastHeader == SettingsLoader.SeparatorChar) && letter == SettingsLoader.AltSeparatorChar)
				{
					letter = SettingsLoader.SeparatorChar;
				}
				// Consecutive clauses with the same letter share one header.
				if (lastHeader != letter)
				{
					lastHeader = letter;
					RankedItem header = new RankedItem();
					header.Owner = EntryKind.Standard;
					header.Label = letter.ToString();
					header.Rank = position;
					position += HeaderHeight(SegmentCursor.Forward);
					header.Score = position - 1;
					Lookups.Add(header);
					// Headers are grouped by the primary form of their letter. For example,
					// headers at markers 0 and 3 that fold to the same letter give one group with
					// Index 0 and 3 in its Codes.
					letter = KanaConverter.LookupPrimary(letter);
					if (lastGroup != letter)
					{
						lastGroup = letter;
						TextItem group = new TextItem(true);
						group.Index = marker;
						group.Separator = letter;
						Groups.Add(group);
						groupCount++;
					}
					else
					{
						Groups[groupCount - 1].Codes.Add((short)marker);
					}
					marker++;
				}
				RankedItem item = new RankedItem();
				item.Index = index;
				item.Rank = position;
				position += RowHeight(SegmentCursor.Forward);
				item.Score = position - 1;
				Lookups.Add(item);
				marker++;
			}
			// The final position, the total extent of all entries, is stored under Kind.Group.
			SetValue(Kind.Group, position);
			UpdateState(Kind.Group);
			SetReady(false);
			return filter;
		}

		/// <summary>
		/// Postal gives 3, PostalOnly and Plain give 2, and NameOnly gives 1. Foreign, MultiLine,
		/// Empty and any other kind give 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int CellWeight(ExtendedItem.CellKind kind)
		{
			switch (kind)
			{
			case ExtendedItem.CellKind.Postal:
				return 3;
			case ExtendedItem.CellKind.PostalOnly:
				return 2;
			case ExtendedItem.CellKind.Plain:
				return 2;
			case ExtendedItem.CellKind.NameOnly:
				return 1;
			default:
				return 0;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void DrawLayout(IntPtr handle, ref NativeGdi.NativeSize dimensions, IntPtr context)
		{
			// An alignment of 0 means nothing is drawn.
			if ((int)FontLayoutLoader.Alignment == 0)
			{
				return;
			}
			try
			{
				// The header pair is read from Positions with arguments (10, 0) and (10, 1), and
				// each value is truncated to ushort.
				NativeGdi.UShortPair header = new NativeGdi.UShortPair((ushort)ReadPosition(FontLayoutLoader.Positions, 10, 0), (ushort)ReadPosition(FontLayoutLoader.Positions, 10, 1));
				// Any exception here is caught and dropped, so the caller never learns of a failed
				// draw.
				NativeGdi.DrawLayout(handle, ref dimensions, header, FontLayoutLoader.Origin, FontLayoutLoader.Extent, FontLayoutLoader.Padding, FontLayoutLoader.LabelWidth, FontLayoutLoader.LabelHeight, context);
			}
			catch
			{
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string ExpandTemplate(string text)
		{
			string result = "";
			// Each fullwidth digit ０ to ９ is replaced by its own resource string, and all other
			// characters are copied unchanged. Empty text yields "".
			for (int i = 0; i < LengthOf(text); i++)
			{
				char c = CharAt(text, i);
				switch (c)
				{
				case '０':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25182));
					break;
				case '１':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25188));
					break;
				case '２':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25194));
					break;
				case '３':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25200));
					break;
				case '４':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25206));
					break;
				case '５':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25212));
					break;
				case '６':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25218));
					break;
				case '７':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25224));
					break;
				case '８':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25230));
					break;
				case '９':
					result = (string)Concat(result, AppStrings.Resources2.GetString(25236));
					break;
				default:
					result = (string)ConcatChar(result, c);
					break;
				}
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string FormatValue(object value, bool full)
		{
			// A null value yields "". Otherwise the full form deletes two fragments in order, and
			// the short form deletes a single different fragment.
			if (value == null)
			{
				return "";
			}
			if (full)
			{
				return (string)ReplaceText(ReplaceText(AsText(value), AppStrings.Resources2.GetString(25242), ""), AppStrings.Resources2.GetString(25248), "");
			}
			return (string)ReplaceText(AsText(value), AppStrings.Resources2.GetString(25254), "");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool HasMatchingFlag(object label)
		{
			// The first entry whose Label equals the label decides the result, and later
			// duplicates are ignored. With no match, DefaultEnabled is returned.
			bool result = SettingsLoader.SettingEntry.DefaultEnabled;
			foreach (SettingsLoader.SettingEntry entry in SettingsLoader.Entries)
			{
				if (AreEqual(entry.Label, label))
				{
					result = entry.IsEnabled;
					break;
				}
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private ExtendedItem BuildAddressCell(out int count, string title, string address, string primary, string secondary, string note)
		{
			char postalMark = '〒';
			title = (string)NormalizeText(title, true);
			address = (string)NormalizeText(address, true);
			primary = (string)NormalizeText(primary, true);
			secondary = (string)NormalizeText(secondary, true);
			// The note is normalized with false, unlike the other four inputs.
			note = (string)NormalizeText(note, false);
			count = 0;
			ExtendedItem item = new ExtendedItem();
			item.Kind = ExtendedItem.CellKind.Plain;
			bool showPostalMark = AreEqual(ContactSettings.StatusText, AppStrings.Resources2.GetString(25260));
			bool reversed = HasText(title);
			StringBuilder builder = new StringBuilder();
			bool addressDone = false;
			// A matching title is written first. When reversed, it gets a prefix and suffix and
			// addressDone is set, which skips the postal code entirely.
			if (LengthOf(title) > 0 && TextMatches(title, SettingsLoader.SettingEntry.DefaultLabel))
			{
				if (AreEqual(title, AppStrings.Resources2.GetString(25280)))
				{
					title = AppStrings.Resources2.GetString(25332);
				}
				Append(builder, title);
				if (reversed)
				{
					InsertAt(builder, 0, AppStrings.Resources2.GetString(25342));
					Append(builder, AppStrings.Resources2.GetString(25386));
					count = 1;
					addressDone = true;
				}
				else
				{
					Append(builder, AppStrings.Resources2.GetString(25350));
				}
			}
			if (!addressDone && LengthOf(address) > 0)
			{
				// Two substitutions run before digit expansion, so their output can also contain
				// digits that get expanded.
				string postal = ExpandTemplate((string)ReplaceText(ReplaceText(address, AppStrings.Resources2.GetString(25356), AppStrings.Resources2.GetString(25362)), AppStrings.Resources2.GetString(25368), AppStrings.Resources2.GetString(25374)));
				if (reversed)
				{
					item.Kind = ExtendedItem.CellKind.Foreign;
					InsertAt(builder, 0, postal);
				}
				else
				{
					item.Kind = ExtendedItem.CellKind.Postal;
					// The postal mark form is used only for exactly 7 characters with no mark,
					// hyphen or space. For example, "1234567" becomes the mark, then "123", the
					// inserted string and "4567".
					if (showPostalMark && LengthOf(postal) == 7 && IndexOfAny(postal, new char[] { postalMark, '-', ' ' }) < 0)
					{
						Append(builder, postalMark.ToString());
						Append(builder, InsertText(postal, 3, AppStrings.Resources2.GetString(25380)));
					}
					else
					{
						Append(builder, postal);
					}
					Append(builder, AppStrings.Resources2.GetString(25386));
				}
				count = 1;
			}
			if (LengthOf(primary) > 0 || LengthOf(secondary) > 0)
			{
				// Because of the front inserts, the reversed text reads: secondary, a separator
				// (omitted when secondary already ends in a comma), another separator, primary,
				// then a trailing string when primary is present, then whatever was already built.
				if (reversed)
				{
					if (LengthOf(primary) > 0)
					{
						InsertAt(builder, 0, AppStrings.Resources2.GetString(25404));
					}
					if (LengthOf(secondary) > 0)
					{
						InsertAt(builder, 0, primary);
						InsertAt(builder, 0, AppStrings.Resources2.GetString(25410));
						if (CharAt(secondary, LengthOf(secondary) - 1) != ',')
						{
							InsertAt(builder, 0, AppStrings.Resources2.GetString(25416));
						}
						InsertAt(builder, 0, secondary);
					}
					else
					{
						InsertAt(builder, 0, primary);
					}
				}
				else
				{
					if (LengthOf(primary) > 0)
					{
						Append(builder, primary);
						Append(builder, AppStrings.Resources2.GetString(25392));
						Append(builder, secondary);
					}
					else
					{
						Append(builder, secondary);
					}
					Append(builder, AppStrings.Resources2.GetString(25398));
				}
				count = 1;
			}
			else
			{
				// With no address lines, Postal narrows to PostalOnly and Plain to NameOnly.
				// Foreign stays Foreign.
				switch (item.Kind)
				{
				case ExtendedItem.CellKind.Postal:
					item.Kind = ExtendedItem.CellKind.PostalOnly;
					break;
				case ExtendedItem.CellKind.Plain:
					item.Kind = ExtendedItem.CellKind.NameOnly;
					break;
				}
			}
			if (LengthOf(note) > 0)
			{
				if (reversed)
				{
					// A reversed note containing a newline sets MultiLine, replacing whatever kind
					// was chosen before.
					string[] lines = note.Split(new char[] { '\n' });
					if (lines.Length > 1)
					{
						item.Kind = ExtendedItem.CellKind.MultiLine;
					}
					InsertAt(builder, 0, AppStrings.Resources2.GetString(25422));
					if (CharAt(note, LengthOf(note) - 1) != ',')
					{
						InsertAt(builder, 0, AppStrings.Resources2.GetString(25428));
					}
					InsertAt(builder, 0, note);
				}
				else
				{
					Append(builder, note);
				}
				count = 1;
			}
			else if (item.Kind == ExtendedItem.CellKind.NameOnly)
			{
				item.Kind = ExtendedItem.CellKind.Empty;
			}
			item.Details = builder.ToString();
			return item;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void MarkFlags(SortKey key, ExtendedItem item, byte flag)
		{
			// Keys that are not enabled leave the item untouched.
			if (!key.IsEnabled)
			{
				return;
			}
			// A key with no ByteValues marks the item and is given the list 0, 16, 32. Because
			// this changes the key, later calls take the Contains path. Neither branch ever sets
			// the flags back to false.
			if (key.ByteValues == null)
			{
				item.IsLocked = true;
				item.IsVisible = true;
				key.ByteValues = new List<byte>();
				key.ByteValues.Add(0);
				key.ByteValues.Add(16);
				key.ByteValues.Add(32);
			}
			else if (key.ByteValues.Contains(flag))
			{
				item.IsLocked = true;
				item.IsVisible = true;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string FormatRecipient(object source, object body)
		{
			// The source argument becomes the cleaned body of the entry and body its tail.
			StringBuilder builder = new StringBuilder();
			AppendRecipient(builder, source, body);
			return builder.ToString();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AppendRecipient(object target, object body, object tail)
		{
			Append(target, AppStrings.Resources2.GetString(25434));
			// Eleven replacements run in order on the body, so each one sees the output of the
			// previous one. The first five substitute text and the last six delete it.
			Append(target, ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(body, AppStrings.Resources2.GetString(25440), AppStrings.Resources2.GetString(25446)), AppStrings.Resources2.GetString(25452), AppStrings.Resources2.GetString(25458)), AppStrings.Resources2.GetString(25464), AppStrings.Resources2.GetString(25470)), AppStrings.Resources2.GetString(25476), AppStrings.Resources2.GetString(25482)), AppStrings.Resources2.GetString(25488), AppStrings.Resources2.GetString(25494)), AppStrings.Resources2.GetString(25500), ""), AppStrings.Resources2.GetString(25506), ""), AppStrings.Resources2.GetString(25512), ""), AppStrings.Resources2.GetString(25518), ""), AppStrings.Resources2.GetString(25524), ""), AppStrings.Resources2.GetString(25530), ""));
			Append(target, AppStrings.Resources2.GetString(25536));
			Append(target, tail);
			Append(target, AppStrings.Resources2.GetString(25544));
		}

		/// <summary>
		/// The report and length are shared with the caller and accumulate across calls. Info is
		/// overwritten by the lookup for each key.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ProcessRecord(StringBuilder report, ref PhoneStatusWindow.EmailInfo info, ref int length, SortKey key)
		{
			// The contact is found by its item id. One missing from the store adds nothing.
			if (PhoneStatusWindow.IContact_GetEmailInfo(PhoneStatusWindow.OutlookAppHandle, key.Revision, ref info) != 0)
			{
				return;
			}
			// Each address becomes one recipient under the display name, and length counts the
			// recipients. A separator goes only between recipients, as in JoinRecentEntries.
			foreach (string address in new string[] { info.Email1Address, info.Email2Address, info.Email3Address })
			{
				// Empty addresses add neither a separator nor a recipient.
				if (TextLength(address) <= 0)
				{
					continue;
				}
				if (BuilderLength(report) > 0)
				{
					Append(report, AppStrings.Resources2.byz(22168));
				}
				AppendRecipient(report, key.SecondaryKey, address);
				length++;
			}
		}
	}
}
