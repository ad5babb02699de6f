/*
 * Persists each character's settings as one indented JSON file under a root folder, named by role
 * id, and converts settings to and from shared text. Every read goes through Parse, which caps the
 * size, deserializes, migrates older fields, clears Key 35 hotkeys and runs Validate. Save checks
 * the caller's object, then takes a named mutex for the file path. Under that lock it compares
 * revisions with the file on disk, writes a temp file and moves it over the old one. Export and
 * Import skip the role and revision steps that Save and Load enforce.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanvevex;

public sealed class JdAssistantStore(string root, int roleId)
{
    /// <summary>
    /// Lists the allowed equipment slot keys. Validate rejects any plan entry whose key is missing
    /// here, and caps a plan at this many pieces (22).
    /// </summary>
    public static readonly string[] Slots = ["Weapon", "Head", "Chest", "Feet", "Necklace", "Ring 1", "Ring 2", "Esper", "Mask", "Seal", "Chi", "Charm", "Trinket", "Belt", "Soulstone", "Transform Gem", "Esper accessory 1", "Esper accessory 2", "Trinket 1", "Trinket 2", "Essence", "Emblem"];
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Each character has its own file: role 42 maps to root/jd-main-2209/42.json, and the
    /// invariant culture keeps the digits culture-independent.
    /// </summary>
    string FilePath => Path.Combine(root, "jd-main-2209", roleId.ToString(CultureInfo.InvariantCulture) + ".json");
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "Assistant");
    /// <summary>
    /// A missing file yields default settings for this role with Revision 0. An existing file must
    /// parse, validate and carry the same role id, or an InvalidDataException propagates.
    /// </summary>
    public JdAssistantSettings Load()
    {
        if (!File.Exists(FilePath)) return new() { RoleId = roleId };
        var value = Parse(File.ReadAllText(FilePath));
        if (value.RoleId != roleId) throw new InvalidDataException("Character identity does not match the saved settings.");
        return value;
    }
    /// <summary>
    /// These checks run before the lock is taken: limits, a hotkey for every preset without a skill
    /// trigger, distinct items per gear plan, and this store's role id.
    /// </summary>
    public void Save(JdAssistantSettings settings)
    {
        Validate(settings);
        RequireHotkeys(settings);
        foreach (var plan in settings.Plans) JdGearPlanRules.RequireDistinctItems(plan.Equipment);
        if (settings.RoleId != roleId) throw new InvalidDataException("Character identity changed.");
        // The mutex name comes from a SHA-256 hex digest of the upper-cased full path. Every
        // process saving the same file, whatever its letter case, therefore shares one lock, and
        // the name has a fixed length.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(FilePath).ToUpperInvariant())));
        using var gate = new Mutex(false, "Local\\LANVEVEX.AssistantSettings." + key);
        var free = false;
        // Waits up to two seconds. An abandoned mutex still gives this thread ownership, so the
        // save goes ahead.
        try { free = gate.WaitOne(2000); } catch (AbandonedMutexException) { free = true; }
        if (!free) throw new IOException("Settings are busy in another client. Try again.");
        try
        {
            // This is an optimistic concurrency check. The caller's Revision must equal the one on
            // disk, so a client holding stale settings fails instead of overwriting another
            // client's save. Load can also throw here on a role mismatch or an invalid file.
            if (Load().Revision != settings.Revision) throw new IOException("Settings changed in another client. Reload saved settings before saving.");
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Round-tripping through JSON and Parse gives a separate object with Parse's
            // migrations and validation applied. Incrementing its Revision therefore leaves the
            // caller's object unchanged if the write fails.
            var next = Parse(JsonSerializer.Serialize(settings, Json));
            next.Revision++;
            // A unique temp name next to the target file keeps concurrent writers from colliding
            // and keeps the move in the same folder.
            var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(next, Json));
                // The old file is replaced only after the full text has been written to the temp
                // file.
                File.Move(temp, FilePath, true);
                // The caller sees the new revision only after the move succeeds, for example 3
                // becoming 4, and the next Save must match it.
                settings.Revision = next.Revision;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { gate.ReleaseMutex(); }
    }
    /// <summary>
    /// Produces shareable JSON after the same limit and distinct-item checks as Save, but without
    /// requiring hotkeys or touching the file.
    /// </summary>
    public static string Export(JdAssistantSettings settings)
    {
        Validate(settings);
        foreach (var plan in settings.Plans) JdGearPlanRules.RequireDistinctItems(plan.Equipment);
        return JsonSerializer.Serialize(settings, Json);
    }
    /// <summary>
    /// Parses shared text under the same limits as a loaded file, then binds it to the given
    /// character and revision. A later Save therefore compares against that revision, not the one
    /// in the text.
    /// </summary>
    public static JdAssistantSettings Import(string text, int roleId, int revision)
    {
        var value = Parse(text);
        foreach (var plan in value.Plans) JdGearPlanRules.RequireDistinctItems(plan.Equipment);
        value.RoleId = roleId;
        value.Revision = revision;
        return value;
    }
    /// <summary>
    /// The migrations and hotkey clearing happen before Validate, so validation sees the migrated
    /// shape.
    /// </summary>
    static JdAssistantSettings Parse(string text)
    {
        if (text.Length > 8 * 1024 * 1024) throw new InvalidDataException("Settings file is too large.");
        var value = JsonSerializer.Deserialize<JdAssistantSettings>(text) ?? throw new InvalidDataException("Empty settings file.");
        using var document = JsonDocument.Parse(text);
        // The raw document is checked for the property itself, because deserialization alone
        // cannot tell a missing SkillGearEnabled from its default of true.
        if (!document.RootElement.TryGetProperty(nameof(JdAssistantSettings.SkillGearEnabled), out _)) value.SkillGearEnabled = value.QuickGearEnabled;
        // A file holding only TargetClassFilter 7 ends up with TargetClasses {7}. Once
        // TargetClasses is present, the old value is ignored and then cleared.
        if (!document.RootElement.TryGetProperty(nameof(JdAssistantSettings.TargetClasses), out _) && value.TargetClassFilter is { } old) value.TargetClasses = [old];
        value.TargetClassFilter = null;
        // Any gear, card or star preset whose hotkey has Key 35 loses that hotkey. Null lists and
        // null entries are skipped here and left for Validate.
        foreach (IJdPresetPlan preset in (value.Plans ?? []).Cast<IJdPresetPlan>().Concat(value.CardPlans ?? []).Concat(value.StarPlans ?? [])) if (preset is not null && preset.Hotkey?.Key == 35) preset.Hotkey = null;
        Validate(value);
        return value;
    }
    /// <summary>
    /// Gear plans with a TriggerSkillId are exempt, since Validate forbids them a hotkey. The error
    /// names the first other preset that has no hotkey.
    /// </summary>
    public static void RequireHotkeys(JdAssistantSettings value) { var missing = value.Plans.Cast<IJdPresetPlan>().Concat(value.CardPlans).Concat(value.StarPlans).FirstOrDefault(x => x.Hotkey == null && x is not JdGearPlan { TriggerSkillId: not null }); if (missing is not null) throw JdPlanHotkey.Error("Preset \"{0}\" needs a hotkey before saving. Check Gear and Cards.", missing.Name); }
    static void Validate(JdAssistantSettings value)
    {
        if (value.RadarRange is < 10 or > 500) throw new InvalidDataException("Invalid radar range.");
        if (value.TrackedTargetBuffIds is null || value.TrackedTargetBuffIds.Count > 2048 || value.TrackedTargetBuffIds.Any(id => id is <= 0 or > ushort.MaxValue)) throw new InvalidDataException("Invalid target buff settings.");
        if (value.TrackedBuffIds is null || value.TrackedBuffIds.Count > 2048 || value.TrackedBuffIds.Any(id => id is <= 0 or > ushort.MaxValue)) throw new InvalidDataException("Invalid buff settings.");
        if (value.Version != 1 || value.RoleId <= 0 || value.Revision < 0 ||
            !double.IsFinite(value.Opacity) || value.Opacity is < .65 or > 1 || value.Plans is null || value.Plans.Count > 32)
            throw new InvalidDataException("Invalid or unsupported assistant settings.");
        // The CharmKey must be non-null and at most 8192 characters long. It may be empty only
        // while the rule is disabled.
        if (value.SkillCharm is null || value.SkillCharm.SkillId != 8859 || (value.SkillCharm.CharmKey is null || value.SkillCharm.CharmKey.Length > 8192 || (value.SkillCharm.Enabled && string.IsNullOrEmpty(value.SkillCharm.CharmKey))))
            throw new InvalidDataException("Invalid skill Charm rule.");
        if (value.SkillRules is null || value.SkillRules.Count > 31) throw new InvalidDataException("Invalid skill Charm rule.");
        // The set starts with the main rule's skill id, so a SkillRules entry for that same skill
        // counts as a duplicate.
        var skillRuleIds = new HashSet<int> { value.SkillCharm.SkillId };
        foreach (var rule in value.SkillRules) if (rule is null || rule.SkillId is <= 0 or > 100000 || !skillRuleIds.Add(rule.SkillId) || rule.CharmKey is null || rule.CharmKey.Length > 8192 || (rule.Enabled && rule.CharmKey.Length == 0)) throw new InvalidDataException("Invalid skill Charm rule.");
        if (value.CardPlans is null || value.CardPlans.Count > 32) throw new InvalidDataException("Invalid card plan.");
        var cardPlanIds = new HashSet<Guid>();
        foreach (var plan in value.CardPlans)
        {
            if (plan is null || plan.Id == Guid.Empty || !cardPlanIds.Add(plan.Id) || string.IsNullOrWhiteSpace(plan.Name) || plan.Name.Length > 64 ||
                plan.Slots is null || plan.Slots.Count > 10)
                throw new InvalidDataException("Invalid card plan.");
            // Cards are deduplicated within one plan by template id, whichever reference form a
            // slot uses.
            var planCards = new HashSet<int>();
            foreach (var slot in plan.Slots)
            {
                if (slot.Key is < 0 or >= 10 || slot.Value is null || slot.Value.Length > 8192) throw new InvalidDataException("Invalid card plan.");
                if (slot.Value.Length == 0) continue;
                if (slot.Value.StartsWith("item2:", StringComparison.Ordinal))
                {
                    if (!JdItemReference.Valid(slot.Value) || !planCards.Add(JdItemReference.Template(slot.Value))) throw new InvalidDataException("Invalid or duplicate card in plan.");
                    continue;
                }
                // Older card references look like card1:Bag:12:5001. The source must be Bag or
                // Active, the inventory index must be 0 to 1023, and the last part is a positive
                // template id.
                var parts = slot.Value.Split(':');
                if (parts.Length != 4 || parts[0] != "card1" || parts[1] is not ("Bag" or "Active") || !int.TryParse(parts[2], out var inventory) || inventory is < 0 or >= 1024 ||
                    !int.TryParse(parts[3], out var template) || template <= 0 || !planCards.Add(template))
                    throw new InvalidDataException("Invalid or duplicate card in plan.");
            }
        }
        if (value.StarPlans is null || value.StarPlans.Count > 32) throw new InvalidDataException("Invalid star plan.");
        var starPlanIds = new HashSet<Guid>();
        foreach (var plan in value.StarPlans)
        {
            if (plan is null || plan.Id == Guid.Empty || !starPlanIds.Add(plan.Id) || string.IsNullOrWhiteSpace(plan.Name) || plan.Name.Length > 64 ||
                plan.Slots is null || plan.Slots.Count > 28) throw new InvalidDataException("Invalid star plan.");
            foreach (var slot in plan.Slots)
            {
                if (slot.Key is < 0 or >= 28 || slot.Value is null || slot.Value.Length > 8192) throw new InvalidDataException("Invalid star plan.");
                if (slot.Value.Length == 0) continue;
                // Any non-empty slot must be a valid item reference whose JSON after the second
                // colon has Family "Star".
                if (JdItemReference.Valid(slot.Value))
                {
                    var parts = slot.Value.Split(':', 3);
                    if (JsonSerializer.Deserialize<JdItemReference.Properties>(parts[2])?.Family == "Star") continue;
                }
                throw new InvalidDataException("Invalid or duplicate star in plan.");
            }
        }
        // Star plan ids must also differ from every gear and card plan id.
        if (value.StarPlans.Any(x => value.Plans.Any(y => y?.Id == x.Id) || value.CardPlans.Any(y => y.Id == x.Id))) throw new InvalidDataException("Invalid star plan.");
        var gearTriggers = new HashSet<int>();
        var gearPlanIds = new HashSet<Guid>();
        foreach (var plan in value.Plans)
        {
            // A skill-triggered gear plan may not also have a hotkey, and no two gear plans may
            // share a trigger skill. Null plans pass this check and fail the next one.
            if (plan is not null && (plan.TriggerSkillName is null || plan.TriggerSkillName.Length > 128 ||
                plan.TriggerSkillId is <= 0 or > 100000 ||
                (plan.TriggerSkillId is not null && (plan.Hotkey is not null || !gearTriggers.Add(plan.TriggerSkillId.Value)))))
                throw new InvalidDataException("Invalid or duplicate gear skill trigger.");
            // Wardrobe stats take keys 0 to 2 with values from 1 to 10,000,000. A StatTitleId of 0
            // or less, or above 32767, is rejected.
            if (plan is null ||
                plan.Id == Guid.Empty || !gearPlanIds.Add(plan.Id) || string.IsNullOrWhiteSpace(plan.Name) || plan.Name.Length > 64 || plan.Notes is null || plan.Notes.Length > 2000 ||
                plan.Equipment is null || plan.Equipment.Count > Slots.Length || plan.WardrobeStats is null || plan.WardrobeStats.Count > 3 || plan.WardrobeStats.Any(x => x.Key is < 0 or > 2 || x.Value is <= 0 or > 10000000) ||
                plan.StatTitleId is <= 0 or > short.MaxValue ||
                !Enum.IsDefined(plan.PetEffect))
                throw new InvalidDataException("Invalid equipment plan.");
            // Values not starting with item2 are only checked for length.
            foreach (var piece in plan.Equipment)
                if (!Slots.Contains(piece.Key) || piece.Value is null || piece.Value.Length > 8192 ||
                    (piece.Value.StartsWith("item2:", StringComparison.Ordinal) && !JdItemReference.Valid(piece.Value)))
                    throw new InvalidDataException("Invalid equipment slot.");
        }
        if (value.Plans.Select(x => x.Id).Intersect(value.CardPlans.Select(x => x.Id)).Any()) throw new InvalidDataException("Invalid card plan.");
        if (value.TargetClasses is { } targetClasses && (targetClasses.Count > 256 || targetClasses.Any(id => id is < 0 or > 255))) throw new InvalidDataException("Invalid target filters.");
        // Saved target names must be trimmed, free of control characters, at most 64 characters
        // long and unique ignoring case, so "Alpha" and "alpha" cannot both be kept.
        if (value.SavedTargets is null || value.SavedTargets.Count > 256 ||
            value.SavedTargets.Any(n => string.IsNullOrWhiteSpace(n) || n.Length > 64 || n != n.Trim() || n.Any(char.IsControl)) ||
            value.SavedTargets.Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.SavedTargets.Count) throw new InvalidDataException("Invalid target filters.");
        if (!Enum.IsDefined(value.TargetPriority)) throw new InvalidDataException("Invalid target priority.");
        if (value.TargetClassFilter is < 0 or > 255 || value.TargetNameFilter is null || value.TargetNameFilter.Length > 64)
            throw new InvalidDataException("Invalid target filters.");
        // Focus scope must be 1 or 2. Blocked senders follow the saved-target name rules, but with
        // a limit of 32 characters.
        if (value.FocusScope is < 1 or > 2 || value.FocusBlockedSenders is null || value.FocusBlockedSenders.Count > 64 ||
            value.FocusBlockedSenders.Any(n => string.IsNullOrWhiteSpace(n) || n.Length > 32 || n != n.Trim() || n.Any(char.IsControl)))
            throw new InvalidDataException("Invalid focus-fire settings.");
        // The focus hotkey must be valid, must differ from the target-cycle hotkey and must not be
        // assigned to any preset. The cycle hotkey gets the same preset check next.
        if (value.FocusHotkey is { } focus)
        {
            focus.Validate();
            if (focus == value.TargetCycleHotkey) throw new InvalidDataException("Hotkey is assigned to target cycling.");
            if (value.Plans.Cast<IJdPresetPlan>().Concat(value.CardPlans).Concat(value.StarPlans).FirstOrDefault(p => p.Hotkey == focus) is { } assigned)
                throw JdPlanHotkey.Conflict(assigned, focus);
        }
        if (value.TargetCycleHotkey is { } cycle)
        {
            cycle.Validate();
            if (value.Plans.Cast<IJdPresetPlan>().Concat(value.CardPlans).Concat(value.StarPlans).FirstOrDefault(p => p.Hotkey == cycle) is { } assigned)
                throw JdPlanHotkey.Conflict(assigned, cycle);
        }
        JdPlanHotkey.ValidatePlans(value.Plans.Cast<IJdPresetPlan>().Concat(value.CardPlans).Concat(value.StarPlans));
    }
}
