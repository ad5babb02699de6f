using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lanvevex;

public sealed partial class JdAssistantPanel : Border
{
    /// <summary>
    /// Remapping runs before the unchanged-input check below, so chosen cards and every card plan
    /// are remapped even when the list itself is the same.
    /// </summary>
    public void SetCards(IReadOnlyList<JdCard>? cards, int unlockedSlots = 0)
    {
        if (cards != null && settings != null)
        {
            RemapCards(chosenCards, cards);
            foreach (var plan in settings.CardPlans) RemapCards(plan.Slots, cards);
        }
        // Rebuilding is skipped only when slot count, language and cards all match. Language is
        // part of the key so labels are translated again after a language switch. Two nulls count
        // as equal.
        if (cardSlotCount == unlockedSlots && cardLanguage == L.Code
            && (cards == null && currentCards == null || cards != null && currentCards != null && cards.SequenceEqual(currentCards))) return;
        currentCards = cards;
        cardSlotCount = unlockedSlots;
        cardLanguage = L.Code;
        RefreshCardChoices();
        activeCards.ItemsSource = cards?.Where(x => x.Location == "Active formation")
            .Select(x => string.Format(L.T("{0} - {1} #{2}"), x.Description(), L.T("Slot"), x.Index + 1)).ToArray();
        bagCards.ItemsSource = cards?.Where(x => x.Location == "Card bag")
            .Select(x => string.Format(L.T("{0} - {1} #{2}"), x.Description(), L.T("Slot"), x.Index + 1)).ToArray();
        // The counts come from the lists just filled above, so they must be read after ItemsSource
        // is set.
        activeCardsLabel.Text = L.T("Active formation") + (cards == null ? "" : " (" + activeCards.Items.Count + ")");
        bagCardsLabel.Text = L.T("Card bag") + (cards == null ? "" : " (" + bagCards.Items.Count + ")");
        activeCards.IsEnabled = bagCards.IsEnabled = cards != null;
        cardStatus.Text = cards == null ? "Waiting for cards." : "Cards refresh automatically while in the world.";
    }

    private UIElement SkillsPage()
    {
        StackPanel panel = Page();
        panel.Children.Add(Label("Skill-triggered equipment"));
        panel.Children.Add(Label("Equip a Charm before requesting the selected skill."));
        panel.Children.Add(Label("Skill"));
        panel.Children.Add(skillChoice);
        panel.Children.Add(Label("Choose a character skill. Each skill keeps its own Charm rule."));
        panel.Children.Add(Label("Charm"));
        panel.Children.Add(skillCharm);
        panel.Children.Add(skillEnabled);
        panel.Children.Add(Label("The Charm stays equipped after casting. The skill is still cast if the Charm cannot be equipped."));
        panel.Children.Add(Label("Only the focused game client responds. Rules pause while a gear plan is applying."));
        panel.Children.Add(skillStatus);
        panel.Children.Add(Button("Save skill rule", Save));
        skillChoice.SelectionChanged += (_, _) =>
        {
            // selecting is set while lists are filled in code, so these handlers ignore those
            // selection changes.
            if (selecting || skillChoice.SelectedItem is not JdAvailableSkill skill) return;
            selectedSkill = skill.Id;
            RefreshSkill();
        };
        skillCharm.SelectionChanged += (_, _) => Run(() =>
        {
            if (selecting || skillCharm.SelectedItem is not ItemOption option) return;
            var rule = EditSkill();
            if (rule == null) return;
            rule.CharmKey = option.Key;
            // Choosing "No change" (an empty key) switches the rule off and removes it from the
            // settings.
            if (option.Key.Length == 0)
            {
                rule.Enabled = false;
                settings?.SkillRules.Remove(rule);
            }
            RefreshSkill();
        });
        skillEnabled.Click += (_, _) => Run(() =>
        {
            var rule = EditSkill();
            if (rule == null) return;
            // The rule turns on only when its Charm resolves to an item. Ticking the box with no
            // item leaves it off.
            rule.Enabled = skillEnabled.IsChecked == true && SkillCharmItem != null;
            RefreshSkill();
        });
        return panel;
    }

