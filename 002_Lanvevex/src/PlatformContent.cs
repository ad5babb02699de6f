using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanvevex;

/// <summary>Bundled front-page item; the update server owns the copy and can replace the file.</summary>
public sealed record PlatformNews(string Date, string Title, string Url, string Body = "")
{
	/// <summary>
	/// Bodies of 150 characters or fewer are shown whole. A 200-character body shows its first 150
	/// characters, with trailing whitespace trimmed, followed by an ellipsis.
	/// </summary>
	public string Preview => Body.Length <= 150 ? Body : Body[..150].TrimEnd() + "…";
}

/// <summary>Media and links that belong to one game, shown only in its own detail view.</summary>
public sealed record PlatformContent(string? Guide = null, string? Community = null, string? Support = null, PlatformNews[]? News = null);

/// <summary>Presentation assets bundled with the launcher and shared by its frontends.</summary>
public static class PlatformPresentation
{
	/// <summary>
	/// Icons and artwork share this cache. Icon keys carry an "icon:" prefix so that a game's icon
	/// and its artwork never overwrite each other.
	/// </summary>
	static readonly Dictionary<string, ImageSource> images = [];

	/// <summary>Returns the game's bundled ICO frame, cached after the first load.</summary>
	public static ImageSource? GameIcon(string id)
	{
		var key = "icon:" + id;
		if (images.TryGetValue(key, out var existing) && existing is not null) return existing;
		var resource = new Uri("pack://application:,,,/LANVEVEX Launcher;component/Assets/GameIcons/" + id + ".ico");
		// ICO carries independent BGRA32 and indexed frames at the same size;
		// the most capable frame wins rather than the container's stated order.
		var image = new IconBitmapDecoder(resource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
			.Frames.OrderByDescending(f => f.PixelWidth).ThenByDescending(f => f.Format.BitsPerPixel).First();
		// Freezing makes the image immutable, so every later caller can safely get the same cached
		// instance.
		image.Freeze();
		images[key] = image;
		return image;
	}

	/// <summary>Loads a bundled PNG when one exists; never invents an identifying image.</summary>
	public static ImageSource? Artwork(string id)
	{
		if (images.TryGetValue(id, out var cached)) return cached;
		var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Artwork", id + ".png");
		// A missing file is not cached, so artwork added later is found on the next call.
		if (!File.Exists(path)) return null;
		var image = new BitmapImage();
		// Server-overrides are read while staging a tiny background update. A lazy
		// WPF URI loader would keep that passive file locked after startup.
		image.BeginInit();
		image.UriSource = new Uri(path);
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.EndInit();
		image.Freeze();
		images[id] = image;
		return image;
	}

	/// <summary>The bundled content for one game, with empty sections when it cannot be read.</summary>
	public static PlatformContent Content(string id)
	{
		// The file is read again on every call. A missing id, a null document, or any read or
		// parse failure all give empty sections.
		try
		{
			var all = JsonSerializer.Deserialize<Dictionary<string, PlatformContent>>(
				File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "platform-content.json")));
			return all?.GetValueOrDefault(id) ?? new(null, null, null, null);
		}
		catch
		{
			return new(null, null, null, null);
		}
	}

	/// <summary>Only HTTPS URLs without embedded credentials may be opened from this data.</summary>
	public static bool IsWebLink(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo == "";
}
