/*
 * Loads the program's display texts into static string fields and fixed-size string arrays.
 * LoadSettings first sets a few mode-independent values from StringTable. Then, depending on
 * SettingsManager.DisplayMode, it loads the standard or the alternative built-in set, or loads the
 * standard set and overlays values read by a chain of section readers from the XML document in
 * DocumentCache. Those readers share ReadText, ReadAttribute and ReadList, and each helper leaves
 * a field unchanged when the document gives nothing for it. Afterwards LoadSettings snapshots
 * selected fields into ConfigEntries and derives CurrentDatePattern from the current culture. All
 * state is static and shared by every instance.
 */
namespace Dialogs
{
	using System.Globalization;
	using System.Runtime.CompilerServices;
	using System.Windows.Forms;
	using System.Xml;
	using Diagnostics2;
	using Resources2;

	internal partial class SettingsLoader
	{
		/// <summary>
		/// Set only at the end of LoadSettings, from the current culture's short date pattern with
		/// at most one substitution applied. It stays null until LoadSettings has run.
		/// </summary>
		public static string CurrentDatePattern;

		/// <summary>
		/// Like every field in this class, this is static, so a second SettingsLoader or a second
		/// LoadSettings call overwrites what the first wrote. It is null until LoadSettings runs.
		/// Both built-in text sets assign it, and the custom mode may then replace it from the XML
		/// document.
		/// </summary>
		public static string ApplicationTitle;

		public static string OutputDirectory;

		public static string LogFileName;

		/// <summary>
		/// ServerAddress, PasswordHint, EditionName and ObjectId are written only in LoadSettings,
		/// before the display-mode switch. No text set or section reader writes them, so their
		/// values do not depend on the mode.
		/// </summary>
		public static string ServerAddress;

		public static string UserName;

		public static string PasswordHint;

		public static string BackupPath;

		public static string TemplateName;

		public static string ExportFormat;

		public static string ImportFormat;

		public static string PrinterName;

		public static string ReportTitle;

		public static string HeaderText;

		public static string FooterText;

		public static string WindowCaption;

		public static string LanguageCode;

		public static string ThemeName;

		public static string CacheFolder;

		public static string TempFolder;

		public static string LicenseKey;

		public static string ErrorMessage;

		public static string ArchiveFolder;

		public static string DatabaseName;

		public static string ProfileName;

		public static string SmtpHost;

		public static string SmtpSender;

		public static string SyncInterval;

		public static string RetryPolicy;

		public static string TimeoutValue;

		public static string ProxyAddress;

		public static string ProxyUser;

		public static string ProxyPassword;

		public static string LogLevel;

		public static string TraceFile;

		public static string DumpFolder;

		public static string UpdateUrl;

		public static string HelpUrl;

		/// <summary>
		/// Set before the mode switch. Only the custom mode can replace it, from the inner text of
		/// the same support node whose attribute feeds HelpUrl.
		/// </summary>
		public static string SupportEmail;

		/// <summary>
		/// Set before the mode switch. Only the support section of the XML document can replace it,
		/// through an attribute.
		/// </summary>
		public static string ContactPhone;

		public static string SearchScope;

		public static string SortOrder;

		public static string FilterMode;

		public static string ViewMode;

		public static string ColorScheme;

		public static string FontFamily;

		public static string IconName;

		public static string ImagePath;

		public static string ShortcutKey;

		public static string MenuLabel;

		public static string ToolTipText;

		public static string StatusText;

		public static string DialogTitle;

		public static string GroupName;

		/// <summary>
		/// RoleName, PermissionName, AccessLevel, OwnerName and CreatorName start out as one shared
		/// string in both built-in text sets. Only the view section of the XML document can give
		/// them separate values.
		/// </summary>
		public static string RoleName;

		public static string PermissionName;

		public static string AccessLevel;

		public static string OwnerName;

		public static string CreatorName;

		public static string ModifierName;

		public static string ReviewerName;

		public static string ApproverName;

		public static string ReleaseTag;

		public static string BuildNumber;

		public static string VersionText;

		public static string CopyrightText;

		public static string TrademarkText;

		public static string CommentText;

		public static string DescriptionText;

		public static string KeywordText;

		public static string CategoryName;

		/// <summary>
		/// Set before the mode switch and not by either text set, so only the author section of the
		/// document can change it.
		/// </summary>
		public static string SubjectText;

		public static string AuthorName;

		public static string PublisherName;

		public static string EditionName;

		public static string RevisionNumber;

		public static string MilestoneName;

		public static string BranchName;

		public static string EnvironmentName;

		public static string RegionName;

		public static string CountryName;

		public static string CityName;

		public static string StreetAddress;

		public static string PostalCode;

		public static string PhoneNumber;

		public static string FaxNumber;

		public static string WebsiteUrl;

		public static string MailboxAddress;

		public static string DepartmentName;

		public static string DivisionName;

		public static string TeamName;

		public static string ProjectName;

		public static string TaskName;

		public static string TicketNumber;

		public static string PriorityLevel;

		public static string SeverityLevel;

		public static string StatusName;

		public static string PhaseName;

		public static string StageName;

		public static string StepName;

		public static string OptionName;

		public static string ChoiceName;

		public static string PreferenceName;

		public static string DefaultValue;

		public static string LimitValue;

		public static string ThresholdValue;

		public static string QuotaValue;

		public static string CapacityValue;

		public static string BatchName;

		public static string QueueName;

		public static string ChannelName;

		/// <summary>
		/// These fixed-length arrays are allocated once by the static constructor. Their lengths
		/// bound both the indices the built-in text sets fill and how many list items ReadList
		/// copies from the document. Changing a length needs the matching index assignments
		/// updated, or an IndexOutOfRangeException is thrown.
		/// </summary>
		public static string[] ColumnNames;

		/// <summary>
		/// Filled only in LoadSettings, with three entries. Neither text set nor the document
		/// writes it.
		/// </summary>
		public static string[] HeaderNames;

		public static string[] FieldNames;

		public static string[] KeyNames;

		public static string[] ValueNames;

		public static string[] NodeNames;

		public static string[] TagNames;

		public static string[] LabelNames;

		public static string[] AttributeNames;

		public static string[] ElementNames;

		public static string SourceName;

		public static string TargetName;

		public static string StartDate;

		public static string EndDate;

		public static string ReferenceId;

		public static string ParentId;

		public static string ObjectId;

		public static string ItemName;

