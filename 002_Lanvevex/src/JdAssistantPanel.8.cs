/*
 * Keeps the target-buff lists in step with the settings and the buff catalog, and lets the user
 * import or export tracked-buff id lists as JSON files. Each refresh builds a fresh array and
 * assigns it to a list's ItemsSource only when it differs from the current items, so unchanged
 * data leaves the lists as they are. Import writes into settings and then runs both refresh
 * methods so the lists show the result. The small records set what each list row displays through
 * ToString.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Lanvevex;

public sealed partial class JdAssistantPanel : Border
{
    /// <summary>Filter the full buff catalog for manual target tracking.</summary>
    private void RefreshTargetCatalog()
    {
        // An empty or blank search keeps every entry; otherwise an entry matches on a
        // case-insensitive name hit or when its id's text contains the search, so "12" matches id
        // 312. A null catalog yields an empty array.
        string search = targetSearch.Text.Trim();
        var catalog =
            (buffCatalog?.Entries.Values.Where(d =>
                    search.Length == 0 ||
                    d.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) || d.Id.ToString().Contains(search)
                ).OrderBy(d => d.Name).ToArray() ?? []);
        // The new array is assigned only when it differs item by item under default equality, so
        // an unchanged catalog keeps its current items.
        if (targetCatalog.ItemsSource is not IEnumerable<JdBuffDefinition> current ||
            !current.SequenceEqual(catalog))
            targetCatalog.ItemsSource = catalog;
    }

    /// <summary>Refresh selected-target buffs and the manual monitored-buff lists.</summary>
    private void RefreshTargets()
    {
        targetHudEnabled.IsChecked = TargetBuffHudEnabled;
        // The checkbox stays disabled until settings exist, since there is nowhere to store the
        // choice.
        targetHudEnabled.IsEnabled = settings is not null;
        targetState.Text = targetBuffs is null ? L.T("No player target.") : TargetBuffHeading;
        var tracked = settings?.TrackedTargetBuffIds ?? [];
        var catalog = tracked.Select(BuffDefinition).OrderBy(d => d.Name).ToArray();
        if (targetTracked.ItemsSource is not IEnumerable<JdBuffDefinition> trackedCurrent ||
            !trackedCurrent.SequenceEqual(catalog))
            targetTracked.ItemsSource = catalog;
        // Only active buffs whose id is in the tracked set become rows, and the stack suffix
        // appears only when Stacks is above zero. BuffRow is a record, so the comparison below
        // checks Text and Detail by value.
        var rows = (targetBuffs?.Buffs ?? []).Where(b => tracked.Contains(b.Id))
            .Select(b => { var d = BuffDefinition(b.Id);
                return new BuffRow($"{d.Name.Trim()}{(b.Stacks > 0
                    ? " · " + string.Format(L.T("Stacks: {0}"), b.Stacks)
                    : "")}", $"{d.Name} (#{d.Id})\n{d.Description}"); }).ToArray();
        if (targetActive.ItemsSource is not IEnumerable<BuffRow> activeCurrent ||
            !activeCurrent.SequenceEqual(rows))
            targetActive.ItemsSource = rows;
    }

    private UIElement BuffSharingButtons(bool target)
    {
        var p = new WrapPanel();
        // The target flag decides which tracked set is written: on import it is passed to Apply,
        // and on export it picks TrackedTargetBuffIds or TrackedBuffIds.
        p.Children.Add(Button("Import buff list", () => Run(() =>
        {
            if (settings is null) return;
            var dialog = new OpenFileDialog { Filter = "LANVEVEX buff lists (*.json)|*.json", CheckFileExists = true };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            using var stream = File.OpenRead(dialog.FileName);
            // Files over 64 KiB (65,536 bytes) are rejected before any text is read.
            if (stream.Length > 64L * 1024)
                throw new InvalidDataException(L.T("Invalid buff list file."));
            using var reader = new StreamReader(stream);
            JdBuffListShare.Apply(settings, target, reader.ReadToEnd());
            RefreshBuffs(); RefreshTargets();
            // The import changes only the settings object in memory, so the user still has to save
            // it.
            status.Text = L.T("Buff list imported. Save settings to keep it.");
        })));
        p.Children.Add(Button("Export buff list", () => Run(() =>
        {
            if (settings is null) return;
            var dialog = new SaveFileDialog { Filter = "LANVEVEX buff lists (*.json)|*.json",
                DefaultExt = ".json", FileName = target ? "target-buffs.json" : "self-buffs.json" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            File.WriteAllText(dialog.FileName,
                JdBuffListShare.Export(target ? settings.TrackedTargetBuffIds : settings.TrackedBuffIds));
            status.Text = L.T("Buff list exported.");
        })));
        return p;
    }

    /// <summary>
    /// Each ToString override sets the text a list control shows for that item.
    /// </summary>
    private sealed record BuffRow(string Text, string Detail) { public override string ToString() => Text; }
    private sealed record CardOption(string Key, string Label) { public override string ToString() => Label; }
    private sealed record TitleOption(int? Id, string Label) { public override string ToString() => Label; }
    private sealed record ItemOption(string Key, string Label) { public override string ToString() => Label; }
    private sealed record WardrobeOption(int Id, string Label) { public override string ToString() => Label; }
    private sealed record StarChoice(string Reference, string Text) { public override string ToString() => Text; }
    private sealed record StarGroup(string Reference, JdStarItem Item, int Count, string Label);
    private sealed partial record StarRow(JdStarItem Item, string Text) { public override string ToString() => Text; }
    public static readonly Guid FocusId = new("762e8c76-f4f1-441e-9a64-2bf682f06370");
    public static readonly Guid TargetCycleId = new("ce05c6ce-b7bc-488d-b147-de5456da0c3b");

    /// <summary>
    /// Selection changes that bubble up from selectors nested inside the tabs are ignored, so only
    /// real tab switches trigger these refreshes.
    /// </summary>
    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e) { if (e.Source != tabs) return;
        if (ActiveTab == 1) { RefreshItems(); RefreshTitles(); RefreshWardrobe(); RefreshGearTrigger(); }
        if (ActiveTab == 2) RefreshSkill(); if (ActiveTab == 7) RefreshRadarRows(); }

    internal static string StarItemLabel(JdStarItem x) => $"{x.Name} · {L.T("Level")} {x.Essence.Level} · #{x.TemplateId}";
}
