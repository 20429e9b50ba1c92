/*
 * Makes sure DisableBufferResizing is true in the Render section of an SSEDisplayTweaks.ini. By
 * default this happens only when that section already selects borderless, upscaled, non-fullscreen
 * mode. Nothing is planned unless d3d11.dll and enbseries.ini exist under root. Repair decodes the
 * bytes, RepairText edits the text, and Plan compares the result with the on-disk or pending
 * content. A duplicate section or key, or an unknown value, throws IOException and halts the
 * repair.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class DisplayBufferCompatibility {
 internal const string Path="MO2/mods/Personal Settings/SKSE/Plugins/SSEDisplayTweaks.ini",Key="DisableBufferResizing";
 /// <summary>
 /// Matches from a [Render] header line, ignoring case, up to the next line starting with "[" or
 /// the end of the text.
 /// </summary>
 static Match Render(string text){var ms=Regex.Matches(text,@"(?ims)^[ \t]*\[Render\][^\r\n]*(?:\r?\n|$).*?(?=^[ \t]*\[|\z)");
  if(ms.Count>1)throw new IOException("В SSEDisplayTweaks.ini повторяется раздел Render. Исправление масштабирования остановлено.");
  return ms.Count==0?null:ms[0];}
 /// <summary>
 /// The value group leaves out surrounding spaces and any ; or # comment, so "Borderless = true ;
 /// x" yields "true".
 /// </summary>
 static Match Value(string section,string key){var ms=Regex.Matches(section,@"(?im)^[ \t]*"+Regex.Escape(key)+@"[ \t]*=[ \t]*(?<value>[^\r\n;#]*?)[ \t]*(?:[;#][^\r\n]*)?(?=\r?$)");
  if(ms.Count>1)throw new IOException("В SSEDisplayTweaks.ini повторяется настройка "+key+". Исправление масштабирования остановлено.");
  return ms.Count==0?null:ms[0];}
 static bool Is(string section,string key,bool expected){var m=Value(section,key);if(m==null)return false;string v=m.Groups["value"].Value.Trim();
  // Only true/false in any case, or 1/0, are recognised. Anything else counts as not matching.
  return v.Equals(expected?"true":"false",StringComparison.OrdinalIgnoreCase)||v==(expected?"1":"0");}
 internal static string RepairText(string text,bool requireUpscaling){var section=Render(text);if(section==null)return text;
  // Only borderless windowed mode with upscaling is repaired.
  if(requireUpscaling&&!(Is(section.Value,"Fullscreen",false)&&Is(section.Value,"Borderless",true)&&Is(section.Value,"BorderlessUpscale",true)))return text;
  var existing=Value(section.Value,Key);
  // Only the value span is replaced, offset by section.Index because the match ran on the section
  // text, so "DisableBufferResizing = 0 ; x" becomes "DisableBufferResizing = true ; x".
  if(existing!=null){var value=existing.Groups["value"];string normalized=value.Value.Trim();if(normalized.Equals("true",StringComparison.OrdinalIgnoreCase)||normalized=="1")return text;if(!normalized.Equals("false",StringComparison.OrdinalIgnoreCase)&&normalized!="0")throw new IOException("Неизвестное значение DisableBufferResizing в SSEDisplayTweaks.ini.");int replaceAt=section.Index+value.Index;return text.Substring(0,replaceAt)+"true"+text.Substring(replaceAt+value.Length);}
  // The new key goes right after the header line and uses the file's newline style. A header with
  // no trailing newline gets one first.
  string newline=text.Contains("\r\n")?"\r\n":"\n";int firstNewline=section.Value.IndexOf('\n');int insertAt=firstNewline<0?section.Index+section.Length:section.Index+firstNewline+1;
  string prefix=firstNewline<0?newline:"";return text.Substring(0,insertAt)+prefix+Key+"=true"+newline+text.Substring(insertAt);}
 internal static byte[] Repair(byte[] data,bool requireUpscaling=true){if(data==null)return null;if(data.Length>1048576)throw new IOException("Слишком большой файл настроек Display Tweaks.");
  // Code page 28591 maps each byte to one char, so untouched bytes re-encode identically. UTF-8
  // with a BOM is read this way too, which works because only ASCII text is edited.
  Encoding reader=Encoding.GetEncoding(28591);int bom=0;
  // UTF-32 LE is tested before UTF-16 LE because its BOM also begins with FF FE.
  if(data.Length>=4&&((data[0]==0xff&&data[1]==0xfe&&data[2]==0&&data[3]==0)||(data[0]==0&&data[1]==0&&data[2]==0xfe&&data[3]==0xff)))throw new IOException("Формат UTF-32 в SSEDisplayTweaks.ini не поддерживается.");
  if(data.Length>=3&&data[0]==0xef&&data[1]==0xbb&&data[2]==0xbf)bom=3;else if(data.Length>=2&&data[0]==0xff&&data[1]==0xfe){bom=2;reader=new UnicodeEncoding(false,false,true);}else if(data.Length>=2&&data[0]==0xfe&&data[1]==0xff){bom=2;reader=new UnicodeEncoding(true,false,true);}
  string text=reader.GetString(data,bom,data.Length-bom);string repaired=RepairText(text,requireUpscaling);
  // The original array is returned when nothing changed.
  return repaired==text?data:data.Take(bom).Concat(reader.GetBytes(repaired)).ToArray();}

 internal static FileChange[] Plan(string root,System.Collections.Generic.IEnumerable<FileChange> pending=null){
  if(!File.Exists(DistributionProtocol.SafePath(root,"d3d11.dll",true))||!File.Exists(DistributionProtocol.SafePath(root,"enbseries.ini",true)))return new FileChange[0];
  // SingleOrDefault throws if pending holds more than one change for this path.
  var planned=pending==null?null:pending.SingleOrDefault(c=>c.Path.Equals(Path,StringComparison.OrdinalIgnoreCase));
  // Before stays the original bytes, so a merged change covers both the earlier pending edit and
  // this repair.
  byte[] before=planned==null?FileTransaction.Read(DistributionProtocol.SafePath(root,Path,true)):planned.Before;byte[] current=planned==null?before:planned.After;byte[] repaired=Repair(current);
  return FileTransaction.Equal(current,repaired)?new FileChange[0]:new[]{new FileChange(Path,before,repaired)};}

 /// <summary>
 /// The repaired change replaces any earlier change to the same path, ignoring case.
 /// </summary>
 internal static void Overlay(string root,System.Collections.Generic.List<FileChange> changes){foreach(var change in Plan(root,changes)){changes.RemoveAll(c=>c.Path.Equals(change.Path,StringComparison.OrdinalIgnoreCase));changes.Add(change);}}
}
