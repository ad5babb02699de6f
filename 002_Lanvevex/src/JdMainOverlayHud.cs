#nullable enable
namespace Lanvevex;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

/// <summary>The heads-up display beside the panel: own buffs, the target's buffs and the radar.</summary>
public sealed partial class JdMainOverlay
{
    [DllImport("user32.dll")] static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint window, int index, int value);

    readonly TextBlock hudText = new() { Foreground = new SolidColorBrush(Color.FromRgb(199, 200, 183)), FontSize = 13 };

    /// <summary>A topmost, see-through window that is never activated (WS_EX_NOACTIVATE), so the game keeps focus.</summary>
    Window CreateHud()
    {
        var created = new Window { Content = new Border { Child = hudText, Padding = new Thickness(8), CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(200, 9, 20, 28)) }, SizeToContent = SizeToContent.WidthAndHeight, WindowStyle = WindowStyle.None,
            AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true, ShowActivated = false, Focusable = false };
        created.SourceInitialized += (_, _) => { var handle = new WindowInteropHelper(created).Handle; SetWindowLong(handle, -20, GetWindowLong(handle, -20) | 0x08000000); };
        return created;
    }

    /// <summary>
    /// Each tick, while the game or the overlay has focus and a character is read, shows the blocks
    /// whose option is on, a blank line apart: the buff lines, the target heading and its buff lines
    /// when there is a target, and the radar lines. With nothing to show the HUD hides.
    /// </summary>
    void UpdateHud(bool focused, bool character)
    {
        var blocks = new List<IReadOnlyList<string>>();
        if (focused && character)
        {
            if (panel.BuffHudEnabled) blocks.Add(panel.BuffHudLines);
            if (panel.TargetBuffHudEnabled && panel.HasBuffTarget) blocks.Add([panel.TargetBuffHeading, .. panel.TargetBuffHudLines]);
            if (panel.RadarEnabled) blocks.Add(panel.RadarLines);
        }
        var text = string.Join("\n\n", blocks.Where(b => b.Count > 0).Select(b => string.Join("\n", b)));
        if (text.Length == 0) { if (hud.IsVisible) hud.Hide(); return; }
        if (hudText.Text != text) hudText.Text = text;
        if (!hud.IsVisible) hud.Show();
        // Right of the panel once it is placed; before that, right of where it will go.
        if (placed) { hud.Left = window.Left + window.Width + 8; hud.Top = window.Top; }
        else Place(hud, 24 + window.Width + 8);
    }
}