		public static string ListName;

		public static string GroupKey;

		public static string FieldKey;

		public static string ElementName;

		public static string AttributeKey;

		public static string ContainerName;

		public static string NodeKey;

		public static string TextValue;

		public static string LabelText;

		public static string CaptionText;

		public static string TitleText;

		public static string FooterLabel;

		public static string BodyText;

		public static string SectionName;

		public static string EntryName;

		public static string TagName;

		public static string ItemKey;

		/// <summary>
		/// Rebuilt as a new 17-element array on every LoadSettings call, after the mode-specific
		/// texts are in place. It holds a snapshot of references, so a later reassignment of a
		/// source field does not show up in it. Positions 5 and 6 are always empty strings.
		/// </summary>
		public static string[] ConfigEntries;

		/// <summary>
		/// Runs once, before the class is first used. It calls AppConfig.Reset and then allocates
		/// each array with the exact length the text loaders index up to: TagNames 11 for indices 0
		/// to 10, NodeNames 8, ValueNames 7, and so on. Slots stay null until a loader writes them.
		/// </summary>
		static SettingsLoader()
		{
			AppConfig.Reset();
			ColumnNames = new string[2];
			HeaderNames = new string[3];
			FieldNames = new string[3];
			KeyNames = new string[3];
			ValueNames = new string[7];
			NodeNames = new string[8];
			TagNames = new string[11];
			LabelNames = new string[3];
			AttributeNames = new string[3];
			ElementNames = new string[4];
		}

		/// <summary>
		/// Every construction calls AppConfig.Reset again, on top of the call in the static
		/// constructor. No text is loaded here; LoadSettings has to be called afterwards.
		/// </summary>
		public SettingsLoader()
		{
			AppConfig.Reset();
			RegisterInstance(this);
		}

		internal static void RegisterInstance(SettingsLoader instance)
		{
		}

		/// <summary>
		/// Works in four steps whose order matters. It sets the mode-independent fields, then loads
		/// the display-mode texts, then takes the ConfigEntries snapshot, which must follow the
		/// switch to capture that mode's values, and finally derives the date pattern. It returns
		/// true on every path, even when custom texts fail to load.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool LoadSettings()
		{
			ServerAddress = StringTable.Text2(1370);
			PasswordHint = StringTable.Text2(1390);
			SupportEmail = StringTable.Text2(1410);
			HelpUrl = StringTable.Text2(1434);
			ContactPhone = StringTable.Text2(1476);
			SubjectText = StringTable.Text2(1516);
			EditionName = StringTable.Text2(1528);
			ObjectId = StringTable.Text2(1540);
			// HeaderNames has three slots from the static constructor, and these are its only
			// writes.
			HeaderNames[0] = StringTable.Text2(1558);
			HeaderNames[1] = StringTable.Text2(1576);
			HeaderNames[2] = StringTable.Text2(1596);

			// Standard and Alternative each load one built-in set. Any other mode first loads the
			// standard set as a base and then overlays document values. A field missing from the
			// document, or a section after the one that failed, therefore keeps its standard text.
			switch (SettingsManager.DisplayMode)
			{
				case SettingsManager.DisplayMode2.Standard:
					LoadDefaultTexts();
					break;
				case SettingsManager.DisplayMode2.Alternative:
					LoadAlternativeTexts();
					break;
				default:
					LoadDefaultTexts();
					// LoadCustomTexts stops at the first missing section, but values read by the
					// sections before it stay in the fields. After a failure the texts are a mix
					// of document and standard values.
					if (!LoadCustomTexts())
					{
						// Only a message box reports the failure; the method still goes on to
						// build ConfigEntries and the date pattern.
						MessageBox.Show(StringTable.Text2(1616));
					}
					break;
			}

			ConfigEntries = new string[]
			{
				ContainerName,
				CaptionText,
				TitleText,
				BodyText,
				SectionName,
				"",
				"",
				NodeKey,
				TextValue,
				LabelText,
				FooterLabel,
				EntryName,
				ElementName,
				AttributeKey,
				CopyrightText,
				TagName,
				ItemKey
			};

			// Read fresh from the current thread's culture on each call, so a culture change is
			// only picked up by calling LoadSettings again.
			CurrentDatePattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
			// The adjustment runs only when item state 23 is Enabled and the pattern does not
			// already contain table entry 1660. Otherwise the culture pattern is kept as it is.
			if (SettingsManager.ItemStates[23] == SettingsManager.ItemState.Enabled
				&& CurrentDatePattern.IndexOf(StringTable.Text2(1660)) < 0)
			{
				// At most one substitution is applied: the 1670 check wins, and the 1698 branch is
				// tried only when it fails. The string checked and the string replaced come from
				// separate table entries. String.Replace swaps every occurrence, not just the
				// first.
				if (CurrentDatePattern.IndexOf(StringTable.Text2(1670)) >= 0)
				{
					CurrentDatePattern = CurrentDatePattern.Replace(StringTable.Text2(1678), StringTable.Text2(1686));
				}
				else if (CurrentDatePattern.IndexOf(StringTable.Text2(1698)) >= 0)
				{
					CurrentDatePattern = CurrentDatePattern.Replace(StringTable.Text2(1704), StringTable.Text2(1710));
				}
			}
			return true;
		}

