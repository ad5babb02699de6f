using System.Text;
using System.Text.RegularExpressions;

namespace Lanvevex;

public static class JdItemAttributeCatalog {
    /// <summary>
    /// Falls back to the en-US resource when the text does not yield exactly 44 names.
    /// </summary>
    private static string[] ReadNames(string text) {
        string[] list=Parse(text);
        return list.Length==44?list:Parse(JdAssistantCatalogResources.Read("item_desc.txt",Encoding.Unicode,"en-US"));
    }

    private static string[] names=ReadNames(JdAssistantCatalogResources.Read("item_desc.txt",Encoding.Unicode,null));

    /// <summary>
    /// Needs more than 1180 quoted entries and returns entries 1137 through 1180 with colour codes
    /// removed. Shorter text yields an empty array.
    /// </summary>
    public static string[] Parse(string text) {
        string[] items=Regex.Matches(text,@"(?m)^\s*""([^""\r\n]*)""").Select(m=>m.Groups[1].Value).ToArray();
        return items.Length<=1180?[]
            :items.Skip(1137).Take(44).Select(s=>Regex.Replace(s,@"\^[0-9a-fA-F]{6}","").Trim()).ToArray();
    }
    public static string Name(int id) => id>=0&&id<names.Length&&names[id].Length>0 ? L.T(names[id]) : string.Format(L.T("Attribute #{0}"),id);
    public static async Task Load(string executable) {
        string text=await JdAssistantCatalogResources.ReadClient(executable,"item_desc.txt");
        JdStarPropertyCatalog.Update(text);
        JdSoulstoneDescription.Update(text);
        // A client file that does not yield 44 names leaves the current names in place.
        string[] values=Parse(text); if(values.Length==44)names=values;
    }
}
