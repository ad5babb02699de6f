/*
 * Manages the launcher PIN, a download queue that survives restarts, recovery of cached downloads
 * from a chosen folder, and the quick account and language pickers. The PIN is stored as a JSON
 * record in Credentials. RequirePin guards sensitive actions: a named mutex lets only one launcher
 * process prompt at a time, a retry lockout is honoured, and the updated record is written back
 * after every attempt. The queue is written by SaveQueue whenever the collection or any item
 * changes, but only after InitializeQueueStorage sets queueStorageReady and until
 * PreserveQueueOnExit freezes it. EnqueueInstallation is the shared entry point for new, restored
 * and recovered installs.
 */
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;

namespace Lanvevex;

public partial class MainWindow
{
    /// <summary>
    /// Shows a modal dialog owned by this window. It returns the typed PIN only when Continue
    /// passes validation, and null when the dialog is cancelled or closed. With confirm set, a
    /// second box is shown and both entries must match.
    /// </summary>
    private string AskPin(string title, bool confirm = false)
    {
        StackPanel stack = new() { Margin = new Thickness(24) }; Window dialog = new() { Owner = this, Title = L.T(title), Width = 380, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.Black, Foreground = Brushes.White, Content = stack };
        stack.Children.Add(new TextBlock { Text = L.T(title), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        PasswordBox entry = new() { MaxLength = 4, FontSize = 24, Padding = new Thickness(8) }; stack.Children.Add(entry);
        PasswordBox repeat = new() { MaxLength = 4, FontSize = 24, Padding = new Thickness(8), Margin = new Thickness(0, 10, 0, 0) };
        if (confirm) { stack.Children.Add(new TextBlock { Text = L.T("Confirm PIN"), Margin = new Thickness(0, 12, 0, 0) }); stack.Children.Add(repeat); }
        TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) }; stack.Children.Add(error);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        Button ok = new() { Content = L.T("Continue"), IsDefault = true }, cancel = new() { Content = L.T("Cancel"), IsCancel = true };
        // DialogResult is set only on valid input, so an invalid entry shows the error text and
        // leaves the dialog open.
        ok.Click += (_, _) => { if (!AccountPin.Valid(entry.Password)) error.Text = L.T("Enter exactly four digits."); else if (confirm && entry.Password != repeat.Password) error.Text = L.T("PINs do not match."); else { dialog.DialogResult = true; } };
        buttons.Children.Add(ok); buttons.Children.Add(cancel); stack.Children.Add(buttons); dialog.Loaded += (_, _) => entry.Focus();
        // The password is read before both boxes are cleared, so the digits do not stay in the
        // controls after the dialog closes.
        string? value = dialog.ShowDialog() == true ? entry.Password : null; entry.Clear(); repeat.Clear(); return value;
    }

    /// <summary>
    /// Returns true at once when the PIN was already accepted this session or no PIN record exists.
    /// Any exception, including a record that fails to deserialize, locks access with a status
    /// message.
    /// </summary>
    private bool RequirePin()
    {
        if (pinUnlocked) return true;
        try
        {
            using Mutex gate = new(false, @"Local\LANVEVEX.Launcher.AccountPin");
            bool acquired = false;
            try
            {
                // WaitOne(0) does not block, so a second launcher that is already prompting makes
                // this call fail at once. An abandoned mutex still grants ownership, so it counts
                // as acquired and is released in the finally block.
                try { acquired = gate.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) { Status.Text = L.T("Finish the PIN prompt in the other launcher first."); return false; }
                string? serialized = Credentials.Get(LauncherPinTarget);
                // No stored record means no PIN is set, so access is allowed.
                if (serialized is null) return true;
                PinRecord record = System.Text.Json.JsonSerializer.Deserialize<PinRecord>(serialized) ?? throw new InvalidOperationException();
                // While RetryAt is in the future, the prompt is not shown at all.
                if (record.RetryAt > DateTimeOffset.UtcNow) { Status.Text = L.T("Too many PIN attempts. Try again later."); return false; }
                string? entered = AskPin("Enter launcher PIN");
                if (entered is null) return false;
                (bool ok, PinRecord updated) = AccountPin.Check(record, entered, DateTimeOffset.UtcNow);
                // The record is saved after every check, right or wrong, so any RetryAt that Check
                // sets is seen by the next call, even from another launcher process.
                Credentials.Save(LauncherPinTarget, System.Text.Json.JsonSerializer.Serialize(updated));
                pinUnlocked = ok;
                if (!ok) Status.Text = L.T("Incorrect PIN. Access remains locked.");
                return ok;
            }
            finally { if (acquired) gate.ReleaseMutex(); }
        }
        catch { Status.Text = L.T("PIN protection could not be checked. Access remains locked."); return false; }
    }

