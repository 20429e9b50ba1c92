/*
 * Plain data record for one configurable option. The constructor copies its arguments into the
 * public fields unchanged, and any number of value maps can be passed after the labels.
 */
using System.Collections.Generic;

internal sealed class ModOption {
    public string Id;
    public string Group;
    public string Title;
    public string Help;
    public string File;
    public string Mod;
    public string[] Labels;
    public Dictionary<string, string>[] Values;

    public ModOption(string id, string group, string title, string help, string file, string mod, string[] labels, params Dictionary<string, string>[] values) {
        Id = id;
        Group = group;
        Title = title;
        Help = help;
        File = file;
        Mod = mod;
        Labels = labels;
        Values = values;
    }
}
