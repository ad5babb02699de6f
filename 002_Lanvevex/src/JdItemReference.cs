using System.Text.Json;

namespace Lanvevex;

/// <summary>
/// Encodes semantic inventory references and resolves fresh runtime items.
/// </summary>
public static class JdItemReference {
    public const int MaxLength = 8192;

    public sealed record Properties(string Family, SortedDictionary<string, int[]> Values);

    /// <summary>
    /// For example, template 123 gives "item2:123:" followed by JSON such as
    /// {"Family":"Equipment","Values":{...}}. The sorted keys make the same fields encode to the
    /// same text on every read.
    /// </summary>
    public static string Encode(
        string family, int template,
        SortedDictionary<string, int[]> properties)
        => $"item2:{template}:" + JsonSerializer.Serialize(new Properties(family, properties));

    /// <summary>
    /// Returns the positive template id from "item2:T:..." keys, or from the fourth part of
    /// four-part "inv1" or "card1" keys; anything else gives 0.
    /// </summary>
    public static int Template(string key) {
        string[] semantic = key.Split(':', 3);
        if (semantic.Length==3 && semantic[0]=="item2" && int.TryParse(semantic[1],out int semanticTemplate) && semanticTemplate>0)return semanticTemplate;
        string[] module = key.Split(':');
        if (module.Length==4 && module[0] is "inv1" or "card1" && int.TryParse(module[3],out int moduleTemplate) && moduleTemplate>0)return moduleTemplate;
        return 0;
    }
    /// <summary>
    /// Accepts only item2 keys of at most 8192 characters whose JSON names a known family and holds
    /// 1 to 100 arrays. Each array needs a 1 to 64 character name and at most 256 entries.
    /// </summary>
    public static bool Valid(string key) {
        if (!key.StartsWith("item2:", StringComparison.Ordinal)
            || key.Length > MaxLength || Template(key) == 0)
            return false;
        try {
            Properties? value=JsonSerializer.Deserialize<Properties>(key.Split(':',3)[2]);
            return value!=null && value.Family is "Equipment" or "Esper"
                or "Soulstone" or "TransformGem" or "Card" or "Star"
                && value.Values is { Count: > 0 and <= 100 } values
                && values.All(x => x.Key.Length is > 0 and <= 64
                    && x.Value!=null && x.Value.Length <= 256);
        } catch (JsonException) { return false; }
    }

