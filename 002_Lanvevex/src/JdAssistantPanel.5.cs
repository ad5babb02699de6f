/*
 * Moves values between the selected JdGearPlan and the panel's editor controls. FillEditor pushes
 * a plan into the controls, and ReadEditor copies the edit state in chosenItems, chosenTitle and
 * chosenWardrobe back into the plan. Inventory, title and wardrobe snapshots arrive through the
 * Set methods, which skip unchanged data in the same language and rebuild lists only for the tab
 * on screen. Each rebuild raises the shared selecting flag so selection handlers ignore changes
 * made by code, then restores its earlier value. ApplyPlan commits edits, checks that items are
 * distinct and awaits the applyPlan delegate, while presetGate and IsApplying keep applies from
 * overlapping.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Lanvevex;

public sealed partial class JdAssistantPanel : Border {
	/// <summary>
	/// Gives every slot in equipment an entry, empty when the plan sets none or plan is null, so
	/// RefreshItems can look up each slot.
	/// </summary>
	void FillEditor(JdGearPlan? plan) {
		FillWardrobe(plan);
		// The enum value is used as the combo index, so petEffect's item order must follow
		// JdPetEffect numbering.
		petEffect.SelectedIndex = (int)(plan?.PetEffect ?? JdPetEffect.NoChange);
		petEffect.IsEnabled = plan != null;
		FillGearTrigger(plan);
		gearShortcut.Text = plan?.Hotkey?.ToString() ?? L.T("Not assigned");
		gearShortcut.IsEnabled = plan != null && !gearSkillMode.IsChecked.GetValueOrDefault();
		// Must be set before RefreshTitles, which selects the option matching chosenTitle.
		chosenTitle = plan?.StatTitleId;
		RefreshTitles();
		planName.Text = plan?.Name ?? "";
		notes.Text = plan?.Notes ?? "";
		planName.IsEnabled = notes.IsEnabled = plan != null;
		chosenItems.Clear();
		foreach (var slot in equipment.Keys)
			chosenItems[slot] = plan?.Equipment.GetValueOrDefault(slot) ?? "";
		RefreshItems();
	}
	public void SetInventory(IReadOnlyList<JdInventoryItem>? items) {
		// Returns early only if the language is unchanged and both lists are null or equal element
		// by element; a language change rebuilds even the same items, because labels pass through
		// L.T.
		if (inventoryLanguage == L.Code && (items == null && inventory == null ||
			items != null && inventory != null && items.SequenceEqual(inventory))) return;
		inventory = items;
		inventoryLanguage = L.Code;
		// Rewrites stored item references against the new inventory: every saved plan, the current
		// edit state and each skill rule's charm key.
		if (items != null && settings != null) {
			foreach (var plan in settings.Plans) MigrateItems(plan.Equipment, items);
			MigrateItems(chosenItems, items);
			foreach (var rule in AllSkillRules) rule.CharmKey = JdItemReference.Migrate(rule.CharmKey, items);
		}
		if (ActiveTab == 1) RefreshItems();
		if (ActiveTab == 2) RefreshSkill();
		if (ActiveTab == 7) RefreshRadarRows();
	}
	static void MigrateItems(Dictionary<string, string> values, IReadOnlyList<JdInventoryItem> items) {
		// Copies the pairs first so the dictionary can be written while looping.
		foreach (var pair in values.ToArray()) values[pair.Key] = JdItemReference.Migrate(pair.Value, items);
	}
	void RefreshItems() {
		var oldSelection = selecting;
		selecting = true;
		// Items with an empty Reference are dropped, and copies of one item share a group.
		var groups = inventory?.Where(x => x.Reference.Length > 0).GroupBy(x => x.Reference).ToArray();
		var seen = groups?.ToDictionary(g => g.Key, g => g.Count());
		// A single copy is used as is; several copies give one item only if all fit "Seal".
		// Otherwise the null is removed by OfType, so three copies of a non-seal item offer
		// nothing.
		var candidates = groups?.Select(g => g.Count() == 1 ? g.First() :
			g.All(x => x.Fits("Seal")) ? JdGearPlanRules.SelectSealCopy(g, true) : null).OfType<JdInventoryItem>().ToArray();
		var details = candidates?.ToDictionary(x => x.Reference, JdGearDescription.Describe);
		foreach (var pair in equipment) {
			var key = chosenItems.GetValueOrDefault(pair.Key) ?? "";
			var options = new List<ItemOption> { new("", L.T("No change")) };
			if (candidates != null)
				foreach (var item in candidates.Where(x => x.CanEquip == true && x.Fits(pair.Key) &&
					!JdGearPlanRules.UsedElsewhere(chosenItems, pair.Key, x.Reference)))
					options.Add(new(item.Reference, string.Format(L.T("{0} - {1} #{2}"), details![item.Reference],
						L.T(item.Location), item.Index + 1) + (seen![item.Reference] > 1 ? " [x" + seen[item.Reference] + "]" : "")));
			// A saved key missing from the list gets a placeholder so it can still be selected.
			// The text tells an item that is present but not equippable apart from one that is
			// gone.
			if (key.Length > 0 && !options.Any(x => x.Key == key))
				options.Add(new(key, L.T(inventory?.Any(x => x.Reference == key && x.CanEquip == false) == true ?
					"Item requirements are not met - select again" : "Saved item unavailable - select again")));
			var oldItems = pair.Value.ItemsSource as IEnumerable<ItemOption>;
			// Replaces ItemsSource only when the options differ under ItemOption equality, so an
			// unchanged list keeps its source.
			if (oldItems == null || !oldItems.SequenceEqual(options)) pair.Value.ItemsSource = options;
			// Always found: the key is either offered, added as a placeholder, or empty, which
			// matches "No change".
			var current = pair.Value.Items.Cast<ItemOption>().First(x => x.Key == key);
			if (!Equals(pair.Value.SelectedItem, current)) pair.Value.SelectedItem = current;
			// The Mask holder is always hidden; trinket holders show only while a value is chosen.
			if (pair.Key == "Mask") ((FrameworkElement)pair.Value.Parent).Visibility = Visibility.Collapsed;
			if (pair.Key is "Trinket 1" or "Trinket 2")
				((FrameworkElement)pair.Value.Parent).Visibility = key.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			pair.Value.IsEnabled = plans.SelectedItem != null && inventory != null && JdInventoryItem.MaskFor(pair.Key) != 0;
			pair.Value.ToolTip = JdInventoryItem.MaskFor(pair.Key) == 0 ? L.T("This equipment slot is not connected yet.") :
				inventory == null ? L.T("Waiting for inventory.") : current.Label;
		}
		// Repacks the visible holders into three columns in dictionary order; the fourth visible
		// one goes to row 1, column 0.
		var visible = 0;
		foreach (var combo in equipment.Values) {
			var holder = (FrameworkElement)combo.Parent;
			if (holder.Visibility != Visibility.Visible) continue;
			Grid.SetRow(holder, visible / 3); Grid.SetColumn(holder, visible % 3); visible++;
		}
		selecting = oldSelection;
	}
	public void SetTitles(JdTitleSnapshot? snapshot) {
		// Unchanged means same language, same stat and cosmetic ids, and equal title lists.
		if (titlesLanguage == L.Code && (snapshot == null && titles == null || snapshot != null && titles != null &&
			snapshot.CurrentStatId == titles.CurrentStatId && snapshot.CosmeticId == titles.CosmeticId &&
			snapshot.Titles.SequenceEqual(titles.Titles))) return;
		titlesLanguage = L.Code;
		titles = snapshot;
		if (ActiveTab == 1) RefreshTitles();
	}
	void RefreshTitles() {
		var oldSelection = selecting; selecting = true;
		var options = new List<TitleOption> { new(null, L.T("No change")) };
		if (titles != null) options.AddRange(titles.Titles.Select(x => new TitleOption(x.Id, x.Name)));
		if (chosenTitle != null && !options.Any(x => x.Id == chosenTitle))
			options.Add(new(chosenTitle, L.T("Saved stat title unavailable - select again")));
		statTitle.ItemsSource = options;
		// Single finds one match because a missing chosenTitle was added as a placeholder, and
		// null matches "No change".
		statTitle.SelectedItem = options.Single(x => x.Id == chosenTitle);
		statTitle.IsEnabled = plans.SelectedItem != null && titles != null;
		selecting = oldSelection;
	}
	void ReadEditor(JdGearPlan plan) {
		// Takes a new dictionary so later edits to chosenWardrobe leave the plan untouched.
		plan.WardrobeStats = new(chosenWardrobe);
		plan.PetEffect = ((petEffect.SelectedItem as ComboBoxItem)?.Tag as JdPetEffect?) ?? JdPetEffect.NoChange;
		plan.StatTitleId = chosenTitle;
		plan.Name = planName.Text.Trim();
		plan.Notes = notes.Text;
		// Empty selections are dropped, so only slots with an item are stored.
		plan.Equipment = chosenItems.Where(x => !string.IsNullOrEmpty(x.Value)).ToDictionary(x => x.Key, x => x.Value);
	}
	void CommitEditor() {
		// Star and card editors are committed before the gear plan is read.
		CommitStarEditor();
		CommitCardEditor();
		if (plans.SelectedItem is JdGearPlan current) ReadEditor(current);
	}
	async void Apply() {
		if (plans.SelectedItem is JdGearPlan plan) await ApplyPlan(plan);
	}
	public int[] GearSkillTriggers => settings?.SkillGearEnabled == true
		? [.. settings.Plans.Where(p => p.TriggerSkillId != null).Select(p => p.TriggerSkillId!.Value)]
		: [];
	public Task<bool> ApplySkillTrigger(int skill) {
		if (settings?.SkillGearEnabled != true) return Task.FromResult(false);
		// The first plan with this trigger skill wins.
		var plan = settings.Plans.FirstOrDefault(p => p.TriggerSkillId == skill);
		return plan == null ? Task.FromResult(false) : ApplyPlan(plan);
	}
	public async Task ApplyHotkey(Guid id) {
		// Searches gear plans, then card plans, then star plans, each only while its quick option
		// is enabled.
		if (settings?.QuickGearEnabled == true && settings.Plans.FirstOrDefault(x => x.Id == id) is { } plan) await ApplyPlan(plan);
		else if (settings?.QuickCardsEnabled == true && settings.CardPlans.FirstOrDefault(x => x.Id == id) is { } cards) await ApplyCardPlan(cards);
		else if (settings?.QuickStarsEnabled == true && settings.StarPlans.FirstOrDefault(x => x.Id == id) is { } stars) await ApplyStarPlan(stars);
	}
	async Task<bool> ApplyPlan(JdGearPlan plan) {
		// Returns false with no message when there is no applier or an apply is running.
		if (applyPlan == null || IsApplying) return false;
		if (plan.Hotkey == null && plan.TriggerSkillId == null) {
			status.Text = L.T("Assign a unique hotkey to every preset before saving.");
			return false;
		}
		if (!presetGate.TryBegin()) {
			status.Text = L.T("Wait 0.1 seconds before changing presets."); return false;
		}
		IsApplying = true;
		// Captured before the await so the editor is refilled with the plan selected when the
		// apply started.
		var selected = plans.SelectedItem as JdGearPlan;
		try {
			// Commits first so the distinct-item check sees the current edits when plan is the
			// selected one.
			CommitEditor();
			JdGearPlanRules.RequireDistinctItems(plan.Equipment);
			IsEnabled = false;
			status.Text = "Applying plan. Press End to stop.";
			var result = await applyPlan(plan);
			if (selected != null) {
				var oldSelection = selecting; selecting = true;
				// Refilling under selecting stops the handlers from treating the new values as
				// user edits.
				try { FillEditor(selected); } finally { selecting = oldSelection; }
			}
			status.Text = result;
			return true;
		} catch (Exception ex) {
			status.Text = ex.Message;
			JdMainOverlay.Log("Gear plan failed: " + ex.Message);
			return false;
		} finally {
			// Runs on every path, so the gate is released and the panel re-enabled even after a
			// failure.
			presetGate.Finish(); IsApplying = false; IsEnabled = true;
		}
	}
	void Save() {
		Run(() => {
			if (settings == null || store == null) return;
			CommitEditor();
			// Every plan is checked before anything is written; a throw aborts the save and Run
			// shows the message.
			foreach (var plan in settings.Plans) JdGearPlanRules.RequireDistinctItems(plan.Equipment);
			settings.Opacity = opacity.Value; store.Save(settings);
			Refresh(plans.SelectedItem as JdGearPlan);
			status.Text = "Saved. Game equipment is unchanged.";
		});
	}
	void Run(Action action) {
		try { action(); }
		catch (Exception ex) when (ex.Data["Format"] is string format && ex.Data["Arguments"] is object[] arguments) {
			status.Text = string.Format(L.T(format), arguments);
		} catch (Exception ex) { status.Text = L.T(ex.Message); }
	}

	public bool HasWardrobePlans => settings?.Plans.Any(p => p.WardrobeStats.Count > 0) == true;
	UIElement WardrobeEditor() {
		var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 8) };
		var heading = Label("Wardrobe");
		heading.FontWeight = FontWeights.Bold;
		panel.Children.Add(heading);
		panel.Children.Add(Label("Fashion stat selections"));
		var grid = new Grid();
		for (var i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new());
		panel.Children.Add(grid);
		string[] labels = ["Headwear", "Suit", "Boots"];
		for (var i = 0; i < 3; i++) {
			// The for variable is shared across iterations, so without this copy each handler
			// would see i as 3.
			var slot = i;
			var holder = new StackPanel { Margin = new(0, 0, 12, 0) };
			Grid.SetColumn(holder, i); grid.Children.Add(holder);
			holder.Children.Add(Label(labels[i]));
			var input = new ComboBox { Name = "WardrobeStat" + i, MinWidth = 100, MaxDropDownHeight = 260 };
			input.SetBinding(Control.ToolTipProperty, new Binding("SelectedItem.Label") { Source = input });
			var style = new Style(typeof(ComboBoxItem));
			style.Setters.Add(new Setter(ToolTipProperty, new Binding("Label")));
			input.ItemContainerStyle = style;
			holder.Children.Add(input); wardrobeSlots[i] = input;
			input.SelectionChanged += (_, _) => {
				if (!selecting && input.SelectedItem is WardrobeOption option) {
					// Id 0 is "No change" and removes the slot from chosenWardrobe.
					if (option.Id == 0) chosenWardrobe.Remove(slot); else chosenWardrobe[slot] = option.Id;
				}
			};
		}
		return panel;
	}
	public void SetWardrobe(JdWardrobeSnapshot? value) {
		// A null snapshot is ignored and the previous wardrobe stays.
		if (value == null) return;
		if (wardrobeLanguage == L.Code && wardrobe != null &&
			wardrobe.Choices.SequenceEqual(value.Choices)) return;
		wardrobe = value; wardrobeLanguage = L.Code; if (ActiveTab == 1) RefreshWardrobe();
	}
	void FillWardrobe(JdGearPlan? plan) {
		chosenWardrobe.Clear();
		if (plan != null) foreach (var pair in plan.WardrobeStats) chosenWardrobe[pair.Key] = pair.Value;
		RefreshWardrobe();
	}
	void RefreshWardrobe() {
		var oldSelection = selecting; selecting = true;
		try {
			foreach (var pair in wardrobeSlots) {
				var saved = chosenWardrobe.GetValueOrDefault(pair.Key);
				var options = new List<WardrobeOption> { new(0, L.T("No change")) };
				if (wardrobe != null)
					options.AddRange(wardrobe.Choices.Where(x => x.Slot == pair.Key).OrderBy(x => x.Name)
						.Select(x => new WardrobeOption(x.Id, x.Name)));
				// GetValueOrDefault gives 0 for a slot with no choice, so only real saved ids get
				// a placeholder.
				if (saved > 0 && !options.Any(x => x.Id == saved))
					options.Add(new(saved, L.T("Saved fashion unavailable - select again")));
				if (pair.Value.ItemsSource is not IEnumerable<WardrobeOption> old || !old.SequenceEqual(options)) pair.Value.ItemsSource = options;
				// Always found, since saved is "No change", a listed choice or the placeholder.
				pair.Value.SelectedItem = pair.Value.Items.Cast<WardrobeOption>().First(x => x.Id == saved);
				pair.Value.IsEnabled = plans.SelectedItem != null && wardrobe != null;
			}
		} finally { selecting = oldSelection; }
	}
}
