/*
 * Keeps one Record for each PriorityLevel value and saves them in a versioned binary file in the
 * application directory, with separate numbered files that each hold a single record. LoadStore
 * builds a default store, reads record blocks from disk over it by level byte, then removes two
 * entries and sorts. SaveAll first gives the first entry fresh samples where the enabled entries
 * call for them, then writes Base first, the other entries, and Default last. LoadRecord and
 * SaveRecord handle the numbered files and use MergeSession to share the Session, Window and
 * Extended sections with the Base entry. Both save paths write to a temporary file and then copy
 * it over the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.WindowsMobile;
using Microsoft.WindowsMobile.Status;
namespace Dialogs
{
	internal partial class EntryStore
	{
		/// <summary>
		/// Written as the first byte of every file. A reader only parses files whose first byte is
		/// at most this value; otherwise the defaults stay. Version 0 files have no Source byte and
		/// store sample states as a plain flag.
		/// </summary>
		public const byte FormatVersion = 1;
		public const string ChargesFolder = "charges\\";
		private const string PlansFileName = "call_plans.dat";
		private const string PrefixPlansFileName = "prefix_plans%%.dat";
		/// <summary>
		/// Second byte of the store file. It is read back unchanged and written back unchanged, and
		/// the constructor sets it to 1.
		/// </summary>
		public byte Version;
		/// <summary>
		/// After the constructor this holds 17 records in level order. After the trim in LoadStore
		/// or ResetToDefaults it holds 15, in the order Record's comparison gives, so a record's
		/// position no longer matches its level.
		/// </summary>
		public List<Record> Entries;
		public EntryStore()
		{
			ResetCache();
			RegisterStore(this);
			this.Version = 1;
			this.Entries = new List<Record>();
			// Entry i gets level (PriorityLevel)i, so Entries[n].Level is n until the list is
			// trimmed. LoadStore relies on this when it indexes by the level byte it reads.
			for (int i = 0; i < 17; i++)
			{
				Record record = new Record((Record.PriorityLevel)i);
				this.Entries.Add(record);
			}
			// Only the entry at position 12 is set to Enabled here; the others keep the Source
			// that Record's constructor gives them.
			this.Entries[12].Source = SettingsManager.ItemState.Enabled;
		}
		/// <summary>
		/// Replaces the caller's reference with a fresh store, shaped exactly like LoadStore's
		/// result.
		/// </summary>
		public static void ResetToDefaults(ref EntryStore store)
		{
			store = new EntryStore();
			// The second removal sees the list already shifted down by one. So the two calls drop
			// the records first at positions 5 and 6, leaving 15.
			RemoveEntryAt(store.Entries, 5);
			RemoveEntryAt(store.Entries, 5);
			SortEntries(store.Entries);
		}
		public static EntryStore LoadStore()
		{
			EntryStore store = new EntryStore();
			string path = (string)ConcatStrings(SettingsManager.AppDirectory, Resources2.StringTable.Text2(882));
			if (FileExists(path))
			{
				try
				{
					BinaryReader binaryReader = new BinaryReader((Stream)OpenFile(path, FileMode.Open));
					try
					{
						byte fileVersion = ReadByteValue(binaryReader);
						if (fileVersion <= FormatVersion)
						{
							store.Version = ReadByteValue(binaryReader);
							// The count is capped at the 17 slots. For example, a stored count of
							// 20 reads only 17 blocks and ignores the rest of the file.
							int count = ReadUShortValue(binaryReader);
							if (count > 17)
							{
								count = 17;
							}
							for (int j = 0; j < count; j++)
							{
								// The block's leading level byte picks the slot, and the untrimmed
								// list still maps level n to index n. If two blocks have the same
								// level byte, the second overwrites the fields of the same record.
								Record record = store.Entries[ReadByteValue(binaryReader)];
								ReadRecordFields(binaryReader, record, fileVersion);
							}
						}
						CloseReader(binaryReader);
					}
					finally
					{
						if (binaryReader != null)
						{
							DisposeObject(binaryReader);
						}
					}
				}
				catch
				{
					// A read error drops the partly filled store and starts again from a fresh
					// default one. The trim and sort below still run on it.
					store = new EntryStore();
					ShowError(Resources2.StringTable.Text2(930), Resources2.StringTable.Text2(954));
				}
			}
			// The same trim and sort as in ResetToDefaults run whether the file was read, missing or
			// broken, so every caller gets the same list shape.
			RemoveEntryAt(store.Entries, 5);
			RemoveEntryAt(store.Entries, 5);
			SortEntries(store.Entries);
			return store;
		}
		/// <summary>
		/// Reads one record body after the caller has used its level byte. The order matches
		/// WriteEntryFields: Source byte (version 1 and up), label for CustomA and CustomB,
		/// timeout, Session block, optional Window with start and end ticks, optional Extended with
		/// its Binding byte, then two trailing flags from version 1 on.
		/// </summary>
		public static void ReadEntryFields(object reader, object entry, int version)
		{
			Record record = (Record)entry;
			if (version != 0)
			{
				record.Source = (SettingsManager.ItemState)ReadByteValue(reader);
			}
			else
			{
				// Version 0 files carry no Source byte, so the record falls back to Enabled.
				record.Source = SettingsManager.ItemState.Enabled;
			}
			// These default states matter only for version 0 files, where ReadSessionFields turns
			// a non-zero flag into the default state. For Default records, all three sections map
			// to Session.
			Sample.SampleState sessionState = Sample.SampleState.Session;
			Sample.SampleState windowState = Sample.SampleState.Windowed;
			Sample.SampleState extendedState = Sample.SampleState.Extended;
			switch (record.Level)
			{
				case Record.PriorityLevel.Default:
					windowState = Sample.SampleState.Session;
					extendedState = Sample.SampleState.Session;
					break;
				case Record.PriorityLevel.CustomA:
				case Record.PriorityLevel.CustomB:
					record.Label = (string)ReadStringValue(reader);
					break;
			}
			record.TimeoutSeconds = ReadUShortValue(reader);
			ReadSessionData(reader, record.Session, sessionState, version);
			if (ReadBoolValue(reader))
			{
				record.Window = new TimeWindow();
				// The times are rebuilt from the tick counts that WriteEntryFields stores with
				// Ticks.
				record.Window.StartTime = new TimeSpan(ReadInt64Value(reader));
				record.Window.EndTime = new TimeSpan(ReadInt64Value(reader));
				ReadSessionData(reader, record.Window, windowState, version);
			}
			if (ReadBoolValue(reader))
			{
				record.Extended = new ExtendedSession();
				record.Extended.Binding = (SettingsManager.ItemState)ReadByteValue(reader);
				ReadSessionData(reader, record.Extended, extendedState, version);
			}
			// These two booleans are read only to move the reader past the two flags that
			// WriteEntryFields writes at the end of every entry.
			if (version > 0)
			{
				ReadBoolValue(reader);
				ReadBoolValue(reader);
			}
		}
		/// <summary>
		/// Reads offset and scale, then a presence flag. If the flag is false it returns and leaves
		/// CurrentSample untouched. Otherwise it reads a new sample's state, duration ticks,
		/// minimum and maximum.
		/// </summary>
		private static void ReadSessionFields(object reader, object target, Sample.SampleState defaultState, int version)
		{
			Session session = (Session)target;
			session.Offset = ReadDoubleValue(reader);
			session.Scale = ReadDoubleValue(reader);
			if (!ReadBoolValue(reader))
			{
				return;
			}
			session.CurrentSample = new Sample();
			byte state = ReadByteValue(reader);
			// From version 1 the byte is the state itself. In version 0 it is a flag: for example,
			// a byte of 1 in a Window block becomes Windowed, and 0 becomes None.
			if (version >= 1)
			{
				session.CurrentSample.State = (Sample.SampleState)state;
			}
			else if (state != 0)
			{
				session.CurrentSample.State = defaultState;
			}
			else
			{
				session.CurrentSample.State = Sample.SampleState.None;
			}
			session.CurrentSample.Duration = new TimeSpan(ReadInt64Value(reader));
			session.CurrentSample.Minimum = ReadDoubleValue(reader);
			session.CurrentSample.Maximum = ReadDoubleValue(reader);
		}
		/// <summary>
		/// Before writing, this passes the sample state of each enabled entry to
		/// CallRecord.IsRateApplicable, which can set three flags. For each flag that is set, the
		/// first entry gets a new sample in that section. Any error, including during the file
		/// copy, ends in a message box.
		/// </summary>
		public static void SaveAll(object target)
		{
			EntryStore store = (EntryStore)target;
			try
			{
				bool needSession = false;
				bool needExtended = false;
				bool needWindow = false;
				// This is position 0 after sorting, not a fixed level. It also goes to
				// IsRateApplicable as its last argument.
				Record first = store.Entries[0];
				foreach (Record entry in store.Entries)
				{
					// Disabled entries are skipped, so their samples never set a flag.
					if (entry.Source == SettingsManager.ItemState.Disabled)
					{
						continue;
					}
					if (entry.Session.CurrentSample != null)
					{
						CallRecord.IsRateApplicable(entry.Session.CurrentSample.State, ref needSession, ref needExtended, ref needWindow, true, first);
					}
					if (entry.Extended != null && entry.Extended.CurrentSample != null)
					{
						CallRecord.IsRateApplicable(entry.Extended.CurrentSample.State, ref needSession, ref needExtended, ref needWindow, true, first);
					}
					if (entry.Window != null && entry.Window.CurrentSample != null)
					{
						CallRecord.IsRateApplicable(entry.Window.CurrentSample.State, ref needSession, ref needExtended, ref needWindow, true, first);
					}
				}
				if (needSession)
				{
					first.Session.CurrentSample = new Sample();
				}
				if (needExtended)
				{
					// A section created here takes its offset and scale from the first entry's
					// Session, so the new sample starts with the same scaling.
					if (first.Extended == null)
					{
						first.Extended = new ExtendedSession();
						first.Extended.Offset = first.Session.Offset;
						first.Extended.Scale = first.Session.Scale;
					}
					first.Extended.CurrentSample = new Sample();
				}
				if (needWindow)
				{
					if (first.Window == null)
					{
						first.Window = new TimeWindow();
						first.Window.Offset = first.Session.Offset;
						first.Window.Scale = first.Session.Scale;
					}
					first.Window.CurrentSample = new Sample();
				}
				// If the Extended sample is marked Windowed while the Window sample is marked
				// Extended, the Extended one is reset to None. Only the Window sample's state
				// remains.
				if (first.Extended != null && first.Extended.CurrentSample != null && first.Window != null && first.Window.CurrentSample != null && first.Extended.CurrentSample.State == Sample.SampleState.Windowed && first.Window.CurrentSample.State == Sample.SampleState.Extended)
				{
					first.Extended.CurrentSample.State = Sample.SampleState.None;
				}
				string targetPath = (string)ConcatStrings(SettingsManager.AppDirectory, Resources2.StringTable.Text2(968));
				string tempPath = (string)ConcatStrings(SettingsManager.AppDirectory, Resources2.StringTable.Text2(1016));
				// The file is fully written and closed before it is copied over the target. A
				// failure before the copy leaves the previous file in place.
				BinaryWriter binaryWriter = new BinaryWriter((Stream)OpenFile(tempPath, FileMode.Create));
				try
				{
					WriteByteValue(binaryWriter, FormatVersion);
					WriteByteValue(binaryWriter, store.Version);
					// The count is the list size, and every entry is written once in the steps
					// below. A null Base or Default writes nothing, so the count still matches the
					// blocks written, as long as each level appears only once.
					WriteUShortValue(binaryWriter, (ushort)GetEntryCount(store.Entries));
					Record pending = null;
					foreach (Record entry in store.Entries)
					{
						if (entry.Level == Record.PriorityLevel.Base)
						{
							pending = entry;
							break;
						}
					}
					// Base goes first and Default last. The reader places blocks by their level
					// byte, so the order on disk does not change where they land.
					WriteEntry(binaryWriter, pending);
					pending = null;
					foreach (Record entry in store.Entries)
					{
						switch (entry.Level)
						{
							case Record.PriorityLevel.Default:
								pending = entry;
								break;
							case Record.PriorityLevel.Base:
								break;
							default:
								WriteEntry(binaryWriter, entry);
								break;
						}
					}
					WriteEntry(binaryWriter, pending);
					CloseWriter(binaryWriter);
				}
				finally
				{
					if (binaryWriter != null)
					{
						DisposeObject(binaryWriter);
					}
				}
				CopyFile(tempPath, targetPath, true);
				try
				{
					// A failed delete is ignored, because the target has already been replaced.
					DeleteFile(tempPath);
				}
				catch
				{
				}
			}
			catch
			{
				ShowError(Resources2.StringTable.Text2(1056), Resources2.StringTable.Text2(1082));
			}
		}
		/// <summary>
		/// Writes the level byte, then the fields ReadEntryFields reads in the same order. For
		/// Window and Extended, the start and end ticks or the Binding byte come before offset and
		/// scale, which is where ReadSessionFields expects them. A null entry writes nothing.
		/// </summary>
		public static void WriteEntryFields(object writer, object entry)
		{
			if (entry == null)
			{
				return;
			}
			Record record = (Record)entry;
			WriteByteValue(writer, (byte)record.Level);
			WriteByteValue(writer, (byte)record.Source);
			switch (record.Level)
			{
				case Record.PriorityLevel.CustomA:
				case Record.PriorityLevel.CustomB:
					WriteStringValue(writer, record.Label);
					break;
			}
			WriteUShortValue(writer, record.TimeoutSeconds);
			WriteDoubleValue(writer, record.Session.Offset);
			WriteDoubleValue(writer, record.Session.Scale);
			if (record.Session.CurrentSample != null)
			{
				WriteBoolValue(writer, true);
				WriteTimingBlock(writer, record.Session.CurrentSample);
			}
			else
			{
				WriteBoolValue(writer, false);
			}
			if (record.Window != null)
			{
				WriteBoolValue(writer, true);
				WriteInt64Value(writer, record.Window.StartTime.Ticks);
				WriteInt64Value(writer, record.Window.EndTime.Ticks);
				WriteDoubleValue(writer, record.Window.Offset);
				WriteDoubleValue(writer, record.Window.Scale);
				if (record.Window.CurrentSample != null)
				{
					WriteBoolValue(writer, true);
					WriteTimingBlock(writer, record.Window.CurrentSample);
				}
				else
				{
					WriteBoolValue(writer, false);
				}
			}
			else
			{
				WriteBoolValue(writer, false);
			}
			if (record.Extended != null)
			{
				WriteBoolValue(writer, true);
				WriteByteValue(writer, (byte)record.Extended.Binding);
				WriteDoubleValue(writer, record.Extended.Offset);
				WriteDoubleValue(writer, record.Extended.Scale);
				if (record.Extended.CurrentSample != null)
				{
					WriteBoolValue(writer, true);
					WriteTimingBlock(writer, record.Extended.CurrentSample);
				}
				else
				{
					WriteBoolValue(writer, false);
				}
			}
			else
			{
				WriteBoolValue(writer, false);
			}
			WriteBoolValue(writer, false);
			WriteBoolValue(writer, false);
		}
		/// <summary>
		/// The order here (state, duration ticks, minimum, maximum) is what ReadSessionFields reads
		/// after the presence flag.
		/// </summary>
		private static void WriteSampleFields(object writer, object value)
		{
			Sample sample = (Sample)value;
			WriteByteValue(writer, (byte)sample.State);
			WriteInt64Value(writer, sample.Duration.Ticks);
			WriteDoubleValue(writer, sample.Minimum);
			WriteDoubleValue(writer, sample.Maximum);
		}
		/// <summary>
		/// Returns null for an index of 0 or less. It also returns null for a missing file unless
		/// mergeMissing is set; in that case a default Base-level record goes on to the merge. A
		/// read error shows a message but still returns whatever was read, merged with Base.
		/// </summary>
		public static Record LoadRecord(object store, int index, bool mergeMissing)
		{
			Record record = null;
			if (index <= 0)
			{
				return record;
			}
			record = new Record(Record.PriorityLevel.Base);
			// The file name comes from a string-table template, with one substring replaced by the
			// index's decimal text.
			string path = (string)ConcatThree(SettingsManager.AppDirectory, Resources2.StringTable.Text2(1096), ReplaceText(Resources2.StringTable.Text2(1116), Resources2.StringTable.Text2(1156), index.ToString()));
			if (FileExists(path))
			{
				try
				{
					BinaryReader binaryReader = new BinaryReader((Stream)OpenFile(path, FileMode.Open));
					try
					{
						byte fileVersion = ReadByteValue(binaryReader);
						if (fileVersion <= FormatVersion)
						{
							// The stored level byte replaces the Base level the record was created
							// with.
							record.Level = (Record.PriorityLevel)ReadByteValue(binaryReader);
							ReadRecordFields(binaryReader, record, fileVersion);
						}
						CloseReader(binaryReader);
					}
					finally
					{
						if (binaryReader != null)
						{
							DisposeObject(binaryReader);
						}
					}
				}
				catch
				{
					ShowError(Resources2.StringTable.Text2(1164), Resources2.StringTable.Text2(1188));
				}
			}
			else if (!mergeMissing)
			{
				return null;
			}
			// Base is found by level rather than by position, because the store's list has been
			// trimmed and sorted.
			Record baseRecord = (Record)FindEntryByKind(store, Record.PriorityLevel.Base);
			if (baseRecord != null)
			{
				// With replace false and fillMissing true, only sections the record lacks are set
				// to Base's sections.
				MergeSession<Session>(ref record.Session, baseRecord.Session, false, true);
				MergeSession<TimeWindow>(ref record.Window, baseRecord.Window, false, true);
				MergeSession<ExtendedSession>(ref record.Extended, baseRecord.Extended, false, true);
			}
			return record;
		}
		public static Record FindByKind(object store, Record.PriorityLevel kind)
		{
			Record found = null;
			foreach (Record entry in ((EntryStore)store).Entries)
			{
				if (entry.Level == kind)
				{
					found = entry;
					break;
				}
			}
			return found;
		}
		/// <summary>
		/// Writes the format byte and one entry to a temporary file, then gives the entry's
		/// sections to Base and copies the temporary file over the target. An index of 0 or less
		/// does nothing.
		/// </summary>
		public static void SaveRecord(object store, object entry, int index)
		{
			try
			{
				if (index <= 0)
				{
					return;
				}
				string targetPath = (string)ConcatThree(SettingsManager.AppDirectory, Resources2.StringTable.Text2(1202), ReplaceText(Resources2.StringTable.Text2(1222), Resources2.StringTable.Text2(1262), index.ToString()));
				string tempPath = (string)ConcatThree(SettingsManager.AppDirectory, Resources2.StringTable.Text2(1270), ReplaceText(Resources2.StringTable.Text2(1282), Resources2.StringTable.Text2(1322), index.ToString()));
				BinaryWriter binaryWriter = new BinaryWriter((Stream)OpenFile(tempPath, FileMode.Create));
				try
				{
					WriteByteValue(binaryWriter, FormatVersion);
					WriteEntry(binaryWriter, entry);
					CloseWriter(binaryWriter);
				}
				finally
				{
					if (binaryWriter != null)
					{
						DisposeObject(binaryWriter);
					}
				}
				Record baseRecord = (Record)FindEntryByKind(store, Record.PriorityLevel.Base);
				if (baseRecord == null)
				{
					// This exception lands in the outer catch. The error message is shown and the
					// target file is never replaced.
					throw new ApplicationException();
				}
				// Because replace is true, Base takes the entry's sections even when they are
				// null. For example, an entry with no Window leaves Base with no Window.
				MergeSession<Session>(ref baseRecord.Session, ((Record)entry).Session, true, false);
				MergeSession<TimeWindow>(ref baseRecord.Window, ((Record)entry).Window, true, false);
				MergeSession<ExtendedSession>(ref baseRecord.Extended, ((Record)entry).Extended, true, false);
				CopyFile(tempPath, targetPath, true);
				try
				{
					DeleteFile(tempPath);
				}
				catch
				{
				}
			}
			catch
			{
				ShowError(Resources2.StringTable.Text2(1330), Resources2.StringTable.Text2(1356));
			}
		}
		/// <summary>
		/// Sets Base to Enabled if any visible settings entry has a record file whose Source is not
		/// Disabled, and to Disabled otherwise. It then saves the whole store.
		/// </summary>
		public static void Reconcile(object store)
		{
			Record baseRecord = (Record)FindEntryByKind(store, Record.PriorityLevel.Base);
			if (baseRecord == null)
			{
				return;
			}
			int index = 0;
			while (index < CountItems(SettingsManager.Entries))
			{
				if (SettingsManager.Entries[index].Visibility != 0)
				{
					// Settings entry n maps to record file n + 1, since LoadRecord rejects indexes
					// of 0 or less. With mergeMissing false, a missing file gives null and the
					// scan continues. For example, with visibilities 0, 1, 1, a missing file 2 and
					// an enabled file 3, the scan stops at index 2 and Base becomes Enabled.
					Record record = (Record)LoadEntryAt(store, index + 1, false);
					if (record != null && record.Source != SettingsManager.ItemState.Disabled)
					{
						break;
					}
				}
				index++;
			}
			// The scan stops early only when it finds an enabled record, so an index below the
			// count means one was found.
			if (index < CountItems(SettingsManager.Entries))
			{
				baseRecord.Source = SettingsManager.ItemState.Enabled;
			}
			else
			{
				baseRecord.Source = SettingsManager.ItemState.Disabled;
			}
			SaveEntries(store);
		}
		internal static void ResetCache()
		{
			Diagnostics2.AppConfig.Reset();
		}
		internal static void RegisterStore(object store)
		{
		}
		// LoadRecord (false, true) fills a section the record lacks from Base; SaveRecord (true, false)
		// hands the entry's section to Base.
		internal static void MergeSession<T>(ref T target, T source, bool replace, bool fillMissing)
		{
			if (replace || (fillMissing && target == null))
			{
				target = source;
			}
		}
		internal static void RemoveEntryAt(object list, int index)
		{
			((List<Record>)list).RemoveAt(index);
		}
		internal static void SortEntries(object list)
		{
			((List<Record>)list).Sort();
		}
		internal static object ConcatStrings(object first, object second)
		{
			return string.Concat((string)first, (string)second);
		}
		internal static bool FileExists(object path)
		{
			return File.Exists((string)path);
		}
		internal static object OpenFile(object path, FileMode mode)
		{
			return File.Open((string)path, mode);
		}
		internal static byte ReadByteValue(object reader)
		{
			return ((BinaryReader)reader).ReadByte();
		}
		internal static ushort ReadUShortValue(object reader)
		{
			return ((BinaryReader)reader).ReadUInt16();
		}
		internal static void ReadRecordFields(object reader, object entry, int version)
		{
			ReadEntryFields(reader, entry, version);
		}
		internal static void CloseReader(object reader)
		{
			((BinaryReader)reader).Close();
		}
		internal static void DisposeObject(object value)
		{
			((IDisposable)value).Dispose();
		}
		internal static DialogResult ShowError(object text, object caption)
		{
			return MessageBox.Show((string)text, (string)caption);
		}
		internal static object ReadStringValue(object reader)
		{
			return ((BinaryReader)reader).ReadString();
		}
		internal static void ReadSessionData(object reader, object target, Sample.SampleState defaultState, int version)
		{
			ReadSessionFields(reader, target, defaultState, version);
		}
		internal static bool ReadBoolValue(object reader)
		{
			return ((BinaryReader)reader).ReadBoolean();
		}
		internal static long ReadInt64Value(object reader)
		{
			return ((BinaryReader)reader).ReadInt64();
		}
		internal static double ReadDoubleValue(object reader)
		{
			return ((BinaryReader)reader).ReadDouble();
		}
		internal static void WriteByteValue(object writer, byte value)
		{
			((BinaryWriter)writer).Write(value);
		}
		internal static int GetEntryCount(object list)
		{
			return ((List<Record>)list).Count;
		}
		internal static void WriteUShortValue(object writer, ushort value)
		{
			((BinaryWriter)writer).Write(value);
		}
		internal static void WriteEntry(object writer, object entry)
		{
			WriteEntryFields(writer, entry);
		}
		internal static void CloseWriter(object writer)
		{
			((BinaryWriter)writer).Close();
		}
		internal static void CopyFile(object source, object destination, bool overwrite)
		{
			File.Copy((string)source, (string)destination, overwrite);
		}
		internal static void DeleteFile(object path)
		{
			File.Delete((string)path);
		}
		internal static void WriteStringValue(object writer, object value)
		{
			((BinaryWriter)writer).Write((string)value);
		}
		internal static void WriteDoubleValue(object writer, double value)
		{
			((BinaryWriter)writer).Write(value);
		}
		internal static void WriteBoolValue(object writer, bool value)
		{
			((BinaryWriter)writer).Write(value);
		}
		internal static void WriteTimingBlock(object writer, object sample)
		{
			WriteSampleFields(writer, sample);
		}
		internal static void WriteInt64Value(object writer, long value)
		{
			((BinaryWriter)writer).Write(value);
		}
		internal static object ReplaceText(object text, object oldValue, object newValue)
		{
			return ((string)text).Replace((string)oldValue, (string)newValue);
		}
		internal static object ConcatThree(object first, object second, object third)
		{
			return string.Concat((string)first, (string)second, (string)third);
		}
		internal static object FindEntryByKind(object store, Record.PriorityLevel kind)
		{
			return FindByKind(store, kind);
		}
		internal static object LoadEntryAt(object store, int index, bool mergeMissing)
		{
			return LoadRecord(store, index, mergeMissing);
		}
		/// <summary>
		/// This is used only with SettingsManager.Entries in Reconcile, which is why it casts to a
		/// list of SkinEntry.
		/// </summary>
		internal static int CountItems(object list)
		{
			return ((List<SettingsManager.SkinEntry>)list).Count;
		}
		internal static void SaveEntries(object store)
		{
			SaveAll(store);
		}
	}
}
