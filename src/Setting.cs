/*
 * One INI setting: the index of the target file it lives in, its section and key, one value for
 * each of four quality levels, and whether the key or section may be added.
 */
using System;
using System.IO;

public sealed class Setting {
  public readonly int File;
  public readonly string Section;
  public readonly string Key;
  public readonly string[] Values;
  public readonly bool AddIfMissing;
  public readonly bool AddSectionIfMissing;
  public Setting(int file, string section, string key, params string[] values) : this(file, section, key, false, values) {}
  public Setting(int file, string section, string key, bool addIfMissing, params string[] values) : this(file, section, key, addIfMissing, false, values) {}
  public Setting(int file, string section, string key, bool addIfMissing, bool addSectionIfMissing, params string[] values) {
    // Exactly four values, indexed by quality 0 to 3.
    if (values.Length != 4) throw new ArgumentException("Four values required");
    // Adding a missing section only makes sense when the key may be inserted too.
    if (addSectionIfMissing && !addIfMissing) throw new ArgumentException("A new section requires an insertable key");
    File = file; Section = section; Key = key; Values = values; AddIfMissing = addIfMissing; AddSectionIfMissing = addSectionIfMissing;
  }
}
