/*
 * Builds and refreshes the panel's buff page and holds its focus settings. Catalog definitions
 * arrive through SetBuffCatalog and live buff snapshots through SetBuffs, and both feed
 * RefreshBuffs. RefreshBuffs keeps only tracked IDs, and optionally essential buffs, and replaces
 * the active list only when its rows differ. BuffsPage wires checkboxes and track/untrack buttons
 * to write into settings and refresh, but changes are stored only by the Save button. The focus
 * members expose settings as options and hotkey bindings, and SetFocusKey checks a new key for
 * conflicts before storing it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Lanvevex;

public sealed partial class JdAssistantPanel : Border
{
    private JdBuffCatalog? buffCatalog;
    private IReadOnlyList<JdActiveBuff>? selfBuffs;   // null отличает снимок от пустого списка
    private long? selfBuffClock;                      // серверное время для таймеров

    /// <summary>
    /// True only after a snapshot arrived and at least one row passed the filters, so an empty
    /// snapshot or one with nothing tracked gives false.
    /// </summary>
    public bool HasTrackedSelfBuffs => selfBuffs != null && activeBuffList.Items.Count > 0;
    public bool BuffHudEnabled => settings?.BuffHudEnabled == true;
    /// <summary>
    /// Reuses the rows RefreshBuffs already built, so the HUD text matches the list; before any
    /// snapshot it yields one waiting line.
    /// </summary>
    public IReadOnlyList<string> BuffHudLines {
        get {
            if (selfBuffs != null)
                return activeBuffList.Items.Cast<BuffRow>().Select(r => r.Text).ToArray();
            return new[] { L.T("Waiting for buffs.") };
        }
    }
    /// <summary>
    /// Adds the shared control fields to a new page and attaches handlers to them, so each call
    /// adds another set of handlers to the same controls.
    /// </summary>
    private UIElement BuffsPage()
    {
        var page = Page();
        page.Children.Add(buffHudEnabled);
        buffHudEnabled.Click += (_, _) => {
            if (settings != null) settings.BuffHudEnabled = buffHudEnabled.IsChecked == true;
        };
        page.Children.Add(Label("Self buffs"));
        page.Children.Add(buffState);
        page.Children.Add(activeBuffList);
        activeBuffList.SelectionChanged += (_, _) => { if (activeBuffList.SelectedItem is BuffRow row) buffDetail.Text = row.Detail; };
        page.Children.Add(essentialBuffs);
        // The active list filters on this flag, so RefreshBuffs must follow the write.
        essentialBuffs.Click += (_, _) => {
            if (settings != null) settings.EssentialBuffsOnly = essentialBuffs.IsChecked == true;
            RefreshBuffs();
        };
        page.Children.Add(Label("Search buff name or ID"));
        page.Children.Add(buffSearch);
        // Every keystroke refilters, and the refresh keeps the selection when the result is
        // unchanged.
        buffSearch.TextChanged += (_, _) => RefreshBuffCatalog();
        page.Children.Add(buffCatalogList);
        buffCatalogList.SelectionChanged += (_, _) => {
            if (buffCatalogList.SelectedItem is JdBuffDefinition d)
                buffDetail.Text = $"{d.Name} (#{d.Id})\n{d.Description}";
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        page.Children.Add(row);
        row.Children.Add(Button("Track selected buff", () => {
            if (settings != null && buffCatalogList.SelectedItem is JdBuffDefinition d) {
                // Both the tracked list and the active rows depend on this set, hence
                // RefreshBuffs; nothing is stored until Save settings.
                settings.TrackedBuffIds.Add(d.Id);
                RefreshBuffs();
            }
        }));
        row.Children.Add(Button("Remove tracked buff", () => {
            if (settings != null && trackedBuffList.SelectedItem is JdBuffDefinition d) {
                settings.TrackedBuffIds.Remove(d.Id);
                RefreshBuffs();
            }
        }));
        page.Children.Add(Label("Only tracked buffs are shown. An empty list shows nothing."));
        page.Children.Add(trackedBuffList);
        page.Children.Add(BuffSharingButtons(false));
        page.Children.Add(Label("Import replaces only this tracked list. Save settings to keep changes."));
        page.Children.Add(buffDetail);
        return WithActions(page, Button("Save settings", () => Run(() => {
            if (settings == null || store == null) return;
            // Both steps are skipped when settings or store is missing.
            CommitEditor();
            store.Save(settings);
            status.Text = L.T("Buff settings saved.");
        })));
    }
    /// <summary>
    /// Buff and target views both resolve names from the catalog, so all four lists are rebuilt.
    /// </summary>
    public void SetBuffCatalog(JdBuffCatalog catalog) {
        buffCatalog = catalog;
        RefreshBuffCatalog();
        RefreshBuffs();
        RefreshTargetCatalog();
        RefreshTargets();
    }
    public void SetBuffs(
        IReadOnlyList<JdActiveBuff> values, long? serverTime = null) {
        // The server time is kept with the snapshot so remaining time is measured on that clock; a
        // null time makes timed buffs show "?".
        selfBuffs = values;
        selfBuffClock = serverTime;
        RefreshBuffs();
    }
    private JdBuffDefinition BuffDefinition(int id)
        => buffCatalog?.Entries.GetValueOrDefault(id) ?? new(id, "#" + id, "", false);
    private void RefreshBuffCatalog() {
        string search = buffSearch.Text.Trim();
        // Matches names case-insensitively or the decimal ID as a substring, so "12" also finds
        // 112; an empty search lists all, sorted by name.
        var values = buffCatalog?.Entries.Values
            .Where(d => search.Length == 0 || d.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) || d.Id.ToString().Contains(search))
            .OrderBy(d => d.Name)
            .ToArray() ?? [];
        // Обновляем ItemsSource лишь при изменении, чтобы не сбрасывать выбранную строку.
        if (buffCatalogList.ItemsSource is not IEnumerable<JdBuffDefinition> old
            || !old.SequenceEqual(values))
            buffCatalogList.ItemsSource = values;
    }
    private void RefreshBuffs() {
        buffHudEnabled.IsChecked = settings?.BuffHudEnabled == true;
        buffHudEnabled.IsEnabled = settings != null;
        essentialBuffs.IsChecked = settings?.EssentialBuffsOnly == true;
        essentialBuffs.IsEnabled = settings != null;
        // Without settings the tracked set is empty and no active buff is shown.
        var tracked = settings?.TrackedBuffIds ?? new HashSet<int>();
        var trackedValues = tracked.Select(BuffDefinition).OrderBy(d => d.Name).ToArray();
        if (trackedBuffList.ItemsSource is not IEnumerable<JdBuffDefinition> oldTracked
            || !oldTracked.SequenceEqual(trackedValues))
            trackedBuffList.ItemsSource = trackedValues;
        long? now = selfBuffClock;
        var active = (selfBuffs ?? [])
            .Where(b => tracked.Contains(b.Id) && (settings?.EssentialBuffsOnly != true || BuffDefinition(b.Id).Essential))
            .Select(b => {
                var d = BuffDefinition(b.Id);
                // EndTime of zero or below means no expiry; otherwise EndTime minus the clock,
                // floored at 0, e.g. 1500 and 1380 give 120s, 1500 and 1600 give 0s.
                string time = b.EndTime <= 0 ? L.T("No expiry")
                    : now is long current ? string.Format(L.T("{0}s remaining"), Math.Max(0L, b.EndTime - current))
                    : "?";
                return new BuffRow($"{d.Name} · {time} · {string.Format(L.T("Stacks: {0}"), b.Stacks)}",
                    $"{d.Name} (#{d.Id})\n{d.Description}");
            })
            .ToArray();
        // Timer text changes as the clock moves, so the list is replaced whenever any row text
        // differs.
        if (activeBuffList.ItemsSource is not IEnumerable<BuffRow> oldActive
            || !oldActive.SequenceEqual(active))
            activeBuffList.ItemsSource = active;
        activeBuffList.IsEnabled = selfBuffs != null;
        // The first count is the whole snapshot, the second the filtered rows, e.g. 10 active with
        // 3 tracked gives "Active buffs: 10; shown: 3".
        buffState.Text = selfBuffs == null
            ? L.T("Waiting for buffs.")
            : string.Format(L.T("Active buffs: {0}; shown: {1}"), selfBuffs.Count, active.Length);
    }
    public Func<Task<string>>? SendFocus { get; set; }
    public JdFocusOptions FocusOptions =>
        new(settings?.FocusSendEnabled == true,
            settings?.FocusReceiveParty == true,
            settings?.FocusReceiveRaid == true,
            settings?.FocusScope ?? 1,
            settings?.FocusBlockedSenders.ToArray() ?? []);
    public IEnumerable<(Guid Id, JdPlanHotkey Key)> FocusBindings =>
        settings?.FocusSendEnabled == true && settings.FocusHotkey != null
            ? [(FocusId, settings.FocusHotkey)]
            : [];
    public void SetFocusStatus(string text) {
        string value = L.T(text);
        // Compared after L.T so an unchanged status is not reassigned.
        if (focusStatus.Text != value) focusStatus.Text = value;
    }
    private void RefreshFocus() {
        // refreshingFocus is true only while controls are loaded from settings.
        refreshingFocus = true;
        focusSend.IsChecked = settings?.FocusSendEnabled == true;
        focusParty.IsChecked = settings?.FocusReceiveParty == true;
        focusRaid.IsChecked = settings?.FocusReceiveRaid == true;
        // FocusScope is 1-based and SelectedIndex 0-based; without settings scope 1 maps to index
        // 0.
        focusScope.SelectedIndex = (settings?.FocusScope ?? 1) - 1;
        focusKey.Text = settings?.FocusHotkey?.ToString() ?? "";
        focusBlocked.Text = string.Join("\n", settings?.FocusBlockedSenders ?? []);
        refreshingFocus = false;
    }
    private void SetFocusKey(JdPlanHotkey hotkey) {
        if (settings == null) return;
        // Validation and both conflict checks run before anything is stored, so a rejected key
        // leaves settings and the text box unchanged.
        hotkey.Validate();
        if (settings.TargetCycleHotkey == hotkey)
            throw new InvalidDataException("Hotkey is assigned to target cycling.");
        // A key already used by a shortcut plan is rejected with that plan named in the exception.
        var conflict = ShortcutPlans.FirstOrDefault(p => p.Hotkey == hotkey);
        if (conflict != null) throw JdPlanHotkey.Conflict(conflict, hotkey);
        settings.FocusHotkey = hotkey;
        focusKey.Text = hotkey.ToString();
    }
}
