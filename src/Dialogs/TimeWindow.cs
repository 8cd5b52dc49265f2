using System;
namespace Dialogs
{
	internal class TimeWindow : Session
	{
		public TimeSpan StartTime;
		public TimeSpan EndTime;
	}
}