    private void RefreshSkill()
    {
        // The previous value is restored rather than cleared, because Refresh calls this while it
        // has already set selecting and clears it itself afterwards.
        var previous = selecting;
        selecting = true;
        skillChoice.DisplayMemberPath = "Name";
        skillChoice.MaxDropDownHeight = 280;
        // Skills that are inactive stay listed if they are selected or carry a Charm rule, so that
        // rule can still be seen and edited.
        var skills = (availableSkills ?? Array.Empty<JdAvailableSkill>())
            .Where(x => x.Available || x.Id == selectedSkill || AllSkillRules.Any(r => r.SkillId == x.Id && r.CharmKey.Length > 0))
            .Select(x =>
        {
            if (!x.Available) x = x with { Name = x.Name + "  [" + L.T("Temporarily inactive") + "]" };
            var rule = AllSkillRules.FirstOrDefault(r => r.SkillId == x.Id);
            return rule is { CharmKey.Length: > 0 } ? x with { Name = x.Name + "  [" + L.T(rule.Enabled ? "Charm rule" : "Charm rule (off)") + "]" } : x;
        }).ToList();
        // The selected id must appear in the list, or the Single call below throws.
        if (skills.All(x => x.Id != selectedSkill)) skills.Add(new(selectedSkill, L.T("Saved skill unavailable")));
        // ItemsSource is replaced only when the entries differ, so a refresh with the same skills
        // does not rebuild the open dropdown.
        if (!skillChoice.Items.Cast<JdAvailableSkill>().SequenceEqual(skills)) skillChoice.ItemsSource = skills;
        skillChoice.SelectedItem = skillChoice.Items.Cast<JdAvailableSkill>().Single(x => x.Id == selectedSkill);
        skillChoice.IsEnabled = settings != null && availableSkills != null;
        var key = SkillCharmRule?.CharmKey ?? "";
        var options = new List<ItemOption> { new("", L.T("No change")) };
        // An item is offered only if its Reference is unique in the inventory, so a saved key
        // always points at exactly one item.
        if (inventory != null) foreach (var item in inventory.Where(x => x.Reference.Length > 0 && inventory.Count(y => y.Reference == x.Reference) == 1
            && x.CanEquip == true && x.Fits("Charm"))) options.Add(new(item.Reference, string.Format(L.T("{0} - {1} #{2}"), JdGearDescription.Describe(item), L.T(item.Location), item.Index + 1)));
        // A saved key with no matching item keeps a placeholder entry. The rule is not dropped,
        // and the Single below finds it.
        if (key.Length > 0 && options.All(x => x.Key != key)) options.Add(new(key, L.T("Saved item unavailable - select again")));
        skillCharm.ItemsSource = options;
        skillCharm.SelectedItem = options.Single(x => x.Key == key);
        skillCharm.IsEnabled = settings != null && inventory != null && availableSkills?.Any(x => x.Id == selectedSkill) == true;
        skillEnabled.IsChecked = SkillCharmRule?.Enabled == true;
        // An enabled rule can still be switched off after its Charm has gone.
        skillEnabled.IsEnabled = settings != null && (SkillCharmItem != null || SkillCharmRule?.Enabled == true);
        RefreshSkillStatus();
        selecting = previous;
    }

    /// <summary>
    /// With no settings loaded, chat messages count as on, which matches the checkbox shown below.
    /// </summary>
    public bool GearChatMessages => settings?.GearChatMessages ?? true;

