/*
 * Keeps the choice to install launcher updates automatically in a per-user file and asks about a
 * new launcher version in a modal dialog. Automatic is read once when the class is first used and
 * is updated by Save. Accept decides whether an update goes ahead.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanvevex;

public static class LauncherUpdatePreference
{
    /// <summary>
    /// Versions already offered in this process, so that an automatic check asks at most once per
    /// version.
    /// </summary>
    private static readonly HashSet<string> prompted = [];
    public static bool Automatic { get; private set; } = Load();

    private static string FileName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "automatic-launcher-updates.txt");
    private static bool Load()
    {
        // Only the exact text "1" turns the setting on; a missing or unreadable file means off.
        try { return File.ReadAllText(FileName) == "1"; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    public static void Save(bool value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
        var tempName = FileName + ".tmp";
        // Writing to a temporary file and then moving it over the old one keeps the setting file
        // whole even if the write fails. Automatic changes only after the move succeeds.
        File.WriteAllText(tempName, value ? "1" : "0");
        File.Move(tempName, FileName, true);
        Automatic = value;
    }

    public static bool Accept(Window owner, string version, bool manual)
    {
        if (Automatic && !manual) return true;
        // A manual check always shows the dialog, even for a version already asked about or with
        // automatic updates turned on.
        if (!manual && prompted.Contains(version)) return false;
        prompted.Add(version);
        var dialog = new Window
        {
            Owner = owner, Title = L.T("LANVEVEX Launcher update available"),
            Width = 470, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(23, 26, 33)), Foreground = Brushes.White,
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = string.Format(L.T("Launcher {0} is available. Install it now? The launcher will restart."), version), TextWrapping = TextWrapping.Wrap });
        var automatic = new CheckBox { Content = L.T("Automatically install launcher updates"), IsChecked = Automatic, Foreground = Brushes.White, Margin = new Thickness(0, 18, 0, 18) };
        panel.Children.Add(automatic);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var later = new Button { Content = L.T("Later"), IsCancel = true };
        var install = new Button { Content = L.T("Update now"), IsDefault = true };
        install.Click += (_, _) =>
        {
            // If saving throws, the error is shown and the dialog stays open. Closing with Later
            // returns false and drops any checkbox change.
            try { Save(automatic.IsChecked == true); dialog.DialogResult = true; }
            catch (Exception ex) { MessageBox.Show(dialog, ex.Message, L.T("Launcher Settings")); }
        };
        buttons.Children.Add(later); buttons.Children.Add(install); panel.Children.Add(buttons);
        dialog.Content = panel;
        return dialog.ShowDialog() == true;
    }
}
