/*
 * Holds a switch's file changes and the evidence Verify checks again before they are committed:
 * the profiles passed to RequireProfile, the exact bytes of each source path (keys
 * case-insensitive), and an optional captured shared state. Verify throws IOException when any
 * source bytes or the shared state differ from what is on disk now.
 */
using System.Collections.Generic;

sealed class GraphicsProfilePlan
{
    public FileChange[] Changes = new FileChange[0];
    internal Dictionary<string, byte[]> Shared;
    internal Dictionary<string, byte[]> Sources = new Dictionary<string, byte[]>(System.StringComparer.OrdinalIgnoreCase);
    internal string[] Profiles = new string[0];
    public void Verify(string root)
    {
        foreach (string profile in Profiles) GraphicsProfileSync.RequireProfile(root, profile);
        foreach (var source in Sources)
            if (!FileTransaction.Equal(FileTransaction.Read(Maintenance.SafePath(root, source.Key)), source.Value))
                throw new System.IO.IOException("Настройки профиля изменились. Повтори выбор профиля.");
        if (Shared != null && !GraphicsProfileSync.Same(Shared, GraphicsProfileSync.Capture(root)))
            throw new System.IO.IOException("Графика изменилась в другой программе. Повтори выбор профиля.");
    }
}
