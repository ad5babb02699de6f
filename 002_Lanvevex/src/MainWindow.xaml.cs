/*
 * Runs the launcher window's download queue, its notification centre and its launch bookkeeping.
 * Install, update and verify requests become QueuedTransfer entries in downloadQueue, and
 * DrainDownloads runs them one at a time while busy, launchingGame, closeAfterWork and
 * automaticLifetime allow it. Notices reach the Message Centre through AddNotice, which also shows
 * a toast and a tray balloon. Watching the Status text, the notice timer's calls to PollNotices
 * and launcher update checks all feed AddNotice. Cancelling automaticLifetime when the window
 * closes stops both the drain loop and polling.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Lanvevex;

public partial class MainWindow
{
    /// <summary>
    /// With local set, the user picks a .rar or .zip client archive before the folder, and
    /// cancelling either dialog queues nothing. Otherwise the game needs a catalogue archive
    /// source, and the archive passed on stays null.
    /// </summary>
    void QueueInstallation(bool local)
    {
        if (QueueInstallGames.SelectedItem is not GameProfile game) return;
        if (!local && string.IsNullOrWhiteSpace(GameCatalog.ArchiveSource(game)))
        {
            Report("Full client download is not available for this game yet."); return;
        }
        string? archive = null;
        if (local) { var picker = new OpenFileDialog { Title = L.T("Select a full client archive"), Filter = L.T("Client archives") + "|*.rar;*.zip" }; if (picker.ShowDialog() != true) return; archive = picker.FileName; }
        var dialog = new OpenFolderDialog { Title = L.T("Choose an empty installation folder") };
        if (dialog.ShowDialog() != true) return;
        EnqueueInstallation(game, dialog.FolderName, archive);
    }
    void AddQueuedUpdate(object sender, RoutedEventArgs e) { if (QueueGames.SelectedItem is AutomaticGameUpdate target) EnqueueTarget(target); }
    void AddQueuedVerification(object sender, RoutedEventArgs e) { if (QueueGames.SelectedItem is AutomaticGameUpdate target) EnqueueTarget(target, true); }
    /// <summary>
    /// The queue key adds "|verify" or "|update" to the target key, so one target can have an
    /// update and a verify queued side by side. A second request of the same kind is dropped while
    /// the first is Queued, Running or Paused. Saved keeps what is needed to rebuild the entry, and
    /// start=false only adds it without draining.
    /// </summary>
    void EnqueueTarget(AutomaticGameUpdate target, bool verify = false, bool start = true)
    { string key = target.Key + (verify ? "|verify" : "|update"); if (downloadQueue.Any(q => q.Key == key && q.State is "Queued" or "Running" or "Paused")) return; downloadQueue.Add(new QueuedTransfer(key, target.Title, L.T(verify ? "Verify & repair client" : "Update"), () => Library.RunAutomatic(target, verify)) { Saved = new SavedTransfer(target.Game.Id, null, null, target, verify) }); if (start) DrainDownloads(); }
    /// <summary>
    /// drainingQueue keeps a second caller from starting a parallel loop, so transfers always run
    /// one after another in list order. The loop re-checks the blocking flags before each item and
    /// stops as soon as one is set, leaving the remaining items Queued.
    /// </summary>
    async Task DrainDownloads()
    {
        if (drainingQueue || busy || launchingGame || closeAfterWork || automaticLifetime.IsCancellationRequested) return;
        drainingQueue = true;
        try { while (!busy && !launchingGame && !closeAfterWork && !automaticLifetime.IsCancellationRequested && downloadQueue.FirstOrDefault(q => q.State == "Queued") is { } item)
        {
            // Completed is written only if State still reads Running once Run returns, so a state
            // set while the run was going is kept. A thrown error marks just that item Failed, and
            // the loop moves on to the next Queued one.
            restoredTransfer = null; activeQueued = item; item.Status = "Running";
            try { await item.Run(); if (item.State == "Running") item.Status = "Completed"; }
            catch (Exception error) { item.Status = "Failed"; SetTransferResult(TransferStage.Failed, error.Message); }
            finally { activeQueued = null; }
        } }
        finally { drainingQueue = false; }
    }
    /// <summary>
    /// The running item is paused through PauseUpdate, not by changing its status here. A waiting
    /// item toggles between Queued and Paused, and resuming restarts the drain in case the loop has
    /// already stopped.
    /// </summary>
    void QueuePauseResume(object sender, RoutedEventArgs e)
    { if (DownloadQueue.SelectedItem is not QueuedTransfer item) return; if (item == activeQueued) { PauseUpdate(sender, e); return; } if (item.State == "Queued") item.Status = "Paused"; else if (item.State == "Paused") { item.Status = "Queued"; _ = DrainDownloads(); } RefreshQueueButtons(); }
    /// <summary>
    /// Waiting items stay in the list as Cancelled so they can be retried. Any other item that is
    /// not running is removed outright.
    /// </summary>
    void QueueCancel(object sender, RoutedEventArgs e)
    { if (DownloadQueue.SelectedItem is not QueuedTransfer item) return; if (item == activeQueued) { CancelGameOperation(sender, e); return; } if (item.State is "Queued" or "Paused") item.Status = "Cancelled"; else downloadQueue.Remove(item); }
    void QueueRetry(object sender, RoutedEventArgs e) { if (DownloadQueue.SelectedItem is QueuedTransfer item && item.State is "Failed" or "Cancelled") { item.Status = "Queued"; _ = DrainDownloads(); } }
    void QueueUp(object sender, RoutedEventArgs e) => MoveQueued(-1);
    void QueueDown(object sender, RoutedEventArgs e) => MoveQueued(1);
    /// <summary>
    /// Neither the running item nor its slot can be moved. For example, the top item (index 0)
    /// moved up gets target -1 and stays where it is.
    /// </summary>
    void MoveQueued(int delta)
    { if (DownloadQueue.SelectedItem is not QueuedTransfer item || item == activeQueued) return; int index = downloadQueue.IndexOf(item), target = index + delta; if (target >= 0 && target < downloadQueue.Count && downloadQueue[target] != activeQueued) downloadQueue.Move(index, target); }
    /// <summary>
    /// The finished items are copied to an array first so the collection is not changed while it is
    /// being enumerated.
    /// </summary>
    void ClearQueueHistory(object sender, RoutedEventArgs e) { foreach (var item in downloadQueue.Where(q => q.State is "Completed" or "Cancelled" or "Failed").ToArray()) downloadQueue.Remove(item); }

    /// <summary>
    /// The exception message is used as a translation key, then shown both in the status line and
    /// in a warning box.
    /// </summary>
    public void ReportInstallationFolderError(Exception error)
    {
        string text = L.T(error.Message);
        Report(text);
        MessageBox.Show(this, text, L.T("Installation path"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    public bool LaunchInProgress => launchingGame;
    /// <summary>
    /// A launch is blocked while another launch or a close-after-work is pending. While busy it is
    /// allowed only if the busy work is a game transfer for a different game, so a game whose
    /// transfer is running cannot be started.
    /// </summary>
    public bool CanLaunchGame(GameProfile game) => game is not null && !launchingGame && !closeAfterWork && (!busy || gameOperation is not null && transferGame is not null && transferGame.Id != game.Id);
    /// <summary>
    /// Only the first line is translated; everything from the first newline on is appended
    /// unchanged. "X is available.\nC:\Games" gives T("X is available.") + "\nC:\Games", so an
    /// install path is never passed through translation.
    /// </summary>
    static string LocalizedNoticeDetail(string detail) { int split = detail.IndexOf('\n'); return split < 0 ? L.T(detail) : L.T(detail[..split]) + detail[split..]; }
    void InitializeMessages()
    {
        InitializeLauncherUpdateDetection();
        // On a language change an open Message Centre is rebuilt, and an open toast is closed and
        // reopened.
        L.Changed += () => { if (messagePopup?.IsOpen == true) messagePopup.Child = BuildMessages(); if (noticeToast?.IsOpen == true) { noticeToast.IsOpen = false; noticeToast.IsOpen = true; } };
        Closed += (_,_) => noticeTimer.Stop();
        // Each new status text is recorded once: outside English the rendered translation that L's
        // watch sets after the source text is skipped, and a text already present as a notice
        // detail is skipped. Activity keeps the newest 300 entries: inserting at 0 and
        // removing index 300 drops the oldest.
        var descriptor=DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty,typeof(TextBlock)); descriptor.AddValueChanged(Status,(_,_)=>{if(L.Code!="en-US"&&L.Translate(Status.Text)==Status.Text)return; string text=Status.Text; if(!messages.Any(n=>n.Detail==text)){AddNotice("activity:"+text,"LANVEVEX Launcher",text); activity.Insert(0,(DateTime.Now,L.T(text))); if(activity.Count>300)activity.RemoveAt(300);}});
        // The toast timer is started only in AddNotice, after a toast has been created, so
        // noticeToast is set whenever it ticks.
        toastTimer.Tick+=(_,_)=>noticeToast!.IsOpen=false; noticeTimer.Tick+=async(_,_)=>await PollNotices();
        // Notices are polled once right after loading, without waiting for the first timer tick.
        Loaded+=async(_,_)=>{await noticeController.InitializeAsync(); noticeTimer.Start(); await PollNotices();};
        // Cancelling automaticLifetime here ends the drain loop and polling before the tray icon
        // and notice controller are released.
        Closed += async (_, _) => { automaticLifetime.Cancel(); tray?.Dispose(); await noticeController.CloseAsync().AsTask(); };
    }
    /// <summary>
    /// Shared dark frame for both the toast and the Message Centre popup.
    /// </summary>
    Border NoticePanel(UIElement content) => new() { Background = new SolidColorBrush(Color.FromRgb(23,26,33)), BorderBrush = new SolidColorBrush(Color.FromRgb(65,72,86)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(6), Padding=new Thickness(16), Child=content };
    /// <summary>
    /// Both popups hang below the message bell, shifted 370 px to the left, and close on an outside
    /// click because StaysOpen is false.
    /// </summary>
    Popup Anchored(UIElement content) => new() { PlacementTarget=MessageBell, Placement=PlacementMode.Bottom, HorizontalOffset=-370, VerticalOffset=10, StaysOpen=false, AllowsTransparency=true, PopupAnimation=PopupAnimation.Fade, Child=content };
    /// <summary>
    /// The key includes the version, so each launcher version is announced at most once per
    /// session.
    /// </summary>
    public void NotifyLauncherUpdate(string version)=>AddNotice("launcher:"+version,"LANVEVEX Launcher update available","Version "+version,"Update now",()=>CheckForSelfUpdateCore(true));
    void AddNotice(string key,string title,string detail,string? label=null, Action? action=null)
    {
        // The key goes into notified only when notifications are enabled. A notice dropped while
        // they are off can therefore still appear after they are turned back on.
        if(!noticePreferences.Enabled || !notified.Add(key)) return;
        // Newest notices come first, and the list is capped at 200 by dropping the last (oldest)
        // one.
        Notice notice=new(key,title,detail,DateTime.Now,label,action); messages.Insert(0,notice); if(messages.Count>200)messages.RemoveAt(messages.Count-1);
        MessageBell.ToolTip="Message Centre — new notifications"; MessageBell.Background=new SolidColorBrush(Color.FromArgb(90,220,35,60));
        if(messagePopup?.IsOpen == true)messagePopup.Child=BuildMessages();
        else if(IsVisible && IsLoaded) {
            // A new toast replaces any open one, and the timer restarts so the full delay counts
            // from this notice.
            noticeToast?.IsOpen = false; var button=new Button{Content=new TextBlock {Text = L.T(title) + "\n" + LocalizedNoticeDetail(detail), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White}, Width=350, Background=Brushes.Transparent}; button.Click+=(_,_)=>ShowMessages(); noticeToast=Anchored(NoticePanel(button)); noticeToast.IsOpen=true; toastTimer.Stop(); toastTimer.Start();
        }
        // The balloon text is clipped to 240 characters plus an ellipsis. A 300-character detail
        // therefore shows its first 240 characters followed by "…".
        if(noticePreferences.WindowsAllowed(key) && IsLoaded && !TrayActionsBlocked) { string text = LocalizedNoticeDetail(detail); tray?.ShowBalloonTip(7000, L.T(title), text.Length > 240 ? text[..240] + "…" : text, System.Windows.Forms.ToolTipIcon.Info); }
    }
    /// <summary>
    /// Replaces the red "new" tint set by AddNotice with a green tint and an unread count, or
    /// clears it when everything is read.
    /// </summary>
    void RefreshUnread(){int unread=messages.Count(n=>!n.Read);MessageBell.ToolTip=unread>0?$"Message Centre ({unread} unread)":"Message Centre";MessageBell.Background=unread>0?new SolidColorBrush(Color.FromArgb(80,45,190,110)):Brushes.Transparent;}
    /// <summary>
    /// The popup is rebuilt even while closed, so its next showing reflects the read state.
    /// </summary>
    void MarkRead(Notice notice){notice.Read=true;RefreshUnread();if(messagePopup is not null)messagePopup.Child=BuildMessages();}
    /// <summary>
    /// Builds the whole popup from scratch each time; every click that changes what is shown
    /// assigns a fresh result to messagePopup.Child.
    /// </summary>
    Border BuildMessages()
    {
        var panel=new StackPanel{Width=430}; panel.Children.Add(new TextBlock{Text=L.T(showActivity?"Activity history":"Message Centre"), FontSize=22, Foreground=Brushes.White, Margin=new Thickness(0,0,0,12)});
        // Choosing a filter always leaves the activity view. The current filter is highlighted
        // only while notices, not activity, are shown.
        var filters=new WrapPanel(); foreach(string category in new[]{"All","Games","Account","System"}) { var filter=new Button{Content=L.T(category), Margin=new Thickness(0,0,5,8), Background=messageFilter==category&&!showActivity?Brushes.DarkSlateGray:Brushes.Transparent}; filter.Click+=(_,_)=>{messageFilter=category;showActivity=false;messagePopup!.Child=BuildMessages();}; filters.Children.Add(filter); } panel.Children.Add(filters);
        // Activity rows show only the hour and minute; notices show their full date and time.
        var contents=new StackPanel(); if(showActivity)foreach(var item in activity)contents.Children.Add(new TextBlock{Text=item.Date.ToString("HH:mm")+"  "+item.Event,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightSlateGray,Margin=new Thickness(0,6,0,6)});
        else { var shown=messages.Where(n=>messageFilter=="All"||n.Category==messageFilter).ToArray(); if(shown.Length==0)contents.Children.Add(new TextBlock{Text=L.T("No notifications yet."),Foreground=Brushes.LightGray}); foreach(var notice in shown){var stack=new StackPanel{Margin=new Thickness(0,8,0,14)}; var title=new Button{Content=new TextBlock{Text="● "+L.T(notice.Title),TextWrapping=TextWrapping.Wrap,Foreground=notice.Read?Brushes.Gray:Brushes.MediumSpringGreen,FontWeight=notice.Read?FontWeights.Normal:FontWeights.SemiBold},HorizontalContentAlignment=HorizontalAlignment.Left,Background=Brushes.Transparent,Padding=new Thickness(0),ToolTip=L.T("Mark as read")}; title.Click+=(_,_)=>MarkRead(notice); stack.Children.Add(title); stack.Children.Add(new TextBlock{Text=notice.Date.ToString("g"),FontSize=11,Foreground=Brushes.LightSlateGray}); stack.Children.Add(new TextBlock{Text=LocalizedNoticeDetail(notice.Detail),TextWrapping=TextWrapping.Wrap,Foreground=notice.Read?Brushes.SlateGray:Brushes.LightGray,Margin=new Thickness(0,5,0,4)}); if(notice.Action!=null){var action=new Button{Content=L.T(notice.ActionLabel??"Open"),HorizontalAlignment=HorizontalAlignment.Left,Padding=new Thickness(14,7,14,7)};action.Click+=(_,_)=>{MarkRead(notice);messagePopup!.IsOpen=false;notice.Action();};stack.Children.Add(action);} contents.Children.Add(stack);} }
        panel.Children.Add(new ScrollViewer{Content=contents,MaxHeight=410,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        // "Mark all as read" marks every notice, not only the ones the current filter shows.
        var actions=new WrapPanel(); var readAll=new Button{Content=L.T("Mark all as read")}; readAll.Click+=(_,_)=>{foreach(var notice in messages)notice.Read=true;RefreshUnread();messagePopup!.Child=BuildMessages();}; actions.Children.Add(readAll); var switcher=new Button{Content=L.T(showActivity?"Message Centre":"Activity history")}; switcher.Click+=(_,_)=>{showActivity=!showActivity;messagePopup!.Child=BuildMessages();}; actions.Children.Add(switcher); var settingsButton=new Button{Content=L.T("Notification settings")}; settingsButton.Click+=ShowNotificationSettings; actions.Children.Add(settingsButton); panel.Children.Add(actions);
        return NoticePanel(panel);
    }
    /// <summary>
    /// Acts as a toggle: a second click closes the open Message Centre. Opening it closes the toast
    /// and the navigation panels and resets the bell tint.
    /// </summary>
    void ShowMessages(){if(noticeToast!=null)noticeToast.IsOpen=false;if(messagePopup?.IsOpen==true){messagePopup.IsOpen=false;return;}CloseNavigationPanels();messagePopup=Anchored(BuildMessages());messagePopup.IsOpen=true;RefreshUnread();}
    async Task PollNotices()
    {
        // pollingNotices keeps timer ticks from overlapping a poll that is still running, and the
        // finally clears it on every exit path, including the early return.
        if(pollingNotices || automaticLifetime.IsCancellationRequested)return; pollingNotices=true;
        // Each target gets its own 30-second limit, which is also cut short by window closing. A
        // failing or timed-out target is skipped so the rest are still checked.
        try { foreach(var target in Library.AutomaticTargets().ToArray()){ if(automaticLifetime.IsCancellationRequested)return; using var timeout=CancellationTokenSource.CreateLinkedTokenSource(automaticLifetime.Token); timeout.CancelAfter(TimeSpan.FromSeconds(30)); try{ if(await target.Available(timeout.Token))NotifyGameUpdate(target); } catch(Exception){} }
            // The forced client version check is skipped while a transfer or other work has the
            // window busy.
            if (!automaticLifetime.IsCancellationRequested && !busy) await Library.ForceClientVersionCheck(); } catch (Exception) { } finally { pollingNotices=false; }
    }
    /// <summary>
    /// The key includes RevisionKey, so the same revision notifies once per session while a newer
    /// one notifies again. "Update now" refuses while the client is running or Low spec gfx is
    /// enabled, and otherwise queues the update.
    /// </summary>
    void NotifyGameUpdate(AutomaticGameUpdate target)=>AddNotice("game:"+target.Key+":"+target.RevisionKey,target.Game.Name+" update available",target.Title+" v"+target.LatestVersion+" is available.\n"+target.Root,"Update now",()=>{if(GameLibrary.IsRunning(target.Game,target.Root)){Report("Close "+target.Title+" before updating this client.");return;} if(LowSpecGfx.Enabled(target.Root)){Report("Disable Low spec gfx.pck before updating "+target.Title+".");return;} EnqueueTarget(target);});
    async Task RecordEnterGame(GameProfile game,string root,string language,string session)
    {
        try {
        // The 5-second limit starts counting here, so time spent building the metrics also reduces
        // the time left for the call.
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));
            int count=Library.RunningClients(game);
            // Metrics are built off the UI thread, and any failure of the whole report is ignored
            // so launching is not affected.
            object metrics=await Task.Run(() => LaunchMetrics.Create(folder, game, root, language, count));
            await Call("launch_event",metrics,timeout.Token,session);
        } catch (Exception) { }
    }
    void ShowNotificationSettings(object sender,RoutedEventArgs e)
    {
        if(messagePopup!=null)messagePopup.IsOpen=false;
        var dialog=new Window{Owner=this,Title="Notification settings",Width=440,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=new SolidColorBrush(Color.FromRgb(23,26,33)),Foreground=Brushes.White};
        // Check adds each box to the panel as it is created, so the order of the calls sets the
        // layout: the enable box comes before the tray heading and the three tray options.
        var panel=new StackPanel{Margin=new Thickness(24)}; var enabled=Check("Enable notifications",noticePreferences.Enabled); panel.Children.Add(new TextBlock{Text="Announce through Windows / tray",Foreground=Brushes.LightGray,Margin=new Thickness(0,16,0,6)}); CheckBox launcher=Check("Launcher updates",noticePreferences.LauncherWindows),games=Check("Game client updates",noticePreferences.GameWindows),messages=Check("Launcher and account messages",noticePreferences.MessageWindows); panel.Children.Add(new TextBlock{Text="Turning off Windows announcements keeps that type in the Message Centre. Disabling notifications stops all new alerts; updates still work.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightGray,Margin=new Thickness(0,12,0,12)});
        // Local preferences change only after the controller accepts them; a failed save keeps the
        // dialog open with the error. GlobalNotices is carried over unchanged.
        var save=new Button{Content="Save",HorizontalAlignment=HorizontalAlignment.Right}; save.Click+=async(_,_)=>{var preferences=new NotificationPreferences{Enabled=enabled.IsChecked==true,LauncherWindows=launcher.IsChecked==true,GameWindows=games.IsChecked==true,MessageWindows=messages.IsChecked==true,GlobalNotices=noticePreferences.GlobalNotices}; try{await noticeController.UpdatePreferencesAsync(preferences); noticePreferences=preferences; dialog.Close();}catch(Exception x){MessageBox.Show(dialog,x.Message,"Cannot save notification settings");}}; panel.Children.Add(save); dialog.Content=panel;L.Attach(dialog);dialog.ShowDialog();
        // Local helper that adds the new box to the enclosing panel as a side effect.
        CheckBox Check(string text,bool? value){var box=new CheckBox{Content=text,IsChecked=value,Foreground=Brushes.White};panel.Children.Add(box);return box;}
    }

    /// <summary>
    /// A session lock or log-off revokes the PIN unlock. The change is posted to the dispatcher
    /// because this event can be raised off the UI thread.
    /// </summary>
    void OnWindowsSessionSwitch(object sender,Microsoft.Win32.SessionSwitchEventArgs e) { if(e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionLogoff) Dispatcher.BeginInvoke(() => pinUnlocked=false); }
    /// <summary>
    /// Only clears the unlock flag; the account access and Play checks that read pinUnlocked will
    /// ask for the PIN again.
    /// </summary>
    void LockLauncher(object sender, RoutedEventArgs e) { pinUnlocked=false; Status.Text=L.T("Launcher locked. PIN is required for account access and Play."); }
}
