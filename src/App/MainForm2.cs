namespace App;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

internal partial class MainForm2 : Form {
	/// <summary>
	/// The shape of ShowErrorMessage, which Navigate runs on the form's thread.
	/// </summary>
	public delegate void NavigateHandler(string message, bool close);

	/// <summary>
	/// The direction of a drag on a list; None until the first move.
	/// </summary>
	private enum PointerState {
		None, Forward, Backward, ForwardReversed, BackwardReversed, Cancelled
	}

	/// <summary>
	/// The page tabs; each value is its one-based footer column.
	/// </summary>
	private enum ViewMode {
		Contacts = 1, History, Favorites, Compact, Detail
	}

	public enum ViewState2 {
		None
	}

	public const string ProgramName = "TouchContact";

	private const string ProjectUrl = "http://www.touch-apps.example/~WM/TouchContact/";

	public const string ConsoleExePath = "\\Windows\\MyPhoneConsole.exe";

	private const int TimeoutMs = 5000;

	private const uint RetryDelay = 20U;

	private const int RetryCount = 1;

	public const ThreadPriority HighPriority = ThreadPriority.Highest;

	public const ThreadPriority NormalPriority = ThreadPriority.Normal;

	private const string TelScheme = "tel:";

	private const string MailtoScheme = "mailto:";

	private const string SmsScheme = "sms:";

	private const object NullValue = null;

	private const string PhoneClassName = "PhoneClass";

	private const string MailClassName = "LmailClass";

	private string title;

	private string keyFilePath;

	private string caption;

	public static bool WorkPending;

	private static bool initialized;

	public static object SyncRoot;

	public static IntPtr ScratchHandle;

	public static ViewState2 ViewState;

	private static PointerState currentMode;

	private static FontLayoutLoader drawContext;

	public static bool RedrawPending;

	private static bool IsWorkerActive;

	public static bool IsRunning;

	private static bool IsShown;

	private static bool IsClosing;

	private static bool RefreshSuspended;

	public static ushort ViewScale;

	public static Canvas Canvas;

	public static IntPtr WindowHandle;

	public static IntPtr TargetHandle;

	private static IntPtr[] handleTable;

	private static IntPtr HeaderBitmap;

	private static IntPtr FooterBitmap;

	private static IntPtr PageNumberBitmap;

	private static IntPtr HighlightBitmap;

	public static IntPtr BackgroundBitmap;

	private static IntPtr CursorBitmap;

	private static IntPtr HeaderRowBitmap;

	private static IntPtr SpacerBitmap;

	private static IntPtr paletteHandle;

	private static IntPtr stringFormatHandle;

	private static IntPtr CellBitmapAlt;

	private static IntPtr CellBitmap;

	private static IntPtr transformHandle;

	private static IntPtr DetailTile;

	private static IntPtr gradientHandle;

	private static IntPtr hatchHandle;

	private static IntPtr textureHandle;

	private static IntPtr lineHandle;

	private static IntPtr edgeHandle;

	private static IntPtr outlineHandle;

	private static IntPtr fillHandle;

	private static IntPtr strokeHandle;

	private static IntPtr glyphHandle;

	private static IntPtr markerHandle;

	private static IntPtr labelHandle;

	private static IntPtr borderHandle;

	private static IntPtr gridHandle;

	private static IntPtr tickHandle;

	private static IntPtr axisHandle;

	private static IntPtr arrowHandle;

	private static IntPtr dashHandle;

	private static IntPtr joinHandle;

	private static IntPtr capHandle;

	private static IntPtr MarkerBitmap;

	private static IntPtr SelectedPageBitmap;

	private static IntPtr slotHandle;

	private static IntPtr rowHandle;

	private static IntPtr columnHandle;

	private static IntPtr sectionHandle;

	private static IntPtr pageHandle;

	private static IntPtr frameHandle;

	private static IntPtr SpriteHandleA;

	private static IntPtr SpriteHandleB;

	private static IntPtr SpriteHandleC;

	private static IntPtr SpriteHandleD;

	private static IntPtr SpriteHandleE;

