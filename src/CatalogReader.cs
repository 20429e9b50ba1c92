/*
 * Reads a list of plugin files in load order and builds a wardrobe catalog of armor and head-part
 * items, along with their preview models, race links and problems found. Records walks the binary
 * group tree, skipping group labels not in Types and inflating compressed records. Fields splits
 * each record into typed fields. Build resolves form ids to "plugin|id" keys through each file's
 * master list, so a later file's record overwrites or deletes an earlier one with the same key.
 * Once all files are read, a second pass links hair races and model parts, and a third pass
 * rejects race inheritance cycles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using WelbeLio;

internal static class CatalogReader {
    /// <summary>
    /// Record types that are read. Group labels are also checked against this set, and a top-level
    /// group whose label is not listed is skipped as a whole.
    /// </summary>
    static readonly HashSet<string> Types=new HashSet<string>{"TES4","ARMO","ARMA","HDPT","FLST","RACE"};
    static byte[] Empty=new byte[0];

    sealed class Field {public string type; public byte[] bytes;}
    sealed class Record {public string type;public uint id,flags;public byte[] bytes;}
    sealed class Hair {public string model;public string[] extra;}

    /// <summary>
    /// Cuts the bytes at the first zero and decodes them as strict UTF-8. If the bytes are not
    /// valid UTF-8, it falls back to Windows code page 1251.
    /// </summary>
    static string Text(byte[] bytes) {
        bytes=bytes.TakeWhile(b=>b!=0).ToArray();
        try {return new UTF8Encoding(false,true).GetString(bytes);}
        catch(DecoderFallbackException) {return Encoding.GetEncoding(1251).GetString(bytes);}
    }
    /// <summary>
    /// When a field type repeats, the last copy wins. A missing field gives an empty array, so
    /// callers test Length instead of null.
    /// </summary>
    static byte[] Value(Field[] fields,string name) {var f=fields.LastOrDefault(v=>v.type==name);return f==null?Empty:f.bytes;}
    static uint UInt(byte[] bytes) {if(bytes.Length<4) throw new InvalidDataException("Неполное поле плагина."); return BitConverter.ToUInt32(bytes,0);}
    /// <summary>
    /// Adler-32 over the whole buffer. For example, the single byte {1} gives a=2 and b=2, so the
    /// result is 0x00020002.
    /// </summary>
    internal static uint Adler(byte[] bytes) {
        uint a=1,b=0;
        foreach(var c in bytes) {a=(a+c)%65521;b=(b+a)%65521;} return (b<<16)|a;
    }
    /// <summary>
    /// Each field is a 4-byte ASCII type and a 16-bit size, followed by the data. An XXXX field
    /// carries a 32-bit size that replaces the 16-bit size of the very next field, which lets that
    /// field exceed 65535 bytes.
    /// </summary>
    static IEnumerable<Field> Fields(byte[] bytes) {
        int big=-1;
        for(int i=0;i<bytes.Length;) {
            if(bytes.Length-i<6) throw new InvalidDataException("Обрезано поле записи.");
            string type=Encoding.ASCII.GetString(bytes,i,4); int size=BitConverter.ToUInt16(bytes,i+4); i+=6;
            if(type=="XXXX") {
                // Two XXXX fields in a row, or an XXXX at the end of the record with no field
                // after it, are rejected.
                if(size!=4||bytes.Length-i<4||big>=0) throw new InvalidDataException("Неверная длина расширенного поля.");
                big=checked((int)UInt(bytes.Skip(i).Take(4).ToArray())); i+=4;
                continue;
            }
            if(big>=0) {size=big; big=-1;}
            if(size<0||size>bytes.Length-i) throw new InvalidDataException("Поле выходит за границы записи.");
            yield return new Field{type=type,bytes=bytes.Skip(i).Take(size).ToArray()}; i+=size;
        }
        if(big>=0) throw new InvalidDataException("Расширенное поле без данных.");
    }
    /// <summary>
    /// Lazy iterator: the reader must stay open and unmoved until the caller finishes enumerating.
    /// Each level stops at end, and group nesting is capped at 64 so a bad file cannot recurse
    /// without limit.
    /// </summary>
    static IEnumerable<Record> Records(BinaryReader r,long end,int depth,Action cancel) {
        if(depth>64) throw new InvalidDataException("Слишком глубокие группы плагина.");
        while(r.BaseStream.Position<end) {
            if(cancel!=null) cancel();
            long start=r.BaseStream.Position;
            if(end-start<24) throw new InvalidDataException("Неполный заголовок плагина.");
            string type=Encoding.ASCII.GetString(r.ReadBytes(4)); uint size=r.ReadUInt32(),flags=r.ReadUInt32(),id=r.ReadUInt32(); r.ReadBytes(8);
            // A group's size counts its own 24-byte header, while a record's size counts only its
            // data. So a record with size 100 at offset 0 ends at 124, but a group with size 100
            // ends at 100.
            long next=start+(long)(type=="GRUP"?size:24UL+size);
            // next < Position catches a group size smaller than its own header. Sizes that would
            // overflow or reach past the parent's end are also rejected.
            if(next<=start||next>end||next<r.BaseStream.Position) throw new InvalidDataException("Группа или запись выходит за границы файла.");
            if(type=="GRUP") {
                // For groups, the flags slot holds a 4-byte label. Groups with a nonzero type are
                // always entered, and top-level groups only when their label is a wanted type.
                string label=Encoding.ASCII.GetString(BitConverter.GetBytes(flags));
                if(id!=0||Types.Contains(label)) foreach(var child in Records(r,next,depth+1,cancel)) yield return child;
            } else if(Types.Contains(type)) {
                if(size>64000000) throw new InvalidDataException("Запись слишком велика.");
                byte[] data=r.ReadBytes(checked((int)size)); if(data.Length!=size) throw new EndOfStreamException();
                if((flags&0x00040000)!=0) {
                    if(data.Length<10) throw new InvalidDataException("Повреждён сжатый блок.");
                    // A compressed block holds a 4-byte decompressed size, a 2-byte zlib header, a
                    // raw deflate stream, and a 4-byte big-endian Adler-32 of the output. That
                    // layout is why the stream spans offset 6 to length-10.
                    int raw=checked((int)UInt(data)); if(raw>64000000) throw new InvalidDataException("Распакованная запись слишком велика.");
                    var decoded=new byte[raw];
                    using(var packed=new MemoryStream(data,6,data.Length-10))
                    using(var inflate=new DeflateStream(packed,CompressionMode.Decompress)) {
                        int at=0,chunk; while(at<raw&&(chunk=inflate.Read(decoded,at,raw-at))>0) at+=chunk;
                        // The output must fill exactly raw bytes with nothing left over, and must
                        // also match the trailing checksum.
                        if(at!=raw||inflate.ReadByte()!=-1) throw new InvalidDataException("Неверный размер распакованной записи.");
                    }
                    uint expected=((uint)data[data.Length-4]<<24)|((uint)data[data.Length-3]<<16)|((uint)data[data.Length-2]<<8)|data[data.Length-1];
                    if(Adler(decoded)!=expected) throw new InvalidDataException("Неверная контрольная сумма сжатой записи.");
                    data=decoded;
                }
                yield return new Record{type=type,id=id,flags=flags,bytes=data};
            }
            // Seeking to next skips unread or unwanted data. After a group, it also puts the
            // stream back where the group ends.
            r.BaseStream.Position=next;
        }
    }
    /// <summary>
    /// The top byte indexes the master list, and the low 24 bits are the local id. With masters
    /// {"A.esm","Mod.esp"}, id 0x01000ABC gives "Mod.esp|000ABC". Id 0 means no reference and gives
    /// "".
    /// </summary>
    static string Key(uint id,string[] masters) {
        if(id==0) return "";
        int m=(int)(id>>24); if(m>=masters.Length) throw new InvalidDataException("Ссылка на отсутствующий master в плагине.");
        return masters[m]+"|"+(id&0xffffff).ToString("X6");
    }
    /// <summary>
    /// Follows HNAM links depth-first, returning the non-blank models without duplicates, ignoring
    /// case. seen stops cycles and caps the walk at 128 keys. Missing keys still get added to seen,
    /// and Build uses that to report broken links.
    /// </summary>
    static string[] HairModels(string key,Dictionary<string,Hair> hairs,HashSet<string> seen) {
        Hair h; if(!seen.Add(key)||seen.Count>128||!hairs.TryGetValue(key,out h)) return new string[0];
        return new[]{h.model}.Concat(h.extra.SelectMany(k=>HairModels(k,hairs,seen))).Where(m=>!string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public static CatalogBuild Build(string root,CatalogSource source,Action<string> progress,Action cancel) {
        var result=new CatalogBuild();
        var items=new Dictionary<string,WardrobeItem>(StringComparer.OrdinalIgnoreCase);
        var listItems=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
        var hairRaces=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        var armorAddons=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
        var addons=new Dictionary<string,PreviewPart>(StringComparer.OrdinalIgnoreCase);
        var hairs=new Dictionary<string,Hair>(StringComparer.OrdinalIgnoreCase);
        int used=0;
        foreach(var name in source.names) {
            if(cancel!=null) cancel();
            if(progress!=null) progress("Читаем моды: "+(++used)+" / "+source.names.Length+" · "+name);
            // Hashing the file before and after reading detects a file that was changed while it
            // was being parsed.
            string path=FileTransaction.Within(root,source.paths[name]); string before=Maintenance.HashFile(path); string[] masters=new string[0]; bool localized=false;
            Func<byte[],string> form=null;
            using(var file=File.OpenRead(path)) using(var r=new BinaryReader(file)) foreach(var rec in Records(r,file.Length,0,cancel)) {
                var fields=Fields(rec.bytes).ToArray();
                if(rec.type=="TES4") {
                    // The file itself is added last, so the top index byte equal to the master
                    // count points to the file's own new records.
                    masters=fields.Where(f=>f.type=="MAST").Select(f=>Text(f.bytes)).Concat(new[]{name}).ToArray();
                    foreach(var m in masters) if(!source.paths.ContainsKey(m)) throw new InvalidDataException(name+": отсутствует активная зависимость "+m);
                    localized=(rec.flags&0x80)!=0; continue;
                }
                if(masters.Length==0) throw new InvalidDataException("Плагин без TES4: "+name);
                string key=Key(rec.id,masters);
                // A record with this flag removes every entry an earlier file made under the same
                // key.
                if((rec.flags&0x00000020)!=0) {items.Remove(key);listItems.Remove(key);armorAddons.Remove(key);addons.Remove(key);hairs.Remove(key);result.races.Remove(key);continue;}
                // Created once per file after TES4. It captures the masters variable and turns a
                // 4-byte reference field into a key, or into "" when the size is wrong.
                if(form==null) form=bytes=>bytes.Length==4?Key(UInt(bytes),masters):"";
                if(rec.type=="FLST") listItems[key]=fields.Where(f=>f.type=="LNAM").Select(f=>form(f.bytes)).Where(k=>k.Length>0).ToArray();
                else if(rec.type=="ARMA") addons[key]=new PreviewPart{male=Text(Value(fields,"MOD2")),female=Text(Value(fields,"MOD3")),races=fields.Where(f=>(f.type=="RNAM"||f.type=="MODL")&&f.bytes.Length==4).Select(f=>form(f.bytes)).Where(k=>k.Length>0).ToArray()};
                else {
                    if(rec.type=="ARMO") armorAddons[key]=fields.Where(f=>f.type=="MODL"&&f.bytes.Length==4).Select(f=>form(f.bytes)).ToArray();
                    if(rec.type=="HDPT") hairs[key]=new Hair{model=Text(Value(fields,"MODL")),extra=fields.Where(f=>f.type=="HNAM"&&f.bytes.Length==4).Select(f=>form(f.bytes)).ToArray()};
                    // Stores the RNAM parent race key, which the race cycle check walks later.
                    if(rec.type=="RACE") result.races[key]=form(Value(fields,"RNAM"));
                    string editor=Text(Value(fields,"EDID")); byte[] full=Value(fields,"FULL");
                    // When the file's 0x80 flag is set, FULL is not decoded, and the editor id is
                    // shown instead.
                    string display=localized?editor:Text(full); if(string.IsNullOrWhiteSpace(display)) display=editor;
                    if(string.IsNullOrWhiteSpace(display)) continue;
                    var it=new WardrobeItem{key=key,plugin=key.Substring(0,key.LastIndexOf('|')),id=(int)rec.id&0xffffff,name=display,editor=editor,kind=rec.type,source=name};
                    if(rec.type=="ARMO") {
                        byte[] body=Value(fields,"BOD2"),bodt=Value(fields,"BODT");
                        // Hidden armor is removed from items instead of just skipped, so an
                        // override can also drop an entry made by an earlier file.
                        if((rec.flags&0x4)!=0||full.Length==0||(bodt.Length>4&&(bodt[4]&0x10)!=0)||display.StartsWith("$")) {items.Remove(key);continue;}
                        if(body.Length==0) body=bodt;
                        if(body.Length<4||UInt(body)==0) {items.Remove(key);continue;}
                        // BOD2 is preferred over BODT. The armor type sits at offset 8 when BODT
                        // has at least 12 bytes, and at offset 4 otherwise. It is -1 if the data
                        // is shorter than 8 bytes.
                        it.slots=UInt(body); it.sex=3; it.armorType=body.Length>=8?(int)BitConverter.ToUInt32(body,body==bodt&&body.Length>=12?8:4):-1;
                    }
                    if(rec.type=="HDPT") {
                        byte[] data=Value(fields,"DATA"),pn=Value(fields,"PNAM");
                        // Bits 1–2 of DATA give sex. An item is playable only when bit 0 is set,
                        // bit 3 is clear and record flag 4 is clear.
                        it.partType=pn.Length>=4?(int)UInt(pn):0; int flags=data.Length==0?0:data[0]; it.sex=(flags>>1)&3;
                        it.playable=(flags&1)!=0&&(flags&8)==0&&(rec.flags&4)==0; hairRaces[key]=form(Value(fields,"RNAM"));
                    }
                    items[key]=it;
                }
            }
            if(Maintenance.HashFile(path)!=before) throw new IOException("Мод изменился во время чтения: "+name);
            result.document.plugins[name]=before;
        }
        foreach(var it in items.Values) {
            if(it.kind=="HDPT") {
                string race;
                // The hair's RNAM points to a form list, and that list's entries become the hair's
                // races.
                it.races=hairRaces.TryGetValue(it.key,out race)&&listItems.TryGetValue(race,out var referenced)
                    ? referenced : new string[0];
                if(hairRaces.TryGetValue(it.key,out race)&&race.Length>0&&!listItems.ContainsKey(race))
                    result.issues[it.key]="Не найден список рас причёски.";
                var visited=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var models=HairModels(it.key,hairs,visited);
                if(visited.Any(k=>!hairs.ContainsKey(k))) result.issues[it.key]="Не найдена дополнительная часть причёски.";
                // Each hair model is used for both sexes.
                if(models.Length>0) result.parts[it.key]=models.Select(m=>new PreviewPart{male=m,female=m,races=it.races}).ToArray();
            } else if(it.kind=="ARMO"&&armorAddons.TryGetValue(it.key,out var targets)) {
                if(targets.Any(k=>!addons.ContainsKey(k))) result.issues[it.key]="Предмет ссылается на отсутствующую часть надетой модели.";
                // Addons that have neither a male nor a female model are dropped, and the item
                // gets no parts if none are left.
                var loadedParts=targets.Where(addons.ContainsKey).Select(k=>addons[k]).Where(p=>!string.IsNullOrWhiteSpace(p.male)||!string.IsNullOrWhiteSpace(p.female)).ToArray();
                if(loadedParts.Length>0) result.parts[it.key]=loadedParts;
            }
        }
        // Walks each race's parent chain and throws if any race is reached twice, which includes a
        // race that names itself as its parent.
        foreach(var race in result.races.Keys) {
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); string next=race,parent;
            while(!string.IsNullOrEmpty(next)&&result.races.TryGetValue(next,out parent)) {if(!seen.Add(next)) throw new InvalidDataException("Цикл наследования расы: "+race); next=parent;}
        }
        // Items are sorted by record type, then by display name ignoring case. An empty result
        // fails the whole build.
        result.document.items=items.Values.OrderBy(i=>i.kind).ThenBy(i=>i.name,StringComparer.OrdinalIgnoreCase).ToArray();
        if(result.document.items.Length==0) throw new InvalidDataException("В новом каталоге не найдено предметов.");
        return result;
    }
}
