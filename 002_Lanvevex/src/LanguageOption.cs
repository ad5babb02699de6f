/*
 * Describes one selectable language, with a flag image looked up from application resources and
 * display fields for its installation state.
 */
namespace Lanvevex;

public sealed record LanguageOption(string Code, string Name, string Country)
{
    /// <summary>
    /// Looks up the resource key "Flag." plus Country on every read, so Country must match an
    /// existing flag resource.
    /// </summary>
    public System.Windows.Media.DrawingImage Flag => (System.Windows.Media.DrawingImage)System.Windows.Application.Current.FindResource("Flag." + Country);

    public string InstallationStatus { get; init; } = "";

    public System.Windows.Media.Brush InstallationBrush { get; init; } = System.Windows.Media.Brushes.Transparent;
}
