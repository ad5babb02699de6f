/*
 * Tracks the game clients launched for each saved account, polls them on a timer and asks surplus
 * "jd-reborn" clients to close when a zone goes over seven. It also runs background checks for
 * automatic game and launcher updates, crossfades rotating backdrop artwork for the selected game,
 * and handles a few settings and download-drawer actions. Each feature wires its timers to the
 * window's Loaded and Closed events in an Initialize method. Closing is deferred through
 * CloseAfterSafeStop while maintenance, a game operation or a busy self-update check is still
 * running, and the cancellation tokens stop that work.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Lanvevex;

public partial class MainWindow : Window
{
    /// <summary>
    /// presenceBusy stops overlapping presence refreshes. presenceClosed is set on Closed, so a
    /// refresh that resumes after an await stops instead of touching the closed window.
    /// </summary>
    bool presenceBusy, presenceClosed;
    /// <summary>
    /// Keyed by process id plus UTC start ticks, so a reused pid counts as a different client. The
    /// first session seen for a key is kept as its reader and reused on later refreshes, until the
    /// key drops out of the tracked and running set.
    /// </summary>
    readonly Dictionary<(int Pid, long StartTicks), AccountClientSession> zoneReaders = [];
    /// <summary>
    /// Clients already asked to close, so the same process is not asked again on every tick.
    /// </summary>
    readonly HashSet<(int Pid, long StartTicks)> zoneCloseRequested = [];
    bool automaticStarted, automaticChecking;
    bool closeAfterWork;
    bool launcherHandoff;
    PausableWork? pausedWork;
    internal GameProfile? transferGame;
    string? backgroundGame;
    int backgroundIndex;
    readonly ObservableCollection<QueuedTransfer> downloadQueue = new();
    QueuedTransfer? activeQueued;
    bool drainingQueue;
    bool launchingGame;
    readonly List<Notice> messages = new();
    readonly List<(DateTime Date, string Event)> activity = new();
    string messageFilter = "All";
    bool showActivity;
    readonly HashSet<string> notified = new();
    Popup? messagePopup;
    Popup? noticeToast;
    readonly DispatcherTimer noticeTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    bool pollingNotices;
    NotificationPreferences noticePreferences = NotificationPreferences.Load();
    readonly NoticeController noticeController = new();
    const string LauncherPinTarget = "LANVEVEX/Launcher/WindowsUser/PIN";
    bool pinUnlocked;
    bool queueStorageReady, queueStorageFrozen, queueStorageInitialized;
    internal string? QueuePathOverride;
    QueuedTransfer? restoredTransfer;
    bool refreshingQuickAccounts;
    SavedAccount? pendingQuickAccount;
    bool maintenanceReserved;
    readonly TransferDisplay transferDisplay = new();
    readonly DispatcherTimer transferTick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    string? transferTitleOverride;
    string? transferLocation;
    string? transferError;
    string? transferIntent;
    Func<Task>? transferRetry;
    GameProfile? retryGame;
    bool transferTerminal;
    bool transferPausing;
    WinForms.NotifyIcon? tray;
    bool quitRequested;
    bool closeApproved;
    bool trayInitialized;
    bool windowClosing;
    bool windowClosed;
    readonly Uri api = new("https://launcher-api.example/api/launcher.php");
    CancellationTokenSource? login;
    bool busy;
    string? activeToken; bool validating;
    CancellationTokenSource? gameOperation;
    CancellationTokenSource? selfUpdateCancellation;
    bool checkingSelfUpdate, selfUpdateStarted, pendingSelfUpdate;
    bool startupHandled;
    int transferGeneration;

    /// <summary>
    /// The IsLoaded guard keeps changes made while the window is being built from being written
    /// back. If saving fails, the checkbox reverts to the stored preference so the UI matches what
    /// is persisted.
    /// </summary>
    void SaveAutomaticLauncherUpdates(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        try { LauncherUpdatePreference.Save(AutomaticLauncherUpdates.IsChecked == true); }
        catch (Exception ex)
        {
            AutomaticLauncherUpdates.IsChecked = LauncherUpdatePreference.Automatic;
            Report(ex.Message);
        }
    }

    string PresencePath => Path.Combine(folder, "account-clients.json");

    /// <summary>
    /// A missing, unreadable or malformed file leaves the list as it is, so tracking starts empty
    /// rather than failing. Polling only runs between Loaded and Closed.
    /// </summary>
    void InitializeAccountPresence()
    {
        try
        {
            if (File.Exists(PresencePath))
                accountClients.AddRange(JsonSerializer.Deserialize<System.Collections.Generic.List<AccountClientSession>>(File.ReadAllText(PresencePath)) ?? []);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        Loaded += (_, _) => { presenceTimer.Start(); RefreshAccountPresence(); };
        Closed += (_, _) => { presenceClosed = true; presenceTimer.Stop(); };
        presenceTimer.Tick += (_, _) => RefreshAccountPresence();
    }

    /// <summary>
    /// IO failures are logged, not thrown, so a failed save never interrupts a launch or refresh.
    /// The list in memory stays authoritative.
    /// </summary>
    void SaveAccountPresence()
    {
        try { SafeFiles.AtomicJson(PresencePath, accountClients); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CrashLog.Error("Account client tracking", e); }
    }

    /// <summary>
    /// The start time is stored in UTC ticks so a later refresh can tell this process from another
    /// one that reuses its pid. Any failure, such as reading StartTime of a process that has
    /// already exited, is logged and the client is simply not tracked.
    /// </summary>
    void TrackAccountClient(SavedAccount account, GameProfile game, GameBranch branch, Process process, string executable)
    {
        try
        {
            accountClients.Add(new(account.Id, game.Id, branch.Id, process.Id, process.StartTime.ToUniversalTime().Ticks, Path.GetFullPath(executable)));
            SaveAccountPresence();
            RefreshAccountPresence();
        }
        catch (Exception e) { CrashLog.Error("Account client tracking", e); }
    }

    /// <summary>
    /// async void because it is driven by the timer and Loaded. Persisted sessions and clients the
    /// library finds running are merged and read on the thread pool. Dead persisted ones are
    /// dropped and per-zone counts are updated. Excess JD clients are asked to close, and then each
    /// account's presence is updated.
    /// </summary>
    async void RefreshAccountPresence()
    {
        if (presenceBusy || presenceClosed) return;
        presenceBusy = true;
        try
        {
            // A snapshot, so the awaits below never see the list change under the enumeration.
            AccountClientSession[] snapshot = accountClients.ToArray();
            IEnumerable<AccountClientSession> requests = GameCatalog.Defaults.SelectMany(Library.RunningClientSessions);
            // Persisted sessions come first in the concatenation, so First() keeps the tracked
            // entry when the library reports the same (pid, ticks) pair.
            AccountClientSession[] all = snapshot.Concat(requests).GroupBy(s => (s.Pid, s.StartTicks)).Select(g => g.First()).ToArray();
            foreach ((int Pid, long StartTicks) retired in zoneReaders.Keys.Where(k => !all.Any(s => s.Pid == k.Pid && s.StartTicks == k.StartTicks)).ToArray())
            {
                zoneReaders.Remove(retired);
                zoneCloseRequested.Remove(retired);
            }
            var readers = all.Select(s =>
            {
                var key = (s.Pid, s.StartTicks);
                if (!zoneReaders.TryGetValue(key, out AccountClientSession? reader)) zoneReaders[key] = reader = s;
                return (Request: s, Reader: reader);
            }).ToArray();
            (AccountClientSession Session, AccountClientState State)[] results = await Task.Run(() =>
                readers.Select(s => (s.Request, s.Reader.Read() with { GameId = s.Request.GameId })).ToArray());
            if (presenceClosed) return;
            bool changed = false;
            foreach ((AccountClientSession Session, AccountClientState State) result in results)
                if (!result.State.Alive) changed |= accountClients.Remove(result.Session);
            if (changed) SaveAccountPresence();
            (AccountClientSession Session, AccountClientState State)[] jd = results.Where(r => r.Session.GameId == "jd-reborn").ToArray();
            Library.SetJdZoneCounts(JdZoneClientCounts.From(jd.Select(r => r.State)));
            // The limit is 7 clients per zone. Only the entries Excess returns are considered, so
            // clients in other zones are never touched.
            foreach ((AccountClientSession Session, AccountClientState State) extra in JdZoneClientCounts.Excess(jd, 7))
            {
                AccountClientSession session = extra.Session;
                (int Pid, long StartTicks) key = (session.Pid, session.StartTicks);
                // Only clients this launcher started and recorded are closed, and each one at most
                // once.
                if (!snapshot.Any(s => s.Pid == session.Pid && s.StartTicks == session.StartTicks) || zoneCloseRequested.Contains(key)) continue;
                try
                {
                    // The client is re-read just before acting, so one that went offline, exited
                    // or changed zone since the batch read is left alone.
                    AccountClientState current = await Task.Run(() => zoneReaders[key].Read());
                    if (!current.Alive || !current.Online || current.Zone != extra.State.Zone) continue;
                    using Process process = Process.GetProcessById(session.Pid);
                    // Guards against the pid now belonging to a different process.
                    if (process.StartTime.ToUniversalTime().Ticks != session.StartTicks) continue;
                    // CloseMainWindow only asks the window to close. If it returns false, nothing
                    // is recorded, so the next tick tries again.
                    if (process.CloseMainWindow())
                    {
                        zoneCloseRequested.Add(key);
                        Status.Text = $"JD Main: zone {extra.State.Zone} allows 7 clients. Requested the newest excess client to close. Other zones are unaffected.";
                    }
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { CrashLog.Error("JD zone limit", e); }
            }
            foreach (SavedAccount account in saved)
                account.UpdatePresence(results.Where(r => r.Session.AccountId == account.Id).Select(r => r.State));
            RefreshQuickAccounts();
        }
        catch (Exception e) { CrashLog.Error("Account presence refresh", e); }
        finally { presenceBusy = false; }
    }

    /// <summary>
    /// Checks once on load and then on every timer tick until the window closes.
    /// </summary>
    void InitializeLauncherUpdateDetection()
    {
        launcherUpdateTimer.Tick += async (_, _) => await CheckForSelfUpdate();
        Loaded += async (_, _) => { launcherUpdateTimer.Start(); await CheckForSelfUpdate(); };
        Closed += (_, _) => launcherUpdateTimer.Stop();
    }

    /// <summary>
    /// windowClosing rejects re-entrant close requests. Closing goes ahead if ApproveClose allows
    /// it and either a launcher handoff is under way or no maintenance, no game operation and no
    /// busy self-update check is active. Otherwise the close is cancelled, closeAfterWork is set,
    /// and the timers and tokens are stopped so the work can wind down. The finally block clears
    /// the flag only when the close was cancelled, so a later attempt can run again.
    /// </summary>
    void CloseAfterSafeStop(object? sender, CancelEventArgs e)
    {
        if (windowClosing) { e.Cancel = true; return; }
        windowClosing = true;
        try
        {
            if (!ApproveClose(e)) return;
            if (launcherHandoff || (!maintenanceReserved && gameOperation == null && (!checkingSelfUpdate || !busy))) return;
            e.Cancel = true;
            closeAfterWork = true;
            automaticTimer.Stop();
            automaticLifetime.Cancel();
            gameOperation?.Cancel();
            selfUpdateCancellation?.Cancel();
            Status.Text = "Finishing the current safe step before closing…";
        }
        finally { if (e.Cancel) windowClosing = false; }
    }

    /// <summary>
    /// pausedWork exposes the running work to PauseUpdate while the pause button is visible. Both
    /// are cleared in finally, so the button disappears even when the action throws or is
    /// cancelled.
    /// </summary>
    async Task<T> RunPausable<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
    {
        using PausableWork work = new();
        pausedWork = work;
        PauseTransfer.Visibility = Visibility.Visible;
        work.Changed += ShowWorkState;
        try { return await work.Run(action, ct); }
        finally
        {
            pausedWork = null;
            PauseTransfer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A restored transfer from an earlier session takes priority. Otherwise the button toggles
    /// between resume and pause, and does nothing when no pausable work is running.
    /// </summary>
    void PauseUpdate(object sender, RoutedEventArgs e)
    {
        if (ResumeRestoredTransfer()) return;
        if (pausedWork?.State == WorkState.Paused) { pausedWork.Resume(); return; }
        pausedWork?.Pause();
    }

    /// <summary>
    /// Runs once: the Tick handler is attached a single time, and the first check starts right away
    /// instead of waiting for the first interval.
    /// </summary>
    void StartAutomaticUpdates()
    {
        if (automaticStarted || automaticLifetime.IsCancellationRequested) return;
        automaticStarted = true;
        automaticTimer.Tick += async (_, _) => await AutomaticUpdates();
        automaticTimer.Start();
        _ = AutomaticUpdates();
    }

    /// <summary>
    /// Queued on the dispatcher, so it can be called from any thread and returns at once.
    /// </summary>
    public void CheckAfterManualPatch() => Dispatcher.BeginInvoke(new Action(async () => await AutomaticUpdates()));

    /// <summary>
    /// Skips the round while another operation, a self-update check or a previous round is running.
    /// The busy and cancellation checks are repeated around each await because they can change
    /// meanwhile, and returning early also drops targets already found ready in this round. Targets
    /// are enqueued together only after all of them were checked.
    /// </summary>
    async Task AutomaticUpdates()
    {
        if (busy || checkingSelfUpdate || automaticChecking || automaticLifetime.IsCancellationRequested) return;
        automaticChecking = true;
        try
        {
            List<AutomaticGameUpdate> ready = [];
            foreach (AutomaticGameUpdate target in Library.AutomaticTargets().ToArray())
            {
                if (busy || checkingSelfUpdate || automaticLifetime.IsCancellationRequested) return;
                // Blocked repairs, games running from that root and roots with LowSpecGfx enabled
                // are not updated automatically.
                if (Library.AutomaticRepairBlocked(target) || GameLibrary.IsRunning(target.Game, target.Root) || LowSpecGfx.Enabled(target.Root)) continue;
                try
                {
                    if (!await target.Available(automaticLifetime.Token)) continue;
                    NotifyGameUpdate(target);
                    if (busy || checkingSelfUpdate || automaticLifetime.IsCancellationRequested) return;
                    ready.Add(target);
                }
                catch (OperationCanceledException) when (automaticLifetime.IsCancellationRequested) { return; }
                catch (Exception e) { Report(target.Title + ": " + e.Message); }
            }
            foreach (AutomaticGameUpdate target in ready) EnqueueTarget(target, false, false);
            DrainDownloads();
        }
        catch (Exception e)
        {
            // Errors that arrive after shutdown began are not reported.
            if (!automaticLifetime.IsCancellationRequested) Report(e.Message);
        }
        finally { automaticChecking = false; }
    }

    /// <summary>
    /// The tick cycles through three images per game: index 0 uses the plain id, and indexes 1 and
    /// 2 use "id-2" and "id-3". The cycle pauses while the window is minimized.
    /// </summary>
    void InitializeBackgrounds()
    {
        Loaded += (_, _) => { SelectBackground(); backgroundTimer.Start(); };
        Closed += (_, _) => backgroundTimer.Stop();
        Library.Games.SelectionChanged += (_, _) => SelectBackground();
        backgroundTimer.Tick += (_, _) =>
        {
            if (WindowState == WindowState.Minimized || backgroundGame == null) return;
            backgroundIndex = (backgroundIndex + 1) % 3;
            FadeBackground(backgroundGame + (backgroundIndex == 0 ? "" : "-" + (backgroundIndex + 1)));
        };
    }

    /// <summary>
    /// Restarting the timer gives the newly selected game's first image a full interval before it
    /// rotates. Reselecting the same game does nothing.
    /// </summary>
    void SelectBackground()
    {
        string? id = Library.SelectedGame?.Id;
        if (id == null || id == backgroundGame) return;
        backgroundGame = id;
        backgroundIndex = 0;
        backgroundTimer.Stop();
        backgroundTimer.Start();
        FadeBackground(id, immediate: true);
    }

    /// <summary>
    /// Crossfade with two layers: the new image goes into NextFrameArtwork, BackdropFade goes from
    /// 0 to 1 over two seconds, and then the image is copied to FrameArtwork and the overlay is
    /// reset. Clearing the animation first lets the local Opacity value take effect. The swap is
    /// immediate when asked for, when there is no current image, or when system animations are off.
    /// Missing artwork changes nothing.
    /// </summary>
    void FadeBackground(string asset, bool immediate = false)
    {
        if (PlatformPresentation.Artwork(asset) is not System.Windows.Media.ImageSource next) return;
        BackdropFade.BeginAnimation(OpacityProperty, null);
        BackdropFade.Opacity = 0;
        NextFrameArtwork.ImageSource = next;
        if (immediate || FrameArtwork.ImageSource is null || !SystemParameters.ClientAreaAnimation)
        {
            FrameArtwork.ImageSource = next;
            return;
        }
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(2)) { EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } };
        fade.Completed += (_, _) => { FrameArtwork.ImageSource = next; BackdropFade.BeginAnimation(OpacityProperty, null); BackdropFade.Opacity = 0; };
        BackdropFade.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// The token is captured first, and branches are applied only if the active token is still the
    /// same after the call. This keeps a late reply for a previously selected account from
    /// overwriting the current list. Any failure leaves the list empty.
    /// </summary>
    async Task RefreshAccountBranches()
    {
        string? session = activeToken;
        Library.SetBranches([]);
        if (session == null) return;
        try
        {
            JsonElement response = await Call("branches", new { }, default, session);
            GameBranch[] branches = JsonSerializer.Deserialize<GameBranch[]>(response.GetProperty("branches")) ?? [];
            if (activeToken == session) Library.SetBranches(branches);
        }
        catch (Exception)
        {
            if (activeToken == session) Library.SetBranches([]);
        }
    }

    /// <summary>
    /// The live branch needs no authorization. For other branches, errors from the call reach the
    /// caller.
    /// </summary>
    public async Task AuthorizeBranch(GameProfile game, GameBranch branch)
    {
        if (branch.Id == "live") return;
        if (activeToken == null) throw new IOException("Select a tester account first.");
        await Call("branch_authorize", new { game = game.Id, branch = branch.Id }, default, activeToken);
    }

    void OpenCrashLogs(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell has something to open even before any crash
            // was logged.
            Directory.CreateDirectory(CrashLog.Folder);
            Process.Start(new ProcessStartInfo(CrashLog.Folder) { UseShellExecute = true });
        }
        catch (Exception ex) { Report(ex.Message); }
    }

    void SaveDownloadConnections(object sender, RoutedEventArgs e)
    {
        try
        {
            DownloadConnections.Save(ConnectionCount.SelectedIndex);
            Report(L.T("Download connections saved. Applies to the next download."));
        }
        catch (Exception) { Report(L.T("Could not save download connections.")); }
    }

    void SaveDownloadLimit(object sender, RoutedEventArgs e)
    {
        // NumberStyles.None rejects signs, separators and decimals. For example, "1,500" and "-5"
        // are refused, while "1500" is accepted. The allowed range is 0 to 1,000,000 KB/s.
        if (!long.TryParse(DownloadLimit.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long limit) || limit < 0 || limit > 1_000_000)
        {
            Report(L.T("Enter a whole number from 0 to 1000000 KB/s."));
            return;
        }
        try
        {
            DownloadThrottle.Save(limit);
            Report(L.T("Download speed limit saved. Applies to active downloads."));
        }
        catch (Exception) { Report(L.T("Could not save the download speed limit.")); }
    }

    /// <summary>
    /// The drawer is refilled every time it opens, so the lists show the current library and update
    /// targets. The first update target is selected only if there is one.
    /// </summary>
    void OpenDownloads(object sender, RoutedEventArgs e)
    {
        CloseNavigationPanels();
        TransferDetails.Visibility = Visibility.Collapsed;
        DownloadQueue.ItemsSource = downloadQueue;
        QueueInstallGames.ItemsSource = Library.GameProfiles;
        QueueInstallGames.SelectedIndex = 0;
        QueueGames.ItemsSource = Library.AutomaticTargets().ToArray();
        QueueGames.SelectedIndex = QueueGames.Items.Count > 0 ? 0 : -1;
        DownloadsDrawer.Visibility = Visibility.Visible;
    }

    void CloseDownloads(object sender, RoutedEventArgs e) => DownloadsDrawer.Visibility = Visibility.Collapsed;

    void QueueFullClient(object sender, RoutedEventArgs e) => QueueInstallation(false);

    /// <summary>
    /// true selects installing from a local archive, while QueueFullClient passes false.
    /// </summary>
    void QueueLocalArchive(object sender, RoutedEventArgs e) => QueueInstallation(true);
}