		/// <summary>
		/// Assigns, without conditions, each display field and array slot that LoadSettings does
		/// not set itself. It fully overwrites whatever an earlier call left. It assigns the same
		/// fields as LoadDefaultTexts and only the table numbers differ, so a field added to one
		/// set needs adding to the other.
		/// </summary>
		private void LoadAlternativeTexts()
		{
			VersionText = StringTable.Text2(1722);
			CopyrightText = StringTable.Text2(1730);
			TrademarkText = StringTable.Text2(1748);
			CommentText = StringTable.Text2(1762);
			DescriptionText = StringTable.Text2(1776);
			KeywordText = StringTable.Text2(1786);
			AuthorName = StringTable.Text2(1800);
			PublisherName = StringTable.Text2(1810);
			ApplicationTitle = StringTable.Text2(1824);
			OutputDirectory = StringTable.Text2(1848);
			LogFileName = StringTable.Text2(1866);
			UserName = StringTable.Text2(1882);
			BackupPath = StringTable.Text2(1898);
			TemplateName = StringTable.Text2(1914);
			WindowCaption = StringTable.Text2(1944);
			ExportFormat = StringTable.Text2(1972);
			ImportFormat = StringTable.Text2(1994);
			PrinterName = StringTable.Text2(2020);
			ReportTitle = StringTable.Text2(2044);
			HeaderText = StringTable.Text2(2062);
			FooterText = StringTable.Text2(2090);
			ThemeName = StringTable.Text2(2124);
			CacheFolder = StringTable.Text2(2136);
			TempFolder = StringTable.Text2(2162);
			ArchiveFolder = StringTable.Text2(2198);
			LicenseKey = StringTable.Text2(2226);
			ErrorMessage = StringTable.Text2(2260);
			DatabaseName = StringTable.Text2(2272);
			LanguageCode = StringTable.Text2(2290);
			ProfileName = StringTable.Text2(2306);
			TimeoutValue = StringTable.Text2(2328);
			SmtpHost = StringTable.Text2(2352);
			SmtpSender = StringTable.Text2(2370);
			SyncInterval = StringTable.Text2(2388);
			RetryPolicy = StringTable.Text2(2400);
			ProxyAddress = StringTable.Text2(2416);
			ProxyUser = StringTable.Text2(2432);
			ProxyPassword = StringTable.Text2(2454);
			LogLevel = StringTable.Text2(2472);
			TraceFile = StringTable.Text2(2498);
			DumpFolder = StringTable.Text2(2522);
			UpdateUrl = StringTable.Text2(2548);
			SearchScope = StringTable.Text2(2574);
			SortOrder = StringTable.Text2(2592);
			MenuLabel = StringTable.Text2(2606);
			ImagePath = StringTable.Text2(2620);
			ToolTipText = StringTable.Text2(2636);
			IconName = StringTable.Text2(2662);
			ViewMode = StringTable.Text2(2678);
			FilterMode = StringTable.Text2(2690);
			FontFamily = StringTable.Text2(2708);
			ColorScheme = StringTable.Text2(2726);
			ShortcutKey = StringTable.Text2(2742);
			StatusText = StringTable.Text2(2760);
			DialogTitle = StringTable.Text2(2780);
			GroupName = StringTable.Text2(2802);
			MilestoneName = StringTable.Text2(2832);
			BranchName = StringTable.Text2(2900);
			RevisionNumber = StringTable.Text2(2916);
			// One table lookup feeds five fields, so they hold the same string until the XML view
			// section overwrites one of them.
			string sharedText = StringTable.Text2(2952);
			RoleName = sharedText;
			PermissionName = sharedText;
			AccessLevel = sharedText;
			OwnerName = sharedText;
			CreatorName = sharedText;
			ModifierName = StringTable.Text2(2978);
			ReviewerName = StringTable.Text2(3076);
			ApproverName = StringTable.Text2(3188);
			ReleaseTag = StringTable.Text2(3408);
			BuildNumber = StringTable.Text2(3644);
			EnvironmentName = StringTable.Text2(3808);
			RegionName = StringTable.Text2(3846);
			CountryName = StringTable.Text2(3896);
			CategoryName = StringTable.Text2(3944);
			PreferenceName = StringTable.Text2(3970);
			LimitValue = StringTable.Text2(4076);
			ThresholdValue = StringTable.Text2(4172);
			DefaultValue = StringTable.Text2(4260);
			// Index assignments must stay within the lengths set in the static constructor:
			// ColumnNames 2, FieldNames 3, KeyNames 3, NodeNames 8, TagNames 11, LabelNames 3,
			// ValueNames 7, AttributeNames 3 and ElementNames 4.
			ColumnNames[0] = StringTable.Text2(4370);
			ColumnNames[1] = StringTable.Text2(4398);
			FieldNames[0] = StringTable.Text2(4416);
			FieldNames[1] = StringTable.Text2(4424);
			FieldNames[2] = StringTable.Text2(4432);
			KeyNames[0] = StringTable.Text2(4442);
			KeyNames[1] = StringTable.Text2(4454);
			KeyNames[2] = StringTable.Text2(4462);
			NodeNames[0] = StringTable.Text2(4472);
			NodeNames[1] = StringTable.Text2(4480);
			NodeNames[2] = StringTable.Text2(4488);
			NodeNames[3] = StringTable.Text2(4498);
			NodeNames[4] = StringTable.Text2(4508);
			NodeNames[5] = StringTable.Text2(4520);
			NodeNames[6] = StringTable.Text2(4532);
			NodeNames[7] = StringTable.Text2(4544);
			TagNames[0] = StringTable.Text2(4556);
			TagNames[1] = StringTable.Text2(4570);
			TagNames[2] = StringTable.Text2(4584);
			TagNames[3] = StringTable.Text2(4594);
			TagNames[4] = StringTable.Text2(4604);
			TagNames[5] = StringTable.Text2(4616);
			TagNames[6] = StringTable.Text2(4628);
			TagNames[7] = StringTable.Text2(4640);
			TagNames[8] = StringTable.Text2(4652);
			TagNames[9] = StringTable.Text2(4662);
			TagNames[10] = StringTable.Text2(4672);
			LabelNames[0] = StringTable.Text2(4682);
			LabelNames[1] = StringTable.Text2(4696);
			LabelNames[2] = StringTable.Text2(4704);
			ValueNames[0] = StringTable.Text2(4712);
			ValueNames[1] = StringTable.Text2(4726);
			ValueNames[2] = StringTable.Text2(4736);
			ValueNames[3] = StringTable.Text2(4748);
			ValueNames[4] = StringTable.Text2(4756);
			ValueNames[5] = StringTable.Text2(4764);
			ValueNames[6] = StringTable.Text2(4778);
			AttributeNames[0] = StringTable.Text2(4792);
			AttributeNames[1] = StringTable.Text2(4800);
			AttributeNames[2] = StringTable.Text2(4816);
			ElementNames[0] = StringTable.Text2(4828);
			ElementNames[1] = StringTable.Text2(4838);
			ElementNames[2] = StringTable.Text2(4846);
			ElementNames[3] = StringTable.Text2(4854);
			ElementName = StringTable.Text2(4864);
			AttributeKey = StringTable.Text2(4878);
			ContainerName = StringTable.Text2(4892);
			NodeKey = StringTable.Text2(4902);
			TextValue = StringTable.Text2(4912);
			LabelText = StringTable.Text2(4922);
			CaptionText = StringTable.Text2(4932);
			TitleText = StringTable.Text2(4944);
			FooterLabel = StringTable.Text2(4956);
			BodyText = StringTable.Text2(4966);
			SectionName = StringTable.Text2(4976);
			EntryName = StringTable.Text2(4986);
			TagName = StringTable.Text2(4994);
			ItemKey = StringTable.Text2(5008);
			CityName = StringTable.Text2(5022);
			StreetAddress = StringTable.Text2(5034);
			SourceName = StringTable.Text2(5052);
			TargetName = StringTable.Text2(5070);
			StartDate = StringTable.Text2(5092);
			EndDate = StringTable.Text2(5106);
			ReferenceId = StringTable.Text2(5124);
			ParentId = StringTable.Text2(5136);
			ItemName = StringTable.Text2(5154);
			ListName = StringTable.Text2(5172);
			GroupKey = StringTable.Text2(5182);
			FieldKey = StringTable.Text2(5198);
			PostalCode = StringTable.Text2(5214);
			PhoneNumber = StringTable.Text2(5246);
			PhaseName = StringTable.Text2(5288);
			QuotaValue = StringTable.Text2(5336);
			CapacityValue = StringTable.Text2(5382);
			BatchName = StringTable.Text2(5434);
			QueueName = StringTable.Text2(5476);
			ChannelName = StringTable.Text2(5604);
			FaxNumber = StringTable.Text2(5704);
			TaskName = StringTable.Text2(5742);
			WebsiteUrl = StringTable.Text2(5792);
			TicketNumber = StringTable.Text2(5830);
			MailboxAddress = StringTable.Text2(5880);
			PriorityLevel = StringTable.Text2(5928);
			DepartmentName = StringTable.Text2(5988);
			SeverityLevel = StringTable.Text2(6040);
			DivisionName = StringTable.Text2(6098);
			StatusName = StringTable.Text2(6150);
			TeamName = StringTable.Text2(6208);
			ProjectName = StringTable.Text2(6284);
			StageName = StringTable.Text2(6360);
			StepName = StringTable.Text2(6454);
			OptionName = StringTable.Text2(6528);
			ChoiceName = StringTable.Text2(6624);
		}

