/*
 * Provides the shared transfer-panel state: a maintenance reservation on the busy flag,
 * tick-driven rendering, the ready-to-play text and the panel reset.
 */
namespace Lanvevex;

public partial class MainWindow
{
    internal bool IsClosingRequested => closeAfterWork;
    /// <summary>
    /// Fails when already busy. Release undoes only its own reservation, so busy state set by other
    /// work is not cleared.
    /// </summary>
    internal bool TryReserveMaintenance()
    {
        if (busy) return false;
        maintenanceReserved = true;
        Busy(true);
        return true;
    }
    internal void ReleaseMaintenance()
    {
        if (!maintenanceReserved) return;
        maintenanceReserved = false;
        Busy(false);
    }
    private void InitializeTransfers()
    {
        transferTick.Tick += (_, _) => RenderTransfer();
        Closed += (_, _) => transferTick.Stop();
    }
    public void RefreshCompletedReadiness()
    {
        // True only for a finished, error-free transfer of the selected game at the selected root
        // that was not an uninstall or move.
        bool completed = retryGame?.Id == Library.SelectedGame?.Id && transferLocation == Library.SelectedRoot
            && transferTerminal && transferError.Length == 0 && transferIntent is not ("Uninstall" or "Move");
        if (completed && Library.ReadyForSelectedGame) TransferStats.Text = L.T("Ready to play");
    }
    private void BeginTransfer()
    {
        transferTerminal = false; transferPausing = false; transferError = "";
        transferDisplay.Reset(); transferTick.Start();
        // The title falls back from the override, to the transfer's game, to the selected game,
        // and then to a fixed name.
        TransferTitle.Text = transferTitleOverride ?? transferGame?.Name ?? Library.SelectedGame?.Name ?? "LANVEVEX Launcher";
        TransferDetails.Visibility = Visibility.Collapsed; TransferPanel.Visibility = Visibility.Visible;
        RetryTransfer.Visibility = DismissTransfer.Visibility = Visibility.Collapsed;
        DownloadPanel.Visibility = Visibility.Hidden;
    }
}
