/*
 * Applies a saved card plan to a running game process: each planned slot key is resolved against a
 * fresh card snapshot, every active card whose slot must change is moved out to an empty bag slot,
 * and then each desired card is moved from the bag into its formation slot. Every step re-reads
 * cards through Snapshot, which throws when the window is hidden, the process has exited or the
 * character differs, so the plan stops instead of acting on stale data. Move dispatches one native
 * swap and polls for up to four seconds until the card shows at its target. A final pass checks
 * every slot and rewrites the plan's keys with current references.
 */
using System.Diagnostics;

namespace Lanvevex;

public sealed class JdCardExecutor
{
    readonly Process _process;
    readonly JdCharacterReader _characters;
    readonly JdCardReader _cards;
    readonly Func<bool> _mainVisible;
    /// <summary>
    /// Blocks a second Apply on this instance while the first is awaiting moves; the finally block
    /// clears it even when a step throws.
    /// </summary>
    bool _running;

    public JdCardExecutor(Process process, JdCharacterReader characterReader, JdCardReader reader, Func<bool> visible)
    { _process = process; _characters = characterReader; _cards = reader; _mainVisible = visible; }

    /// <summary>
    /// Cleared at the start of Apply and set just before final verification, so it holds that
    /// snapshot even when verification then throws, and stays null when the plan stops earlier.
    /// </summary>
    public IReadOnlyList<JdCard>? LastCards { get; private set; }
    /// <summary>
    /// Returns the single card a saved key names, or null. A "card1:" key must match exactly one
    /// card by template id, and that card must carry a non-empty Reference, which then replaces the
    /// key. Only "item2:" keys are finally matched by Reference. Take(2) is enough because only
    /// "exactly one" matters: zero or several matches give null, so an ambiguous key never picks a
    /// card.
    /// </summary>
    public static JdCard? Resolve(string key, IReadOnlyList<JdCard> cards)
    {
        if (key.StartsWith("card1:", StringComparison.Ordinal))
        {
            var manual = cards.Where(x => x.TemplateId == JdItemReference.Template(key)).Take(2).ToArray();
            if (manual.Length != 1 || manual[0].Reference.Length == 0) return null;
            key = manual[0].Reference;
        }
        if (!key.StartsWith("item2:", StringComparison.Ordinal)) return null;
        var matches = cards.Where(x => x.Reference == key).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    public async Task<string> Apply(JdCardPlan plan)
    {
        if (_running) throw new InvalidOperationException("A gear plan is already running.");
        _running = true;
        try
        {
            LastCards = null;
            // The character read here is the one every later Snapshot must still match.
            if (!JdMainProfile.Matches(_process.MainModule!.FileName) || !_characters.TryRead(out var character)) throw new InvalidOperationException("Waiting for cards.");
            var snapshot = Snapshot(character);
            // Starts from the current active layout keyed by slot index, so slots the plan does
            // not list keep their present card.
            var desired = snapshot.Where(x => x.Location == JdCardLocation.Active).ToDictionary(x => x.Index, x => x);
            if (plan.Slots.Count > 10) throw new InvalidOperationException("Invalid card plan.");
            foreach (var (slot, card) in plan.Slots)
            {
                if (slot < 0 || slot >= _cards.UnlockedSlots) throw new InvalidOperationException("Formation slot is locked.");
                // An empty key clears the slot; a key that no longer resolves stops the plan
                // rather than leaving the slot as it is.
                desired[slot] = card.Length == 0 ? null : Resolve(card, snapshot) ?? throw new InvalidOperationException("Saved card unavailable - select again");
            }
            var final = desired.Values.OfType<JdCard>().ToArray();
            // Covers unlisted slots too: if slot 0 keeps a template 7 card and the plan puts
            // another template 7 card in slot 2, there are two cards but one distinct template, so
            // the plan throws.
            if (final.Select(x => x.TemplateId).Distinct().Count() != final.Length) throw new InvalidOperationException("Invalid or duplicate card in plan.");
            // Active cards whose slot will end up holding a different object or nothing; a card
            // the plan only shifts to another slot is still moved to the bag here and back in the
            // second pass.
            var moves = snapshot.Where(x => x.Location == JdCardLocation.Active && desired.GetValueOrDefault(x.Index)?.RuntimeAddress != x.RuntimeAddress).ToArray();
            if (_cards.EmptyBagSlots.Count < moves.Length) throw new InvalidOperationException("Not enough empty card bag slots.");
            var changed = 0;
            foreach (var card in moves)
            {
                // Re-identifies the card in a fresh snapshot by address, template, location and
                // index; that read also refreshes EmptyBagSlots, so the move below targets a bag
                // slot that is empty right now.
                var current = Snapshot(character).SingleOrDefault(x => x.RuntimeAddress == card.RuntimeAddress && x.TemplateId == card.TemplateId && x.Location == JdCardLocation.Active && x.Index == card.Index) ?? throw new InvalidOperationException("Cards changed. Plan stopped.");
                if (_cards.EmptyBagSlots.Count == 0) throw new InvalidOperationException("Not enough empty card bag slots.");
                await Move(character, current, _cards.EmptyBagSlots[0]);
                changed++;
            }
            // Second pass, in ascending slot order: fills each desired slot from the bag.
            foreach (var pair in desired.OrderBy(x => x.Key))
            {
                if (pair.Value is null) continue;
                var now = Snapshot(character);
                // Matched without location because the card may still be active or already in the
                // bag.
                var current = now.SingleOrDefault(x => x.RuntimeAddress == pair.Value.RuntimeAddress && x.TemplateId == pair.Value.TemplateId && x.Reference == pair.Value.Reference) ?? throw new InvalidOperationException("Cards changed. Plan stopped.");
                if (current.Location == JdCardLocation.Active && current.Index == pair.Key) continue;
                // Only a bag card may go in, and only into an empty slot; anything else means the
                // state differs from what the first pass produced.
                if (current.Location != JdCardLocation.Bag || now.Any(x => x.Location == JdCardLocation.Active && x.Index == pair.Key)) throw new InvalidOperationException("Cards changed. Plan stopped.");
                await Move(character, current, pair.Key);
                changed++;
            }
            LastCards = Snapshot(character);
            foreach (var pair in desired)
            {
                // Every slot in desired is compared by runtime address, and a slot desired empty
                // must read as empty.
                JdCard? actual = LastCards.SingleOrDefault(x => x.Location == JdCardLocation.Active && x.Index == pair.Key);
                if (actual?.RuntimeAddress != pair.Value?.RuntimeAddress) throw new InvalidOperationException("Cards changed. Plan stopped.");
                // Only listed slots are rewritten, with the live Reference or an empty string, so
                // a resaved plan resolves next time.
                if (plan.Slots.ContainsKey(pair.Key)) plan.Slots[pair.Key] = actual?.Reference ?? "";
            }
            return string.Format(L.T("Plan applied: {0} changes confirmed."), changed);
        }
        finally { _running = false; }
    }

    /// <summary>
    /// Snapshot runs first only for its checks, so a changed character or window stops the move
    /// before dispatch. SourceKind is 0 from the bag and 1 from the formation. Native code 2 counts
    /// as accepted; any other code throws. Confirmation polls every 100 ms for up to 4 s for the
    /// same address and template at the target index in the opposite list. With polling set, a
    /// rejected card read is retried, while a character or window change still throws.
    /// </summary>
    async Task Move(JdCharacter character, JdCard source, int target)
    {
        Snapshot(character);
        bool fromBag = source.Location == JdCardLocation.Bag;
        int result = await JdCardNative.Swap(_process.MainWindowHandle, new()
        {
            Pid = (uint)_process.Id,
            Role = (uint)character.RoleId,
            SourceKind = fromBag ? 0 : 1,
            Source = source.Index,
            Target = target,
            TemplateId = source.TemplateId,
            SourcePointer = (ulong)source.RuntimeAddress
        });
        JdMainOverlay.Log("pid=" + _process.Id + " card dispatch code=" + result + " template=" + source.TemplateId);
        if (result != 2) throw new InvalidOperationException(string.Format(L.T("Card change stopped (code {0})."), result));
        var until = DateTime.UtcNow.AddSeconds(4);
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(100);
            if (Snapshot(character, true).Any(x => x.Location == (fromBag ? JdCardLocation.Active : JdCardLocation.Bag) && x.Index == target && x.RuntimeAddress == source.RuntimeAddress && x.TemplateId == source.TemplateId))
            {
                JdMainOverlay.Log("pid=" + _process.Id + " card confirmed template=" + source.TemplateId + " target=" + target);
                return;
            }
        }
        throw new InvalidOperationException("Card change was not confirmed. Plan stopped.");
    }

    /// <summary>
    /// Throws instead of returning a stale list; a confirmation poll gets an empty list for a
    /// rejected read and reads again. It also refreshes UnlockedSlots and EmptyBagSlots on the reader.
    /// </summary>
    IReadOnlyList<JdCard> Snapshot(JdCharacter expected, bool polling = false)
    {
        if (!_mainVisible() || _process.HasExited || !_characters.TryRead(out JdCharacter? actual) || actual != expected) throw new InvalidOperationException("Plan stopped because the character or window changed.");
        return _cards.TryRead(expected, out IReadOnlyList<JdCard>? cards) ? cards : polling ? [] : throw new InvalidOperationException("Cards changed. Plan stopped.");
    }
}
