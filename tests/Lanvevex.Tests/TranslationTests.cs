using System.Text.Json;
using System.Text.RegularExpressions;
using Lanvevex;
using Xunit;

/// <summary>
/// The launcher's embedded language files against its sources, read as data: L itself holds WPF
/// statics and cannot load here.
/// </summary>
public class TranslationTests
{
    static string[] Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order().ToArray();

    [Fact]
    public void EveryLanguageTranslatesEachLiteralPassedToLWithTheKeysPlaceholders()
    {
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repository.FullName, "002_Lanvevex", "src"))) repository = repository.Parent!;
        var literals = Directory.EnumerateFiles(Path.Combine(repository.FullName, "002_Lanvevex", "src"), "*.cs")
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bL\.T\(\s*""((?:[^""\\]|\\.)*)""").Select(m => Regex.Unescape(m.Groups[1].Value)))
            .ToHashSet();
        // If the regex matched nothing, every language would pass.
        Assert.Contains("Hello, {0}", literals);

        foreach (string code in new[] { "es-AR", "fr-FR", "pl-PL", "pt-BR", "th-TH", "cn-CN", "ru-RU" })
        {
            using var stream = typeof(CpwService).Assembly.GetManifestResourceStream($"Lanvevex.Lang.{code}.json")!;
            var strings = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
            Assert.Empty(literals.Where(t => !strings.ContainsKey(t)).Select(t => code + " lacks: " + t));
            // Placeholders are compared as sorted lists, so "{1} {0}" matches "{0} {1}", but a
            // dropped or added placeholder does not.
            Assert.Empty(strings.Where(p => string.IsNullOrWhiteSpace(p.Value) || !Placeholders(p.Key).SequenceEqual(Placeholders(p.Value))).Select(p => code + " differs: " + p.Key));
        }
    }
}