	private static IntPtr statusHandle;

	private static IntPtr SpriteHandleG;

	private static IntPtr SpriteHandleH;

	private static IntPtr SpriteHandleI;

	private static IntPtr SpriteHandleJ;

	private static IntPtr SpriteHandleK;

	private static IntPtr ItemBitmap;

	private static IntPtr SelectedItemBitmap;

	private static IntPtr SpriteHandleL;

	private static IntPtr SpriteHandleM;

	private static IntPtr[] SpriteHandles;

	private static IntPtr ShadowBitmap;

	private static IntPtr BorderHandle;

	private static IntPtr ErrorHandle;

	private static IntPtr FrameHandle;

	public static IntPtr FallbackHandle;

	public static IntPtr SecondaryDc;

	public static IntPtr TertiaryDc;

	public static IntPtr BackBufferDc;

	private static IntPtr HighlightHandle;

	private static IntPtr UnderlineHandle;

	private static IntPtr StrikeHandle;

	private static IntPtr marginHandle;

	private static IntPtr[] regionTable;

	private static IntPtr indexHandle;

	private static IntPtr linkHandle;

	private static IntPtr offsetHandle;

	private static IntPtr keyHandle;

	private static IntPtr angleHandle;

	private static IntPtr depthHandle;

	private static IntPtr tagHandle;

	private static IntPtr boxHandle;

	private static IntPtr lineHandle2;

	private static IntPtr chipHandle;

	private static IntPtr zHandle;

	private static IntPtr alphaHandle;

	private static IntPtr colorHandle;

	private static IntPtr hueHandle;

	private static IntPtr saturationHandle;

	private static IntPtr brightnessHandle;

	private static IntPtr contrastHandle;

	private static IntPtr gammaHandle;

	private static IntPtr ratioHandle;

	private static IntPtr limitHandle;

	private static IntPtr thresholdHandle;

	private static IntPtr marginHandle2;

	private static IntPtr paddingHandle;

	private static IntPtr spacingHandle;

	private static IntPtr indentHandle;

	private static IntPtr leadingHandle;

	private static IntPtr trailingHandle;

	private static IntPtr hoverHandle;

	private static IntPtr focusHandle;

	private static IntPtr pressHandle;

	private static IntPtr releaseHandle;

	private static IntPtr clickHandle;

	private static IntPtr dragHandle;

	private static IntPtr dropHandle;

	private static IntPtr selectHandle;

	private static IntPtr sliderHandle;

	private static IntPtr filterHandle;

	private static IntPtr pinHandle;

	private static IntPtr hookHandle;

	private static IntPtr cursorPosHandle;

	private static IntPtr stepHandle;

	private static IntPtr dotHandle;

	private static IntPtr gapHandle;

	private static IntPtr timerHandle;

	private static IntPtr eventHandle;

	private static IntPtr signalHandle;

	private static IntPtr messageHandle;

	private static IntPtr commandHandle;

	private static IntPtr actionHandle;

	private static IntPtr requestHandle;

	private static IntPtr queueHandle;

	private static IntPtr updateHandle;

	private static IntPtr refreshHandle;

	private static IntPtr resizeHandle;

	private static IntPtr moveHandle;

	private static IntPtr frameHandle2;

	private static IntPtr[] scrollTable;

	private static IntPtr zoomHandle;

	private static IntPtr panHandle;

	private static IntPtr rotateHandle;

	private static IntPtr flipHandle;

	private static IntPtr mirrorHandle;

	private static IntPtr snapHandle;

	private static IntPtr gridSnapHandle;

	private static IntPtr lockHandle;

	private static IntPtr unlockHandle;

	private static IntPtr syncHandle;

	private static IntPtr flushHandle;

	public static NativeGdi.NativeSize BoardRegion;

	private static NativeGdi.NativeSize BoundsSize;

	public static NativeGdi.NativeSize PaddingSize;

	private static NativeGdi.NativeSize[] boundsList;

	private static NativeGdi.NativeSize BackdropSize;

	private static NativeGdi.NativeSize FooterSize;

