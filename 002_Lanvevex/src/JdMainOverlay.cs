#nullable enable
namespace Lanvevex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>The overlay process host started by --jd-main-overlay.</summary>
public sealed partial class JdMainOverlay : IDisposable
{
    static readonly object gate = new();
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint window, out int pid);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out NativeRect rect);
    struct NativeRect { public int Left, Top, Right, Bottom; }

    readonly Process process;
    readonly string executable;
    readonly Mutex instance;
    readonly JdProcessMemory memory;
    readonly JdCharacterReader characters;
    // The panel's readers are apart from the executors' own, so a refresh never changes the empty
    // slot lists an executor works from.
    readonly JdInventoryReader inventory;
    readonly JdTitleReader titles;
    readonly JdWardrobeReader wardrobe;
    readonly JdCardReader cards;
    readonly JdStarReader stars;
    readonly JdConstellationReader constellation;
    readonly JdSkillReader skills;
    readonly JdMonsterTargetReader monsters;
    readonly JdSessionReader session;
    readonly JdServerCatalog servers;
    readonly JdGearExecutor gear;
    readonly JdCardExecutor cardExecutor;
    readonly JdStarExecutor starExecutor;
    readonly JdSkillNative skill;
    readonly JdFocusNative focus;
    readonly JdGameWindowTitle title;
    readonly JdOverlayGate overlayGate = new();
    readonly JdAssistantPanel panel;
    readonly Window window, hud;
    readonly DispatcherTimer timer;
    IReadOnlyDictionary<int, string> skillNames = new Dictionary<int, string>();
    HashSet<Guid> held = [];
    JdCharacter? current;
    DateTime nextRefresh;
    bool refreshing, placed, endDown, stop;
    uint lastToken;

    public JdMainOverlay(int pid, long startTicks, string executable)
    {
        process = Process.GetProcessById(pid);
        // A reused pid names another process, so only the game started at startTicks is attached.
        if (process.StartTime.ToUniversalTime().Ticks != startTicks) throw new InvalidOperationException("Game process changed.");
        instance = new Mutex(true, JdMainProfile.InstanceKey(pid, startTicks), out var created);
        if (!created) throw new InvalidOperationException("Overlay already running for this game.");
        this.executable = executable;
        memory = new JdProcessMemory(pid);
        var imageBase = process.MainModule!.BaseAddress.ToInt64();
        characters = new(memory, imageBase);
        inventory = new(memory, imageBase);
        titles = new(memory, imageBase);
        wardrobe = new(memory, imageBase);
        cards = new(memory, imageBase);
        stars = new(memory, imageBase);
        constellation = new(memory, imageBase);
        skills = new(memory, imageBase);
        monsters = new(memory, imageBase);
        session = new(memory, imageBase);
        servers = new(executable);
        gear = new(process, characters, new JdInventoryReader(memory, imageBase), Allowed);
        cardExecutor = new(process, characters, new JdCardReader(memory, imageBase), Allowed);
        starExecutor = new(process, characters, new JdStarReader(memory, imageBase), new JdConstellationReader(memory, imageBase), Allowed);
        skill = new(process);
        focus = new(process);
        title = new(pid, startTicks);
        panel = new JdAssistantPanel(Close, value => window!.Opacity = value, ApplyGear, ApplyCards, ApplyStars);
        panel.SendFocus = () => current is { } character ? focus.Send(character, panel.FocusOptions) : Task.FromResult("Focus-fire client unavailable.");
        window = new Window { Title = "LANVEVEX Assistant", Content = panel, Width = 780, Height = 700, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true };
        panel.DragHandle.MouseLeftButtonDown += (_, _) => window.DragMove();
        // Alt+F4 only hides the overlay while it runs.
        window.Closing += (_, e) => { if (timer!.IsEnabled) { e.Cancel = true; Close(); } };
        L.Attach(window);
        hud = CreateHud();
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, (_, _) => Tick(), Dispatcher.CurrentDispatcher);
        _ = LoadCatalogs();
        Log("Attached to JD Main; pid=" + pid);
    }

    public void Dispose()
    {
        timer.Stop();
        skill.Stop();
        focus.Stop();
        title.Restore();
        hud.Close();
        window.Close();
        memory.Dispose();
        instance.Dispose();
    }

    void Close() { overlayGate.Close(); window.Hide(); }

    static int Foreground() { GetWindowThreadProcessId(GetForegroundWindow(), out var pid); return pid; }

    /// <summary>
    /// Plans stop when neither the game nor the overlay has focus, or when End is pressed while one
    /// runs.
    /// </summary>
    bool Allowed() => !stop && Foreground() is var pid && (pid == process.Id || pid == Environment.ProcessId);

    static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    /// <summary>The modifier bits Ctrl=1, Alt=2, Shift=4 and Win=8 must match exactly.</summary>
    static bool Pressed(JdPlanHotkey hotkey) => Down(hotkey.Key)
        && ((Down(0x11) ? 1 : 0) | (Down(0x12) ? 2 : 0) | (Down(0x10) ? 4 : 0) | (Down(0x5B) || Down(0x5C) ? 8 : 0)) == hotkey.Modifiers;

    async Task LoadCatalogs()
    {
        try { await JdItemAttributeCatalog.Load(executable); panel.RefreshItemDescriptions(); }
        catch (Exception error) { LogException("Item catalog", error); }
        try { skillNames = await Task.Run(() => JdSkillReader.LoadNames(executable)); panel.SetStarSkillNames(skillNames); }
        catch (Exception error) { LogException("Skill names", error); }
        try
        {
            panel.SetBuffCatalog(await Task.Run(() => new JdBuffCatalog(JdAssistantCatalogResources.Read("buff_str.txt", System.Text.Encoding.Unicode),
                JdAssistantCatalogResources.Read("essentialbuff.txt", System.Text.Encoding.Unicode))));
        }
        catch (Exception error) { LogException("Buff catalog", error); }
    }

    void Tick()
    {
        try
        {
            if (process.HasExited) { Application.Current.Shutdown(); return; }
            var character = characters.TryRead(out var read) ? read : null;
            var foreground = Foreground();
            var gameFocused = foreground == process.Id;
            var down = Down(35);
            if (!panel.IsApplying) stop = false; else if (down && !endDown) stop = true;
            endDown = down;
            var focused = gameFocused || foreground == Environment.ProcessId;
            var show = overlayGate.Step(character, focused, down);
            if (show && !window.IsVisible) { window.Show(); if (!placed) placed = Place(window, 24); }
            else if (!show && window.IsVisible) window.Hide();
            if (character is null)
            {
                if (current != null) title.Update(process.MainWindowHandle, null, null, false, false, false);
                panel.Reset();
            }
            // A cross-server login would pass its home character's role from
            // JdAssistantProfileResolver.Resolve here; no reader gives the session it needs yet.
            else panel.Bind(character);
            current = character;
            skill.Update(character, [.. panel.ActiveSkillRules], panel.GearSkillTriggers, gameFocused, panel.IsApplying, panel.SetSkillStatus, OnCast);
            focus.Update(character, panel.FocusOptions, panel.SetFocusStatus);
            // Hotkeys act only while the game has focus, once per press.
            var pressed = gameFocused && character != null
                ? panel.HotkeyBindings.Where(x => Pressed(x.Hotkey)).Select(x => x.Id).ToHashSet() : new HashSet<Guid>();
            foreach (var id in pressed.Except(held)) Dispatch(id, character!);
            held = pressed;
            if (character != null && !refreshing && !panel.IsApplying && DateTime.UtcNow >= nextRefresh)
            {
                nextRefresh = DateTime.UtcNow.AddSeconds(1);
                Refresh(character);
            }
            UpdateHud(focused, character != null);
        }
        catch (Exception error) { LogException("Overlay tick", error); }
    }

    /// <summary>
    /// Reads the game off the UI thread once a second and feeds the panel; a failed read keeps what
    /// the panel shows. Buffs, nearby players, target buffs and the radar wait for their readers.
    /// </summary>
    async void Refresh(JdCharacter character)
    {
        refreshing = true;
        try
        {
            // Follows a language chosen in the launcher.
            L.RefreshPreference();
            var names = skillNames;
            var read = await Task.Run(() => (
                Inventory: inventory.TryRead(character, out var items) ? items : null,
                Titles: titles.TryRead(character, out var titleSnapshot) ? titleSnapshot : null,
                Wardrobe: wardrobe.TryRead(character, out var wardrobeSnapshot) ? wardrobeSnapshot : null,
                Cards: cards.TryRead(character, out var cardList) ? cardList : null,
                Unlocked: cards.UnlockedSlots,
                Stars: stars.TryRead(character, out var starList) ? starList : null,
                Slots: constellation.TryRead(character, out var slotList) ? slotList : null,
                Skills: skills.TryRead(character, names, out var skillList) ? skillList : null,
                Level: characters.TryReadLevel(character, out var level) ? level : (int?)null));
            if (current != character) return;
            if (read.Inventory != null) panel.SetInventory(read.Inventory);
            if (read.Titles != null) panel.SetTitles(read.Titles);
            panel.SetWardrobe(read.Wardrobe);
            if (read.Cards != null) panel.SetCards(read.Cards, read.Unlocked);
            panel.SetStars(read.Stars, read.Slots, true);
            if (read.Skills != null) panel.SetSkills(read.Skills);
            var (server, name, level) = panel.TitleOptions;
            // An unread zone or unlisted server leaves the label empty and Compose leaves it out.
            var serverName = "";
            if (server)
                try { if (session.TryReadZone(character, out var zone)) serverName = servers.Name(zone) ?? ""; }
                catch (Exception error) { LogException("Server name", error); }
            title.Update(process.MainWindowHandle, character, read.Level, server, name, level, serverName);
        }
        catch (Exception error) { LogException("Overlay refresh", error); }
        finally { refreshing = false; }
    }

    /// <summary>Dispatches one hotkey press: focus fire, target cycling or a preset.</summary>
    async void Dispatch(Guid id, JdCharacter character)
    {
        try
        {
            if (id == JdAssistantPanel.FocusId) { if (panel.SendFocus != null) panel.SetFocusStatus(await panel.SendFocus()); }
            // Nearby players wait for their reader, so only monsters are offered to the cycle.
            // Selecting a target in the game needs a bridge that the files do not give, so
            // SelectTargetCandidate stays unset and the cycle only shows CycleTarget's answer
            // ("No matching target.") in the panel's target status.
            else if (id == JdAssistantPanel.TargetCycleId)
                panel.SetTargetStatus(await panel.CycleTarget([], monsters.TryRead(character, out var list) ? list : [], monsters.TryReadCurrent(character, out var target) ? target : 0));
            else await panel.ApplyHotkey(id);
        }
        catch (Exception error) { LogException("Hotkey", error); }
    }

    /// <summary>
    /// A cast of a trigger skill applies its gear plan, then releases the token. Update can report a
    /// token OnCast already took, so each token is handled once.
    /// </summary>
    async void OnCast(int skillId, uint token)
    {
        if (token == lastToken) return;
        lastToken = token;
        try { await panel.ApplySkillTrigger(skillId); await skill.CompleteTrigger(token); }
        catch (Exception error) { LogException("Skill trigger", error); }
    }

    // Charm rules pause while gear changes.
    Task<string> ApplyGear(JdGearPlan plan) => Finish(plan.Name, false, false, async () => { await skill.Pause(); return await gear.Apply(plan); });
    Task<string> ApplyCards(JdCardPlan plan) => Finish(plan.Name, true, false, () => cardExecutor.Apply(plan));
    Task<string> ApplyStars(JdStarPlan plan) => Finish(plan.Name, false, true, () => starExecutor.Apply(plan));

    /// <summary>
    /// Reports the finished preset in game chat when chat messages are on. A gear message only says
    /// the swap was initiated, so a failed gear plan sends none.
    /// </summary>
    async Task<string> Finish(string name, bool cards, bool stars, Func<Task<string>> apply)
    {
        string? error = null;
        try { return await apply(); }
        catch (Exception failure) { error = failure.Message; throw; }
        finally
        {
            if (panel.GearChatMessages && current is { } character && (error == null || cards || stars))
                _ = JdChatNative.PresetFinished(process, character, name, cards, error, stars);
        }
    }

    /// <summary>
    /// Puts a shown window over the game window, 24 below its top and x right of its left edge; the
    /// overlay goes there the first time it shows. False when the game window cannot be read.
    /// </summary>
    bool Place(Window target, double x)
    {
        if (!GetWindowRect(process.MainWindowHandle, out var rect) || PresentationSource.FromVisual(target)?.CompositionTarget is not { } device) return false;
        var corner = device.TransformFromDevice.Transform(new Point(rect.Left, rect.Top));
        target.Left = corner.X + x; target.Top = corner.Y + 24;
        return true;
    }

    /// <summary>
    /// Appends one timestamped line to jd-main-overlay.log in the launcher's log folder; logging
    /// failures are swallowed.
    /// </summary>
    public static void Log(string text)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(CrashLog.Folder);
                File.AppendAllText(Path.Combine(CrashLog.Folder, "jd-main-overlay.log"), $"{DateTime.UtcNow:O} {text}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static void LogException(string source, Exception error) => Log(source + ": " + error);
}
