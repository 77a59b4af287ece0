/*
 * Runs the home window: the constructor wires up account, update and meeting-room events and a
 * schedule refresh timer, then queues Loaded handlers that validate the session, run the login
 * gate, unlock the home content and load home data. Every login prompt passes through one shared
 * Task<bool>, tagged with a generation counter. The gate backs off during a forced update, a
 * reconsent, an open session window or settings window, or while another login window is visible.
 * Deep links that arrive while the gate is closed are queued and replayed in order after login.
 * Static helpers turn Unix-second timestamps into local display strings and keep a device id in
 * the registry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using NordeLix;
using BrivoDor.Meeting;
using FlyleafLib;
using FlyleafLib.MediaPlayer;

namespace BrivoDor;

/// <summary>首页。</summary>
public partial class HomeWindow : Window
{
    /// <summary>
    /// Key under HKEY_CURRENT_USER that holds the values named below; DeviceId creates this key if
    /// it is absent.
    /// </summary>
    private const string ParticipantIdRegPath = "Software\\NordeLix";
    private const string ParticipantIdsRegValue = "RecentParticipantIds";
    private const string ParticipantIdRegValue = "ParticipantId";
    private const string DeviceIdRegValue = "DeviceId";
    private const double SplitMinWidth = 980;

    private readonly ClientVideoConfig _videoConfig = new();
    /// <summary>
    /// Starts already completed, so it can be awaited safely in UI preview, where
    /// FetchVideoConfigAsync is never started.
    /// </summary>
    private readonly Task _videoConfigTask = Task.CompletedTask;

    private bool _joining;
    // 回放加载是否正在进行(防重入)
    private bool _replayBusy;
    // 待办 section 加载是否正在进行(防重入)
    private bool _todoBusy;
    private bool _sideTodoBusy;
    private bool _sideScheduleBusy;
    private bool _sideScheduleRefreshPending;
    private DispatcherTimer? _scheduleRefreshTimer;
    private List<ScheduleRow> _sideSchedule = new();
    private bool _openClassBusy;
    private DispatcherTimer? _homeToastTimer;
    private string? _pendingMeetingNo;
    private bool _suppressHomeReopen;
    private Task? _portalTask;
    private MeetingReplayLoadState _meetingReplayState;
    private MeetingReplayLoadState _meetingListState;
    private MeetingSegment _meetingSegment;
    private readonly ObservableCollection<HomeWindow.ReplayItem> _replayItems = new();
    private readonly ObservableCollection<HomeWindow.MeetingReplayRow> _meetingReplayItems = new();
    private ReplayWindow? _replayWindow;
    private ReplayItem? _replayTarget;
    private List<TodoItem> _todoPageItems = new();
    private IReadOnlyList<PortalMeeting> _meetingUpcoming = Array.Empty<PortalMeeting>();
    private IReadOnlyList<PortalMeeting> _meetingHosted = Array.Empty<PortalMeeting>();
    private IReadOnlyList<PortalMeeting> _meetingJoined = Array.Empty<PortalMeeting>();
    /// <summary>
    /// Keyed ordinally; InSessionWindow counts any visible entry as an active session.
    /// </summary>
    private readonly Dictionary<string, MeetingWindow> _meetingWindows = new(StringComparer.Ordinal);
    private bool _portalRefreshPending;
    private string _replayMode = "";
    // token 过期是否已经弹过一次重新登录(避免连串触发多次)
    private bool _tokenExpiredNotified;
    private bool _replayRetryAfterBusy;
    // 隐私政策版本号,仅用于显示
    private string _policyVersion = "";
    private bool _previewLoggedIn;
    private string _previewName = "";
    private ClassroomWindow? _classroom;
    private bool _quickMeetingBusy;
    private Button? QuickMeetingButton;
    private TextBlock? QuickMeetingText;
    private Button? BookMeetingButton;
    // 窗口是否已关闭
    private bool _closed;
    private bool _lastKnownLoggedIn;
    private bool _reconsentPrompted;
    private string? _pendingReconsentVersion;
    private bool _reconsentPendingThisRun;
    // 登录门:同一时刻只允许一路登录流程。
    private Task<bool>? _requiredLoginTask;
    /// <summary>
    /// EnsureRequiredLoginAsync increments this for each new run and passes it to
    /// RunRequiredLoginGateAsync; DismissRequiredLoginGateForSystem increments it again.
    /// </summary>
    private int _loginGateGeneration;
    private MeetingLoginWindow? _requiredLoginDialog;
    // 其它入口打开的登录窗,关掉后再补一次登录门
    private MeetingLoginWindow? _gateWaitLoginWindow;
    // 登录成功后的首页业务刷新(防重入)
    private Task? _businessLoadTask;
    // 启动时被登录门挡下的深链:(是否会议号, 码),登录成功后重放
    private readonly List<(bool, string)> _pendingGatedLaunches = new();
    private HomeSettingsWindow? _settingsWindow;

    public HomeWindow()
    {
        InitializeComponent();
        AppIcon.Apply(this);
        UpdatePolicyVersion(null);
        // The events below are subscribed through their type names, so they keep a reference to
        // this window's handlers; removing them on close stops handlers firing on a closed window.
        Closed += (_, _) =>
        {
            _closed = true;
            _homeToastTimer?.Stop();
            _scheduleRefreshTimer?.Stop();
            MeetingAccountStore.Changed -= OnAccountStoreChanged;
            AppUpdate.Changed -= OnAppUpdateChanged;
            MeetingRoomWindow.AnyClosed -= OnMeetingRoomWindowClosed;
        };
        // Login state is captured before the subscription below, so the first Changed event has a
        // baseline to compare against.
        _lastKnownLoggedIn = MeetingAccountStore.IsLoggedIn;
        MeetingAccountStore.Changed += OnAccountStoreChanged;
        AppUpdate.Changed += OnAppUpdateChanged;
        MeetingRoomWindow.AnyClosed += OnMeetingRoomWindowClosed;
        // 回到前台刷新日程
        Activated += (_, _) => RefreshScheduleAsync(false);
        // 首页开着时定时刷新日程
        _scheduleRefreshTimer = new DispatcherTimer { Interval = ScheduleRefreshInterval };
        _scheduleRefreshTimer.Tick += (_, _) => RefreshScheduleTick();
        _scheduleRefreshTimer.Start();
        WindowCentering.CenterBeforeShow(this);
        Loaded += (_, _) => WindowCentering.CenterOnPrimaryWorkArea(this);
        // UI preview skips both the update hook and the video config fetch.
        if (!LaunchArgs.UiPreview) Loaded += (_, _) => AppUpdate.OnHomeLoaded(this);
        if (!LaunchArgs.UiPreview) _videoConfigTask = FetchVideoConfigAsync();
        BuildHomeTiles();
        UpdateIdentityUi();
        UpdateSideDate();
        UpdateTopTabUi();
        // A one-shot 600 ms timer: it stops itself first, so it fires only once, then waits on the
        // update check before joining.
        if (LaunchArgs.AutoJoin)
        {
            NordeLixLog.D("autoJoin armed");
            if (!string.IsNullOrEmpty(LaunchArgs.RoomId)) LinkBox.Text = LaunchArgs.RoomId;
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            t.Tick += async (_, _) =>
            {
                t.Stop();
                NordeLixLog.D("autoJoin firing");
                // 先等更新检查;强制更新时不再继续
                await WaitForUpdateCheckAsync(1500);
                if (AppUpdate.IsForceBlocking) return;
                _ = DoJoinAsync();
            };
            t.Start();
        }
        // Runs in a fixed order: lock the content if gated, validate the session, prompt
        // reconsent, then the login gate. _closed is rechecked after each step because the window
        // may close during an await. If the gate returns false, the content stays disabled.
        Loaded += async (_, _) =>
        {
            BuildHomeTiles();
            ApplyResponsiveLayout(RootGrid.ActualWidth > 0 ? RootGrid.ActualWidth : Width,
                                  RootGrid.ActualHeight > 0 ? RootGrid.ActualHeight : Height);
            UpdateTodoSection();
            UpdateIdentityUi();
            UpdateSideDate();
            if (LaunchArgs.UiPreview) return;
            // 登录门:未过门就先不放开首页主交互(登录优先)。
            if (!LoginSatisfied && !LoginGateBypassed)
                SetHomeContentEnabled(false);
            // 先校验会议会话
            await ValidateMeetingSessionAsync();
            if (_closed) return;
            TryPromptPendingReconsent();
            if (_closed) return;
            // 没登录账号就拉起登录门;取消则停留在首页
            if (!await EnsureRequiredLoginAsync()) return;
            if (_closed) return;
            // 放开首页主交互
            SetHomeContentEnabled(true);
            await LoadBusinessAfterLoginAsync();
        };
        // 深链:启动参数带入的会议号,启动后自动入会
        var preFillCode = LaunchArgs.ConsumeMeetingNo();
        if (!string.IsNullOrEmpty(preFillCode))
        {
            LinkBox.Text = preFillCode;
            Loaded += async (_, _) =>
            {
                // 等 Loaded 稳定再判
                await Task.Delay(250);
                if (_closed) return;
                // 与 autoJoin 同理:闸门排在检查之后
                await WaitForUpdateCheckAsync(1500);
                if (AppUpdate.IsForceBlocking) return;
                NordeLixLog.D("meeting deep link armed, no=" + preFillCode);
                // 登录门未通过时先记下,登录成功后重放
                if (!await EnsureLoginAndReplayAsync())
                {
                    _pendingGatedLaunches.Add((true, preFillCode));
                    NordeLixLog.D("meeting deep link queued until login: no=" + preFillCode);
                    return;
                }
                OpenMeetingOrClass(preFillCode);
            };
        }
        // The short code is written into LinkBox only after the delay and update check, unlike the
        // meeting number, which is prefilled at once.
        var preFillLink = LaunchArgs.ConsumeShortCode();
        if (!string.IsNullOrEmpty(preFillLink))
        {
            Loaded += async (_, _) =>
            {
                await Task.Delay(250);
                // 与 autoJoin 同理:闸门排在检查之后
                await WaitForUpdateCheckAsync(1500);
                if (AppUpdate.IsForceBlocking) return;
                NordeLixLog.D("deep link armed, code=" + preFillLink);
                LinkBox.Text = preFillLink;
                if (!await EnsureLoginAndReplayAsync())
                {
                    _pendingGatedLaunches.Add((false, preFillLink));
                    NordeLixLog.D("deep link queued until login: code=" + preFillLink);
                    return;
                }
                await ResolveAndJoinAsync(preFillLink);
            };
        }
    }

    // ==================== login gate ====================

    private bool LoginGateBypassed => LaunchArgs.SkipLoginGate || LaunchArgs.UiPreview || _previewLoggedIn;

    private bool LoginSatisfied => _previewLoggedIn || MeetingAccountStore.IsLoggedIn;

    /// <summary>
    /// Either flag blocks the login gate, so the reconsent prompt and the login dialog never open
    /// together.
    /// </summary>
    private bool ReconsentInProgress => _reconsentPendingThisRun || _pendingReconsentVersion != null;

    /// <summary>
    /// True when a classroom is tracked, a tracked meeting window is visible, or any visible
    /// application window is a classroom, meeting or meeting-room window.
    /// </summary>
    private bool InSessionWindow
    {
        get
        {
            if (_classroom != null) return true;
            if (_meetingWindows.Values.Any(w => w.IsVisible)) return true;
            var windows = Application.Current?.Windows;
            if (windows == null) return false;
            foreach (Window w in windows)
            {
                if (w.IsVisible && (w is ClassroomWindow or MeetingWindow or MeetingRoomWindow))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// In WPF, disabling RootGrid also disables everything inside it.
    /// </summary>
    private void SetHomeContentEnabled(bool enabled)
    {
        if (RootGrid == null) return;
        RootGrid.IsEnabled = enabled;
    }

    /// <summary>
    /// Checks run in order: closed gives false; bypassed or logged in gives true; forced update or
    /// reconsent gives false; a running task is shared; a dialog still recorded without a running
    /// task gives false. Only then does a new gate start. For example, if the autoJoin timer and a
    /// deep link both call this while the gate is open, both await the same task.
    /// </summary>
    private Task<bool> EnsureRequiredLoginAsync()
    {
        if (_closed) return Task.FromResult(false);
        if (LoginGateBypassed || LoginSatisfied) return Task.FromResult(true);
        if (AppUpdate.IsForceBlocking) return Task.FromResult(false);
        if (ReconsentInProgress) return Task.FromResult(false);
        var running = _requiredLoginTask;
        if (running != null && !running.IsCompleted) return running;
        if (_requiredLoginDialog != null) return Task.FromResult(false);
        var generation = ++_loginGateGeneration;
        var task = RunRequiredLoginGateAsync(generation);
        _requiredLoginTask = task;
        return task;
    }

    /// <summary>
    /// Shows the required login dialog for this generation and reports whether the user is signed
    /// in once it closes. A gate dismissed for the system meanwhile (a newer generation) reports
    /// false and leaves the newer gate's state alone; a successful login loads the home content.
    /// </summary>
    private async Task<bool> RunRequiredLoginGateAsync(int generation)
    {
        await Dispatcher.Yield();
        if (_closed || generation != _loginGateGeneration) return false;
        var dialog = new MeetingLoginWindow("", required: true);
        if (IsVisible) dialog.Owner = this;
        _requiredLoginDialog = dialog;
        dialog.ShowDialog();
        if (generation != _loginGateGeneration) return false;
        _requiredLoginDialog = null;
        _requiredLoginTask = null;
        if (_closed || !LoginSatisfied) return false;
        await LoadBusinessAfterLoginAsync();
        return true;
    }

    /// <summary>
    /// Incrementing the generation and clearing the task means the next EnsureRequiredLoginAsync
    /// starts a fresh gate. The dialog reference is cleared before the forced close, and any
    /// exception from closing is only logged.
    /// </summary>
    private void DismissRequiredLoginGateForSystem()
    {
        _loginGateGeneration++;
        _requiredLoginTask = null;
        var dialog = _requiredLoginDialog;
        _requiredLoginDialog = null;
        if (dialog == null) return;
        NordeLixLog.D("login gate: 系统闸门要求,先收起登录门");
        try { dialog.ForceCloseForSystemGate(); }
        catch (Exception ex) { NordeLixLog.D("login gate: 收门失败 " + ex.Message); }
    }

    /// <summary>
    /// Events may arrive off the UI thread, so the call is re-posted to the dispatcher. It acts
    /// only when an update is force-blocking and a gate task or dialog exists.
    /// </summary>
    private void OnAppUpdateChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnAppUpdateChanged));
            return;
        }
        if (!AppUpdate.IsForceBlocking) return;
        if (_requiredLoginDialog == null && _requiredLoginTask == null) return;
        DismissRequiredLoginGateForSystem();
    }

    private void OnMeetingRoomWindowClosed()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnMeetingRoomWindowClosed));
            return;
        }
        if (_closed) return;
        // Posted with BeginInvoke so the re-gate runs in a later dispatcher turn, after the
        // closing room window is handled.
        Dispatcher.BeginInvoke(new Action(() => _ = ReGateAfterLoginLostAsync()));
        RefreshScheduleAsync(false);
    }

    /// <summary>
    /// Later callers share the running load, so repeated logins don't start overlapping
    /// RefreshAllAsync calls.
    /// </summary>
    private Task LoadBusinessAfterLoginAsync()
    {
        var running = _businessLoadTask;
        if (running != null && !running.IsCompleted) return running;
        var task = LoadBusinessAfterLoginCoreAsync();
        _businessLoadTask = task;
        return task;
    }

    /// <summary>
    /// Exceptions are logged instead of rethrown, so the async Loaded handler that awaits this
    /// cannot raise an unhandled exception on the dispatcher.
    /// </summary>
    private async Task LoadBusinessAfterLoginCoreAsync()
    {
        try
        {
            UpdateIdentityUi();
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            NordeLixLog.D("home business load failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The queue is copied to an array and cleared before replay. Entries added while
    /// ResolveAndJoinAsync awaits then wait for the next call, and the list is never changed during
    /// iteration. It still returns true if the window closes mid-replay.
    /// </summary>
    private async Task<bool> EnsureLoginAndReplayAsync()
    {
        if (!await EnsureRequiredLoginAsync()) return false;
        if (_closed) return false;
        if (_pendingGatedLaunches.Count == 0) return true;
        var launches = _pendingGatedLaunches.ToArray();
        _pendingGatedLaunches.Clear();
        NordeLixLog.D($"login gate: 登录成功,重放 {launches.Length} 条被挡下的深链");
        foreach (var (isMeeting, code) in launches)
        {
            if (_closed) break;
            if (isMeeting) OpenMeetingOrClass(code);
            else await ResolveAndJoinAsync(code);
        }
        return true;
    }

    /// <summary>
    /// Content is locked before any deferral check, so the home screen stays disabled while a
    /// session, settings window, forced update, reconsent or another login window delays the
    /// prompt.
    /// </summary>
    private async Task ReGateAfterLoginLostAsync()
    {
        if (_closed) return;
        if (!LoginSatisfied && !LoginGateBypassed)
            SetHomeContentEnabled(false);
        if (InSessionWindow) return;
        if (_settingsWindow != null) return;
        if (AppUpdate.IsForceBlocking) return;
        if (ReconsentInProgress) return;
        if (DeferToOtherLoginSurface()) return;
        await EnsureLoginAndReplayAsync();
    }

    /// <summary>
    /// Looks for a visible login window other than the gate's own dialog and hooks its Closed event
    /// once per window. When that window closes, the gate is re-run. If a newer window replaced it
    /// in _gateWaitLoginWindow, the old handler does nothing.
    /// </summary>
    private bool DeferToOtherLoginSurface()
    {
        var windows = Application.Current?.Windows;
        var other = windows?.OfType<MeetingLoginWindow>()
            .FirstOrDefault(w => w.IsVisible && w != _requiredLoginDialog);
        if (other == null) return false;
        if (_gateWaitLoginWindow != other)
        {
            _gateWaitLoginWindow = other;
            other.Closed += (_, _) =>
            {
                if (_gateWaitLoginWindow != other) return;
                _gateWaitLoginWindow = null;
                Dispatcher.BeginInvoke(new Action(() => _ = ReGateAfterLoginLostAsync()));
            };
        }
        return true;
    }

    /// <summary>
    /// A non-blank server version always wins. Otherwise an existing value is kept, falling back to
    /// PrivacyConsentStore.AgreedVersion. For example, a null argument with an empty agreed version
    /// shows "—".
    /// </summary>
    private void UpdatePolicyVersion(string? serverVersion)
    {
        var v = (serverVersion ?? "").Trim();
        if (v.Length > 0) _policyVersion = v;
        else if (_policyVersion.Length == 0) _policyVersion = PrivacyConsentStore.AgreedVersion;
        VersionText.Text = _policyVersion.Length > 0 ? _policyVersion : "—";
    }

    // ==================== helpers ====================

    private static string DeviceId()
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(ParticipantIdRegPath);
            var v = k.GetValue(DeviceIdRegValue) as string;
            if (!string.IsNullOrEmpty(v)) return v;
            var neo = Guid.NewGuid().ToString("N");
            k.SetValue(DeviceIdRegValue, neo);
            return neo;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Zero or negative values give "". Values beyond DateTimeOffset's range make
    /// FromUnixTimeSeconds throw, and that exception is caught.
    /// </summary>
    private static string FmtTs(long ts)
    {
        if (ts <= 0) return "";
        try { return DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("yyyy-MM-dd HH:mm"); }
        catch (ArgumentOutOfRangeException) { return ""; }
    }

    private static (string DateText, string Weekday) FmtDay(long ts)
    {
        if (ts <= 0) return ("—", "");
        try
        {
            var local = DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime();
            var date = $"{local.Month:00}/{local.Day:00}";
            // DayOfWeek counts Sunday as 0, which lines up with the first character. For example,
            // a Wednesday (3) gives "周三".
            var wd = "周" + "日一二三四五六"[(int)local.DayOfWeek];
            return (date, wd);
        }
        catch (ArgumentOutOfRangeException) { return ("—", ""); }
    }

    /// <summary>
    /// The tag compares local calendar dates with today: today gives "今天", tomorrow gives "明天", and
    /// any other day gives M/d without padding, such as "4/6".
    /// </summary>
    private static (string Time, string Day) FmtWhen(long ts)
    {
        if (ts <= 0) return ("—", "");
        try
        {
            var dt = DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime();
            var today = DateTimeOffset.Now;
            string tag = dt.Date == today.Date ? "今天"
                : dt.Date == today.Date.AddDays(1) ? "明天"
                : $"{dt.Month}/{dt.Day}";
            return (dt.ToString("HH:mm"), tag);
        }
        catch (ArgumentOutOfRangeException) { return ("—", ""); }
    }

    /// <summary>与课堂详情页相同的格式:M月d日 HH:mm,例如「4月6日 06:00」。</summary>
    private static (string Time, string Day) FmtMeetingWhen(long ts)
    {
        if (ts <= 0) return ("—", "");
        try
        {
            var dt = DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime();
            var today = DateTimeOffset.Now;
            string tag = dt.Date == today.Date ? "今天"
                : dt.Date == today.Date.AddDays(1) ? "明天"
                : $"{dt.Month}月{dt.Day}日";
            return (dt.ToString("HH:mm"), tag);
        }
        catch (ArgumentOutOfRangeException) { return ("—", ""); }
    }

    /// <summary>
    /// Combines the month and day with a padded 24-hour time, for example "4月6日 06:00".
    /// </summary>
    private static string FmtMonthDayHm(long ts)
    {
        if (ts <= 0) return "";
        try
        {
            var dt = DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime();
            return $"{dt.Month}月{dt.Day}日 {dt:HH:mm}";
        }
        catch (ArgumentOutOfRangeException) { return ""; }
    }

    private static string FmtHm(long ts)
    {
        if (ts <= 0) return "";
        try { return DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("HH:mm"); }
        catch (ArgumentOutOfRangeException) { return ""; }
    }

    /// <summary>
    /// Out-of-range input gives DateTime.MinValue instead of an exception, and the result is local
    /// wall-clock time without an offset.
    /// </summary>
    private static DateTime ToLocalTime(long ts)
    {
        if (ts <= 0 || ts > 4102444800) return DateTime.MinValue;  // ts 上限保护(2100 年)
        try { return DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().DateTime; }
        catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
    }

    private static DateTime Now => DateTime.Now;

    /// <summary>
    /// Hour ranges are 0–5, 6–11, 12–17 and 18–23. For example, 17:59 gives "下午好" and 18:00 gives
    /// "晚上好".
    /// </summary>
    private static string GreetingWord()
    {
        var h = DateTime.Now.Hour;
        if (h < 6) return "凌晨好";
        if (h < 12) return "上午好";
        if (h < 18) return "下午好";
        return "晚上好";
    }

    /// <summary>
    /// Uses the same Sunday-first indexing as FmtDay but with the "星期" prefix. For example, Sunday
    /// gives "星期日".
    /// </summary>
    private static string WeekdayText(DateTime d) => "星期" + "日一二三四五六"[(int)d.DayOfWeek];
}