    private UIElement SettingsPage()
    {
        StackPanel panel = Page();
        panel.Children.Add(gearChatMessages);
        gearChatMessages.Click += (_, _) =>
        {
            if (settings != null) settings.GearChatMessages = gearChatMessages.IsChecked == true;
        };
        panel.Children.Add(Label("Right-click a hotkey field to choose a mouse button."));
        panel.Children.Add(Label("Quick switching"));
        panel.Children.Add(quickGear);
        panel.Children.Add(skillGear);
        skillGear.Click += (_, _) =>
        {
            if (settings != null) settings.SkillGearEnabled = skillGear.IsChecked == true;
        };
        panel.Children.Add(quickCards);
        panel.Children.Add(quickStars);
        quickStars.Click += (_, _) =>
        {
            if (settings != null) settings.QuickStarsEnabled = quickStars.IsChecked == true;
        };
        quickGear.Click += (_, _) =>
        {
            if (settings != null) settings.QuickGearEnabled = quickGear.IsChecked == true;
        };
        quickCards.Click += (_, _) =>
        {
            if (settings != null) settings.QuickCardsEnabled = quickCards.IsChecked == true;
        };
        panel.Children.Add(Label("Hotkey and skill switching are independent. Charm rules keep their own switches. Save settings to keep changes."));
        panel.Children.Add(Label("Only the focused game responds. End is reserved for the assistant."));
        panel.Children.Add(Label("Game window title"));
        panel.Children.Add(titleServer);
        panel.Children.Add(titleCharacter);
        panel.Children.Add(titleLevel);
        titleServer.Click += (_, _) =>
        {
            if (settings != null) settings.TitleServerName = titleServer.IsChecked == true;
        };
        titleCharacter.Click += (_, _) =>
        {
            if (settings != null) settings.TitleCharacterName = titleCharacter.IsChecked == true;
        };
        titleLevel.Click += (_, _) =>
        {
            if (settings != null) settings.TitleLevel = titleLevel.IsChecked == true;
        };
        panel.Children.Add(Label("Window opacity"));
        panel.Children.Add(opacity);
        opacity.ValueChanged += (_, _) => changeOpacity(opacity.Value);
        panel.Children.Add(Button("Save settings", Save));
        panel.Children.Add(Label("Settings are per character. Import replaces the editor; Save keeps your changes."));
        panel.Children.Add(Button("Export settings...", () => Run(() =>
        {
            if (settings == null) return;
            // Editor changes and the current opacity are written into settings first, so the file
            // includes edits that have not been saved.
            CommitEditor();
            settings.Opacity = opacity.Value;
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = L.T("Assistant settings (*.json)") + "|*.json", FileName = "jd-main-" + roleId + ".json" };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                File.WriteAllText(dialog.FileName, JdAssistantStore.Export(settings));
                status.Text = "Settings exported.";
            }
        })));
        panel.Children.Add(Button("Import settings...", () => Run(() =>
        {
            if (settings == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = L.T("Assistant settings (*.json)") + "|*.json" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            // Files over 8 MiB are refused before anything is read.
            if (new FileInfo(dialog.FileName).Length > 8 * 1024 * 1024) throw new InvalidDataException("Settings file is too large.");
            // The current Revision is passed along. The imported settings only replace the editor,
            // and Save is still needed to keep them.
            settings = JdAssistantStore.Import(File.ReadAllText(dialog.FileName), roleId, settings.Revision);
            opacity.Value = settings.Opacity;
            Refresh(settings.Plans.FirstOrDefault());
            status.Text = "Imported. Save to keep these changes.";
        })));
        panel.Children.Add(Button("Reload saved settings", () => Run(() =>
        {
            if (store == null) return;
            settings = store.Load();
            opacity.Value = settings.Opacity;
            Refresh(settings.Plans.FirstOrDefault());
            status.Text = "Reloaded. Unsaved edits discarded.";
        })));
        return panel;
    }

    private void RefreshHotkeyText()
    {
        RefreshRadarSettings();
        skillGear.IsEnabled = settings != null;
        skillGear.IsChecked = settings?.SkillGearEnabled == true;
        gearChatMessages.IsEnabled = settings != null;
        // "!= false" shows a missing setting as checked, the same default as GearChatMessages.
        gearChatMessages.IsChecked = settings?.GearChatMessages != false;
        quickStars.IsEnabled = settings != null;
        quickStars.IsChecked = settings?.QuickStarsEnabled == true;
        starShortcut.Text = (starPlans.SelectedItem as IJdPresetPlan)?.Hotkey?.ToString() ?? L.T("Not assigned");
        gearShortcut.Text = (plans.SelectedItem as IJdPresetPlan)?.Hotkey?.ToString() ?? L.T("Not assigned");
        cardShortcut.Text = (cardPlans.SelectedItem as IJdPresetPlan)?.Hotkey?.ToString() ?? L.T("Not assigned");
        quickGear.IsEnabled = quickCards.IsEnabled = settings != null;
        titleLevel.IsEnabled = settings != null;
        titleCharacter.IsEnabled = titleServer.IsEnabled = settings != null;
        titleServer.IsChecked = settings?.TitleServerName == true;
        titleCharacter.IsChecked = settings?.TitleCharacterName == true;
        titleLevel.IsChecked = settings?.TitleLevel == true;
        quickGear.IsChecked = settings?.QuickGearEnabled == true;
        quickCards.IsChecked = settings?.QuickCardsEnabled == true;
    }

    private void BindShortcut(TextBox input, Func<IJdPresetPlan?> selected)
    {
        BindMouseShortcut(input, shortcut =>
        {
            IJdPresetPlan? plan = selected();
            if (plan == null) return;
            if (settings?.FocusHotkey == shortcut) throw new InvalidDataException("Hotkey is assigned to focus fire.");
            if (settings?.TargetCycleHotkey == shortcut) throw new InvalidDataException("Hotkey is assigned to target cycling.");
            var conflict = ShortcutPlans.FirstOrDefault(x => x.Id != plan.Id && x.Hotkey == shortcut);
            if (conflict != null) throw JdPlanHotkey.Conflict(conflict, shortcut);
            plan.Hotkey = shortcut;
            RefreshHotkeyText();
            status.Text = "Shortcut changed. Save settings to keep it.";
        });
        // Marking the key handled stops it from being typed into the box. With Alt held, WPF
        // reports Key.System and puts the real key in SystemKey.
        input.PreviewKeyDown += (_, e) => { e.Handled = true; Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier pressed alone is ignored until a non-modifier key arrives.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift) return;
            Run(() => {
                IJdPresetPlan? plan = selected();
                if (plan == null) return;
                ModifierKeys modifier = Keyboard.Modifiers;
                // Modifier bits are Ctrl=1, Alt=2, Shift=4 and Win=8. For example, Ctrl+Shift+F5
                // stores 1|4 = 5.
                var shortcut = new JdPlanHotkey(KeyInterop.VirtualKeyFromKey(key),
                    (modifier.HasFlag(ModifierKeys.Control) ? 1 : 0)
                    | (modifier.HasFlag(ModifierKeys.Alt) ? 2 : 0)
                    | (modifier.HasFlag(ModifierKeys.Shift) ? 4 : 0)
                    | (modifier.HasFlag(ModifierKeys.Windows) ? 8 : 0));
                shortcut.Validate();
                if (settings?.FocusHotkey == shortcut) throw new InvalidDataException("Hotkey is assigned to focus fire.");
                if (settings?.TargetCycleHotkey == shortcut) throw new InvalidDataException("Hotkey is assigned to target cycling.");
                // The plan being edited is left out of the check, so giving it its current key
                // again is allowed. Any throw above leaves plan.Hotkey unchanged.
                var conflict = ShortcutPlans.FirstOrDefault(x => x.Id != plan.Id && x.Hotkey == shortcut);
                if (conflict != null) throw JdPlanHotkey.Conflict(conflict, shortcut);
                plan.Hotkey = shortcut;
                RefreshHotkeyText();
                status.Text = "Shortcut changed. Save settings to keep it.";
            });
        };
    }

    public void Bind(JdCharacter character, int? profileRoleId = null)
    {
        // Cleared here so the next Reset runs its full clean-up again.
        resetComplete = false;
        identity.Text = string.Format(L.T("{0} / Role ID {1}"), character.Name, character.RoleId);
        // Settings belong to profileRoleId when it is given, which may differ from the character
        // now in game.
        int owner = profileRoleId ?? character.RoleId;
        // Nothing is rebuilt while both the settings owner and the game character stay the same.
        if (roleId == owner && runtimeRoleId == character.RoleId) return;
        runtimeRoleId = character.RoleId;
        SetBuffs(null);
        SetTargetBuffs(null);
        SetNearbyPlayers(null);
        SetRadarPlayers(null);
        SetStars(null, null, false);
        SetCards(null, 0);
        availableSkills = null;
        selectedSkill = 8859;
        skillRuntimeStatus = "";
        inventory = null;
        wardrobe = null;
        titles = null;
        chosenTitle = null;
        roleId = owner;
        store = new JdAssistantStore(JdAssistantStore.DefaultRoot, roleId);
        settings = null;
        // The panel is shown empty before loading. If Load fails, settings stays null and the
        // controls stay disabled.
        Refresh(null);
        Run(() =>
        {
            settings = store.Load();
            opacity.Value = settings.Opacity;
            Refresh(settings.Plans.FirstOrDefault());
            status.Text = "JD Main - 2209 x64  |  End to close";
        });
    }

    public void Reset()
    {
        // Reset does its work only once until Bind clears the flag. Unlike Bind, it also clears
        // chosenItems and both role ids.
        if (resetComplete) return;
        resetComplete = true;
        SetBuffs(null);
        SetTargetBuffs(null);
        SetNearbyPlayers(null);
        SetRadarPlayers(null);
        SetStars(null, null, false);
        wardrobe = null;
        titles = null;
        chosenTitle = null;
        SetCards(null, 0);
        availableSkills = null;
        selectedSkill = 8859;
        skillRuntimeStatus = "";
        inventory = null;
        chosenItems.Clear();
        runtimeRoleId = 0;
        roleId = 0;
        settings = null;
        store = null;
        identity.Text = "";
        Refresh(null);
    }

    private void Refresh(JdGearPlan? selected)
    {
        RefreshTargetSettings();
        RefreshBuffs();
        RefreshTargets();
        // Selection handlers are held off while every list is rebuilt.
        selecting = true;
        // Clearing the source first forces the list to rebuild even when settings.Plans is the
        // same instance.
        plans.ItemsSource = null;
        plans.ItemsSource = settings?.Plans;
        plans.SelectedItem = selected;
        FillEditor(selected);
        RefreshHotkeyText();
        RefreshSkill();
        // The current card and star plans are chosen again by Id, so a rebuild keeps the user's
        // place.
        RefreshCardPlans((cardPlans.SelectedItem as JdCardPlan)?.Id);
        RefreshStarPlans((starPlans.SelectedItem as JdStarPlan)?.Id);
        selecting = false;
    }
}
