/*
 * Builds and refreshes the targets page of the assistant panel: class filter check boxes, a nearby
 * player list filtered by name and class, a saved target name list, target priority and cycling
 * hotkey controls, and tracked target buff lists. Control handlers write into the shared settings
 * object and then call a refresh method, which reads those settings back into the controls.
 * RefreshTargetSettings sets updatingTargets while it pushes settings into controls, so change
 * handlers that check the flag do not write the values straight back. RefreshNearby calls
 * RefreshClassFilters first, so the check boxes cover classes of newly received players. Most
 * settings controls are disabled or ignored while settings is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Lanvevex
{
    /// <summary>
    /// Member order must match the combo box labels added in TargetsPage, because the selected
    /// index and the enum value are cast into each other in both directions.
    /// </summary>
    public enum JdTargetPriority
    {
        PlayersOnly,
        PlayersFirst,
        MonstersFirst,
    }

    /// <summary>
    /// One class filter choice; Members are the class ids it covers.
    /// </summary>
    public sealed record JdTargetClass(int Id, string Name, int[] Members);

    public sealed record JdTargetCandidate(int Id, string Name, long Address, bool IsMonster, int InstanceId);

    public sealed partial class JdAssistantPanel : Border
    {
        /// <summary>
        /// Choices are the configured classes plus one "#id" entry per nearby class id that no
        /// configured class covers, sorted by id. For example, configured {1: Warrior [1, 2]} and
        /// nearby class ids 2 and 5 give Warrior and "#5".
        /// </summary>
        void RefreshClassFilters()
        {
            var represented = targetClasses.SelectMany(c => c.Members).ToHashSet();
            var choices = targetClasses.Concat((nearby ?? Array.Empty<JdNearbyPlayer>())
                .Select(p => p.ClassId).Distinct().Where(id => !represented.Contains(id))
                .Select(id => new JdTargetClass(id, "#" + id, new[] { id }))).OrderBy(c => c.Id).ToArray();
            // The id:name key lets frequent refreshes keep the same check boxes and rebuild them
            // only when the set of choices changes.
            string layout = string.Join("|", choices.Select(c => c.Id + ":" + c.Name));
            if (layout != classLayoutKey)
            {
                classLayoutKey = layout;
                classFilters.Children.Clear();
                foreach (var choice in choices)
                {
                    var cb = new CheckBox { Content = choice.Name, Tag = choice, Margin = new Thickness(0, 3, 12, 3), MinWidth = 105, IsThreeState = true };
                    cb.Click += (_, _) =>
                    {
                        if (settings == null) return;
                        // A null TargetClasses means every class is allowed, so turnOn is false
                        // and the click removes this group. When the group is partly or fully off,
                        // turnOn is true and the click adds all of its members.
                        bool turnOn = settings.TargetClasses != null && !choice.Members.All(settings.TargetClasses.Contains);
                        // Turns "all" into an explicit set of every current choice's members
                        // before editing it. Class ids seen later that are not in this set then
                        // stop matching.
                        settings.TargetClasses ??= choices.SelectMany(c => c.Members).ToHashSet();
                        foreach (int id in choice.Members)
                            if (turnOn) settings.TargetClasses.Add(id); else settings.TargetClasses.Remove(id);
                        RefreshNearby();
                    };
                    classFilters.Children.Add(cb);
                }
            }
            foreach (CheckBox cb in classFilters.Children)
            {
                var choice = (JdTargetClass)cb.Tag;
                // A null TargetClasses counts every member as selected.
                int selected = choice.Members.Count(id => settings?.TargetClasses == null || settings.TargetClasses.Contains(id));
                // A partly selected group shows the indeterminate state. For example, 1 of 2
                // members selected gives null.
                cb.IsChecked = selected == choice.Members.Length ? true : selected == 0 ? false : null;
                cb.IsEnabled = settings != null;
            }
        }

        void RefreshSavedTargets()
        {
            var names = settings?.SavedTargets.ToArray() ?? Array.Empty<string>();
            string current = savedTargets.SelectedItem as string;
            // ItemsSource is replaced only when the names differ, so routine refreshes do not
            // reset the list. The previous selection is restored, or cleared if that name is gone.
            if (savedTargets.ItemsSource is not IEnumerable<string> old || !old.SequenceEqual(names))
            {
                savedTargets.ItemsSource = names;
                savedTargets.SelectedItem = current;
            }
            savedTargetsOnly.IsChecked = settings?.SavedTargetsOnly ?? false;
            savedTargetsOnly.IsEnabled = savedTargetName.IsEnabled = savedTargets.IsEnabled = settings != null;
        }

        void AddSavedTarget(string name)
        {
            if (settings == null || string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // Input that breaks the limits is dropped silently: more than 64 characters after
            // trimming, any control character, or a list that already holds 256 names.
            if (name.Length > 64 || name.Any(char.IsControl) || settings.SavedTargets.Count >= 256) return;
            // Duplicates are checked without regard to case, so "Bob" is not added when "bob" is
            // saved.
            if (!settings.SavedTargets.Contains(name, StringComparer.OrdinalIgnoreCase))
                settings.SavedTargets.Add(name);
            RefreshSavedTargets();
            RefreshNearby();
        }

        /// <summary>
        /// Orders players by RoleId and returns the one after current, wrapping around. With ids 3,
        /// 7 and 9: current 7 gives 9, and current 9 gives (2+1)%3 = 0, so 3. If current is absent,
        /// FindIndex returns -1, so the first id is picked.
        /// </summary>
        public static JdNearbyPlayer NextTarget(IEnumerable<JdNearbyPlayer> values, int current)
        {
            var ordered = values.OrderBy(p => p.RoleId).ToArray();
            if (ordered.Length == 0) return null;
            int index = Array.FindIndex(ordered, p => p.RoleId == current);
            return ordered[(index + 1) % ordered.Length];
        }

        /// <summary>
        /// Cycles only through players that MatchesTarget accepts under the current settings. When
        /// nothing matches or no selection callback is set, it returns a message instead of
        /// selecting.
        /// </summary>
        public Task<string> CycleTarget(IReadOnlyList<JdNearbyPlayer> fresh, int current)
        {
            var candidate = NextTarget(fresh.Where(p => MatchesTarget(settings, p)), current);
            return candidate != null && SelectNearbyPlayer != null
                ? SelectNearbyPlayer(candidate) : Task.FromResult(L.T("No matching player."));
        }
        void RefreshTargetSettings()
        {
            RefreshFocus();
            // Keeps the change handlers below from writing these programmatic values back into
            // settings.
            updatingTargets = true;
            targetPriority.SelectedIndex = (int)TargetPriority;
            nearbySearch.Text = settings?.TargetNameFilter ?? "";
            cycleKey.Text = settings?.TargetCycleHotkey?.ToString() ?? "";
            cycleEnabled.IsChecked = settings?.TargetCycleEnabled ?? false;
            updatingTargets = false;
            RefreshSavedTargets();
            RefreshNearby();
        }


        /// <summary>
        /// Set by the host. It returns the status text that SelectNearby shows.
        /// </summary>
        public Func<JdNearbyPlayer, Task<string>> SelectNearbyPlayer { get; set; }
        /// <summary>Shows a target selection's answer where SelectNearby shows its own.</summary>
        public void SetTargetStatus(string text) { nearbyStatus.Text = text; }
        public void SetNearbyPlayers(IReadOnlyList<JdNearbyPlayer> value) { nearby = value; RefreshNearby(); }

        void RefreshNearby()
        {
            targetPriority.IsEnabled = cycleKey.IsEnabled = cycleEnabled.IsEnabled = settings != null;
            RefreshClassFilters();
            // Filters on the live search box text, where empty text matches every name, and on the
            // allowed class set. Each kept player is copied with ClassName filled in from
            // targetClassNames, or "" when the id is unknown.
            var visible = (nearby ?? Array.Empty<JdNearbyPlayer>()).Where(x =>
                x.Name.Contains(nearbySearch.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                && (settings?.TargetClasses == null || settings.TargetClasses.Contains(x.ClassId)))
                .Select(x => x with { ClassName = targetClassNames.GetValueOrDefault(x.ClassId) ?? "" }).ToArray();
            var selected = (nearbyList.SelectedItem as JdNearbyPlayer)?.RoleId;
            // The list is reassigned only when the filtered records differ by value, and the
            // selection is restored by RoleId, so repeated player updates keep the user's choice.
            if (nearbyList.ItemsSource is not IEnumerable<JdNearbyPlayer> old || !old.SequenceEqual(visible))
            {
                nearbyList.ItemsSource = visible;
                nearbyList.SelectedItem = visible.FirstOrDefault(x => x.RoleId == selected);
            }
            // The list is disabled until a player list has been received, even an empty one.
            nearbyList.IsEnabled = nearby != null;
        }

        /// <summary>
        /// Because this is async void, every exception is caught here. selectingNearby blocks a
        /// second selection while one is pending, and nothing starts while IsApplying is set.
        /// </summary>
        async void SelectNearby()
        {
            if (selectingNearby || IsApplying || nearbyList.SelectedItem is not JdNearbyPlayer player
                || SelectNearbyPlayer == null) return;
            selectingNearby = true;
            try { nearbyStatus.Text = await SelectNearbyPlayer(player); }
            catch (Exception) { nearbyStatus.Text = L.T("Target selection failed."); }
            finally { selectingNearby = false; }
        }

        public bool TargetBuffHudEnabled { get { return settings?.TargetBuffHudEnabled ?? false; } }
        public bool HasBuffTarget { get { return targetBuffs != null; } }
        public string TargetBuffHeading
        {
            get
            {
                return targetBuffs == null
                    ? L.T("Targets") : string.Format(L.T("Target: {0} ({1})"), targetBuffs.Name, targetBuffs.RoleId);
            }
        }
        public IReadOnlyList<string> TargetBuffHudLines
        {
            // Reflects whatever rows the last RefreshTargets put into the targetActive list.
            get { return targetActive.Items.Cast<BuffRow>().Select(r => r.Text).ToArray(); }
        }
        UIElement TargetsPage()
        {
            var panel = Page();
            nearbySearch.MaxLength = 64;
            // The filter is saved trimmed, and only for user edits. Programmatic text set during
            // RefreshTargetSettings is skipped.
            nearbySearch.TextChanged += (_, _) =>
            {
                if (!updatingTargets && settings != null)
                    settings.TargetNameFilter = nearbySearch.Text.Trim();
                RefreshNearby();
            };
            panel.Children.Add(Label("Classes"));
            var classActions = new StackPanel { Orientation = Orientation.Horizontal };
            // "All classes" sets the filter to null, which means no class restriction. "Clear
            // classes" sets an empty set, which hides every player.
            classActions.Children.Add(Button("All classes", () => { if (settings != null) { settings.TargetClasses = null; RefreshNearby(); } }));
            classActions.Children.Add(Button("Clear classes", () => { if (settings != null) { settings.TargetClasses = new(); RefreshNearby(); } }));
            panel.Children.Add(classActions);
            panel.Children.Add(new ScrollViewer { Content = classFilters, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var targetFilters = new Grid();
            targetFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            targetFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panel.Children.Add(targetFilters);
            var playerPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            targetFilters.Children.Add(playerPanel);
            playerPanel.Children.Add(nearbyStatus);
            playerPanel.Children.Add(Label("Filter player name"));
            playerPanel.Children.Add(nearbySearch);
            playerPanel.Children.Add(nearbyList);
            playerPanel.Children.Add(Label("Distance in world units"));
            playerPanel.Children.Add(Button("Select player", SelectNearby));

            var savedPlayerPanel = new StackPanel();
            Grid.SetColumn(savedPlayerPanel, 1);
            targetFilters.Children.Add(savedPlayerPanel);
            savedPlayerPanel.Children.Add(Label("Saved target players"));
            savedPlayerPanel.Children.Add(savedTargetsOnly);
            savedTargetsOnly.Click += (_, _) => { if (settings != null) settings.SavedTargetsOnly = savedTargetsOnly.IsChecked == true; };
            savedPlayerPanel.Children.Add(savedTargets);
            savedPlayerPanel.Children.Add(savedTargetName);
            var savedActions = new WrapPanel();
            savedPlayerPanel.Children.Add(savedActions);
            savedActions.Children.Add(Button("Add player name", () => AddSavedTarget(savedTargetName.Text)));
            savedActions.Children.Add(Button("Add nearby player", () => AddSavedTarget((nearbyList.SelectedItem as JdNearbyPlayer)?.Name)));
            // Removes the exact string selected in the list, so the case used when it was added
            // does not matter.
            savedActions.Children.Add(Button("Remove saved player", () => { if (settings != null && savedTargets.SelectedItem is string name) { settings.SavedTargets.Remove(name); RefreshSavedTargets(); } }));
            // Double-clicking a nearby player saves that player's name. A null name from no
            // selection is ignored by AddSavedTarget.
            nearbyList.MouseDoubleClick += (_, _) => AddSavedTarget((nearbyList.SelectedItem as JdNearbyPlayer)?.Name);
            savedTargets.MouseDoubleClick += (_, _) => { if (settings != null && savedTargets.SelectedItem is string name) { settings.SavedTargets.Remove(name); RefreshSavedTargets(); } };

            panel.Children.Add(Label("Target priority"));
            foreach (var label in new[] { "Players only", "Players first", "Monsters first" })
                targetPriority.Items.Add(new ComboBoxItem { Content = label });
            // The negative index check skips the brief deselected state of the combo box.
            targetPriority.SelectionChanged += (_, _) =>
            {
                if (!updatingTargets && settings != null && targetPriority.SelectedIndex >= 0)
                    settings.TargetPriority = (JdTargetPriority)targetPriority.SelectedIndex;
            };
            panel.Children.Add(targetPriority);
            panel.Children.Add(Label("Cycle the preferred group; use the other group only when none match. Name and class filters apply to players."));
            panel.Children.Add(cycleEnabled);
            cycleEnabled.Click += (_, _) =>
            {
                if (settings != null) settings.TargetCycleEnabled = cycleEnabled.IsChecked == true;
            };
            panel.Children.Add(Label("Target cycling hotkey"));
            panel.Children.Add(cycleKey);
            // The mouse hotkey path applies the same conflict checks as the keyboard path. A throw
            // rejects the hotkey and leaves the saved setting unchanged.
            BindMouseShortcut(cycleKey, hotkey =>
            {
                if (settings == null)
                    return;
                if (settings.FocusHotkey == hotkey)
                    throw new InvalidDataException("Hotkey is assigned to focus fire.");
                IJdPresetPlan plan = ShortcutPlans.FirstOrDefault(p => p.Hotkey == hotkey);
                if (plan != null)
                    throw JdPlanHotkey.Conflict(plan, hotkey);
                settings.TargetCycleHotkey = hotkey;
                cycleKey.Text = hotkey.ToString();
            });
            cycleKey.PreviewKeyDown += (_, e) =>
            {
                // Marking the key handled stops it from being typed into the box as text.
                e.Handled = true;
                if (settings == null)
                    return;
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                int vk = KeyInterop.VirtualKeyFromKey(key);
                // Virtual keys 16-18 (Shift, Control, Alt) and 160-165 (their left and right
                // variants) are ignored, so pressing a modifier alone waits for the main key.
                if (vk is >= 16 and <= 18 or >= 160 and <= 165)
                    return;
                Run(() =>
                {
                    ModifierKeys modifiers = Keyboard.Modifiers;
                    // The modifier mask uses Ctrl 1, Alt 2, Shift 4 and Win 8. For example,
                    // Ctrl+Shift+F gives mask 5 with F's virtual key.
                    var hotkey = new JdPlanHotkey(vk,
                        (modifiers.HasFlag(ModifierKeys.Control) ? 1 : 0) | (modifiers.HasFlag(ModifierKeys.Alt) ? 2 : 0)
                        | (modifiers.HasFlag(ModifierKeys.Shift) ? 4 : 0) | (modifiers.HasFlag(ModifierKeys.Windows) ? 8 : 0));
                    hotkey.Validate();
                    if (settings.FocusHotkey == hotkey)
                        throw new InvalidDataException("Hotkey is assigned to focus fire.");
                    IJdPresetPlan plan = ShortcutPlans.FirstOrDefault(p => p.Hotkey == hotkey);
                    if (plan != null)
                        throw JdPlanHotkey.Conflict(plan, hotkey);
                    settings.TargetCycleHotkey = hotkey;
                    cycleKey.Text = hotkey.ToString();
                });
            };
            panel.Children.Add(Button("Clear cycling hotkey", () =>
            {
                if (settings != null)
                {
                    settings.TargetCycleHotkey = null;
                    cycleKey.Text = "";
                }
            }));

            panel.Children.Add(targetHudEnabled);
            targetHudEnabled.Click += (_, _) => { if (settings != null) settings.TargetBuffHudEnabled = targetHudEnabled.IsChecked == true; };
            panel.Children.Add(FocusControls());
            panel.Children.Add(targetState);
            panel.Children.Add(targetActive);
            panel.Children.Add(Label("Target buff timers are unavailable."));
            // Only buff rows update the detail text. Other selection changes leave it as it was.
            targetActive.SelectionChanged += (_, _) =>
            {
                if (targetActive.SelectedItem is BuffRow row) targetDetail.Text = row.Detail;
            };
            panel.Children.Add(Label("Search buff name or ID"));
            panel.Children.Add(targetSearch);
            targetSearch.TextChanged += (_, _) => RefreshTargetCatalog();
            panel.Children.Add(targetCatalog);
            targetCatalog.SelectionChanged += (_, _) =>
            {
                if (targetCatalog.SelectedItem is JdBuffDefinition b)
                    targetDetail.Text = b.Name + " (#" + b.Id + ")\n" + b.Description;
            };
            var catalogButtons = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(catalogButtons);
            catalogButtons.Children.Add(Button("Track selected buff", () =>
            {
                if (settings != null && targetCatalog.SelectedItem is JdBuffDefinition b)
                {
                    // Refreshes right away so the active list shows the new filter. Nothing is
                    // written to disk until Save settings is pressed.
                    settings.TrackedTargetBuffIds.Add(b.Id);
                    RefreshTargets();
                }
            }));
            catalogButtons.Children.Add(Button("Remove tracked buff", () =>
            {
                if (settings != null && targetTracked.SelectedItem is JdBuffDefinition b)
                {
                    settings.TrackedTargetBuffIds.Remove(b.Id);
                    RefreshTargets();
                }
            }));
            ((Button)catalogButtons.Children[0]).Name = "TrackTargetBuff"; ((Button)catalogButtons.Children[1]).Name = "RemoveTargetBuff";
            panel.Children.Add(Label("Only tracked buffs are shown. An empty list shows nothing."));
            panel.Children.Add(targetTracked);
            panel.Children.Add(BuffSharingButtons(true));
            panel.Children.Add(Label("Import replaces only this tracked list. Save settings to keep changes."));
            panel.Children.Add(targetDetail);
            // CommitEditor runs before the save so pending editor changes are included in what is
            // written.
            return WithActions(panel, Button("Save settings", () => Run(() =>
            {
                if (settings == null || store == null) return;
                CommitEditor();
                store.Save(settings);
                status.Text = L.T("Buff settings saved.");
            })));
        }

        public void SetTargetBuffs(JdTargetBuffSnapshot value)
        {
            // The description prompt is reset only when the target's RoleId changes, including to
            // or from no target. Updates for the same target keep the shown description.
            if (targetBuffs?.RoleId != value?.RoleId) targetDetail.Text = L.T("Select a buff to read its description.");
            targetBuffs = value;
            RefreshTargets();
        }
    }
}
