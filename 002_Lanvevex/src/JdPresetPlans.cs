/*
 * Concrete plan types saved as JSON. The gear plan adds a trigger skill whose changes notify and
 * which takes over the label. Its other settings, like the star and card slot maps, are plain
 * properties with no change notification.
 */
namespace Lanvevex;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.ComponentModel;

public sealed class JdGearPlan : JdPresetPlan
{
    private int? triggerSkillId;
    private string triggerSkillName = "";
    public int? TriggerSkillId { get => triggerSkillId; set { if (triggerSkillId == value) return; triggerSkillId = value; Changed(nameof(TriggerSkillId)); } }
    public string TriggerSkillName { get => triggerSkillName; set { if (triggerSkillName == value) return; triggerSkillName = value; Changed(nameof(TriggerSkillName)); } }
    /// <summary>
    /// With TriggerSkillId 8859 and a blank name this shows "Plan  [#8859]"; without a skill it
    /// falls back to the hotkey label.
    /// </summary>
    [JsonIgnore]
    public override string DisplayName => TriggerSkillId is { } skill ? Name + "  [" + (string.IsNullOrWhiteSpace(TriggerSkillName) ? "#" + skill : TriggerSkillName) + "]" : base.DisplayName;
    public string Notes { get; set; } = "";
    public int? StatTitleId { get; set; }
    public JdPetEffect PetEffect { get; set; }
    public Dictionary<int, int> WardrobeStats { get; set; } = new();
    public Dictionary<string, string> Equipment { get; set; } = new();
}
public sealed class JdStarPlan : JdPresetPlan { public Dictionary<int, string> Slots { get; set; } = new(); }
public sealed class JdCardPlan : JdPresetPlan { public Dictionary<int, string> Slots { get; set; } = new(); }
/// <summary>
/// Each new rule starts disabled, with skill id 8859 and an empty charm key.
/// </summary>
public sealed class JdSkillCharmRule { public bool Enabled { get; set; } public int SkillId { get; set; } = 8859; public string CharmKey { get; set; } = ""; }
/// <summary>
/// Cast to and from the pet effect combo box index, so the items must follow this order; NoChange
/// (0) is also a new plan's value.
/// </summary>
public enum JdPetEffect { NoChange }