		/// <summary>
		/// Builds the base text set used both for Standard mode and as the fallback layer under
		/// custom texts. Any field the XML document leaves out, or gives an empty value, keeps what
		/// this method wrote.
		/// </summary>
		private void LoadDefaultTexts()
		{
			VersionText = StringTable.Text2(6688);
			CopyrightText = StringTable.Text2(6706);
			TrademarkText = StringTable.Text2(6722);
			CommentText = StringTable.Text2(6748);
			DescriptionText = StringTable.Text2(6776);
			KeywordText = StringTable.Text2(6790);
			AuthorName = StringTable.Text2(6818);
			PublisherName = StringTable.Text2(6838);
			ApplicationTitle = StringTable.Text2(6856);
			OutputDirectory = StringTable.Text2(6882);
			LogFileName = StringTable.Text2(6910);
			UserName = StringTable.Text2(6934);
			BackupPath = StringTable.Text2(6960);
			TemplateName = StringTable.Text2(6988);
			WindowCaption = StringTable.Text2(7018);
			ExportFormat = StringTable.Text2(7060);
			ImportFormat = StringTable.Text2(7100);
			PrinterName = StringTable.Text2(7140);
			ReportTitle = StringTable.Text2(7190);
			HeaderText = StringTable.Text2(7230);
			FooterText = StringTable.Text2(7286);
			ThemeName = StringTable.Text2(7344);
			CacheFolder = StringTable.Text2(7374);
			TempFolder = StringTable.Text2(7404);
			ArchiveFolder = StringTable.Text2(7468);
			LicenseKey = StringTable.Text2(7522);
			ErrorMessage = StringTable.Text2(7578);
			DatabaseName = StringTable.Text2(7604);
			LanguageCode = StringTable.Text2(7640);
			ProfileName = StringTable.Text2(7678);
			TimeoutValue = StringTable.Text2(7718);
			SmtpHost = StringTable.Text2(7764);
			SmtpSender = StringTable.Text2(7814);
			SyncInterval = StringTable.Text2(7840);
			RetryPolicy = StringTable.Text2(7864);
			ProxyAddress = StringTable.Text2(7916);
			ProxyUser = StringTable.Text2(7962);
			ProxyPassword = StringTable.Text2(8012);
			LogLevel = StringTable.Text2(8056);
			TraceFile = StringTable.Text2(8098);
			DumpFolder = StringTable.Text2(8136);
			UpdateUrl = StringTable.Text2(8198);
			SearchScope = StringTable.Text2(8240);
			SortOrder = StringTable.Text2(8260);
			FilterMode = StringTable.Text2(8282);
			ViewMode = StringTable.Text2(8300);
			ColorScheme = StringTable.Text2(8318);
			FontFamily = StringTable.Text2(8340);
			IconName = StringTable.Text2(8358);
			ImagePath = StringTable.Text2(8374);
			ShortcutKey = StringTable.Text2(8396);
			MenuLabel = StringTable.Text2(8414);
			ToolTipText = StringTable.Text2(8438);
			StatusText = StringTable.Text2(8456);
			DialogTitle = StringTable.Text2(8480);
			GroupName = StringTable.Text2(8522);
			MilestoneName = StringTable.Text2(8570);
			BranchName = StringTable.Text2(8718);
			RevisionNumber = StringTable.Text2(8744);
			// As in the alternative set, these five fields start out equal.
			string sharedText = StringTable.Text2(8786);
			RoleName = sharedText;
			PermissionName = sharedText;
			AccessLevel = sharedText;
			OwnerName = sharedText;
			CreatorName = sharedText;
			ModifierName = StringTable.Text2(8810);
			ReviewerName = StringTable.Text2(9038);
			ApproverName = StringTable.Text2(9126);
			ReleaseTag = StringTable.Text2(9418);
			BuildNumber = StringTable.Text2(9754);
			EnvironmentName = StringTable.Text2(9994);
			RegionName = StringTable.Text2(10026);
			CountryName = StringTable.Text2(10076);
			CategoryName = StringTable.Text2(10126);
			PreferenceName = StringTable.Text2(10180);
			LimitValue = StringTable.Text2(10342);
			ThresholdValue = StringTable.Text2(10562);
			DefaultValue = StringTable.Text2(10776);
			// ReadList later overwrites these slots one at a time. Slots beyond the number of
			// matching list items in the document keep these defaults.
			ColumnNames[0] = StringTable.Text2(11006);
			ColumnNames[1] = StringTable.Text2(11034);
			FieldNames[0] = StringTable.Text2(11060);
			FieldNames[1] = StringTable.Text2(11072);
			FieldNames[2] = StringTable.Text2(11084);
			KeyNames[0] = StringTable.Text2(11104);
			KeyNames[1] = StringTable.Text2(11132);
			KeyNames[2] = StringTable.Text2(11140);
			NodeNames[0] = StringTable.Text2(11150);
			NodeNames[1] = StringTable.Text2(11162);
			NodeNames[2] = StringTable.Text2(11176);
			NodeNames[3] = StringTable.Text2(11190);
			NodeNames[4] = StringTable.Text2(11206);
			NodeNames[5] = StringTable.Text2(11224);
			NodeNames[6] = StringTable.Text2(11242);
			NodeNames[7] = StringTable.Text2(11262);
			TagNames[0] = StringTable.Text2(11282);
			TagNames[1] = StringTable.Text2(11306);
			TagNames[2] = StringTable.Text2(11320);
			TagNames[3] = StringTable.Text2(11336);
			TagNames[4] = StringTable.Text2(11354);
			TagNames[5] = StringTable.Text2(11372);
			TagNames[6] = StringTable.Text2(11392);
			TagNames[7] = StringTable.Text2(11412);
			TagNames[8] = StringTable.Text2(11432);
			TagNames[9] = StringTable.Text2(11448);
			TagNames[10] = StringTable.Text2(11466);
			LabelNames[0] = StringTable.Text2(11484);
			LabelNames[1] = StringTable.Text2(11508);
			LabelNames[2] = StringTable.Text2(11524);
			ValueNames[0] = StringTable.Text2(11542);
			ValueNames[1] = StringTable.Text2(11566);
			ValueNames[2] = StringTable.Text2(11586);
			ValueNames[3] = StringTable.Text2(11602);
			ValueNames[4] = StringTable.Text2(11616);
			ValueNames[5] = StringTable.Text2(11634);
			ValueNames[6] = StringTable.Text2(11662);
			AttributeNames[0] = StringTable.Text2(11688);
			AttributeNames[1] = StringTable.Text2(11700);
			AttributeNames[2] = StringTable.Text2(11728);
			ElementNames[0] = StringTable.Text2(11750);
			ElementNames[1] = StringTable.Text2(11760);
			ElementNames[2] = StringTable.Text2(11774);
			ElementNames[3] = StringTable.Text2(11794);
			ElementName = StringTable.Text2(11810);
			AttributeKey = StringTable.Text2(11828);
			ContainerName = StringTable.Text2(11846);
			NodeKey = StringTable.Text2(11864);
			TextValue = StringTable.Text2(11882);
			LabelText = StringTable.Text2(11900);
			CaptionText = StringTable.Text2(11914);
			TitleText = StringTable.Text2(11936);
			FooterLabel = StringTable.Text2(11958);
			BodyText = StringTable.Text2(11976);
			SectionName = StringTable.Text2(11990);
			EntryName = StringTable.Text2(12004);
			TagName = StringTable.Text2(12026);
			ItemKey = StringTable.Text2(12044);
			CityName = StringTable.Text2(12062);
			StreetAddress = StringTable.Text2(12090);
			SourceName = StringTable.Text2(12120);
			TargetName = StringTable.Text2(12158);
			StartDate = StringTable.Text2(12206);
			EndDate = StringTable.Text2(12244);
			ReferenceId = StringTable.Text2(12278);
			ParentId = StringTable.Text2(12318);
			ItemName = StringTable.Text2(12366);
			ListName = StringTable.Text2(12396);
			GroupKey = StringTable.Text2(12412);
			FieldKey = StringTable.Text2(12432);
			PostalCode = StringTable.Text2(12466);
			PhoneNumber = StringTable.Text2(12528);
			PhaseName = StringTable.Text2(12600);
			QuotaValue = StringTable.Text2(12684);
			CapacityValue = StringTable.Text2(12764);
			BatchName = StringTable.Text2(12862);
			QueueName = StringTable.Text2(12932);
			ChannelName = StringTable.Text2(13184);
			FaxNumber = StringTable.Text2(13418);
			TaskName = StringTable.Text2(13498);
			WebsiteUrl = StringTable.Text2(13590);
			TicketNumber = StringTable.Text2(13670);
			MailboxAddress = StringTable.Text2(13762);
			PriorityLevel = StringTable.Text2(13834);
			DepartmentName = StringTable.Text2(13922);
			SeverityLevel = StringTable.Text2(14034);
			DivisionName = StringTable.Text2(14158);
			StatusName = StringTable.Text2(14270);
			TeamName = StringTable.Text2(14394);
			ProjectName = StringTable.Text2(14474);
			StageName = StringTable.Text2(14550);
			StepName = StringTable.Text2(14748);
			OptionName = StringTable.Text2(14864);
			ChoiceName = StringTable.Text2(15044);
		}