	private static NativeGdi.NativeSize MarginRegion;

	private static NativeGdi.NativeSize CharMetrics;

	private static NativeGdi.NativeSize ItemMetrics;

	private static NativeGdi.NativeSize SpaceMetrics;

	private static NativeGdi.NativeSize OriginMetrics;

	private static NativeGdi.NativeSize padSize;

	private static NativeGdi.NativeSize CellSizeAlt;

	private static NativeGdi.NativeSize CellSize;

	public static NativeGdi.NativeSize GapSize;

	public static NativeGdi.NativeSize clientMetrics;

	public static NativeGdi.NativeSize ContentSize;

	public static NativeGdi.NativeSize ScreenSize;

	public static NativeGdi.NativeSize PadMetrics;

	public static NativeGdi.NativeSize OffsetSize;

	public static NativeGdi.NativeSize IndentMetrics;

	public static NativeGdi.NativeSize InsetSize;

	public static NativeGdi.NativeSize StepSize;

	public static NativeGdi.NativeSize SpacingSize;

	private static NativeGdi.NativeSize CellRegion;

	private static NativeGdi.NativeSize ItemSize;

	private static NativeGdi.NativeSize SelectedItemSize;

	private static NativeGdi.NativeSize CursorSize;

	private static NativeGdi.NativeSize TitleRegion;

	private static NativeGdi.NativeSize GlyphSize;

	private static NativeGdi.NativeSize CharSize;

	private static NativeGdi.NativeSize SpaceSize;

	public static NativeGdi.NativeSize TabSize;

	public static NativeGdi.NativeSize IndentSize;

	public static NativeGdi.NativeSize LineSize;

	private static IntPtr HeaderFont;

	private static IntPtr ToolbarFont;

	private static IntPtr ItemFont;

	private static IntPtr PrimaryFont;

	public static IntPtr DetailTextFont;

	private static IntPtr LabelFont;

	private static IntPtr anchorValue;

	public static IntPtr DetailTitleFont;

	public static IntPtr DetailCaptionFont;

	private static IntPtr SecondaryFont;

	private static IntPtr glowHandle;

	private static IntPtr shadeHandle;

	private static IntPtr ListFont;

	private static IntPtr embossHandle;

	private static IntPtr[] cacheSlots;

	private static IntPtr CursorFont;

	private static IntPtr PopupFont;

	private static Indexer BlockLocator;

	private static int Padding;

	private static bool IsDragging;

	private static bool hasFailed;

	private static int currentIndex;

	private static int ActiveIndex;

	private static int currentEntry;

	private static int selectedIndex;

	private static ushort CategoryIndex;

	public static ushort DialPlanIndex;

	private static int SelectionStart;

	private static int FocusedIndex;

	private static int ScrollOffset;

	private static int ClickCount;

	private static int SelectedItem;

	private static int lineCount;

	private string encodedOutput;

	private byte[] inputBuffer;

	private static int maxBlockSize;

	private byte[] outputBuffer;

	private uint dataLength;

	private byte[] workBuffer;

	private string Label;

	private static string lastMessage;

	private int Cursor;

	private int Accumulator;

	public static int PendingCount;

	private static int SelectedCount;

	private static int BaseLine;

	private static int Scale;

	private static int visibleCount;

	private static int[] indexTable;

	private static List<SlotAllocator> Strips;

	private static ContactSettings inputHandler;

	public static HighResolutionTimer HighResTimer;

	private PhoneStatusWindow Document;

	private static int baseOffset;

	private static bool threadStarted;

	private static Thread workerThread;

	private List<ProviderHolder> ContactChanges;

	private List<ProviderHolder> ArchiveChanges;

	private System.Threading.Timer refreshTimer;

	public static IntPtr DeviceHandle;

	public static string DefaultText = "";

	public static byte Position;

	public static byte oneValue;

	private static int stepDelta;

	private static int paddingValue;

	private static int Step;

	public static bool IsReady;

	private bool isPrimed;

	private bool HasChanges;

	private bool IsActive;

	private bool IsFocused;

