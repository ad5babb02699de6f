namespace Lanvevex;
using System.Diagnostics;

/// <summary>The pet effect as read before a gear plan runs.</summary>
public sealed class JdPetEffectState;

/// <summary>
/// No file gives where the game keeps the pet effect, so nothing is read: TryRead reports no state.
/// </summary>
public sealed class JdPetEffectReader(JdProcessMemory memory, long imageBase)
{
    public bool TryRead(JdCharacter character, out JdPetEffectState? state) { state = null; return false; }
}

public static class JdPetEffectExecutor
{
    /// <summary>True when the pet effect was changed; without a known layout nothing is changed.</summary>
    public static Task<bool> Apply(Process process, JdCharacter character, JdPetEffectReader reader, JdPetEffect effect,
        JdPetEffectState original, Action ensureActive, bool restore) => Task.FromResult(false);
}
