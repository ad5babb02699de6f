/*
 * Base for saved plans, each with an id and a name and an optional hotkey. Name and Hotkey notify
 * only on a real change, and every notification is followed by one for DisplayName so bound labels
 * refresh.
 */
namespace Lanvevex;
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

public abstract class JdPresetPlan : IJdPresetPlan, INotifyPropertyChanged
{
    private string name = "New plan";
    private JdPlanHotkey? hotkey;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get => name; set { if (name == value) return; name = value; Changed(nameof(Name)); } }
    public JdPlanHotkey? Hotkey { get => hotkey; set { if (hotkey == value) return; hotkey = value; Changed(nameof(Hotkey)); } }
    /// <summary>
    /// Computed and left out of JSON; Name "Raid" with a hotkey gives "Raid  [&lt;hotkey
    /// text&gt;]", with two spaces.
    /// </summary>
    [JsonIgnore]
    public virtual string DisplayName => Hotkey == null ? Name : $"{Name}  [{Hotkey}]";
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void Changed(string property)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
    }
}
