/*
 * Handles account sign-in, restoring, switching, removal and session checks against a JSON account
 * service, and also runs game transfer operations and launcher self-updates. Every account method
 * goes through Call, and an Unauthorized ApiException leads to Invalidate, which clears that
 * account's stored credentials and its active state. Busy is the shared gate: account, game and
 * update methods check busy and launchingGame before they call Busy(true). Busy(false) then drains
 * downloads, runs a deferred self-update check or closes the window. Each transfer gets a
 * generation number, so progress reports from an earlier reporter are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics; using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Http; using System.Net.Http.Headers; using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json; using System.Text.RegularExpressions; using System.Threading;
using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media.Imaging;
using WpfClipboard=System.Windows.Clipboard;
using WpfApplication=System.Windows.Application;
using WpfMessageBox=System.Windows.MessageBox;

namespace Lanvevex;

public partial class MainWindow:Window
{
    /// <summary>
    /// Startup entry point, which runs at most once because of startupHandled. Every path past the
    /// flag ends in the finally block, so SelfUpdateStartup runs even when the PIN is refused or
    /// restoring fails.
    /// </summary>
    async void RestoreThenUpdate(object sender, EventArgs e)
    {
        if (startupHandled)
            return;
        startupHandled = true;
        Busy(true);
        try
        {
            // Returning here still runs the finally block, so the launcher update check starts
            // even without a PIN.
            if (!RequirePin())
                return;
            var mainAccountId = MainAccount.Read();
            // If MainAccount.Read returns an id with no matching saved entry, nothing is selected
            // and no message is shown.
            var account = saved.FirstOrDefault(candidate => candidate.Id == mainAccountId);
            if (account != null)
            {
                Accounts.SelectedItem = account;
                Identity.Text = "Checking saved account...";
                Status.Text = $"Restoring {account.Name}...";
                try
                {
                    var token = Credentials.Get(Target(account.Id));
                    // With no stored bearer, the main-account preference is forgotten. The
                    // exception then lands in the generic catch below, which shows its own retry
                    // text rather than this message.
                    if (token == null)
                    {
                        MainAccount.Forget(account.Id);
                        throw new InvalidOperationException("Link your saved account again.");
                    }
                    // The service must confirm the token and return the same user id. A mismatch
                    // goes to the generic catch and keeps the credentials, unlike a 401.
                    var validation = await Call("me", new { }, token: token);
                    var restoredAccountId = validation.GetProperty("user").GetProperty("id").GetString();
                    if (restoredAccountId != account.Id)
                        throw new InvalidOperationException("Saved account identity mismatch.");
                    Activate(account);
                    Status.Text = $"Welcome back, {account.Name}.";
                }
                catch (ApiException exception) when (exception.Status == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Only a 401 clears the stored credentials. Timeouts and other errors fall to
                    // the next catch and keep them, so selecting the account later retries.
                    Invalidate(account);
                    Identity.Text = "Link your account again";
                    Status.Text = "The saved account session expired or was replaced. Link it again in Network accounts.";
                }
                catch (Exception)
                {
                    Identity.Text = "No account selected";
                    Detail.Text = "Select your saved account in Network accounts to retry.";
                    Status.Text = "Could not restore the saved account. Check your connection and select it to retry.";
                }
            }
        }
        catch (Exception)
        {
            // Reached when something outside the inner try throws, such as RequirePin or
            // MainAccount.Read.
            Status.Text = "Could not read the last account preference. Select an account in Network accounts.";
        }
        finally
        {
            Busy(false);
            SelfUpdateStartup(sender, e);
        }
    }

    /// <summary>
    /// Marks an account Unusable when either its bearer or its game-token credential is missing,
    /// but never clears the flag. Nulling ItemsSource before assigning a new array forces the list
    /// to rebind. The selection is restored by Id and becomes null if that account is gone.
    /// </summary>
    void Refresh()
    {
        var selectedId = (Accounts.SelectedItem as SavedAccount)?.Id;
        foreach (var account in saved)
            if (Credentials.Get(Target(account.Id)) is null || Credentials.Get(GameTokenTarget(account.Id)) is null) account.Unusable = true;
        Accounts.ItemsSource = null;
        Accounts.ItemsSource = saved.ToArray();
        Accounts.SelectedItem = saved.FirstOrDefault(account => account.Id == selectedId);
    }

    /// <summary>
    /// Writes the JSON to a .tmp file and then moves it over AccountPath with overwrite. A failed
    /// write leaves the previous account file in place instead of a partial one.
    /// </summary>
    void Persist()
    {
        Directory.CreateDirectory(folder);
        var temp = AccountPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(saved));
        File.Move(temp, AccountPath, true);
        Refresh();
    }

    /// <summary>
    /// When releasing with closeAfterWork set, schedules Close and returns early, skipping the
    /// button re-enable, download drain and pending update. Otherwise the release queues
    /// DrainDownloads and, if CheckForSelfUpdateCore deferred an update, clears pendingSelfUpdate
    /// and queues the check. BeginInvoke lets the caller's finally block finish first.
    /// </summary>
    void Busy(bool value) { busy = value; if (!value && closeAfterWork) { Dispatcher.BeginInvoke(new Action(Close)); return; } AddButton.IsEnabled = SwitchButton.IsEnabled = RemoveButton.IsEnabled = SignOutButton.IsEnabled = CheckLauncherUpdate.IsEnabled = !value; Library.SetBusy(value); if (!value) Dispatcher.BeginInvoke(new Action(async ()=>await DrainDownloads())); if (!value && pendingSelfUpdate) { pendingSelfUpdate = false; Dispatcher.BeginInvoke(new Action(async ()=>await CheckForSelfUpdate())); } }

    /// <summary>
    /// POSTs the body as JSON to the api address with the action in the query string, adding a
    /// bearer header when a token is given. The response is parsed as JSON whatever its status. The
    /// root is cloned because the JsonDocument is disposed when the method returns.
    /// </summary>
    async Task<JsonElement> Call(string action,object body,System.Threading.CancellationToken ct=default,string token=null)
    {
        // Counts timeouts. Only the "me" action gets one retry.
        var attempt=0;
        while(true)
        {
        try
        {
            using var req=new HttpRequestMessage(HttpMethod.Post,new Uri(api+"?action="+action));
            req.Content=JsonContent.Create(body); if(token!=null)req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
            using var response=await http.SendAsync(req,ct);using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // On failure, uses the server's "error" text or the default message and appends
            // request_id unless the message already contains it. For example, error "Bad code"
            // with request_id "abc" becomes "Bad code Reference: abc.".
            if(!response.IsSuccessStatusCode){var message=doc.RootElement.TryGetProperty("error",out var error)?error.GetString():"LANVEVEX request failed.";if(doc.RootElement.TryGetProperty("request_id",out var rid)&&rid.GetString() is {} reference&&!string.IsNullOrWhiteSpace(reference)&&!(message??"").Contains(reference,StringComparison.OrdinalIgnoreCase))message=(message??"LANVEVEX request failed.")+" Reference: "+reference+".";throw new ApiException(response.StatusCode,message);}return doc.RootElement.Clone();
        }
        catch(OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter catches only cancellations the caller did not request, such as the
            // HttpClient timeout. A cancelled ct propagates unchanged. For example, a first "me"
            // timeout logs attempt=1, waits 1.5 s and retries; a second one throws
            // TimeoutException. Other actions throw on their first timeout.
            CrashLog.Write($"LANVEVEX API timeout action={action} host={api.Host} attempt={attempt+1}");
            // Tolerate a single transient connection problem. After one retry, surface a service
            // message instead of exposing the HTTP client's low level cancellation text.
            if (action=="me"&&attempt==0) await Task.Delay(1500,ct); else throw new TimeoutException("LANVEVEX account service did not respond in time. Saved credentials are retained. Please try again shortly. If this continues, check your connection, VPN/proxy or firewall; the LANVEVEX service may also be unavailable.");
        }
        attempt++;
        }
    }

    /// <summary>
    /// Device-code sign-in. The login CancellationTokenSource drives every call and delay here, so
    /// CancelLogin ends the flow through OperationCanceledException. Polling runs every 5 s for at
    /// most 120 rounds, about ten minutes.
    /// </summary>
    async void AddAccount(object sender,RoutedEventArgs e)
    {
        if(busy||launchingGame||!RequirePin())return;Busy(true);login=new();CancelButton.Visibility=Visibility.Visible;
        try
        {
            var start=await Call("start",new{},login.Token);var device=start.GetProperty("device").GetString();Code.Text=start.GetProperty("code").GetString();
            // The sign-in page opens in the shell browser only when it is https and on the same
            // host and port as the api address.
            var url=new Uri(start.GetProperty("url").GetString());if(url.Scheme!="https"||url.Authority!=api.Authority)throw new InvalidOperationException("Invalid sign-in URL.");
            Process.Start(new ProcessStartInfo(url.AbsoluteUri){UseShellExecute=true});Status.Text="Sign in on the LANVEVEX website, then approve the code shown here. To add another account, sign into that account on the website.";
            for(var i=0;i<120;i++)
            {
                await Task.Delay(5000,login.Token);
                JsonElement poll;
                // A 503 means the service is still preparing the game token. The continue still
                // uses up one of the 120 rounds.
                try { poll=await Call("poll",new{device},login.Token); }
                catch(ApiException unavailable) when(unavailable.Status==HttpStatusCode.ServiceUnavailable)
                { Status.Text="Waiting for LANVEVEX to synchronize the game login token. Retrying..."; continue; }
                if(poll.GetProperty("status").GetString()=="pending")continue;
                var user=poll.GetProperty("user");var candidate=new SavedAccount(user.GetProperty("id").GetString(),user.GetProperty("name").GetString());
                var token=poll.GetProperty("token").GetString();var game=poll.GetProperty("lanvevex_token").GetString();
                // The game token must be exactly 64 lowercase hex characters. Otherwise nothing is
                // stored and the sign-in fails.
                if(game==null||!Regex.IsMatch(game,"^[a-f0-9]{64}$"))throw new InvalidOperationException("Invalid game token returned by LANVEVEX.");
                // Reads the previous bearer before overwriting it so it can be revoked afterwards.
                // Stale password and game-token entries are removed before the new game token and
                // bearer are saved.
                var old=Credentials.Get(Target(candidate.Id));Credentials.Remove(PasswordTarget(candidate.Id));Credentials.Remove(GameTokenTarget(candidate.Id));Credentials.Save(GameTokenTarget(candidate.Id),game);Credentials.Save(Target(candidate.Id),token);
                // RemoveAll followed by Add replaces any entry with the same id by a fresh
                // SavedAccount. This also drops an earlier Unusable flag.
                saved.RemoveAll(x=>x.Id==candidate.Id);saved.Add(candidate);Persist();Activate(candidate);Status.Text="Account saved securely on this Windows account.";
                // A repeated approval reuses this LANVEVEX account ID; revoke the replaced bearer best-effort.
                if(old!=null)try{await Call("revoke",new{},default,old);}catch{Status.Text+=" Previous session could not be revoked; it will expire automatically.";}
                return;
            }
            // Reached only after all 120 polls came back pending or 503.
            Status.Text="Sign-in expired. Try again.";
        }
        catch(OperationCanceledException){Status.Text="Sign-in cancelled or timed out.";}
        catch(Exception ex){Status.Text="Unable to sign in: "+ex.Message;}
        finally{login?.Dispose();login=null;Code.Text="";CancelButton.Visibility=Visibility.Collapsed;Busy(false);}
    }

    /// <summary>
    /// Stores the account as the main account and loads its bearer into activeToken, which
    /// ValidateActive uses later. It does not check that the bearer exists.
    /// </summary>
    void Activate(SavedAccount account){
        MainAccount.Save(account.Id);ActiveAccount=account;activeToken=Credentials.Get(Target(account.Id));RefreshQuickAccounts();PasswordStatus.Text=Credentials.Get(GameTokenTarget(account.Id))==null?"Link this account again to generate its game token.":"Game login token saved securely. No password required.";Identity.Text="Hello, "+account.Name;Detail.Text="Main account for game login · Change it in Network accounts";RefreshAccountBranches();
    }
    async void SwitchAccount(object sender,RoutedEventArgs e){var account=Accounts.SelectedItem as SavedAccount;if(account!=null)await SwitchToAccount(account);}
    /// <summary>
    /// Clears the active account and branches before verifying. A failed check therefore leaves no
    /// account active, and only a 401 also invalidates the account's credentials.
    /// </summary>
    async Task SwitchToAccount(SavedAccount account)
    {
        if(busy||launchingGame)return;
        if(account.Unusable){Status.Text="This account is unavailable. Link it again using Add account.";return;}
        if(!RequirePin())return;
        Busy(true);ActiveAccount=null;activeToken=null;Library.SetBranches(Array.Empty<GameBranch>());PasswordStatus.Text="Checking saved account.";Identity.Text="Checking account…";Detail.Text="";
        try
        {
            var token=Credentials.Get(Target(account.Id))??throw new InvalidOperationException("Please add this account again.");
            var user=await Call("me",new{},default,token);if(user.GetProperty("user").GetProperty("id").GetString()!=account.Id)throw new InvalidOperationException("Account identity mismatch.");
            Activate(account);Status.Text="Switched to "+account.Name;
        }
        catch(Exception ex){if(ex is ApiException a&&a.Status==HttpStatusCode.Unauthorized)Invalidate(account);ActiveAccount=null;activeToken=null;Library.SetBranches(Array.Empty<GameBranch>());Identity.Text="No account selected";Detail.Text="Open Network accounts to select or link your main account.";Status.Text=ex.Message;}
        finally{Busy(false);}
    }
    /// <summary>
    /// Revokes the server session before deleting anything locally. If revoke throws, the account
    /// and its credentials stay so removal can be retried. Without a stored bearer, revoke is
    /// skipped and only local data is removed.
    /// </summary>
    async void RemoveAccount(object sender,RoutedEventArgs e)
    {
        if(busy||launchingGame||Accounts.SelectedItem is not SavedAccount account)return;if(!RequirePin())return;Busy(true);
        try
        {
            var old=Credentials.Get(Target(account.Id));if(old!=null)await Call("revoke",new{},default,old);Credentials.Remove(Target(account.Id));Credentials.Remove(PasswordTarget(account.Id));Credentials.Remove(GameTokenTarget(account.Id));MainAccount.Forget(account.Id);saved.RemoveAll(x=>x.Id==account.Id);Persist();
            if(ActiveAccount?.Id==account.Id){PasswordStatus.Text="No active account.";ActiveAccount=null;activeToken=null;Library.SetBranches(Array.Empty<GameBranch>());Identity.Text="No account selected";Detail.Text="Open Network accounts to select or link your main account.";}Status.Text="Account removed and its launcher session revoked.";
        }
        catch(Exception ex){Status.Text="Removal incomplete; account kept so you can retry. "+ex.Message;}finally{Busy(false);}
    }
    /// <summary>
    /// Cancelling the login source makes the pending delay or poll in AddAccount throw
    /// OperationCanceledException.
    /// </summary>
    void CancelLogin(object sender,RoutedEventArgs e)=>login?.Cancel();

    /// <summary>
    /// Only clears the main-account preference and the active state. Saved accounts and their
    /// credentials stay for switching.
    /// </summary>
    void SignOut(object sender,RoutedEventArgs e)
    {
        if(busy||launchingGame)return;
        if(System.Windows.MessageBox.Show(this,L.T("Are you sure you want to log out?"),L.T("Log out"),System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Question)!=System.Windows.MessageBoxResult.Yes)return;
        MainAccount.Save(null);PasswordStatus.Text="No active account.";ActiveAccount=null;activeToken=null;Library.SetBranches(Array.Empty<GameBranch>());Identity.Text="No active account";Detail.Text="Saved accounts remain available for switching.";Status.Text="Account deactivated. Use Remove to revoke and forget a saved account.";
    }
    /// <summary>
    /// Each step has its own try, so one failure does not stop the rest. A failed Persist falls
    /// back to Refresh, and a failed credential removal tells the user to clear the entries in
    /// Windows Credential Manager. The notice key includes the account id.
    /// </summary>
    void Invalidate(SavedAccount account)
    {
        AddNotice("account:unavailable:"+account.Id,"Account access expired",account.Name+": link this account again to restore launcher access.","Open account",ShowAccounts);
        account.Unusable=true;try{Persist();}catch{Refresh();}try{MainAccount.Forget(account.Id);}catch{}if(ActiveAccount?.Id==account.Id){ActiveAccount=null;activeToken=null;Library.SetBranches(Array.Empty<GameBranch>());Identity.Text="Sign in again";Detail.Text="Your saved session is no longer valid.";}try{Credentials.Remove(Target(account.Id));Credentials.Remove(PasswordTarget(account.Id));Credentials.Remove(GameTokenTarget(account.Id));PasswordStatus.Text="Saved tokens cleared. Add this account again.";}catch{PasswordStatus.Text="Session invalid. Windows could not remove its saved credentials; use Windows Credential Manager to remove this account's LANVEVEX entries.";}
    }

    /// <summary>
    /// Skips while busy or while a check is already running. The account and token are captured
    /// before the await, and a later 401 invalidates only if both are still active, so a switch
    /// during the request is not undone.
    /// </summary>
    async void ValidateActive(object sender,EventArgs e)
    {
        if(busy||launchingGame||validating||ActiveAccount is not {} account||activeToken is not {} token)return;
        validating=true;
        try{await Call("me",new{},default,token);}
        catch(ApiException ex) when(ex.Status==System.Net.HttpStatusCode.Unauthorized)
        {if(ActiveAccount?.Id==account.Id&&activeToken==token){Invalidate(account);Status.Text="LANVEVEX session rejected. Link this account again to generate a new game token.";}}
        catch(Exception){if(ActiveAccount?.Id==account.Id)Status.Text="LANVEVEX validation unavailable. Saved credentials retained; online validation is required before game login.";}
        finally{validating=false;}
    }

    /// <summary>
    /// Every call bumps transferGeneration and captures the new value. The returned reporter
    /// ignores reports once a later reporter exists or FinishTransferProgress has run.
    /// Progress&lt;T&gt; posts reports to the context it was created on.
    /// </summary>
    IProgress<TransferProgress> CreateTransferProgress()
    {
        BeginTransfer();
        var current=++transferGeneration;DownloadPanel.Visibility=Visibility.Hidden;ShowTransferProgress(new("Preparing operation",0,0));
        return new Progress<TransferProgress>(p=>{if(current==transferGeneration){CrashLog.Progress(p);ShowTransferProgress(p);}});
    }

    /// <summary>
    /// Incrementing the generation silences every outstanding reporter.
    /// </summary>
    void FinishTransferProgress()
    {
        transferGeneration++;
        CancelTransfer.Visibility=PauseTransfer.Visibility=Visibility.Collapsed;
        DownloadPanel.Visibility=Visibility.Hidden;
    }

    public void ShowTransferProgress(TransferProgress p)
    {
        transferDisplay.Accept(p);
        RenderTransfer();
    }
    public void Report(string message)
    {
        Status.Text=message;
        Status.ToolTip=message;
    }
    /// <summary>
    /// Stores a retry closure with the same arguments. It captures the owning game before the
    /// await, since Library's selection can change during the transfer.
    /// </summary>
    public async Task GameOperation(Func<IProgress<TransferProgress>,System.Threading.CancellationToken,Task<string>> action,Action<string> complete,bool localPatch=false,bool pausable=false,string operation=null,string location=null)
    {
        if(busy||launchingGame||launchingGame)return;
        // A queued install must report progress inside the row selected by the user,
        // even if a different game is highlighted while the queue drains.
        transferTitleOverride=activeQueued?.Title;retryGame=transferGame??Library.SelectedGame;transferIntent=operation??"";transferLocation=location??Library.SelectedRoot??"";transferRetry=()=>GameOperation(action,complete,localPatch,pausable,operation,location);Busy(true);gameOperation=new();TransferPanel.Visibility=CancelTransfer.Visibility=Visibility.Visible;
        // A transfer selector can present a different preview while this operation
        // is running. Capture the owning game so completion runs against it, then
        // restore the selection that was current when the operation finished.
        var operationGame=retryGame;
        CrashLog.Write($"OPERATION game={retryGame?.Id} intent={transferIntent} root={transferLocation}");
        CancelTransfer.Content="×";var progress=CreateTransferProgress();
        try
        {
            // When pausable, each run of the lambda makes a fresh reporter, which supersedes the
            // one created just above and any from earlier runs. The non-pausable path uses the
            // reporter created above.
            var result=pausable?await this.RunPausable(token=>action(CreateTransferProgress(),token),gameOperation.Token):await action(progress,gameOperation.Token);
            // Selects the operation's game only while complete runs, then restores the selection
            // from after the await. An exception from complete is reported as Failed.
            var selected=Library.SelectedGame;
            try{if(operationGame!=null)Library.SelectForOperation(operationGame);complete(result);}
            finally{if(selected!=null)Library.SelectForOperation(selected);}
            SetTransferResult(TransferStage.Complete,null);
            CrashLog.Write("OPERATION COMPLETED");
        }
        catch(OperationCanceledException){CrashLog.Write("OPERATION CANCELLED");SetTransferResult(TransferStage.Cancelled,transferIntent=="Uninstall"?"Deletion stopped. Some files may already be removed; retry uninstall or verify before playing.":"Stopped safely. Completed download pieces and recovery data are retained. Retry to continue; extraction may restart.");}
        catch(Exception ex){CrashLog.Error("Game operation",ex);SetTransferResult(TransferStage.Failed,ex.Message);TransferDetails.Visibility=Visibility.Visible;Status.ToolTip=ex.Message;}
        finally{CrashLog.Write("OPERATION END");gameOperation.Dispose();gameOperation=null;FinishTransferProgress();Busy(false);}
    }
    /// <summary>
    /// A restored transfer that is not queued is cancelled at once, with no confirmation.
    /// Otherwise, after confirmation, both the game operation and any self-update are cancelled,
    /// whichever exists.
    /// </summary>
    void CancelGameOperation(object sender,RoutedEventArgs e){
        if(restoredTransfer!=null&&activeQueued==null){restoredTransfer.Status="Cancelled";restoredTransfer=null;SetTransferResult(TransferStage.Cancelled,null);return;}
        if(!OperationConfirm.Show(this,"Cancel operation?",L.T(transferIntent=="Uninstall"?"Files already deleted cannot be restored. You can retry uninstalling the remaining files.":"Downloaded files and recovery data will be kept. Retry to continue; extraction may restart."),"Cancel operation"))return;
        gameOperation?.Cancel();selfUpdateCancellation?.Cancel();
    }

    /// <summary>
    /// Races the bridge against the game process exiting. If the process ends first, the bridge is
    /// disposed and the serving task is still awaited for its result. A faulted serving task goes
    /// to the catch.
    /// </summary>
    async Task ObserveSeiyaLogin(SeiyaLoginBridge bridge, Process process)
    {
        try
        {
            var serving=bridge.ServeAsync(process.Id);
            var exit=process.WaitForExitAsync();
            var finished=await Task.WhenAny(serving,exit);
            if(finished==exit)bridge.Dispose();
            var delivered=await serving;
            Status.Text=delivered?"Saint Seiya received the selected account. Game login results appear inside the game.":"Saint Seiya login handoff expired or the game closed. You can retry Play after closing the game.";
        }
        catch{Status.Text="Saint Seiya login handoff failed. Close the game and retry Play.";}
        finally{bridge.Dispose();process.Dispose();}
    }

    /// <summary>
    /// Runs at most once. After a successful update it only reports that and skips the check. A
    /// pending update transaction is recovered by handing off and shutting down, and
    /// --update-failed suppresses the check. StartAutomaticUpdates runs on every path, including
    /// after a shutdown request.
    /// </summary>
    async void SelfUpdateStartup(object sender,EventArgs e){
        if(selfUpdateStarted)return;selfUpdateStarted=true;
        LauncherUpdateStatus.Text="Launcher " + SelfUpdater.CurrentVersion;
        try{
            if(SelfUpdater.AcknowledgeStartup()){LauncherUpdateStatus.Text+=" · updated successfully";return;}
            if(Lanvevex.Updates.UpdateTransaction.Pending(SelfUpdater.InstallDirectory)){
                Busy(true);LauncherUpdateStatus.Text="Recovering an interrupted launcher update…";
                // Busy(true) is not released here because the application shuts down; the catch
                // releases it if the handoff fails.
                await SelfUpdater.Handoff(SelfUpdater.PrepareRecovery());launcherHandoff=true;automaticLifetime.Cancel();WpfApplication.Current.Shutdown();return;
            }
            if(Environment.GetCommandLineArgs().Contains("--update-failed")){LauncherUpdateStatus.Text="Update failed; previous launcher retained. See SelfUpdates result logs.";return;}
            await CheckForSelfUpdate();
        }catch(Exception x){LauncherUpdateStatus.Text="Launcher recovery needs attention: "+x.Message;Busy(false);}
        finally{StartAutomaticUpdates();}
    }
    async void CheckLauncherUpdates(object sender,RoutedEventArgs e)=>await CheckForSelfUpdateCore(manual:true);
    Task CheckForSelfUpdate()=>CheckForSelfUpdateCore(manual:false);
    /// <summary>
    /// Gates run in order: the automatic-retry block (a manual check resets it), re-entry and
    /// shutdown state, and then busy work, which sets pendingSelfUpdate so Busy(false) retries. The
    /// linked source stops the update when automaticLifetime is cancelled or CancelGameOperation
    /// cancels it.
    /// </summary>
    async Task CheckForSelfUpdateCore(bool manual)
    {
        if(!manual&&LauncherUpdateRetry.IsBlocked){LauncherUpdateStatus.Text="Automatic launcher updates paused after a failed attempt. Use Check for Updates to retry.";return;}
        if(manual)LauncherUpdateRetry.Reset();
        if(checkingSelfUpdate||automaticLifetime.IsCancellationRequested||closeAfterWork||launcherHandoff)return;
        // acquired and ownsBusy are set together once the install starts. The finally block
        // releases the transfer panel and Busy only in that case.
        checkingSelfUpdate=true;bool acquired=false,ownsBusy=false;
        selfUpdateCancellation=CancellationTokenSource.CreateLinkedTokenSource(automaticLifetime.Token);
        try{
            var config=SelfUpdater.Configuration();
            if(config==null){LauncherUpdateStatus.Text="Launcher " + SelfUpdater.CurrentVersion + " · update feed not configured";return;}
            LauncherUpdateStatus.Text="Checking launcher updates…";
            var update=await SelfUpdater.Check(config,selfUpdateCancellation.Token);
            if(update==null){LauncherUpdateStatus.Text="Launcher " + SelfUpdater.CurrentVersion + " is up to date.";return;}
            NotifyLauncherUpdate(update.Value.manifest.Version);
            if(!manual&&Environment.GetCommandLineArgs().Contains("--update-failed")){LauncherUpdateStatus.Text="Automatic launcher updates paused after a failed restart. Use Check for Updates to retry.";return;}
            // The !selfUpdateStarted test also defers a check that arrives before startup has
            // finished its own update work.
            if(busy||launchingGame||maintenanceReserved||!selfUpdateStarted){pendingSelfUpdate=true;LauncherUpdateStatus.Text="Launcher " + update.Value.manifest.Version + " will update after the current operation finishes.";return;}
            if(!LauncherUpdatePreference.Accept(this,update.Value.manifest.Version,manual))return;
            AutomaticLauncherUpdates.IsChecked=LauncherUpdatePreference.Automatic;
            transferTitleOverride="LANVEVEX Launcher";transferLocation=SelfUpdater.InstallDirectory;transferIntent="Launcher update";retryGame=null;transferRetry=CheckForSelfUpdate;
            Busy(true);ownsBusy=true;acquired=true;TransferPanel.Visibility=CancelTransfer.Visibility=Visibility.Visible;
            LauncherUpdateStatus.Text="Installing launcher " + update.Value.manifest.Version + ". The launcher will restart automatically.";
            // This first CreateTransferProgress resets the panel. Its reporter is discarded,
            // because each run under RunPausable creates its own.
            CreateTransferProgress();var prepared=await this.RunPausable(token=>SelfUpdater.Prepare(update.Value.manifest,update.Value.location,CreateTransferProgress(),token),selfUpdateCancellation.Token);
            // A last cancellation check precedes the handoff. After that the cancel button is
            // hidden, and the application shuts down once the handoff completes.
            selfUpdateCancellation.Token.ThrowIfCancellationRequested();CancelTransfer.Visibility=Visibility.Collapsed;await SelfUpdater.Handoff(prepared);launcherHandoff=true;automaticLifetime.Cancel();WpfApplication.Current.Shutdown();
        }catch(OperationCanceledException x){if(ownsBusy)LauncherUpdateRetry.Block();CrashLog.Error("Launcher update cancelled active="+ownsBusy,x);LauncherUpdateStatus.Text="Launcher update cancelled or timed out. Current version retained.";if(ownsBusy)SetTransferResult(TransferStage.Cancelled,LauncherUpdateStatus.Text);}
        catch(Exception x){if(ownsBusy)LauncherUpdateRetry.Block();CrashLog.Error("Launcher update failed active="+ownsBusy,x);LauncherUpdateStatus.Text="Launcher update unavailable: "+x.Message;if(ownsBusy)SetTransferResult(TransferStage.Failed,x.Message);}
        finally{checkingSelfUpdate=false;selfUpdateCancellation.Dispose();selfUpdateCancellation=null;if(acquired){FinishTransferProgress();Busy(false);}}
    }
}
