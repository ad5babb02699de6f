/*
 * Edits numeric values in a game's SystemSettings.ini and leaves every other byte as it was. The
 * constructor decodes the file using its byte-order mark and records each numeric value in the
 * Video, Audio and Game sections with its character offset. Callers change Value directly, through
 * Enabled, or with ApplyPreset. Save then splices the changed values back into the original text
 * and replaces the file, keeping a backup. ExpectedPath, Locate and Ensure find the file, and
 * Ensure creates it from an embedded default when it is missing.
 */
using System.IO;
using System.Globalization;
using System.Text;

namespace Lanvevex;

/// <summary>
/// Start and Length locate the value inside the decoded text. Original keeps the value as read, so
/// Save can skip entries that were not changed.
/// </summary>
public sealed class ClientSetting{public string Section{get;init;}="";public string Key{get;init;}="";public string Value{get;set;}="";internal string Original="";internal int Start,Length;
/// <summary>
/// An entry is a toggle only if its key is in the list and its current value is exactly 0 or 1. For
/// example, Shadow=2 is not shown as a toggle.
/// </summary>
public bool IsToggle{get{bool result=ToggleKeys.Contains(Key);if(result)result=Value is "0"or"1";return result;}}
public bool Enabled{get=>Value=="1";set=>Value=value?"1":"0";}
public string Description{get=>Key switch{"RenderWid"=>"Resolution width (pixels)","RenderHei"=>"Resolution height (pixels)","FullScreen"=>"Fullscreen: 1; windowed: 0","VerticalSync"=>"Vertical sync: 1 on, 0 off","SFX"or"Sound"=>"Sound volume (0–100)","MUSIC"or"Music"=>"Music volume (0–100)",_=>Key};}private static readonly HashSet<string>ToggleKeys=new(StringComparer.OrdinalIgnoreCase){"FullScreen","WideScreen","VerticalSync","Shadow","SimpleShadow","ShadowMap","SimpleTerrain","FullGlow","SpaceWarp","SunFlare","AdvancedWaterUD","LockCamera","CloseShake","CloseWeaponBloom1","NewArmorGfx","SkipMovie","SkipMovieNew","GfxMultiThread","GfxMultiThreadNew","bPlayerNumLimit","CloseGFX_HIGHLEVEL","CloseOthersGfx","EnableTotal","EnableMusic","EnableSound","EnableEnvSound","EnableAniSound","Bloom","Dof","AA","UnderWater","ModelShadow","Silhouette","CancelBlackScreen","TerrainHdr","RadarDetect","NewsTips","SkipAnimation","BanOthersHeal","FieldDepth","MotionBlur","AntiAlias","FontOptimize","PlantPhys","EnvShadow","AdvMaterial","EnableDNTrans","CompatibleMode","ShowInventoryEvtra1","ShowInventoryEvtra2","EquipServUseUnbind","MinimalMode","LowTexQuality"};}