    /// <summary>
    /// Clearing pinUnlocked first means an existing PIN must be typed again before it can be
    /// replaced. When no PIN exists, RequirePin passes and only the confirmed new PIN is asked for.
    /// </summary>
    private void SetupPin(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        pinUnlocked = false;
        if (!RequirePin()) return;
        string? pin = AskPin("Set a four-digit launcher PIN", true); if (pin is null) return;
        try { Credentials.Save(LauncherPinTarget, System.Text.Json.JsonSerializer.Serialize(AccountPin.Create(pin))); Status.Text = L.T("Launcher PIN saved for this Windows user."); }
        catch { Status.Text = L.T("Could not save launcher PIN."); }
    }
    /// <summary>
    /// Uses the same re-entry rule as SetupPin, so the current PIN is needed to remove it.
    /// </summary>
    private void RemovePin(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        pinUnlocked = false;
        if (!RequirePin()) return;
        try { Credentials.Remove(LauncherPinTarget); Status.Text = L.T("Launcher PIN removed."); }
        catch { Status.Text = L.T("Could not remove launcher PIN."); }
    }

    private string QueuePath => QueuePathOverride ?? Path.Combine(folder, "transfer-queue.json");

    /// <summary>
    /// Runs once. While restoring, queueStorageReady is still false, so the Enqueue calls below do
    /// not rewrite the queue file while it is being read.
    /// </summary>
    private void InitializeQueueStorage()
    {
        if (queueStorageInitialized) return;
        queueStorageInitialized = true;
        // Every newly added item gets its own PropertyChanged hook, so status changes are saved as
        // well as additions and removals.
        downloadQueue.CollectionChanged += (_, e) => { if (e.NewItems is not null) foreach (QueuedTransfer item in e.NewItems) item.PropertyChanged += (_, _) => SaveQueue(); SaveQueue(); };
        try
        {
            if (File.Exists(QueuePath))
            {
                SavedTransfer[] saved = System.Text.Json.JsonSerializer.Deserialize<SavedTransfer[]>(File.ReadAllText(QueuePath)) ?? [];
                foreach (SavedTransfer item in saved)
                {
                    // Entries with a Parent are installs. They are rebuilt from the current game
                    // profile and dropped if the game id is unknown. A missing destination falls
                    // back to parent plus the game folder, and a missing language falls back to
                    // en-US. Passing start as false skips destination validation and queues the
                    // item paused.
                    if (item.Parent is { } parent)
                    {
                        GameProfile? game = Library.GameProfiles.FirstOrDefault(g => g.Id == item.GameId);
                        if (game is not null) EnqueueInstallation(game, item.Destination ?? Path.Combine(parent, game.Folder), item.Archive, false, item.Language ?? "en-US", parent);
                    }
                    else if (item.Target is not null)
                    {
                        // Other entries are plain targets, re-added without starting and then
                        // marked Paused.
                        EnqueueTarget(item.Target, item.Verify, false);
                        downloadQueue.Last().Status = "Paused";
                    }
                }
            }
        }
        catch (Exception ex) { CrashLog.Error("Restore download queue", ex); }
        // Saving is enabled even when restore failed, so from here the in-memory queue is what
        // gets written.
        queueStorageReady = true;
        // Only the last restored item is shown in the progress panel; the rest wait in the queue.
        if (downloadQueue.Count > 0)
        {
            ShowRestoredTransfer(downloadQueue.Last());
            Report("Unfinished transfers restored. Press Resume in the bottom progress section.");
        }
    }

