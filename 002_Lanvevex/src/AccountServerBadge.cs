/*
 * Pairs a game id with badge text and supplies its icon.
 */
using System.Windows;
using System.Windows.Media;

namespace Lanvevex;

public sealed record AccountServerBadge(string GameId, string Text) {
    public ImageSource? Icon => PlatformPresentation.GameIcon(GameId);
}
