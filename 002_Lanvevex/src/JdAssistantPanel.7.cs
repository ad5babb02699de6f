/*
 * Keeps the star plan editor's slot pickers, the star summary and the star bag diagnostics in step
 * with the latest star scan, and also provides the target-cycling and target-filter helpers.
 * SetStars takes each scan, checks the slot layout against the active stars, and rebuilds the
 * catalog or bumps its revision. It then calls RefreshStarChoices, which rebuilds each slot's
 * combo box and finally RefreshStarSummary. RefreshStarChoices compares the catalog revision, the
 * selected plan and the chosen stars with what it last drew, and skips the rebuild when none of
 * them changed. The target members filter nearby players by the settings and pass the chosen
 * candidate to the SelectTargetCandidate callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lanvevex;

public sealed partial class JdAssistantPanel : Border
{
    /// <summary>
    /// Rebuilds each slot's option list from the slot counts of the 28-slot plan preview, so that
    /// stars the plan can't use are hidden or marked.
    /// </summary>
    void RefreshStarChoices()
    {
        // A language switch or a new property catalog changes every label, so the catalog is
        // rebuilt before anything is compared.
        if (starCatalogLanguage != L.Code || starCatalogPropertyVersion != JdStarPropertyCatalog.Version)
        {
            RebuildStarCatalog();
        }

        Guid? plan = (starPlans.SelectedItem as JdStarPlan)?.Id;
        // Skips the rebuild only when the revision, the plan and every chosen slot/reference pair
        // match the last rendered snapshot. Both the count and each key must match, so removing a
        // choice also forces a refresh.
        if (starChoiceRevision == starCatalogRevision &&
            starChoicePlan == plan &&
            chosenStars.Count == starChoiceSelection.Count &&
            chosenStars.All(x => starChoiceSelection.TryGetValue(x.Key, out string? selected) && selected == x.Value))
        {
            return;
        }

        // The flag stays raised while the combo boxes are rewritten. It is restored in finally, so
        // a nested call gets back the outer value, not false.
        bool previous = selectingStars;
        selectingStars = true;
        try
        {
            for (int slot = 0; slot < starPlanHeaders.Length; slot++)
            {
                if (starPlanHeaders[slot] is not null)
                    starPlanHeaders[slot].Text = string.Format(L.T("Constellation {0}"), slot + 1);
            }

            // Counts for the whole preview: copies per star reference, grade 1–2 stars per
            // (constellation, grade, main property), and uses of each origin skill.
            Dictionary<int, StarGroup> matches = [];
            Dictionary<string, int> configuredCopies = new(StringComparer.Ordinal);
            Dictionary<(int Constellation, int Grade, int MainProperty), int> modifierCopies = [];
            Dictionary<int, int> originSkillCopies = [];
            // Slot numbers run 0–27, seven per constellation, so slot / 7 is the constellation
            // index; for example, slot 15 is in constellation 2.
            for (int slot = 0; slot < 28; slot++)
            {
                // A planned choice overrides the star that is currently active in the slot. A
                // reference with no catalog group, such as the empty-slot choice, counts toward
                // nothing.
                string? reference = chosenStars.TryGetValue(slot, out string? selected)
                    ? selected
                    : activeStarReferences.GetValueOrDefault(slot);
                if (reference is not null && starGroupsByReference.TryGetValue(reference, out StarGroup? group))
                {
                    matches[slot] = group;
                    configuredCopies[reference] = configuredCopies.GetValueOrDefault(reference) + 1;
                    JdStarEssence essence = group.Item.Essence;
                    if (essence.Grade <= 2)
                    {
                        var key = (slot / 7, essence.Grade, essence.MainPropertyId);
                        modifierCopies[key] = modifierCopies.GetValueOrDefault(key) + 1;
                    }
                    if (essence.OriginSkillId > 0)
                        originSkillCopies[essence.OriginSkillId] = originSkillCopies.GetValueOrDefault(essence.OriginSkillId) + 1;
                }
            }

            // Slot metadata is looked up by key, and it is null while no valid layout is known,
            // which leaves every picker locked.
            Dictionary<int, JdStarSlot>? metadata = starSlotMetadata?.ToDictionary(x => x.Key);
            foreach (var pair in starChoices)
            {
                int slot = pair.Key;
                ComboBox body = pair.Value;
                JdStarSlot? definition = metadata?.GetValueOrDefault(slot);
                string? selected = chosenStars.GetValueOrDefault(slot);
                StarGroup? active = matches.GetValueOrDefault(slot);
                JdStarEssence? activeEssence = active?.Item.Essence;
                // The two fixed entries always come first: a null reference keeps the slot
                // unchanged and an empty reference clears it.
                var options = new List<StarChoice> { new(null, L.T("No change")), new("", L.T("Empty slot")) };
                if (definition?.Unlocked == true && starGroupsByGrade.TryGetValue(definition.Grade, out StarGroup[]? candidates))
                {
                    foreach (StarGroup candidate in candidates)
                    {
                        JdStarEssence essence = candidate.Item.Essence;
                        string reference = candidate.Reference;
                        // This slot's own star is subtracted before comparing with the stock. For
                        // example, with 2 copies owned and 2 planned, one of them in this slot, 2
                        // - 1 = 1 < 2, so it is not a conflict here; in any other slot it is.
                        bool conflict = configuredCopies.GetValueOrDefault(reference) - (active?.Reference == reference ? 1 : 0) >= candidate.Count;
                        if (essence.Grade <= 2)
                        {
                            // Two grade 1–2 stars in one constellation may not share both grade
                            // and main property. A match in this slot itself is not counted.
                            int exists = modifierCopies.GetValueOrDefault((slot / 7, essence.Grade, essence.MainPropertyId));
                            conflict |= exists - (activeEssence?.Grade == essence.Grade && activeEssence.MainPropertyId == essence.MainPropertyId ? 1 : 0) > 0;
                        }
                        // An origin skill may appear only once across all four constellations.
                        if (essence.OriginSkillId > 0)
                            conflict |= originSkillCopies.GetValueOrDefault(essence.OriginSkillId) - (activeEssence?.OriginSkillId == essence.OriginSkillId ? 1 : 0) > 0;
                        // Conflicting candidates stay hidden unless one is the saved choice, which
                        // is kept and marked so the selection is not lost.
                        if (!conflict || reference == selected)
                            options.Add(new(reference, candidate.Label + (conflict ? " [" + L.T("Conflict") + "]" : "")));
                    }
                }
                // A saved reference that is no longer offered still gets an entry. That guarantees
                // the lookup below finds a match for every selected value.
                if (selected is not null && !options.Any(x => x.Reference == selected))
                    options.Add(new(selected, StarSavedLabel(selected) + " [" + L.T("Saved item unavailable - select again") + "]"));

                // ItemsSource is replaced only when the options differ item by item, so an
                // unchanged list is not reset.
                if (body.ItemsSource is not IEnumerable<StarChoice> current ||
                    !current.SequenceEqual(options))
                    body.ItemsSource = options;
                // First cannot fail here: null, empty, candidate and unavailable saved references
                // each have an entry in the list.
                StarChoice target = body.Items.Cast<StarChoice>().First(x => x.Reference == selected);
                if (!Equals(body.SelectedItem, target))
                    body.SelectedItem = target;
                // Editing needs a selected plan, a known star set and an unlocked slot.
                body.IsEnabled = starPlans.SelectedItem != null && currentStars != null && definition?.Unlocked == true;
                body.ToolTip = definition is null
                    ? L.T("Waiting for stars.")
                    : !definition.Unlocked
                    ? L.T("Locked")
                    : (target.Text + "\n" + string.Format(L.T("Grade {0}"), definition.Grade));
            }
            // The cache fields are written only after every combo box is rebuilt, so an exception
            // leaves the next call free to retry.
            RefreshStarSummary();
            starChoiceRevision = starCatalogRevision;
            starChoicePlan = plan;
            starChoiceSelection.Clear();
            foreach (var choice in chosenStars)
                starChoiceSelection[choice.Key] = choice.Value;
        }
        finally
        {
            selectingStars = previous;
        }
    }

    public void SetStarSkillNames(IReadOnlyDictionary<int, string> names)
    {
        // The names are compared by reference, so passing the same dictionary again skips the
        // rebuild, even if its contents changed.
        if (ReferenceEquals(starSkillNames, names))
            return;

        starSkillNames = names;
        RebuildStarCatalog();
        RefreshStarChoices();
    }

    /// <summary>
    /// Shows the name with its id when one is known, otherwise only the id.
    /// </summary>
    string StarSkill(int id) => starSkillNames.GetValueOrDefault(id) is { } name ? $"{name} (#{id})" : $"#{id}";

    /// <summary>
    /// Skill stars show "origin → skill", with the origin part only when its id is positive. Other
    /// stars list each property, formatted by the property catalog.
    /// </summary>
    string StarProperties(JdStarEssence e) => e.SkillId != 0
        ? (e.OriginSkillId > 0 ? StarSkill(e.OriginSkillId) + " → " : "") + StarSkill(e.SkillId)
        : string.Join(" / ", Enumerable.Range(0, e.PropertyCount).Select(i => JdStarPropertyCatalog.Format(e.PropertyId(i), e.PropertyValue(i))));

    string StarLabel(JdStarItem item, int count)
    {
        return $"{item.Name} · {StarProperties(item.Essence)} · {string.Format(L.T("Level {0}"), item.Essence.Level)} · {string.Format(L.T("{0} copies"), count)}";
    }

    /// <summary>
    /// Falls back to the template number from the reference when no description of the star is
    /// stored.
    /// </summary>
    string StarSavedLabel(string reference)
    {
        return starDescriptions.GetValueOrDefault(reference) ?? ("#" + JdItemReference.Template(reference));
    }

    /// <summary>
    /// Builds the layout only: a state line, property totals on the left and skills on the right.
    /// RefreshStarSummary fills the lists.
    /// </summary>
    UIElement StarSummaryPanels()
    {
        StackPanel page = Page();
        page.Children.Add(starSummaryState);
        Grid summaryRow = new();
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition());
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition());
        page.Children.Add(summaryRow);
        StackPanel left = new() { Margin = new Thickness(0, 0, 10, 0) };
        StackPanel right = new();
        Grid.SetColumn(right, 1);
        summaryRow.Children.Add(left);
        summaryRow.Children.Add(right);
        left.Children.Add(Label("Star property totals"));
        left.Children.Add(starEffects);
        right.Children.Add(Label("Star skills"));
        right.Children.Add(starSkills);
        page.Children.Add(Label("Preview includes unchanged slots. Totals cover star properties only."));
        return page;
    }

    void RefreshStarSummary()
    {
        if (currentStars is null)
        {
            starSummaryState.Text = L.T("Waiting for stars.");
            starEffects.ItemsSource = null;
            starSkills.ItemsSource = null;
            return;
        }
        var plan = starPlans.SelectedItem as JdStarPlan;
        // Without a selected plan no choices are passed, so the summary shows the current
        // configuration and not the preview.
        var summary = JdStarSummary.Build(currentStars, plan is null ? null : chosenStars, summaryStarReferences);
        starSummaryState.Text = plan is null
            ? L.T("Current star configuration")
            : string.Format(L.T("Star plan preview: {0}"), plan.Name);
        if (summary.MissingSlots > 0)
            starSummaryState.Text += " — " + string.Format(L.T("Unavailable stars: {0}. Totals are incomplete."), summary.MissingSlots);
        // Properties are sorted by id. An empty result becomes one placeholder line, so the list
        // never appears blank.
        starEffects.ItemsSource = summary.Properties.OrderBy(x => x.Key).Select(x => JdStarPropertyCatalog.Format(x.Key, x.Value)).DefaultIfEmpty(L.T("No star properties.")).ToArray();
        starSkills.ItemsSource = summary.Skills.Select(StarSkill).DefaultIfEmpty(L.T("No star skills.")).ToArray();
    }

    UIElement StarsPage()
    {
        StackPanel page = Page();
        page.Children.Add(StarEditor());
        StackPanel diagnostics = Page();
        page.Children.Add(new Expander { Header = L.T("Star bag"), Content = diagnostics });
        diagnostics.Children.Add(starState);
        Grid maps = new();
        // Four equal-width star columns, one per constellation.
        for (int c = 0; c < 4; c++) maps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int c = 0; c < 4; c++)
        {
            StackPanel column = new() { Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(column, c);
            maps.Children.Add(column);
            starHeaders[c].Text = string.Format(L.T("Constellation {0}"), c + 1);
            column.Children.Add(starHeaders[c]);
            column.Children.Add(starMaps[c]);
            // The for-loop variable is shared by every closure, so each handler captures this
            // local list and not c.
            ListBox list = starMaps[c];
            list.SelectionChanged += (_, _) => ShowStar((list.SelectedItem as StarRow)?.Item);
        }
        diagnostics.Children.Add(maps);
        diagnostics.Children.Add(Label("Star bag"));
        diagnostics.Children.Add(starBag);
        starBag.SelectionChanged += (_, _) => ShowStar((starBag.SelectedItem as StarRow)?.Item);
        diagnostics.Children.Add(starInfo);
        return page;
    }

    /// <summary>
    /// Two nulls are equal and one null is unequal. Otherwise the lists must match in order, field
    /// by field, including the essence contents.
    /// </summary>
    static bool SameStarData(IReadOnlyList<JdStarItem>? a, IReadOnlyList<JdStarItem>? b)
    {
        if (a is null || b is null)
            return ReferenceEquals(a, b);
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
        {
            JdStarItem x = a[i], y = b[i];
            if (x.Location != y.Location || x.Index != y.Index || x.TemplateId != y.TemplateId ||
                x.Name != y.Name || x.RuntimeAddress != y.RuntimeAddress ||
                !x.Essence.ContentEquals(y.Essence))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Applies a star scan; transientFailure marks an incomplete read that a recent good scan may
    /// stand in for.
    /// </summary>
    public void SetStars(IReadOnlyList<JdStarItem>? values, IReadOnlyList<JdStarSlot>? slots = null,
        bool transientFailure = false)
    {
        // Slots without items cannot be checked. Stored descriptions are kept across a transient
        // failure only.
        if (values is null)
        {
            slots = null;
            if (!transientFailure) starDescriptions.Clear();
        }
        // The layout is discarded if any slot disagrees with the items: state 2 must coincide with
        // exactly one active star there, and every active star there must have the slot's grade.
        if (slots is not null && values is not null && slots.Any(slot =>
        {
            JdStarItem[] active = [.. values.Where(x => x.Location == "Active" &&
                x.Essence.ConstellationType == slot.Constellation && x.Essence.Slot == slot.Index)];
            return (slot.State == 2) != (active.Length == 1) || active.Any(x => x.Essence.Grade != slot.Grade);
        }))
            slots = null;
        // A transient failure within 3 seconds of a complete scan is ignored, so the previous data
        // stays on screen. After that it is shown as it is.
        if (transientFailure && (values is null || slots is null) && currentStars != null &&
            starSlotMetadata != null && DateTime.UtcNow - lastGoodStars < TimeSpan.FromSeconds(3))
            return;
        // Resetting to default on a real failure means the next transient failure is not absorbed.
        if (values != null && slots != null) lastGoodStars = DateTime.UtcNow;
        else if (!transientFailure) lastGoodStars = default;
        // The catalog is rebuilt when the items, language or property catalog changed. A change in
        // layout alone only bumps the revision, which still defeats the cache check in
        // RefreshStarChoices.
        bool items = !SameStarData(currentStars, values) ||
            starCatalogLanguage != L.Code ||
            starCatalogPropertyVersion != JdStarPropertyCatalog.Version;
        bool configuredGrades = slots is null
            ? starSlotMetadata is not null
            : starSlotMetadata is null || !slots.SequenceEqual(starSlotMetadata);
        currentStars = values;
        starSlotMetadata = slots;
        if (items)
            RebuildStarCatalog();
        else if (configuredGrades)
            starCatalogRevision++;
        RefreshStarChoices();
        // The diagnostics lists show only item data, so they are redrawn only when the items
        // changed.
        if (!items) return;
        // The bag selection is saved first and restored afterwards by index and template id,
        // because the rows are new objects.
        JdStarItem? selected = (starBag.SelectedItem as StarRow)?.Item;
        starState.Text = values is null
            ? L.T("Waiting for stars.")
            : string.Format(L.T("Stars: {0} in bag, {1} active."), values.Count(x => x.Location == "Bag"), values.Count(x => x.Location == "Active"));
        for (int constellation = 0; constellation < 4; constellation++)
        {
            starHeaders[constellation].Text = string.Format(L.T("Constellation {0}"), constellation + 1);
            // Constellation types are single bits; for example, constellation 2 is matched against
            // type 4.
            int type = 1 << constellation;
            starMaps[constellation].ItemsSource = Enumerable.Range(0, 7)
                .Select(slot =>
                {
                    // The property pattern also rejects null entries.
                    JdStarItem? item = values?.FirstOrDefault(x => x is
                    {
                        Location: "Active",
                        Essence.ConstellationType: var activeType,
                        Essence.Slot: var activeSlot,
                    } && activeType == type && activeSlot == slot);
                    return new StarRow(item, $"{slot + 1}. {(item is null ? L.T("Empty slot") : StarLabel(item, 1))}");
                })
                .ToArray();
            starMaps[constellation].IsEnabled = values is not null;
        }
        starBag.ItemsSource = values?.Where(x => x.Location == "Bag")
            .Select(x => new StarRow(x, $"{x.Index + 1}. {StarLabel(x, 1)}"))
            .ToArray();
        starBag.IsEnabled = values is not null;
        if (selected is not null)
        {
            starBag.SelectedItem = starBag.Items.Cast<StarRow>()
                .FirstOrDefault(x => x.Item?.Index == selected.Index && x.Item.TemplateId == selected.TemplateId);
        }
        if (values is null)
            ShowStar(null);
    }

    void ShowStar(JdStarItem? item)
    {
        if (item is null)
        {
            starInfo.Text = L.T("Select a star to inspect its properties.");
            return;
        }
        JdStarEssence e = item.Essence;
        var lines = new List<string>
        {
            $"{item.Name} · #{item.TemplateId}",
            string.Format(L.T("Level {0} · Grade {1} · Stacking {2}"), e.Level, e.Grade, e.StackingValue),
        };
        if (e.SkillId != 0)
            lines.Add(string.Format(L.T("Skill IDs: {0} → {1}"), e.OriginSkillId, e.SkillId));
        for (int i = 0; i < e.PropertyCount; i++)
            lines.Add(JdStarPropertyCatalog.Format(e.PropertyId(i), e.PropertyValue(i)));
        starInfo.Text = string.Join("\n", lines);
    }

    public bool TargetCycleEnabled => settings?.TargetCycleEnabled == true &&
        settings.TargetCycleHotkey is not null;

    /// <summary>
    /// Yields one binding when cycling is enabled, and otherwise none.
    /// </summary>
    public IEnumerable<(Guid Id, JdPlanHotkey Hotkey)> TargetCycleBindings => !TargetCycleEnabled
        ? []
        : [(TargetCycleId, settings!.TargetCycleHotkey!)];

    public JdTargetPriority TargetPriority => settings?.TargetPriority ?? JdTargetPriority.PlayersOnly;
    public Func<JdTargetCandidate, Task<string>>? SelectTargetCandidate { get; set; }
    /// <summary>
    /// Only players that pass the target filter are candidates, while monsters are passed through
    /// as they are. Without a result or a callback, a completed task carries the message.
    /// </summary>
    public Task<string> CycleTarget(IReadOnlyList<JdNearbyPlayer> fresh,
        IReadOnlyList<JdTargetCandidate> monsters, int current)
    {
        JdTargetCandidate? next = JdTargetPriorities.Next(TargetPriority,
            fresh.Where(p => MatchesTarget(settings, p)), monsters, current);
        return next is not null && SelectTargetCandidate is not null
            ? SelectTargetCandidate(next)
            : Task.FromResult(L.T("No matching target."));
    }

    public void SetTargetClasses(IReadOnlyList<JdTargetClass> value)
    {
        targetClasses = value;
        targetClassNames.Clear();
        // Maps each member id to its class name; a duplicate member takes the name of the later
        // row.
        foreach (JdTargetClass row in value)
            foreach (int member in row.Members)
                targetClassNames[member] = row.Name;
        classLayoutKey = "";
        RefreshNearby();
    }

    /// <summary>
    /// All three checks must pass: the name filter (case-insensitive), the class list (null allows
    /// any class) and, when SavedTargetsOnly is set, a case-insensitive match in the saved names.
    /// </summary>
    public static bool MatchesTarget(JdAssistantSettings? options, JdNearbyPlayer player) => options is not null &&
        player.Name.Contains(options.TargetNameFilter, StringComparison.OrdinalIgnoreCase) &&
        (options.TargetClasses is null || options.TargetClasses.Contains(player.ClassId)) &&
        (!options.SavedTargetsOnly || options.SavedTargets.Contains(player.Name, StringComparer.OrdinalIgnoreCase));
}
