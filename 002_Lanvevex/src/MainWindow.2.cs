/*
 * Runs a Play request from a chain of guards through to a started, tracked game process. The
 * current selection is copied into locals before any await, and a guard after the readiness check
 * drops the launch if the live selection has moved away from that copy. Local checks come first:
 * language files, install path, client limit, graphics readiness and leftover recovery markers.
 * When the exact client is already running, the readiness and dependency checks are skipped.
 * Server identity and branch checks follow, and then the process is started under an installation
 * lease. The stage string records progress so failures can be logged and reported by step, and the
 * outer finally restores the UI on every exit.
 */
namespace Lanvevex;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Carries the game being launched into the elevation callback that GameLaunch.Start calls.
    /// </summary>
    private sealed class pz
    {
        /// <summary>
        /// The window whose Status text dpm writes; it is set when the holder is created, while
        /// game is filled in only after the first guard passes.
        /// </summary>
        internal MainWindow dpl = null!;
        internal GameProfile? game;
        /// <summary>
        /// Falls back to "The game" while game is still null.
        /// </summary>
        internal void dpm() => dpl.Status.Text = (game?.Name ?? "The game") + " needs administrator permission. Confirm the Windows prompt to start it.";
    }

    public async void LaunchGame()
    {
        pz launch = new pz { dpl = this };
        if (!CanLaunchGame(Library.SelectedGame))
        {
            return;
        }

        // Set only after the first guard, because early returns before this point never reach the
        // finally that clears the flag and re-enables the game list.
        launchingGame = true;
        Library.Games.IsEnabled = false;
        try
        {
            try
            {
                // The selection is copied into locals here because the awaits below can let it
                // change, and the later comparison relies on these copies.
                launch.game = Library.SelectedGame;
                string root = Library.SelectedRoot;
                GameBranch branch = Library.SelectedBranch;
                string executable = Library.SelectedExecutable;
                string language = Library.SelectedLanguage;
                bool assistant = Library.AssistantEnabled;
                // The enter-game record is written before any validity check, and only when game,
                // root, active account and a string token are all present.
                if (launch.game != null && root != null && ActiveAccount != null && activeToken is string enterToken)
                {
                    RecordEnterGame(launch.game, root, Library.SelectedLanguage, enterToken);
                }

                if (launch.game != null && JdLanguages.Supports(launch.game) && Library.BaseRoot != null)
                {
                    // A missing language selection is checked as "en-US".
                    if (!JdLanguages.Installed(launch.game, Library.BaseRoot, Library.SelectedLanguage ?? "en-US"))
                    {
                        Status.Text = "Selected language is not installed. Use Install / update language first.";
                        return;
                    }
                }

                if (launch.game == null || root == null || Library.SelectedExecutable == null)
                {
                    Status.Text = "Select a valid client in the game library first.";
                    return;
                }

                // The check is given the directory of the fully resolved executable path; a
                // non-null result is a message shown both in the status bar and in a warning box.
                string text = ClientPathCompatibility.Problem(launch.game, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(executable)));
                if (text != null)
                {
                    Status.Text = text;
                    System.Windows.MessageBox.Show(this, text, L.T("Installation path"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    return;
                }

                if (!Library.CheckClientLimit(launch.game))
                {
                    return;
                }

                try
                {
                    LowSpecGfx.RequireLaunchReady(root);
                }
                catch (System.Exception ex)
                {
                    Status.Text = ex.Message;
                    return;
                }

                // Both marker files are checked only for existence; either one refuses the launch
                // until its recovery step is run.
                if (System.IO.File.Exists(System.IO.Path.Combine(root, ".lanvevex-cpw", "journal.json")))
                {
                    Status.Text = "An interrupted CPW repair needs recovery. Run Verify & repair client before launching.";
                    return;
                }

                if (System.IO.File.Exists(System.IO.Path.Combine(root, ".lanvevex-seiya-bridge", "pending.json")))
                {
                    Status.Text = "The Seiya login resource installation was interrupted. Restore its saved archives before playing.";
                    return;
                }

                // True only when the library already counts as ready and this exact executable is
                // running; the readiness and dependency checks below are then skipped.
                bool alreadyRunning = Library.ReadyForSelectedGame && GameLibrary.ExactClientRunning(executable);
                if (!alreadyRunning && !await Library.CheckReadyToPlay())
                {
                    return;
                }

                // Stops silently if an await let the selection move away from the snapshot, so a
                // client the user no longer has selected is not started.
                if (Library.SelectedExecutable != executable || Library.SelectedRoot != root)
                {
                    return;
                }

                if (!alreadyRunning && !await Library.ValidateDependencies(launching: true))
                {
                    return;
                }

                SavedAccount account = ActiveAccount;
                // The type pattern also rejects a null token.
                if (account == null || activeToken is not string token)
                {
                    ShowAccounts();
                    Status.Text = "Select your main account in Network accounts first.";
                    return;
                }

                if (!RequirePin())
                {
                    return;
                }

                // Updated before each step so the catch blocks below can name the step that
                // failed.
                string stage = "account validation";
                try
                {
                    // The server's view of the token must name the same user id as the saved
                    // account; a mismatch throws and is reported through the general catch at this
                    // stage.
                    System.Text.Json.JsonElement me = await Call("me", new { }, default(System.Threading.CancellationToken), token);
                    System.Text.Json.JsonElement user = me.GetProperty("user");
                    if (user.GetProperty("id").GetString() != account.Id)
                    {
                        throw new System.InvalidOperationException("Account identity mismatch.");
                    }

                    await AuthorizeBranch(launch.game, branch);
                    bool seiya = SeiyaLoginBridge.IsSeiya(launch.game);
                    stage = "Seiya resource validation";
                    if (seiya && !alreadyRunning && !await SeiyaLoginBridge.IsInstalled(root))
                    {
                        Status.Text = "Saint Seiya needs the LANVEVEX login resource patch before launcher login. Install the bridge patch for this client.";
                        return;
                    }

                    stage = "saved game credential lookup";
                    // A game token is read only for password-capable games or the login-bridge
                    // game; otherwise null is passed on to Prepare.
                    string gameToken = (launch.game.SupportsPassword || seiya) ? Credentials.Get(GameTokenTarget(account.Id)) : null;
                    if ((launch.game.SupportsPassword || seiya) && string.IsNullOrEmpty(gameToken))
                    {
                        Status.Text = "Link this account again to generate its game token.";
                        return;
                    }

                    string executablePath = executable;
                    stage = "client startup";
                    // Non-live branches get a copy of the profile carrying the branch arguments,
                    // leaving launch.game itself unchanged.
                    GameProfile gameProfile = branch.Id == "live"
                        ? launch.game
                        : launch.game with { Arguments = branch.Arguments };
                    System.Diagnostics.ProcessStartInfo startInfo = GameLaunch.Prepare(gameProfile, executablePath, user.GetProperty("name").GetString(), gameToken, language);
                    // Stays null unless the bridge is created, and is reset to null once
                    // ObserveSeiyaLogin takes it, so the finally disposes only a bridge that was
                    // never handed over.
                    SeiyaLoginBridge bridge = null;
                    try
                    {
                        try
                        {
                            if (seiya)
                            {
                                stage = "Seiya login handoff preparation";
                                bridge = new SeiyaLoginBridge(root, user.GetProperty("name").GetString(), gameToken);
                            }

                            stage = "installation lock";
                            // The client limit is checked again while the lease is held, because
                            // the first check came before several awaits.
                            using (InstallationFiles.Lease(root))
                            {
                                if (!Library.CheckClientLimit(launch.game))
                                {
                                    return;
                                }

                                stage = "game settings preparation";
                                ClientSystemSettings.Ensure(launch.game, root);
                                stage = "Windows process startup";
                                // dpm is passed as the elevation callback; a null process becomes
                                // an InvalidOperationException that the general catch reports with
                                // the current stage.
                                System.Diagnostics.Process process = GameLaunch.Start(startInfo, launch.dpm, null);
                                if (process == null)
                                {
                                    throw new System.InvalidOperationException();
                                }

                                stage = "running-client tracking";
                                TrackAccountClient(account, launch.game, branch, process, executablePath);
                                Status.Text = launch.game.Name + " started for " + account.Name + (seiya ? ". Waiting for the login screen; select a server if asked." : "");
                                // The overlay runs only with the assistant enabled, and any text
                                // it returns is appended to the status.
                                string overlay = assistant ? await JdMainOverlayLaunch.Start(launch.game, branch, process, executablePath, language) : null;
                                if (overlay != null)
                                {
                                    Status.Text = Status.Text + " " + overlay;
                                }

                                // The bridge path hands the process to ObserveSeiyaLogin;
                                // otherwise the Process handle is not needed after tracking and is
                                // disposed here.
                                if (bridge != null)
                                {
                                    ObserveSeiyaLogin(bridge, process);
                                    bridge = null;
                                }
                                else
                                {
                                    process.Dispose();
                                }
                            }
                        }
                        catch (SeiyaLoginPendingException ex)
                        {
                            Status.Text = ex.Message;
                        }
                        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                        {
                            Status.Text = "Game launch cancelled. Administrator permission was not granted. You can try Play again.";
                        }
                        catch (System.ComponentModel.Win32Exception ex)
                        {
                            Status.Text = "Windows could not start " + executablePath + " (error " + ex.NativeErrorCode.ToString() + "): " + ex.Message;
                        }
                    }
                    finally
                    {
                        // Runs on every path out of the start attempt, clearing the prepared
                        // argument list and dropping the local token reference.
                        bridge?.Dispose();
                        startInfo.ArgumentList.Clear();
                        gameToken = null;
                    }
                }
                catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.Unauthorized)
                {
                    Invalidate(account);
                    Status.Text = "Account changed or session expired. Sign in again before launching.";
                }
                catch (System.TimeoutException ex)
                {
                    CrashLog.Error("Game launch game=" + launch.game.Id + " stage=" + stage, ex);
                    Report(ex.Message);
                }
                catch (System.Exception ex)
                {
                    CrashLog.Error("Game launch game=" + launch.game.Id + " stage=" + stage, ex);
                    // HResult is printed as eight hex digits, e.g. -2146233079 becomes 0x80131509.
                    Status.Text = "Game launch stopped at " + stage + " (" + ex.GetType().Name + ", 0x" + ex.HResult.ToString("X8") + "). Saved credentials retained.";
                }
            }
            catch (System.Exception ex)
            {
                Status.Text = "Game launch stopped: " + ex.Message;
            }
        }
        finally
        {
            // Restores the flag, the game list and the library busy state, then resumes queued
            // downloads, even after early returns.
            launchingGame = false;
            Library.Games.IsEnabled = true;
            Library.SetBusy(busy);
            DrainDownloads();
        }
    }
}
