using System;
namespace Dialogs
{
	internal class Record : IComparable<Record>
	{
		// Stored as a byte in the pattern files; 0..4 match App.Job.JobKind, which reads the same files.
		public enum PriorityLevel : byte
		{
			Default = 0,
			Summary = 1,
			CustomA = 2,
			CustomB = 3,
			Base = 4,
			Aggregate = 5,
			Hidden = 6
		}
		public PriorityLevel Level;
		public SettingsManager.ItemState Source;
		public string Label;
		public ushort TimeoutSeconds;
		public Session Session;
		public TimeWindow Window;
		public ExtendedSession Extended;
		public Record(PriorityLevel level)
		{
			this.Level = level;
			// As in App.Job: step 1, a session always present, window and extended absent.
			this.TimeoutSeconds = 1;
			this.Session = new Session();
			// WriteEntryFields writes the label of custom levels, which a null string would fail.
			this.Label = "";
		}
		public int CompareTo(Record other)
		{
			return this.Level.CompareTo(other.Level);
		}
	}
}
