/*
 * Keeps month-long charge periods, each with a start, end, duration, charge and up to three sets
 * of 17 time slots, and reads and writes the whole list as one binary file. FindCharge looks up
 * the period holding a day in the shared newest-first list Indexer.Stamps, or inserts a new one in
 * its place when none holds it. AllocateSlots uses IsRateApplicable to decide, from the current
 * pattern's entries, which slot sets a record needs; it runs after each record is loaded and on
 * ClearRecord. SaveRecords and LoadRecords share one per-record layout, with each slot set written
 * and read through the flag, count and ticks helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.IO;

namespace Dialogs {
	
	internal partial class CallRecord 
	{
		private const string DataFileName = "call_charges.dat";
		/// <summary>
		/// StartedAt and EndedAt bound a half-open period: FindCharge treats a day as inside when
		/// StartedAt &lt;= day &lt; EndedAt.
		/// </summary>
		public DateTime StartedAt;
		public DateTime EndedAt;
		public DateTime ModifiedAt;
		public TimeSpan Duration;
		public double Charge;
		/// <summary>
		/// Each slot set is either null, when the set is not in use, or an array of exactly 17
		/// entries.
		/// </summary>
		public TimeSpan[] PeakSlots;
		public TimeSpan[] OffPeakSlots;
		public TimeSpan[] WeekendSlots;
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public CallRecord()
		{
			// Runs on every construction, including once per record during LoadRecords.
			CallRecord.RefreshCharges();
			InitializeRecord(this);
			this.StartedAt = DateTime.MinValue;
			this.EndedAt = DateTime.MinValue;
			this.ModifiedAt = DateTime.MinValue;
			this.Duration = TimeSpan.Zero;
			this.Charge = 0.0;
			this.PeakSlots = null;
			this.OffPeakSlots = null;
			this.WeekendSlots = null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ClearRecord(object target)
		{
			CallRecord record = (CallRecord)target;
			record.Charge = 0.0;
			record.Duration = TimeSpan.Zero;
			record.PeakSlots = null;
			record.OffPeakSlots = null;
			record.WeekendSlots = null;
			// The three sets are nulled first because AllocateSlots keeps any array that is
			// already there, so this step is what gives the record fresh zeroed arrays.
			CallRecord.RebuildSlots(target);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void AllocateSlots(object target)
		{
			CallRecord record = (CallRecord)target;
			_ = MainForm.CurrentPattern.Entries[0];
			bool usesPeak = false;
			bool usesOffPeak = false;
			bool usesWeekend = false;
			// Disabled entries are skipped. A sample in one of the three known states marks that
			// state's set through the ref flags. A sample in any other state marks the set tied to
			// the field it came from: Session gives peak, Extended gives off-peak and Window gives
			// weekend.
			foreach (Record entry in MainForm.CurrentPattern.Entries)
			{
				if (entry.Source == SettingsManager.ItemState.Disabled)
				{
					continue;
				}
				if (entry.Session.CurrentSample != null && !CallRecord.IsRateApplicable(entry.Session.CurrentSample.State, ref usesPeak, ref usesOffPeak, ref usesWeekend, false, null))
				{
					usesPeak = true;
				}
				if (entry.Extended != null && entry.Extended.CurrentSample != null && !CallRecord.IsRateApplicable(entry.Extended.CurrentSample.State, ref usesPeak, ref usesOffPeak, ref usesWeekend, false, null))
				{
					usesOffPeak = true;
				}
				if (entry.Window != null && entry.Window.CurrentSample != null && !CallRecord.IsRateApplicable(entry.Window.CurrentSample.State, ref usesPeak, ref usesOffPeak, ref usesWeekend, false, null))
				{
					usesWeekend = true;
				}
			}
			// A set still in use keeps its existing array and counts; a set no longer in use is
			// dropped to null.
			if (usesPeak)
			{
				if (record.PeakSlots == null)
				{
					record.PeakSlots = new TimeSpan[17];
				}
			}
			else
			{
				record.PeakSlots = null;
			}
			if (usesOffPeak)
			{
				if (record.OffPeakSlots == null)
				{
					record.OffPeakSlots = new TimeSpan[17];
				}
			}
			else
			{
				record.OffPeakSlots = null;
			}
			if (usesWeekend)
			{
				if (record.WeekendSlots == null)
				{
					record.WeekendSlots = new TimeSpan[17];
				}
				return;
			}
			record.WeekendSlots = null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool IsRateApplicable(Sample.SampleState state, ref bool usesPeak, ref bool usesOffPeak, ref bool usesWeekend, bool strict, object source)
		{
			Record record = (Record)source;
			switch (state)
			{
				case Sample.SampleState.Session:
					if (!strict || record.Session == null || record.Session.CurrentSample == null)
					{
						usesPeak = true;
					}
					return true;
				case Sample.SampleState.Extended:
					if (strict && record.Extended != null && record.Extended.CurrentSample != null)
					{
						if (record.Extended.CurrentSample.State == Sample.SampleState.Extended)
						{
							record.Extended.CurrentSample.State = Sample.SampleState.None;
						}
					}
					else
					{
						usesOffPeak = true;
					}
					return true;
				case Sample.SampleState.Windowed:
					if (strict && record.Window != null && record.Window.CurrentSample != null)
					{
						if (record.Window.CurrentSample.State == Sample.SampleState.Windowed)
						{
							record.Window.CurrentSample.State = Sample.SampleState.None;
						}
					}
					else
					{
						usesWeekend = true;
					}
					return true;
				default:
					return false;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static CallRecord FindCharge(PlanStore store, ref DateTime day, out bool exact)
		{
			exact = false;
			// Without a loaded list no charges are kept.
			if (Indexer.Stamps == null)
			{
				return null;
			}
			// The list runs newest period first, so the first record starting on or before the day
			// is the only one that can hold it.
			int index = 0;
			while (index < Indexer.Stamps.Count && Indexer.Stamps[index].StartedAt > day)
			{
				index++;
			}
			// If the first period not newer than the day has already ended, the day falls in a
			// gap, and the new period is inserted at this index, which keeps newest-first order.
			exact = index < Indexer.Stamps.Count && day < Indexer.Stamps[index].EndedAt;
			if (exact)
			{
				return Indexer.Stamps[index];
			}
			// A period runs a month, from the store's start day (Version, 1 to 31) up to the same
			// day of the next month. It is added in its place in the list.
			DateTime month = new DateTime(day.Year, day.Month, 1);
			// Example with start day 15 and a day of 10: the start in the day's own month is the
			// 15th, which lies after the day. So the period begins on the 15th of the previous
			// month and ends on the 15th of the day's month.
			if (day < CallRecord.PeriodStart(store, month))
			{
				month = month.AddMonths(-1);
			}
			CallRecord record = new CallRecord();
			record.StartedAt = CallRecord.PeriodStart(store, month);
			record.EndedAt = CallRecord.PeriodStart(store, month.AddMonths(1));
			// The plan's timers may count free time in any of the three sets, so all start at zero.
			record.PeakSlots = new TimeSpan[17];
			record.OffPeakSlots = new TimeSpan[17];
			record.WeekendSlots = new TimeSpan[17];
			Indexer.Stamps.Insert(index, record);
			return record;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void LoadRecords(List<CallRecord> records)
		{
			// Any records already in the list are discarded before reading. A missing file yields
			// one empty record.
			records.Clear();
			records.TrimExcess();
			string path = SettingsManager.AppDirectory + Resources2.StringTable.Text2(126);
			if (!File.Exists(path))
			{
				records.Add(new CallRecord());
				return;
			}
			try
			{
				using (BinaryReader binaryReader = new BinaryReader(File.Open(path, FileMode.Open)))
				{
					int count = binaryReader.ReadUInt16();
					for (int index = 0; index < count; index++)
					{
						CallRecord record = new CallRecord();
						record.StartedAt = new DateTime(binaryReader.ReadInt64());
						record.EndedAt = new DateTime(binaryReader.ReadInt64());
						record.ModifiedAt = new DateTime(binaryReader.ReadInt64());
						record.Duration = new TimeSpan(binaryReader.ReadInt64());
						record.Charge = binaryReader.ReadDouble();
						// The file states its own number of slot sets. The first three fill the
						// record, and any beyond three are read and discarded so the stream stays
						// aligned.
						int slotSetCount = binaryReader.ReadByte();
						CallRecord.ReadSlots(binaryReader, ref record.PeakSlots);
						CallRecord.ReadSlots(binaryReader, ref record.OffPeakSlots);
						CallRecord.ReadSlots(binaryReader, ref record.WeekendSlots);
						for (int extra = 3; extra < slotSetCount; extra++)
						{
							TimeSpan[] array = null;
							CallRecord.ReadSlots(binaryReader, ref array);
						}
						// A trailing 64-bit value and a string close each record; both are read
						// only to skip them.
						binaryReader.ReadUInt64();
						binaryReader.ReadString();
						// This can null slot sets that were just read if the current pattern no
						// longer uses them.
						CallRecord.AllocateSlots(record);
						records.Add(record);
					}
					binaryReader.Close();
				}
			}
			catch
			{
				// Any read failure, including a truncated file, leaves exactly one empty record
				// and shows a message.
				records.Clear();
				records.Add(new CallRecord());
				MessageBox.Show(Resources2.StringTable.Text2(162), Resources2.StringTable.Text2(196));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ReadSlots(object reader, ref TimeSpan[] slots)
		{
			if (!CallRecord.ReadFlag(reader))
			{
				return;
			}
			int count = CallRecord.ReadCount(reader);
			slots = new TimeSpan[17];
			// If the stored count is below 17, the rest stay zero; if it is above 17, the extra
			// values are consumed but not kept.
			for (int index = 0; index < count; index++)
			{
				if (index >= 17)
				{
					CallRecord.ReadTicks(reader);
				}
				else
				{
					slots[index] = new TimeSpan(CallRecord.ReadTicks(reader));
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void SaveRecords(List<CallRecord> records)
		{
			try
			{
				string text = SettingsManager.AppDirectory + Resources2.StringTable.Text2(210);
				using (BinaryWriter binaryWriter = new BinaryWriter(File.Open(text, FileMode.Create)))
				{
					// The count is stored in 16 bits, so more than 65535 records would wrap.
					binaryWriter.Write((ushort)records.Count);
					foreach (CallRecord record in records)
					{
						binaryWriter.Write(record.StartedAt.Ticks);
						binaryWriter.Write(record.EndedAt.Ticks);
						binaryWriter.Write(record.ModifiedAt.Ticks);
						binaryWriter.Write(record.Duration.Ticks);
						binaryWriter.Write(record.Charge);
						// Always three slot sets, followed by a zero and an empty string, which
						// LoadRecords skips.
						binaryWriter.Write((byte)3);
						CallRecord.WriteSlots(binaryWriter, ref record.PeakSlots);
						CallRecord.WriteSlots(binaryWriter, ref record.OffPeakSlots);
						CallRecord.WriteSlots(binaryWriter, ref record.WeekendSlots);
						binaryWriter.Write(0uL);
						binaryWriter.Write("");
					}
					binaryWriter.Close();
				}
				// The data is written to one path first and then copied over the second path with
				// overwrite. A failure to delete the first copy is ignored, while any earlier
				// failure shows a message.
				File.Copy(text, SettingsManager.AppDirectory + Resources2.StringTable.Text2(254), true);
				try
				{
					File.Delete(text);
				}
				catch { }
			}
			catch
			{
				MessageBox.Show(Resources2.StringTable.Text2(290), Resources2.StringTable.Text2(326));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void WriteSlots(object writer, ref TimeSpan[] slots)
		{
			if (slots == null)
			{
				CallRecord.WriteFlag(writer, false);
				return;
			}
			CallRecord.WriteFlag(writer, true);
			// The length is written as the count, which is 17 for every array this class creates.
			CallRecord.WriteCount(writer, (ushort)slots.Length);
			for (int index = 0; index < slots.Length; index++)
			{
				CallRecord.WriteTicks(writer, slots[index].Ticks);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RefreshCharges()
		{
			Diagnostics2.AppConfig.Reset();
		}

		// A start day past the end of a short month moves to that month's last day.
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DateTime PeriodStart(PlanStore store, DateTime month)
		{
			// Example: a 30-day month with start day 31 gives min(31, 30) - 1 = 29 days past the
			// first, its last day.
			return month.AddDays(Math.Min(store.Version, DateTime.DaysInMonth(month.Year, month.Month)) - 1);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeRecord(object record)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RebuildSlots(object target)
		{
			CallRecord.AllocateSlots(target);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool ReadFlag(object reader)
		{
			// One byte, as BinaryWriter.Write(bool) stores it in WriteFlag.
			return ((BinaryReader)reader).ReadBoolean();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort ReadCount(object reader)
		{
			// Two bytes, little-endian, matching WriteCount.
			return ((BinaryReader)reader).ReadUInt16();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long ReadTicks(object reader)
		{
			// Eight bytes, little-endian, matching WriteTicks.
			return ((BinaryReader)reader).ReadInt64();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteFlag(object writer, bool value)
		{
			((BinaryWriter)writer).Write(value);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteCount(object writer, ushort value)
		{
			((BinaryWriter)writer).Write(value);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteTicks(object writer, long value)
		{
			((BinaryWriter)writer).Write(value);
		}
	}
}
