/*
 * Builds the radar and star-preset pages of the assistant panel. For the radar, the snapshot from
 * SetRadarPlayers and the current settings go through BuildRadar, which keeps players within range
 * (and, optionally, the target filters), sorts them nearest first and lists their pets and summons
 * beneath them. The checkbox and slider handlers write straight into settings and rebuild the
 * rows. For stars, chosenStars holds the slot choices being edited and is copied into the selected
 * plan before the selection changes, a plan is added, or a plan is applied. RebuildStarCatalog
 * groups the current stars by their encoded reference to build the lookup tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lanvevex;

public sealed partial class JdAssistantPanel : Border
{
    public bool RadarPetsEnabled => settings?.RadarPets == true;
    public bool RadarSummonsEnabled => settings?.RadarSummons == true;
    public bool RadarEnabled => settings?.RadarEnabled == true;
    public System.Collections.Generic.IReadOnlyList<string> RadarLines => radarLines;

    public static string[] BuildRadar(System.Collections.Generic.IReadOnlyList<JdNearbyPlayer>? snapshot,
                                          JdAssistantSettings options,
                                          System.Collections.Generic.IReadOnlyDictionary<int, string> classes)
    {
        if (snapshot == null) return new[] { L.T("Waiting for nearby players.") };
        var rows = new System.Collections.Generic.List<string>();
        // Players with equal distance are ordered by RoleId, so the order stays stable between
        // refreshes: two players at 5.0 with RoleIds 9 and 3 list 3 first. At most 20 owners are
        // listed.
        foreach (var player in snapshot.Where(p => p.Distance <= options.RadarRange
            && (!options.RadarUseTargetFilters || MatchesTarget(options, p))).OrderBy(p => p.Distance).ThenBy(p => p.RoleId).Take(20))
        {
            var parts = new System.Collections.Generic.List<string> { player.Name };
            if (options.RadarRelationship) parts.Add(JdRadarRules.Label(player.Relation));
            if (options.RadarClass) parts.Add(classes.GetValueOrDefault(player.ClassId) ?? ("#" + player.ClassId));
            if (options.RadarDistance) parts.Add(player.Distance.ToString("0.0"));
            // The second branch parses as (format is var fallback && ServerName is null) ?
            // fallback : name. Zone 12 with no server name gives the localized "Home zone 12", and
            // zone 12 on server "X" gives "X [12]". A zone of zero or below gives the
            // unknown-server text.
            if (options.RadarServer) parts.Add(player.HomeZoneId <= 0 ? L.T("Home server unknown")
                : string.Format(L.T("Home zone {0}"), player.HomeZoneId) is var fallback
                    && player.ServerName is null ? fallback : player.ServerName + " [" + player.HomeZoneId + "]");
            rows.Add(string.Join(" · ", parts));
            // Companions use the same range, and the pet and summon toggles pick which kinds are
            // shown. At most 8 are listed under each owner. An unnamed companion is shown as "#"
            // plus its TemplateId.
            foreach (var child in player.Companions.Where(c => c.Distance <= options.RadarRange
                && (c.IsSummon ? options.RadarSummons : options.RadarPets)).Take(8))
                rows.Add("  " + L.T(child.IsSummon ? "Summon" : "Pet") + ": "
                    + (child.Name.Length == 0 ? "#" + child.TemplateId : child.Name)
                    + (options.RadarDistance ? " · " + child.Distance.ToString("0.0") : ""));
        }
        // A null snapshot (waiting) and an empty filtered result (no match) produce different
        // single-line messages, so the list is never empty while settings exist.
        return rows.Count == 0 ? new[] { L.T("No matching nearby players.") } : rows.ToArray();
    }

    public void SetRadarPlayers(System.Collections.Generic.IReadOnlyList<JdNearbyPlayer>? value)
    {
        radarSnapshot = value;
        RefreshRadarRows();
    }

    private void RefreshRadarRows()
    {
        // Without settings the rows become an empty array rather than a message.
        var lines = settings == null ? System.Array.Empty<string>() : BuildRadar(radarSnapshot, settings, targetClassNames);
        // The field is replaced only when the content differs, so readers of RadarLines keep the
        // same array while nothing has changed.
        if (!System.MemoryExtensions.SequenceEqual(radarLines, lines)) radarLines = lines;
        // radarLines is kept current on every tab, but the list control and state text are touched
        // only when ActiveTab is 7.
        if (ActiveTab != 7) return;
        // ItemsSource is reassigned only when the displayed strings differ, which avoids rebinding
        // the list on every snapshot.
        if (radarPlayers.ItemsSource is not System.Collections.Generic.IEnumerable<string> rows
            || !System.Linq.Enumerable.SequenceEqual(rows, lines))
            radarPlayers.ItemsSource = lines;
        radarState.Text = L.T("Nearby players — nearest first");
    }

    private void RefreshRadarSettings()
    {
        // While updatingRadar is set, the slider's ValueChanged handler returns early, so setting
        // radarRange.Value here does not write back into settings.
        updatingRadar = true;
        radarEnabled.IsChecked = RadarEnabled;
        radarDistance.IsChecked = settings?.RadarDistance == true;
        radarClass.IsChecked = settings?.RadarClass == true;
        radarFilters.IsChecked = settings?.RadarUseTargetFilters == true;
        radarRelationship.IsChecked = settings?.RadarRelationship == true;
        radarServer.IsChecked = settings?.RadarServer == true;
        radarPets.IsChecked = settings?.RadarPets == true;
        radarSummons.IsChecked = settings?.RadarSummons == true;
        radarPets.IsEnabled = radarSummons.IsEnabled = radarRelationship.IsEnabled = radarServer.IsEnabled =
            radarClass.IsEnabled = radarFilters.IsEnabled = radarRange.IsEnabled = settings != null;
        // With no settings the slider shows 100 and every radar control is disabled.
        radarRange.Value = settings?.RadarRange ?? 100;
        radarEnabled.IsEnabled = radarDistance.IsEnabled = settings != null;
        updatingRadar = false;
        radarRangeText.Text = string.Format(L.T("Radar range: {0} world units"), (int)radarRange.Value);
        RefreshRadarRows();
    }

    private UIElement RadarPage()
    {
        var page = Page();
        page.Children.Add(Label("Combat radar"));
        page.Children.Add(radarEnabled);
        page.Children.Add(radarDistance);
        page.Children.Add(radarClass);
        page.Children.Add(radarFilters);
        var options = new WrapPanel();
        foreach (var option in new[] { radarRelationship, radarServer, radarPets, radarSummons })
        {
            option.Margin = new Thickness(0, 4, 16, 4);
            options.Children.Add(option);
        }
        page.Children.Add(options);
        // All eight checkboxes share one handler that copies every checkbox state into settings,
        // not just the one that was clicked.
        foreach (var option in new[] { radarEnabled, radarDistance, radarClass, radarFilters,
            radarRelationship, radarServer, radarPets, radarSummons })
        option.Click += (_, _) =>
        {
            if (settings == null) return;
            settings.RadarEnabled = radarEnabled.IsChecked == true;
            settings.RadarDistance = radarDistance.IsChecked == true;
            settings.RadarClass = radarClass.IsChecked == true;
            settings.RadarUseTargetFilters = radarFilters.IsChecked == true;
            settings.RadarRelationship = radarRelationship.IsChecked == true;
            settings.RadarServer = radarServer.IsChecked == true;
            settings.RadarPets = radarPets.IsChecked == true;
            settings.RadarSummons = radarSummons.IsChecked == true;
            RefreshRadarRows();
        };
        page.Children.Add(radarRangeText);
        page.Children.Add(radarRange);
        radarRange.ValueChanged += (_, _) =>
        {
            // Slider changes are ignored while RefreshRadarSettings is loading values, and also
            // when there are no settings to store them in.
            if (updatingRadar || settings == null) return;
            settings.RadarRange = (int)radarRange.Value;
            radarRangeText.Text = string.Format(L.T("Radar range: {0} world units"), settings.RadarRange);
            RefreshRadarRows();
        };
        page.Children.Add(Label("Battle-side labels are shown where supported. Other relationships remain unknown. Pets and summons appear beneath their owner."));
        page.Children.Add(radarState);
        page.Children.Add(radarPlayers);
        return WithActions(page, Button("Save settings", Save));
    }

    private async System.Threading.Tasks.Task ApplyStarPlan(JdStarPlan plan)
    {
        // Does nothing if there is no apply delegate or an apply is already running.
        if (applyStarPlan == null || IsApplying) return;
        if (plan.Hotkey == null) { status.Text = L.T("Assign a unique hotkey to every preset before saving."); return; }
        // presetGate must succeed before anything is applied, and the finally block always calls
        // Finish to release it.
        if (!presetGate.TryBegin()) { status.Text = L.T("Wait 0.1 seconds before changing presets."); return; }
        // Disabling the whole panel blocks further edits and clicks while the apply delegate is
        // awaited.
        IsApplying = true; IsEnabled = false;
        // CommitEditor runs before the delegate, and the delegate's returned string replaces the
        // "Applying" status.
        try { CommitEditor(); status.Text = L.T("Applying plan. Press End to stop."); status.Text = await applyStarPlan(plan); }
        catch (Exception ex) { status.Text = L.T(ex.Message); JdMainOverlay.Log("Star plan failed: " + ex.Message); }
        finally { presetGate.Finish(); IsApplying = false; IsEnabled = true; }
    }

    /// <summary>
    /// Stars with the same template and identity properties encode to the same reference, which is
    /// what RebuildStarCatalog groups on.
    /// </summary>
    private static string StarReference(JdStarItem item) => JdItemReference.Encode("Star", item.TemplateId, item.Essence.IdentityProperties());

    private UIElement StarEditor()
    {
        var page = Page();
        page.Children.Add(Label("Star presets"));
        page.Children.Add(starPlans);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        page.Children.Add(actions);
        actions.Children.Add(Button("New star plan", () => Run(() =>
        {
            if (settings == null) return;
            // Edits to the current plan are committed before RefreshStarPlans moves the selection.
            // That refresh sets selectingStars, so the selection handler would not save them.
            if (settings.StarPlans.Count >= 32) throw new InvalidDataException("Maximum 32 plans per character.");
            CommitStarEditor();
            var plan = new JdStarPlan { Name = string.Format(L.T("Plan {0}"), settings.StarPlans.Count + 1) };
            settings.StarPlans.Add(plan); RefreshStarPlans(plan.Id);
        })));
        actions.Children.Add(Button("Delete star plan", () => Run(() =>
        {
            if (settings is not { } configured || starPlans.SelectedItem is not JdStarPlan plan) return;
            // After removal, RefreshStarPlans(null) selects the first remaining plan, or none.
            configured.StarPlans.Remove(plan); RefreshStarPlans(null);
        })));
        actions.Children.Add(Button("Capture current stars", () => Run(() =>
        {
            if (starPlans.SelectedItem is not JdStarPlan || currentStars == null || starSlotMetadata == null) return;
            var current = new Dictionary<int, string>();
            // Only unlocked slots are captured. An unlocked slot with no active star is stored as
            // an empty string rather than left out.
            foreach (var slot in starSlotMetadata.Where(x => x.Unlocked))
            {
                // SingleOrDefault throws if two active stars claim the same constellation and
                // slot.
                var item = currentStars.SingleOrDefault(x => x.Location == "Active"
                    && x.Essence.ConstellationType == slot.Constellation && x.Essence.Slot == slot.Index);
                current[slot.Key] = item == null ? "" : StarReference(item);
            }
            chosenStars.Clear();
            foreach (var choice in current) chosenStars.Add(choice.Key, choice.Value);
            CommitStarEditor(); RefreshStarChoices();
        })));
        page.Children.Add(Label("Plan name"));
        page.Children.Add(starName);
        page.Children.Add(Label("Preset hotkey"));
        page.Children.Add(starShortcut);
        BindShortcut(starShortcut, () => starPlans.SelectedItem as IJdPresetPlan);
        page.Children.Add(StarSummaryPanels());
        var grid = new Grid();
        for (var column = 0; column < 2; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var row = 0; row < 2; row++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.Children.Add(grid);
        for (var constellation = 0; constellation < 4; constellation++)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 6, 12, 6) };
            // Constellations fill a 2×2 grid: constellation 3 goes to column 1, row 1.
            Grid.SetColumn(panel, constellation % 2);
            Grid.SetRow(panel, constellation / 2);
            grid.Children.Add(panel);
            starPlanHeaders[constellation] = Label(string.Format(L.T("Constellation {0}"), constellation + 1));
            panel.Children.Add(starPlanHeaders[constellation]);
            for (var slot = 0; slot < 7; slot++)
            {
                // Each constellation has 7 slots, so slot keys run 0–27; constellation 2, slot 4
                // gives key 18.
                var key = constellation * 7 + slot;
                var row = new DockPanel();
                panel.Children.Add(row);
                var number = Label((slot + 1) + ".");
                number.Width = 22;
                row.Children.Add(number);
                var combo = new ComboBox { Name = "StarChoice" + key, MaxDropDownHeight = 240, Margin = new Thickness(0, 2, 0, 2) };
                starChoices.Add(key, combo);
                row.Children.Add(combo);
                combo.SelectionChanged += (_, _) =>
                {
                    // Changes made while selectingStars is set are ignored, so filling the combos
                    // from code does not write back.
                    if (selectingStars || combo.SelectedItem is not StarChoice choice) return;
                    // A choice with a null reference clears the slot by removing its key.
                    if (choice.Reference == null) chosenStars.Remove(key); else chosenStars[key] = choice.Reference;
                    CommitStarEditor(); RefreshStarChoices();
                };
            }
        }
        page.Children.Add(Button("Save settings", Save));
        page.Children.Add(Button("Apply star plan", async () =>
        {
            if (starPlans.SelectedItem is JdStarPlan plan) await ApplyStarPlan(plan);
        }));
        starPlans.SelectionChanged += (_, e) =>
        {
            if (selectingStars) return;
            // Edits are saved into the plan being deselected (taken from RemovedItems) before the
            // newly selected plan is loaded.
            if (e.RemovedItems.OfType<JdStarPlan>().FirstOrDefault() is { } old) ReadStarEditor(old);
            FillStarEditor();
        };
        return page;
    }

    private void ReadStarEditor(JdStarPlan plan)
    {
        plan.Name = starName.Text.Trim();
        // The plan gets its own copy, because chosenStars is cleared and refilled whenever another
        // plan is loaded.
        plan.Slots = new Dictionary<int, string>(chosenStars);
    }

    private void CommitStarEditor()
    {
        if (starPlans.SelectedItem is JdStarPlan plan) ReadStarEditor(plan);
    }

    private void RefreshStarPlans(Guid? id)
    {
        selectingStars = true;
        // Setting ItemsSource to null first forces the list to re-read the collection after plans
        // are added or removed.
        starPlans.ItemsSource = null; starPlans.ItemsSource = settings?.StarPlans;
        // If the requested id is null or not found, selection falls back to the first plan, or to
        // null when there are none.
        starPlans.SelectedItem = settings?.StarPlans.FirstOrDefault(x => x.Id == id)
            ?? settings?.StarPlans.FirstOrDefault();
        FillStarEditor(); selectingStars = false;
    }

    private void FillStarEditor()
    {
        var plan = starPlans.SelectedItem as JdStarPlan;
        starName.Text = plan?.Name ?? "";
        // With no plan selected, the name is blank, the hotkey shows "Not assigned" and both
        // editors are disabled.
        starName.IsEnabled = starShortcut.IsEnabled = plan != null;
        starShortcut.Text = plan?.Hotkey?.ToString() ?? L.T("Not assigned");
        chosenStars.Clear();
        if (plan != null) foreach (var item in plan.Slots) chosenStars.Add(item.Key, item.Value);
        RefreshStarChoices();
    }

    private void RebuildStarCatalog()
    {
        // Identical stars collapse into one group, and the group's count is passed into its label.
        starGroups = (currentStars ?? Array.Empty<JdStarItem>()).GroupBy(StarReference)
            .Select(g => new StarGroup(g.Key, g.First(), g.Count(), StarLabel(g.First(), g.Count()))).ToArray();
        starGroupsByReference = starGroups.ToDictionary(x => x.Reference, StringComparer.Ordinal);
        summaryStarReferences = starGroups.ToDictionary(x => x.Reference, x => x.Item, StringComparer.Ordinal);
        // Only identified stars (Identified == 1) are indexed by grade.
        starGroupsByGrade = starGroups.Where(x => x.Item.Essence.Identified == 1)
            .GroupBy(x => x.Item.Essence.Grade).ToDictionary(g => g.Key, g => g.ToArray());
        activeStarReferences = new();
        // starDescriptions is updated in place, not cleared, so entries for references that are no
        // longer present remain.
        foreach (var group in starGroups) starDescriptions[group.Reference] = group.Label;
        // Active stars map their slot key to their reference. If two active items share a key, the
        // later one wins.
        foreach (var item in currentStars ?? Array.Empty<JdStarItem>())
            if (item.Location == "Active")
                activeStarReferences[JdStarPlanRules.Key(item)] = StarReference(item);
        // Records the language code and property catalog version the labels were built with, and
        // increments starCatalogRevision so each rebuild gets a new revision number.
        starCatalogLanguage = L.Code; starCatalogPropertyVersion = JdStarPropertyCatalog.Version;
        ++starCatalogRevision;
    }
}
