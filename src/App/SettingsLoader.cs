namespace App
{
	using System.Collections.Generic;

	/// <summary>
	/// The contacts window's text table, the twin of Dialogs.SettingsLoader. Every text starts
	/// empty, and each list holds as many empty texts as its callers index.
	/// </summary>
	internal class SettingsLoader
	{
		public static string ErrorMessage = "";
		public static string ErrorTitle = "";
		public static string Caption = "";
		public static string DateFormat = "";
		public static string TimeFormat = "";
		public static string TodayLabel = "";
		public static string YesterdayLabel = "";
		public static string DefaultLabel = "";
		public static string Suffix = "";
		public static string HeaderTitle = "";
		public static string FooterTitle = "";
		public static string NodeStyle = "";
		public static string AltNodeStyle = "";
		public static string RangeStyle = "";
		public static string AddText = "";
		public static string BackText = "";
		public static string CallText = "";
		public static string DeleteText = "";
		public static string DoneText = "";
		public static string EditText = "";
		public static string ImportText = "";
		public static string MenuText = "";
		public static string MessageText = "";
		public static string MoveText = "";
		public static string SelectText = "";
		public static string SyncText = "";
		public static string ViewText = "";
		public static string DrawingErrorText = "";
		public static string ReadErrorText = "";
		public static string WriteErrorText = "";
		public static string we = "";
		public static string StartFailedSuffix = "";
		public static string StartFailedText = "";
		public static string wh = "";
		public static string TruncationSuffix = "";
		public static string wy = "";
		public static string wz = "";
		public static string FooterButtonText = "";
		public static string xh = "";
		public static string FirstNameTemplate = "";
		public static string MiddleNameTemplate = "";
		public static string LastNameTemplate = "";
		public static string xl = "";
		public static string NameTemplate = "";
		public static string xn = "";
		public static string xo = "";
		public static string TertiaryTemplate = "";
		public static string DescriptionTemplate = "";
		public static string OwnerTemplate = "";
		public static string TagTemplate = "";
		public static string SecondLineTemplate = "";
		public static string yb = "";
		public static string yc = "";

		public static char SeparatorChar;
		public static char AltSeparatorChar;
		public static bool IsEnabledFlag;

		// Labels of the number fields, indexed by RecentEntry.Category.
		public static string[] Items = new string[0];
		// Captions and texts of the prompts; MainForm2 reads entry 9.
		public static string[] ItemNames = new string[] { "", "", "", "", "", "", "", "", "", "" };
		public static string[] ItemValues = new string[] { "", "", "", "", "", "", "", "", "", "" };

		public static List<SettingEntry> Entries = new List<SettingEntry>();

		/// <summary>
		/// One labelled switch; a label that matches none of the entries takes DefaultEnabled, so a
		/// detail field without a switch is shown.
		/// </summary>
		public class SettingEntry
		{
			public static bool DefaultEnabled = true;
			public static string DefaultLabel = "";
			public string Label;
			public bool IsEnabled;
		}
	}
}
