/*
 * Sets up the main window's state. It restores the saved interface preferences and runs each
 * partial-class initializer, then reads and checks the API address from a settings file beside the
 * executable and loads the saved-account list for that address. Every derived path and credential
 * name is built from `api`, so nothing that calls `Target` or `AccountPath` may run before it is
 * assigned. Timers, system-event handlers and cancellation sources started here are stopped,
 * detached or cancelled in the `Closed` handler, which also disposes the shared `HttpClient`.
 */
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Lanvevex;
public partial class MainWindow : Window
{
    SavedAccount? activeAccount;
    /// <summary>
    /// The setter clears the old account's flag, then sets `IsActive` on every saved entry whose
    /// `Id` matches the new value, so several entries sharing an Id are all flagged. Assigning null
    /// leaves every entry inactive.
    /// </summary>
    public SavedAccount? ActiveAccount { get => activeAccount; private set { if (activeAccount is not null) activeAccount.IsActive = false; activeAccount = value; foreach (var account in saved) account.IsActive = value is not null && account.Id == value.Id; if (value is not null) value.IsActive = true; } }
    string PasswordTarget(string id) => Target(id) + "/game-password"; string GameTokenTarget(string id) => Target(id) + "/lanvevex-token";
    /// <summary>
    /// Credential names join the API authority (host plus any non-default port), the API path and
    /// the account id. Accounts of different API endpoints therefore never share a credential
    /// entry.
    /// </summary>
    string Target(string id) => "LANVEVEX/Launcher/" + api.Authority + api.AbsolutePath + "/" + id;
    readonly List<AccountClientSession> accountClients = new();
    readonly DispatcherTimer presenceTimer = new()
    {
        Interval = TimeSpan.FromSeconds(10)
    };

    readonly DispatcherTimer automaticTimer = new()
    {
        Interval = TimeSpan.FromMinutes(5)
    };
    readonly DispatcherTimer launcherUpdateTimer = new()
    {
        Interval = TimeSpan.FromSeconds(60)
    };
    readonly CancellationTokenSource automaticLifetime = new();

    readonly DispatcherTimer backgroundTimer = new()
    {
        Interval = TimeSpan.FromSeconds(30)
    };
    public MainWindow()
    {
        System.GC.KeepAlive(InstallerPresence);
        InitializeComponent(); AutomaticLauncherUpdates.IsChecked = LauncherUpdatePreference.Automatic;
        // Bytes per second are shown as whole KiB using integer division, so 1536 B/s displays as
        // "1".
        DownloadLimit.Text = (DownloadThrottle.Shared.BytesPerSecond / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Index 0 is "Automatic" and indexes 1–16 show those same numbers, so the selected index
        // equals the connection count and can be assigned directly.
        ConnectionCount.ItemsSource = new[]{ L.T("Automatic") }.Concat(Enumerable.Range(1,16).Select(n=>n.ToString())).ToArray(); ConnectionCount.SelectedIndex = DownloadConnections.Value;
        InitializeQuickAccounts(); InitializeAccountPresence(); InitializeMessages(); InitializeTray(); InitializeBackgrounds(); InitializeTransfers(); Loaded += (_,_)=>InitializeQueueStorage();
        FooterVersion.Text="LANVEVEX Launcher "+SelfUpdater.CurrentVersion; LauncherUpdateStatus.Text="Launcher "+SelfUpdater.CurrentVersion;
        LauncherLanguage.ItemsSource=L.Languages; LauncherLanguage.SelectedItem=L.Languages.Single(l=>l.Code==L.Code); L.Attach(this); L.Changed+=RefreshMenuTranslations;
        // The application loads this published path during startup. Do not use user-profile or working-directory locations for API settings.
        Closed+=(_,_)=>L.Changed-=RefreshMenuTranslations;
        // With no settings file, a built-in default is parsed instead. Malformed JSON or a missing
        // "apiUrl" property throws here and aborts window construction.
        var settings=Path.Combine(AppContext.BaseDirectory,"launcher-settings.json"); using var document=JsonDocument.Parse(File.Exists(settings)?File.ReadAllText(settings):"{\"apiUrl\":\"https://launcher-host.example/launcher-api.php\"}");
        // Only a bare absolute https address with no user info, query or fragment is accepted.
        if(!Uri.TryCreate(document.RootElement.GetProperty("apiUrl").GetString(),UriKind.Absolute,out var apiUrl)||apiUrl.Scheme!="https"||apiUrl.UserInfo!=""||apiUrl.Query!=""||apiUrl.Fragment!="")
            throw new InvalidOperationException("Configure an HTTPS API URL.");
        api=apiUrl;
        // The list is added only after the whole file deserializes, so a read failure leaves
        // `saved` empty and the file untouched.
        try{var file=AccountPath; if(File.Exists(file))saved.AddRange(JsonSerializer.Deserialize<List<SavedAccount>>(File.ReadAllText(file))??new());}
        catch(Exception){Status.Text="Saved account list could not be read. Existing credentials have not been deleted.";}
        // Legacy password entries are removed for every saved account on each start. A failure
        // only changes the status text and the loop moves on to the next account.
        foreach(var account in saved){try{Credentials.Remove(PasswordTarget(account.Id));}catch{Status.Text="Windows could not remove a legacy saved password. Remove its game-password entry in Credential Manager.";}}
        Refresh(); validationTimer.Tick+=ValidateActive; validationTimer.Start();
        ContentRendered+=RestoreThenUpdate;
        Closing+=CloseAfterSafeStop; Microsoft.Win32.SystemEvents.SessionSwitch+=OnWindowsSessionSwitch; Closed+=(_,_)=>{ Microsoft.Win32.SystemEvents.SessionSwitch-=OnWindowsSessionSwitch; automaticTimer.Stop(); automaticLifetime.Cancel(); validationTimer.Stop(); login?.Cancel(); gameOperation?.Cancel(); selfUpdateCancellation?.Cancel(); http.Dispose(); };
    }
    /// <summary>
    /// The file name is the 64-character uppercase hex SHA-256 of the full API address, giving each
    /// endpoint its own account list.
    /// </summary>
    string AccountPath=>Path.Combine(folder,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(api.AbsoluteUri)))+".json");
    /// <summary>
    /// On a save failure the selection is set back to the current language. That re-raises this
    /// handler, but the codes then match, so nothing more happens.
    /// </summary>
    void ChangeLauncherLanguage(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (LauncherLanguage.SelectedItem is LanguageOption option && option.Code != L.Code) try { L.Set(option.Code, true); Library.RefreshLocalization(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { LauncherLanguage.SelectedItem = L.Languages.Single(l=>l.Code==L.Code); Status.Text = "Could not save language preference."; } }

    /// <summary>
    /// Redirects and cookies are disabled and each request times out after 20 seconds.
    /// </summary>
    readonly HttpClient http=new(new HttpClientHandler(){AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(20)};
    readonly string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANVEVEX","Launcher");
    readonly List<SavedAccount> saved=new();
    readonly DispatcherTimer validationTimer=new(){Interval=TimeSpan.FromSeconds(60)};
    /// <summary>
    /// A new preference object is created on every read, stored next to the account file with an
    /// extra suffix.
    /// </summary>
    MainAccountPreference MainAccount=>new(AccountPath+".main-account.json");
}
