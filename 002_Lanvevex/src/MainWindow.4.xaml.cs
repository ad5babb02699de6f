/*
 * Part of the main window that shows the transfer's work state on the pause button, status text
 * and active queue item, and builds tray menu items whose clicks run on the UI thread. Load and
 * close handlers start queue storage, then stop timers, cancel running operations and dispose the
 * HTTP client. A notice record derives its category from its key prefix.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WF = System.Windows.Forms;

namespace Lanvevex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Attached property that keeps a translation key on a menu element.
        /// </summary>
        private static readonly DependencyProperty MenuTranslationKeyProperty =
            DependencyProperty.RegisterAttached("MenuTranslationKey", typeof(string), typeof(MainWindow));

        /// <summary>
        /// The Local prefix scopes the mutex name to the current session, and false creates it
        /// without taking ownership.
        /// </summary>
        private static readonly Mutex InstallerPresence = new Mutex(false, "Local\\LANVEVEX.Launcher.Running");

        private void ShowWorkState(WorkState state)
        {
            PauseTransfer.Content = state == WorkState.Paused ? "▶" : "⏸";
            PauseTransfer.ToolTip = L.T(state == WorkState.Paused ? "Resume" : "Pause");
            // Only Running and Paused allow a click, so the button is disabled while pausing and
            // in every other state.
            PauseTransfer.IsEnabled = state == WorkState.Running || state == WorkState.Paused;
            if (state == WorkState.Pausing)
            {
                Status.Text = L.T("Pausing after the current safe step…");
            }
            // Completed is excluded so a finished item's status is not overwritten with Running.
            if (activeQueued != null && state != WorkState.Completed)
            {
                activeQueued.Status = state == WorkState.Paused ? "Paused" : "Running";
            }
            transferPausing = state == WorkState.Pausing;
            transferDisplay.Paused = state == WorkState.Paused;
            RenderTransfer();
            if (state == WorkState.Paused)
            {
                transferGeneration++;
                TransferBar.IsIndeterminate = DownloadBar.IsIndeterminate = false;
                Status.Text = L.T("Update paused. Downloaded data is retained.");
            }
        }

        private void AddTrayItem(WF.ToolStripItemCollection items, string title, Action action, bool enabled = true)
        {
            var item = new WF.ToolStripMenuItem(L.T(title)) { Enabled = enabled };
            item.Click += (_, _) =>
            {
                // Tray clicks arrive from Windows Forms, so they are dropped once the dispatcher
                // is shutting down.
                if (Dispatcher.HasShutdownStarted)
                {
                    return;
                }
                Dispatcher.Invoke(() =>
                {
                    // The block flag is read on the UI thread when the action would run, not when
                    // the click happened.
                    if (!TrayActionsBlocked)
                    {
                        action();
                    }
                });
            };
            items.Add(item);
        }

        private void OnLoadedInitializeQueue(object sender, RoutedEventArgs e)
        {
            InitializeQueueStorage();
        }

        private void OnClosedDetachMenuTranslations(object sender, EventArgs e)
        {
            L.Changed -= RefreshMenuTranslations;
        }

        private void OnClosedReleaseResources(object sender, EventArgs e)
        {
            SystemEvents.SessionSwitch -= OnWindowsSessionSwitch;
            automaticTimer.Stop();
            automaticLifetime.Cancel();
            validationTimer.Stop();
            login?.Cancel();
            gameOperation?.Cancel();
            selfUpdateCancellation?.Cancel();
            http.Dispose();
        }

        /// <summary>
        /// These async void wrappers let synchronous callers start the tasks without awaiting them.
        /// </summary>
        private async void StartDrainDownloads()
        {
            await DrainDownloads();
        }

        private async void StartSelfUpdateCheck()
        {
            await CheckForSelfUpdate();
        }

        private sealed record Notice(string Key, string Title, string Detail, DateTime Date, string ActionLabel = null, Action Action = null)
        {
            public bool Read { get; set; }

            /// <summary>
            /// A key such as "game:42" gives Games, and a key with neither prefix gives System.
            /// </summary>
            public string Category =>
                Key.StartsWith("game:") ? "Games" :
                Key.StartsWith("account:") ? "Account" :
                "System";
        }
    }
}
