/*
 * Enums for a four-value work state and for the transfer stages that TransferDisplay stores and
 * compares when formatting progress.
 */
namespace Lanvevex;

public enum WorkState
{
    Running,
    Pausing,
    Paused,
    Completed
}

public enum TransferStage
{
    Preparing,
    Downloading,
    Uploading,
    Extracting,
    Installing,
    Patching,
    Verifying,
    Repairing,
    Moving,
    Uninstalling,
    Cleaning,
    Paused,
    Complete,
    Failed,
    Cancelled,
    Finalizing
}
