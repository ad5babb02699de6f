/*
 * Runs the notification-area icon and decides whether a window close may proceed. The icon is
 * created on `Loaded` and disposed on `Closed`, and its handlers check `TrayActionsBlocked` so
 * they stay inert while the window is shutting down. The context menu is rebuilt on each right
 * click, so labels, the account name and enabled states reflect the moment of the click.
 * `ApproveClose` handles three outcomes: a tray Quit closes without asking, the minimize-to-tray
 * setting hides the window, and otherwise a confirmation dialog is shown. The setting is persisted
 * as "1" or "0" in a small text file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace Lanvevex;

public partial class MainWindow
{
    bool TrayActionsBlocked => windowClosing || windowClosed || closeAfterWork || launcherHandoff || Dispatcher.HasShutdownStarted;
    /// <summary>
    /// The file lives one directory above the crash-log folder.
    /// </summary>
    static string TrayPreference => Path.Combine(CrashLog.Folder, "..", "tray.txt");
    void InitializeTray()
    {
        // Any read error leaves the setting unchecked. `trayInitialized` is set only afterwards,
        // so `SaveTrayPreference` ignores checkbox changes made while loading.
        try { MinimizeTraySetting.IsChecked = File.Exists(TrayPreference) && File.ReadAllText(TrayPreference) == "1"; } catch { }
        trayInitialized = true;
        // The icon is extracted from the running executable. A right click builds a fresh menu and
        // assigns it before showing it at the cursor.
        Loaded += (_, _) => { tray = new WinForms.NotifyIcon { Text = "LANVEVEX Launcher", Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!), Visible = true }; tray.BalloonTipClicked += (_, _) => { if (!TrayActionsBlocked) { RestoreFromTray(); ShowMessages(); } }; tray.DoubleClick += (_, _) => RestoreFromTray(); tray.MouseClick += (_, e) => { if (!TrayActionsBlocked && e.Button == WinForms.MouseButtons.Right) { var menu = TrayMenu(); tray.ContextMenuStrip = menu; menu.Show(WinForms.Cursor.Position); } }; };
        // `windowClosed` is set before disposal, so tray callbacks arriving afterwards are
        // blocked.
        Closed += (_, _) => { windowClosed = true; tray?.Dispose(); };
        DownloadQueue.SelectionChanged += (_, _) => RefreshQueueButtons();
    }
    void RestoreFromTray() { if (TrayActionsBlocked) return; Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); }
    void SaveTrayPreference(object sender, RoutedEventArgs e)
    {
        if (!trayInitialized) return;
        try { Directory.CreateDirectory(Path.GetDirectoryName(TrayPreference)!); File.WriteAllText(TrayPreference, MinimizeTraySetting.IsChecked == true ? "1" : "0"); } catch (Exception exception) { Report(exception.Message); }
    }
    WinForms.ContextMenuStrip TrayMenu()
    {
        // The previous menu strip is disposed before a replacement is built, so only one exists
        // per icon.
        tray?.ContextMenuStrip?.Dispose();
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(new WinForms.ToolStripMenuItem(ActiveAccount == null ? L.T("No account selected") : string.Format(L.T("Hello, {0}"), ActiveAccount.Name)) { Enabled = false });
        var account = new WinForms.ToolStripMenuItem(L.T("Account")); menu.Items.Add(account);
        AddTrayItem(account.DropDownItems, "Account", () => { RestoreFromTray(); ShowAccounts(); });
        // Add Account is disabled while an operation is busy, and each Play entry is enabled
        // according to `CanLaunchGame`.
        AddTrayItem(account.DropDownItems, "Add Account", () => { RestoreFromTray(); ShowAccounts(); AddAccount(this, new RoutedEventArgs()); }, !busy);
        AddTrayItem(account.DropDownItems, "Switch Account", () => { RestoreFromTray(); ShowAccounts(); });
        var play = new WinForms.ToolStripMenuItem(L.T("Play")); menu.Items.Add(play);
        foreach (var game in Library.InstalledGames()) AddTrayItem(play.DropDownItems, game.Name, () => { RestoreFromTray(); Library.SelectForOperation(game); LaunchGame(); }, CanLaunchGame(game));
        if (play.DropDownItems.Count == 0) play.DropDownItems.Add(new WinForms.ToolStripMenuItem(L.T("No installed games")) { Enabled = false });
        AddTrayItem(menu.Items, "Message Centre", () => { RestoreFromTray(); ShowMessages(); });
        AddTrayItem(menu.Items, "Open Settings", () => { RestoreFromTray(); ShowLauncherSettings(); });
        AddTrayItem(menu.Items, "Open Launcher", RestoreFromTray);
        // `Close` raises `Closing` synchronously, so `ApproveClose` sees `quitRequested` as true.
        // The `finally` resets the flag when the close is cancelled or throws.
        AddTrayItem(menu.Items, "Quit", () => { quitRequested = true; try { Close(); } finally { quitRequested = false; } });
        return menu;
    }
    bool ApproveClose(System.ComponentModel.CancelEventArgs e)
    {
        // The tray Quit path skips both the dialog and hiding to the tray.
        if (quitRequested) { PreserveQueueOnExit(); foreach (var pending in downloadQueue.Where(q => q.State is "Queued" or "Paused")) pending.Status = "Cancelled"; closeApproved = true; return true; }
        // Closes before loading, during a handoff, after approval, or when closing after work
        // finishes are allowed without asking.
        if (!IsLoaded || launcherHandoff || closeApproved || closeAfterWork) return true;
        // With minimize-to-tray on and an icon present, the close is cancelled and the window is
        // hidden.
        if (!quitRequested && MinimizeTraySetting.IsChecked == true && tray is not null) { e.Cancel = true; Hide(); return false; }
        var working = busy || downloadQueue.Any(q => q.State is "Queued" or "Paused");
        var dialog = new Window { Owner = this, Title = "Close launcher?", Width = 470, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = Brushes.Black, Foreground = Brushes.White };
        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(new TextBlock { Text = L.T("Are you sure you want to quit the application?") + (working ? "\n\n" + L.T("Closing will cancel downloads, updates and installations. Completed download data is kept for resume.") : ""), TextWrapping = TextWrapping.Wrap });
        var remember = new CheckBox { Content = "Minimize to tray", Foreground = Brushes.White, Margin = new Thickness(0, 18, 0, 18) };
        stack.Children.Add(remember); var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var no = new Button { Content = "No", IsCancel = true }; var yes = new Button { Content = "Yes", IsDefault = true }; yes.Click += (_, _) => dialog.DialogResult = true;
        buttons.Children.Add(no); buttons.Children.Add(yes); stack.Children.Add(buttons); dialog.Content = stack; L.Attach(dialog);
        // No, Escape or closing the dialog cancels the close.
        if (dialog.ShowDialog() != true) { e.Cancel = true; return false; }
        // Ticking the box turns the setting on and hides the window instead of quitting.
        if (remember.IsChecked == true && tray is not null) { MinimizeTraySetting.IsChecked = true; e.Cancel = true; Hide(); return false; }
        // `PreserveQueueOnExit` runs before Queued and Paused entries are marked Cancelled, so it
        // sees them still pending.
        PreserveQueueOnExit(); foreach (var pending in downloadQueue.Where(q => q.State is "Queued" or "Paused")) pending.Status = "Cancelled";
        closeApproved = true; return true;
    }
    void RefreshQueueButtons()
    {
        // With nothing selected, both queue buttons are disabled.
        if (DownloadQueue.SelectedItem is not QueuedTransfer selected) { QueueRemoveButton.IsEnabled = QueuePauseButton.IsEnabled = false; return; }
        // The active entry can be paused only while `pausedWork` exists. Other entries can be
        // paused only while Queued or Paused.
        QueuePauseButton.IsEnabled = selected.State is "Queued" or "Paused" || (selected == activeQueued && pausedWork is not null);
        QueuePauseButton.Content = selected.State == "Paused" || (selected == activeQueued && pausedWork?.State == WorkState.Paused) ? "▶" : "⏸";
        QueueRemoveButton.IsEnabled = true;
        // Finished entries (Completed, Cancelled, Failed) show a delete glyph; unfinished ones
        // show ×.
        QueueRemoveButton.Content = selected.State is "Completed" or "Cancelled" or "Failed" ? "🗑" : "×";
    }
}
