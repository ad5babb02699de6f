/*
 * Translates the launcher's visible English text into the selected language. Set loads that
 * language's table: an embedded JSON resource, overlaid by an optional file from a lang folder.
 * From keys containing placeholders it builds regex templates, switches the UI culture, re-renders
 * every live Watch and raises Changed. Attach and the Key attached property create Watch objects.
 * Each one remembers the untranslated text of a dependency property and rewrites the property
 * through T, and is dropped when its window closes or its element unloads. GameLanguages narrows
 * the choices per game profile.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lanvevex;

public static class L
{
    public static readonly LanguageOption[] Languages =
    [
        new LanguageOption("en-US", "English", "US"),
        new LanguageOption("es-AR", "Español", "AR"),
        new LanguageOption("fr-FR", "Français", "FR"),
        new LanguageOption("pl-PL", "Polski", "PL"),
        new LanguageOption("pt-BR", "Português", "BR"),
        new LanguageOption("th-TH", "ไทย", "TH"),
        new LanguageOption("cn-CN", "简体中文", "CN"),
        new LanguageOption("ru-RU", "Русский", "RU")
    ];
    /// <summary>
    /// Set writes the chosen code here as a JSON string, and Initialize and RefreshPreference read
    /// it back.
    /// </summary>
    static readonly string preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEVEX", "Launcher", "language.json");
    static Dictionary<string, string> strings = [];
    /// <summary>
    /// Sorted longest key first, so a longer, more specific template is tried before a shorter one
    /// that could also match.
    /// </summary>
    static (Regex, string, string)[] patterns = [];
    /// <summary>
    /// Shared by Attach, the Key property and Set; Set walks a snapshot so watches added or removed
    /// during a refresh do not break the loop.
    /// </summary>
    static readonly List<Watch> watches = [];

    public static string Code { get; private set; } = "en-US";
    public static event Action? Changed;

    public static bool Valid(string code) => Languages.Any(l => l.Code == code);
    public static Dictionary<string, string> Read(string code, string? directory = null)
    {
        // Each code in Languages needs a matching embedded resource named Lang.<code>.json.
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"Lanvevex.Lang.{code}.json")!;
        var read = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        try
        {
            // Override entries are accepted only if non-blank and carrying the same placeholders
            // as the key, so "Unable to sign in: {0}" may become "Error: {0}" but not "Error".
            // Read or parse failures keep the embedded table.
            var file = Path.Combine(directory ?? Path.Combine(AppContext.BaseDirectory, "lang"), code + ".json");
            if (File.Exists(file))
                foreach (var item in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? [])
                    if (!string.IsNullOrWhiteSpace(item.Value) && Placeholders(item.Key).SequenceEqual(Placeholders(item.Value))) read[item.Key] = item.Value;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        return read;
    }
    /// <summary>
    /// Sorted, so a translation may reorder placeholders and still pass the comparison.
    /// </summary>
    static string[] Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order().ToArray();
    /// <summary>
    /// A valid saved code wins, then an exact case-insensitive match, then the primary subtag:
    /// "es-MX" gives "es-AR", "zh-TW" gives "cn-CN", and "de-DE" falls back to "en-US".
    /// </summary>
    public static string InitialLanguage(string? saved, string windowsLanguage)
    {
        if (Valid(saved ?? "")) return saved!;
        var exact = Languages.FirstOrDefault(l => string.Equals(l.Code, windowsLanguage, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact.Code;
        return windowsLanguage.Split('-')[0].ToLowerInvariant() switch { "en" => "en-US", "es" => "es-AR", "fr" => "fr-FR", "pl" => "pl-PL", "pt" => "pt-BR", "th" => "th-TH", "zh" or "cn" => "cn-CN", "ru" => "ru-RU", _ => "en-US" };
    }
    public static void Initialize()
    {
        string? saved = null;
        try { saved = JsonSerializer.Deserialize<string>(File.ReadAllText(preference)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        var windows = CultureInfo.CurrentUICulture.Name;
        // If the Windows language ID is not a known culture, the current UI culture name is kept.
        try { windows = CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).Name; } catch (CultureNotFoundException) { }
        // persist is false, so startup never rewrites the preference file.
        Set(InitialLanguage(saved, windows), false);
    }
    [DllImport("kernel32.dll")] static extern ushort GetUserDefaultUILanguage();

    public static void RefreshPreference()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<string>(File.ReadAllText(preference));
            // Switches only when the file holds a supported code different from the current one;
            // read failures leave the language unchanged.
            if (Valid(saved ?? "") && saved != Code) Set(saved!, false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
    }

    public static void Set(string code, bool persist = true)
    {
        if (!Valid(code)) throw new ArgumentException("Unsupported launcher language.");
        // The preference is saved before the switch, so an invalid code never reaches the file.
        if (persist) SafeFiles.AtomicJson(preference, code);
        Code = code;
        strings = Read(code);
        // Only keys containing "{0}" become templates; a key with only "{1}" is matched exactly.
        patterns = [.. strings.Where(p => p.Key.Contains("{0}")).OrderByDescending(p => p.Key.Length).Select(p =>
        {
            var pattern = Regex.Escape(p.Key);
            // Escape turns "{0}" into "\{0}", which becomes a lazy named group, so "Unable to sign
            // in: {0}" becomes ^Unable\ to\ sign\ in:\ (?<p0>.*?)$.
            pattern = Regex.Replace(pattern, @"\\\{(\d+)\}", _ => "(?<p" + _.Groups[1].Value + ">.*?)");
            return (new Regex("^" + pattern + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(30)), p.Key, p.Value);
        })];
        // "cn-CN" is mapped to "zh-CN" when setting the .NET culture.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(code == "cn-CN" ? "zh-CN" : code);
        foreach (var watch in watches.ToArray()) watch.Refresh();
        Changed?.Invoke();
    }
    public static string T(string text)
    {
        // Empty text and text over 16384 characters pass through, and a regex timeout returns the
        // input untranslated.
        if (string.IsNullOrEmpty(text) || text.Length > 16384) return text ?? "";
        try { return Translate(text); } catch (RegexMatchTimeoutException) { return text; }
    }
    internal static string Translate(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (strings.TryGetValue(text, out var exact)) return exact;
        // These sentences may be appended to other messages, so the head and the suffix are
        // translated separately.
        foreach (var suffix in new[] { " No repair was applied. Open the verification report for details.", " Previous session could not be revoked; it will expire automatically." })
            if (text.EndsWith(suffix, StringComparison.Ordinal) && text.Length > suffix.Length)
                return T(text[..^suffix.Length]) + T(suffix);
        foreach (var (regex, key, translated) in patterns)
        {
            var match = regex.Match(text);
            if (!match.Success) continue;
            // For the listed keys, the captured argument is itself translated; the length check
            // stops recursion when the group spans the whole text. "CPW repair: Download failed"
            // fills the translated template with T("Download failed"). Other arguments are
            // inserted verbatim.
            return Regex.Replace(translated, @"\{(\d+)\}", p => key is "CPW repair: {0}" or "CPW integrity: {0}" or "Unable to sign in: {0}" or "Launcher update unavailable: {0}" or "Launcher recovery needs attention: {0}" && match.Groups["p" + p.Groups[1].Value].Value.Length < text.Length ? T(match.Groups["p" + p.Groups[1].Value].Value) : match.Groups["p" + p.Groups[1].Value].Value);
        }
        // Keep dynamic progress output to two independently translated label segments.
        var progress = Regex.Match(text, @"^(.*?%\s*[·?]\s*)(.*?)( \(calculating total\))?$", RegexOptions.Singleline | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(30));
        // "45% · Downloading (calculating total)" becomes "45% · " + T("Downloading") + T("
        // (calculating total)").
        if (progress.Success) return progress.Groups[1].Value + T(progress.Groups[2].Value) + (progress.Groups[3].Success ? T(" (calculating total)") : "");
        return text;
    }
    /// <summary>
    /// Watches window titles, TextBlocks not named Code or GameName, string button content, string
    /// tab and menu headers, and every element's tooltip, then recurses through the logical tree.
    /// </summary>
    public static void Attach(FrameworkElement root)
    {
        var owned = new List<Watch>();
        void Add(DependencyObject item, DependencyProperty property) { var watch = new Watch(item, property); owned.Add(watch); watches.Add(watch); }
        void Walk(DependencyObject node)
        {
            if (node is Window window) Add(window, Window.TitleProperty);
            if (node is TextBlock block && block.Name is not ("Code" or "GameName")) Add(block, TextBlock.TextProperty);
            if (node is ButtonBase button && button.Content is string) Add(button, System.Windows.Controls.ContentControl.ContentProperty);
            if (node is System.Windows.Controls.TabItem tab && tab.Header is string) Add(tab, System.Windows.Controls.HeaderedContentControl.HeaderProperty);
            if (node is System.Windows.Controls.MenuItem menu && menu.Header is string) Add(menu, System.Windows.Controls.HeaderedItemsControl.HeaderProperty);
            if (node is FrameworkElement element) Add(element, FrameworkElement.ToolTipProperty);
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
                Walk(child);
        }
        Walk(root);
        // All watches created by this call are disposed and unregistered together.
        if (root is Window owner) owner.Closed += (_, _) => { foreach (var watch in owned) { watch.Dispose(); watches.Remove(watch); } };
        else root.Unloaded += (_, _) => { foreach (var watch in owned) { watch.Dispose(); watches.Remove(watch); } owned.Clear(); };
    }
    /// <summary>
    /// Works only on a TextBlock. The text is reset to the key on each load, so the new Watch
    /// records the key as its original; Start's null check prevents a second watch.
    /// </summary>
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached("Key", typeof(string), typeof(L), new PropertyMetadata(null, (d, e) =>
    {
        if (d is not TextBlock label || e.NewValue is not string key) return;
        label.Text = key;
        Watch? watch = null;
        void Start() { if (watch != null) return; label.Text = key; watch = new Watch(label, TextBlock.TextProperty); watches.Add(watch); }
        label.Loaded += (_, _) => Start();
        label.Unloaded += (_, _) => { if (watch == null) return; watch.Dispose(); watches.Remove(watch); watch = null; };
        if (label.IsLoaded) Start();
    }));
    public static string GetKey(DependencyObject target) => (string)target.GetValue(KeyProperty);
    public static void SetKey(DependencyObject target, string? value) => target.SetValue(KeyProperty, value);

    /// <summary>
    /// Keeps the untranslated text in original and the last written translation in rendered, so
    /// later language switches translate from the source rather than from a translation.
    /// </summary>
    sealed class Watch : IDisposable
    {
        readonly DependencyObject target;
        readonly DependencyProperty property;
        readonly System.ComponentModel.DependencyPropertyDescriptor? descriptor;
        bool setting;
        string original = "", rendered = "";
        public Watch(DependencyObject target, DependencyProperty property)
        {
            this.target = target; this.property = property;
            descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(property, target.GetType());
            descriptor?.AddValueChanged(target, Changed);
            Changed(null, EventArgs.Empty);
        }
        void Changed(object? sender, EventArgs e)
        {
            // The setting flag ignores the watch's own writes, and non-string values are left
            // alone.
            if (setting || target.GetValue(property) is not string value) return;
            // Text appended after a rendered value is carried onto the original: original "Log"
            // rendered "Journal", then value "Journal\nx" gives original "Log\nx".
            original = rendered.Length > 0 && value.StartsWith(rendered, StringComparison.Ordinal) ? original + value[rendered.Length..] : value;
            // A value equal to exactly one translation is mapped back to its key; an ambiguous
            // value stays as is.
            if (!strings.ContainsKey(original)) { var keys = strings.Where(p => p.Value == original).Select(p => p.Key).Take(2).ToArray(); if (keys.Length == 1) original = keys[0]; }
            Refresh();
        }
        public void Refresh()
        {
            setting = true;
            // SetCurrentValue changes the shown value without replacing any binding, and only when
            // the property still holds a string.
            try { rendered = T(original); if (target.GetValue(property) is string) target.SetCurrentValue(property, rendered); }
            finally { setting = false; }
        }
        public void Dispose() => descriptor?.RemoveValueChanged(target, Changed);
    }
}

public static class GameLanguages
{
    /// <summary>
    /// Unknown game ids get an empty list.
    /// </summary>
    public static LanguageOption[] For(GameProfile game) => game.Id switch { "seiya-reborn" => L.Languages.Where(l => l.Code != "ru-RU").ToArray(), "jd-reborn" => L.Languages.Where(l => l.Code is "en-US" or "cn-CN" or "ru-RU").ToArray(), _ => [] };
    /// <summary>
    /// Falls back to the game's first language, or null when the game offers none.
    /// </summary>
    public static string? Resolve(GameProfile game, string saved) => For(game).Any(l => l.Code == saved) ? saved : For(game).FirstOrDefault()?.Code;
}
