/// <summary>
/// Field-only holders; the tests deserialize PreviewRequest and PreviewResult from preview cache
/// JSON.
/// </summary>
sealed class PreviewPart { public string male, female; public string[] races; }

sealed class PreviewRequest { public string root, profile; public string[] models; }
sealed class PreviewResult { public string[] files, missing; }