    /// <summary>
    /// Returns the item only when exactly one reference matches. No match or an ambiguous match
    /// gives null. Legacy inv1 keys are migrated first.
    /// </summary>
    public static JdInventoryItem? Resolve(
        string key,
        IReadOnlyList<JdInventoryItem> items) {
        key = Migrate(key, items);
        var matches = (key.StartsWith("item2:", StringComparison.Ordinal)
            ? items.Where(x => x.Reference == key)
            : [])
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    public static string Migrate(
        string key,
        IReadOnlyList<JdInventoryItem> items) {
        // An inv1 key is replaced only when exactly one item has its template and that item has a
        // reference; otherwise the key is returned unchanged.
        if (!key.StartsWith("inv1:", StringComparison.Ordinal)) return key;
        var ids = items.Where(x => x.TemplateId == Template(key)).Take(2).ToArray();
        return ids.Length == 1 && ids[0].Reference.Length > 0
            ? ids[0].Reference : key;
    }

    private sealed class FieldReader {
        public SortedDictionary<string,int[]> fields=new(StringComparer.Ordinal);
        public byte[] data=[];
        /// <summary>
        /// Offsets past the data throw ArgumentException, which TryRead turns into a false result.
        /// </summary>
        public void Ints(string name,int offset,int count=1)=>fields[name]=Enumerable.Range(0,count).Select(i=>BitConverter.ToInt32(data,offset+i*4)).ToArray();
        public void Short(string name,int offset)=>fields[name]=[BitConverter.ToInt16(data,offset)];
        public void Bytes(string name,int offset,int count=1)=>fields[name]=data.AsSpan(offset,count).ToArray().Select(x=>(int)x).ToArray();
        /// <summary>
        /// Reads a 32-byte header at item+offset, with the pointer at 0 and the count at 24, then
        /// reads count ints. Counts outside 0..256 throw, and a count of zero reads no array.
        /// </summary>
        public void Values(string name,int offset,ref Context context) {
            byte[] header=context.Step(context.item+offset,32);
            long pointer=BitConverter.ToInt64(header);
            long count=BitConverter.ToInt64(header,24);
            if(count<0||count>256)throw new InvalidDataException();
            byte[] values=count==0?[]:context.Step(pointer,(int)count*4);
            fields[name]=Enumerable.Range(0,(int)count).Select(i=>BitConverter.ToInt32(values,i*4)).ToArray();
        }
    }

    private struct Context {
        public required IJdMemory memory;
        public required List<(long Address,byte[] Data)> checks;
        public required long item;

        /// <summary>
        /// Every successful read is recorded in checks so TryRead can compare it again before
        /// encoding. Sizes above 4096 throw.
        /// </summary>
        public byte[] Step(long address,int size) {
            if(address<0x10000||address>0x7fffffff0000-size||size<0||size>4096)throw new InvalidDataException();
            byte[] data=new byte[size];
            if(!memory.Read(address,data))throw new InvalidDataException();
            checks.Add((address,data));
            return data;
        }
    }

    /// <summary>
    /// Each memory range is rechecked immediately before constructing a reference.
    /// </summary>
    public static bool TryRead(IJdMemory memory,long item,long type,int template,out string reference) {
        reference="";
        Context context=new(){memory=memory,item=item,checks=[]};
        try{
            var reader=new FieldReader{fields=new(StringComparer.Ordinal)};
            string family;
            // Type values are offsets from the image base.
            if(type==0x10a1a28){
                family="Equipment";
                reader.data=context.Step(item+0x98,474);reader.Ints("RefineStone",0);reader.Short("RefineLevel",4);reader.Ints("ImbueStone",6);reader.Short("ImbueLevel",10);reader.Ints("HiddenAddons",12,2);reader.Ints("MaxSpiritPower",56);reader.Ints("SoulUsedSpirit",60);reader.Ints("Soul",64,5);reader.Ints("SoulRuneWord",84);reader.Bytes("GemShapes",88,3);reader.Ints("Gems",91,3);reader.Ints("Color",103);reader.Ints("OpenHoles",115);reader.Ints("HiddenAddon3",119);
                // The three astrology blocks are 73 bytes apart. For example, block 2 starts at
                // 127 + 146 = 273, with its properties at 289.
                for(int i=0;i<3;++i){int o=127+i*73;reader.Ints("Astrology"+i,o,2);reader.Ints("AstrologyProperties"+i,o+16,12);}
                reader.Ints("Shape",346,2);reader.Short("RandomPropertyCount",354);for(int i=0;i<6;++i){reader.Short("RandomPropertyId"+i,356+i*6);reader.Ints("RandomPropertyValueBits"+i,358+i*6);}reader.Short("Identified",392);reader.Short("RandomPropertyLevel",394);reader.Ints("BeforeUpgradeId",396);reader.Ints("SpiritStones",406,3);reader.Bytes("MysticProperties",418,6);
            } else if(type==0x10a48d0){
                family="Esper";reader.data=context.Step(item+0x2b8,92);reader.Ints("Level",28);reader.Ints("Quality",36);reader.Ints("Stats",40,13);reader.Values("Addons",0x314,ref context);reader.Values("Inner",0x334,ref context);reader.Values("InnerVisible",0x354,ref context);reader.Values("InnerExtra1",0x374,ref context);reader.Values("InnerExtra2",0x394,ref context);reader.Values("InnerExtra3",0x3b4,ref context);
            } else if(type==0x10a2a18){
                family="Soulstone";reader.data=context.Step(item+0x2b8,349);reader.Ints("Level",4);reader.Ints("QualityRank",8);reader.Ints("Holes",12);for(int i=0;i<8;++i)reader.Ints("Property"+i,21+16*i,4);reader.Ints("Stones",277,5);reader.Bytes("CultivationStats",298,8);
            } else if(type==0x10a4a90){
                family="TransformGem";reader.data=context.Step(item+0x2b8,128);reader.Ints("Level",24);reader.Ints("ExperienceLevel",28);reader.Ints("MaxDuration",36);reader.Ints("Quality",40);reader.Ints("Stats",56,13);reader.Values("Addons",0x338,ref context);
            } else if(type==0x10a27d8){
                family="Card";reader.data=context.Step(item+0xa0,84);reader.Ints("Level",0);reader.Ints("RefineLevel",4);reader.Bytes("Ultimate",8);reader.Ints("UltimateLevel",9);for(int i=0;i<3;++i){int o=24+20*i;reader.Ints("Equipment"+i,o,3);reader.Bytes("EquipmentUltimate"+i,o+16);reader.Short("EquipmentUltimateLevel"+i,o+17);}
            } else return false;
            // Every recorded range is re-read. A single changed byte means the item changed
            // mid-read, and no reference is produced.
            foreach(var pair in context.checks){byte[] observed=new byte[pair.Data.Length];
                if(!context.memory.Read(pair.Address,observed)||!pair.Data.AsSpan().SequenceEqual(observed))return false;}
            string text=Encode(family,template,reader.fields);
            if(text.Length>MaxLength)return false;
            reference=text;return true;
        } catch(Exception ex) when(ex is InvalidDataException or ArgumentException or OverflowException){return false;}
    }
}