    /// <summary>
    /// Reuses BeginTransfer to reset and show the panel, then stops the tick and marks the display
    /// paused, so a static paused state is shown with the button switched to Resume.
    /// </summary>
    private void ShowRestoredTransfer(QueuedTransfer item)
    {
        restoredTransfer = item;
        transferTitleOverride = item.Title;
        transferIntent = item.Operation;
        // The location shown prefers the saved target's root, then the saved destination, else an
        // empty string.
        transferLocation = item.Saved?.Target?.Root ?? item.Saved?.Destination ?? "";
        BeginTransfer();
        transferTick.Stop();
        transferDisplay.Paused = true;
        RenderTransfer();
        TransferStats.Text = "Saved download data retained. Resume to continue.";
        PauseTransfer.Content = "▶"; PauseTransfer.ToolTip = "Resume"; PauseTransfer.IsEnabled = true;
        PauseTransfer.Visibility = CancelTransfer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns false when nothing was restored or a transfer is already active. Otherwise it
    /// consumes restoredTransfer, so this runs once. Only a still-Paused item is requeued and
    /// drained, but true is returned in either case.
    /// </summary>
    private bool ResumeRestoredTransfer()
    {
        if (restoredTransfer is null || activeQueued is not null) return false;
        QueuedTransfer item = restoredTransfer;
        restoredTransfer = null;
        if (item.State == "Paused") { item.Status = "Queued"; DrainDownloads(); }
        return true;
    }

    /// <summary>
    /// Persists only items that have Saved data and are Queued, Paused, Running or Failed, so
    /// completed or cancelled items drop out of the file. Write errors are logged, not thrown.
    /// </summary>
    private void SaveQueue()
    {
        if (!queueStorageReady || queueStorageFrozen) return;
        try
        {
            SafeFiles.AtomicJson(QueuePath, downloadQueue.Where(q => q.Saved is not null && q.State is "Queued" or "Paused" or "Running" or "Failed").Select(q => q.Saved!).ToArray());
        }
        catch (Exception ex) { CrashLog.Error("Save download queue", ex); }
    }

    /// <summary>
    /// Saves once and then freezes, so state changes made while shutting down do not overwrite the
    /// saved queue.
    /// </summary>
    private void PreserveQueueOnExit()
    {
        SaveQueue();
        queueStorageFrozen = true;
    }

    /// <summary>
    /// Resolves the full path first. Fresh-destination validation runs only when starting now, so
    /// restored and recovered paused items skip it. Any rejection is reported and nothing is
    /// queued.
    /// </summary>
    public void EnqueueInstallation(GameProfile game, string destination, string? archive, bool start = true, string? language = null, string? cacheParent = null)
    {
        CrashLog.Write($"INSTALL QUEUE REQUEST game={game.Id} source={(archive is null ? "download" : "local")} start={start}");
        string target;
        try
        {
            target = Path.GetFullPath(destination);
            if (start) FreshClientDestination.Validate(target, false);
        }
        catch (Exception error)
        {
            CrashLog.Error($"Install queue rejected game={game.Id} stage=destination", error);
            ReportInstallationFolderError(error);
            return;
        }
        string? compatibilityProblem = ClientPathCompatibility.Problem(game, target);
        if (compatibilityProblem is not null)
        {
            CrashLog.Write($"INSTALL QUEUE REJECTED game={game.Id} stage=path-compatibility");
            Report(compatibilityProblem);
            System.Windows.MessageBox.Show(this, compatibilityProblem, L.T("Installation path"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // Without an explicit cache parent, the download cache sits under the install target.
        cacheParent ??= target;
        language ??= Library.InstallationLanguage(game);
        // The upper-cased path makes the key case-insensitive: "C:\Games\X" and "c:\games\x" both
        // give "C:\GAMES\X|install". An active duplicate is only logged, while a Failed item with
        // the same key does not block a new one.
        string key = target.ToUpperInvariant() + "|install";
        if (downloadQueue.Any(q => q.Key == key && q.State is "Queued" or "Paused" or "Running")) { CrashLog.Write($"INSTALL QUEUE DUPLICATE game={game.Id}"); return; }
        // The install work is a deferred lambda with the resolved values captured, and Saved holds
        // what InitializeQueueStorage needs to rebuild the item later.
        QueuedTransfer item = new(key, game.Name, L.T(archive is null ? "Download Full Client" : "Install Local RAR / ZIP"), () => Library.InstallQueued(game, target, archive, language, cacheParent))
            { Saved = new(game.Id, cacheParent, archive, null, false, language, target) };
        Library.RememberInstallationDestination(game, target, language);
        if (!start) item.Status = "Paused";
        downloadQueue.Add(item);
        CrashLog.Write($"INSTALL QUEUED game={game.Id} state={item.State}");
        if (start) DrainDownloads();
    }

    /// <summary>
    /// For each game with an archive source, the expected cache name is the SHA-256 hex of the
    /// UTF-8 source plus ".archive" under .lanvevex-downloads. A complete file, a .part file or a
    /// .segments folder all count as a match. Each match asks for an install folder, and cancelling
    /// skips that game.
    /// </summary>
    private void RecoverDownloads(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog choose = new() { Title = "Choose the original download parent folder (containing .lanvevex-downloads)" };
        if (!choose.ShowDialog().GetValueOrDefault()) return;
        int before = downloadQueue.Count;
        foreach (GameProfile game in Library.GameProfiles)
        {
            string? source = GameCatalog.ArchiveSource(game); if (string.IsNullOrEmpty(source)) continue;
            string name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source))) + ".archive";
            string cache = Path.Combine(choose.FolderName, ".lanvevex-downloads", name);
            if (File.Exists(cache) || File.Exists(cache + ".part") || Directory.Exists(cache + ".segments"))
            {
                OpenFolderDialog installFolder = new() { Title = $"{game.Name} — " + L.T("Choose an empty installation folder") };
                if (installFolder.ShowDialog().GetValueOrDefault()) EnqueueInstallation(game, installFolder.FolderName, null, false, null, choose.FolderName);
            }
        }
        // Success is judged by queue growth, so matches that were rejected or were duplicates
        // report that nothing was found.
        Report(downloadQueue.Count > before ? "Recovered downloads added as Paused. Press Resume to continue." : "No matching unfinished downloads found in this folder.");
    }

    /// <summary>
    /// The list is rebuilt when the dropdown closes, when the selected game changes and on load.
    /// The selection handler ignores changes made during a rebuild or while a switch is pending.
    /// </summary>
    private void InitializeQuickAccounts()
    {
        Library.QuickAccount.DropDownClosed += (_, _) => RefreshQuickAccounts();
        Library.Games.SelectionChanged += (_, _) => RefreshQuickAccounts();
        Loaded += (_, _) => RefreshQuickAccounts();
        Library.QuickAccount.SelectionChanged += async (_, _) =>
        {
            if (refreshingQuickAccounts || pendingQuickAccount is not null) return;
            if (Library.QuickAccount.SelectedItem is not ComboBoxItem item || item.Tag is not SavedAccount account || account.Id == ActiveAccount?.Id) return;
            // When switching is not allowed, the rebuild puts the selection back on the active
            // account.
            if (busy || launchingGame || account.Unusable) { RefreshQuickAccounts(); return; }
            // The box stays disabled for the await. The finally block re-enables it and rebuilds,
            // so the list shows the real active account even if the switch failed.
            pendingQuickAccount = account; Library.QuickAccount.IsEnabled = false;
            try { await SwitchToAccount(account); }
            finally { pendingQuickAccount = null; Library.QuickAccount.IsEnabled = true; RefreshQuickAccounts(); }
        };
    }

    /// <summary>
    /// Skipped while a switch is pending or the dropdown is open, so items are not replaced under
    /// the user. The refreshing flag stops the Clear and SelectedItem changes below from triggering
    /// a switch.
    /// </summary>
    private void RefreshQuickAccounts()
    {
        if (pendingQuickAccount is not null || Library.QuickAccount.IsDropDownOpen) return;
        refreshingQuickAccounts = true;
        try
        {
            ComboBox box = Library.QuickAccount;
            box.Items.Clear();
            foreach (SavedAccount account in saved)
            {
                // Unusable accounts show a red Unavailable tag and cannot be picked. Others show
                // their online tag for the selected game, and an empty tag is left out.
                string status = account.Unusable ? L.T("Unavailable") : account.OnlineTagFor(Library.SelectedGame?.Id);
                StackPanel content = new() { Orientation = Orientation.Horizontal };
                content.Children.Add(new TextBlock { Text = account.Name });
                if (status.Length > 0) content.Children.Add(new TextBlock { Text = " " + status, Foreground = account.Unusable ? Brushes.IndianRed : Brushes.MediumSeaGreen });
                ComboBoxItem item = new() { Tag = account, Content = content, IsEnabled = !account.Unusable };
                box.Items.Add(item);
                if (account.Id == ActiveAccount?.Id) box.SelectedItem = item;
            }
            // With no active account in the list, a disabled placeholder is inserted at the top
            // and selected.
            if (box.SelectedItem is null)
            {
                ComboBoxItem empty = new() { Content = L.T("Select account"), IsEnabled = false };
                box.Items.Insert(0, empty);
                box.SelectedItem = empty;
            }
        }
        finally { refreshingQuickAccounts = false; }
    }

    /// <summary>
    /// Builds a new menu on each open with the current language checked. A click only sets
    /// LauncherLanguage.SelectedItem, leaving the switch itself to that selector.
    /// </summary>
    private void OpenQuickLanguage(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new();
        foreach (LanguageOption language in L.Languages)
        {
            StackPanel label = new() { Orientation = Orientation.Horizontal };
            label.Children.Add(new Image { Source = language.Flag, Width = 28, Height = 18, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            label.Children.Add(new TextBlock { Text = language.Name, VerticalAlignment = VerticalAlignment.Center });
            MenuItem item = new() { Header = label, ToolTip = language.Code, IsCheckable = true, IsChecked = language.Code == L.Code, MinHeight = 32 };
            System.Windows.Automation.AutomationProperties.SetName(item, language.Name);
            item.Click += (_, _) => LauncherLanguage.SelectedItem = language;
            menu.Items.Add(item);
        }
        menu.PlacementTarget = QuickLanguage; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true;
    }
}
