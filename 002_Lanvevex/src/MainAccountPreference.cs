/*
 * Persists one optional account id as a JSON string at the given path, reading back null when the
 * file is missing or cannot be read or parsed.
 */
using System.IO;
using System.Text.Json;

namespace Lanvevex;

/// <summary>Stores the main-game account selected after an account-mode reboot.</summary>
public sealed class MainAccountPreference
{
    string path;
    public MainAccountPreference(string path) => this.path = path;

    public string? Read()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<string>(File.ReadAllText(path)) : null;
        }
        catch (IOException) { return null; }
        catch (JsonException) { return null; }
    }
    public void Save(string? id) => SafeFiles.AtomicJson(path, id);
    /// <summary>
    /// Clears the saved id only when it still matches, leaving a different selection alone.
    /// </summary>
    public void Forget(string id)
    {
        if (Read() == id) Save(null);
    }
}
