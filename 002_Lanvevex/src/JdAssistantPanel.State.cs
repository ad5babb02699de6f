using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Lanvevex;

/// <summary>State the panel parts share.</summary>
public sealed partial class JdAssistantPanel : Border
{
    JdAssistantSettings? settings;
    JdAssistantStore? store;
    int roleId, runtimeRoleId;
    /// <summary>
    /// The selecting and updating flags stop change handlers from writing back while controls are
    /// filled from code.
    /// </summary>
    bool resetComplete, selecting, selectingStars, selectingNearby, updatingTargets, updatingRadar, updatingGearTrigger, refreshingFocus;
    IReadOnlyList<JdInventoryItem>? inventory;
    IReadOnlyList<JdAvailableSkill>? availableSkills;
    JdTitleSnapshot? titles;
    int? chosenTitle;
    JdWardrobeSnapshot? wardrobe;
    IReadOnlyList<JdCard>? currentCards;
    int cardSlotCount;
    IReadOnlyList<JdStarItem>? currentStars;
    IReadOnlyList<JdStarSlot>? starSlotMetadata;
    DateTime lastGoodStars;
    int starCatalogRevision, starCatalogPropertyVersion;
    Guid? starChoicePlan;
    IReadOnlyList<JdNearbyPlayer>? nearby, radarSnapshot;
    JdTargetBuffSnapshot? targetBuffs;
}
