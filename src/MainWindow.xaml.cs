/*
 * Runs a WPF window with three root tabs laid out as one horizontal strip, a detail page built in
 * code, and a player page. The player page shows local or remote media through
 * PlaybackCoordinator, or a WebView2 page through CloudSurface. Navigation goes through Show,
 * which pushes the place being left onto trail, replaces pageLifetime so async work of the old
 * page sees its token cancelled, releases a player surface unless a tab switch is running, and
 * toggles page visibility. Tab switches save each tab's place, back chain, query and notice in
 * tabStates, and bring a surface back only while surfaceRoute still matches. Keys, the mouse back
 * button, the web page and touch swipes share one Back routine, touch and mouse drags move one
 * continuous pager position, and a one-second timer updates the time readout, fires the stop timer
 * and checkpoints local playback.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Wpf = System.Windows;
using WpfControls = System.Windows.Controls;
using WpfShapes = System.Windows.Shapes;
using WpfGraphics = System.Windows.Media;
using WpfInput = System.Windows.Input;

namespace Player.Windows.Probe;

public partial class MainWindow : Wpf.Window
{
    // Identities are never display text. Stable keys prevent an English URL kind
    // from selecting the wrong page in Chinese or any other future localization.
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["directory"] = "媒体目录",
        ["local"] = "本地媒体",
        ["queue"] = "同目录播放列表",
        ["timer"] = "定时停止",
        ["history"] = "播放记录",
        ["favorites"] = "我的收藏",
        ["urls"] = "云播历史记录",
        ["device"] = "设备与安全",
        ["preferences"] = "播放与隐私",
        ["about"] = "协议与关于",
        ["search"] = "搜索结果"
    };

    /// <summary>
    /// The numeric values of Page double as indexes into pageOffsets and as whole-number pager
    /// positions in PlacePages, so the declaration order sets the left-to-right order of the root
    /// strip.
    /// </summary>
    private enum Page { Home, Cloud, My }
    /// <summary>
    /// Restoring holds back ResolvePrivateIntent until a profile read completes; Guest and Member
    /// come from that read, while Unavailable comes from a failed read or from an unlink in
    /// progress.
    /// </summary>
    private enum AccountPhase { Restoring, Guest, Member, Unavailable }
    /// <summary>
    /// A back-stack entry carrying enough for RestorePlace to rebuild a page: the browsed folder,
    /// the search text, which legal document was shown and the detail scroll offset to reapply.
    /// </summary>
    private sealed record Place(
        Page Page, string Section, string Folder, string Search, bool Privacy, double Scroll);
    /// <summary>
    /// Parents holds the back chain oldest first, so CommitTab can rebuild the stack by pushing the
    /// entries in array order.
    /// </summary>
    private sealed record SavedTab(
        Place Place, Place[] Parents, string Query, string Notice);

    /// <summary>
    /// COM interface that AvoidKeyboard queries for the docked keyboard rectangle; only Location is
    /// called, and the methods before it are declared so it keeps its vtable slot.
    /// </summary>
    [ComImport]
    [Guid("5752238B-24F0-495A-82F1-2FD593056796")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFrameworkInputPane
    {
        [PreserveSig]
        int Advise(nint window, nint handler, out uint cookie);
        [PreserveSig]
        int AdviseWithHWND(nint window, nint handler, out uint cookie);
        [PreserveSig]
        int Unadvise(uint cookie);
        /// <summary>
        /// PreserveSig returns the raw HRESULT instead of throwing; AvoidKeyboard treats a negative
        /// value as no keyboard information and keeps a zero margin.
        /// </summary>
        [PreserveSig]
        int Location(out PaneBounds bounds);
    }

    /// <summary>
    /// Screen-pixel rectangle filled by Location; AvoidKeyboard ignores a rectangle with zero or
    /// negative width or height.
    /// </summary>
    private struct PaneBounds
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Sequential layout of the Win32 touch input record that GetTouchInputInfo fills, so field
    /// order and sizes must not change; X and Y arrive in hundredths of a screen pixel.
    /// </summary>
    private struct TouchInput
    {
        public int X;
        public int Y;
        public nint Source;
        public uint Id;
        public uint Flags;
        public uint Mask;
        public uint Time;
        public nuint ExtraInfo;
        public uint Width;
        public uint Height;
    }

    /// <summary>
    /// Bits of TouchInput.Flags; ObserveTouch tests each one separately, so a record carrying
    /// several bits runs the down, move and up branches in that order.
    /// </summary>
    private const uint TouchMove = 1, TouchDown = 2, TouchUp = 4;

    /// <summary>
    /// Back chain of the current tab: Remember pushes the place being left or clears the chain on a
    /// root page, Pop restores the newest entry, and CommitTab saves and rebuilds it per tab.
    /// </summary>
    private readonly Stack<Place> trail = [];
    /// <summary>
    /// The folder and search term last shown on a detail page; Remember and CurrentPlace copy them
    /// into each Place so a back step reopens the same listing.
    /// </summary>
    private string shownFolder = "";
    private string shownQuery = "";
    /// <summary>
    /// Ids of touch contacts now down; a second id makes the touch handlers cancel any drag or
    /// swipe in progress.
    /// </summary>
    private readonly HashSet<int> contacts = [];
    /// <summary>
    /// Gesture tracker used on detail pages and under the modal, where root-page dragging is off;
    /// the boolean from its End decides whether a touch release runs Back.
    /// </summary>
    private readonly SwipeTrack swipe = new();
    /// <summary>
    /// Zoom applied to the sign-in surface, seeded from the system text scale and stepped by
    /// CycleTextSize.
    /// </summary>
    private double loginZoom = ReadTextScale();
    private readonly Dictionary<Page, SavedTab> tabStates = [];
    /// <summary>
    /// Measures elapsed time of the settle animation; RenderSettle reads it on each frame.
    /// </summary>
    private readonly Stopwatch settleClock = new();
    /// <summary>
    /// One transform per root page, indexed by Page value; PlacePages installs each on its page and
    /// afterwards only changes X.
    /// </summary>
    private readonly WpfGraphics.TranslateTransform[] pageOffsets =
    {
        new(), new(), new()
    };
    /// <summary>
    /// Opens, pauses and stops the player surfaces; the calls made here report their outcome as a
    /// bool or an OpenResult.
    /// </summary>
    private readonly PlaybackCoordinator playback = new();
    /// <summary>
    /// Ticks once a second to refresh the time readout, fire the stop timer and checkpoint local
    /// playback.
    /// </summary>
    private readonly Wpf.Threading.DispatcherTimer clock = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// In-memory copy of the device settings; Save swaps in the object returned by
    /// DeviceLibrary.Change, so code reads library again after a save instead of holding on to its
    /// lists.
    /// </summary>
    private DeviceLibrary library = DeviceLibrary.Load();
    /// <summary>
    /// Replaced by each Show; async work captures its token before awaiting and checks it
    /// afterwards, so results for a page that has been left are dropped.
    /// </summary>
    private CancellationTokenSource pageLifetime = new();
    /// <summary>
    /// Section name of the current page, empty on a root page; many guards test its length to tell
    /// a root page from a detail page or surface.
    /// </summary>
    private string detail = "";
    /// <summary>
    /// Ordered file list used for next-file playback; Browse installs a folder listing when a file
    /// is picked there, and other entry points clear it so the played file has no successor.
    /// </summary>
    private List<string> queue = [];
    private readonly AssociationStore association = new(DeviceLibrary.DataRoot);

    /// <summary>
    /// Created on first use in AvoidKeyboard and reused; paneUnavailable is set after a COM failure
    /// so creation is not retried.
    /// </summary>
    private IFrameworkInputPane? inputPane;
    private bool paneUnavailable;
    private bool shownPrivacy;
    private bool restoring;
    private bool backInProgress;
    /// <summary>
    /// Element that had keyboard focus when a modal opened; CloseModal gives focus back to it.
    /// </summary>
    private Wpf.IInputElement? focusBeforeDialog;
    private CloudSurface? activeCloud;
    private bool passportVisible;
    private bool documentOpen;
    /// <summary>
    /// Window position where a press started on the bare shade; null when the press began
    /// elsewhere, such as on the dialog itself.
    /// </summary>
    private Wpf.Point? shadeStart;
    private WpfControls.TextBox? editTarget;
    // Guest/login/private intent is known only after the current session is resolved.
    private AccountPhase accountPhase = AccountPhase.Restoring;
    /// <summary>
    /// Set while RefreshPublicProfile runs; an uncancelled request makes later refresh calls return
    /// early, and ConfirmUnlink cancels it.
    /// </summary>
    private CancellationTokenSource? profileRequest;
    /// <summary>
    /// Scroll offset still waiting to be applied to DetailScroll; RestoreScroll clears it once the
    /// content is tall enough.
    /// </summary>
    private double? pendingScroll;
    private Page currentPage;
    /// <summary>
    /// Set while Show updates the navigation check states, so NavClicked ignores the events those
    /// changes raise.
    /// </summary>
    private bool selectingPage;
    private LocalSurface? activePlayer;
    /// <summary>
    /// Absolute UTC stop time of the sleep timer, or null; stopOnEnd instead stops at the end of
    /// the current media.
    /// </summary>
    private DateTimeOffset? stopAt;
    private bool stopOnEnd;
    /// <summary>
    /// True while the my-private surface shows the sign-in form rather than the library;
    /// SetPassportState uses it to show the close button.
    /// </summary>
    private bool privateForm;

    /// <summary>
    /// Wires layout, the activation refresh, navigation input and the clock, shows Home, and
    /// registers teardown for when the window closes.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Layout follows each resize; the direct call below sizes the first frame before any
        // SizeChanged arrives.
        SizeChanged += (_, _) => FitBrandLayout();
        FitBrandLayout();
        Activated += (_, _) =>
        {
            // Returning to the window re-reads the account when the My root page is showing;
            // RefreshPublicProfile itself returns early on a detail page or during an unlink.
            if (MyPage.IsVisible)
                RefreshPublicProfile();
        };
        HookNavigation();
        ProductVersion.Text = "Windows · " +
            typeof(MainWindow).Assembly.GetName().Version;
        // activePlayer.Time is in milliseconds; 3,725,000 shows as 01:02:05.
        clock.Tick += (_, _) =>
        {
            if (activePlayer is not null)
                TimeText.Text = TimeSpan.FromMilliseconds(activePlayer.Time)
                    .ToString(@"hh\:mm\:ss");
            // stopAt is cleared before acting so the timer fires once. A visible player closes
            // with a message, a player kept behind another tab is released without moving the
            // page, and an open timer page is redrawn. Otherwise local playback is checkpointed
            // once media time is more than 15,000 ms past lastCheckpoint, e.g. a checkpoint at
            // 30,000 and a time of 45,001.
            if (stopAt is not null && stopAt.Value <= DateTimeOffset.UtcNow)
            {
                stopAt = null;
                if (PlayerPage.IsVisible)
                    FailSurface("定时时间已到，播放已停止。");
                else if (surfaceRoute is not null)
                    ReleaseSurface();
                else if (detail == "timer")
                    OpenDetail("timer");
            }
            else if (localPath is not null && activePlayer is not null &&
                activePlayer.Time - lastCheckpoint > 15_000)
                SavePosition();
        };
        clock.Start();
        ShowPage(Page.Home);
        // windowClosed is set before cancelling so an awaiting unlink stops touching the UI,
        // position is saved before the coordinator is disposed, and a running unlink keeps the
        // association for ConfirmUnlink's finally to dispose.
        Closed += (_, _) =>
        {
            clock.Stop();
            windowClosed = true;
            pageLifetime.Cancel();
            SavePosition();
            playback.Dispose();
            pageLifetime.Dispose();
            if (!unlinkBusy)
                association.Dispose();
        };
    }

    /// <summary>
    /// Reads the live system text scale, so a changed accessibility setting takes effect on the
    /// next resize.
    /// </summary>
    private void FitBrandLayout() =>
        FitBrandLayout(ReadTextScale());

    /// <summary>
    /// Derives the breakpoints from the window size: under 620 wide is narrow and under 505 high is
    /// short, with further width steps at 600, 660, 800 and 860.
    /// </summary>
    private void FitBrandLayout(double scale)
    {
        // Before the first layout pass ActualWidth and ActualHeight are zero, so the declared
        // Width and Height are used instead.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        var narrow = width < 620;
        var short_ = height < 505;
        // Three panels are the desktop default. Resize immediately to two or one
        // side-by-side panel instead of waiting for a point drag to settle.
        Resources["RootColumns"] = narrow ? 1 : width < 860 ? 2 : 3;
        // Brand/account moves into the navigation rail before search or page
        // content has to become illegible.
        SideBar.Width = narrow ? 94 : width < 800 ? 106 : 198;
        SideBar.Padding = narrow ? new(6, 18, 6, 9) : new(13, 22, 13, 14);
        PrivacyFooter.Padding = new(narrow ? 6 : 12);
        Resources["NavPadding"] = new Wpf.Thickness(width < 800 ? 5 : 12, 0, width < 800 ? 5 : 12, 0);
        BrandFrame.Padding = new(narrow ? 12 : 24, 0, narrow ? 12 : 24, 0);
        SearchHint.Text = narrow ? "搜索媒体" : "搜索本机媒体与云播记录";
        // Short windows scroll the whole root page and turn off scrolling inside the item lists,
        // so one scroll bar is active; taller windows do the reverse.
        foreach (var scroller in new[] { HomePage, CloudPage, MyPage })
            scroller.VerticalScrollBarVisibility = short_
                ? WpfControls.ScrollBarVisibility.Visible
                : WpfControls.ScrollBarVisibility.Disabled;
        foreach (var detailView in new[] { HomeItems, CloudItems, MyItems })
            detailView.VerticalScrollBarVisibility = short_
                ? WpfControls.ScrollBarVisibility.Disabled
                : WpfControls.ScrollBarVisibility.Auto;
        BrandWordmark.FontSize = width < 660 ? 15 : 19;
        BrandDomain.FontSize = width < 660 ? 7.5 : 9;
        BrandMark.Margin = new(0, 0, width < 660 ? 6 : 20, 0);
        Query.Width = width < 600 ? 91 : width < 800 ? 116 : 194;
        AccountShortcut.Visibility = width < 660
            ? Wpf.Visibility.Collapsed
            : Wpf.Visibility.Visible;
        // Scale headings from measured content width, not hardcoded desktop font
        // sizes. Reserve the rail, spacing and the scrollbar from system metrics.
        var pageContent = width - SideBar.Width - 48 -
            (short_ ? Wpf.SystemParameters.VerticalScrollBarWidth : 0);
        // Banner text gets the smaller of content width minus 84 and a share of it, 51 percent
        // when narrow and 63 otherwise. Width 1000 with the 198 rail gives content 754 and banner
        // text 475.
        var bannerText = Math.Min(pageContent - 84, pageContent * (narrow ? 0.51 : 0.63));
        // Font is 30 times the scale unless the text width divided by 7.1 is smaller, kept within
        // 16 to 42. Width 500 with the 94 rail gives content 358, text 182.6 and a font of about
        // 25.7.
        var visualFont = Math.Clamp(Math.Min(30 * scale, bannerText / 7.1), 16, 42);
        Resources["BannerFont"] = visualFont;
        // Line height is 1.28 times the font rounded up: a font of 30 gives 39, so the banner
        // needs at least 2 × 39 + 68 = 146, while a 700-high window asks for 182 within 120 to
        // 190, and 182 wins.
        Resources["BannerLineHeight"] = Math.Ceiling(visualFont * 1.28);
        // Fit two rendered lines plus card chrome, within the height ceiling.
        Resources["BannerHeight"] = Math.Max(
            2 * Math.Ceiling(visualFont * 1.28) + 68,
            Math.Clamp(height * 0.26, 120, 190)
        );
        // The title grows with the scale up to 36, which a scale of 1.5 reaches.
        PageTitle.FontSize = Math.Min(36, 24 * scale);
    }

    /// <summary>
    /// Registers the window handle for raw touch messages with no flags; AttachWindowTouch installs
    /// ObserveTouch only when this succeeds.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool RegisterTouchWindow(nint window, uint flags);

    /// <summary>
    /// Copies the records of one touch message into points; size must equal the marshalled size of
    /// TouchInput.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetTouchInputInfo(
        nint handle, int count, [Out] TouchInput[] points, int size);

    /// <summary>
    /// Moves PlayerPage onto the larger free strip above or below a docked keyboard during sign-in;
    /// other cases reset the margin to zero.
    /// </summary>
    private void AvoidKeyboard(bool login)
    {
        // Keep a docked touch keyboard from covering the sign-in surface.
        var margin = new Wpf.Thickness();
        if (login && !paneUnavailable && PageViewport.IsVisible)
        {
            try
            {
                // A COMException from creating or casting the pane object lands in the catch
                // below, which sets paneUnavailable.
                inputPane ??= (IFrameworkInputPane)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid("D5120AA3-46BA-44C5-822D-CA8092C1FC72"), true)!)!;
                if (inputPane.Location(out var pane) >= 0 &&
                    pane.Right > pane.Left && pane.Bottom > pane.Top)
                {
                    // Screen corners are converted to viewport coordinates so the overlap test and
                    // margins use the viewport's own units.
                    var topLeft = PageViewport.PointFromScreen(new(pane.Left, pane.Top));
                    var bottomRight = PageViewport.PointFromScreen(new(pane.Right, pane.Bottom));
                    var viewHeight = PageViewport.ActualHeight;
                    // Only a rectangle that overlaps the viewport at all adjusts the margin.
                    if (bottomRight.X > 0 && topLeft.X < PageViewport.ActualWidth &&
                        topLeft.Y < viewHeight && bottomRight.Y > 0)
                    {
                        // Free space above and below the keyboard, clipped to the viewport. Height
                        // 600 with the keyboard from 400 to 700 gives above 400 and below 0, so
                        // the bottom margin becomes 200; if neither side exceeds 48 the margin
                        // stays zero.
                        var above = Math.Clamp(topLeft.Y, 0, viewHeight);
                        var below = Math.Clamp(viewHeight - bottomRight.Y, 0, viewHeight);
                        if (Math.Max(above, below) > 48)
                            margin = above >= below
                                ? new(0, 0, 0, viewHeight - above)
                                : new(0, viewHeight - below, 0, 0);
                    }
                }
            }
            catch (COMException)
            {
                paneUnavailable = true;
            }
        }
        PlayerPage.Margin = margin;
    }

    /// <summary>
    /// Appends a hint-styled text block and returns it so callers such as ReadLegal can restyle it.
    /// </summary>
    private WpfControls.TextBlock Label(WpfControls.Panel panel, string text)
    {
        var label = new WpfControls.TextBlock
        {
            Text = text,
            Style = (Wpf.Style)FindResource("Hint"),
            Margin = new(0, 4, 0, 10)
        };
        panel.Children.Add(label);
        return label;
    }

    /// <summary>
    /// Appends a button that runs click; id becomes its automation id only when one is passed.
    /// </summary>
    private WpfControls.Button ActionButton(
        WpfControls.Panel panel, string name, Action click, string id = "")
    {
        var button = new WpfControls.Button
        {
            Content = name,
            Margin = new(0, 2, 8, 6),
            MaxWidth = 630
        };
        if (id.Length > 0)
            AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => click();
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Shows up to three recent files, or a hint when there are none.
    /// </summary>
    private void PopulateContinue()
    {
        ContinueRows.Children.Clear();
        if (library.Recent.Count == 0)
            Label(ContinueRows, "尚无播放记录。打开本机文件后可从这里继续。");
        foreach (var item in library.Recent.Take(3))
            RecentRow(ContinueRows, item);
    }

    private void RecentRow(WpfControls.Panel panel, RecentFile item)
    {
        // The clamp keeps a negative or huge stored offset from making TimeSpan fail. Minutes use
        // TotalMinutes, so 125,000 ms reads 02:05 and 4,500,000 ms reads 75:00; an offset of 0
        // adds no suffix.
        var time = TimeSpan.FromMilliseconds(Math.Clamp(item.Milliseconds, 0, 315_360_000_000));
        var suffix = item.Milliseconds > 0
            ? $" · {(int)time.TotalMinutes:D2}:{time.Seconds:D2}" : "";
        // Clicking resumes from the stored offset with an empty queue, so the file has no next
        // item.
        ActionButton(panel, Path.GetFileName(item.Path) + suffix, () =>
        {
            queue.Clear();
            PlayFile(item.Path, item.Milliseconds);
        });
    }

    /// <summary>
    /// Rebuilds the detail page for a named section; names missing from Titles return before Show,
    /// leaving the page unchanged.
    /// </summary>
    private void OpenDetail(string name)
    {
        if (!Titles.TryGetValue(name, out var title)) return;
        // Show records the back step and clears DetailBody, so the switch below fills an empty
        // body.
        Show(currentPage, DetailPage, name);
        DetailTitle.Text = title;
        switch (name)
        {
            case "directory":
                ActionButton(DetailBody, "本地媒体目录", () => OpenDetail("local"));
                ActionButton(DetailBody, "攀登者云盘", OpenPrivate);
                break;
            case "local":
            case "queue":
                Label(DetailBody, name == "queue"
                    ? "选择目录后，点选媒体即可按文件名顺序连续播放。"
                    : "只列出你在这台设备上明确选择的位置。");
                // Calls the folder handler directly with this window as sender; a chosen folder
                // opens its listing.
                ActionButton(DetailBody, "授权目录",
                    () => ChooseFolder(this, new()), "PickFolder");
                // Each authorized folder opens its listing in Browse.
                foreach (var path in library.Folders)
                    ActionButton(DetailBody, path, () => Browse(path));
                if (library.Folders.Count == 0)
                    Label(DetailBody, "尚未授权本机目录。");
                break;
            case "history":
                if (library.Recent.Count == 0)
                    Label(DetailBody, "尚无本机播放记录。");
                foreach (var item in library.Recent)
                    RecentRow(DetailBody, item);
                break;
            case "favorites":
                if (library.Favorites.Count == 0)
                    Label(DetailBody, "尚无收藏。可在本地播放窗口中收藏媒体。");
                foreach (var path in library.Favorites)
                {
                    // Each favorite gets a row holding a play button and a remove button.
                    var row = new WpfControls.WrapPanel();
                    DetailBody.Children.Add(row);
                    ActionButton(row, Path.GetFileName(path), () =>
                    {
                        queue.Clear();
                        PlayFile(path);
                    });
                    ActionButton(row, "移除收藏", () =>
                    {
                        // The list is redrawn only when the removal saved; the match ignores case,
                        // as the other path lists here do.
                        if (Save(state => state.Favorites.RemoveAll(p =>
                            StringComparer.OrdinalIgnoreCase.Equals(p, path))))
                            OpenDetail("favorites");
                    });
                }
                break;
            case "urls":
                Label(DetailBody, library.Hosts.Count == 0
                    ? "尚无云播记录。"
                    : "仅保留已打开的源站名称。再次播放时请重新粘贴地址。");
                foreach (var host in library.Hosts)
                    Label(DetailBody, host);
                break;
            case "device":
                Label(DetailBody, $"当前设备 · Windows {Environment.OSVersion.Version} · " +
                    (Environment.Is64BitProcess ? "x64" : "x86"));
                Label(DetailBody, "通行证会话由此 Windows 用户的独立 WebView2 资料目录保存。本机文件不会自动上传。");
                bool pending;
                // Reading Pending may throw; any exception counts as pending, so the
                // continue-cleanup label and button wording are shown.
                try { pending = association.Pending; }
                catch (Exception) { pending = true; }
                if (pending)
                    Label(DetailBody, "本机账户清理未完成。请关闭其他 Player 窗口后继续清理。");
                ActionButton(DetailBody, pending ? "继续清理本机账户数据" : "解除播放器关联并删除相关数据",
                    AskUnlink, "UnlinkDevice");
                ActionButton(DetailBody, "查看账号状态",
                    () => ShowWebAccount(this, new()), "DeviceAccount");
                ActionButton(DetailBody, "登录 / 退出", () => BeginLogin(this, new()));
                break;
            case "preferences":
                // Each checkbox writes its setting straight to storage when toggled.
                Preference("减少动画", library.ReduceMotion,
                    (state, value) => state.ReduceMotion = value, "ReduceMotion");
                Preference("在本机保存播放记录", library.Remember,
                    (state, value) => state.Remember = value, "RememberHistory");
                Label(DetailBody, "云播历史仅记录源站名称。关闭记录后会停止新增条目。");
                ActionButton(DetailBody, "清空本机播放记录", AskClear, "AskClear");
                break;
            case "about":
                Label(DetailBody, ProductVersion.Text);
                ActionButton(DetailBody, "用户服务协议", () => ReadLegal(false), "Terms");
                ActionButton(DetailBody, "隐私政策", () => ReadLegal(true), "Privacy");
                break;
            case "timer":
                // Three states: a fixed stop time shown in local time, stop at the end of the
                // media, or no timer.
                Label(DetailBody, stopAt is null
                    ? stopOnEnd ? "播完当前本地或直链媒体后停止。" : "尚未设置定时。"
                    : "停止时间 · " + stopAt.Value.ToLocalTime().ToString("HH:mm:ss"));
                // Each button passes positive minutes to SetTimer; -1 selects stop at end and 0
                // cancels.
                foreach (var minutes in new[] { 15, 30, 60, 90 })
                    ActionButton(DetailBody, $"{minutes} 分钟",
                        () => SetTimer(minutes), $"Timer{minutes}");
                ActionButton(DetailBody, "播完当前媒体", () => SetTimer(-1));
                ActionButton(DetailBody, "取消定时", () => SetTimer(0), "TimerCancel");
                break;
            case "search":
                Search();
                break;
        }
    }

    /// <summary>
    /// Zero or less clears stopAt and only -1 sets stopOnEnd, so a fixed time and stop-at-end never
    /// hold together; 30 sets stopAt to now plus 30 minutes. Redrawing through OpenDetail adds no
    /// back step because section and page are unchanged.
    /// </summary>
    private void SetTimer(int minutes)
    {
        stopAt = minutes <= 0 ? null : DateTimeOffset.UtcNow.AddMinutes(minutes);
        stopOnEnd = minutes == -1;
        OpenDetail("timer");
    }

    /// <summary>
    /// Builds a checkbox bound to one DeviceLibrary setting through set; when the save fails the
    /// page is rebuilt from library, so the box returns to the stored value.
    /// </summary>
    private void Preference(
        string label, bool initial, Action<DeviceLibrary, bool> set, string id)
    {
        var check = new WpfControls.CheckBox
        {
            Content = label,
            IsChecked = initial,
            Foreground = Foreground,
            Margin = new(0, 5, 0, 10)
        };
        AutomationProperties.SetAutomationId(check, id);
        // Checked and Unchecked share one handler that reads the box's state at the time of the
        // event.
        Wpf.RoutedEventHandler changed = (_, _) =>
        {
            if (!Save(state => set(state, check.IsChecked == true)))
                OpenDetail("preferences");
        };
        check.Checked += changed;
        check.Unchecked += changed;
        DetailBody.Children.Add(check);
    }

    /// <summary>
    /// An empty text hides the status line rather than leaving a blank row.
    /// </summary>
    private void Notice(string text)
    {
        Status.Text = text;
        Status.Visibility = text.Length == 0
            ? Wpf.Visibility.Collapsed
            : Wpf.Visibility.Visible;
    }

    /// <summary>
    /// Applies update through DeviceLibrary.Change and keeps library unchanged if it throws; only
    /// IO and access errors are caught and reported, others propagate to the caller.
    /// </summary>
    private bool Save(Action<DeviceLibrary> update)
    {
        try
        {
            library = DeviceLibrary.Change(update);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Notice("此设备设置暂时无法保存。");
            return false;
        }
    }

    /// <summary>
    /// Path of the local file now playing, null for remote media and cloud surfaces; lastCheckpoint
    /// is the last media time saved and the baseline for the clock's 15-second checkpoint.
    /// </summary>
    private string? localPath;
    private long lastCheckpoint;

    /// <summary>
    /// Writes the current offset for the local file once playback has started and remembering is
    /// on.
    /// </summary>
    private void SavePosition()
    {
        if (localPath is null || activePlayer?.Started != true || !library.Remember)
            return;
        var path = localPath;
        var ms = activePlayer.Time;
        // A reading of 0 after a non-zero checkpoint is not saved, so the last real offset
        // survives.
        if (ms == 0 && lastCheckpoint > 0) return;
        lastCheckpoint = ms;
        Save(state => state.Record(path, ms));
    }

    /// <summary>
    /// Central page switch: records the back step, ends the old page lifetime, releases a player
    /// surface when leaving or replacing it, then shows body and resets shared chrome.
    /// </summary>
    private void Show(Page page, Wpf.FrameworkElement body, string section = "")
    {
        // Any navigation drops a pending private-media request.
        privateIntent = false;
        // Runs before currentPage and detail change, because it pushes the place being left.
        Remember(page, section);
        // Cancelling the old token tells async work of the page being left to drop its results; a
        // fresh source serves the new page.
        pageLifetime.Cancel();
        pageLifetime.Dispose();
        pageLifetime = new(); Notice("");
        // A tab switch may already have made PlayerPage visible. A saved surface
        // route is the authority; do not release it while switching tabs.
        // Ordinary navigation still releases the player surface.
        if (!switchingTabs)
        {
            // Opening a new player surface also releases the old one first, since body is then
            // PlayerPage.
            if (PlayerPage.IsVisible || body == PlayerPage)
                ReleaseSurface();
        }
        currentPage = page; detail = section;
        // Records which tab and section own the surface, so CommitTab can show it again only on
        // that exact route.
        if (body == PlayerPage)
            surfaceRoute = (page, section);
        // The flag brackets the three IsChecked writes so the navigation handlers ignore them.
        selectingPage = true;
        HomeNav.IsChecked = page == Page.Home;
        CloudNav.IsChecked = page == Page.Cloud;
        MyNav.IsChecked = page == Page.My;
        selectingPage = false;
        PageTitle.Text = page switch
        {
            Page.Home => "攀登者播放器",
            Page.Cloud => "攀登者云播",
            _ => "攀登者通行证"
        };
        // Only body is made visible here; PlacePages below then collapses each root page while a
        // section is open.
        foreach (var element in new Wpf.FrameworkElement[] { HomePage, CloudPage, MyPage, DetailPage, PlayerPage })
            element.Visibility = ReferenceEquals(element, body)
                ? Wpf.Visibility.Visible
                : Wpf.Visibility.Collapsed;
        PlacePages((int)page);
        // Re-applies surface chrome from the stored flags for the page now showing.
        SetPassportState(passportVisible, documentOpen);
        LegalVersion.Visibility = Wpf.Visibility.Collapsed;
        pendingScroll = null;
        DetailBody.Children.Clear();
        DetailScroll.ScrollToHome();
        // Clears any running fade first; a 140 ms fade from 0.82 runs only for ordinary navigation
        // to a non-player page with motion allowed, and FillBehavior.Stop hands opacity back to
        // its base value afterwards.
        body.BeginAnimation(Wpf.FrameworkElement.OpacityProperty, null);
        if (!switchingTabs && !ReferenceEquals(body, PlayerPage) && !library.ReduceMotion && Wpf.SystemParameters.ClientAreaAnimation)
            body.BeginAnimation(Wpf.FrameworkElement.OpacityProperty, new DoubleAnimation(.82, 1,
                TimeSpan.FromMilliseconds(140)) { FillBehavior = FillBehavior.Stop });
        UpdateControls();
    }

    /// <summary>
    /// Shows a root page with an empty section, which clears the back chain; Home refills the
    /// continue rows and My refreshes the account.
    /// </summary>
    private void ShowPage(Page page)
    {
        Show(
            page,
            page == Page.Cloud ? CloudPage : page == Page.My ? MyPage : HomePage
        );
        if (page == Page.Home) PopulateContinue();
        if (page == Page.My) RefreshPublicProfile();
    }

    /// <summary>
    /// Ignores check changes made by Show and routes user clicks to SwitchTab.
    /// </summary>
    private void NavClicked(object sender, Wpf.RoutedEventArgs e)
    {
        if (!selectingPage)
            SwitchTab(sender == CloudNav ? Page.Cloud
                : sender == MyNav ? Page.My : Page.Home);
    }

    private void NavigateFromSidebar(object sender, Wpf.RoutedEventArgs e)
    {
        if (!selectingPage)
            SwitchTab(sender == CloudNav ? Page.Cloud
                : sender == MyNav ? Page.My : Page.Home);
    }

    /// <summary>
    /// Enter opens the search section, which reads the query box itself; the key is marked handled
    /// so it goes no further.
    /// </summary>
    private void SearchKey(object sender, WpfInput.KeyEventArgs e)
    {
        if (e.Key == WpfInput.Key.Enter)
        {
            e.Handled = true;
            OpenDetail("search");
        }
    }

    /// <summary>
    /// Reads the sender's Tag as a section key; the private-media button on My is matched by
    /// reference before its tag is considered.
    /// </summary>
    private void Route(object sender, Wpf.RoutedEventArgs e)
    {
        var kind = (string)((Wpf.FrameworkElement)sender).Tag;
        if (sender == MyPrivate)
            OpenMyPrivate();
        else if (kind == "my") SwitchTab(Page.My);
        else if (kind == "private") OpenPrivate();
        else OpenDetail(kind);
    }

    /// <summary>
    /// Picks one file of the listed extensions and plays it with an empty queue.
    /// </summary>
    private void ChooseLocal(object sender, Wpf.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "媒体文件|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.mp3;*.flac;*.wav",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) is not true) return;
        queue.Clear();
        PlayFile(dialog.FileName);
    }

    /// <summary>
    /// The file must pass LocalFilePolicy and still exist; otherwise a notice asks for a new pick
    /// and nothing opens.
    /// </summary>
    private void PlayFile(string path, long resume = 0)
    {
        if (!LocalFilePolicy.Allows(path) || !File.Exists(path))
        {
            Notice("文件已移动或不可读取，请重新选择本机媒体。");
            return;
        }
        StartPlayer(Page.Home, path, resume, null);
    }

    /// <summary>
    /// Opens local or remote media on PlayerPage; remote is null for local files, and a remote
    /// object is released here if the coordinator never handed it to a surface.
    /// </summary>
    private void StartPlayer(
        Page page, string source, long resume, AuthorizedMedia? remote)
    {
        // Show releases any previous surface and records the route before the new one opens.
        Show(page, PlayerPage, "player");
        TimeText.Text = "00:00:00";
        SurfaceTitle.Text = remote?.Host ?? Path.GetFileName(source);
        LocalControls.Visibility = Wpf.Visibility.Visible;
        // Favorite and next buttons apply to local files only.
        StarButton.Visibility = NextButton.Visibility = remote is null
            ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        PauseButton.Content = remote is null ? "暂停本地" : "暂停";
        ResumeButton.Content = remote is null ? "继续本地" : "继续";
        var handedOff = false;
        // The factory sets handedOff when the coordinator asks for a surface; it receives an
        // isCurrent delegate, and each callback acts only while that returns true.
        var result = playback.OpenLocal(isCurrent =>
        {
            handedOff = true;
            return activePlayer = new(
                Surface,
                () => { if (isCurrent()) FailSurface("媒体无法继续播放，请重新选择。"); },
                () => { if (isCurrent()) MediaEnded(); },
                resume,
                remote,
                () => { if (isCurrent()) RecordStart(source, resume, remote); }
            );
        }, source);
        if (!handedOff)
            // Preflight can fail before the surface takes the media reference.
            remote?.Release();
        // Any result but Ready returns to the page underneath with a message.
        if (result != OpenResult.Ready)
        {
            FailSurface("无法打开媒体。");
            return;
        }
        // localPath stays null for remote media, which turns off checkpoints, favorites and
        // next-file play for it.
        localPath = remote is null ? source : null; lastCheckpoint = resume;
        Notice("正在打开媒体……"); UpdateControls();
    }

    /// <summary>
    /// Runs once playback starts: a local file is recorded at its resume offset, and a remote host
    /// moves to the front of the host list.
    /// </summary>
    private void RecordStart(string source, long resume, AuthorizedMedia? remote)
    {
        Notice(remote is null ? "正在本机播放，文件不会上传。" : "正在播放授权媒体。");
        if (localPath is not null && library.Remember)
            Save(state => state.Record(source, resume));
        // The inner Remember check re-reads the stored setting inside the update. Hosts [a, b, c]
        // opening b become [b, a, c]; a 51st entry is cut, keeping 50.
        if (remote is not null && library.Remember)
            Save(state =>
            {
                if (!state.Remember) return;
                state.Hosts.Remove(remote.Host);
                state.Hosts.Insert(0, remote.Host);
                if (state.Hosts.Count > 50) state.Hosts.RemoveAt(50);
            });
        UpdateControls();
    }

    /// <summary>
    /// Handles the natural end of media: marks the file finished, then plays the next queue entry
    /// or returns to the page underneath.
    /// </summary>
    private void MediaEnded()
    {
        // The index is taken before localPath is cleared below.
        var index = localPath is null ? -1 : queue.FindIndex(path =>
            StringComparer.OrdinalIgnoreCase.Equals(path, localPath));
        var ended = localPath;
        // An ended file is stored at offset 0 so it resumes from the start.
        if (ended is not null && library.Remember)
            Save(state => state.Record(ended, 0));
        localPath = null;
        // A player kept behind another tab is released without navigation.
        if (!PlayerPage.IsVisible)
        {
            ReleaseSurface();
            return;
        }
        // Only an explicitly started local path enters this arm. A direct/cloud
        // surface has no local path, and the queue must remain unchanged.
        if (!stopOnEnd && index >= 0 && index + 1 < queue.Count &&
            File.Exists(queue[index + 1]))
        {
            // PlayFile keeps the queue, so each end moves one step further: with queue [a, b, c],
            // the end of a plays b. A missing next file ends playback instead of skipping ahead.
            PlayFile(queue[index + 1]);
            return;
        }
        // stopOnEnd is consumed here, whether it stopped playback or the queue simply ran out.
        stopOnEnd = false;
        FailSurface("播放已结束。");
    }

    /// <summary>
    /// Advances to the next queue entry; nothing happens on the last entry or when the file is not
    /// in the queue.
    /// </summary>
    private void NextLocal(object sender, Wpf.RoutedEventArgs e)
    {
        var index = queue.FindIndex(path => StringComparer.OrdinalIgnoreCase.Equals(path, localPath));
        if (index >= 0 && index + 1 < queue.Count)
            PlayFile(queue[index + 1]);
    }

    /// <summary>
    /// Toggles the playing local file as a favorite: removing zero entries means it was absent, so
    /// it is added at the front and the list is capped at 200.
    /// </summary>
    private void StarPlaying(object sender, Wpf.RoutedEventArgs e)
    {
        var path = localPath;
        if (path is null) return;
        if (Save(state =>
        {
            if (state.Favorites.RemoveAll(p =>
                StringComparer.OrdinalIgnoreCase.Equals(p, path)) == 0)
            {
                state.Favorites.Insert(0, path);
                if (state.Favorites.Count > 200) state.Favorites.RemoveAt(200);
            }
        })) UpdateControls();
    }

    /// <summary>
    /// Syncs player buttons with current state; star and next use case-insensitive path matches
    /// against favorites and the queue.
    /// </summary>
    private void UpdateControls()
    {
        PauseButton.IsEnabled = ResumeButton.IsEnabled = playback.HasLocal;
        StarButton.Content = library.Favorites.Contains(
            localPath ?? "", StringComparer.OrdinalIgnoreCase) ? "取消收藏" : "收藏";
        var index = queue.FindIndex(path => StringComparer.OrdinalIgnoreCase.Equals(path, localPath));
        NextButton.IsEnabled = index >= 0 && index + 1 < queue.Count;
    }

    private void PauseLocal(object sender, Wpf.RoutedEventArgs e) => SetLocalPaused(true);
    private void ResumeLocal(object sender, Wpf.RoutedEventArgs e) => SetLocalPaused(false);

    /// <summary>
    /// A failed pause or resume closes the surface; localPaused records the user's choice, which
    /// CommitTab reads before suspending playback on a tab switch.
    /// </summary>
    private void SetLocalPaused(bool paused)
    {
        if (!playback.SetLocalPaused(paused))
        {
            FailSurface("播放控制失败，请重新打开媒体。");
            return;
        }
        localPaused = paused;
        Notice(paused ? "播放已暂停。" : "已继续播放。");
    }

    private void StopPlayback(object sender, Wpf.RoutedEventArgs e) =>
        FailSurface("播放已停止。");

    /// <summary>
    /// Closes the player with a message: a hidden surface is released quietly, a visible one
    /// returns to the previous place or, without one, to the current root page.
    /// </summary>
    private void FailSurface(string message)
    {
        // A surface kept alive behind another tab is released without moving the
        // visible page.
        if (!PlayerPage.IsVisible && surfaceRoute is not null)
        {
            ReleaseSurface();
            return;
        }
        if (trail.Count > 0 && PlayerPage.IsVisible) Pop();
        else ShowPage(currentPage);
        // The message is set after navigation because Show clears the status.
        Notice(message);
    }

    /// <summary>
    /// Saves position first, while activePlayer and localPath are still set, then stops the
    /// coordinator and resets surface state, including the saved route and passport flags.
    /// </summary>
    private void ReleaseSurface()
    {
        SavePosition();
        if (!playback.Stop())
            Notice("播放资源释放失败，请重新启动播放器。");
        activePlayer = null;
        activeCloud = null;
        localPath = null;
        lastCheckpoint = 0;
        suspendedPlaying = false;
        localPaused = false;
        surfaceRoute = null;
        passportVisible = false;
        documentOpen = false;
    }

    private async void BeginLogin(object sender, Wpf.RoutedEventArgs e)
    {
        // Enter the official login/member flow directly; a previously signed-in
        // profile resumes its account.
        await OpenWeb(Page.My, "https://player.service.example/library", "攀登者通行证", "passport");
    }

    private async void ShowWebAccount(object sender, Wpf.RoutedEventArgs e) =>
        await OpenWeb(Page.My, "https://player.service.example/settings", "账号与昵称", "account");


    private async void OpenPrivate() =>
        await OpenWeb(currentPage, "https://player.service.example/library",
            "攀登者云盘", "web-library");

    /// <summary>
    /// Opens a web page in a CloudSurface on PlayerPage; the callbacks report sign-in and dialog
    /// state, which drive the chrome, the profile refresh and the my-private title.
    /// </summary>
    private async Task OpenWeb(Page page, string target, string title,
        string section)
    {
        // Blocked while an unlink is running or awaiting confirmation.
        if (unlinkBusy || unlinkConfirmation) return;
        string profile;
        // Resolving the profile path can throw; the surface is not opened then.
        try { profile = Profile; }
        catch (Exception) { Notice("本机账户资料暂不可用。请在我的 → 设备与安全中检查清理状态。"); return; }
        Show(page, PlayerPage, section);
        LocalControls.Visibility = Wpf.Visibility.Collapsed;
        SurfaceTitle.Text = title;
        Notice("正在打开官方页面……");
        // Last account state seen from the page, shared by the callbacks so only a change triggers
        // a refresh.
        bool? observedAccount = null;
        var result = await playback.OpenCloudAsync(isCurrent =>
        {
            return activeCloud = new CloudSurface(
                association,
                Surface, profile, isCurrent,
                message =>
                {
                    if (isCurrent() && PlayerPage.IsVisible)
                        Notice(message);
                },
                () => FailSurface("云盘容器已停止，请重新打开云盘。"),
                (login, modal, request, account) =>
                {
                    // login drives the sign-in chrome, modal blocks tab switches and disables the
                    // rail, and request asks for one Back step; events from a replaced surface are
                    // dropped.
                    if (!isCurrent()) return;
                    if ((login || account) && observedAccount != account)
                    {
                        observedAccount = account;
                        // A completed sign-in/sign-out observed in the WebView makes
                        // the native profile stale.
                        if (MyPage.IsVisible)
                            RefreshPublicProfile();
                    }
                    // On my-private, account decides between the library title and the sign-in
                    // title and clears or sets privateForm, which controls the close button.
                    if (section == "my-private" && (login || account))
                    {
                        privateForm = !account;
                        SurfaceTitle.Text = account ? "攀登者云盘" : "攀登者通行证";
                    }
                    // While another tab is showing, the flags are only stored; SetPassportState
                    // applies them when the surface is shown again.
                    if (!PlayerPage.IsVisible)
                    {
                        passportVisible = login;
                        documentOpen = modal;
                        return;
                    }
                    SetPassportState(login, modal);
                    // A back request from the page runs the same single-step Back as native input.
                    if (request && PlayerPage.IsVisible) Back();
                },
                section == "my-private"
            );
        }, target);
        // Failure is reported only if this surface's section is still on screen.
        if (result == OpenResult.Failed && PlayerPage.IsVisible && detail == section)
            FailSurface("官方页面暂不可用，请检查网络和 WebView2 后重试。");
    }

    /// <summary>
    /// Validates the typed address, resolves it into authorized media asynchronously, then plays it
    /// on the Cloud tab.
    /// </summary>
    private async void PlayUrlClick(object sender, Wpf.RoutedEventArgs e)
    {
        if (!AuthorizedMedia.TryAddress(UrlBox.Text.Trim(), out var remote))
        {
            UrlBox.Focus();
            Notice("请输入不含凭据的 HTTPS 媒体直链。查询仅支持 quality、lang、format。");
            return;
        }
        // Captured before awaiting so leaving the page cancels the lookup; the first catch below
        // swallows any failure once the token is cancelled, before the typed handlers see it.
        var token = pageLifetime.Token;
        PlayUrl.IsEnabled = false;
        Notice("正在检测源站的媒体类型……");
        try
        {
            var media = await AuthorizedMedia.OpenAsync(remote, token);
            // Media that arrives after leaving the page is released rather than played.
            if (token.IsCancellationRequested)
            {
                media.Release();
                return;
            }
            queue.Clear();
            StartPlayer(Page.Cloud, "", 0, media);
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // A newer page owner owns the state now.
        }
        catch (NotSupportedException)
        {
            Notice("源站没有返回支持的音视频直链，请选择 MP4、WebM 等媒体文件。");
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            or OperationCanceledException)
        {
            Notice("无法读取该媒体，请检查网络、直链和访问权限后重试。");
        }
        finally { PlayUrl.IsEnabled = true; }
    }

    /// <summary>
    /// Reading the clipboard can fail while another process holds it; that failure only shows a
    /// notice.
    /// </summary>
    private void PasteClick(object sender, Wpf.RoutedEventArgs e)
    {
        try
        {
            if (Wpf.Clipboard.ContainsText()) UrlBox.Text = Wpf.Clipboard.GetText().Trim();
            else Notice("剪贴板中没有文本地址。");
        }
        catch (ExternalException)
        {
            Notice("剪贴板暂不可用，可直接输入地址。");
        }
    }

    /// <summary>
    /// Lets the user authorize a folder, starting in the folder of the newest recent file if it
    /// still exists.
    /// </summary>
    private void ChooseFolder(object sender, Wpf.RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择本机媒体目录",
            Multiselect = false
        };
        var lastPath = library.Recent.FirstOrDefault()?.Path;
        var lastFolder = lastPath is null ? null : Path.GetDirectoryName(lastPath);
        if (lastFolder is not null && Directory.Exists(lastFolder))
            dialog.InitialDirectory = lastFolder;
        if (dialog.ShowDialog(this) is not true) return;
        var path = dialog.FolderName;
        // DeviceLibrary.IsFolder must accept the choice before it is stored.
        if (!DeviceLibrary.IsFolder(path))
        {
            Notice("请选择本机磁盘上的目录。");
            return;
        }
        // Move-to-front with a case-insensitive match, capped at 64; a folder already listed moves
        // to the top instead of appearing twice.
        if (!Save(state =>
        {
            state.Folders.RemoveAll(p => StringComparer.OrdinalIgnoreCase.Equals(p, path));
            state.Folders.Insert(0, path);
            if (state.Folders.Count > 64) state.Folders.RemoveAt(64);
        })) return;
        Browse(path);
    }

    /// <summary>
    /// Lists the supported files of one folder on the detail page; clicking one makes the whole
    /// shown list the queue.
    /// </summary>
    private async void Browse(string dir)
    {
        Show(currentPage, DetailPage, "folder");
        // Set after Show, so the back step pushed by Show keeps the previous folder.
        shownFolder = dir;
        DetailTitle.Text = Path.GetFileName(dir.TrimEnd('\\')) + " · 同目录";
        var token = pageLifetime.Token;
        // Directory enumeration is blocking/unbounded I/O. Read and order files
        // off the WPF dispatcher, then install controls on it; cancellation stops
        // an abandoned removable-media read instead of finishing after navigation.
        try
        {
            // FilesIn returns at most 501 sorted names; the 501st only signals that the folder has
            // more.
            var matches = await Task.Run(() => FilesIn(dir, token), token);
            if (token.IsCancellationRequested) return;
            if (matches.Count == 0)
                Label(DetailBody, "此目录中没有支持的媒体文件。");
            if (matches.Count > 500)
                Label(DetailBody, "此目录仅展示前 500 项媒体。");
            // All buttons share this one list, so any of them installs the same queue order.
            var ordered = matches.Take(500).ToList();
            foreach (var path in ordered)
                ActionButton(DetailBody, Path.GetFileName(path),
                    () => { queue = ordered; PlayFile(path); });
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            if (!token.IsCancellationRequested)
            {
                Label(DetailBody, "目录已移动或无法读取。");
                ActionButton(DetailBody, "重试", () => Browse(dir));
            }
        }
    }

    /// <summary>
    /// Collects up to 501 allowed files, then orders them by file name with the current culture,
    /// ignoring case; the cap is applied in enumeration order before sorting.
    /// </summary>
    private static List<string> FilesIn(string dir, CancellationToken token)
    {
        // Never print a stored path that is no longer a local directory.
        if (!DeviceLibrary.IsFolder(dir)) return [];
        var matches = new List<string>();
        foreach (var path in Directory.EnumerateFiles(dir))
        {
            // Cancellation is checked per entry, so a slow drive stops between files.
            token.ThrowIfCancellationRequested();
            if (LocalFilePolicy.Allows(path)) matches.Add(path);
            // Bound traversal before ordering. One extra entry tells the caller
            // that the folder exceeds the 500-item presentation cap.
            if (matches.Count == 501) break;
        }
        return matches.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Searches file names from recent, favorite and authorized-folder files plus stored host
    /// names, ignoring case, and lists matches on the detail page.
    /// </summary>
    private async void Search()
    {
        // shownQuery is stored so a back step can redo the same search.
        var term = shownQuery = Query.Text.Trim();
        if (term.Length == 0)
        {
            Label(DetailBody, "在顶栏输入文件名或云播源站，再按回车搜索。");
            Query.Focus();
            return;
        }
        var token = pageLifetime.Token;
        // Arrays are copied on the UI thread before the background task, so it does not read
        // library lists that a save may replace.
        var dirs = library.Folders.ToArray();
        var known = library.Recent.Select(r => r.Path).Concat(library.Favorites).ToArray();
        // Counted inside the task and read after the await completes.
        var unavailable = 0;
        try
        {
            var localMatches = await Task.Run(() =>
            {
                // A path found in several sources appears once, compared ignoring case.
                var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                void AddIfMatching(string path)
                {
                    if (Path.GetFileName(path).Contains(term, StringComparison.OrdinalIgnoreCase))
                        matches.Add(path);
                }
                foreach (var path in known) AddIfMatching(path);
                // Each authorized directory has its own bounded snapshot. An
                // unreadable earlier folder is disclosed but must not abort search
                // across later device-visible locations.
                foreach (var dir in dirs)
                {
                    try
                    {
                        foreach (var path in FilesIn(dir, token).Take(500))
                            AddIfMatching(path);
                    }
                    catch (Exception error) when (error
                        is IOException or UnauthorizedAccessException)
                    {
                        unavailable++;
                    }
                }
                // Up to 100 local results, ordered by file name.
                return matches.OrderBy(Path.GetFileName,
                    StringComparer.CurrentCultureIgnoreCase).Take(100).ToArray();
            }, token);
            if (token.IsCancellationRequested) return;
            // Host matches run after the await, back on the UI thread, against the current
            // library.
            var hosts = library.Hosts.Where(
                h => h.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
            Label(DetailBody, $"本机媒体 {localMatches.Length} 项 · " +
                $"云播源站 {hosts.Count} 项");
            if (localMatches.Length == 0 && hosts.Count == 0)
                Label(DetailBody, "没有匹配结果。私有媒体请在授权云盘中查看。");
            if (unavailable > 0)
                Label(DetailBody, $"{unavailable} 个授权位置暂时无法读取。");
            foreach (var path in localMatches)
                ActionButton(DetailBody, Path.GetFileName(path), () =>
                {
                    queue.Clear(); PlayFile(path);
                });
            foreach (var hostname in hosts) Label(DetailBody, hostname);
            ActionButton(DetailBody, "查看私有媒体", OpenPrivate);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Shows the terms or privacy text fetched by OfficialDocuments, always on the My tab.
    /// </summary>
    private async void ReadLegal(bool privacy)
    {
        Show(Page.My, DetailPage, "legal");
        shownPrivacy = privacy;
        DetailTitle.Text = privacy ? "隐私政策" : "用户服务协议";
        var token = pageLifetime.Token;
        Label(DetailBody, "正在读取现行文档……");
        try
        {
            var document = await OfficialDocuments.ReadAsync(
                association,
                LegalHost,
                token
            );
            // Results for a page that has been left are dropped.
            if (token.IsCancellationRequested) return;
            DetailBody.Children.Clear();
            LegalVersion.Text = "当前版本 · " + document.Version;
            LegalVersion.Visibility = Wpf.Visibility.Visible;
            var text = Label(DetailBody, privacy
                ? document.Privacy : document.Terms);
            text.FontSize = 15; text.LineHeight = 25;
            AutomationProperties.SetAutomationId(text, "LegalText");
        }
        catch (Exception)
        {
            // Any failure shows a retry button, unless the page has since changed.
            if (token.IsCancellationRequested) return;
            DetailBody.Children.Clear();
            Label(DetailBody, "无法读取或校验现行文档，请检查网络并重试。");
            ActionButton(DetailBody, "重试", () => ReadLegal(privacy), "RetryLegal");
        }
    }

    /// <summary>
    /// The registry value is a percentage: 150 gives 1.5, 300 is capped to 2.25, 90 rises to 1, and
    /// a missing key or a non-integer value gives 1.
    /// </summary>
    private static double ReadTextScale()
    {
        // New accounts inherit 100; a persisted factor is proportional to 100.
        // The lower bound means no shrinking; the upper bound preserves layout.
        var raw = Microsoft.Win32.Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Accessibility",
            "TextScaleFactor", 100);
        return raw is int scale ? Math.Clamp(scale / 100.0, 1, 2.25) : 1;
    }

    /// <summary>
    /// Steps 1 → 1.5 → 2 → 1; a system-seeded 1.75 steps to 2 and 2.25 steps back to 1.
    /// </summary>
    private void CycleTextSize(object sender, Wpf.RoutedEventArgs e)
    {
        // Three stable zoom points. 100% stays the default and 200% remains
        // within the operating-system 225% accessibility cap.
        loginZoom = loginZoom < 1.5 ? 1.5 : loginZoom < 2 ? 2 : 1;
        SetPassportState(passportVisible, documentOpen);
    }

    /// <summary>
    /// Updates the back chain for a move to next and section: a root page clears it, and a push
    /// happens only for a real change of page or section outside Pop and CommitTab restores.
    /// </summary>
    private void Remember(Page next, string section)
    {
        // Starting navigation cancels any gesture in progress and snaps the pager.
        CancelContacts();
        // The root tab state owns a compact page-only back chain. It intentionally
        // excludes passport and document surface history.
        if (section.Length == 0) trail.Clear();
        else if (!restoring && (section != detail || currentPage != next))
            trail.Push(new(currentPage, detail, shownFolder, shownQuery, shownPrivacy, DetailScroll.VerticalOffset));
        LevelAction.Visibility = section.Length == 0
            ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
    }

    /// <summary>
    /// restoring stops the navigation that RestorePlace triggers from pushing a new step, so the
    /// chain shrinks by one; finally resets it even if restoring throws.
    /// </summary>
    private void Pop()
    {
        if (!trail.TryPop(out var previous)) return;
        restoring = true;
        try { RestorePlace(previous); }
        finally { restoring = false; }
    }

    /// <summary>
    /// Single back step for keys, mouse, touch and the web page: a modal closes first, otherwise
    /// the web surface may handle the step, otherwise the chain pops.
    /// </summary>
    private async void Back()
    {
        if (unlinkBusy) return;
        if (ModalShade.IsVisible) { CloseModal(); return; }
        // backInProgress keeps a second input from running while the surface's answer is awaited.
        if (backInProgress || trail.Count == 0) return;
        backInProgress = true;
        // Captured before awaiting; a local player has no web surface, so Back pops straight away.
        var surface = PlayerPage.IsVisible ? activeCloud : null;
        try
        {
            // One input closes exactly one layer: the cloud surface handles its own
            // back step first; only otherwise does the native page chain move.
            if (surface is not null && await surface.BackInsideAsync())
                return;
            // After the await, a pop happens only if the same surface is still showing, so a page
            // change during the wait is not undone.
            if (surface is null || (ReferenceEquals(surface, activeCloud) && PlayerPage.IsVisible))
                Pop();
        }
        finally { backInProgress = false; }
    }

    /// <summary>
    /// Same two-step order as Back but asks the surface to close a dialog; it needs a visible
    /// player and a back step to return to.
    /// </summary>
    private async void ClosePassport(object sender, Wpf.RoutedEventArgs e)
    {
        if (backInProgress || !PlayerPage.IsVisible || trail.Count == 0) return;
        backInProgress = true;
        var surface = activeCloud;
        try
        {
            // Close the surface's own dialog before native-stack navigation.
            if (surface is not null && await surface.DismissDialogAsync())
                return;
            if (PlayerPage.IsVisible && ReferenceEquals(surface, activeCloud))
                Pop();
        }
        finally { backInProgress = false; }
    }

    private void EquivalentBack(object sender, Wpf.RoutedEventArgs e) => Back();

    /// <summary>
    /// Stores the sign-in and dialog flags, then recomputes the chrome from them, the current page
    /// and the window width.
    /// </summary>
    private void SetPassportState(bool login, bool modal)
    {
        passportVisible = login;
        documentOpen = modal;
        var surface = PlayerPage.IsVisible;
        // signIn is true only when the sign-in form is on a visible surface.
        var signIn = surface && login;
        // The close button shows on the passport/library surfaces and on the
        // private-media sign-in form.
        var chrome = PlayerPage.IsVisible &&
            ((detail is "passport" or "web-library") ||
             (detail == "my-private" && privateForm));
        PassportClose.Visibility = chrome ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        // The cloud surface zooms only on the sign-in form.
        activeCloud?.SetZoom(login ? loginZoom : 1);
        TextSize.Content = $"字号 {loginZoom:P0}";
        // The size button appears on the sign-in form when no dialog covers it.
        TextSize.Visibility = signIn && !modal ? Wpf.Visibility.Visible
            : Wpf.Visibility.Collapsed;
        // The title hides on narrow sign-in surfaces or while a dialog is open.
        SurfaceTitle.Visibility = signIn && (ActualWidth < 900 || modal)
            ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
        // Hides the page-loaded notice over the sign-in form; other notices stay.
        if (signIn && Status.Text == "官方页面已载入。")
            Status.Visibility = Wpf.Visibility.Collapsed;
        // A dialog on the surface disables the rail, matching SwitchTab's refusal to switch under
        // it.
        SideBar.IsEnabled = !(surface && modal);
        // A native rail obstructs the web form on the same axis it occupies.
        // Narrow login surfaces use the native back button and pane safe offset.
        SideBar.Visibility = signIn && ActualWidth < 900
            ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
        // The top bar shows only off the surface.
        TopBar.Visibility = surface ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
        // Keyboard avoidance applies only with signIn; otherwise it resets the margin.
        AvoidKeyboard(signIn);
    }

    // Every TextBox's ContextMenuOpening is routed here by the window style, so
    // the native edit dialog replaces the default context menu.
    private void EditRequested(object sender, WpfControls.ContextMenuEventArgs e)
    {
        if (sender is not WpfControls.TextBox field)
            return;
        e.Handled = true;
        ShowEdit(field);
    }

    /// <summary>
    /// Copy and cut need a selection; paste and select-all are left as they are.
    /// </summary>
    private void ShowEdit(WpfControls.TextBox field)
    {
        editTarget = field;
        CopyText.IsEnabled = CutText.IsEnabled = field.SelectionLength > 0;
        OpenModal(true);
    }

    /// <summary>
    /// Captures the field before CloseModal clears editTarget, and focuses it before acting so the
    /// command applies to that box.
    /// </summary>
    private void ApplyEdit(object sender, Wpf.RoutedEventArgs e)
    {
        var field = editTarget;
        CloseModal();
        if (field is null || sender is not WpfControls.Button { Content: string action })
            return;
        field.Focus();
        // Actions are chosen by the button's text, so button labels must match these cases.
        switch (action)
        {
            case "复制": field.Copy(); break;
            case "剪切": field.Cut(); break;
            case "粘贴": field.Paste(); break;
            case "全选": field.SelectAll(); break;
        }
    }

    /// <summary>
    /// Fills the shared confirm dialog for clearing history; ConfirmClear tells this use from
    /// unlink by unlinkConfirmation.
    /// </summary>
    private void AskClear()
    {
        ModalTitle.Text = "清空播放记录？";
        ModalDescription.Text = "将移除此设备保存的播放进度和云播源站记录。";
        ConfirmClearButton.Content = "清空记录";
        OpenModal(false);
    }

    /// <summary>
    /// Cancels gestures, remembers focus, disables Shell and focuses the open dialog's cancel
    /// button.
    /// </summary>
    private void OpenModal(bool edit)
    {
        CancelContacts();
        focusBeforeDialog = WpfInput.Keyboard.FocusedElement;
        Shell.IsEnabled = false;
        LevelAction.Visibility = Wpf.Visibility.Collapsed;
        EditDialog.Visibility = edit ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        ClearDialog.Visibility = edit ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
        ModalShade.Visibility = Wpf.Visibility.Visible;
        (edit ? CancelEdit : CancelClearButton).Focus();
    }

    /// <summary>
    /// Reverses OpenModal and also ends any unlink confirmation; the level button returns only when
    /// there is a step to go back to.
    /// </summary>
    private void CloseModal()
    {
        unlinkConfirmation = false;
        shadeStart = null;
        editTarget = null;
        ModalShade.Visibility = Wpf.Visibility.Collapsed;
        Shell.IsEnabled = true;
        LevelAction.Visibility = trail.Count > 0
            ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        if (focusBeforeDialog is not null)
            WpfInput.Keyboard.Focus(focusBeforeDialog);
        focusBeforeDialog = null;
    }

    private void CancelModal(object sender, Wpf.RoutedEventArgs e) => CloseModal();

    /// <summary>
    /// Ignores a click once the dialog is gone or an unlink is running; the unlink case is routed
    /// before the modal closes, because CloseModal clears unlinkConfirmation.
    /// </summary>
    private void ConfirmClear(object sender, Wpf.RoutedEventArgs e)
    {
        if (unlinkBusy || !ModalShade.IsVisible || !ClearDialog.IsVisible) return;
        if (unlinkConfirmation)
        {
            ConfirmUnlink();
            return;
        }
        CloseModal();
        // Recent files and hosts are cleared together; favorites, folders and settings stay.
        if (Save(state =>
        {
            state.Recent.Clear();
            state.Hosts.Clear();
        }))
            Notice("已清空设备播放记录。");
    }

    /// <summary>
    /// Records a start only for presses on the shade itself.
    /// </summary>
    private void ShadeDown(object sender, WpfInput.MouseButtonEventArgs e) =>
        shadeStart = ReferenceEquals(e.OriginalSource, ModalShade)
            ? e.GetPosition(this) : null;

    /// <summary>
    /// Press and release on the shade within 8 pixels counts as a click outside the dialog and
    /// closes it.
    /// </summary>
    private void ShadeUp(object sender, WpfInput.MouseButtonEventArgs e)
    {
        if (shadeStart is { } down && ReferenceEquals(e.OriginalSource, ModalShade) &&
            (e.GetPosition(this) - down).Length < 8)
        {
            e.Handled = true;
            CloseModal();
        }
        shadeStart = null;
    }

    /// <summary>
    /// Routes back inputs to Back and sets up touch, mouse dragging and the text-box edit dialog.
    /// </summary>
    private void HookNavigation()
    {
        // SystemKey covers Alt+Left on hardware keyboards; ordinary Backspace is a
        // text-editing key and is deliberately never consumed.
        PreviewKeyDown += (_, e) =>
        {
            // Alt combinations arrive as Key.System, so the real key comes from SystemKey.
            var key = e.Key == WpfInput.Key.System ? e.SystemKey : e.Key;
            // A focused TextBox turns the context-menu key and Shift+F10 into the
            // native edit dialog.
            if (WpfInput.Keyboard.FocusedElement is WpfControls.TextBox field &&
                (key == WpfInput.Key.Apps || (key == WpfInput.Key.F10 &&
                 WpfInput.Keyboard.Modifiers == WpfInput.ModifierKeys.Shift)))
            {
                e.Handled = true;
                ShowEdit(field);
                return;
            }
            // Escape, browser back and Alt+Left are the only keys that continue past here.
            if (key is not (WpfInput.Key.Escape or WpfInput.Key.BrowserBack) &&
                (key != WpfInput.Key.Left || WpfInput.Keyboard.Modifiers != WpfInput.ModifierKeys.Alt))
                return;
            // With nothing to go back to, the key is left unhandled for the focused control.
            if (trail.Count == 0 && !ModalShade.IsVisible)
                return;
            e.Handled = true;
            // An autorepeated key never closes more than one layer.
            if (!e.IsRepeat) Back();
        };
        // BrowseBack from other sources runs the same Back; CanExecute mirrors the key check.
        CommandBindings.Add(new WpfInput.CommandBinding(
            WpfInput.NavigationCommands.BrowseBack,
            (_, e) =>
            {
                e.Handled = true;
                Back();
            },
            (_, e) =>
            {
                e.CanExecute = trail.Count > 0 || ModalShade.IsVisible;
                e.Handled = true;
            }));
        // A mouse back side button has no keyboard/NavigationCommands input.
        PreviewMouseUp += (_, e) =>
        {
            // XButton1 is the back side button; it is consumed only when there is a step to take.
            if (e.ChangedButton == WpfInput.MouseButton.XButton1 &&
                (trail.Count > 0 || ModalShade.IsVisible))
            {
                e.Handled = true;
                Back();
            }
        };
        PreviewMouseRightButtonUp += (_, e) =>
        {
            // A right click anywhere inside a TextBox opens the native edit dialog.
            var node = e.OriginalSource as Wpf.DependencyObject;
            // Visuals walk the visual tree and other elements, such as text runs, the logical
            // tree, until a TextBox or the top is reached.
            while (node is not null && node is not WpfControls.TextBox)
                node = node is Wpf.Media.Visual or Wpf.Media.Media3D.Visual3D
                    ? Wpf.Media.VisualTreeHelper.GetParent(node)
                    : Wpf.LogicalTreeHelper.GetParent(node);
            if (node is WpfControls.TextBox field && !ModalShade.IsVisible)
            {
                e.Handled = true;
                field.Focus();
                ShowEdit(field);
            }
        };
        // Touch registration needs the window handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) => AttachWindowTouch();
        // One continuous touch contact drives tab drags and edge swipes; a second
        // concurrent finger cancels the gesture.
        AddHandler(Wpf.UIElement.PreviewTouchDownEvent, new EventHandler<
            WpfInput.TouchEventArgs>((_, e) =>
        {
            // When raw touch messages are registered, ObserveTouch handles touch and these WPF
            // events are ignored so a contact is not tracked twice; the true argument lets them
            // run even after a control marked the event handled.
            if (nativeTouch) return;
            var point = e.GetTouchPoint(this).Position;
            contacts.Add(e.TouchDevice.Id);
            // A second finger cancels; a single finger starts a drag or swipe.
            if (contacts.Count != 1) CancelContacts();
            else StartContact(e.TouchDevice.Id, point, e.OriginalSource as Wpf.DependencyObject);
        }), true);
        AddHandler(Wpf.UIElement.PreviewTouchMoveEvent, new EventHandler<
            WpfInput.TouchEventArgs>((_, e) =>
        {
            if (nativeTouch) return;
            var point = e.GetTouchPoint(this).Position;
            MoveContact(e.TouchDevice.Id, point);
        }), true);
        AddHandler(Wpf.UIElement.PreviewTouchUpEvent, new EventHandler<
            WpfInput.TouchEventArgs>((_, e) =>
        {
            if (nativeTouch) return;
            var point = e.GetTouchPoint(this).Position;
            contacts.Remove(e.TouchDevice.Id);
            // EndContact returns true when the swipe tracker reports a back gesture.
            if (EndContact(e.TouchDevice.Id, point))
            { e.Handled = true; Back(); }
        }), true);
        // Mouse drags use the same tracker as touch.
        HookMouseDrag();
        // Losing activation drops every contact, so a release the window never sees cannot leave a
        // stale id.
        Deactivated += (_, _) => { CancelContacts(); contacts.Clear(); };
        // Recompute surface chrome at the live width.
        SizeChanged += (_, _) => SetPassportState(passportVisible, documentOpen);
    }

    /// <summary>
    /// Walks up from the touched element and reports true inside a control that handles its own
    /// drag: scroll bars, text input, password boxes, range controls, selectors, buttons or a
    /// horizontally scrollable viewer.
    /// </summary>
    private static bool TouchControl(Wpf.DependencyObject? node)
    {
        while (node is not null)
        {
            if (node is WpfControls.Primitives.ScrollBar or
                WpfControls.Primitives.TextBoxBase or WpfControls.PasswordBox or
                WpfControls.Primitives.RangeBase or WpfControls.Primitives.Selector or
                WpfControls.Primitives.ButtonBase)
                return true;
            // A viewer counts only when it can scroll more than one pixel sideways.
            if (node is WpfControls.ScrollViewer { ScrollableWidth: > 1 })
                return true;
            node = node is Wpf.Media.Visual or Wpf.Media.Media3D.Visual3D
                ? Wpf.Media.VisualTreeHelper.GetParent(node)
                : Wpf.LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// True during CommitTab, so Show keeps the surface alive and skips the fade.
    /// </summary>
    private bool switchingTabs;
    /// <summary>
    /// localPaused is the user's own pause; suspendedPlaying marks a pause made by a tab switch,
    /// which the return to that surface undoes and ReleaseSurface clears.
    /// </summary>
    private bool localPaused;
    private bool suspendedPlaying;
    /// <summary>
    /// Tab and section that own the current player surface; null once released.
    /// </summary>
    private (Page Page, string Section)? surfaceRoute;
    /// <summary>
    /// Id of the contact driving a root-page drag, -1 for the mouse, null when none.
    /// </summary>
    private int? dragId;
    private Wpf.Point dragOrigin;
    /// <summary>
    /// Continuous pager position from 0 to 2, where whole numbers are Home, Cloud and My.
    /// </summary>
    private double position;
    /// <summary>
    /// Position when movement passed the dead zone; drag offsets are measured from it.
    /// </summary>
    private double dragBase;
    /// <summary>
    /// Endpoints of the running settle animation; settling tells whether RenderSettle is hooked.
    /// </summary>
    private double settleFrom;
    private int settleTarget;
    private bool settling;
    /// <summary>
    /// Whether the current contact passed the 8-pixel dead zone; only then does a release switch or
    /// settle.
    /// </summary>
    private bool moved;

    private Wpf.FrameworkElement Root(Page page) => page switch
    {
        Page.Home => HomePage,
        Page.Cloud => CloudPage,
        _ => MyPage
    };

    /// <summary>
    /// Snapshot of the page showing now, taken by CommitTab before leaving a tab.
    /// </summary>
    private Place CurrentPlace() =>
        new(currentPage, detail, shownFolder, shownQuery, shownPrivacy, DetailScroll.VerticalOffset);

    /// <summary>
    /// A tab counts as a root destination when it has no saved state or its saved place has no
    /// section.
    /// </summary>
    private bool RootDestination(Page page) =>
        !tabStates.TryGetValue(page, out var state) ||
            state.Place.Section.Length == 0;

    /// <summary>
    /// Switches tabs on click or drag release; blocked while a modal or a surface dialog is open.
    /// </summary>
    private void SwitchTab(Page target)
    {
        // A visible document dialog or modal blocks tab switches underneath it.
        if (ModalShade.IsVisible ||
            (PlayerPage.IsVisible && documentOpen))
            return;
        // from is read before CommitTab resets the pager, so the slide starts where the drag was
        // released.
        double from = position;
        if (target == currentPage)
        {
            // Re-selecting the current tab during a drag ends the drag and settles back.
            if (dragId is not null) { dragId = null; Settle(from, target); }
            return;
        }
        // Slides only from a root page to a tab whose saved place is also a root page.
        var slide = detail.Length == 0 && RootDestination(target);
        CommitTab(target);
        // Slide only between root pages, starting from the release point.
        if (slide && detail.Length == 0) Settle(from, target);
    }

    /// <summary>
    /// Commits a tab switch: saves the leaving tab, pauses its playing local media, then restores
    /// the target's saved place or shows its root page.
    /// </summary>
    private void CommitTab(Page target)
    {
        if (currentPage == target || ModalShade.IsVisible ||
            (PlayerPage.IsVisible && documentOpen)) return;
        // No animation ever mutates product/navigation state. A tab switch commits
        // semantic state immediately and only presents the already-committed target.
        ResetPager();
        // The stack enumerates newest first, so it is reversed to store parents oldest first.
        tabStates[currentPage] = new(CurrentPlace(), trail.Reverse().ToArray(),
            Query.Text, Status.Text);
        // A visible, playing local player saves its position and pauses; suspendedPlaying records
        // whether that pause worked so the return can resume it.
        if (PlayerPage.IsVisible && activePlayer is not null && !localPaused)
        {
            // localPaused is independent from visibility: a user-paused local
            // player stays paused while another tab is selected.
            SavePosition();
            suspendedPlaying = playback.SetLocalPaused(true);
        }
        // restoring keeps the navigation below from pushing back steps, and switchingTabs keeps
        // Show from releasing the player surface; finally resets both.
        restoring = switchingTabs = true;
        try
        {
            currentPage = target;
            trail.Clear();
            Query.Text = "";
            // A tab visited for the first time shows its root page.
            if (!tabStates.TryGetValue(target, out var saved))
            {
                ShowPage(target);
                return;
            }
            Query.Text = saved.Query;
            // Pushing oldest first leaves the newest parent on top.
            foreach (var location in saved.Parents)
                trail.Push(location);
            var current = saved.Place;
            // A surface whose exact route is still alive is shown again as is.
            // A surface route that no longer exists falls back to its parent page.
            var surfaceSection = current.Section is "passport" or "account" or "web-library" or "my-private" or "player";
            // A surface section is shown again only when surfaceRoute still names this tab and
            // section, resuming playback paused by the switch. Otherwise the newest parent place
            // is restored, or the root page when there is none; non-surface places are restored
            // directly.
            if (surfaceSection &&
                surfaceRoute is var route && route?.Page == target &&
                route?.Section == current.Section)
            {
                Show(target, PlayerPage, current.Section);
                if (suspendedPlaying)
                {
                    playback.SetLocalPaused(false);
                    suspendedPlaying = false;
                }
                // The saved notice is shown again because Show cleared it.
                Notice(saved.Notice);
                SetPassportState(passportVisible, documentOpen);
            }
            else if (surfaceSection && !trail.TryPop(out current))
                ShowPage(target);
            else RestorePlace(current);
        }
        finally { restoring = switchingTabs = false; }
    }

    /// <summary>
    /// Rebuilds a Place by reopening its section; folder, legal and search sections use their
    /// stored arguments.
    /// </summary>
    private void RestorePlace(Place place)
    {
        // OpenDetail and Browse show on currentPage, so it is set first to put them on the place's
        // tab.
        currentPage = place.Page;
        switch (place.Section)
        {
            case "": ShowPage(place.Page); break;
            case "folder": Browse(place.Folder); break;
            case "legal": ReadLegal(place.Privacy); break;
            case "search": Query.Text = place.Search; OpenDetail("search"); break;
            default: OpenDetail(place.Section); break;
        }
        // The offset is applied at Loaded priority, after the rebuilt content has been laid out.
        if (place.Scroll > 0 && DetailPage.IsVisible)
        {
            pendingScroll = place.Scroll;
            Dispatcher.BeginInvoke(Wpf.Threading.DispatcherPriority.Loaded,
                RestoreScroll);
        }
    }

    /// <summary>
    /// Applies pendingScroll, keeping it until the content is tall enough to reach it;
    /// DetailScroll's ScrollChanged retries as the extent grows. A saved 900 with a range of 600
    /// scrolls to 600 and waits.
    /// </summary>
    private void RestoreScroll()
    {
        if (pendingScroll is not { } saved || DetailScroll.ScrollableHeight <= 0)
            return;
        DetailScroll.ScrollToVerticalOffset(saved);
        if (DetailScroll.ScrollableHeight >= saved)
            pendingScroll = null;
    }

    /// <summary>
    /// Animations run only when the user setting and the system both allow them.
    /// </summary>
    private bool Motion => !library.ReduceMotion &&
        Wpf.SystemParameters.ClientAreaAnimation;

    // Every root is always constructed and laid out as one horizontal strip.
    // position is continuous: drag follows the pointer using the viewport width,
    // selection animates, and SideBar remains entirely outside this Grid.
    private void PlacePages(double value)
    {
        // Position is clamped to 0..2 and each root is offset by (index − position) × width.
        // Position 1.25 at width 800 gives offsets −1000, −200 and 600; on a root page, pages
        // within one width of position stay visible, here Cloud and My, and only the current tab
        // takes hits.
        position = Math.Clamp(value, 0, 2);
        double width = Math.Max(1, PageViewport.ActualWidth);
        for (var i = 0; i < pageOffsets.Length; i++)
        {
            var root = Root((Page)i);
            var transform = pageOffsets[i];
            if (!ReferenceEquals(root.RenderTransform, transform))
                root.RenderTransform = transform;
            transform.X = Math.Round((i - position) * width, 3);
            root.IsHitTestVisible = i == (int)currentPage;
            root.Visibility = detail.Length == 0 && Math.Abs(i - position) < 1
                ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Unhooks the frame handler only when hooked, so a repeated call does nothing extra.
    /// </summary>
    private void StopSettle()
    {
        if (settling) WpfGraphics.CompositionTarget.Rendering -= RenderSettle;
        settling = false; settleClock.Reset();
    }

    /// <summary>
    /// Drops any drag or animation and snaps to the current tab.
    /// </summary>
    private void ResetPager()
    {
        StopSettle(); dragId = null; moved = false;
        PlacePages((int)currentPage);
    }

    /// <summary>
    /// Animates from a position to a tab; without motion, or when already there, it snaps.
    /// </summary>
    private void Settle(double from, Page target)
    {
        StopSettle();
        if (!Motion || Math.Abs(from - (int)target) < .0001)
        { PlacePages((int)target); return; }
        settleFrom = from; settleTarget = (int)target; PlacePages(from); settling = true;
        settleClock.Restart();
        WpfGraphics.CompositionTarget.Rendering += RenderSettle;
    }

    /// <summary>
    /// Eases out over 340 ms with a cubic curve: from 0.6 to 1, halfway through time gives 1 − 0.4
    /// × 0.125 = 0.95.
    /// </summary>
    private void RenderSettle(object? sender, EventArgs e)
    {
        double time = Math.Min(1, settleClock.Elapsed.TotalMilliseconds / 340.0);
        PlacePages(settleTarget + (settleFrom - settleTarget) * Math.Pow(1 - time, 3));
        if (time >= 1) StopSettle();
    }

    /// <summary>
    /// Starts a swipe on detail pages or under the modal and a root drag elsewhere, unless the
    /// contact begins on a control that handles its own drag.
    /// </summary>
    private void StartContact(int id, Wpf.Point p, Wpf.DependencyObject? source)
    {
        // Native controls keep their own direct manipulation; a root tab or edge
        // gesture never races with them.
        if (TouchControl(source)) return;
        if (detail.Length != 0 || ModalShade.IsVisible)
        {
            swipe.Start(id, p.X, p.Y, ActualWidth);
            return;
        }
        var hostOrigin = PageViewport.TranslatePoint(new Wpf.Point(0, 0), this);
        // Ignores contacts starting more than 24 pixels left of the page viewport, over the rail,
        // or above the window.
        if (p.X < hostOrigin.X - 24 || p.Y < 0) return;
        dragId = id; dragOrigin = p; dragBase = position; moved = false;
    }

    /// <summary>
    /// Contacts other than the drag go to the swipe tracker.
    /// </summary>
    private void MoveContact(int id, Wpf.Point p)
    {
        if (dragId is not { } dragging || dragging != id)
        { swipe.Move(id, p.X, p.Y); return; }
        double delta = p.X - dragOrigin.X;
        double vertical = Math.Abs(p.Y - dragOrigin.Y);
        // A mostly vertical move, over 12 pixels and over 0.65 of the horizontal, ends the drag
        // and settles back if it had begun moving.
        if (vertical > 12 && vertical > Math.Abs(delta) * .65)
        { dragId = null; if (moved) Settle(position, currentPage); moved = false; return; }
        // Moves under 8 pixels do nothing until the drag has started.
        if (Math.Abs(delta) < 8 && !moved) return;
        if (!moved) { dragBase = position; StopSettle(); moved = true; }
        // Drags follow the pointer in page widths, limited to the neighbours: at Cloud (1) with
        // width 800, dragging left by 200 gives 1.25.
        double value = Math.Clamp(dragBase - delta / Math.Max(1, PageViewport.ActualWidth),
            Math.Max(0, (int)currentPage - 1), Math.Min(2, (int)currentPage + 1));
        // A neighbour with a section open shows no preview; the pager stays on the current tab.
        int target = (int)currentPage + Math.Sign(value - (int)currentPage);
        PlacePages(target != (int)currentPage && !RootDestination((Page)target)
            ? (int)currentPage : value);
    }

    /// <summary>
    /// Ends a contact; the return value is true only when the swipe tracker asks for a back step,
    /// since root drags switch tabs themselves.
    /// </summary>
    private bool EndContact(int id, Wpf.Point point)
    {
        if (dragId is not { } dragging || dragging != id)
            return swipe.End(id, point.X, point.Y);
        // The final move can still cancel a mostly vertical drag.
        MoveContact(id, point);
        if (dragId is not { } active || active != id) return false;
        dragId = null;
        if (!moved) return false;
        moved = false;
        double delta = point.X - dragOrigin.X;
        // A leftward drag targets the next tab. It switches once the drag covers 20 percent of the
        // width or 96 pixels, whichever is less: 96 at width 800, 80 at width 400.
        int target = Math.Clamp((int)currentPage - Math.Sign(delta), 0, 2);
        if (Math.Abs(delta) >= Math.Min(PageViewport.ActualWidth * .2, 96) &&
            target != (int)currentPage)
            SwitchTab((Page)target);
        else Settle(position, currentPage);
        return false;
    }

    /// <summary>
    /// Cancels the swipe and snaps the pager.
    /// </summary>
    private void CancelContacts()
    { swipe.Cancel(); ResetPager(); }

    /// <summary>
    /// Uses id -1 for the mouse in the touch drag routines and keeps restored scroll offsets in
    /// step with late layout.
    /// </summary>
    private void HookMouseDrag()
    {
        // Unhooks the frame handler when the window closes.
        Closed += (_, _) => StopSettle();
        DetailScroll.ScrollChanged += (_, e) =>
        {
            // Re-apply the saved offset as the real scrollable range arrives
            // instead of waiting for extra input.
            if (e.ExtentHeightChange > 0) RestoreScroll();
        };
        // Plain mouse input only; stylus and touch promoted to mouse events are
        // handled by the touch path.
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A mouse drag starts only on root pages with no touch down and no modal; events
            // promoted from stylus or touch carry a StylusDevice and are skipped.
            if (e.StylusDevice is null && contacts.Count == 0 &&
                detail.Length == 0 && !ModalShade.IsVisible)
                StartContact(-1, e.GetPosition(this), e.OriginalSource as Wpf.DependencyObject);
        };
        PreviewMouseMove += (_, e) =>
        {
            if (dragId != -1 || e.StylusDevice is not null) return;
            // A move with the button already up means the release was missed, so the drag is
            // dropped.
            if (e.LeftButton != WpfInput.MouseButtonState.Pressed)
            { ResetPager(); return; }
            MoveContact(-1, e.GetPosition(this));
            // Keep the drag's capture through mouse-up.
            if (moved) { WpfInput.Mouse.Capture(this); e.Handled = true; }
        };
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (dragId != -1 || e.StylusDevice is not null) return;
            bool wasMoved = moved;
            EndContact(-1, e.GetPosition(this));
            if (ReferenceEquals(WpfInput.Mouse.Captured, this))
                WpfInput.Mouse.Capture(null);
            // Handled only after a real drag, so a plain click still reaches the control
            // underneath.
            e.Handled = wasMoved;
        };
    }

    /// <summary>
    /// Switches to raw touch messages when registration succeeds; nativeTouch then silences the WPF
    /// touch handlers.
    /// </summary>
    private void AttachWindowTouch()
    {
        var source = (HwndSource)Wpf.PresentationSource.FromVisual(this);
        nativeTouch = RegisterTouchWindow(source.Handle, 0);
        if (nativeTouch)
            source.AddHook(ObserveTouch);
    }

    /// <summary>
    /// Feeds raw touch messages into the same contact routines; it returns zero without setting
    /// handled, so each message continues to default processing.
    /// </summary>
    private nint ObserveTouch(
        nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        const int wmTouch = 0x0240;
        if (message != wmTouch) return nint.Zero;
        // The low word of wParam is the number of records.
        int count = (int)(wParam.ToInt64() & 0xffff);
        if (count == 0) return nint.Zero;

        var inputs = new TouchInput[count];
        if (!GetTouchInputInfo(
                lParam, count, inputs, Marshal.SizeOf<TouchInput>()))
            return nint.Zero;

        bool ended = false;
        foreach (var input in inputs)
        {
            int id = (int)input.Id;
            // Hundredths of a pixel are converted to pixels and mapped from screen into window
            // coordinates.
            var point = PointFromScreen(new(input.X / 100.0, input.Y / 100.0));
            if ((input.Flags & TouchDown) != 0)
            {
                contacts.Add(id);
                // A message reporting several contacts, or a second contact already down, cancels
                // the gesture.
                if (count > 1 || contacts.Count != 1)
                    CancelContacts();
                else StartContact(id, point, InputHitTest(point) as Wpf.DependencyObject);
            }
            if ((input.Flags & TouchMove) != 0)
                MoveContact(id, point);
            if ((input.Flags & TouchUp) != 0)
            {
                contacts.Remove(id);
                // ended collects a back request from any contact in this message.
                ended |= EndContact(id, point);
            }
        }
        // Deliver the back step after finishing the OS buffer.
        if (ended)
            Dispatcher.BeginInvoke(Back);
        return nint.Zero;
    }

    /// <summary>
    /// Set when raw touch registration worked.
    /// </summary>
    private bool nativeTouch;
    /// <summary>
    /// True while the shared dialog is open in unlink mode.
    /// </summary>
    private bool unlinkConfirmation;
    private bool unlinkBusy;
    /// <summary>
    /// Set when my-private was requested and is waiting for the account phase; Show clears it.
    /// </summary>
    private bool privateIntent;
    private bool windowClosed;
    // The account-specific WebView2 profile directory.
    private string Profile => association.CurrentPath();

    /// <summary>
    /// Opens the shared dialog in unlink mode, only from the device page with no modal and no
    /// unlink running.
    /// </summary>
    private void AskUnlink()
    {
        if (unlinkBusy || ModalShade.IsVisible || detail != "device") return;
        unlinkConfirmation = true; ModalTitle.Text = "解除播放器关联并删除相关数据？";
        ModalDescription.Text = "将删除这台设备的 Player 登录状态、账号资料和私有媒体缓存。原始文件、匿名媒体库、收藏和设置会保留。通行证、云端权益、学习进度及其他设备会话不受影响。";
        ConfirmClearButton.Content = "解除并删除"; OpenModal(false);
    }

    /// <summary>
    /// Runs the unlink: cancels current page and account work, releases an open cloud surface,
    /// drops saved surface states and awaits the association cleanup, then shows the My tab as a
    /// guest.
    /// </summary>
    private async void ConfirmUnlink()
    {
        if (unlinkBusy || !unlinkConfirmation || !ModalShade.IsVisible || detail != "device")
            return;
        // CloseModal also clears unlinkConfirmation, so all the guards above are checked before
        // the dialog is dismissed.
        unlinkBusy = true; CloseModal(); Shell.IsEnabled = false;
        // Shell is disabled again right after CloseModal enabled it, keeping input off during
        // cleanup; finally restores it unless the window closed.
        try
        {
            // Freeze the public generation and revoke every private path before old
            // cache IO. A cancelled older Initialize later sees the new lifecycle.
            association.Begin(); privateIntent = false; pageLifetime.Cancel();
            // Replacing the lifetime cancels async work of the current page.
            pageLifetime.Dispose(); pageLifetime = new();
            // An in-flight profile read is cancelled so it cannot render a profile during cleanup.
            profileRequest?.Cancel();
            // An open cloud surface is released before cleanup proceeds.
            if (activeCloud is not null)
                ReleaseSurface();
            // Account surfaces may all have been destroyed above; clearing the
            // snapshot prevents a quick tab return from retaining them.
            foreach (var saved in tabStates.ToArray())
                if (saved.Value.Place.Section is
                    "passport" or "account" or "web-library" or "my-private")
                    tabStates.Remove(saved.Key);
            // Unavailable during cleanup makes ResolvePrivateIntent refuse to open the library.
            accountPhase = AccountPhase.Unavailable;
            RenderProfile(null, "正在解除关联");
            Notice("正在清理本机 Player 账户数据……");
            await association.FinishAsync();
            // A window closed during the await skips all UI work.
            if (windowClosed) return;
            accountPhase = AccountPhase.Guest;
            RenderProfile(null, "未登录攀登者通行证");
            ShowPage(Page.My);
            Notice("已解除这台设备的播放器关联并删除相关数据。");
        }
        catch (Exception error)
        {
            if (windowClosed) return;
            OpenDetail("device");
            // A timeout uses its own message; other exception types map to fixed reasons.
            var reason = error is TimeoutException ? error.Message
                : error is UnauthorizedAccessException ? "资料目录访问受限。"
                : error is IOException ? "资料目录被占用、发生变化或无法写入。"
                : "本机资料状态无法核实。";
            Notice("清理未完成。" + reason + "请关闭其他 Player 窗口后重试。");
        }
        finally
        {
            unlinkBusy = false;
            // The Closed handler skipped disposal while this ran, so it happens here.
            if (windowClosed) association.Dispose();
            else Shell.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the account for the My root page and updates its header and account phase; a pending
    /// my-private request resolves once the phase is known.
    /// </summary>
    private async void RefreshPublicProfile()
    {
        if (unlinkBusy || unlinkConfirmation ||
            currentPage != Page.My || detail.Length != 0)
            return;
        // One read at a time; a cancelled request that has not yet cleared its slot does not block
        // a new one.
        if (profileRequest is { IsCancellationRequested: false })
            return;
        accountPhase = AccountPhase.Restoring;
        // Linked to pageLifetime, so leaving the page cancels the read.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(
            pageLifetime.Token);
        profileRequest = request;
        var token = request.Token;
        try
        {
            var directory = Profile;
            // No profile directory means this user has never signed in to the
            // account surface. Avoid instantiating a WebView just to prove that.
            if (!Directory.Exists(directory))
            {
                RenderProfile(null, "未登录攀登者通行证");
                accountPhase = AccountPhase.Guest;
                ResolvePrivateIntent();
                return;
            }
            // The loading text replaces only the guest or unavailable texts, so a shown nickname
            // stays until the read returns.
            if (AccountState.Text is "账户资料暂不可用" or "未登录攀登者通行证")
                RenderProfile(null, "正在读取账户");
            var profile = await ReadCurrentProfileAsync(token);
            if (token.IsCancellationRequested) return;
            RenderProfile(profile, "未登录攀登者通行证");
            accountPhase = profile is null ? AccountPhase.Guest : AccountPhase.Member;
            ResolvePrivateIntent();
            // The avatar loads after the name shows and is dropped on cancellation.
            if (token.IsCancellationRequested || profile?.Avatar is null) return;
            if (await profile.ReadAvatarAsync(token) is { } image &&
                !token.IsCancellationRequested)
            {
                AvatarBrush.ImageSource = image;
                AvatarPhoto.Visibility = Wpf.Visibility.Visible;
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Navigation or a newer account observation owns the state now.
        }
        catch (Exception)
        {
            RenderProfile(null, "账户资料暂不可用");
            accountPhase = AccountPhase.Unavailable;
            ResolvePrivateIntent();
        }
        finally
        {
            // Clears the slot only if no newer request replaced it.
            if (ReferenceEquals(profileRequest, request))
                profileRequest = null;
        }
    }

    // Reads the signed-in profile from the settings page's own /auth/me response
    // in a hidden surface, bounded to 12 seconds.
    private async Task<PublicProfile?> ReadCurrentProfileAsync(
        CancellationToken token)
    {
        // Linked to the caller's token, so navigation or the deadline ends the wait and the
        // response handler's work.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        var ct = deadline.Token;
        // Continuations run asynchronously, so completing from a WebView2 event does not resume
        // this method inside that event.
        var result = new TaskCompletionSource<PublicProfile?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Hidden surface on the profile directory; its fourth argument reports false once the
        // deadline token is cancelled, and the stop callback cancels the deadline.
        var surface = new CloudSurface(
            association,
            LegalHost,
            Profile,
            () => !ct.IsCancellationRequested,
            _ => { },
            () => deadline.Cancel()
        );
        try
        {
            await surface.InitializeAsync(ct);
            var core = surface.Core;
            EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> onResponse = async (_, e) =>
            {
                // Only a GET of the session endpoint made while the settings page is the source
                // counts, and only the first completion takes effect.
                if (ct.IsCancellationRequested ||
                    result.Task.IsCompleted ||
                    core.Source != "https://player.service.example/settings" ||
                    e.Request.Method != "GET" ||
                    e.Request.Uri != "https://player.service.example/api/player-session/auth/me")
                    return;
                try
                {
                    // A 401 response yields null, which callers render as signed out.
                    if (e.Response.StatusCode == 401)
                    {
                        result.TrySetResult(null);
                        return;
                    }
                    // Anything other than 200 with a JSON content type fails the read.
                    if (e.Response.StatusCode != 200 ||
                        !string.Equals(
                            e.Response.Headers.GetHeader("Content-Type")
                                .Split(';')[0].Trim(),
                            "application/json",
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException();
                    using var body = await e.Response.GetContentAsync();
                    // The body is read up to 64 KiB before parsing.
                    using var bytes = await PublicProfile.ReadLimited(
                        body, 64 * 1024, ct);
                    using var document = await JsonDocument.ParseAsync(
                        bytes, cancellationToken: ct);
                    result.TrySetResult(PublicProfile.Parse(document.RootElement));
                }
                catch (Exception error)
                {
                    result.TrySetException(error);
                }
            };
            // Subscribed before navigating so the response is not missed, and removed in the
            // finally below.
            core.WebResourceResponseReceived += onResponse;
            try
            {
                core.NavigationCompleted += (_, e) =>
                {
                    // A failed navigation fails the read instead of waiting for the deadline.
                    if (!e.IsSuccess)
                        result.TrySetException(new IOException());
                };
                surface.Navigate("https://player.service.example/settings");
                // WaitAsync ends the wait on cancellation even if no response arrives.
                return await result.Task.WaitAsync(ct);
            }
            finally
            {
                core.WebResourceResponseReceived -= onResponse;
            }
        }
        finally
        {
            // The hidden surface is disposed on every exit path.
            surface.Dispose();
        }
    }

    /// <summary>
    /// Shows a profile or, for null, emptyText with a symbol-font glyph; the avatar image is
    /// cleared so the caller can load a new one.
    /// </summary>
    private void RenderProfile(PublicProfile? info, string emptyText)
    {
        AccountState.Text = info?.Nickname ?? emptyText;
        PassportId.Text = info?.Passport is { } passport ? $"攀登者通行证  {passport}" : "";
        PassportId.Visibility = PassportId.Text.Length == 0
            ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
        AvatarBrush.ImageSource = null;
        AvatarPhoto.Visibility = Wpf.Visibility.Collapsed;
        AvatarFallback.FontFamily = new(
            info is null ? "Segoe MDL2 Assets" : "Microsoft YaHei UI");
        AvatarFallback.Text = info?.Initial ?? "\uE77B";
        AccountActionLabel.Text = info is null ? "通行证登录" : "管理通行证";
        AutomationProperties.SetName(ManageLogin,
            info is null ? "攀登者通行证登录" : "管理攀登者通行证");
    }

    /// <summary>
    /// Starts opening the private library from My, once per request; the open waits until the
    /// account phase is known.
    /// </summary>
    private void OpenMyPrivate()
    {
        if (!MyPage.IsVisible || currentPage != Page.My || privateIntent) return;
        privateIntent = true;
        // Wait for one complete account result so signed-out input cannot open a
        // pending form.
        if (accountPhase == AccountPhase.Restoring)
            Notice("正在确认通行证状态……");
        // An unavailable state triggers a fresh read; privateIntent stays set so the read's result
        // opens the page.
        if (accountPhase == AccountPhase.Unavailable)
        {
            RefreshPublicProfile();
            return;
        }
        ResolvePrivateIntent();
    }

    /// <summary>
    /// Opens my-private once the phase is Guest or Member, with the sign-in title for a guest; an
    /// unavailable phase shows a notice instead.
    /// </summary>
    private void ResolvePrivateIntent()
    {
        // Ignore an out-of-date refresh and never open a product path while the
        // account state is still being restored.
        if (!privateIntent || !MyPage.IsVisible || currentPage != Page.My ||
            accountPhase == AccountPhase.Restoring)
            return;
        // Cleared first so the request runs once.
        privateIntent = false;
        if (accountPhase == AccountPhase.Unavailable)
        {
            Notice("账户状态暂不可用。请再点私有媒体重试。");
            return;
        }
        // privateForm starts true, and the surface's account report corrects it.
        privateForm = true;
        OpenWeb(Page.My, "https://player.service.example/library",
            accountPhase == AccountPhase.Guest ? "攀登者通行证" : "攀登者云盘", "my-private");
    }
}
