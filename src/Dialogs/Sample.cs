using System;
namespace Dialogs
{
	internal class Sample
	{
		// Stored as a byte in the pattern files; 0..3 match App.TimerMode, which reads the same files.
		public enum SampleState : byte
		{
			None = 0,
			Session = 1,
			Extended = 2,
			Windowed = 3,
			Idle = 4
		}
		public SampleState State;
		public TimeSpan Duration;
		public double Minimum;
		public double Maximum;
	}
}