		/// <summary>
		/// Returns false at once when DocumentCache.Document is null, without touching any field.
		/// Otherwise the &amp;&amp; chain reads the sections in this fixed order and stops at the
		/// first one that returns false. Sections after that one are not read at all, while fields
		/// set by the earlier ones keep their document values.
		/// </summary>
		private bool LoadCustomTexts()
		{
			return DocumentCache.Document != null
				&& ReadAboutSection()
				&& ReadAuthorSection()
				&& ReadGeneralSection()
				&& ReadLicenseSection()
				&& ReadConnectionSection()
				&& ReadSupportSection()
				&& ReadViewSection()
				&& ReadLocationSection()
				&& ReadDetailsSection()
				&& ReadPreferenceSection();
		}

		/// <summary>
		/// Copies one named attribute of node, the name being table entry 15184, into target. A
		/// missing attribute or an empty value leaves target as it was, so the built-in text stays.
		/// A whitespace-only value is not empty and is copied.
		/// </summary>
		private void ReadAttribute(ref string target, ref XmlNode node)
		{
			XmlNode attribute = node.Attributes.GetNamedItem(StringTable.Text2(15184));
			if (attribute != null && attribute.Value.Length > 0)
			{
				target = attribute.Value;
			}
		}

		/// <summary>
		/// Copies the inner text of matching children into targets in document order, starting at
		/// index 0. Children whose lowercased name differs from table entry 15196 are skipped and
		/// use no slot. The index advances for each matching child even when ReadText writes
		/// nothing, so an empty item keeps that slot's default and shifts later items along. For
		/// example, ColumnNames has length 2: with three matching children, the first two fill
		/// slots 0 and 1 and the loop returns before the third.
		/// </summary>
		private void ReadList(ref string[] targets, ref XmlNode node)
		{
			int index = 0;
			for (int i = 0; i < node.ChildNodes.Count; i++)
			{
				// Stops as soon as every slot is filled; the array is never resized.
				if (index >= targets.Length)
				{
					return;
				}
				XmlNode child = node.ChildNodes[i];
				if (child.Name.ToLower() != StringTable.Text2(15196))
				{
					continue;
				}
				ReadText(ref targets[index++], ref child);
			}
		}