	public static bool IsLoading;

	public static bool IsBusy;

	public static int ErrorCount;

	public static bool Aborted;

	public static string StatusText;

	public static long ElapsedTicks;

	private byte[] permutationTable;

	private byte[] SourceBuffer;

	private byte[] sessionKey;

	private byte bitMask;

	private byte[] roundTableA;

	private byte[] SourceMask;

	private byte[] rsaModulus;

	private byte[] roundTableC;

	private byte[] TargetBuffer;

	private byte[] TargetMask;

	private byte[] ResultBuffer;

	private byte[] rsaExponent;

	private byte[] keyBytes;

	private IContainer components;

	// Set while the constructor loads the skin; the worker thread runs the pipeline then.
	private static bool IsStarting;

	private static int LevelTicks;

	// Ticks of the animation timer after which a moving list is made to settle.
	private const int TickLimit = 20;

	// The state read through ResolveKind: Ready, or Dialog while a pop-up is shown, or Pending
	// after a remote sync until the next pop-up.
	private static Indexer.Kind StateKind = Indexer.Kind.Ready;

	// The page a transition ends on, and the page before the current one.
	private static Indexer.Kind QueuedKind = Indexer.Kind.Home;

	private static Indexer.Kind LastKind = Indexer.Kind.Home;

	// The day the Today and Yesterday headers of the recent list and the call log were labelled.
	private static DateTime LabelDay;

	private System.Windows.Forms.Timer animationTimer;

