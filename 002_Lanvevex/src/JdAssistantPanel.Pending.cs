using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Lanvevex;

// The Character, Gear plans and Cards pages and the card editor: declared for their callers only,
// each body belongs to a later issue.
public sealed partial class JdAssistantPanel : Border
{
    UIElement CharacterPage() => throw new NotImplementedException();
    UIElement GearPage() => throw new NotImplementedException();
    UIElement CardsPage() => throw new NotImplementedException();
    /// <summary>The page plus an action bar holding the given button.</summary>
    UIElement WithActions(Panel page, Button action) => throw new NotImplementedException();
    Task ApplyCardPlan(JdCardPlan plan) => throw new NotImplementedException();
    void CommitCardEditor() => throw new NotImplementedException();
    void RefreshCardChoices() => throw new NotImplementedException();
    void RefreshCardPlans(Guid? select) => throw new NotImplementedException();
    static void RemapCards(Dictionary<int, string> slots, IReadOnlyList<JdCard>? cards) => throw new NotImplementedException();
}