public sealed class ClientSystemSettings
{
    /// <summary>
    /// The raw bytes are kept so Save can detect outside edits and copy the byte-order mark back
    /// unchanged.
    /// </summary>
    readonly byte[] original;
    readonly Encoding encoding;
    /// <summary>
    /// Number of byte-order-mark bytes skipped, 0 when the file has none.
    /// </summary>
    readonly int bom;
    /// <summary>
    /// Decoded text without the byte-order mark; the entries' Start offsets index into it.
    /// </summary>
    readonly string text;
    public string Path{get;}
    public List<ClientSetting> Entries{get;}=new();
    /// <summary>
    /// Only entries already present in the Video section change; keys missing from the file are not
    /// added.
    /// </summary>
    public void ApplyPreset(string game,int level)
    {
        if(level<0||level>2)throw new ArgumentOutOfRangeException(nameof(level));
        var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // For other games, level 0 turns every listed effect off and level 2 turns them all on.
        // Level 1 keeps only Shadow, ModelShadow and ShadowMap on.
        if(game is"jd-reborn"or"jd-classic")
        {
            // Example: level 1 sets each detail value to 2, and level 2 sets them to 4.
            foreach(var k in new[]{"TreeDetail","GrassDetail","CloudDetail"})values[k]=(level*2).ToString();
            values["Shadow"]=level==0?"0":"1";values["SunFlare"]=values["AdvancedWaterUD"]=level==2?"1":"0";values["VerticalSync"]=game=="jd-classic"?"1":"0";values["MipMapBias"]="1";
        }else foreach(var k in new[]{"Shadow","ModelShadow","ShadowMap","Bloom","FullGlow","SunFlare","FieldDepth","MotionBlur","AntiAlias","AA","EnvShadow","AdvMaterial"})values[k]=level==0?"0":level==2?"1":k is"Shadow"or"ModelShadow"or"ShadowMap"?"1":"0";
        foreach(var e in Entries)if(e.Section=="Video"&&values.TryGetValue(e.Key,out var value))e.Value=value;
    }
    /// <summary>
    /// Seiya adds the element/ prefix only when the resource directory is under element/. Swordsman
    /// drops it for a legacy layout. Any other id throws.
    /// </summary>
    public static string ExpectedPath(GameProfile game,string root)
    {
        var directory=GameCatalog.ResourceDirectory(game,root);
        var relative=game.Id switch
        {
            "jd-reborn" or "jd-classic" => "element/userdata/SystemSettings.ini",
            "seiya-reborn" => (directory.StartsWith("element/")? "element/":"")+"roleSettings/SystemSettings.ini",
            "swordsman-reborn" => (GameCatalog.LegacySwordsman(game,root)?"":"element/")+"userdata/SystemSettings.ini",
            _ => throw new IOException("Unsupported game settings.")
        };
        return SafeFiles.Under(root,relative);
    }
    /// <summary>
    /// Returns null when the file is absent. An unsupported game still throws from ExpectedPath.
    /// </summary>
    public static string? Locate(GameProfile game,string root)=>ExpectedPath(game,root) is{}path&&File.Exists(path)?path:null;
    /// <summary>
    /// Copies the embedded default named after the game id into a temporary file beside the target,
    /// then moves it into place.
    /// </summary>
    public static string Ensure(GameProfile game,string root)
    {
        var path=ExpectedPath(game,root);
        if(File.Exists(path))return path;
        using var source=typeof(ClientSystemSettings).Assembly.GetManifestResourceStream("Lanvevex.Defaults."+game.Id+".ini")??throw new IOException("Missing default game settings.");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var temporary=path+".lanvevex-"+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var destination=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                // Flush(true) forces the copy to disk before the move makes it visible.
                source.CopyTo(destination);destination.Flush(true);
            }
            // File.Move does not overwrite here. The exception is swallowed only when the target
            // now exists, and that existing file is kept.
            try{File.Move(temporary,path);}catch(IOException)when(File.Exists(path))
            {
                // Another settings window created the identical default first.
            }
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
        return path;
    }
    public ClientSystemSettings(string path)
    {
        Path=path;original=File.ReadAllBytes(path);
        // The size cap of 1 MiB is checked after reading, before any decoding.
        if(original.Length>1024*1024)throw new IOException("Settings file is unexpectedly large.");
        // UTF-8 is decoded strictly, so invalid bytes throw. Without a byte-order mark, Latin1
        // maps each byte to one character, so bytes pass through decoding and re-encoding
        // unchanged.
        if(original.AsSpan().StartsWith(new byte[]{0xFF,0xFE}))(encoding,bom)=(Encoding.Unicode,2);
        else if(original.AsSpan().StartsWith(new byte[]{0xFE,0xFF}))(encoding,bom)=(Encoding.BigEndianUnicode,2);
        else if(original.AsSpan().StartsWith(new byte[]{0xEF,0xBB,0xBF}))(encoding,bom)=(new UTF8Encoding(false,true),3);
        else encoding=Encoding.Latin1;
        text=encoding.GetString(original,bom,original.Length-bom);
        string section="";int offset=0;
        // Splitting on '\n' keeps any '\r' at the end of a line, and Trim removes it. Adding each
        // line's length plus one keeps offset equal to the line's start index in text.
        foreach(var line in text.Split('\n'))
        {
            var trimmed=line.Trim();
            // Sections other than Video, Audio and Game are skipped entirely.
            if(trimmed.StartsWith('[')&&trimmed.EndsWith(']'))section=trimmed[1..^1];
            else if(section is "Video" or "Audio" or "Game")
            {
                int equals=line.IndexOf('=');
                // The check equals>0 requires a key before '='. Lines starting with ';' or '#' are
                // comments.
                if(equals>0&&!trimmed.StartsWith(';')&&!trimmed.StartsWith('#'))
                {
                    // The value starts after whitespace following '=' and ends at whitespace, ';'
                    // or '#'. For example, "RenderWid = 1920 ; w" gives 1920, with Length 4.
                    int valueStart=equals+1;
                    while(valueStart<line.Length&&char.IsWhiteSpace(line[valueStart]))valueStart++;
                    int valueEnd=valueStart;
                    while(valueEnd<line.Length&&!char.IsWhiteSpace(line[valueEnd])&&line[valueEnd]!=';'&&line[valueEnd]!='#')valueEnd++;
                    string value=line[valueStart..valueEnd];
                    // Only finite numbers become entries. Text values are never exposed, and Save
                    // never rewrites them.
                    if(double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out var label)&&double.IsFinite(label))
                        Entries.Add(new(){Section=section,Key=line[..equals].Trim(),Value=value,Original=value,Start=offset+valueStart,Length=valueEnd-valueStart});
                }
            }
            // The +1 accounts for the '\n' that Split removed.
            offset+=line.Length+1;
        }
    }
    public void Save()
    {
        var output=new StringBuilder(text);
        // Splicing from the highest offset down keeps earlier Start offsets valid when a new value
        // has a different length.
        foreach(var entry in Entries.OrderByDescending(e=>e.Start))
        {
            // Unchanged entries skip validation, so an out-of-range value already in the file is
            // kept.
            if(entry.Value==entry.Original)continue;
            var value=entry.Value?.Trim()??"";
            // The trimmed text is written as typed; only its parsed value is validated.
            if(!double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out var normalized)||!double.IsFinite(normalized))throw new IOException("Enter a numeric value for "+entry.Key);
            if(entry.Key is "RenderWid"or"RenderHei"&&(normalized<320||normalized>16384||normalized!=Math.Truncate(normalized)))throw new IOException("Resolution must be a whole number between 320 and 16384.");
            if(entry.Key is "FullScreen"or"VerticalSync"&&normalized is not 0 and not 1)throw new IOException(entry.Key+" must be 0 or 1.");
            if(entry.Section=="Audio"&&(normalized<0||normalized>100))throw new IOException("Audio values must be between 0 and 100.");
            output.Remove(entry.Start,entry.Length).Insert(entry.Start,value);
        }
        // The file on disk must still match the bytes read at construction; otherwise nothing is
        // written.
        if(!File.ReadAllBytes(Path).SequenceEqual(original))throw new IOException("Settings changed outside the launcher. Close and reopen this editor.");
        var temporary=Path+".lanvevex-"+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            // The original byte-order-mark bytes are written first, then the text re-encoded with
            // the same encoding. File.Replace swaps the file in and overwrites the previous
            // backup.
            File.WriteAllBytes(temporary,original.Take(bom).Concat(encoding.GetBytes(output.ToString())).ToArray());
            // The previous file is kept as .lanvevex-backup, replaced on every save.
            File.Replace(temporary,Path,Path+".lanvevex-backup",true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
}
