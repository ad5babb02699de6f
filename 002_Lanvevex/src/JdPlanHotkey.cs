namespace Lanvevex;
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Gear, card and star presets share one hotkey space.</summary>
public interface IJdPresetPlan
{
    Guid Id { get; }
    string Name { get; }
    JdPlanHotkey? Hotkey { get; set; }
}

/// <summary>
/// A Windows virtual-key code plus modifier bits Ctrl=1, Alt=2, Shift=4 and Win=8. Mouse buttons
/// use their codes 1, 2, 4, 5 and 6 with no modifiers.
/// </summary>
public sealed record JdPlanHotkey(int Key, int Modifiers)
{
    /// <summary>End (35) is reserved for showing and hiding the assistant.</summary>
    public void Validate()
    {
        if (Key is < 1 or > 254 || Modifiers is < 0 or > 15) throw new InvalidDataException("Invalid hotkey.");
        if (Key == 35) throw new InvalidDataException("End is reserved for the assistant.");
    }

    /// <summary>
    /// The untranslated format and its arguments travel in Data, so the panel can translate the
    /// format before filling it in.
    /// </summary>
    public static Exception Error(string format, params object[] arguments)
    {
        var error = new InvalidDataException(string.Format(format, arguments));
        error.Data["Format"] = format;
        error.Data["Arguments"] = arguments;
        return error;
    }

    public static Exception Conflict(IJdPresetPlan plan, JdPlanHotkey hotkey) =>
        Error("Hotkey {0} is already assigned to \"{1}\".", hotkey.ToString(), plan.Name);

    /// <summary>Every preset hotkey must be valid and used by one preset only.</summary>
    public static void ValidatePlans(IEnumerable<IJdPresetPlan> plans)
    {
        var seen = new Dictionary<JdPlanHotkey, IJdPresetPlan>();
        foreach (var plan in plans)
        {
            if (plan.Hotkey is not { } hotkey) continue;
            hotkey.Validate();
            if (!seen.TryAdd(hotkey, plan)) throw Conflict(seen[hotkey], hotkey);
        }
    }

    /// <summary>Display text, for example "Ctrl+Alt+F1" or "Mouse 4".</summary>
    public override string ToString() =>
        ((Modifiers & 1) != 0 ? "Ctrl+" : "") + ((Modifiers & 2) != 0 ? "Alt+" : "")
        + ((Modifiers & 4) != 0 ? "Shift+" : "") + ((Modifiers & 8) != 0 ? "Win+" : "") + KeyName(Key);

    static string KeyName(int key) => key switch
    {
        1 => "Left Click", 2 => "Right Click", 4 => "Middle Click", 5 => "Mouse 4", 6 => "Mouse 5",
        8 => "Backspace", 9 => "Tab", 13 => "Enter", 19 => "Pause", 20 => "Caps Lock", 27 => "Esc", 32 => "Space",
        33 => "Page Up", 34 => "Page Down", 36 => "Home", 37 => "Left", 38 => "Up", 39 => "Right", 40 => "Down",
        45 => "Insert", 46 => "Delete",
        >= 48 and <= 57 or >= 65 and <= 90 => ((char)key).ToString(),
        >= 96 and <= 105 => "Num " + (key - 96),
        >= 112 and <= 135 => "F" + (key - 111),
        _ => "Key " + key
    };
}

/// <summary>Lets one preset start at a time, at least 0.1 seconds after the previous one finished.</summary>
public sealed class JdPresetGate(Func<DateTime>? clock)
{
    readonly Func<DateTime> now = clock ?? (() => DateTime.UtcNow);
    DateTime finished = DateTime.MinValue;
    bool running;

    public bool TryBegin()
    {
        if (running || now() - finished < TimeSpan.FromSeconds(0.1)) return false;
        running = true;
        return true;
    }

    public void Finish() { running = false; finished = now(); }
}
