namespace App
{
	/// <summary>
	/// Drawing with GDI (NativeGdi) into the window's device context.
	/// </summary>
	internal class OfflineConnection : Canvas
	{
		public OfflineConnection()
		{
			State = ConnectionState.Offline;
		}
	}
}
