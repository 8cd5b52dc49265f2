namespace Dialogs
{
	internal class Session
	{
		public double Offset;
		public double Scale;
		public Sample CurrentSample;
	}
}
