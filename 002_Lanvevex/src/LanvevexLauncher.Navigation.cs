/*
 * Provides the custom title bar and main navigation: dragging, double-click maximize, the window
 * buttons, and drawers. Each Show method first closes every panel, so only one drawer is visible
 * at a time. Menu headers are translated from an English key kept in an attached property.
 */
using System.Windows.Input;
using System.Windows.Media;

namespace Lanvevex;

public partial class MainWindow
{
    /// <summary>
    /// Walks up from the click source, using logical parents for non-visual elements, and ignores
    /// the press when it started inside a Button or ComboBox so those controls keep working.
    /// </summary>
    private void DragTitle(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source)
            for (DependencyObject? current = source; current is not null; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
                if (current is Button or ComboBox) return;
        if (e.ClickCount == 2) MaximizeWindow(sender, e);
        else if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    private void MinimizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeWindow(object sender, RoutedEventArgs e) { if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this); else SystemCommands.MaximizeWindow(this); }
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Hides all three drawers, the library overlays and any open popup or toast.
    /// </summary>
    public void CloseNavigationPanels()
    {
        AccountDrawer.Visibility = SettingsDrawer.Visibility = DownloadsDrawer.Visibility = Visibility.Collapsed;
        Library.CloseTools();
        Library.CloseOverview();
        if (messagePopup is not null) messagePopup.IsOpen = false;
        if (noticeToast is not null) noticeToast.IsOpen = false;
    }
    public void ShowAccounts() { CloseNavigationPanels(); AccountDrawer.Visibility = Visibility.Visible; }
    public void ShowLauncherSettings() { CloseNavigationPanels(); SettingsDrawer.Visibility = Visibility.Visible; }
    private void OpenAccounts(object sender, RoutedEventArgs e) => ShowAccounts();
    private void OpenLauncherSettings(object sender, RoutedEventArgs e) => ShowLauncherSettings();
    private void CloseDrawers(object sender, RoutedEventArgs e) => CloseNavigationPanels();
    private void GoHome(object sender, RoutedEventArgs e)
    {
        CloseDrawers(sender, e);
        Library.CloseTools();
        Library.CloseOverview();
        HomeNav.Background = (Brush)new BrushConverter().ConvertFromString("#891321")!;
        LibraryNav.Background = Brushes.Transparent;
    }
    /// <summary>
    /// Reuses GoHome for the cleanup and then moves the highlight to Library.
    /// </summary>
    private void GoLibrary(object sender, RoutedEventArgs e)
    {
        GoHome(sender, e);
        Library.FocusGames();
        HomeNav.Background = Brushes.Transparent;
        LibraryNav.Background = (Brush)new BrushConverter().ConvertFromString("#891321")!;
    }
    private void GoNews(object sender, RoutedEventArgs e) => Library.VisitNews();
    private void OpenProfile(object sender, RoutedEventArgs e)
    {
        ContextMenu profileMenu = ProfileButton.ContextMenu; TranslateMenu(profileMenu);
        profileMenu.PlacementTarget = ProfileButton;
        profileMenu.Placement = PlacementMode.Bottom; profileMenu.IsOpen = true;
    }
    /// <summary>
    /// On the first pass the English header is stored as the key. Later passes translate from that
    /// key, so switching languages works from English and not from the previous translation.
    /// Submenus are handled recursively, and non-string headers are left alone.
    /// </summary>
    internal static void TranslateMenu(ContextMenu menu)
    {
        void Translate(ItemsControl parent) { foreach (MenuItem item in parent.Items.OfType<MenuItem>()) { if (item.Header is string english) { string key = item.GetValue(MenuTranslationKeyProperty) as string ?? english; item.SetValue(MenuTranslationKeyProperty, key); item.Header = L.T(key); } Translate(item); } }
        Translate(menu);
    }
    private void RefreshMenuTranslations()
    {
        if (ProfileButton.ContextMenu is { } profile) TranslateMenu(profile);
        if (Library.MoreButton.ContextMenu is { } more) TranslateMenu(more);
    }
    private void AddAccountFromMenu(object sender, RoutedEventArgs e) { ShowAccounts(); AddAccount(sender, e); }
    private void OpenActivity(object sender, RoutedEventArgs e) => ShowMessages();
    private void PlatformSupport(object sender, RoutedEventArgs e) => Library.VisitSupport();
}
