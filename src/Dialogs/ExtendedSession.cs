namespace Dialogs
{
	internal class ExtendedSession : Session
	{
		public SettingsManager.ItemState Binding;
	}
}