		/// <summary>
		/// A null node or empty inner text leaves target unchanged. Otherwise entry 15210 is first
		/// removed everywhere, and only then is entry 15218 replaced by entry 15226, so the
		/// replacement sees the text after the removal. InnerText joins the text of all
		/// descendants, so markup nested inside the node is flattened into one value.
		/// </summary>
		private void ReadText(ref string target, ref XmlNode node)
		{
			if (node != null && node.InnerText != null && node.InnerText.Length > 0)
			{
				target = node.InnerText.Replace(StringTable.Text2(15210), "").Replace(StringTable.Text2(15218), StringTable.Text2(15226));
			}
		}

		/// <summary>
		/// GetElementsByTagName searches the whole tree below the root, case-sensitively, and only
		/// the first match is used; further elements with that name are ignored. With no match the
		/// method returns false, which ends LoadCustomTexts. Each direct child is matched by its
		/// lowercased name, unknown children are skipped, and only inner text is read in this
		/// section.
		/// </summary>
		private bool ReadAboutSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(15232));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				// Only the child name is lowercased; the table entries are compared as returned,
				// with ordinal string equality.
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(15262))
				{
					ReadText(ref VersionText, ref node);
				}
				else if (name == StringTable.Text2(15280))
				{
					ReadText(ref CopyrightText, ref node);
				}
				else if (name == StringTable.Text2(15296))
				{
					ReadText(ref TrademarkText, ref node);
				}
				else if (name == StringTable.Text2(15322))
				{
					ReadText(ref CommentText, ref node);
				}
				else if (name == StringTable.Text2(15350))
				{
					ReadText(ref DescriptionText, ref node);
				}
				else if (name == StringTable.Text2(15364))
				{
					ReadText(ref KeywordText, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// Follows the same lookup pattern as the about section. It can replace SubjectText, which
		/// LoadSettings set before the switch, as well as AuthorName and PublisherName from the
		/// standard set.
		/// </summary>
		private bool ReadAuthorSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(15376));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(15398))
				{
					ReadText(ref SubjectText, ref node);
				}
				else if (name == StringTable.Text2(15410))
				{
					ReadText(ref AuthorName, ref node);
				}
				else if (name == StringTable.Text2(15428))
				{
					ReadText(ref PublisherName, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// Most children here supply one field through their attribute, and six of them also carry
		/// a list of items copied by ReadList. Attribute and list are read independently, so a node
		/// may supply either, both or neither.
		/// </summary>
		private bool ReadGeneralSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(15446));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(15474))
				{
					// The attribute goes to UserName while the child items fill ColumnNames. Items
					// beyond the two ColumnNames slots are ignored.
					ReadAttribute(ref UserName, ref node);
					ReadList(ref ColumnNames, ref node);
				}
				else if (name == StringTable.Text2(15500))
				{
					ReadAttribute(ref BackupPath, ref node);
					ReadList(ref FieldNames, ref node);
				}
				else if (name == StringTable.Text2(15528))
				{
					ReadAttribute(ref TemplateName, ref node);
					ReadList(ref KeyNames, ref node);
				}
				else if (name == StringTable.Text2(15542))
				{
					ReadAttribute(ref ExportFormat, ref node);
					ReadList(ref ValueNames, ref node);
				}
				else if (name == StringTable.Text2(15576))
				{
					ReadAttribute(ref WindowCaption, ref node);
				}
				else if (name == StringTable.Text2(15612))
				{
					ReadAttribute(ref LanguageCode, ref node);
				}
				else if (name == StringTable.Text2(15642))
				{
					ReadAttribute(ref ThemeName, ref node);
				}
				else if (name == StringTable.Text2(15672))
				{
					ReadAttribute(ref CacheFolder, ref node);
				}
				else if (name == StringTable.Text2(15704))
				{
					ReadAttribute(ref TempFolder, ref node);
				}
				else if (name == StringTable.Text2(15742))
				{
					ReadAttribute(ref ArchiveFolder, ref node);
				}
				else if (name == StringTable.Text2(15790))
				{
					ReadAttribute(ref ImportFormat, ref node);
				}
				else if (name == StringTable.Text2(15824))
				{
					ReadAttribute(ref PrinterName, ref node);
				}
				else if (name == StringTable.Text2(15864))
				{
					ReadAttribute(ref ReportTitle, ref node);
				}
				else if (name == StringTable.Text2(15896))
				{
					ReadAttribute(ref HeaderText, ref node);
				}
				else if (name == StringTable.Text2(15938))
				{
					ReadAttribute(ref FooterText, ref node);
				}
				else if (name == StringTable.Text2(15986))
				{
					ReadAttribute(ref DatabaseName, ref node);
				}
				else if (name == StringTable.Text2(16016))
				{
					// NodeNames takes up to eight items here, and AttributeNames, in the next
					// branch, up to three.
					ReadAttribute(ref ProfileName, ref node);
					ReadList(ref NodeNames, ref node);
				}
				else if (name == StringTable.Text2(16044))
				{
					ReadAttribute(ref TimeoutValue, ref node);
					ReadList(ref AttributeNames, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// Only two attribute-only children are read; the rest of the section is ignored.
		/// </summary>
		private bool ReadLicenseSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(16076));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(16102))
				{
					ReadAttribute(ref LicenseKey, ref node);
				}
				else if (name == StringTable.Text2(16152))
				{
					ReadAttribute(ref ErrorMessage, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// Reads two separate sections, each found with its own tag lookup. If the first is
		/// missing, the method returns before the second is searched. If only the second is
		/// missing, SmtpSender may already hold a document value when false is returned.
		/// </summary>
		private bool ReadConnectionSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(16178));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				if (node.Name.ToLower() == StringTable.Text2(16214))
				{
					ReadAttribute(ref SmtpSender, ref node);
				}
			}

			// Reusing the sections variable discards the first lookup; nothing below refers to it.
			sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(16240));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(16278))
				{
					ReadAttribute(ref ProxyPassword, ref node);
				}
				else if (name == StringTable.Text2(16312))
				{
					ReadAttribute(ref LogLevel, ref node);
				}
				else if (name == StringTable.Text2(16354))
				{
					ReadAttribute(ref TraceFile, ref node);
				}
				else if (name == StringTable.Text2(16382))
				{
					ReadAttribute(ref ProxyAddress, ref node);
				}
				else if (name == StringTable.Text2(16416))
				{
					ReadAttribute(ref ProxyUser, ref node);
				}
				else if (name == StringTable.Text2(16450))
				{
					ReadAttribute(ref SmtpHost, ref node);
				}
				else if (name == StringTable.Text2(16478))
				{
					// The SyncInterval and RetryPolicy nodes also carry lists: TagNames takes up
					// to eleven items and LabelNames up to three.
					ReadAttribute(ref SyncInterval, ref node);
					ReadList(ref TagNames, ref node);
				}
				else if (name == StringTable.Text2(16502))
				{
					ReadAttribute(ref RetryPolicy, ref node);
					ReadList(ref LabelNames, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// One child is read twice: its attribute goes into HelpUrl and its inner text into
		/// SupportEmail. Both fields were set in LoadSettings before the switch, so they keep those
		/// values when the node is absent or empty.
		/// </summary>
		private bool ReadSupportSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(16544));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(16568))
				{
					ReadAttribute(ref UpdateUrl, ref node);
				}
				else if (name == StringTable.Text2(16612))
				{
					ReadAttribute(ref HelpUrl, ref node);
					ReadText(ref SupportEmail, ref node);
				}
				else if (name == StringTable.Text2(16644))
				{
					ReadAttribute(ref ContactPhone, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// Most children feed two fields, the attribute to one and the inner text to another, each
		/// read independently. This is where RoleName, PermissionName, AccessLevel, OwnerName and
		/// CreatorName can move away from their shared default. The sort-order, revision and branch
		/// children supply only text, and the dialog-title child only an attribute.
		/// </summary>
		private bool ReadViewSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(16684));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(16706))
				{
					ReadText(ref SortOrder, ref node);
				}
				else if (name == StringTable.Text2(16720))
				{
					ReadText(ref RevisionNumber, ref node);
				}
				else if (name == StringTable.Text2(16734))
				{
					ReadAttribute(ref MenuLabel, ref node);
					ReadText(ref RoleName, ref node);
				}
				else if (name == StringTable.Text2(16744))
				{
					ReadAttribute(ref StatusText, ref node);
					ReadText(ref PermissionName, ref node);
				}
				else if (name == StringTable.Text2(16752))
				{
					ReadAttribute(ref ImagePath, ref node);
					ReadText(ref ApproverName, ref node);
				}
				else if (name == StringTable.Text2(16764))
				{
					ReadAttribute(ref ShortcutKey, ref node);
					ReadText(ref ReleaseTag, ref node);
				}
				else if (name == StringTable.Text2(16774))
				{
					ReadAttribute(ref ToolTipText, ref node);
					ReadText(ref BuildNumber, ref node);
				}
				else if (name == StringTable.Text2(16784))
				{
					ReadAttribute(ref IconName, ref node);
					ReadText(ref AccessLevel, ref node);
				}
				else if (name == StringTable.Text2(16792))
				{
					ReadAttribute(ref ViewMode, ref node);
					ReadText(ref OwnerName, ref node);
				}
				else if (name == StringTable.Text2(16802))
				{
					ReadAttribute(ref FilterMode, ref node);
					ReadText(ref ModifierName, ref node);
				}
				else if (name == StringTable.Text2(16812))
				{
					ReadAttribute(ref FontFamily, ref node);
					ReadText(ref CreatorName, ref node);
				}
				else if (name == StringTable.Text2(16822))
				{
					ReadAttribute(ref ColorScheme, ref node);
					ReadText(ref ReviewerName, ref node);
				}
				else if (name == StringTable.Text2(16834))
				{
					ReadAttribute(ref DialogTitle, ref node);
				}
				else if (name == StringTable.Text2(16864))
				{
					ReadAttribute(ref GroupName, ref node);
					ReadText(ref MilestoneName, ref node);
				}
				else if (name == StringTable.Text2(16906))
				{
					ReadText(ref BranchName, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// The first four children are read as inner text and the last three as attributes. A value
		/// given in the other form is ignored.
		/// </summary>
		private bool ReadLocationSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(16938));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(16972))
				{
					ReadText(ref ApplicationTitle, ref node);
				}
				else if (name == StringTable.Text2(16988))
				{
					ReadText(ref SearchScope, ref node);
				}
				else if (name == StringTable.Text2(17012))
				{
					ReadText(ref CategoryName, ref node);
				}
				else if (name == StringTable.Text2(17046))
				{
					ReadText(ref LogFileName, ref node);
				}
				else if (name == StringTable.Text2(17070))
				{
					ReadAttribute(ref EnvironmentName, ref node);
				}
				else if (name == StringTable.Text2(17092))
				{
					ReadAttribute(ref RegionName, ref node);
				}
				else if (name == StringTable.Text2(17118))
				{
					ReadAttribute(ref CountryName, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// The largest section, matched child by child in one if/else chain, so each child feeds at
		/// most one branch. Each branch reads either an attribute or inner text, and a value put in
		/// the other form is ignored. The ItemName child also fills ElementNames, up to four items.
		/// Several fields written here, such as ContainerName and CaptionText, feed the
		/// ConfigEntries snapshot, which LoadSettings builds only after this runs.
		/// </summary>
		private bool ReadDetailsSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(17144));
			if (sections.Count == 0)
			{
				return false;
			}
			// Children are visited in document order, so when the same child name appears twice,
			// the later non-empty value overwrites the earlier one.
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				string name = node.Name.ToLower();
				if (name == StringTable.Text2(17180))
				{
					ReadAttribute(ref StartDate, ref node);
				}
				else if (name == StringTable.Text2(17218))
				{
					ReadAttribute(ref EndDate, ref node);
				}
				else if (name == StringTable.Text2(17252))
				{
					ReadAttribute(ref ReferenceId, ref node);
				}
				else if (name == StringTable.Text2(17292))
				{
					ReadAttribute(ref ParentId, ref node);
				}
				else if (name == StringTable.Text2(17334))
				{
					ReadAttribute(ref ItemName, ref node);
					ReadList(ref ElementNames, ref node);
				}
				else if (name == StringTable.Text2(17380))
				{
					ReadAttribute(ref ListName, ref node);
				}
				else if (name == StringTable.Text2(17396))
				{
					ReadAttribute(ref GroupKey, ref node);
				}
				else if (name == StringTable.Text2(17416))
				{
					ReadAttribute(ref FieldKey, ref node);
				}
				else if (name == StringTable.Text2(17450))
				{
					ReadAttribute(ref DumpFolder, ref node);
				}
				else if (name == StringTable.Text2(17482))
				{
					ReadAttribute(ref ContainerName, ref node);
				}
				else if (name == StringTable.Text2(17500))
				{
					ReadAttribute(ref NodeKey, ref node);
				}
				else if (name == StringTable.Text2(17518))
				{
					ReadAttribute(ref TextValue, ref node);
				}
				else if (name == StringTable.Text2(17536))
				{
					ReadAttribute(ref LabelText, ref node);
				}
				else if (name == StringTable.Text2(17550))
				{
					ReadAttribute(ref CaptionText, ref node);
				}
				else if (name == StringTable.Text2(17572))
				{
					ReadAttribute(ref TitleText, ref node);
				}
				else if (name == StringTable.Text2(17594))
				{
					ReadAttribute(ref BodyText, ref node);
				}
				else if (name == StringTable.Text2(17608))
				{
					ReadAttribute(ref SectionName, ref node);
				}
				else if (name == StringTable.Text2(17622))
				{
					ReadAttribute(ref FooterLabel, ref node);
				}
				else if (name == StringTable.Text2(17640))
				{
					ReadAttribute(ref EntryName, ref node);
				}
				else if (name == StringTable.Text2(17662))
				{
					ReadAttribute(ref ElementName, ref node);
				}
				else if (name == StringTable.Text2(17694))
				{
					ReadAttribute(ref AttributeKey, ref node);
				}
				else if (name == StringTable.Text2(17712))
				{
					ReadAttribute(ref TagName, ref node);
				}
				else if (name == StringTable.Text2(17730))
				{
					ReadAttribute(ref ItemKey, ref node);
				}
				else if (name == StringTable.Text2(17748))
				{
					ReadText(ref FaxNumber, ref node);
				}
				else if (name == StringTable.Text2(17776))
				{
					ReadText(ref WebsiteUrl, ref node);
				}
				else if (name == StringTable.Text2(17804))
				{
					ReadText(ref MailboxAddress, ref node);
				}
				else if (name == StringTable.Text2(17830))
				{
					ReadText(ref DepartmentName, ref node);
				}
				else if (name == StringTable.Text2(17874))
				{
					ReadText(ref DivisionName, ref node);
				}
				else if (name == StringTable.Text2(17918))
				{
					ReadText(ref TeamName, ref node);
				}
				else if (name == StringTable.Text2(17962))
				{
					ReadText(ref ProjectName, ref node);
				}
				else if (name == StringTable.Text2(18002))
				{
					ReadText(ref TaskName, ref node);
				}
				else if (name == StringTable.Text2(18032))
				{
					ReadText(ref TicketNumber, ref node);
				}
				else if (name == StringTable.Text2(18062))
				{
					ReadText(ref PriorityLevel, ref node);
				}
				else if (name == StringTable.Text2(18090))
				{
					ReadText(ref SeverityLevel, ref node);
				}
				else if (name == StringTable.Text2(18136))
				{
					ReadText(ref StatusName, ref node);
				}
				else if (name == StringTable.Text2(18182))
				{
					ReadText(ref QuotaValue, ref node);
				}
				else if (name == StringTable.Text2(18220))
				{
					ReadText(ref CapacityValue, ref node);
				}
				else if (name == StringTable.Text2(18264))
				{
					ReadText(ref BatchName, ref node);
				}
				else if (name == StringTable.Text2(18288))
				{
					ReadText(ref StageName, ref node);
				}
				else if (name == StringTable.Text2(18322))
				{
					ReadText(ref StepName, ref node);
				}
				else if (name == StringTable.Text2(18350))
				{
					ReadText(ref OptionName, ref node);
				}
				else if (name == StringTable.Text2(18390))
				{
					ReadText(ref ChoiceName, ref node);
				}
				else if (name == StringTable.Text2(18422))
				{
					ReadText(ref QueueName, ref node);
				}
				else if (name == StringTable.Text2(18462))
				{
					ReadText(ref ChannelName, ref node);
				}
				else if (name == StringTable.Text2(18488))
				{
					ReadAttribute(ref OutputDirectory, ref node);
				}
				else if (name == StringTable.Text2(18524))
				{
					ReadAttribute(ref CityName, ref node);
				}
				else if (name == StringTable.Text2(18560))
				{
					ReadAttribute(ref StreetAddress, ref node);
				}
				else if (name == StringTable.Text2(18596))
				{
					ReadAttribute(ref SourceName, ref node);
				}
				else if (name == StringTable.Text2(18628))
				{
					ReadAttribute(ref TargetName, ref node);
				}
				else if (name == StringTable.Text2(18662))
				{
					ReadText(ref PostalCode, ref node);
				}
				else if (name == StringTable.Text2(18702))
				{
					ReadText(ref PhoneNumber, ref node);
				}
				else if (name == StringTable.Text2(18744))
				{
					ReadText(ref PhaseName, ref node);
				}
			}
			return true;
		}

		/// <summary>
		/// Last in the LoadCustomTexts chain, so once every earlier section was found, its result
		/// alone decides whether the custom load succeeds. It reads only PreferenceName, from inner
		/// text.
		/// </summary>
		private bool ReadPreferenceSection()
		{
			XmlNodeList sections = DocumentCache.Document.DocumentElement.GetElementsByTagName(StringTable.Text2(18782));
			if (sections.Count == 0)
			{
				return false;
			}
			for (int i = 0; i < sections[0].ChildNodes.Count; i++)
			{
				XmlNode node = sections[0].ChildNodes[i];
				if (node.Name.ToLower() == StringTable.Text2(18810))
				{
					ReadText(ref PreferenceName, ref node);
				}
			}
			return true;
		}
	}
}
