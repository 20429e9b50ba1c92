/*
 * Swappable delegates run the save scan and import, with import always passing
 * SettingsStore.EnsureIdle, and each entry is formatted for display.
 */
using System;

sealed class SaveImportUiServices{
internal Func<string,SaveImportScan>Scan=SaveImport.Scan;
internal Func<string,SaveImportScan,SaveImportEntry[],SaveImportResult>Import=(root,scan,entries)=>SaveImport.Import(root,scan,entries,SettingsStore.EnsureIdle);
}
sealed class SaveImportChoice{
internal SaveImportEntry Entry;
public string Name=>Entry.FileName;
/// <summary>
/// Size is bytes/1048576 floored at 0.01, so 524288 bytes shows "0.5"; the cosave note is appended
/// only when HasCosave.
/// </summary>
public string Detail=>Entry.LastWriteUtc.ToLocalTime().ToString("dd.MM.yyyy, HH:mm")+" · "+Math.Max(.01,Entry.Bytes/1048576.0).ToString("0.##")+" МБ"+(Entry.HasCosave?" · с файлом SKSE":"");
}
