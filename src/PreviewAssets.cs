/*
 * Resolves game asset paths to bytes for a preview, either from loose files under an ordered list
 * of root folders or from records in .bsa archives, and builds fingerprint strings that describe
 * where each asset came from. The constructor sets the root and plugin order, and Loose answers
 * loose-file lookups. Index runs lazily on the first archive lookup and fills the entries map with
 * .nif and .dds records. Read and Fingerprint both try Loose first and fall back to that index.
 * After BeginTracking, every Read or Track records the asset's fingerprint, and Dependencies
 * returns a copy of that record; lookups, directory scans, fingerprints and the index are cached
 * for the instance's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

sealed class PreviewAssets {
	[DllImport("liblz4.dll", CallingConvention=CallingConvention.Cdecl)] static extern UIntPtr LZ4F_createDecompressionContext(out IntPtr context, uint version);
	[DllImport("liblz4.dll", CallingConvention=CallingConvention.Cdecl)] static extern UIntPtr LZ4F_decompress(IntPtr context, byte[] dst, ref UIntPtr dstSize, byte[] src, ref UIntPtr srcSize, IntPtr options);
	[DllImport("liblz4.dll", CallingConvention=CallingConvention.Cdecl)] static extern UIntPtr LZ4F_freeDecompressionContext(IntPtr context);
	[DllImport("liblz4.dll", CallingConvention=CallingConvention.Cdecl)] static extern uint LZ4F_isError(UIntPtr code);
	/// <summary>
	/// Location of one archived file: archive path, the stored size word, its offset, and the
	/// archive-wide flags and version copied from the header.
	/// </summary>
	sealed class ArchiveEntry { public string archive; public uint size, offset, flags, version; }
	/// <summary>
	/// Keyed by "folder/name" with forward slashes; an archive read later in Index overwrites an
	/// earlier one with the same key.
	/// </summary>
	readonly Dictionary<string,ArchiveEntry> entries = new Dictionary<string,ArchiveEntry>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Caches loose lookups, including misses stored as null.
	/// </summary>
	readonly Dictionary<string,string> loose = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string,string[]> directories = new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
	readonly string[] roots, plugins;
	/// <summary>
	/// Set only after Index completes, so the index is built once per instance.
	/// </summary>
	bool indexed;
	readonly Dictionary<string,string> fingerprints = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Null until BeginTracking; while null, Track does nothing and Dependencies returns null.
	/// </summary>
	Dictionary<string,string> observed;
	readonly string root;
	readonly bool vanilla;
	public string TextureScope => vanilla ? "vanilla|" : "mods|";
	/// <summary>
	/// In vanilla mode only Data is a root and no plugins are listed, so Loose finds nothing and
	/// Index keeps only archives named "Skyrim - ...". Otherwise roots run Data, enabled mods, then
	/// overwrite, and Loose scans them backwards so later roots win.
	/// </summary>
	public PreviewAssets(string root,string profile,bool vanilla=false) {
		this.root = root;
		this.vanilla = vanilla;
		if(vanilla) {
			roots = new[] { Path.Combine(root,"Data") };
			plugins = new string[0];
			return;
		}
		// Enabled mods are lines starting with "+"; reversing puts the first listed mod last among
		// mods, so it is checked right after overwrite and beats mods listed below it.
		var mods = File.ReadAllLines(FileTransaction.Within(root,"MO2/profiles/"+profile+"/modlist.txt")).Where(x=>x.StartsWith("+")).Select(x=>x.Substring(1).Trim()).Reverse();
		roots = new[] { Path.Combine(root,"Data") }.Concat(mods.Select(m=>FileTransaction.Within(root,"MO2/mods/"+m))).Concat(new[]{Path.Combine(root,"MO2/overwrite")}).ToArray();
		var active = File.ReadAllLines(FileTransaction.Within(root,"MO2/profiles/"+profile+"/plugins.txt")).Where(x=>x.StartsWith("*")).Select(x=>x.Substring(1).Trim());
		var ccc = Path.Combine(root,"Skyrim.ccc");
		var creations = File.Exists(ccc) ? File.ReadAllLines(ccc).Select(x=>x.Trim()).Where(x=>x.Length>0 && !x.StartsWith("#")) : Enumerable.Empty<string>();
		// This order sets archive rank in Index: the five base masters, then Skyrim.ccc entries
		// with blank and # lines dropped, then active "*" plugins; duplicates keep their first
		// position, and extensions are stripped afterwards.
		plugins = new[]{"Skyrim.esm","Update.esm","Dawnguard.esm","HearthFires.esm","Dragonborn.esm"}.Concat(creations).Concat(active).Distinct(StringComparer.OrdinalIgnoreCase).Select(Path.GetFileNameWithoutExtension).ToArray();
	}
	/// <summary>
	/// Normalizes to forward slashes with no leading slash, e.g. "\Meshes\a.nif" becomes
	/// "Meshes/a.nif"; empty paths, any colon and any ".." segment are rejected.
	/// </summary>
	public static string Logical(string path) {
		var p = (path??"").Replace('\\','/').TrimStart('/');
		if(p.Length==0 || p.Contains(":") || p.Split('/').Any(s=>s=="..")) throw new InvalidDataException("Недопустимый путь модели.");
		return p;
	}
	/// <summary>
	/// Lowercase hex SHA-256, 64 characters.
	/// </summary>
	public static string Hash(byte[] bytes){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
	/// <summary>
	/// Returns the first existing file found in each root's copy of the directory, from last root
	/// to first; the per-directory candidate list holds only roots where that directory exists.
	/// </summary>
	string Loose(string logical){
		if(vanilla)return null;
		string cached;if(loose.TryGetValue(logical,out cached))return cached;
		var rel=logical.Replace('/',Path.DirectorySeparatorChar);
		var directory=Path.GetDirectoryName(rel); var name=Path.GetFileName(rel); string[] candidates;
		if(!directories.TryGetValue(directory,out candidates)) {
			candidates=roots.Reverse().Select(dir=>Path.Combine(dir,directory)).Where(Directory.Exists).ToArray();
			directories[directory]=candidates;
		}
		foreach(var folder in candidates){var p=Path.Combine(folder,name);if(File.Exists(p)){loose[logical]=p;return p;}}
		loose[logical]=null;
		return null;
	}
	/// <summary>
	/// Combines path, length and last write time, so editing or replacing the file changes the
	/// stamp.
	/// </summary>
	string FileStamp(string path){var f=new FileInfo(path);return path.ToLowerInvariant()+"|"+f.Length+"|"+f.LastWriteTimeUtc.Ticks;}
	/// <summary>
	/// Yields "loose|stamp", "archive|archive stamp|offset|size|flags|version" or "missing"; cached
	/// per lowercased path, so later disk changes are not seen by this instance.
	/// </summary>
	public string Fingerprint(string path) {
		var logical=Logical(path).ToLowerInvariant(); string value;
		if(fingerprints.TryGetValue(logical,out value)) return value;
		var file=Loose(logical);
		if(file!=null) value="loose|"+FileStamp(file);
		else {
			if(!indexed) Index();
			ArchiveEntry e;
			value=entries.TryGetValue(logical,out e)?"archive|"+FileStamp(e.archive)+"|"+e.offset+"|"+e.size+"|"+e.flags+"|"+e.version:"missing";
		}
		fingerprints[logical]=value;
		return value;
	}
	public void BeginTracking() { observed=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); }
	/// <summary>
	/// Returns a copy, so further tracking does not alter a map already handed out.
	/// </summary>
	public Dictionary<string,string> Dependencies() { return observed==null?null:new Dictionary<string,string>(observed,StringComparer.OrdinalIgnoreCase); }
	public void Track(string path) { if(observed!=null) { var logical=Logical(path).ToLowerInvariant(); observed[logical]=Fingerprint(logical); } }
	/// <summary>
	/// Tracking happens before the existence check, so a missing asset is still recorded as
	/// "missing" before FileNotFoundException is thrown.
	/// </summary>
	public byte[] Read(string path) {
		var logical=Logical(path);
		var file=Loose(logical);
		Track(logical);
		// Loose files over 128 MiB are refused before reading.
		if(file!=null) { if(new FileInfo(file).Length>128L*1024*1024)throw new InvalidDataException("Ресурс слишком велик для просмотра."); return File.ReadAllBytes(file); }
		if(!indexed) Index();
		ArchiveEntry entry;
		if(!entries.TryGetValue(logical,out entry)) throw new FileNotFoundException("Ресурс не найден: "+logical);
		using(var input=File.OpenRead(entry.archive)) using(var reader=new BinaryReader(input)) {
			// The low 30 bits are the stored byte count; offset is uint and size int, so their sum
			// is long and cannot wrap.
			int size=checked((int)(entry.size&0x3FFFFFFF));
			if(size>128*1024*1024 || entry.offset+size>input.Length) throw new InvalidDataException("Повреждён ресурс архива.");
			input.Position=entry.offset; var raw=reader.ReadBytes(size);
			int header=0;
			// With archive flag 0x100 the record starts with a prefix whose length is its first
			// byte; raw[0]+1 bytes are skipped.
			if((entry.flags&0x100)!=0){if(raw.Length<1)throw new InvalidDataException("Пустой ресурс.");header=raw[0]+1;if(header>raw.Length)throw new InvalidDataException("Повреждён заголовок ресурса.");}
			// Bit 30 of the size word flips the archive's default, so one record can be stored
			// opposite to the rest.
			bool compressed=((entry.flags&0x4)!=0)^((entry.size&0x40000000)!=0);
			if(!compressed)return raw.Skip(header).ToArray();
			if(raw.Length-header<4)throw new InvalidDataException("Неполный сжатый ресурс.");
			// Compressed records begin with a 4-byte uncompressed length, held to the same 128 MiB
			// cap.
			var expected=BitConverter.ToInt32(raw,header);header+=4;
			if(expected<0 || expected>128*1024*1024) throw new InvalidDataException("Ресурс слишком велик.");
			var output=new byte[expected];
			// Version 105 uses LZ4 frames; the call must consume the whole payload, fill exactly
			// the expected length and return 0, which means the frame ended.
			if(entry.version==105) {
				IntPtr context;CheckLz(LZ4F_createDecompressionContext(out context,100));
				try {
					var payload=raw.Skip(header).ToArray();var dst=(UIntPtr)output.Length;var src=(UIntPtr)payload.Length;
					var hint=LZ4F_decompress(context,output,ref dst,payload,ref src,IntPtr.Zero);
					CheckLz(hint);
					if(hint.ToUInt64()!=0 || dst.ToUInt64()!=(ulong)expected || src.ToUInt64()!=(ulong)payload.Length) throw new InvalidDataException("Неполный LZ4 ресурс.");
				}finally{LZ4F_freeDecompressionContext(context);}
				return output;
			}
			// Other versions skip two leading bytes and drop the last four before inflating;
			// reading stops at the expected length, and the stream must then be at its end.
			using(var deflate=new DeflateStream(new MemoryStream(raw,header+2,raw.Length-header-6),CompressionMode.Decompress)){
				int total=0,n;
				while(total<expected&&(n=deflate.Read(output,total,expected-total))>0)total+=n;
				if(total!=expected||deflate.ReadByte()!=-1)throw new InvalidDataException("Неполный сжатый ресурс.");
			}
			return output;
		}
	}
	/// <summary>
	/// Collects .bsa files by name across roots, later roots replacing same-named ones, then reads
	/// them in rank order so later archives overwrite earlier entries.
	/// </summary>
	void Index() {
		var bsas=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		foreach(var root in roots)if(Directory.Exists(root))foreach(var p in Directory.GetFiles(root,"*.bsa"))bsas[Path.GetFileName(p)]=p;
		// For example "Dawnguard - Textures.bsa" ranks 2 and an archive named after plugins[7]
		// ranks 17; unmatched names get -1 and are skipped outside vanilla mode.
		Func<string,int> rank=name=>{
			string file=Path.GetFileNameWithoutExtension(name);
			var bases=new[]{"Skyrim","Update","Dawnguard","HearthFires","Dragonborn"};
			for(int i=0;i<bases.Length;i++) if(file.Equals(bases[i],StringComparison.OrdinalIgnoreCase) || file.StartsWith(bases[i]+" -",StringComparison.OrdinalIgnoreCase)) return i;
			for(int i=0;i<plugins.Length;i++) if(file.Equals(plugins[i],StringComparison.OrdinalIgnoreCase) || file.StartsWith(plugins[i]+" -",StringComparison.OrdinalIgnoreCase)) return i+10;
			return -1;
		};
		foreach(var item in bsas.Where(a=>vanilla?a.Key.StartsWith("Skyrim - ",StringComparison.OrdinalIgnoreCase):rank(a.Key)>=0).OrderBy(a=>rank(a.Key)).ThenBy(a=>a.Key,StringComparer.OrdinalIgnoreCase)) {
			using(var input=File.OpenRead(item.Value)) using(var r=new BinaryReader(input)) {
				// Archives with an unexpected signature, another version or counts past the limits
				// are skipped.
				if(r.ReadUInt32()!=0x0042534C)continue;
				uint version=r.ReadUInt32(),folderOffset=r.ReadUInt32(),flags=r.ReadUInt32(),folders=r.ReadUInt32(),files=r.ReadUInt32(),folderNames=r.ReadUInt32(),fileNames=r.ReadUInt32(),fileFlags=r.ReadUInt32();
				if(version!=104&&version!=105||folders>200000||files>1000000||fileNames>64*1024*1024)continue;
				input.Position=folderOffset;var counts=new List<uint>();
				// Folder records are 16 bytes in version 104 and 24 in 105; only each folder's
				// file count is kept.
				for(int i=0;i<folders;i++){r.ReadUInt64();counts.Add(r.ReadUInt32());if(version==105){r.ReadUInt32();r.ReadUInt64();}else r.ReadUInt32();}
				var dirs=new List<string>();var all=new List<ArchiveEntry>();
				// Each folder name (length byte, text, trailing zero) precedes its 16-byte file
				// records, and each record is paired with its folder by position.
				foreach(var count in counts){int len=r.ReadByte();string folder=Encoding.UTF8.GetString(r.ReadBytes(len)).TrimEnd('\0').Replace('\\','/');for(int i=0;i<count;i++){r.ReadUInt64();all.Add(new ArchiveEntry{archive=item.Value,size=r.ReadUInt32(),offset=r.ReadUInt32(),flags=flags,version=version});dirs.Add(folder);}}
				// Names follow as one zero-separated block in record order, which is why a count
				// mismatch aborts.
				string[] names=Encoding.UTF8.GetString(r.ReadBytes((int)fileNames)).TrimEnd('\0').Split('\0');
				if(names.Length!=all.Count)throw new InvalidDataException("Не удалось прочитать каталог архива.");
				for(int i=0;i<names.Length;i++) if(names[i].EndsWith(".nif",StringComparison.OrdinalIgnoreCase)||names[i].EndsWith(".dds",StringComparison.OrdinalIgnoreCase)) entries[dirs[i]+"/"+names[i]]=all[i];
			}
		}
		indexed=true;
	}
	/// <summary>
	/// Turns an LZ4 error code into InvalidDataException.
	/// </summary>
	static void CheckLz(UIntPtr code) { if(LZ4F_isError(code)!=0) throw new InvalidDataException("Ошибка распаковки LZ4."); }
}
