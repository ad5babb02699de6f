/*
 * Draws the transfer panel from `transferDisplay` while an operation runs and freezes it when a
 * final result arrives. `RenderTransfer` returns early once `transferTerminal` is set, so later
 * display updates cannot overwrite what `SetTransferResult` showed. `SetTransferResult` also stops
 * `transferTick` and records the queue entry's outcome. Retrying replays the stored
 * `transferRetry` delegate after reselecting the game it concerned.
 */
using System.Net.Http;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SharpCompress.Archives;

namespace Lanvevex;

public partial class MainWindow
{
    void RenderTransfer()
    {
        RefreshQueueButtons();
        if (transferTerminal) return;
        // The position is 1-based: the third of five entries shows "3 / 5".
        TransferQueuePosition.Text = activeQueued is null ? "" : downloadQueue.IndexOf(activeQueued) + 1 + " / " + downloadQueue.Count;
        var stage = transferDisplay.Paused ? TransferStage.Paused : transferDisplay.Stage;
        // A pending pause message takes precedence over every stage. For the Downloading stage,
        // the intent picks a more specific label.
        TransferOperation.Text = L.T(transferPausing ? "Pausing after the current safe step…" : stage == TransferStage.Downloading && transferIntent == "Update" ? "Downloading update" : stage == TransferStage.Downloading && transferIntent == "Installation" ? "Downloading game" : TransferStages.Label(stage));
        TransferPercent.Text = transferDisplay.Percent is { } p ? p.ToString("0.0") + "%" : "—";
        // A paused transfer with unknown progress shows a still, empty bar instead of an animated
        // one.
        TransferBar.IsIndeterminate = transferDisplay.Percent is null && !transferDisplay.Paused;
        TransferBar.Value = transferDisplay.Percent ?? 0;
        TransferStats.Text = transferDisplay.MainText;
        DownloadPanel.Visibility = transferDisplay.HasNetwork ? Visibility.Visible : Visibility.Collapsed;
        DownloadPercent.Text = (transferDisplay.NetworkPercent is { } n ? n.ToString("0.0") + "% · " : "") + transferDisplay.NetworkText;
        DownloadBar.IsIndeterminate = transferDisplay.NetworkPercent is null && !transferDisplay.Paused;
        DownloadBar.Value = transferDisplay.NetworkPercent ?? 0;
        TransferDiagnostic.Text = transferDisplay.Diagnostic + "\n\n" + L.T("Install location") + ": " + transferLocation;
        Status.Text = TransferOperation.Text;
        // The library view is updated only when the title override differs from the default title.
        // It falls back from the transfer's game to the retry game and then to the selected game.
        if (transferTitleOverride != "LANVEVEX Launcher") Library.ShowOperation(transferGame ?? retryGame ?? Library.SelectedGame, stage, transferDisplay.Percent);
    }
    void SetTransferResult(TransferStage stage, string? details = null)
    {
        // Any stage other than Complete or Failed is recorded on the queue entry as Cancelled.
        if (activeQueued is not null)
            switch (stage) { case TransferStage.Complete: activeQueued.Status = "Completed"; break; case TransferStage.Failed: activeQueued.Status = "Failed"; break; default: activeQueued.Status = "Cancelled"; break; }
        CancelTransfer.Visibility = PauseTransfer.Visibility = Visibility.Collapsed;
        // Setting `transferTerminal` makes later `RenderTransfer` calls return after refreshing
        // only the queue buttons.
        transferTerminal = true; transferTick.Stop(); transferError = details ?? "";
        TransferOperation.Text = L.T(stage == TransferStage.Complete && transferIntent == "Update" ? "Update complete" : stage == TransferStage.Failed && transferIntent == "Update" ? "Update failed" : TransferStages.Label(stage));
        TransferPercent.Text = stage == TransferStage.Complete ? "100%" : "—";
        TransferBar.IsIndeterminate = false;
        // On failure or cancellation the bar keeps the value it had reached, read through
        // `transferBarValue`.
        TransferBar.Value = stage == TransferStage.Complete ? 100 : transferBarValue;
        TransferStats.Text = stage == TransferStage.Complete ? L.T(transferIntent == "Uninstall" ? "Game successfully uninstalled" : transferIntent == "Move" ? "Installation moved" : "Operation complete") : L.T(stage == TransferStage.Failed ? "Open details for the error, then retry." : "Operation cancelled. Open details before retrying.");
        TransferDiagnostic.Text = (details ?? transferDisplay.Diagnostic) + "\n\n" + L.T("Install location") + ": " + transferLocation;
        DownloadPanel.Visibility = Visibility.Collapsed;
        // The `is` pattern binds tighter than `&&`, so Retry appears only for Failed or Cancelled
        // results that also have a retry delegate.
        RetryTransfer.Visibility = stage is TransferStage.Failed or TransferStage.Cancelled && transferRetry is not null ? Visibility.Visible : Visibility.Collapsed;
        DismissTransfer.Visibility = Visibility.Visible;
        Status.Text = TransferOperation.Text;
        if (transferTitleOverride != "LANVEVEX Launcher") Library.ShowOperation(transferGame ?? retryGame, stage, null);
    }
    double transferBarValue => TransferBar.Value;
    void ToggleTransferDetails(object sender, RoutedEventArgs e) { TransferDetails.Visibility = TransferDetails.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; ((ContentControl)DetailsToggle).Content = TransferDetails.Visibility == Visibility.Visible ? "^" : "⌄"; }
    void DismissTransferPanel(object sender, RoutedEventArgs e) { TransferPanel.Visibility = TransferDetails.Visibility = Visibility.Collapsed; }
    async void RetryTransferOperation(object sender, RoutedEventArgs e)
    {
        // Ignored while another operation is busy. The game is selected again first so the library
        // selection matches the game the retried operation belongs to.
        if (busy || transferRetry is null) return;
        if (retryGame is not null) Library.SelectForOperation(retryGame);
        await transferRetry();
    }
}
