/*
 * Holds one character's assistant settings as a mutable object that JdAssistantStore turns to and
 * from JSON. The store validates and versions it, and the property initialisers supply the
 * defaults used when no file exists or a property is missing from the JSON.
 */
using System.Text.Json;

namespace Lanvevex;

public sealed class JdAssistantSettings
{
    /// <summary>
    /// Validate accepts only 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public int RoleId { get; set; }
    /// <summary>
    /// Each successful Save increments this value. A save must carry the revision currently on
    /// disk, which is 0 before the first file is written.
    /// </summary>
    public int Revision { get; set; }
    public JdPlanHotkey? TargetCycleHotkey { get; set; }
    public bool TargetCycleEnabled { get; set; }
    /// <summary>
    /// Validate accepts only 1 or 2.
    /// </summary>
    public int FocusScope { get; set; } = 1;
    public bool FocusSendEnabled { get; set; }
    public bool FocusReceiveParty { get; set; }
    public bool FocusReceiveRaid { get; set; }
    public List<string> FocusBlockedSenders { get; set; } = [];
    public JdPlanHotkey? FocusHotkey { get; set; }
    public JdTargetPriority TargetPriority { get; set; }
    public List<string> SavedTargets { get; set; } = [];
    /// <summary>
    /// This is the older single-class filter. Parse copies it into TargetClasses when that property
    /// is missing, then clears it.
    /// </summary>
    public int? TargetClassFilter { get; set; }
    public HashSet<int>? TargetClasses { get; set; }
    public bool SavedTargetsOnly { get; set; }
    public string TargetNameFilter { get; set; } = "";
    public bool EssentialBuffsOnly { get; set; }
    public bool TargetBuffHudEnabled { get; set; } = true;
    public HashSet<int> TrackedTargetBuffIds { get; set; } = [];
    public HashSet<int> TrackedBuffIds { get; set; } = [];
    public bool BuffHudEnabled { get; set; } = true;
    public bool GearChatMessages { get; set; } = true;
    public bool RadarEnabled { get; set; }
    public bool RadarDistance { get; set; } = true;
    public bool RadarClass { get; set; } = true;
    public bool RadarRelationship { get; set; } = true;
    public bool RadarServer { get; set; } = true;
    public bool RadarPets { get; set; } = true;
    public bool RadarSummons { get; set; } = true;
    /// <summary>
    /// Validate requires a value from 10 to 500.
    /// </summary>
    public int RadarRange { get; set; } = 100;
    public bool RadarUseTargetFilters { get; set; }
    /// <summary>
    /// When this property is missing from the JSON, Parse copies QuickGearEnabled into it.
    /// </summary>
    public bool SkillGearEnabled { get; set; } = true;
    public bool QuickGearEnabled { get; set; } = true;
    public bool QuickStarsEnabled { get; set; } = true;
    public bool QuickCardsEnabled { get; set; } = true;
    /// <summary>
    /// Must be finite and between 0.65 and 1.
    /// </summary>
    public double Opacity { get; set; } = .96;
    public bool TitleServerName { get; set; }
    public bool TitleCharacterName { get; set; }
    public bool TitleLevel { get; set; }
    /// <summary>
    /// Its SkillId must be 8859, and an enabled rule needs a non-empty CharmKey.
    /// </summary>
    public JdSkillCharmRule SkillCharm { get; set; } = new();
    public List<JdSkillCharmRule> SkillRules { get; set; } = [];
    public List<JdStarPlan> StarPlans { get; set; } = [];
    public List<JdCardPlan> CardPlans { get; set; } = [];
    public List<JdGearPlan> Plans { get; set; } = [];
}
