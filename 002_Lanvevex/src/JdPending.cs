#nullable enable
namespace Lanvevex;
using System;
using System.Collections.Generic;

// Declared for their callers only; each body belongs to a later issue.

public sealed class JdSessionReader(JdProcessMemory memory, long imageBase)
{
    public bool TryReadZone(JdCharacter character, out int zone) => throw new NotImplementedException();
}

public sealed class JdServerCatalog(string executable)
{
    public string? Name(int zone) => throw new NotImplementedException();
}

public static class JdTargetPriorities
{
    public static JdTargetCandidate? Next(JdTargetPriority priority, IEnumerable<JdNearbyPlayer> players,
        IReadOnlyList<JdTargetCandidate> monsters, int current) => throw new NotImplementedException();
}

public static class JdRadarRules
{
    public static string Label(JdRadarRelation relation) => throw new NotImplementedException();
}

public sealed class JdBuffCatalog
{
    public IReadOnlyDictionary<int, JdBuffDefinition> Entries => throw new NotImplementedException();
}

/// <summary>Import and export of tracked buff id lists.</summary>
public static class JdBuffListShare
{
    public static void Apply(JdAssistantSettings settings, bool target, string json) => throw new NotImplementedException();
    public static string Export(IEnumerable<int> ids) => throw new NotImplementedException();
}
