/*
 * Runs a WPF game-library panel. It loads a catalog of game profiles and keeps per-game settings
 * in a JSON file under local app data: known client roots, the selected root, language, branch,
 * executable and toggles. For the selected game it shows install, update, verify and play state.
 * Most long-running actions go through Host.GameOperation, whose success callback updates settings
 * and calls Info; Info refills the controls and then either starts a server version check or
 * redraws through RefreshPresentation. Play readiness depends on a verified.json proof in the
 * client's .lanvevex-cpw folder that matches the revision fetched by ForceClientVersionCheck. The
 * loading flag mutes selection handlers while controls are refilled, and a one-second timer keeps
 * running-client state current.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
namespace Lanvevex;
public partial class GameLibrary:UserControl{
 /// <summary>
 /// maintenancePreparing stops MaintainInstallation from being entered again before its operation
 /// starts. operationBusy mirrors SetBusy. temporaryGameSelection keeps selections made by code
 /// from being saved as the user's choice. loading mutes selection and checkbox handlers while Info
 /// or SelectGame refill controls. dependencyBusy blocks overlapping dependency checks.
 /// advertisedRevision stays null until a server version check succeeds, and every readiness test
 /// treats null as not ready. versionRequest belongs to the newest version check and is compared by
 /// reference to discard stale replies.
 /// </summary>
 bool maintenancePreparing,operationBusy,temporaryGameSelection,loading,dependencyBusy;int? advertisedRevision;readonly GameProfile[] profiles;CancellationTokenSource? versionRequest;
 /// <summary>
 /// availableBranches starts empty and is replaced as a whole by SetBranches. JdZoneCounts starts
 /// with no zones and a zero count until SetJdZoneCounts supplies data.
 /// </summary>
 GameBranch[] availableBranches=[];public JdZoneClientCounts JdZoneCounts{get;private set;}=new(new Dictionary<int,int>(),0);
 /// <summary>
 /// One client is shared by all instances. Each news request gives up after 15 seconds, and
 /// HttpClient rejects any response body above 2,097,152 bytes (2 MiB); RefreshNews sees either
 /// case as a failed fetch.
 /// </summary>
 private static readonly HttpClient newsClient=new(){Timeout=TimeSpan.FromSeconds(15),MaxResponseContentBufferSize=2_097_152};
 /// <summary>
 /// Keyed by game id plus news URL. The entry stores the fetch Task itself, so a second refresh
 /// inside the cache window awaits the same request instead of starting another.
 /// </summary>
 private readonly Dictionary<string,(DateTime LoadedUtc,Task<PlatformNews[]> Task)> newsCache=[];
 readonly string statePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANVEVEX","Launcher","games.json");
 /// <summary>
 /// Per-game settings keyed by profile id. After the constructor runs, every catalog profile has an
 /// entry, and the many state[g.Id] lookups below depend on that.
 /// </summary>
 Dictionary<string,GameSettings> state=[];
 readonly DispatcherTimer runningTimer=new(){Interval=TimeSpan.FromSeconds(1)};
 /// <summary>
 /// The order matters. The catalog loads first, then saved settings are read, stale paths are
 /// pruned and missing profiles get default settings. Only then is the list bound and the saved
 /// selection restored, which fires SelectGame against complete state.
 /// </summary>
 public GameLibrary(){InitializeComponent();
  profiles=GameCatalog.Load(Path.Combine(AppContext.BaseDirectory,"games.catalog.json"));
  // A missing, unreadable or malformed settings file leaves state empty instead of failing
  // construction.
  try{if(File.Exists(statePath))state=JsonSerializer.Deserialize<Dictionary<string,GameSettings>>(File.ReadAllText(statePath))??[];}catch{}
  // Client roots whose folders no longer exist are dropped at startup. A selected root that has
  // vanished is cleared, so SelectGame falls back to the first remaining client.
  foreach(var s in state.Values){s.Clients.RemoveAll(p=>!Directory.Exists(p));if(s.Selected!=null&&!Directory.Exists(s.Selected))s.Selected=null;}
  foreach(var g in profiles)if(!state.ContainsKey(g.Id))state[g.Id]=new();
  foreach(var g in profiles)g.ClientLanguageBadge=GameLanguages.For(g).FirstOrDefault(l=>l.Code==GameLanguages.Resolve(g,state[g.Id].Language));
  Games.ItemsSource=profiles;Games.SelectedItem=RestoreSelectedGame();
  // Detection and the startup status pass run on Loaded because they go through Host, which needs
  // the control to sit in a window. Detect(false) adds any found clients to memory without saving.
  Loaded+=(_,_)=>{Detect(false);RefreshStartupStatuses();runningTimer.Start();};
  // Unloading stops the once-per-second refresh and cancels any version check still in flight.
  Unloaded+=(_,_)=>{runningTimer.Stop();versionRequest?.Cancel();};
  runningTimer.Tick+=(_,_)=>RefreshRunning();
 }
 /// <summary>Existing installation roots that must remain consistent during maintenance.</summary>
 public static IEnumerable<string> UpdateRoots(GameSettings settings)
  =>settings.Clients.Append(settings.Selected!).Where(p=>!string.IsNullOrWhiteSpace(p)).Cast<string>().Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Lists every installation the background updater should patch. Each existing root from
 /// UpdateRoots is expanded: language-capable games use their per-language update clients, other
 /// games use the root alone. A client is returned only if it has a recognized executable, a
 /// non-blank patch source and a readable configuration; an IOException skips it. The seen set,
 /// keyed "gameId|fullPath", returns a client reached through both Clients and Selected only once.
 /// Each returned client is followed directly by any branch of the same game that has an executable
 /// in its branch folder, using that branch's own configuration and URL.
 /// </summary>
 public IEnumerable<AutomaticGameUpdate> AutomaticTargets(){var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var game in profiles)if(state.TryGetValue(game.Id,out var settings))foreach(var configured in UpdateRoots(settings))if(Directory.Exists(configured)){var clients=JdLanguages.Supports(game)?JdLanguages.UpdateClients(game,configured).Select(c=>(c.Root,(string?)c.Language)):[(configured,null)];foreach(var (client,language) in clients)if(GameCatalog.Executable(game,client)!=null&&seen.Add(game.Id+"|"+Path.GetFullPath(client))){var source=language==null?GameCatalog.PatchSource(game):JdLanguages.Feed(language);if(string.IsNullOrWhiteSpace(source))continue;CpwGame configuration;try{configuration=JdLanguages.Configuration(game,language);}catch(IOException){continue;}yield return new(game,client,language,configuration,source,settings.AutoCompact);foreach(var branch in availableBranches.Where(b=>b.Game==game.Id))if(GameCatalog.Executable(game,branch.Root(client))!=null&&seen.Add(game.Id+"|"+Path.GetFullPath(branch.Root(client))))yield return new(game,branch.Root(client),language,branch.Configuration(game),branch.Url,settings.AutoCompact,branch);}}
 }
 /// <summary>
 /// Holds the keys of targets whose automatic baseline repair was already attempted. RunAutomatic
 /// passes the set to target.Apply, and AutomaticRepairBlocked reads it.
 /// </summary>
 HashSet<string> attemptedBaselineRepairs=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Callers use this to skip targets that target.Apply has already placed in the attempted-repair
 /// set.
 /// </summary>
 public bool AutomaticRepairBlocked(AutomaticGameUpdate target)=>attemptedBaselineRepairs.Contains(target.Key);
 /// <summary>Silently apply an update to one installation.</summary>
 public async Task RunAutomatic(AutomaticGameUpdate target,bool verify=false){Host.transferGame=target.Game;try{
  // A target whose automatic full repair failed stays in attemptedBaselineRepairs and is skipped.
  await Host.GameOperation(async(progress,ct)=>{await target.Apply(verify,attemptedBaselineRepairs,progress,ct);return target.Root;},_=>Info(),false,true,verify?"Verification":"Update",target.Root);
 }finally{Host.transferGame=null;}}
 /// <summary>
 /// Falls back to the built-in Live branch when nothing is selected, so SelectedBranch is never
 /// null.
 /// </summary>
 public GameBranch SelectedBranch=>BranchChoice.SelectedItem as GameBranch??GameBranch.Live;
 /// <summary>The regular installation always remains the base. Branches stay beside it.</summary>
 public string? RegularRoot{get{var b=BaseRoot;return b!=null&&SelectedGame is {} g&&JdLanguages.Supports(g)?JdLanguages.Root(b,SelectedLanguage??"en-US"):BaseRoot;}}
 /// <summary>
 /// Live uses the language-specific configuration, and every other branch supplies its own. Both
 /// paths dereference SelectedGame with !, so callers check for a game first or wrap the call in
 /// try, as RunCpw and ApplyManualPatch do.
 /// </summary>
 CpwGame SelectedConfiguration=>SelectedBranch.Id=="live"?JdLanguages.Configuration(SelectedGame!,SelectedLanguage):SelectedBranch.Configuration(SelectedGame!);
 /// <summary>
 /// Every branch is validated before any is stored, so a Validate failure leaves the previous list
 /// in place. Passing true lets RefreshBranches skip a new version check when neither the root nor
 /// the patch source changed.
 /// </summary>
 public void SetBranches(GameBranch[] branches){foreach(var branch in branches)branch.Validate();availableBranches=branches;RefreshBranches(true);}
 void RefreshBranches(bool preserveVersion=false)
 {
  if(SelectedGame==null)return;
  // Root, patch source and saved branch id are captured before rebinding, because rebinding
  // changes SelectedBranch and with it both derived values. loading mutes SelectBranch, so the
  // selection made by code is not saved.
  var previousRoot=SelectedRoot;var previousSource=SelectedPatchSource;var previous=Settings.Branch;loading=true;
  BranchChoice.ItemsSource=new[]{GameBranch.Live}.Concat(availableBranches.Where(b=>b.Game==SelectedGame.Id)).ToArray();
  // A version check runs unless preserveVersion is set and both root and source stayed the same.
  // For example, a branch update that keeps Live on the same root and feed only redraws.
  BranchChoice.SelectedItem=BranchChoice.Items.Cast<GameBranch>().FirstOrDefault(b=>b.Id==previous)??GameBranch.Live;loading=false;Info(!preserveVersion||previousRoot!=SelectedRoot||previousSource!=SelectedPatchSource);
 }
 /// <summary>
 /// A user's branch choice is saved at once and triggers a full Info refresh with a new version
 /// check.
 /// </summary>
 void SelectBranch(object sender,SelectionChangedEventArgs e){if(loading||SelectedGame==null)return;Settings.Branch=SelectedBranch.Id;Save();Info();}
 /// <summary>
 /// Needs an installed regular root to pass to branch.Install and a non-Live branch.
 /// Host.AuthorizeBranch runs inside the operation before the install work. The operation returns
 /// the branch root derived from the regular root.
 /// </summary>
 async void InstallBranch(object sender,RoutedEventArgs e){if(operationBusy||SelectedGame is not {} game||RegularRoot is not {} source||SelectedBranch.Id=="live")return;var branch=SelectedBranch;await Host.GameOperation(async(progress,ct)=>{await Host.AuthorizeBranch(game,branch);await Task.Run(()=>branch.Install(game,source,progress,ct),ct);return branch.Root(source);},_=>Info(),false,true,"Branch installation",branch.Root(source));}
 /// <summary>Known per-game client limits; all other profiles use one client.</summary>
 public static int ClientLimit(GameProfile game)=>game.Id switch{
  "jd-reborn"=>7,
  "jd-classic"=>5,
  "seiya-reborn"=>3,
  "swordsman-reborn"=>6,
  _=>1};
 /// <summary>Only this installation's executable.</summary>
 public static bool ExactClientRunning(string executable)
 {
  var full=Path.GetFullPath(executable);
  // Finds processes with the same file name, opens each one and compares its full image path,
  // ignoring case, with this installation's executable. Processes that cannot be opened are
  // skipped, and every opened handle is closed in finally. The 32768-character buffer leaves room
  // for long paths.
  foreach(var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(full))){using(process){var h=OpenProcess(0x1000,false,process.Id);if(h==nint.Zero)continue;try{var sb=new StringBuilder(32768);var size=sb.Capacity;if(QueryFullProcessImageName(h,0,sb,ref size)&&string.Equals(full,sb.ToString(),StringComparison.OrdinalIgnoreCase))return true;}finally{CloseHandle(h);}}}
  return false;
 }
 /// <summary>
 /// Win32 imports that read a process's image path from a handle. OpenProcess returns zero on
 /// failure, which the callers treat as "skip this process".
 /// </summary>
 [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)]static extern nint OpenProcess(uint access,bool inherit,int id);
 [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]static extern bool QueryFullProcessImageName(nint handle,int flags,StringBuilder name,ref int size);
 [System.Runtime.InteropServices.DllImport("kernel32.dll")]static extern bool CloseHandle(nint handle);
 /// <summary>
 /// Counts every known client location of the game, not only the selected root.
 /// </summary>
 public int RunningClients(GameProfile game)=>RunningClientSessions(game).Count;
 /// <summary>Running clients known to this launcher, including branch and language installations.</summary>
 public List<AccountClientSession> RunningClientSessions(GameProfile game){var executables=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var root in state[game.Id].Clients)foreach(var client in JdLanguages.Supports(game)?[root,JdLanguages.Root(root,"cn-CN"),JdLanguages.Root(root,"ru-RU")]:new[]{root}){foreach(var executable in game.Executables)executables.Add(Path.GetFullPath(Path.Combine(client,executable)));var store=Path.Combine(client,".lanvevex-branches");if(Directory.Exists(store))foreach(var dir in Directory.EnumerateDirectories(store))foreach(var executable in game.Executables)executables.Add(SafeFiles.Under(dir,"client/"+executable));}if(SelectedGame?.Id==game.Id&&SelectedExecutable is{} selected)executables.Add(Path.GetFullPath(selected));var sessions=new List<AccountClientSession>();foreach(var name in executables.Select(Path.GetFileNameWithoutExtension).Distinct(StringComparer.OrdinalIgnoreCase))foreach(var process in Process.GetProcessesByName(name!)){using(process){var h=OpenProcess(0x1000,false,process.Id);if(h==nint.Zero)continue;try{var sb=new StringBuilder(32768);var size=sb.Capacity;if(QueryFullProcessImageName(h,0,sb,ref size)&&executables.Contains(sb.ToString())){try{sessions.Add(new("",game.Id,"live",process.Id,process.StartTime.ToUniversalTime().Ticks,sb.ToString()));}catch(System.ComponentModel.Win32Exception){}catch(InvalidOperationException){}}}finally{CloseHandle(h);}}}return sessions;}
 public bool CheckClientLimit(GameProfile game)
 {
  // jd-reborn is never blocked here. Its limit is shown per zone from JdZoneCounts instead of
  // being counted from local processes.
  if(game.Id=="jd-reborn")return true;
  int count=RunningClients(game),limit=ClientLimit(game);if(count<limit)return true;
  Host.Report($"{game.Name}: client limit reached ({count}/{limit}). Close a client before starting another.");
  return false;
 }
 /// <summary>
 /// The label is refreshed at once only while jd-reborn is on screen. Otherwise the counts are
 /// picked up by the next RefreshClientCount.
 /// </summary>
 public void SetJdZoneCounts(JdZoneClientCounts counts){JdZoneCounts=counts;if(SelectedGame?.Id=="jd-reborn")RefreshClientCount();}
 void RefreshClientCount()
 {
  if(SelectedGame is not {} g)return;
  if(g.Id=="jd-reborn")
  {
   ClientCount.Text=JdZoneCounts.Label(7);
   ClientCount.ToolTip=L.T("Jade Dynasty allows seven clients per zone. Clients at server selection are counted after login.");
   // The label turns orange-red as soon as any single zone reaches seven clients.
   ClientCount.Foreground=JdZoneCounts.Zones.Values.Any(n=>n>=7)?Brushes.OrangeRed:Brushes.LightSteelBlue;return;
  }
  // Other games count matching local processes against ClientLimit. For example, 3 running
  // seiya-reborn clients against its limit of 3 show "3 / 3" in orange-red.
  ClientCount.ToolTip=null;int count=RunningClients(g),limit=ClientLimit(g);
  ClientCount.Text=$"Running clients: {count} / {limit}";ClientCount.Foreground=count>=limit?Brushes.OrangeRed:Brushes.LightSteelBlue;
 }
 /// <summary>
 /// A game counts as installed when any listed root exists and, for language-capable games, any of
 /// the three language clients is installed there; for other games its executable must be found. IO
 /// or access errors count that root as not installed instead of failing the query.
 /// </summary>
 public IEnumerable<GameProfile> InstalledGames()=>profiles.Where(g=>state[g.Id].Clients.Any(root=>{try{return Directory.Exists(root)&&(JdLanguages.Supports(g)?new[]{"en-US","cn-CN","ru-RU" }.Any(language=>JdLanguages.Installed(g,root,language)):GameCatalog.Executable(g,root)!=null);}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}));
 /// <summary>
 /// The right-clicked card is selected before the menu is built, so installed and the menu actions
 /// refer to that game. Setting Handled stops the event from routing further.
 /// </summary>
 void GameRightClick(object sender,MouseButtonEventArgs e){var item=ItemsControl.ContainerFromElement(Games,e.OriginalSource as DependencyObject) as ListBoxItem;if(item?.DataContext is not GameProfile g)return;Games.SelectedItem=g;var menu=new ContextMenu();bool installed=SelectedRoot!=null&&Directory.Exists(SelectedRoot);Item("Check for Updates",UpdateClient,!operationBusy);Item("Open Game Folder",OpenGameDirectory,installed);Item("Uninstall",UninstallGame,installed&&!operationBusy);menu.PlacementTarget=item;menu.IsOpen=true;e.Handled=true;void Item(string name,RoutedEventHandler action,bool enabled){var menuItem=new MenuItem{Header=L.T(name),IsEnabled=enabled};menuItem.Click+=action;menu.Items.Add(menuItem);}}
 async void UninstallGame(object sender,RoutedEventArgs e)=>await MaintainInstallation(false);
 async void MoveGame(object sender,RoutedEventArgs e)=>await MaintainInstallation(true);
 async Task MaintainInstallation(bool move)
 {
  // Only the Live view can be moved or uninstalled, because branch roots are derived from the
  // regular root.
  if(SelectedBranch.Id!="live"){Host.Report("Switch to Live before moving or uninstalling the installation. Branch clients stay with their regular client.");return;}
  if(operationBusy||maintenancePreparing||SelectedGame is not {} game||SelectedRoot is not{} root)return;
  // The maintenance reservation blocks other maintenance while checks and dialogs run. It is
  // handed back before GameOperation starts, and the finally also releases it on every early
  // return.
  if(!Host.TryReserveMaintenance())return;maintenancePreparing=true;SetBusy(true);
   try{
    // These running-client checks fail fast before the user is asked anything. They are repeated
    // inside the operation once the leases are held, because a client may start while the dialog
    // is open.
    if(RunningClients(game)>0)throw new IOException("Close all live and branch clients before moving or uninstalling this game.");
    if(IsRunning(game,root))throw new IOException("Close this game before changing its installation.");
    // Keep multi-language installations together. Other language clients must
    // be closed before removing the common English/base directory.
    if(JdLanguages.Supports(game)&&BaseRoot==root&&new[]{"cn-CN","ru-RU"}.Any(l=>IsRunning(game,JdLanguages.Root(root,l))))throw new IOException("Close all language clients first.");
    // Deletion only goes ahead on a folder that has an executable, holds .lanvevex-cpw data, or is
    // a listed client.
    if(GameCatalog.Executable(game,root)==null&&!Directory.Exists(SafeFiles.Under(root,".lanvevex-cpw"))&&!Settings.Clients.Contains(BaseRoot??root,StringComparer.OrdinalIgnoreCase))throw new IOException("Select a recognized game installation.");
    // Language roots are derived from the base root, so only the base root may be moved.
    if(move&&JdLanguages.Supports(game)&&BaseRoot!=root)throw new IOException("Move the English base installation to keep its language clients together.");
    // cnRoot and ruRoot are set only when the base root itself is being changed; for a language
    // root they stay null.
    string? cnRoot=JdLanguages.Supports(game)&&BaseRoot==root?JdLanguages.Root(root,"cn-CN"):null,ruRoot=JdLanguages.Supports(game)&&BaseRoot==root?JdLanguages.Root(root,"ru-RU"):null;
    // A lease is taken and released on each existing language root before inspection, so any
    // failure from Lease appears here, before the confirmation dialog.
    foreach(var clientRoot in new[]{cnRoot,ruRoot}.Where(p=>p!=null&&Directory.Exists(p)))using(InstallationFiles.Lease(clientRoot!)){}
    // Inspection runs off the UI thread. If the host started closing in the meantime, the method
    // returns and finally releases the reservation.
    var plan=await Task.Run(()=>InstallationFiles.Inspect(root));if(Host.IsClosingRequested)return;
    // The new root keeps the old folder name under the chosen parent. For example, D:\Old\Game
    // moved to the parent E:\Games becomes E:\Games\Game, and it is checked by
    // ClientPathCompatibility before the confirmation.
    string? newRoot=null;if(move){var f=new OpenFolderDialog{Title=L.T("Choose the parent of the new installation")};if(f.ShowDialog()!=true)return;newRoot=Path.Combine(f.FolderName,Path.GetFileName(root));ClientPathCompatibility.Validate(game,newRoot);}
    var detail=move?L.T("Copy and verify the installation, then remove the original files.")+"\n\n"+root+"\n→ "+newRoot:L.T("This removes all files in the selected installation, including screenshots, settings and any language clients stored inside it.")+"\n\n"+root;
    if(!OperationConfirm.Show(Host,move?"Move installation":"Uninstall game",$"{game.Name}\n{TransferDisplay.Size(plan.Size)} · {plan.Files.Length:N0} {L.T("files")}\n\n{detail}",move?"Move":"Uninstall"))return;
     // The settings object and whether this is the base client are captured now, because the
     // success callback runs later, when the selection may have changed.
     var settings=Settings;var baseClient=BaseRoot==root;
     // The reservation is returned before GameOperation starts; the finally below calls
     // ReleaseMaintenance again when the method exits.
     Host.ReleaseMaintenance();
     await Host.GameOperation(async(progress,ct)=>
      {
       // Leases on the root, any existing language roots and, for a move, the target are held for
       // the whole operation. They are disposed in reverse order when the lambda returns or
       // throws.
       using var rootLease=InstallationFiles.Lease(root);
       using var cnLease=cnRoot!=null&&Directory.Exists(cnRoot)?InstallationFiles.Lease(cnRoot):null;
       using var ruLease=ruRoot!=null&&Directory.Exists(ruRoot)?InstallationFiles.Lease(ruRoot):null;
       using var targetLease=move?InstallationFiles.Lease(newRoot!):null;
       if(RunningClients(game)>0)throw new IOException("Close all live and branch clients before moving or uninstalling this game.");
       if(IsRunning(game,root))throw new IOException("Close this game before changing its installation.");
       if(JdLanguages.Supports(game)&&new[]{"cn-CN","ru-RU"}.Any(l=>IsRunning(game,JdLanguages.Root(root,l))))throw new IOException("Close all language clients first.");
       // A move relocates the files listed in the inspected plan. An uninstall deletes only what
       // InstallationFiles.Remaining returns from that plan.
       if(move)await Task.Run(()=>InstallationFiles.Move(plan,newRoot!,progress,ct),ct);
       else await Task.Run(()=>InstallationFiles.Delete(InstallationFiles.Remaining(plan),progress,ct),ct);
       return newRoot??root;
      },_=>
      {if(baseClient)
      {
       // Settings change only when the base root itself was moved or removed. A move swaps in the
       // new path, and an uninstall clears Selected so SelectGame falls back to the first
       // remaining client.
       settings.Clients.RemoveAll(p=>string.Equals(p,root,StringComparison.OrdinalIgnoreCase));
       if(move)settings.Clients.Add(newRoot!);
       settings.Selected=move?newRoot:null;
      }
      // The game is reselected through SelectForOperation, and SelectGame is replayed with an
      // event that carries no added items, so the redraw does not overwrite the saved browsing
      // choice.
      Save();SelectForOperation(game);SelectGame(this,new(Selector.SelectionChangedEvent,Array.Empty<object>(),Array.Empty<object>()));},false,false,move?"Move":"Uninstall",root);
   }catch(Exception x){Host.Report(x.Message);}
   finally{maintenancePreparing=false;Host.ReleaseMaintenance();SetBusy(false);}
 }
 /// <summary>
 /// Picks a news endpoint by game id, with a shared default for every other id. RefreshNews and
 /// VisitNews use the same mapping.
 /// </summary>
 static string NewsUrl(string? id)=>id switch{"jd-reborn"=>"https://game-news.example/launcher.php","jd-classic"=>"https://legacy.game-news.example/launcher.php",_=>"https://news.example/"};
 static async Task<PlatformNews[]> FetchNews(string url)=>LauncherNews.Parse(await newsClient.GetStringAsync(url),url);
 async void RefreshNews(GameProfile game)
 {
  var fallback=NewsUrl(game.Id);
  try
  {
   EmptyNews.ToolTip=L.T("Loading news…");
   var key=game.Id+"|"+fallback;
   // An entry older than five minutes is replaced. The time stored is when the fetch started, not
   // when it finished, so a slow fetch still expires five minutes after it began.
   if(!newsCache.TryGetValue(key,out var entry)||DateTime.UtcNow-entry.LoadedUtc>TimeSpan.FromMinutes(5))
    newsCache[key]=entry=(DateTime.UtcNow,FetchNews(fallback));
   // Only items whose Url passes PlatformPresentation.IsWebLink are shown.
   var news=(await entry.Task).Where(n=>PlatformPresentation.IsWebLink(n.Url)).ToArray();
   await Dispatcher.InvokeAsync(()=>
   {
    // Results for a game the user has already left are dropped, so they cannot overwrite the news
    // of the game now on screen.
    if(SelectedGame?.Id!=game.Id)return;
    NewsItems.ItemsSource=news;EmptyNews.Visibility=news.Length==0?Visibility.Visible:Visibility.Collapsed;EmptyNews.ToolTip=null;
   });
  }
  catch
  {
   // A failed fetch is removed from the cache, so the next refresh retries instead of awaiting the
   // same faulted task for five minutes.
   newsCache.Remove(game.Id+"|"+fallback);
   await Dispatcher.InvokeAsync(()=>{if(SelectedGame?.Id!=game.Id)return;NewsItems.ItemsSource=null;EmptyNews.Visibility=Visibility.Visible;EmptyNews.ToolTip="News could not be loaded. Open the news page using the link below.";});
  }
 }
 /// <summary>An actual successful integrity/no-patch result is required before Play.</summary>
 bool HasVerificationRecord()
 {
  if(SelectedGame is not {} game||SelectedRoot is not {} root)return false;
  try
  {
   // Any missing file, parse error or null member makes the catch return false.
   var proof=JsonSerializer.Deserialize<CpwVerified>(File.ReadAllText(SafeFiles.Under(root,".lanvevex-cpw/verified.json")));
   var configuration=SelectedConfiguration;
   // KeyHash must be the uppercase hex SHA-256 of the UTF-8 public-key PEM, so a proof made under
   // a different key fails. Every configured channel needs both a list hash and a revision.
   // Revisions are not compared with the server here, which is what separates this check from
   // HasCurrentProof.
   return proof?.Game==game.Id&&proof.Server==SelectedPatchSource&&proof.KeyHash==Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(configuration.PublicKeyPem)))&&proof.ListHashes!=null
    &&configuration.Channels.All(c=>proof.ListHashes.ContainsKey(c.Name)&&proof.Revisions.ContainsKey(c.Name));
  }catch{return false;}
 }
 /// <summary>
 /// Other windows read the strict check, not the plain verification record.
 /// </summary>
 public bool ReadyForSelectedGame=>HasCurrentProof();
 /// <summary>
 /// Ready is deliberately narrow: the proof has the exact current
 /// advertised revision and no newer incomplete repair is recorded.
 /// </summary>
 bool HasCurrentProof()
 {
  // An unknown server revision always means not ready.
  if(SelectedGame is not {} game||SelectedRoot is not {} root||advertisedRevision is not {} current)return false;
  try
  {
   var proofPath=SafeFiles.Under(root,".lanvevex-cpw/verified.json");
   var reportPath=SafeFiles.Under(root,".lanvevex-cpw/last-report.json");
   // A report written after the proof means the last run did not produce a matching proof. If
   // verified.json is missing, GetLastWriteTimeUtc returns its 1601 placeholder time, so any
   // existing report counts as newer and the result is false.
   if(!File.Exists(reportPath)||File.GetLastWriteTimeUtc(reportPath)>File.GetLastWriteTimeUtc(proofPath))return false;
   var configuration=SelectedConfiguration;
   var proof=JsonSerializer.Deserialize<CpwVerified>(File.ReadAllText(SafeFiles.Under(root,".lanvevex-cpw/verified.json")));
   // For example, with advertisedRevision 1520, a proof recording 1520 on the version channel and
   // a local version string starting "1520 " passes. A local "1519", a missing channel entry
   // (default -1), or an existing journal.json fails.
   return proof!=null&&proof.Game==game.Id&&proof.Server==SelectedPatchSource&&proof.ListHashes!=null
    &&proof.KeyHash==Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(configuration.PublicKeyPem)))
    && proof.Revisions.GetValueOrDefault(configuration.VersionChannel,-1)==current
    && GameCatalog.Version(game,root).Split(' ')[0]==current.ToString() && !File.Exists(SafeFiles.Under(root,".lanvevex-cpw/journal.json"));
  }catch{return false;}
 }
 void RefreshPresentation()
 {
  if(SelectedGame is not {} game)return;
  // HasClient is recalculated for every card on each redraw, not only for the selected one.
  var installed=InstalledGames().Select(g=>g.Id).ToHashSet();
  foreach(var item in profiles)item.HasClient=installed.Contains(item.Id);
  HeroArtwork.Source=PlatformPresentation.Artwork(game.Id);
  var language=GameLanguages.For(game).FirstOrDefault(l=>l.Code==SelectedLanguage);
  game.ClientLanguageBadge=language;
  PlayLanguageFlag.Source=language?.Flag;PlayLanguageFlag.ToolTip=language==null?null:$"{language.Name} ({language.Code})";PlayLanguageFlag.Visibility=language==null?Visibility.Collapsed:Visibility.Visible;
  HeroSubtitle.Text="Relive the classics. A new journey begins.";
  RefreshNews(game);
  const string installAction="Install";
  // For language-capable games, the selected language must also be installed under BaseRoot; an
  // executable under SelectedRoot is not enough.
  bool clientInstalled=SelectedRoot!=null&&GameCatalog.Executable(game,SelectedRoot)!=null&&(!JdLanguages.Supports(game)||(BaseRoot!=null&&JdLanguages.Installed(game,BaseRoot,SelectedLanguage??"en-US")));
  bool ready=clientInstalled&&HasCurrentProof();
  // Label priority: Install when no client is present, Play when the proof is current, "Checking
  // updates…" while the revision is unknown, "Verify & repair" when there is no matching record,
  // and Update otherwise. For example, a valid record with the server advertising 11 against a
  // local 10 shows Update.
  string action=!clientInstalled?installAction:ready?"Play":advertisedRevision is null?"Checking updates…":!HasVerificationRecord()?"Verify & repair client":"Update";
  HeroAction.Content=PlayButton.Content=action;
  // The working text appears only when the running operation targets this game. Otherwise the
  // status follows the action choice, except that an installed client with no patch source shows
  // "Updates unavailable" first.
  ClientStatus.Text=operationBusy&&(Host.transferGame??SelectedGame)?.Id==game.Id?"Working on your client…":clientInstalled?SelectedPatchSource==""?"Updates unavailable":ready?"Ready to play":advertisedRevision is null?"Checking updates…":HasVerificationRecord()?"Update or verification required":"Verification required":"Not installed";
  SelectedVersion.Text=clientInstalled?"Client v"+GameCatalog.Version(game,SelectedRoot!).Split(' ')[0]:"Not installed";
  // The exact server revision is only known after patch detection/check.
  PatchAvailability.Text=SelectedPatchSource==""?"Updates unavailable":advertisedRevision is {} latest?"Latest v"+latest:"Version check pending";
  // Enabled only when all three hold. First, the client is missing or the server revision is
  // known. Second, no operation is running, or the client is ready and Host allows a launch during
  // it. Third, a patch source exists, or the client is missing and an archive source exists. An
  // uninstalled game with neither source stays disabled.
  bool playAvailable=(!clientInstalled||advertisedRevision!=null)&&(!operationBusy||(ready&&Host.CanLaunchGame(game)))&&(SelectedPatchSource!=""||!clientInstalled&&GameCatalog.ArchiveSource(game)!="");
  HeroAction.IsEnabled=PlayButton.IsEnabled=playAvailable;
  // The card keeps the translated version of the status line just set.
  game.LibraryStatus=L.T(ClientStatus.Text);
  (Window.GetWindow(this) as MainWindow)?.RefreshCompletedReadiness();
 }
 /// <summary>
 /// Secondary and hidden progress reports never touch the card. A report without a percentage shows
 /// a generic working text.
 /// </summary>
 public void ShowTransfer(TransferProgress progress){if((Host.transferGame??SelectedGame)is not{} game||progress.IsSecondary||progress.Hide)return;
  game.LibraryStatus=progress.Percent is {} p?L.T("Updating")+" "+$"{p:0}%":L.T("Working…");}
 void PrimaryAction(object sender,RoutedEventArgs e)
 {
  // While busy, a launch still goes ahead if Host allows one for this game.
  if(operationBusy&&!Host.CanLaunchGame(SelectedGame))return;
  if(HasCurrentProof()){Host.LaunchGame();return;}
  // Not ready: a missing executable or missing language client leads to the install route in
  // UpdateClient, a missing verification record leads to a full repair, and anything else runs an
  // update.
  if(SelectedGame is {} game&&(SelectedRoot==null||GameCatalog.Executable(game,SelectedRoot)==null||(JdLanguages.Supports(game)&&(BaseRoot==null||!JdLanguages.Installed(game,BaseRoot,SelectedLanguage??"en-US")))))UpdateClient(sender,e);else if(!HasVerificationRecord())VerifyClient(sender,e);else UpdateClient(sender,e);
 }
 /// <summary>Select a target game without committing it as the user's browsing choice.</summary>
 public void SelectForOperation(GameProfile game){var original=temporaryGameSelection;temporaryGameSelection=true;try{Games.SelectedItem=profiles.Single(p=>p.Id==game.Id);}finally{temporaryGameSelection=original;}}
 /// <summary>Report progress for a game even when its installation is not visible in the main panel.</summary>
 public void ShowOperation(GameProfile game,TransferStage stage,double? percent)
 {
  // No percentage is shown for the cleaning, finalizing and complete stages.
  if(game==null)return;string text=L.T(TransferStages.Label(stage))+(percent.HasValue&&stage is not (TransferStage.Cleaning or TransferStage.Finalizing or TransferStage.Complete)?$" {percent:0}%":"");
  // The card always receives the stage text. The action buttons and status line change only when
  // this game is on screen and an operation is running.
  game.LibraryStatus=text;
  if(SelectedGame?.Id==game.Id&&operationBusy){HeroAction.Content=PlayButton.Content=L.T(TransferStages.Label(stage));
  ClientStatus.Text=game.LibraryStatus;}
 }
 public void CloseTools(){ToolsDrawer.Visibility=Visibility.Collapsed;}
 public void FocusGames(){Host.CloseNavigationPanels();LibraryCards.ItemsSource=profiles;LibraryOverview.Visibility=Visibility.Visible;Games.Focus();}
 public void CloseOverview()=>LibraryOverview.Visibility=Visibility.Collapsed;
 void SelectOverviewGame(object sender,RoutedEventArgs e){if((sender as WpfButton)?.Tag is GameProfile game){Games.SelectedItem=game;CloseOverview();}}
 void HideTools(object sender,RoutedEventArgs e){CloseTools();}
 /// <summary>
 /// Tab 0 of the tools drawer holds game settings and tab 1 holds advanced settings; both open the
 /// same drawer.
 /// </summary>
 void ShowGameSettings(object sender,RoutedEventArgs e){Host.CloseNavigationPanels();GameActionTabs.SelectedIndex=0;ToolsDrawer.Visibility=Visibility.Visible;}
 void ShowAdvancedSettings(object sender,RoutedEventArgs e){Host.CloseNavigationPanels();GameActionTabs.SelectedIndex=1;ToolsDrawer.Visibility=Visibility.Visible;}
 void SwitchNetworkAccount(object sender,RoutedEventArgs e)=>Host.ShowAccounts();
 void ShowMore(object sender,RoutedEventArgs e)
 {
  // The menu items are translated each time the menu opens, and it opens above the button.
  var menu=MoreButton.ContextMenu;MainWindow.TranslateMenu(menu);menu.PlacementTarget=MoreButton;menu.Placement=System.Windows.Controls.Primitives.PlacementMode.Top;menu.IsOpen=true;
 }
 /// <summary>
 /// Shell execution opens the folder with the system's default handler. Failures are reported
 /// instead of thrown.
 /// </summary>
 void OpenGameDirectory(object sender,RoutedEventArgs e){try{var root=SelectedRoot;if(root==null||!Directory.Exists(root)){Host.Report("Choose an installed client first.");return;}Process.Start(new ProcessStartInfo(root){UseShellExecute=true});}catch(Exception x){Host.Report(x.Message);}}
 /// <summary>
 /// Every outbound link passes IsWebLink first, so null or unset links only produce the "not
 /// configured" message.
 /// </summary>
 void Visit(string url){try{if(!PlatformPresentation.IsWebLink(url)){Host.Report("This link is not configured yet.");return;}Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception x){Host.Report(x.Message);}}
 public void VisitNews()=>Visit(NewsUrl(SelectedGame?.Id));
 public void VisitSupport()=>Visit(SelectedGame is {} game?PlatformPresentation.Content(game.Id).Support:null);
 void OpenNetworkNews(object sender,RoutedEventArgs e)=>VisitNews();
 void OpenNewsItem(object sender,RoutedEventArgs e)
 {
  if((sender as WpfButton)?.DataContext is not PlatformNews article)return;
  // Articles without a body open their link directly. Others get a modal reader with the body in a
  // read-only, wrapping text box.
  if(string.IsNullOrWhiteSpace(article.Body)){Visit(article.Url);return;}
  var dialog=new Window{Owner=Host,Title=article.Title,Width=760,Height=620,MinWidth=420,MinHeight=320,WindowStartupLocation=WindowStartupLocation.CenterOwner,ShowInTaskbar=false,Background=new SolidColorBrush(Color.FromRgb(21,24,31)),Foreground=Brushes.White};
  var panel=new DockPanel{Margin=new Thickness(24)};
  var header=new StackPanel();header.Children.Add(new TextBlock{Text=article.Title,FontSize=24,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});header.Children.Add(new TextBlock{Text=article.Date,Margin=new Thickness(0,8,0,18),Foreground=Brushes.Silver});DockPanel.SetDock(header,Dock.Top);panel.Children.Add(header);
  var footer=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};
  // The footer button reopens the article's own Url through Visit, so it gets the same link check.
  var news=new WpfButton{Content=L.T("Latest News")+" ↗"};news.Click+=(_,_)=>Visit(article.Url);
  var close=new WpfButton{Content=L.T("Close"),IsCancel=true};close.Click+=(_,_)=>dialog.Close();
  footer.Children.Add(news);footer.Children.Add(close);DockPanel.SetDock(footer,Dock.Bottom);panel.Children.Add(footer);
  panel.Children.Add(new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=new TextBox{Text=article.Body,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,BorderThickness=new Thickness(0),Background=Brushes.Transparent,Foreground=Brushes.White,FontSize=14,Padding=new Thickness(0,0,12,0)}});
  dialog.Content=panel;dialog.ShowDialog();
 }
 void OpenGuide(object sender,RoutedEventArgs e)=>Visit(SelectedGame is {} game?PlatformPresentation.Content(game.Id).Guide:null);
 void OpenCommunity(object sender,RoutedEventArgs e)=>Visit(SelectedGame is {} game?PlatformPresentation.Content(game.Id).Community:null);
 void OpenSupport(object sender,RoutedEventArgs e)=>VisitSupport();
 public IReadOnlyList<GameProfile> GameProfiles=>profiles;
 /// <summary>
 /// Returns the language a new installation of this game will use, resolved from its saved setting.
 /// </summary>
 public string InstallationLanguage(GameProfile game)=>GameLanguages.Resolve(game,state[game.Id].Language);
 public void RememberInstallationDestination(GameProfile game,string target,string? language)
 {
  // Adds the target once (ignoring case), selects it and overwrites the language only when one is
  // given.
  var s=state[game.Id];if(!s.Clients.Contains(target,StringComparer.OrdinalIgnoreCase))s.Clients.Add(target);s.Selected=target;if(language!=null)s.Language=language;
  // SelectGame is replayed only when this game is on screen; other games pick up the change when
  // they are next selected.
  Save();if(SelectedGame?.Id==game.Id)SelectGame(this,new(Selector.SelectionChangedEvent,Array.Empty<object>(),Array.Empty<object>()));
 }
 /// <summary>Automatically apply a completed queued installation to this launcher.</summary>
 public async Task InstallQueued(GameProfile game,string destination,string? localArchive,string? language=null,string? cacheParent=null)
 {
  // Without an explicit language, the saved installation language of the game is used.
  language??=InstallationLanguage(game);
  // transferGame is set for the whole operation so progress reaches this game's card even when
  // another game is selected. finally clears it on every exit path.
  var target=Path.GetFullPath(destination);Host.transferGame=game;
  // This marker inside the target records that extraction finished. Complete writes it, and a
  // later run uses it to resume.
  string extracted=SafeFiles.Under(target,".lanvevex-archive-extracted.json");
  try
  {
   await Host.GameOperation(async(progress,ct)=>
   {
    ClientPathCompatibility.Validate(game,target);
    // Resume path: if an earlier run left the marker and the client executable is present,
    // download and extraction are skipped and only Complete runs again.
    if(File.Exists(extracted)&&GameCatalog.Executable(game,target)!=null)return await Complete(target,progress,ct);
    // The destination is validated before any work. Local archive imports pass false as the second
    // argument and downloads pass true.
    FreshClientDestination.Validate(target,localArchive==null);
    if(localArchive!=null)
    {
     var extractedRoot=await Install(localArchive,target,game,progress,ct);
     return await Complete(extractedRoot,progress,ct);
    }
    var source=GameCatalog.ArchiveSource(game);if(string.IsNullOrWhiteSpace(source))throw new IOException("Full client download is not available for this game yet.");
    // cacheParent lets downloads use a folder other than the target; without it the cache lives
    // inside the target itself.
    var parent=cacheParent??target;
    var cache=SafeFiles.Under(parent,".lanvevex-downloads");Directory.CreateDirectory(cache);
    // The archive file name is the uppercase hex SHA-256 of the source URL, so installs of the
    // same source under the same parent reuse one archive and its download checkpoints.
    var archive=Path.Combine(cache,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(source)))+".archive");
    // FileShare.None makes a second install of the same source fail to open the lock while this
    // one holds it.
    using var lease=new FileStream(archive+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    CrashLog.Write("INSTALL PATH destination="+target+" cache="+archive);
    // Download, extraction and a cleaning progress report run in sequence; the cleaning report
    // carries no percentage.
    using var network=new ClientInstaller();await SegmentedDownload.Run(network,source,archive,progress,ct);var installed=await Install(archive,target,game,progress,ct);progress.Report(new TransferProgress("Cleaning temporary files",0,0,false,false,"bytes",TransferStage.Cleaning));
    // Completed download data is cleared only after a successful extraction. An IOException here
    // does not fail the install.
    try{SegmentedDownload.ClearCompleted(archive);}catch(IOException){}
    // The lock is disposed before deletion, because the open handle would block File.Delete. The
    // cache folder is removed only when nothing else is left in it.
    lease.Dispose();try{File.Delete(archive+".lock");if(!Directory.EnumerateFileSystemEntries(cache).Any())Directory.Delete(cache);}catch(IOException){}
    return await Complete(installed,progress,ct);
   },installed=>
   {
    // Repeats the bookkeeping from Complete on success; the Contains check keeps the root from
    // being added twice.
    var settings=state[game.Id];
    if(!settings.Clients.Contains(installed,StringComparer.OrdinalIgnoreCase))settings.Clients.Add(installed);
    settings.Selected=installed;
    if(JdLanguages.Supports(game))settings.Language=language;
    Save();
    if(SelectedGame?.Id==game.Id)SelectGame(this,new(Selector.SelectionChangedEvent,Array.Empty<object>(),Array.Empty<object>()));
   },false,true,"Installation",target);}
  finally{Host.transferGame=null;}
  // Finishes every install path. It records the extraction marker and settings, then brings the
  // client up to date for its language or patch feed.
  async Task<string> Complete(string installed,IProgress<TransferProgress> progress,CancellationToken ct)
  {
   // The marker is written atomically before the settings and the verification step, so a later
   // verification failure still lets the next attempt take the resume path.
   SafeFiles.AtomicJson(extracted,new{game=game.Id});
   var settings=state[game.Id];
   if(!settings.Clients.Contains(installed,StringComparer.OrdinalIgnoreCase))settings.Clients.Add(installed);
   settings.Selected=installed;
   if(JdLanguages.Supports(game))settings.Language=language;
   // Settings are saved before the language install or verification runs, so a failure there still
   // leaves the root listed and selected for a retry.
   Save();
   // ru-RU and cn-CN installs are finished by JdLanguages.Install. Any other case runs a repair
   // pass only when the game has a patch source, using the language feed for language-capable
   // games.
   if(JdLanguages.Supports(game)&&language is "ru-RU" or "cn-CN")await Task.Run(()=>JdLanguages.Install(game,installed,language,progress,ct),ct);
   else if(!string.IsNullOrWhiteSpace(GameCatalog.PatchSource(game)))
   {
    var verification=await Task.Run(()=>CpwService.Run(game,JdLanguages.Configuration(game,language),installed,JdLanguages.Supports(game)?JdLanguages.Feed(language??"en-US"):GameCatalog.PatchSource(game),true,progress,ct),ct);
    // An incomplete run, or any single file with status Error, fails the whole operation; the
    // extracted files stay in place.
    if(!verification.Completed||verification.Files.Any(f=>f.Status=="Error"))throw new IOException("Installation repair is incomplete. Open the verification report and retry; extracted client files are retained.");
   }
   return installed;
  }
 }
 /// <summary>
 /// Stored next to games.json, in the same launcher folder.
 /// </summary>
 string SelectionPath=>Path.Combine(Path.GetDirectoryName(statePath)!,"selected-game.json");
 /// <summary>
 /// Falls back to the first profile when the file is missing, unreadable, malformed or names an
 /// unknown id. With an empty catalog the result is null.
 /// </summary>
 GameProfile? RestoreSelectedGame(){try{var saved=JsonSerializer.Deserialize<string>(File.ReadAllText(SelectionPath));return profiles.FirstOrDefault(g=>g.Id==saved)??profiles.FirstOrDefault();}catch(Exception x)when(x is IOException or UnauthorizedAccessException or JsonException){return profiles.FirstOrDefault();}}
 /// <summary>
 /// A failure to save the choice is logged, not shown to the user.
 /// </summary>
 void RememberSelectedGame(GameProfile game){try{SafeFiles.AtomicJson(SelectionPath,game.Id);}catch(Exception x)when(x is IOException or UnauthorizedAccessException){CrashLog.Error("Save selected game",x);}}
 /// <summary>Refresh each game card from its own saved installation, never the currently selected one.</summary>
 void RefreshAllLocalStatuses()
 {
  foreach(var game in profiles){
   // Never restyle the card whose installation operation is currently running.
   if(operationBusy&&(Host.transferGame??SelectedGame)?.Id==game.Id)continue;
   try{
     var settings=state[game.Id];
     // Uses each game's saved selection or first client, not the on-screen choice, so every card
     // reflects its own installation.
     var root=settings.Selected??settings.Clients.FirstOrDefault();var language=GameLanguages.Resolve(game,settings.Language);
     game.ClientLanguageBadge=GameLanguages.For(game).FirstOrDefault(l=>l.Code==language);
     // Language-capable games are checked in the folder for the saved language, defaulting to
     // en-US.
     var probe=root==null?null:JdLanguages.Supports(game)?JdLanguages.Root(root,language??"en-US"):root;
     bool installed=probe!=null&&GameCatalog.Executable(game,probe)!=null&&(!JdLanguages.Supports(game)||JdLanguages.Installed(game,root!,language??"en-US"));
     game.HasClient=installed;
     // A journal.json in the checked client's .lanvevex-cpw folder marks it "Verification
     // required". Otherwise the card shows the first word of the local version. IO, access or
     // argument errors mark just that card as unavailable instead of stopping the loop.
     game.LibraryStatus=!installed?L.T("Not installed"):File.Exists(SafeFiles.Under(probe!,".lanvevex-cpw/journal.json"))?L.T("Verification required"):L.T("Client detected")+" · "+"v"+GameCatalog.Version(game,probe!).Split(' ')[0];
    } catch(Exception x) when(x is IOException or UnauthorizedAccessException or ArgumentException){game.LibraryStatus=L.T("Client unavailable");game.HasClient=false;}
  }
 }
 bool startupStatusesRefreshed;
 void RefreshStartupStatuses()
 {
  // Runs only once per control lifetime, even if Loaded fires again.
  if(startupStatusesRefreshed)return;startupStatusesRefreshed=true;RefreshAllLocalStatuses();
 }
 void EditSystemSettings(object sender,RoutedEventArgs e)
 {
  // The maintenance reservation and the file lease below stay held for the whole modal dialog and
  // are released when the method exits.
  if(operationBusy||SelectedGame is not {} game||SelectedRoot is not {} root||!Host.TryReserveMaintenance())return;
  try
  {
   if(IsRunning(game,root))throw new IOException("Close this game before editing system settings.");
   using var maintenance=InstallationFiles.Lease(root);
   // Ensure returns the settings file path for this root, and the document loaded from it supplies
   // the grid rows.
   var path=ClientSystemSettings.Ensure(game,root);var document=new ClientSystemSettings(path);
   var dialog=new Window{Owner=Host,Title=game.Name+" — In-game System Settings",Width=800,Height=640,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=new SolidColorBrush(Color.FromRgb(24,27,34)),Foreground=Brushes.White};
   var panel=new DockPanel{Margin=new Thickness(22)};
   var info=new TextBlock{Text=$"{path}\nChanges apply on the next game start. A backup is saved beside the original file.\nOnly existing numeric Video, Audio and Game settings are shown. Hardware information is preserved.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,16)};DockPanel.SetDock(info,Dock.Top);panel.Children.Add(info);
   var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};DockPanel.SetDock(actions,Dock.Bottom);panel.Children.Add(actions);
   var grid=new DataGrid{ItemsSource=document.Entries,AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,Background=new SolidColorBrush(Color.FromRgb(24,27,34)),Foreground=Brushes.Black,RowBackground=Brushes.LightGray };
   // None of these three text columns is bound to Value, so all of them are read-only. Editing
   // happens only in the template column added below.
   foreach(var column in new[]{("Section","Section"),("Setting","Description"),("INI key","Key")})grid.Columns.Add(new DataGridTextColumn{Header=column.Item1,Binding=new System.Windows.Data.Binding(column.Item2){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},IsReadOnly=column.Item2!="Value",Width=column.Item2=="Description"?new DataGridLength(1,DataGridLengthUnitType.Star):DataGridLength.Auto});
   var checkboxTemplate=new FrameworkElementFactory(typeof(CheckBox));checkboxTemplate.SetBinding(ToggleButton.IsCheckedProperty,new System.Windows.Data.Binding("Enabled"){Mode=System.Windows.Data.BindingMode.TwoWay,UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged});checkboxTemplate.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
   // Each Value cell stacks a check box and a text box in one Grid. DataTriggers on IsToggle show
   // the check box for toggle rows and the text box for all others.
   var checkboxVisibility=new Style(typeof(CheckBox));checkboxVisibility.Setters.Add(new Setter(UIElement.VisibilityProperty,Visibility.Collapsed));var checkboxTrigger=new DataTrigger{Binding=new System.Windows.Data.Binding("IsToggle"),Value=true};checkboxTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty,Visibility.Visible));checkboxVisibility.Triggers.Add(checkboxTrigger);checkboxTemplate.SetValue(FrameworkElement.StyleProperty,checkboxVisibility);
   var textTemplate=new FrameworkElementFactory(typeof(TextBox));textTemplate.SetBinding(TextBox.TextProperty,new System.Windows.Data.Binding("Value"){Mode=System.Windows.Data.BindingMode.TwoWay,UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged});
   var textVisibility=new Style(typeof(TextBox));var textTrigger=new DataTrigger{Binding=new System.Windows.Data.Binding("IsToggle"),Value=true};textTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty,Visibility.Collapsed));textVisibility.Triggers.Add(textTrigger);textTemplate.SetValue(FrameworkElement.StyleProperty,textVisibility);
   var valueCell=new FrameworkElementFactory(typeof(Grid));valueCell.AppendChild(checkboxTemplate);valueCell.AppendChild(textTemplate);
   grid.Columns.Add(new DataGridTemplateColumn{Header="Value",CellTemplate=new DataTemplate{VisualTree=valueCell},Width=110});
   var presetBar=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(presetBar,Dock.Top);
   var preset=new ComboBox{ItemsSource=new[]{"Low / Performance","Balanced","High / Quality"},SelectedIndex=1,MinWidth=180};presetBar.Children.Add(preset);
   // Pending cell and row edits are committed first, so the preset is applied on top of what the
   // user typed; Items.Refresh then redraws the changed rows.
   var apply=new WpfButton{Content="Apply preset"};apply.Click+=(_,_)=>{grid.CommitEdit(DataGridEditingUnit.Cell,true);grid.CommitEdit(DataGridEditingUnit.Row,true);document.ApplyPreset(game.Id,preset.SelectedIndex);grid.Items.Refresh();};presetBar.Children.Add(apply);presetBar.Children.Add(new TextBlock{Text="Preview changes below, then Save.",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,0,0)});
   panel.Children.Insert(1,presetBar);
   var save=new WpfButton{Content="Save settings"};var cancel=new WpfButton{Content="Cancel",IsCancel=true};actions.Children.Add(save);actions.Children.Add(cancel);
   // The game is checked again at save time because it may have been started while the dialog was
   // open. Any failure keeps the dialog open and shows a warning.
   save.Click+=(_,_)=>{try{grid.CommitEdit(DataGridEditingUnit.Cell,true);grid.CommitEdit(DataGridEditingUnit.Row,true);if(IsRunning(game,root))throw new IOException("Close this game before saving settings.");document.Save();dialog.DialogResult=true;Host.Report("In-game system settings saved. Changes apply on next launch.");}catch(Exception x){MessageBox.Show(dialog,x.Message,"System Settings",MessageBoxButton.OK,MessageBoxImage.Warning);}};
   panel.Children.Add(grid);dialog.Content=panel;dialog.ShowDialog();
  }catch(Exception x){Host.Report(x.Message);}finally{Host.ReleaseMaintenance();}
 }
 async void InstallJdLanguage(object sender,RoutedEventArgs e)
 {
  try{
  if(SelectedGame is not{ } game||SelectedLanguage is not{ } language||operationBusy)return;
  var root=BaseRoot;
  // Without a base root, the user picks a folder that must pass the fresh-destination check. It
  // becomes a listed, selected client before the language install runs.
  if(root==null){
   var f=new OpenFolderDialog{Title="Choose a folder for Jade Dynasty language clients"};if(f.ShowDialog()!=true)return;
   root=FreshClientDestination.Validate(f.FolderName,false);Directory.CreateDirectory(root);AddRoot(root);
  }
  // The operation returns the base root, while the language folder is passed as the last argument.
  // Info runs again after the operation.
  await Host.GameOperation(async(progress,ct)=>{await Task.Run(()=>JdLanguages.Install(game,root,language,progress,ct),ct);return root;},_=>Info(),false,true,"Installation",JdLanguages.Root(root,language));Info();
  }catch(Exception x){Host.ReportInstallationFolderError(x);}
 }
 /// <summary>
 /// Only jd-reborn can use the assistant; the saved flag is ignored for every other game.
 /// </summary>
 public bool AssistantEnabled=>SelectedGame?.Id=="jd-reborn"&&Settings.AssistantEnabled;
 void SaveAssistantPreference(object sender,RoutedEventArgs e){if(loading||SelectedGame?.Id!="jd-reborn")return;Settings.AssistantEnabled=EnableAssistant.IsChecked==true;Save();}
 void SaveAutoCompact(object sender,RoutedEventArgs e){if(loading||SelectedGame==null)return;Settings.AutoCompact=AutoCompact.IsChecked==true;Save();}
 async void CompactPcks(object sender,RoutedEventArgs e){
  if(SelectedGame is not {} game||SelectedRoot is not {} root)return;
  long saved=0;
  // saved is assigned inside the operation and read by the success callback, which reports it in
  // megabytes (bytes divided by 1,048,576).
  await Host.GameOperation(async(progress,ct)=>{saved=await Task.Run(()=>PckCompactor.Run(game,root,false,progress,ct),ct);return root;},_=>
   {Info();Host.Report($"PCK defragmentation saved {saved/1_048_576.0:N1} MB.");},false,false);
 }
 async void ToggleLowGfx(object sender,RoutedEventArgs e)
 {
  if(loading||SelectedGame is not {} game||SelectedRoot is not {} root)return;
  // The check box is reset to the state on disk first. The requested value is kept in enabled, and
  // only the Info after the operation shows the new state.
  bool enabled=LowGfx.IsChecked==true;LowGfx.IsChecked=LowSpecGfx.Enabled(root);
  // The reservation covers only the confirmation dialog and is released before the operation
  // starts.
  if(!Host.TryReserveMaintenance())return;bool accepted;
  try{accepted=OperationConfirm.Show(Host,L.T(enabled?"Enable low-spec graphics?":"Restore standard graphics?"),game.Name+"\n\n"+L.T(enabled?"Replace gfx.pck with the low-spec version? The original is backed up. Updates and verification are unavailable while it is enabled.":"Restore the original gfx.pck and disable low-spec graphics?"),enabled?"Enable":"Restore");}
  finally{Host.ReleaseMaintenance();}if(!accepted)return;
  // The finally redraws even when the operation throws, so the check box matches the files on
  // disk.
  try{await Host.GameOperation(async(progress,ct)=>{await Task.Run(()=>LowSpecGfx.Set(game,root,enabled,progress,ct),ct);return root;},_=>{});}
  finally{Info();}
 }
 public async Task<bool> ValidateDependencies(bool launching)
 {
  // A check already in progress makes this call return false instead of waiting.
  if(dependencyBusy)return false;
  var game=SelectedGame;var root=SelectedRoot;var executable=SelectedExecutable;
  if(executable==null){Host.Report("Select a valid client in the game library first.");return false;}
  // At launch, a pass already remembered for this executable skips the check completely.
  if(launching&&DependencyChecks.Passed(executable))return true;
  dependencyBusy=true;if(!launching)SetBusy(true);DependencyStatus.Text="Checking dependencies...";
  try
  {
   var report=await Task.Run(()=>ClientDependencies.Check(executable,root));
   // A report whose issues are all optional, including a report with no issues, is remembered as a
   // pass.
   if(report.Issues.All(issue=>issue.Optional))DependencyChecks.Remember(executable);
   DependencyStatus.Text=report.Summary;DependencyStatus.ToolTip=report.Details;
   // A manual check shows the full report and returns true whatever the issues are.
   if(!launching){MessageBox.Show(Window.GetWindow(this),report.Details,L.T("Check dependencies"),MessageBoxButton.OK,report.Issues.Count==0?MessageBoxImage.Information:MessageBoxImage.Warning);return true;}
   if(report.Issues.All(issue=>issue.Optional))return true;
   // At launch, required issues ask the user with No as the default; only Yes allows the launch.
   return MessageBox.Show(Window.GetWindow(this),$"{report.Details}\n\n{L.T("Try launching anyway?")}",L.T("Check dependencies"),MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)==MessageBoxResult.Yes;
  }
  catch(Exception x){DependencyStatus.Text="Dependency check could not be completed.";DependencyStatus.ToolTip=x.Message;Host.Report(DependencyStatus.Text);return false;}
  finally{dependencyBusy=false;if(!launching)SetBusy(false);}
 }
 async void CheckDependencies(object sender,RoutedEventArgs e)=>await ValidateDependencies(false);
 /// <summary>
 /// Opens the runtime download page with the shell; failures are reported.
 /// </summary>
 void OpenRuntimeDownloads(object sender,RoutedEventArgs e){try{Process.Start(new ProcessStartInfo("https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist") { UseShellExecute = true })?.Dispose();}catch(Exception x){Host.Report(x.Message);}}
 async void InstallDirectX(object sender,RoutedEventArgs e)
 {
  if(dependencyBusy||SelectedRoot is not {} root||SelectedGame is not {} game)return;
  if(IsRunning(game,root)){Host.Report("Close the game before installing dependencies.");return;}
  try
  {var installer=ClientDependencies.FindDirectXInstaller(root);if(installer==null){Host.Report("No bundled DirectX installer was found.");return;}
   if(MessageBox.Show(Window.GetWindow(this),L.T("Run this bundled DirectX installer? Windows may request administrator permission.")+"\n\n"+installer,L.T("Install / repair DirectX"),MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
   dependencyBusy=true;SetBusy(true);DependencyStatus.Text="DirectX installer is running...";
   // The runas verb requests elevation, and the method waits for the installer to exit before
   // reporting its exit code. If the user declines the elevation prompt, the Win32Exception with
   // native code 1223 is reported as a cancellation.
   using var process=Process.Start(new ProcessStartInfo(installer){WorkingDirectory=Path.GetDirectoryName(installer),UseShellExecute=true,Verb="runas"})??throw new IOException("Installer did not start.");await process.WaitForExitAsync();Host.Report(L.T("DirectX installer exit code:")+" "+process.ExitCode);
  }
  catch(System.ComponentModel.Win32Exception x) when(x.NativeErrorCode==1223){Host.Report("Dependency installation cancelled.");}
  catch(Exception x){Host.Report(x.Message);}
  finally{dependencyBusy=false;SetBusy(false);}
  // Dependencies are checked again after the installer has finished or failed and the busy flags
  // are cleared.
  await ValidateDependencies(false);
 }
 /// <summary>
 /// Expects the control to be hosted in MainWindow; the cast throws otherwise.
 /// </summary>
 MainWindow Host=>(MainWindow)Window.GetWindow(this);
 public GameProfile? SelectedGame=>Games.SelectedItem as GameProfile;
 /// <summary>
 /// The selected entry of the client list: the regular root before any language or branch folder is
 /// applied.
 /// </summary>
 public string? BaseRoot=>Clients.SelectedItem as string;
 /// <summary>
 /// Applies both layers: the language folder from RegularRoot, then the branch folder inside it.
 /// </summary>
 public string? SelectedRoot=>RegularRoot is {} root?SelectedBranch.Root(root):null;
 /// <summary>
 /// Empty when no game is selected. Live uses the language feed (defaulting to en-US) or the
 /// catalog patch source; other branches use their own URL.
 /// </summary>
 string SelectedPatchSource=>SelectedBranch.Id=="live"?SelectedGame is {} g?JdLanguages.Supports(g)?JdLanguages.Feed(SelectedLanguage??"en-US"):GameCatalog.PatchSource(g):"":SelectedBranch.Url;
 /// <summary>
 /// Only executables listed by the profile and present under the root qualify, so a stale saved
 /// choice yields null.
 /// </summary>
 public string? SelectedExecutable=>SelectedGame is {} game&&SelectedRoot is {} root&&ClientExecutable.SelectedItem is string path&&game.Executables.Contains(path)&&File.Exists(SafeFiles.Under(root,path))?SafeFiles.Under(root,path):null;
 void SelectExecutable(object sender,SelectionChangedEventArgs e){if(loading||SelectedGame==null)return;Settings.Executable=ClientExecutable.SelectedItem as string;Save();DependencyStatus.Text="Dependencies are checked before Play.";DependencyStatus.ToolTip=null;}
 public string? SelectedLanguage=>SelectedGame==null?null:GameLanguages.Resolve(SelectedGame,Settings.Language);
 void SelectClientLanguage(object sender,SelectionChangedEventArgs e){if(loading||SelectedGame==null||ClientLanguage.SelectedItem is not LanguageOption l)return;Settings.Language=l.Code;Save();Info();}
 /// <summary>
 /// Throws when no game is selected, so callers test SelectedGame first.
 /// </summary>
 GameSettings Settings=>state[SelectedGame!.Id];
 public void SetBusy(bool value)
 {
  operationBusy=value;
  // Never turn every saved installation into "not installed" while another
  // operation is merely busy. Refresh only after the operation has ended.
  if(!value)RefreshAllLocalStatuses();
  // The game list is disabled only while MainWindow reports a launch in progress. Detection and
  // tool controls follow the busy flag.
  Games.IsEnabled=Window.GetWindow(this) is not MainWindow { LaunchInProgress:true };HomeControls.IsEnabled=LibraryOverview.IsEnabled=true;ActionControls.IsEnabled=true;DetectButton.IsEnabled=ToolControls.IsEnabled=!value;
  RefreshPresentation();
 }
 /// <summary>
 /// Every change rewrites the whole settings map through SafeFiles.AtomicJson.
 /// </summary>
 void Save(){SafeFiles.AtomicJson(statePath,state);}
 void SelectGame(object sender,SelectionChangedEventArgs e)
 {
  // A selection is remembered only when it adds an item and is not temporary. The synthetic events
  // raised elsewhere carry no added items, so they redraw without saving. loading mutes the client
  // and language handlers while the lists are refilled.
  if(SelectedGame is not {} game)return;if(!temporaryGameSelection&&e.AddedItems.Count>0)RememberSelectedGame(game);CloseTools();CloseOverview();loading=true;
  GameName.Text=game.Name;ArchiveUrl.Text=GameCatalog.ArchiveSource(game);PatchUrl.Text=GameCatalog.PatchSource(game);
  // The client list is bound to a copy of the saved roots, so later changes to Settings.Clients
  // only appear after SelectGame runs again.
  Clients.ItemsSource=Settings.Clients.ToArray();Clients.SelectedItem=Settings.Selected??Settings.Clients.FirstOrDefault();
  var languages=GameLanguages.For(game);ClientLanguage.ItemsSource=languages;ClientLanguage.SelectedItem=languages.FirstOrDefault(l=>l.Code==SelectedLanguage);ClientLanguage.IsEnabled=languages.Length>0;ClientLanguageHint.Text=languages.Length>0?"Saved for this game. Applied the next time you press Play.":"Language selection is not available for this game yet.";
  // RefreshBranches ends in Info, which starts a new server version check.
  loading=false;RefreshBranches();
 }
 /// <summary>
 /// Saves the chosen base root as the selection and redraws, including a new version check.
 /// </summary>
 void SelectClient(object sender,SelectionChangedEventArgs e){if(loading||SelectedGame==null)return;Settings.Selected=BaseRoot;Save();Info();}
 public void RefreshLocalization()
 {
  Info();
 }
 /// <summary>Verify the local client against the signed remote release before any final launch.</summary>
 public async Task<bool> CheckReadyToPlay()
 {
  if(SelectedGame is not {} game||SelectedRoot is not {} root)
   return false;
  var url=SelectedPatchSource;Host.Report("Checking whether the client is up to date...");
  // A missing patch source fails before any network work. RequireCurrent runs on a worker thread
  // without cancellation. Only NetworkFailure messages and the exact not-up-to-date IOException
  // are shown as they are; every other failure is reported with the generic unavailable message.
  try{var configuration=string.IsNullOrEmpty(url)?null:SelectedConfiguration;if(configuration==null)throw new IOException("Cannot confirm the latest client version. Play is unavailable until the patch server can be checked.");await Task.Run(()=>ClientReadiness.RequireCurrent(game,configuration,root,url,CancellationToken.None));return true;}
  catch(Exception x){Host.Report(x is NetworkFailure||x is IOException&&x.Message=="Client is not confirmed up to date. Run Verify & repair client before playing."?x.Message:"Cannot confirm the latest client version. Play is unavailable until the patch server can be checked.");return false;}
 }
 void Info(bool checkVersion=true)
 {
  if(SelectedGame is not {} g)return;
  // Non-Live branches append their name to the title.
  GameName.Text=g.Name+(SelectedBranch.Id=="live"?"":" · "+SelectedBranch.Name);string? root=SelectedRoot;
  PatchUrl.Text=SelectedPatchSource;
  // The status line is hidden on every refresh; only the language install button depends on
  // language support.
  bool jd=JdLanguages.Supports(g);JdLanguageStatus.Visibility=Visibility.Collapsed;InstallLanguageButton.Visibility=jd?Visibility.Visible:Visibility.Collapsed;
  // Resolve per row: BaseRoot is only the currently selected root, not every listed client.
  JdLanguageStatus.Text=jd&&BaseRoot!=null?string.Join(" · ",GameLanguages.For(g).Select(l=>l.Code+": "+L.T(JdLanguages.Installed(g,BaseRoot,l.Code)?"Installed":"Not installed"))):"";
  if(jd)ClientLanguageHint.Text="Fresh Chinese and Russian clients are installed from the full client archive first, then CPW downloads the selected language differences. Each language needs its own disk space.";
  // The current language is captured before the list is rebuilt because it is reselected by code
  // while loading mutes SelectClientLanguage.
  loading=true;var selectedLanguage=SelectedLanguage;
  // For language-capable games each option is copied with its install status and colour for
  // BaseRoot; other games keep the catalog options unchanged.
  ClientLanguage.ItemsSource=GameLanguages.For(g).Select(l=>!jd?l:l with{InstallationStatus=L.T(BaseRoot!=null&&JdLanguages.Installed(g,BaseRoot,l.Code)?"Installed":"Not installed"),InstallationBrush=BaseRoot!=null&&JdLanguages.Installed(g,BaseRoot,l.Code)?Brushes.ForestGreen:Brushes.Firebrick}).ToArray();ClientLanguage.SelectedItem=ClientLanguage.Items.Cast<LanguageOption>().FirstOrDefault(l=>l.Code==selectedLanguage);
  // These check boxes are set while loading is true, so their handlers neither save settings nor
  // start a low-spec change.
  AssistantOptions.Visibility=g.Id=="jd-reborn"?Visibility.Visible:Visibility.Collapsed;EnableAssistant.IsChecked=Settings.AssistantEnabled;AutoCompact.IsChecked=Settings.AutoCompact;LowGfx.Visibility=LowSpecGfx.Supported(g)?Visibility.Visible:Visibility.Collapsed;LowGfx.IsChecked=root!=null&&LowSpecGfx.Enabled(root);
  // Only the profile's executables that exist under the selected root are offered. The picker is
  // enabled only when there is more than one to choose from.
  var executables=root==null?Array.Empty<string>():g.Executables.Where(p=>File.Exists(SafeFiles.Under(root,p))).ToArray();
  ClientExecutable.ItemsSource=executables;ClientExecutable.SelectedItem=executables.FirstOrDefault(p=>p==Settings.Executable)??executables.FirstOrDefault();ClientExecutable.IsEnabled=executables.Length>1;
  loading=false;DependencyStatus.Text="Dependencies are checked before Play.";DependencyStatus.ToolTip=null;
  try{DirectXButton.IsEnabled=root!=null&&ClientDependencies.FindDirectXInstaller(root)!=null;}catch{DirectXButton.IsEnabled=false;}
  RefreshRunning();
  // With checkVersion, the redraw happens inside the version check, which first clears
  // advertisedRevision. Without it, only the presentation is redrawn and the known revision is
  // kept.
  if(checkVersion)RefreshServerVersion();
  else RefreshPresentation();
  // Tells apart three cases: no root, a root that GameCatalog.Matches accepts (showing the full
  // local version string), and any other root.
  GameInfo.Text=root==null?"No client selected. Locate one or install a full client.":GameCatalog.Matches(g,root)?"Client detected · local patch version "+GameCatalog.Version(g,root)+"\n"+root:"Client folder is missing or does not match this game.";
  RouteInfo.Text=SeiyaLoginBridge.IsSeiya(g)?"Uses the active LANVEVEX account through the LANVEVEX login resource patch. Select a server inside the game if prompted.":g.SupportsPassword?"Uses the active LANVEVEX account for game login. Game server acceptance must be tested.":"This client can be launched; automatic credential arguments are not yet confirmed. Sign in inside the game.";
 }
 void RefreshRunning(){
  // Called every second by the timer and from Info, so button states follow clients that start or
  // stop outside the launcher.
  InstallBranchButton.IsEnabled=!operationBusy&&SelectedBranch.Id!="live"&&RegularRoot is not null;
  RefreshClientCount();
  InstallLanguageButton.IsEnabled=!operationBusy;
  // A running client or low-spec graphics blocks patching, verification and manual patches.
  // Compaction and the low-spec toggle only need the selected client to be stopped.
  bool running=SelectedGame is {} game&&SelectedRoot is {} r&&IsRunning(game,r);bool low=SelectedRoot!=null&&LowSpecGfx.Enabled(SelectedRoot);LowGfx.IsEnabled=CompactButton.IsEnabled=!running&&SelectedRoot!=null;ManualPatchButton.IsEnabled=!running&&!low;VerifyButton.IsEnabled=UpdateButton.IsEnabled=!running&&!low&&SelectedGame!=null&&GameCatalog.PatchSource(SelectedGame)!="";DownloadClientButton.IsEnabled=SelectedGame!=null&&GameCatalog.ArchiveSource(SelectedGame)!="";RunningInfo.Text=running?"Game is running. Close it to enable verification and updates.":low?"Disable Low spec gfx.pck before patching or verification.":"";}
 /// <summary>Query the side-effect-free patch endpoint for this detected client.</summary>
 async void RefreshServerVersion(){
  // Fire-and-forget wrapper; errors are handled inside ForceClientVersionCheck.
  await ForceClientVersionCheck();
 }
 /// <summary>Explicit, launch-blocking latest-version check for the Play button.</summary>
 public async Task ForceClientVersionCheck(){
  // Clearing the revision first makes every readiness check report not ready until this request
  // succeeds.
  advertisedRevision=null;RefreshPresentation();
  // The previous request is cancelled and replaced, and the new one times out after 30 seconds.
  // Its reference is compared later to discard answers from checks that were superseded.
  versionRequest?.Cancel();versionRequest?.Dispose();var request=versionRequest=new();request.CancelAfter(TimeSpan.FromSeconds(30));
  if(SelectedGame==null)return;ServerVersion.Text="Server latest version: checking...";PatchAvailability.ToolTip=null;
  // Without a patch source no request is made and advertisedRevision stays null.
  if(SelectedPatchSource=="")
  {ServerVersion.Text="Server latest version: unavailable";return;}
  string? temporary=null;
  try
  {
   var config=SelectedConfiguration;
   // Both downloads go to a unique temporary folder that finally removes.
   temporary = Path.Combine(Path.GetTempPath(), "lanvevex-version-" + Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(temporary);
   using var transport = new CpwTransport(SelectedPatchSource);
   var proof = Path.Combine(temporary, "pid");
   await transport.Get("info/pid", proof, 1024, request.Token);
   // The server's pid file, after trimming, must equal the configuration's Pid before its version
   // is trusted.
   if ((await File.ReadAllTextAsync(proof, request.Token)).Trim() != config.Pid) throw new IOException("Server identity mismatch");
   string file = Path.Combine(temporary, "version");
   await transport.Get(config.VersionChannel + "/version", file, 128, request.Token);
   // The version must parse as a non-negative integer. For example, "1520\n" gives 1520, while
   // "-1" or "v1520" fail.
   if(!int.TryParse((await File.ReadAllTextAsync(file,request.Token)).Trim(),out int revision)||revision<0)
    throw new IOException("Invalid server version");
   await Dispatcher.InvokeAsync(()=>
   {
    // The result is applied on the UI thread only if this is still the newest request and it was
    // not cancelled.
    if(versionRequest!=request||request.IsCancellationRequested)return;
    advertisedRevision=revision;RefreshPresentation();ServerVersion.Text="Server latest version: "+revision+" (advertised)";ServerVersion.ToolTip="Server-advertised version. Signed file lists determine the version installed during repair.";
   });
  }catch(OperationCanceledException){}catch(Exception x)
  {await Dispatcher.InvokeAsync(()=>{if(versionRequest!=request||request.IsCancellationRequested)return;advertisedRevision=null;RefreshPresentation();ServerVersion.Text="Server latest version: unavailable\n"+x.Message;ServerVersion.ToolTip=x.Message;PatchAvailability.Text="Server unavailable";PatchAvailability.ToolTip=x.Message;Host.Report(x.Message);});}
  finally{if(temporary!=null)try{foreach(var file in Directory.EnumerateFiles(temporary))File.Delete(file);Directory.Delete(temporary);}catch(IOException){}}
 }
 void Detect(bool save)
 {
  // Looks for clients of every profile in three places: the parent of the app folder, the working
  // directory and Program Files. Found roots are added once, ignoring case, and IO or access
  // errors on one parent only skip that parent.
  foreach(var g in profiles)foreach(var parent in new[]{Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"..")),Environment.CurrentDirectory,Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)})try{foreach(var found in GameCatalog.Detect(g,parent))if(!state[g.Id].Clients.Contains(found,StringComparer.OrdinalIgnoreCase))state[g.Id].Clients.Add(found);}catch(IOException){}catch(UnauthorizedAccessException){}
  // This status only shows whether any root is recorded; RefreshAllLocalStatuses checks the actual
  // files later.
  foreach(var g in profiles){var s=state[g.Id];g.LibraryStatus=L.T((s.Selected??s.Clients.FirstOrDefault())==null?"Not installed":"Client detected");}
  // At startup, found clients stay in memory without a save until some later Save writes them.
  if(save)Save();SelectGame(this,new(Selector.SelectionChangedEvent,Array.Empty<object>(),Array.Empty<object>()));
 }
 void DetectClients(object sender,RoutedEventArgs e){Detect(true);Host.Report("Detection complete. You can also choose a client folder manually.");}
 ///<summary>Find an installation root even when the user selects its pck folder or a drive root.</summary>
 public static string? FindRoot(GameProfile g,string folder,bool allowParent=true){var candidates=new List<string>{folder};var parent=Path.GetDirectoryName(folder);if(allowParent&&parent!=null){if(Path.GetFileName(folder).Equals("element",StringComparison.OrdinalIgnoreCase))candidates.Insert(0,parent);else candidates.Add(parent);}if(Directory.Exists(folder))foreach(var first in Directory.EnumerateDirectories(folder))if((File.GetAttributes(first)&FileAttributes.ReparsePoint)==0){candidates.Add(first);foreach(var second in Directory.EnumerateDirectories(first))if((File.GetAttributes(second)&FileAttributes.ReparsePoint)==0)candidates.Add(second);} return candidates.FirstOrDefault(p=>GameCatalog.Matches(g,p)||((g.Id=="seiya-reborn"||g.Id=="swordsman-reborn")&&File.Exists(Path.Combine(p,".lanvevex-layout.json"))&&GameCatalog.Executable(g,p)!=null));}
 void AddRoot(string root)
 {
  // The root is stored as a full path so that differently written forms of the same folder are not
  // added twice.
  root=Path.GetFullPath(root);if(!Settings.Clients.Contains(root,StringComparer.OrdinalIgnoreCase))Settings.Clients.Add(root);Settings.Selected=root;Save();SelectGame(this,new(Selector.SelectionChangedEvent,Array.Empty<object>(),Array.Empty<object>()));
 }
 void ChooseClient(object sender,RoutedEventArgs e)
 {
  // The picked folder is resolved to a client root through FindRoot, checked for path
  // compatibility and normalized before it is stored.
  try{var dialog=new OpenFolderDialog{Title=L.T("Choose the existing game client folder")};if(dialog.ShowDialog()!=true)return;var folder=FindRoot(SelectedGame!,dialog.FolderName);if(folder==null)throw new IOException("This folder does not contain the selected game client.");ClientPathCompatibility.Validate(SelectedGame!,folder);ClientLayout.Normalize(SelectedGame!,folder);
    // For language-capable games, a language marker is written into the folder: the selected
    // language, otherwise the one JdLanguages detects, otherwise en-US.
    if(JdLanguages.Supports(SelectedGame!)){var installedLanguage=SelectedLanguage??JdLanguages.InstalledLanguage(folder)??"en-US";SafeFiles.AtomicJson(SafeFiles.Under(folder,".lanvevex-language-installed.json"),new{language=installedLanguage});Settings.Language=installedLanguage;}AddRoot(folder);}catch(Exception x){Host.Report(x.Message);}
 }
 void ChooseInstallationFolder(object sender,RoutedEventArgs e)
 {
  if(operationBusy||SelectedGame==null)return;
  // The folder must pass the fresh-destination check. It is created and selected, so the next
  // Install targets it.
  try{var dialog=new OpenFolderDialog{Title=L.T("Choose an empty installation folder")};if(dialog.ShowDialog()!=true)return;var target=FreshClientDestination.Validate(dialog.FolderName,false);ClientPathCompatibility.Validate(SelectedGame,target);Directory.CreateDirectory(target);AddRoot(target);Host.Report(L.T("Installation folder selected. Choose a language, then press Install."));}
  catch(Exception x){Host.ReportInstallationFolderError(x);}
 }
 /// <summary>
 /// Requires only that a game is selected.
 /// </summary>
 bool StoreSources()=>SelectedGame!=null;
 void DownloadClient(object sender,RoutedEventArgs e)
 {
  // Non-Live branches and non-English jd-reborn go to their own installers. Otherwise a full
  // client download is queued through Host once a folder is picked, with no local archive.
  if(SelectedBranch.Id!="live"){InstallBranch(sender,e);return;}
  if(SelectedGame?.Id=="jd-reborn"&&SelectedLanguage!="en-US"){InstallJdLanguage(sender,e);return;}
  if(!StoreSources())return;if(GameCatalog.ArchiveSource(SelectedGame!)==""){Host.Report("Full client download is not available for this game yet.");return;}
  var folder=new OpenFolderDialog{Title=L.T("Choose an empty installation folder")};if(folder.ShowDialog()!=true)return;Host.EnqueueInstallation(SelectedGame!,folder.FolderName,null);
 }
 void ImportClient(object sender,RoutedEventArgs e){
  // Accepts .rar or .zip archives and queues the same installation as a download, with the archive
  // path instead of null.
  var archive=new OpenFileDialog{Title=L.T("Select a full client archive"),Filter=L.T("Client archives")+"|*.rar;*.zip"};if(archive.ShowDialog()!=true)return;
  var folder=new OpenFolderDialog{Title=L.T("Choose an empty installation folder")};if(folder.ShowDialog()!=true)return;
  Host.EnqueueInstallation(SelectedGame!,folder.FolderName,archive.FileName);
 }
 static async Task<string> Install(string archive,string target,GameProfile g,IProgress<TransferProgress> progress,CancellationToken ct)
 {
  FreshClientDestination.Validate(target,true);
  var parent=Path.GetDirectoryName(target)!;SafeFiles.Under(parent,Path.GetFileName(target));
  // Extraction goes to a sibling staging folder named target.install-<32 hex digits>; this method
  // writes nothing to the target itself before Commit.
  var staging=target+".install-"+Guid.NewGuid().ToString("N");
  try
  {
   await ClientInstaller.Extract(archive,staging,progress,ct);
   // The client root is searched for only inside the staging tree, without parent candidates. An
   // archive whose root is not found fails.
   var inner=FindRoot(g,staging,false)??throw new IOException("Archive does not contain the selected game client.");
   ct.ThrowIfCancellationRequested();
   ClientInstaller.NormalizeRoot(staging,inner);
   // Apply client layout corrections to the staged tree before the fresh
   // installation becomes visible, so a later failure cannot leave the selected
   // directory with only part of its client files.
   ClientLayout.Normalize(g,staging);
   ct.ThrowIfCancellationRequested();
   // Commit hands the staged tree over to the target, and the target path is returned.
   FreshClientDestination.Commit(staging,target);
   return target;
  }
  catch(OperationCanceledException)
  {
   // A user cancellation only means the current app session stops. Keep the
   // segment checkpoints so the next session can resume. Only delete the
   // extracted directory snapshot, never the downloaded archive.
   InstallationFiles.Delete(InstallationFiles.Inspect(staging),new Progress<TransferProgress>(),CancellationToken.None);
   throw;
  }
  catch(Exception x)
  {
   // Other failures are wrapped with the staging path so the user can find any partial files; the
   // original exception is kept as the inner exception.
   throw new IOException("Installation incomplete. Download pieces are retained. Partial files, if any, are in "+staging+". "+x.Message,x); 
  }
 }
 async void UpdateClient(object sender,RoutedEventArgs e){
  // Routing order: an uninstalled branch installs the branch. On Live, jd-reborn without the
  // selected language installs that language. A missing regular client downloads the full client.
  // Only an installed client reaches RunCpw.
  if(SelectedBranch.Id!="live"&&(SelectedRoot==null||GameCatalog.Executable(SelectedGame!,SelectedRoot)==null)){InstallBranch(sender,e);return;}
  if(SelectedBranch.Id=="live"){if(SelectedGame?.Id=="jd-reborn"&&(BaseRoot==null||!JdLanguages.Installed(SelectedGame!,BaseRoot,SelectedLanguage??"en-US"))){InstallJdLanguage(sender,e);return;}}
  if(!StoreSources())return;
  if(SelectedRoot==null||!Directory.Exists(SelectedRoot)||GameCatalog.Executable(SelectedGame!,SelectedRoot)==null){DownloadClient(sender,e);return;}
  // differencesOnly is always true here, because the line above returned when no executable was
  // found.
  await RunCpw(true,differencesOnly:GameCatalog.Executable(SelectedGame!,SelectedRoot)!=null);
 }
 /// <summary>
 /// The reservation covers only the confirmation dialog. The repair then runs a full check with
 /// differencesOnly false.
 /// </summary>
 async void VerifyClient(object sender,RoutedEventArgs e){if(SelectedGame is not {} game||SelectedRoot is not {} root){Host.Report("Choose an installed client first.");return;}if(!Host.TryReserveMaintenance())return;bool confirmed;try{confirmed=OperationConfirm.Show(Host,"Confirm client repair",$"{game.Name}\n{root}\n\n{L.T("Check all client files and download missing or changed files from the patch server? This can update the client to the latest version and may take some time.")}","Repair Game");}finally{Host.ReleaseMaintenance();}if(confirmed&&StoreSources())await RunCpw(true);}
 async void ApplyManualPatch(object sender,RoutedEventArgs e){
  if(SelectedGame is not {} game||SelectedRoot is not {} root){Host.Report("Choose an installed client first.");return;}
  // Configuration errors are reported before the file picker opens.
  CpwGame config;try{config=SelectedConfiguration;}catch(Exception x){Host.Report(x.Message);return;}
  // The auto-compact setting is captured before the picker opens, so later setting changes do not
  // affect this run.
  var autoCompact=Settings.AutoCompact;
  var picker=new OpenFileDialog{Title=L.T("Choose a manual CPW patch"),Filter=L.T("Manual CPW patch")+"|*.zup;*.zip"};
  if(picker.ShowDialog()!=true)return;
  // The manual patch fails as a whole if any file reports Error, and compaction runs only after a
  // clean apply. On success, Host.CheckAfterManualPatch is called after the redraw.
  await Host.GameOperation(async(progress,ct)=>{var applied=await Task.Run(()=>ManualPatch.Apply(game,config,root,picker.FileName,progress,ct),ct);if(applied.Files.Any(f=>f.Status=="Error"))throw new IOException("Manual patch was not applied. Open the verification report for details.");if(autoCompact)await Task.Run(()=>PckCompactor.Run(game,root,true,progress,ct),ct);return root;},_=>{Info();Host.Report("Manual patch applied. Client and archive versions synchronized. This checks patch contents, not the entire client.");Host.CheckAfterManualPatch();},true,false,"Manual patch");
 }
 async Task RunCpw(bool repair,bool differencesOnly=false){
  // Game, root and source are captured once, so selection changes during the run do not redirect
  // the operation.
  var g=SelectedGame;var root=SelectedRoot;var url=SelectedPatchSource;
  if(root==null||!Directory.Exists(root)){Host.Report("Choose an installed client folder first.");return;}
  if(string.IsNullOrWhiteSpace(url)){Host.Report("Patching is not available for this game yet.");return;}
  CpwGame config;try{config=SelectedConfiguration;}catch(Exception x){Host.Report(x.Message);return;}CpwReport? result=null;var autoCompact=Settings.AutoCompact;
  // result is set inside the operation and read by the success callback. The label is Update for
  // difference-only runs and Verification otherwise.
  await Host.GameOperation(async(progress,ct)=>{result=await CpwService.Run(g!,config,root,url,repair,progress,ct,differencesOnly:differencesOnly);return root;},_=>{Info();Host.Report(string.Concat(repair?"CPW repair: ":"CPW integrity: ",result!.Summary,result.Files.Any(f=>f.Status=="Error")?" No repair was applied. Open the verification report for details.":""));},false,true,differencesOnly?"Update":"Verification");
 }
 /// <summary>
 /// Opens the last report with the shell's default handler for .json files.
 /// </summary>
 void OpenIntegrityReport(object sender,RoutedEventArgs e){try{if(SelectedRoot==null)throw new IOException("Choose a client first.");var path=SafeFiles.Under(SelectedRoot,".lanvevex-cpw/last-report.json");if(!File.Exists(path))throw new IOException("Run client verification first.");Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception x){Host.Report(x.Message);}}
 /// <summary>
 /// Matches processes by the executable's file name, then compares MainModule.FileName with the
 /// path under root. If a module path cannot be read, the process counts as running, so an unclear
 /// case blocks changes.
 /// </summary>
 public static bool IsRunning(GameProfile g,string root){foreach(var exe in g.Executables){var path=SafeFiles.Under(root,exe);foreach(var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))){using(process){try{if(string.Equals(process.MainModule?.FileName,path,StringComparison.OrdinalIgnoreCase))return true;}catch{return true;}}}}return false;}
}
