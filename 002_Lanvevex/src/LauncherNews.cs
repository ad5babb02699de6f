/*
 * Turns a news page's HTML into at most four PlatformNews entries. Regexes locate the header
 * markup, and each header and body is then reduced to plain text.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Lanvevex;

public static class LauncherNews
{
    /// <summary>
    /// Every pattern runs case-insensitively, with '.' matching newlines and a one-second timeout,
    /// after which Regex throws RegexMatchTimeoutException.
    /// </summary>
    private static MatchCollection Matches(string text, string pattern) =>
        Regex.Matches(text, pattern,
            RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(1));

    private static string Replace(string text, string pattern, string replacement) =>
        Regex.Replace(text, pattern, replacement,
            RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(1));

    private static string Plain(string html)
    {
        html = Replace(html, "<(script|style)\\b[^>]*>.*?</\\1>", "");
        html = Replace(html, "<br\\s*/?>|</(?:p|div|li|h[1-6])\\s*>", "\n");
        // Decoding comes after tag stripping, so an encoded "&lt;" in the text is never taken for
        // a tag.
        html = WebUtility.HtmlDecode(Replace(html, "<[^>]*>", ""));
        html = Replace(html, "[\\t ]+", " ");
        // Runs of blank lines shrink to a single empty line before trimming.
        return Replace(html, "\\n\\s*\\n+", "\n\n").Trim();
    }

    public static PlatformNews[] Parse(string html, string url)
    {
        var headers = Matches(html, "<b\\s+class=[\"']news_titty[\"'][^>]*>(.*?)</b>\\s*<span[^>]*>(.*?)</span>");
        return [.. headers.Cast<Match>().Take(4).Select((m, i) =>
        {
            // A body runs from the end of its header to the start of the next header, even past
            // the fourth entry, or else to the end of the page.
            var end = i + 1 < headers.Count ? headers[i + 1].Index : html.Length;
            var body = html.Substring(m.Index + m.Length, end - m.Index - m.Length);
            return new PlatformNews(Plain(m.Groups[2].Value), Plain(m.Groups[1].Value), url, Plain(body));
        })];
    }
}