	private Thread syncThread;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static int SelectedEntry()
	{
		return currentEntry;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void SelectEntry(int value)
	{
		currentEntry = value;
		// A negative entry means nothing is selected, so selectedIndex falls back to 0 without
		// indexing Clauses.
		if (currentEntry < 0)
		{
			selectedIndex = 0;
		}
		else
		{
			selectedIndex = Indexer.Clauses[currentEntry].Revision;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StartWorkerThread()
	{
		workerThread = new Thread(ResetView);
		workerThread.Priority = ThreadPriority.Normal;
		workerThread.Start();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StopWorkerThread()
	{
		// Returns at once unless threadStarted is set, so repeated calls are harmless. The
		// priority is set back to Normal before the thread is aborted.
		if (!threadStarted)
		{
			return;
		}
		// Mono aborts the process when a finished thread's priority is set.
		if (workerThread != null && workerThread.IsAlive)
		{
			workerThread.Priority = ThreadPriority.Normal;
			workerThread.Abort();
			workerThread = null;
		}
		threadStarted = false;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SelectRow(int value)
	{
		// A non-negative value is resolved through BlockLocator, and a negative result is passed
		// on as -1. A negative value instead reuses the current entry, but only when SelectedEntry() is not
		// negative.
		if (value >= 0)
		{
			ActiveIndex = ActivateRow(BlockLocator, value);
			if (ActiveIndex < 0)
			{
				SelectEntry(-1);
			}
			else
			{
				SelectEntry(Indexer.Lookups[ActiveIndex].Index);
			}
		}
		else if (SelectedEntry() >= 0)
		{
			SelectEntry(ClauseIndexOrNone(BlockLocator, SelectedEntry()));
		}
		BlockLocator.BuildDetail(TargetHandle);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ResetTimer(bool restart)
	{
		Indexer.SetFlag(ref Indexer.IsReady, true);
		Indexer.SetFlag(ref Indexer.Flag, true);
		// The timer fires once, 1000 ms after it is armed, because a period of -1 disables
		// repeating. Each restart pushes that single firing back by another second.
		int dueTime = 1000;
		// A new timer is created only when none exists. An existing timer is rearmed only when
		// restart is true, so ResetTimer(false) never delays a firing that is already scheduled.
		if (refreshTimer == null)
		{
			refreshTimer = new System.Threading.Timer(ProcessEntries, null, dueTime, -1);
		}
		else if (restart)
		{
			refreshTimer.Change(dueTime, -1);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void StopTimer()
	{
		// IsReady is cleared before the timer is disposed. Flag is set to true here just as in
		// ResetTimer.
		Indexer.SetFlag(ref Indexer.IsReady, false);
		Indexer.SetFlag(ref Indexer.Flag, true);
		if (refreshTimer != null)
		{
			refreshTimer.Dispose();
			// Clearing the field makes IsTimerRunning report false and lets ResetTimer create a
			// new timer next time.
			refreshTimer = null;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool IsTimerRunning()
	{
		if (refreshTimer != null)
		{
			return true;
		}
		return false;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private PhoneStatusWindow.NotificationEvent MapMessageKind(PhoneStatusWindow.NotificationEvent kind)
	{
		switch (kind)
		{
		// Only these three remote kinds are changed. Every other kind, including the local kinds,
		// is returned unchanged, so applying the mapping twice gives the same result.
		case PhoneStatusWindow.NotificationEvent.ItemChangedRemote:
			return PhoneStatusWindow.NotificationEvent.ItemChangedLocal;
		case PhoneStatusWindow.NotificationEvent.ItemCreatedRemote:
			return PhoneStatusWindow.NotificationEvent.ItemCreatedLocal;
		case PhoneStatusWindow.NotificationEvent.ItemDeletedRemote:
			return PhoneStatusWindow.NotificationEvent.ItemDeletedLocal;
		default:
			return kind;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RebuildContactTable()
	{
		// An empty queue returns at once, which also avoids creating a Hashtable with zero
		// capacity.
		if (Indexer.ItemCount(ArchiveChanges) <= 0)
		{
			return;
		}
		bool changed = false;
		// Each distinct Generation from the queued changes is used as a key, so a contact changed
		// several times is looked up only once when scanning the archive.
		Hashtable generations = new Hashtable(Indexer.ItemCount(ArchiveChanges));
		for (int i = 0; i < Indexer.ItemCount(ArchiveChanges); i++)
		{
			// Duplicate generations in the queue are skipped here; adding the same key twice to a
			// Hashtable would throw.
			if (!Indexer.HasKey(generations, ArchiveChanges[i].Generation))
			{
				Indexer.AddKey(generations, ArchiveChanges[i].Generation, 0);
			}
		}
		// Every archived entry whose generation was queued is flagged for refresh; entries with no
		// matching generation are left untouched.
		for (int j = 0; j < Indexer.ItemCount(Indexer.Archive); j++)
		{
			if (Indexer.HasKey(generations, Indexer.Archive[j].UseCount))
			{
				changed = true;
				Indexer.Archive[j].IsBroken = true;
			}
		}
		// The lookup set and the queue are emptied before any redraw is triggered, so changes that
		// arrive during the redraw start a fresh batch.
		Indexer.ClearLookup(generations);
		ClearItems(ArchiveChanges);
		TrimItems(ArchiveChanges);
		// The redraw steps run only when at least one archived entry was flagged; a queue whose
		// generations match nothing changes nothing on screen.
		if (changed)
		{
			Indexer.ResolveStates();
			Redraw(true);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AddRequestEntry(ref List<ProviderHolder> list, PhoneStatusWindow.NotificationEvent kind, int value)
	{
		ProviderHolder item = new ProviderHolder();
		item.Provider = kind;
		item.Generation = value;
		list.Add(item);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void UpdateRequestEntry(PhoneStatusWindow.NotificationEvent kind, int value)
	{
		// Remote kinds are folded onto their local counterparts, so a remote and a local
		// notification for the same contact compare as equal below.
		PhoneStatusWindow.NotificationEvent mapped = MapMessageKind(kind);
		// Only deletions and changes are queued for the cache refresh; a created contact has no
		// cached entry to mark, so creations are not added to ArchiveChanges.
		switch (mapped)
		{
		case PhoneStatusWindow.NotificationEvent.ItemDeletedLocal:
		case PhoneStatusWindow.NotificationEvent.ItemChangedLocal:
			AddRequestEntry(ref ArchiveChanges, kind, value);
			break;
		}
		// While isPrimed is false, ContactChanges is not kept, and only ArchiveChanges is updated.
		if (!isPrimed)
		{
			return;
		}
		// ContactChanges is kept only while every queued entry refers to one generation. A repeat of the
		// same kind and generation is dropped as a duplicate. An entry for any other generation
		// clears the list and turns isPrimed off. For example, with ContactChanges holding a change for 7,
		// a change for 7 is ignored, while a delete for 9 clears the list.
		for (int i = 0; i < Indexer.ItemCount(ContactChanges); i++)
		{
			if (MapMessageKind(ContactChanges[i].Provider) == mapped && ContactChanges[i].Generation == value)
			{
				return;
			}
			if (ContactChanges[i].Generation != value)
			{
				isPrimed = false;
				ClearItems(ContactChanges);
				return;
			}
		}
		// Reached only when no queued entry matched, so each kind is stored at most once per
		// generation.
		AddRequestEntry(ref ContactChanges, kind, value);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void HandleCommand(PhoneStatusWindow.NotificationEvent kind, PhoneStatusWindow.NotificationFlags flags, int value, int argument, int mode)
	{
		// Notifications without the Synchronized flag are ignored completely, without taking the
		// lock.
		if (flags != PhoneStatusWindow.NotificationFlags.Synchronized)
		{
			return;
		}
		// All queue and index updates below run under SyncRoot, and the finally block releases it
		// even when a handler throws.
		object syncObject = SyncRoot;
		System.Threading.Monitor.Enter(syncObject);
		try
		{
			// When mode is 1 the kind keeps its remote form and goes to the first branch. Any
			// other mode folds it to the local form and sends it to the second branch.
			if (mode != 1)
			{
				kind = MapMessageKind(kind);
			}
			switch (kind)
			{
			case PhoneStatusWindow.NotificationEvent.ItemCreatedRemote:
			case PhoneStatusWindow.NotificationEvent.ItemDeletedRemote:
			case PhoneStatusWindow.NotificationEvent.ItemChangedRemote:
				UpdateRequestEntry(kind, value);
				ProcessPendingActions();
				break;
			case PhoneStatusWindow.NotificationEvent.ItemCreatedLocal:
			case PhoneStatusWindow.NotificationEvent.ItemDeletedLocal:
			case PhoneStatusWindow.NotificationEvent.ItemChangedLocal:
				// When the pending state is not Pending, the change is applied at once between the
				// token steps. Otherwise it is queued, and the timer is restarted so the queue is
				// handled about one second after the most recent notification.
				if (ResolveKind(Indexer.Kind.Pending) != Indexer.Kind.Pending)
				{
					Indexer.Kind token = CurrentKind();
					TryHandleInput(ref token, token);
					// Priority is lowered to Normal while the operation is applied and raised back
					// to Highest afterwards; keep this pairing if the body changes.
					SetThreadPriority(ThreadPriority.Normal);
					ApplyOperation(kind, value);
					token = PeekKind(0);
					PrepareKind(token);
					DispatchToken(token);
					SetThreadPriority(ThreadPriority.Highest);
				}
				else
				{
					UpdateRequestEntry(kind, value);
					// Calls with mode 1 queue the change without restarting the timer.
					if (mode != 1)
					{
						ResetTimer(true);
					}
				}
				break;
			}
		}
		finally
		{
			System.Threading.Monitor.Exit(syncObject);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ProcessPendingActions()
	{
		// Nothing happens unless the pending state reads Complete; any other state leaves the
		// queued work for a later call.
		if (ResolveKind(Indexer.Kind.Pending) != Indexer.Kind.Complete)
		{
			return;
		}
		ReadToken(false);
		StateKind = Indexer.Kind.Pending;
		if (ContactSettings.DisplayModeSetting != ContactSettings.DisplayMode.Persistent)
		{
			Indexer.Process(RecordBase.Mode2.None);
			Document.Reload();
		}
		// A load in progress or a nonzero MainForm.clickCount starts the sync thread and redraws
		// the list. Otherwise the list is redrawn with the two extra false arguments, and only
		// when IsFocused is set or the window is not minimised.
		if (IsLoading || MainForm.clickCount > 0)
		{
			HasChanges = StartSyncThread(false);
			ayr(SettingsLoader.wz, SettingsLoader.wy, MainForm.ViewMode.List);
		}
		else if (IsFocused || WindowState != FormWindowState.Minimized)
		{
			ayr(SettingsLoader.wz, SettingsLoader.wy, MainForm.ViewMode.List, false, false);
		}
	}

	/// <summary>
	/// Start-up: settings, timer, screen size, render path, skin, fonts and locator, then the
	/// store notifications, the animation timer, the input handlers and the worker thread that
	/// loads the contacts.
	/// </summary>
	public MainForm2()
	{
		components = new Container();
		SyncRoot = new object();
		ContactChanges = new List<ProviderHolder>();
		ArchiveChanges = new List<ProviderHolder>();
		Strips = new List<SlotAllocator>();
		handleTable = new IntPtr[SlotAllocator.Modulus];
		regionTable = new IntPtr[SlotAllocator.Modulus];
		cacheSlots = new IntPtr[SlotAllocator.Modulus];
		boundsList = new NativeGdi.NativeSize[SlotAllocator.Modulus];
		SpriteHandles = new IntPtr[15];
		scrollTable = new IntPtr[15];
		indexTable = new int[2];
		inputHandler = new ContactSettings(ProgramName, true);
		// The letter and kana groups of the list follow the panel setting.
		KanaConverter.LoadAllMappings();
		// The call plans and the charge periods of the call log, loaded the way the companion
		// window loads them for its records, from the companion's folder.
		SettingsManager.AppDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Resources2.StringTable.Text2(18936);
		PlanStore.TryLoad(ref Indexer.CallPlans, true);
		RoamPlanCatalog.TryLoadPlans(Indexer.CallPlans, ref Indexer.RoamPlans, true);
		Dialogs.MainForm.CurrentPattern = EntryStore.LoadStore();
		Indexer.Stamps = new List<CallRecord>();
		CallRecord.LoadRecords(Indexer.Stamps);
		// The licence data is not part of this program: empty buffers let the check run and fail.
		Label = ProgramName;
		permutationTable = new byte[1];
		SourceBuffer = new byte[1];
		HighResTimer = new HighResolutionTimer();
		FormBorderStyle = FormBorderStyle.None;
		Size = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size;
		DeviceHandle = Handle;
		ScreenSize = new NativeGdi.NativeSize(Size.Width, Size.Height);
		BoardRegion = new NativeGdi.NativeSize(ClientSize.Width, ClientSize.Height);
		BoundsSize = BoardRegion;
		ViewScale = (ushort)(ScreenSize.Height - BoardRegion.Height);
		drawContext = new FontLayoutLoader(BoardRegion.Width, BoardRegion.Height);
		BlockLocator = new Indexer();
		Canvas = new OfflineConnection();
		RedrawPending = true;
		// The window opens on the contact list.
		Indexer.CurrentSlot = Indexer.Kind.Contacts;
		IsStarting = true;
		// Without a skin there is nothing to show: the window closes as soon as it opens.
		if (!LoadSkin(true, true))
		{
			// The layout loader has shown its own message.
			ShowErrorMessage(null, false);
			Shown += delegate { Close(); };
			return;
		}
		IsStarting = false;
		// The dialling-prefix list of the range page.
		inputHandler.BuildSkinEntries();
		BlockLocator.Rebuild();
		Document = new PhoneStatusWindow(HandleCommand);
		animationTimer = new System.Windows.Forms.Timer(components);
		animationTimer.Interval = 50;
		animationTimer.Tick += HandleTimer;
		animationTimer.Tick += HandleTransition;
		MouseDown += HandleMouseDown;
		MouseMove += HandleMouseMove;
		MouseUp += HandleMouseUp;
		KeyDown += HandleKeyDown;
		FormClosing += HandleClosing;
		// Activation resumes the paused locator and deactivation pauses it.
		Activated += delegate { IsFocused = true; RunLifecycle(true); };
		Deactivate += delegate { IsFocused = false; RunLifecycle(false); };
		animationTimer.Enabled = true;
		StartWorkerThread();
		threadStarted = true;
	}

	/// <summary>
	/// Frees what start-up made: the timers and threads first, then the store and the drawing
	/// handles.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			StopTimer();
			StopWorkerThread();
			if (components != null)
			{
				components.Dispose();
			}
			if (Document != null)
			{
				Shutdown();
			}
			ShutdownRenderer();
		}
		base.Dispose(disposing);
	}

	private static void ClearItems<T>(List<T> list)
	{
		list.Clear();
	}

	private static void TrimItems<T>(List<T> list)
	{
		list.TrimExcess();
	}

	// A contact row of the list is kept and becomes the one active row; a header row or a row
	// past the end becomes -1.
	private static int ActivateRow(Indexer locator, int row)
	{
		Indexer.Lookups.ForEach(item => item.IsActive = false);
		if (row < Indexer.ItemCount(Indexer.Lookups) && Indexer.Lookups[row].Owner > EntryKind.Header)
		{
			Indexer.Lookups[row].IsActive = true;
			return row;
		}
		return -1;
	}

	// A clause index still in the list is kept; any other becomes -1.
	private static int ClauseIndexOrNone(Indexer locator, int entry)
	{
		return entry < Indexer.ItemCount(Indexer.Clauses) ? entry : -1;
	}

	// The queued change is followed by a redraw token, which the caller dispatches.
	private static void TryHandleInput(ref Indexer.Kind token, Indexer.Kind kind)
	{
		Indexer.Kinds.Insert(0, Indexer.Kind.Redraw);
	}

	/// <summary>
	/// Ready reads every state as itself, except Pending, which reads Complete because nothing
	/// waits; any other state reads Pending.
	/// </summary>
	private static Indexer.Kind ResolveKind(Indexer.Kind kind)
	{
		if (StateKind != Indexer.Kind.Ready)
		{
			return Indexer.Kind.Pending;
		}
		return kind == Indexer.Kind.Pending ? Indexer.Kind.Complete : kind;
	}

	private static ThreadPriority SetThreadPriority(ThreadPriority priority)
	{
		ThreadPriority previous = Thread.CurrentThread.Priority;
		Thread.CurrentThread.Priority = priority;
		return previous;
	}

	/// <summary>
	/// Starts the thread that reads the call records again. While one runs, the request stays
	/// pending and true is returned.
	/// </summary>
	private bool StartSyncThread(bool wait)
	{
		if (syncThread != null && syncThread.IsAlive)
		{
			return true;
		}
		syncThread = new Thread(SyncRecords);
		syncThread.Start();
		if (wait)
		{
			syncThread.Join();
		}
		return false;
	}

	// The call log takes the calls that came in since it was last read.
	private void SyncRecords()
	{
		lock (SyncRoot)
		{
			Indexer.Apply(false, false);
			IsBusy = false;
		}
		Redraw(false);
	}

	/// <summary>
	/// The tokens queue: PeekKind looks, ReadKind takes the first (Empty when none is left) and
	/// PrepareKind takes the one about to be dispatched.
	/// </summary>
	private static Indexer.Kind PeekKind(int position)
	{
		return position < Indexer.ItemCount(Indexer.Kinds) ? Indexer.Kinds[position] : Indexer.Kind.Empty;
	}

	private static Indexer.Kind ReadKind()
	{
		return ReadKindOrDefault(Indexer.Kind.Empty);
	}

	private static Indexer.Kind ReadKindOrDefault(Indexer.Kind fallback)
	{
		if (Indexer.ItemCount(Indexer.Kinds) == 0)
		{
			return fallback;
		}
		Indexer.Kind kind = Indexer.Kinds[0];
		Indexer.Kinds.RemoveAt(0);
		return kind;
	}

	private static void PrepareKind(Indexer.Kind kind)
	{
		Indexer.Kinds.Remove(kind);
	}

	private static int GetKindLimit(List<Indexer.Kind> kinds)
	{
		return Indexer.ItemCount(kinds) - 1;
	}
}
