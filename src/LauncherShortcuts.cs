/*
 * Creates and maintains Windows shell shortcuts (.lnk files) in the desktop and Start menu
 * Programs folders. It drives the WScript.Shell COM object through late-bound reflection calls on
 * a dedicated STA thread. There are two modes. EnsureAt keeps one shortcut per build root pointing
 * at the executable in that root, and records completion in a per-root marker file so later calls
 * can skip the work. CommonAt keeps a common shortcut that starts an entry executable with
 * --collections; it adopts, backs up and removes earlier generated copies, and records their paths
 * and content hashes in a versioned marker. Both modes serialise through a session-local named
 * mutex derived from the marker path, write each shortcut to a temporary file, verify it by
 * reading it back, and swap it in only if the destination still holds the bytes seen earlier.
 * Errors become user-facing warning strings; an empty string means success.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Ensure and Repair are the public entry points, and the *At methods take explicit folders. All of
/// them report problems as a returned warning text, not as exceptions.
/// </summary>
internal static class LauncherShortcuts
{
    /// <summary>
    /// Default file name of the per-build shortcut. EnsureLink falls back to AlternateName(root)
    /// when this name is occupied.
    /// </summary>
    internal const string Name = "WELBELIO.lnk";
    internal const string Executable = "WELBELIO.exe";
    /// <summary>
    /// Primary file name of the common shortcut. CommonLink uses CommonAlternateName only when this
    /// name is held by something it does not own.
    /// </summary>
    internal const string CommonName = "VELRELIX + RFAD.lnk";
    internal const string CommonAlternateName = "VELRELIX + RFAD - Лаунчер.lnk";
    /// <summary>
    /// Shared UTF-8 encoder for marker text and for the input of Hash. Marker comparisons are
    /// byte-exact, so every writer and reader must go through this same encoding.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Lowercase hex SHA-256 digests. TrustedTarget accepts an executable whose FileHash equals one
    /// of these or equals the running assembly's hash. The comparison is ordinal, so entries must
    /// stay in lowercase 64-character form.
    /// </summary>
    private static readonly string[] PublishedLaunchers = {
        "a5efafb172efa66ff69071d6f64bcd3cfea729b07924621b3b4d7725f158f43a",
        "b5125b5808727d19b52cc61f13d603337f7faa24502350217ab61d4b777b82f1",
        "c7258a64f187baa3218575aec8d873b3d41d35cab387f5c60600daba0e9fae9f",
        "641ed05ff5b60e1c8e72871c7afa30e7f2ed0e002b2fec39e6964c7cbbfc01d3"
    };

    /// <summary>
    /// Snapshot of a shortcut's properties as returned by ReadLink. Its string fields come from
    /// Convert.ToString, so a null COM value arrives as an empty string rather than null.
    /// </summary>
    internal sealed class LinkInfo
    {
        public string Target;
        public string Arguments;
        public string Directory;
        public string Icon;
        public string Description;
        public int WindowStyle;
    }

    /// <summary>
    /// In-memory form of the common marker. V2 false means a legacy v1 marker that carries only
    /// Target, and RecordedCommon ignores such a state. A null Desktop or Programs means no
    /// shortcut was kept in that folder.
    /// </summary>
    private sealed class CommonState
    {
        public string Target;
        public string TargetHash;
        public string Desktop;
        public string DesktopHash;
        public string Programs;
        public string ProgramsHash;
        public bool V2;
    }

    /// <summary>
    /// An existing .lnk that CommonOwned judged to be generated by this code. Its Bytes are
    /// captured at inspection time so later steps can detect whether the file changed before they
    /// replace or delete it.
    /// </summary>
    private sealed class CommonCandidate
    {
        public string Path;
        public byte[] Bytes;
        public LinkInfo Link;
    }

    /// <summary>
    /// Normal mode: returns an empty string at once when the marker already shows that this root
    /// was processed.
    /// </summary>
    public static string Ensure(string root)
    {
        return UserFolders(root, false);
    }

    /// <summary>
    /// Repair mode: ignores the completion marker and rebuilds or re-checks the shortcuts.
    /// </summary>
    public static string Repair(string root)
    {
        return UserFolders(root, true);
    }

    /// <summary>
    /// Picks one of three routes: the entry-process context handles everything itself, collection
    /// mode manages the common shortcut, and otherwise the per-build shortcut for root is used. Any
    /// exception escaping a route becomes the generic warning.
    /// </summary>
    private static string UserFolders(string root, bool repair)
    {
        try
        {
            if (LauncherEntryProcessContext.Active)
            {
                return LauncherEntryProcessContext.Shortcuts(root, repair);
            }
            // Collection mode keeps its markers in a separate CollectionShortcuts folder, so its
            // state never collides with the per-build markers under LauncherShortcuts.
            if (CollectionApplication.Active)
            {
                string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return EnsureCommonAt(
                    CollectionApplication.EntryExecutable,
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    Path.Combine(localData, "WelbeLio", "CollectionShortcuts"),
                    repair
                );
            }
            return EnsureAt(
                root,
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeLio", "LauncherShortcuts"),
                repair
            );
        }
        catch (Exception)
        {
            return "Не удалось подготовить ярлыки. Лаунчер можно открыть из папки сборки; восстановить ярлыки можно позже в настройках.";
        }
    }

    /// <summary>
    /// Rejects empty or relative paths with IOException. Otherwise it returns the full path with
    /// trailing separators removed, unless the path is only a root. For example, "C:\Games\"
    /// becomes "C:\Games", but "C:\" stays "C:\" because its length equals the root length. This
    /// keeps hashes and comparisons stable.
    /// </summary>
    private static string Normal(string path)
    {
        if (String.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
        {
            throw new IOException("Не задана папка ярлыков.");
        }

        string value = Path.GetFullPath(path);
        string root = Path.GetPathRoot(value);
        if (value.Length <= root.Length)
        {
            return value;
        }

        return value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters. It is used for marker
    /// file names, mutex names and name suffixes.
    /// </summary>
    private static string Hash(string value)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// The root is upper-cased before hashing, so "c:\games\b" and "C:\Games\B" map to the same
    /// marker file.
    /// </summary>
    internal static string MarkerAt(string root, string markers)
    {
        return Path.Combine(Normal(markers), Hash(Normal(root).ToUpperInvariant()) + ".txt");
    }

    /// <summary>
    /// Example: "WELBELIO - " plus the first 8 hex characters of the root's upper-case path hash,
    /// plus ".lnk".
    /// </summary>
    internal static string AlternateName(string root)
    {
        // Normal throws for a relative or blank root, so an invalid root surfaces as an exception
        // here, not as a malformed name.
        return "WELBELIO - " + Hash(Normal(root).ToUpperInvariant()).Substring(0, 8) + ".lnk";
    }

    /// <summary>
    /// Exact content expected in the per-root marker. Because it embeds the upper-cased root, a
    /// marker copied from another root never satisfies Finished.
    /// </summary>
    private static byte[] MarkerBytes(string root)
    {
        return Utf8.GetBytes("launcher-shortcuts-v1\n" + Normal(root).ToUpperInvariant() + "\n");
    }

    /// <summary>
    /// Two nulls compare equal and one null never does. This lets "file absent before" and "file
    /// absent now" count as unchanged.
    /// </summary>
    private static bool Same(byte[] left, byte[] right)
    {
        if (left == null || right == null)
        {
            return left == right;
        }
        if (left.Length != right.Length)
        {
            return false;
        }
        for (int index = 0; index < left.Length; index++)
        {
            if (left[index] != right[index])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns null for a missing file. Callers pair it with Same to compare absence as a state.
    /// </summary>
    private static byte[] Read(string path)
    {
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>
    /// The cheap length check runs first, so a large or foreign marker is never read into memory.
    /// </summary>
    private static bool Finished(string marker, byte[] expected)
    {
        return File.Exists(marker) && new FileInfo(marker).Length == expected.Length && Same(Read(marker), expected);
    }

    /// <summary>
    /// Compares paths case-insensitively after Normal. Blank, relative or otherwise invalid paths
    /// make Normal throw, and that is turned into false, so an empty link property never matches.
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        try
        {
            return Normal(left).Equals(Normal(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Requires the form "path,0" with icon index zero. Splitting at the last comma keeps commas
    /// inside the path, and quotes are trimmed. For example, "\"C:\A,B\x.exe\", 0" gives index "0"
    /// and path C:\A,B\x.exe.
    /// </summary>
    private static bool IconMatches(string icon, string target)
    {
        if (icon == null)
        {
            return false;
        }
        int split = icon.LastIndexOf(',');
        return split >= 0 && icon.Substring(split + 1).Trim() == "0" && SamePath(icon.Substring(0, split).Trim().Trim('"'), target);
    }

    /// <summary>
    /// Late-bound COM access: the flags choose between a method call and a property get or set on
    /// the shell or shortcut object.
    /// </summary>
    private static object Call(object instance, string member, BindingFlags flags, params object[] args)
    {
        return instance.GetType().InvokeMember(member, flags, null, instance, args);
    }

    /// <summary>
    /// Non-COM values are ignored. FinalReleaseComObject drops every runtime-callable-wrapper
    /// reference, so the object must not be touched afterwards.
    /// </summary>
    private static void Release(object instance)
    {
        if (instance != null && Marshal.IsComObject(instance))
        {
            Marshal.FinalReleaseComObject(instance);
        }
    }

    /// <summary>
    /// Throws IOException when the WScript.Shell ProgID is not registered. Every caller runs this
    /// on an STA thread.
    /// </summary>
    private static object Shell()
    {
        Type type = Type.GetTypeFromProgID("WScript.Shell");
        if (type == null)
        {
            throw new IOException("Windows не предоставила службу ярлыков.");
        }
        return Activator.CreateInstance(type);
    }

    /// <summary>
    /// CreateShortcut on an existing path loads that file's properties without writing to it. The
    /// COM object is released even if a property read throws.
    /// </summary>
    private static LinkInfo ReadLink(object shell, string path)
    {
        object shortcut = null;
        try
        {
            shortcut = Call(shell, "CreateShortcut", BindingFlags.InvokeMethod, path);
            return new LinkInfo
            {
                Target = Convert.ToString(Call(shortcut, "TargetPath", BindingFlags.GetProperty)),
                Arguments = Convert.ToString(Call(shortcut, "Arguments", BindingFlags.GetProperty)),
                Directory = Convert.ToString(Call(shortcut, "WorkingDirectory", BindingFlags.GetProperty)),
                Icon = Convert.ToString(Call(shortcut, "IconLocation", BindingFlags.GetProperty)),
                Description = Convert.ToString(Call(shortcut, "Description", BindingFlags.GetProperty)),
                WindowStyle = Convert.ToInt32(Call(shortcut, "WindowStyle", BindingFlags.GetProperty))
            };
        }
        finally
        {
            Release(shortcut);
        }
    }

    /// <summary>
    /// Writes every property that Correct and CommonCorrect check: icon index 0 of the target,
    /// window style 1, and a description chosen by whether the arguments are exactly
    /// "--collections". Nothing reaches disk until Save.
    /// </summary>
    private static void SaveLink(object shell, string path, string target, string directory, string arguments)
    {
        object shortcut = null;
        try
        {
            shortcut = Call(shell, "CreateShortcut", BindingFlags.InvokeMethod, path);
            Call(shortcut, "TargetPath", BindingFlags.SetProperty, target);
            Call(shortcut, "Arguments", BindingFlags.SetProperty, arguments);
            Call(shortcut, "WorkingDirectory", BindingFlags.SetProperty, directory);
            Call(shortcut, "IconLocation", BindingFlags.SetProperty, target + ",0");
            Call(shortcut, "Description", BindingFlags.SetProperty, arguments == "--collections" ? "Открыть сборки VELRELIX и RFAD" : "Открыть лаунчер WELBELIO");
            Call(shortcut, "WindowStyle", BindingFlags.SetProperty, 1);
            Call(shortcut, "Save", BindingFlags.InvokeMethod);
        }
        finally
        {
            Release(shortcut);
        }
    }

    /// <summary>
    /// Acceptance rule for a per-build link: target, empty arguments, working directory equal to
    /// root, and the target's icon. Description and window style are not examined.
    /// </summary>
    private static bool Correct(LinkInfo link, string root, string target)
    {
        return SamePath(link.Target, target) &&
               String.IsNullOrEmpty(link.Arguments) &&
               SamePath(link.Directory, root) &&
               IconMatches(link.Icon, target);
    }

    /// <summary>
    /// A name is usable when nothing exists there, or when a regular file shortcut already points
    /// at target. Directories, reparse points, unreadable shortcuts and shortcuts to another target
    /// all count as occupied.
    /// </summary>
    private static bool Available(object shell, string path, string target)
    {
        if (Directory.Exists(path))
        {
            return false;
        }
        if (!File.Exists(path))
        {
            return true;
        }
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            return false;
        }
        try
        {
            return SamePath(ReadLink(shell, path).Target, target);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries Name first, then the root-specific alternate name, and throws when both are occupied.
    /// An already correct shortcut is left untouched.
    /// </summary>
    private static void EnsureLink(object shell, string folder, string root, string target)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, Name);
        if (!Available(shell, path, target))
        {
            path = Path.Combine(folder, AlternateName(root));
        }
        if (!Available(shell, path, target))
        {
            throw new IOException("Оба имени ярлыка заняты другими файлами.");
        }

        // Bytes seen before writing, or null if absent. They are rechecked just before the swap to
        // detect another program writing in between.
        byte[] before = Read(path);
        if (before != null && Correct(ReadLink(shell, path), root, target))
        {
            return;
        }

        // The temporary file sits in the same folder, so Move and Replace stay on one volume.
        string temporary = Path.Combine(folder, ".velrelix-shortcut-" + Guid.NewGuid().ToString("N") + ".lnk");
        try
        {
            SaveLink(shell, temporary, target, root, "");
            // The freshly saved temporary link is read back and must pass Correct before it may
            // replace anything.
            if (!File.Exists(temporary) || !Correct(ReadLink(shell, temporary), root, target))
            {
                throw new IOException("Не удалось проверить ярлык.");
            }
            // The destination must still hold the same bytes as before, or still be absent, and
            // still be acceptable. Otherwise the swap is abandoned.
            if (!Same(Read(path), before) || !Available(shell, path, target))
            {
                throw new IOException("Ярлык изменился в другой программе.");
            }
            // A new name uses Move; an existing shortcut is swapped with File.Replace, with no
            // backup file kept.
            if (before == null)
            {
                File.Move(temporary, path);
            }
            else
            {
                File.Replace(temporary, path, null);
            }
            if (!Correct(ReadLink(shell, path), root, target))
            {
                throw new IOException("Не удалось проверить сохранённый ярлык.");
            }
        }
        finally
        {
            // Removes the temporary file whenever it was not moved into place, including after any
            // exception above.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Refuses a marker that is a reparse point. It writes to a uniquely named temporary file first
    /// and then moves or replaces it, so the marker holds either the old or the new full content.
    /// </summary>
    private static void WriteMarker(string path, byte[] value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Недопустимый файл отметки ярлыков.");
        }
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, value);
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// All four paths are normalised first, so an invalid path lands in the outer catch as the
    /// generic warning. The worker thread reports through the captured warning variable, which is
    /// read only after Join.
    /// </summary>
    internal static string EnsureAt(string root, string desktop, string programs, string markers, bool repair)
    {
        string warning = "";
        try
        {
            root = Normal(root);
            desktop = Normal(desktop);
            programs = Normal(programs);
            markers = Normal(markers);
            string marker = MarkerAt(root, markers);
            string target = Path.Combine(root, Executable);
            byte[] expected = MarkerBytes(root);
            // Fast path taken before any thread or mutex when the marker already matches.
            if (!repair && Finished(marker, expected))
            {
                return "";
            }
            if (!File.Exists(target))
            {
                return "Ярлыки не созданы: в папке сборки не найден WELBELIO.exe.";
            }

            // WScript.Shell objects are created and used on this STA thread. The Join below makes
            // the whole call synchronous for the caller.
            Thread worker = new Thread(delegate()
            {
                try
                {
                    // The mutex name is derived from the upper-cased marker path, so processes
                    // handling the same root and marker folder take turns. The Local prefix limits
                    // it to the current session.
                    using (Mutex mutex = new Mutex(false, "Local\\WelbeLio.Shortcuts." + Hash(marker.ToUpperInvariant())))
                    {
                        bool owned = false;
                        try
                        {
                            try
                            {
                                // Waits at most 5000 ms. An abandoned mutex still passes ownership
                                // to this thread, so it is treated as acquired.
                                owned = mutex.WaitOne(5000);
                            }
                            catch (AbandonedMutexException)
                            {
                                owned = true;
                            }
                            if (!owned)
                            {
                                throw new IOException("Ярлыки уже обрабатываются другим лаунчером.");
                            }
                            // Checked again under the mutex because another process may have
                            // finished the same root while this one waited.
                            if (!repair && Finished(marker, expected))
                            {
                                return;
                            }
                            object shell = null;
                            List<string> failures = new List<string>();
                            try
                            {
                                shell = Shell();
                                try
                                {
                                    // Desktop and Start menu are attempted independently, so a
                                    // failure in one still lets the other be created.
                                    EnsureLink(shell, desktop, root, target);
                                }
                                catch (Exception)
                                {
                                    failures.Add("на рабочем столе");
                                }
                                try
                                {
                                    EnsureLink(shell, programs, root, target);
                                }
                                catch (Exception)
                                {
                                    failures.Add("в меню «Пуск»");
                                }
                            }
                            finally
                            {
                                Release(shell);
                            }
                            // The marker is written only when both folders succeeded, so a later
                            // Ensure retries after any partial failure.
                            if (failures.Count > 0)
                            {
                                warning = "Не удалось подготовить ярлыки " + String.Join(" и ", failures) + ". Можно открыть лаунчер из папки сборки и восстановить ярлыки позже в настройках.";
                                return;
                            }
                            WriteMarker(marker, expected);
                        }
                        finally
                        {
                            // ReleaseMutex is only legal for the owner, hence the owned guard.
                            if (owned)
                            {
                                mutex.ReleaseMutex();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    warning = "Не удалось завершить подготовку ярлыков. Установка сохранена; повторить можно в настройках лаунчера.";
                }
            });
            worker.IsBackground = true;
            // The apartment state has to be set before Start; COM objects created on the thread
            // then run in an STA.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            worker.Join();
        }
        catch (Exception)
        {
            warning = "Не удалось подготовить ярлыки. Лаунчер можно открыть из папки сборки; восстановить ярлыки можно позже в настройках.";
        }
        return warning;
    }

    /// <summary>
    /// Streams the file instead of loading it and returns lowercase hex, the same format as
    /// PublishedLaunchers and as Hex validates.
    /// </summary>
    private static string FileHash(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Accepts only drive-letter absolute paths such as "C:\x" or "D:/x". It rejects UNC paths,
    /// drive-relative "C:x", and any extra colon such as "C:\a.exe:s". Mapped network drives still
    /// pass, which is why the DriveType checks exist elsewhere.
    /// </summary>
    private static bool LocalPath(string path)
    {
        return !String.IsNullOrWhiteSpace(path) &&
            path.Length >= 3 &&
            Char.IsLetter(path[0]) &&
            path[1] == ':' &&
            (path[2] == '\\' || path[2] == '/') &&
            path.IndexOf(':', 2) < 0;
    }

    /// <summary>
    /// Exact length and lowercase digits only. For example, "ABC..." fails, matching the lowercase
    /// output of FileHash.
    /// </summary>
    private static bool Hex(string value, int length)
    {
        if (value == null || value.Length != length)
        {
            return false;
        }
        foreach (char character in value)
        {
            if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Stricter than Correct: it also requires the "--collections" arguments, the working directory
    /// equal to the executable's folder, the common description and window style 1.
    /// </summary>
    private static bool CommonCorrect(LinkInfo link, string target)
    {
        return SamePath(link.Target, target) &&
               link.Arguments == "--collections" &&
               SamePath(link.Directory, Path.GetDirectoryName(target)) &&
               IconMatches(link.Icon, target) &&
               link.Description == "Открыть сборки VELRELIX и RFAD" &&
               link.WindowStyle == 1;
    }

    /// <summary>
    /// Accepts four names: the common primary and alternate, the per-build Name, and "VELRELIX +
    /// RFAD - " plus the first 8 hex characters of the hash of the link's upper-cased target.
    /// </summary>
    private static bool CommonGeneratedName(string path, string target)
    {
        string name = Path.GetFileName(path);
        return name.Equals(CommonName, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(CommonAlternateName, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(Name, StringComparison.OrdinalIgnoreCase) ||
            name.Equals("VELRELIX + RFAD - " + Hash(Normal(target).ToUpperInvariant()).Substring(0, 8) + ".lnk", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false for non-local paths and network drives, and for files larger than 134217728
    /// bytes (128 MiB), which are not hashed. Results are cached by normalised path in the caller's
    /// case-insensitive dictionary. Exceptions and network drives return false without being
    /// cached.
    /// </summary>
    private static bool TrustedTarget(string path, string currentHash, Dictionary<string, bool> cache)
    {
        if (!LocalPath(path))
        {
            return false;
        }
        try
        {
            path = Normal(path);
            bool trusted;
            if (cache.TryGetValue(path, out trusted))
            {
                return trusted;
            }
            if (new DriveInfo(Path.GetPathRoot(path)).DriveType == DriveType.Network)
            {
                return false;
            }
            // Runs before the file is inspected. Any exception it raises ends in the catch and
            // yields false.
            CollectionLocations.NoLinks(path);
            trusted = false;
            if (File.Exists(path) && new FileInfo(path).Length <= 134217728L)
            {
                string actual = FileHash(path);
                // Accepted when the file equals the running assembly or any published digest.
                trusted = actual == currentHash;
                foreach (string published in PublishedLaunchers)
                {
                    if (actual == published)
                    {
                        trusted = true;
                    }
                }
            }
            cache[path] = trusted;
            return trusted;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decides whether the .lnk at path may be adopted, rewritten or deleted by CommonLink. Files
    /// over 1 MiB are refused. Bytes are read before the COM parse and compared again at the end,
    /// so a file changing during inspection is rejected. A file named Name may carry the per-build
    /// description instead of the common one.
    /// </summary>
    private static bool CommonOwned(object shell, string path, string currentHash, Dictionary<string, bool> cache, CommonState previous, out CommonCandidate candidate)
    {
        candidate = null;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            CollectionLocations.NoLinks(path);
            if (new FileInfo(path).Length > 1048576L)
            {
                return false;
            }
            byte[] bytes = Read(path);
            LinkInfo link = ReadLink(shell, path);
            bool generated = LocalPath(link.Target) &&
                CommonGeneratedName(path, link.Target) &&
                link.Arguments == "--collections" &&
                SamePath(link.Directory, Path.GetDirectoryName(link.Target)) &&
                IconMatches(link.Icon, link.Target) &&
                link.WindowStyle == 1 &&
                (link.Description == "Открыть сборки VELRELIX и RFAD" ||
                 (Path.GetFileName(path).Equals(Name, StringComparison.OrdinalIgnoreCase) && link.Description == "Открыть лаунчер WELBELIO")) &&
                (TrustedTarget(link.Target, currentHash, cache) || RecordedCommon(path, bytes, link, previous)) &&
                Same(bytes, Read(path));
            if (!generated)
            {
                return false;
            }
            candidate = new CommonCandidate { Path = path, Bytes = bytes, Link = link };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a link whose target equals the v2 marker's target and whose bytes hash to the value
    /// recorded for the folder entry at this exact path, desktop or programs.
    /// </summary>
    private static bool RecordedCommon(string path, byte[] bytes, LinkInfo link, CommonState previous)
    {
        if (previous == null || !previous.V2 || !SamePath(link.Target, previous.Target))
        {
            return false;
        }
        string hash = SamePath(path, previous.Desktop) ? previous.DesktopHash :
            SamePath(path, previous.Programs) ? previous.ProgramsHash : null;
        if (hash == null || DistributionProtocol.Hash(bytes) != hash)
        {
            return false;
        }
        try
        {
            if (new DriveInfo(Path.GetPathRoot(link.Target)).DriveType == DriveType.Network)
            {
                return false;
            }
            CollectionLocations.NoLinks(link.Target);
            // A recorded target that no longer exists is accepted. An existing one must be at most
            // 128 MiB and hash to the recorded TargetHash.
            return !File.Exists(link.Target) ||
                (new FileInfo(link.Target).Length <= 134217728L &&
                 FileHash(link.Target) == previous.TargetHash);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the common marker, rejecting files over 16384 bytes. Any deviation from the two
    /// accepted layouts returns null, which callers treat as having no previous state.
    /// </summary>
    private static CommonState ReadCommonState(string marker, string desktop, string programs)
    {
        if (!File.Exists(marker) || new FileInfo(marker).Length > 16384L)
        {
            return null;
        }
        try
        {
            // The written text ends with a newline, so Split yields a trailing empty element. For
            // example, v1 "collections-shortcuts-v1\nC:\x.exe\n" gives three elements, the last
            // being "".
            string[] lines = File.ReadAllText(marker, Utf8).Split('\n');
            // A v1 marker carries only the target. V2 stays false, so RecordedCommon will not
            // vouch for any shortcut from it.
            if (lines.Length == 3 && lines[0] == "collections-shortcuts-v1" && lines[2] == "" && LocalPath(lines[1]))
            {
                return new CommonState { Target = Normal(lines[1]) };
            }
            // A v2 marker has eight elements: header, target, target hash, desktop "path\thash",
            // programs "path\thash", two fixed policy lines, and the trailing empty element.
            if (lines.Length != 8 ||
                lines[0] != "collections-shortcuts-v2" ||
                lines[7] != "" ||
                !LocalPath(lines[1]) ||
                !Hex(lines[2], 64))
            {
                return null;
            }
            string[] deskParts = lines[3].Split('\t');
            string[] startParts = lines[4].Split('\t');
            if (lines[5] != "respect-user-deletion" ||
                lines[6] != "generated-links-only" ||
                deskParts.Length != 2 ||
                startParts.Length != 2)
            {
                return null;
            }
            string[][] entries = {
                new[] { deskParts[0], deskParts[1], desktop },
                new[] { startParts[0], startParts[1], programs }
            };
            foreach (string[] entry in entries)
            {
                // An entry with both halves empty means no shortcut was kept in that folder.
                if (entry[0] == "" && entry[1] == "")
                {
                    continue;
                }
                // A recorded shortcut path must be local, must lie directly in the folder now
                // being handled, and must carry a 64-character lowercase hash.
                if (!LocalPath(entry[0]) ||
                    !SamePath(Path.GetDirectoryName(entry[0]), entry[2]) ||
                    !Hex(entry[1], 64))
                {
                    return null;
                }
            }
            return new CommonState
            {
                V2 = true,
                Target = Normal(lines[1]),
                TargetHash = lines[2],
                Desktop = deskParts[0],
                DesktopHash = deskParts[1],
                Programs = startParts[0],
                ProgramsHash = startParts[1]
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Produces exactly the v2 layout that ReadCommonState accepts. A null folder entry is written
    /// as a lone tab, which parses back as two empty parts.
    /// </summary>
    private static byte[] CommonMarker(CommonState state)
    {
        return Utf8.GetBytes("collections-shortcuts-v2\n" +
            state.Target + "\n" + state.TargetHash + "\n" +
            (state.Desktop ?? "") + "\t" + (state.DesktopHash ?? "") + "\n" +
            (state.Programs ?? "") + "\t" + (state.ProgramsHash ?? "") + "\n" +
            "respect-user-deletion\ngenerated-links-only\n");
    }

    /// <summary>
    /// Content-addressed backup: the .lnk is stored under its content hash, so identical bytes are
    /// saved once, and a record file names the original path. Flush(true) forces data to disk. A
    /// read-back mismatch throws, which stops the caller before anything is replaced or deleted.
    /// </summary>
    private static void BackupCommon(string markers, string path, byte[] before)
    {
        string backupDirectory = Path.Combine(markers, "Backups");
        CollectionLocations.NoLinks(backupDirectory);
        Directory.CreateDirectory(backupDirectory);
        string contentHash = DistributionProtocol.Hash(before);
        string content = Path.Combine(backupDirectory, contentHash + ".lnk");
        CollectionLocations.NoLinks(content);
        if (!File.Exists(content))
        {
            // CreateNew throws if another writer created the file after the existence check, and
            // that aborts the backup.
            using (FileStream output = new FileStream(content, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                output.Write(before, 0, before.Length);
                output.Flush(true);
            }
        }
        if (!Same(Read(content), before))
        {
            throw new IOException("Не удалось сохранить прежний общий ярлык.");
        }
        string record = Path.Combine(
            backupDirectory,
            contentHash + "-" + Hash(Normal(path).ToUpperInvariant()) + ".txt");
        CollectionLocations.NoLinks(record);
        byte[] bytes = Utf8.GetBytes(
            "collections-shortcut-backup-v1\n" + Normal(path) + "\n" + contentHash + "\n");
        if (!File.Exists(record))
        {
            using (FileStream output = new FileStream(record, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }
        if (!Same(Read(record), bytes))
        {
            throw new IOException("Не удалось проверить резервную запись ярлыка.");
        }
    }

    /// <summary>
    /// A name is free only if neither a file nor a directory exists there.
    /// </summary>
    private static bool FreeCommonPath(string path)
    {
        CollectionLocations.NoLinks(path);
        return !File.Exists(path) && !Directory.Exists(path);
    }

    private static CommonCandidate FindCandidate(List<CommonCandidate> candidates, string path)
    {
        foreach (CommonCandidate candidate in candidates)
        {
            if (SamePath(candidate.Path, path))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Collects owned shortcuts among top-level .lnk files named Name or starting with the common
    /// prefix. It then settles on one name, rewrites it when incorrect, and deletes the other owned
    /// copies after backing them up. It returns the kept path, or null when nothing was owned and
    /// createMissing is false.
    /// </summary>
    private static string CommonLink(object shell, string folder, string target, string markers, string currentHash, Dictionary<string, bool> cache, bool createMissing, CommonState previous)
    {
        CollectionLocations.NoLinks(folder);
        List<CommonCandidate> owned = new List<CommonCandidate>();
        if (Directory.Exists(folder))
        {
            foreach (string link in Directory.GetFiles(folder, "*.lnk", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(link);
                if (!name.Equals(Name, StringComparison.OrdinalIgnoreCase) &&
                    !name.StartsWith("VELRELIX + RFAD", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                CommonCandidate candidate;
                if (CommonOwned(shell, link, currentHash, cache, previous, out candidate))
                {
                    owned.Add(candidate);
                }
            }
        }
        // Nothing owned and no permission to create: a folder where the shortcut was deleted stays
        // untouched.
        if (owned.Count == 0 && !createMissing)
        {
            return null;
        }

        string path = Path.Combine(folder, CommonName);
        string alternate = Path.Combine(folder, CommonAlternateName);
        // The primary name is kept when owned or free. Otherwise the alternate is used when owned
        // or free. For example, with a foreign file at the primary name and nothing at the
        // alternate, path becomes the alternate.
        if (FindCandidate(owned, path) == null && !FreeCommonPath(path))
        {
            CommonCandidate reuse = FindCandidate(owned, alternate);
            if (reuse != null)
            {
                path = reuse.Path;
            }
            else if (FreeCommonPath(alternate))
            {
                path = alternate;
            }
            else
            {
                throw new IOException("Имена общего ярлыка заняты другими файлами.");
            }
        }

        Directory.CreateDirectory(folder);
        CommonCandidate pathCandidate = FindCandidate(owned, path);
        // A null value means a new file will be created rather than an owned one replaced.
        byte[] before = pathCandidate == null ? null : pathCandidate.Bytes;
        if (pathCandidate == null || !CommonCorrect(pathCandidate.Link, target))
        {
            string temporary = Path.Combine(folder, ".collections-shortcut-" + Guid.NewGuid().ToString("N") + ".lnk");
            try
            {
                SaveLink(shell, temporary, target, Path.GetDirectoryName(target), "--collections");
                if (!File.Exists(temporary) || !CommonCorrect(ReadLink(shell, temporary), target))
                {
                    throw new IOException("Не удалось проверить общий ярлык.");
                }
                // The previous owned content is backed up before it is overwritten, so it can be
                // restored.
                if (before != null)
                {
                    BackupCommon(markers, path, before);
                }
                CollectionLocations.NoLinks(path);
                // With before null this confirms the name is still absent; otherwise it confirms
                // the bytes are unchanged.
                if (!Same(Read(path), before))
                {
                    throw new IOException("Ярлык изменился в другой программе.");
                }
                if (before == null)
                {
                    if (!FreeCommonPath(path))
                    {
                        throw new IOException("Имя ярлыка занято.");
                    }
                    File.Move(temporary, path);
                }
                else
                {
                    CommonCandidate current;
                    // A fresh cache forces the target to be hashed again. The file must still be
                    // owned and byte-identical to what was inspected.
                    if (!CommonOwned(shell, path, currentHash, new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase), previous, out current) ||
                        !Same(current.Bytes, before))
                    {
                        throw new IOException("Ярлык изменился в другой программе.");
                    }
                    File.Replace(temporary, path, null);
                }
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        CollectionLocations.NoLinks(path);
        if (!CommonCorrect(ReadLink(shell, path), target))
        {
            throw new IOException("Не удалось проверить сохранённый общий ярлык.");
        }
        // Bytes of the kept shortcut, rechecked before each duplicate is deleted.
        byte[] kept = Read(path);
        foreach (CommonCandidate candidate in owned)
        {
            if (SamePath(candidate.Path, path))
            {
                continue;
            }
            // Each duplicate is backed up, then both the kept link and the duplicate are
            // revalidated, immediately before deletion.
            BackupCommon(markers, candidate.Path, candidate.Bytes);
            CollectionLocations.NoLinks(path);
            CollectionLocations.NoLinks(candidate.Path);
            if (!Same(Read(path), kept) || !CommonCorrect(ReadLink(shell, path), target))
            {
                throw new IOException("Основной ярлык изменился в другой программе.");
            }
            CommonCandidate currentCandidate;
            if (!CommonOwned(shell, candidate.Path, currentHash, new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase), previous, out currentCandidate) ||
                !Same(currentCandidate.Bytes, candidate.Bytes))
            {
                throw new IOException("Дублирующий ярлык изменился в другой программе.");
            }
            File.Delete(candidate.Path);
        }
        return path;
    }

    /// <summary>
    /// Neither install nor repair: it only updates folders that already hold owned shortcuts and
    /// never creates new ones.
    /// </summary>
    internal static string ReconcileCommonAt(string entry, string desktop, string programs, string markers)
    {
        return CommonAt(entry, desktop, programs, markers, false, false);
    }

    internal static string EnsureCommonAt(string entry, string desktop, string programs, string markers, bool repair = false)
    {
        return CommonAt(entry, desktop, programs, markers, repair, true);
    }

    /// <summary>
    /// Checks that all paths are local drive paths, that the entry executable passes
    /// LauncherHost.ValidateExecutable, and that its file version is at least 2.4.0.0. The work
    /// then runs on an STA worker under a mutex named after collections.txt.
    /// </summary>
    private static string CommonAt(string entry, string desktop, string programs, string markers, bool repair, bool install)
    {
        string warning = "";
        try
        {
            if (!LocalPath(entry) || !LocalPath(desktop) || !LocalPath(programs) || !LocalPath(markers))
            {
                throw new IOException("Не задан локальный путь ярлыков.");
            }
            string target = Normal(entry);
            desktop = Normal(desktop);
            programs = Normal(programs);
            markers = Normal(markers);
            CollectionLocations.NoLinks(target);
            CollectionLocations.NoLinks(markers);
            LauncherHost.ValidateExecutable(target);
            if (LauncherSelfUpdate.FileVersion(target) < new Version(2, 4, 0, 0))
            {
                throw new IOException("Этот файл не поддерживает выбор сборок.");
            }
            string marker = Path.Combine(markers, "collections.txt");

            Thread worker = new Thread(delegate()
            {
                try
                {
                    using (Mutex mutex = new Mutex(false, "Local\\VelrelixCollections.Shortcuts." + Hash(marker.ToUpperInvariant())))
                    {
                        bool owned = false;
                        try
                        {
                            try
                            {
                                owned = mutex.WaitOne(5000);
                            }
                            catch (AbandonedMutexException)
                            {
                                owned = true;
                            }
                            if (!owned)
                            {
                                throw new IOException("Ярлыки уже обрабатываются другим лаунчером.");
                            }
                            CollectionLocations.NoLinks(marker);
                            // Markers over 64 KiB are treated as damaged and abort the run, while
                            // ReadCommonState alone ignores anything over 16 KiB.
                            if (File.Exists(marker) && new FileInfo(marker).Length > 65536L)
                            {
                                throw new IOException("Повреждена отметка общих ярлыков.");
                            }
                            // The original marker bytes, or null if absent, used later to detect a
                            // concurrent change and to skip identical writes.
                            byte[] old = Read(marker);
                            CommonState previous = ReadCommonState(marker, desktop, programs);
                            // The running assembly's hash, used so a target that is a copy of the
                            // current executable also passes TrustedTarget.
                            string currentHash = FileHash(Assembly.GetExecutingAssembly().Location);
                            Dictionary<string, bool> cache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                            if (!TrustedTarget(target, currentHash, cache))
                            {
                                throw new IOException("Не удалось подтвердить файл общего лаунчера.");
                            }
                            // Missing shortcuts are created only on repair or on a first install
                            // without a marker. For example, install with an existing marker gives
                            // false, so shortcuts the user deleted are not recreated.
                            bool reconcile = repair || (install && old == null);
                            CommonState state = new CommonState
                            {
                                Target = target,
                                TargetHash = FileHash(target),
                                V2 = true
                            };
                            object shell = null;
                            List<string> failures = new List<string>();
                            try
                            {
                                shell = Shell();
                                try
                                {
                                    state.Desktop = CommonLink(shell, desktop, target, markers, currentHash, cache, reconcile, previous);
                                    if (state.Desktop != null)
                                    {
                                        // The stored hash lets RecordedCommon later recognise this
                                        // exact file at this path.
                                        state.DesktopHash = FileHash(state.Desktop);
                                    }
                                }
                                catch (Exception)
                                {
                                    failures.Add("на рабочем столе");
                                }
                                try
                                {
                                    state.Programs = CommonLink(shell, programs, target, markers, currentHash, cache, reconcile, previous);
                                    if (state.Programs != null)
                                    {
                                        state.ProgramsHash = FileHash(state.Programs);
                                    }
                                }
                                catch (Exception)
                                {
                                    failures.Add("в меню «Пуск»");
                                }
                            }
                            finally
                            {
                                Release(shell);
                            }
                            // After any folder failure the marker is left as it was, so the
                            // previous state still describes the folders.
                            if (failures.Count > 0)
                            {
                                warning = "Не удалось подготовить общий ярлык " + String.Join(" и ", failures) + ". Повтори восстановление ярлыков в обслуживании.";
                                return;
                            }
                            // Reconciling with no marker and nothing found writes no marker at
                            // all.
                            if (old == null && !install && state.Desktop == null && state.Programs == null)
                            {
                                return;
                            }
                            CollectionLocations.NoLinks(marker);
                            // The marker must still hold the bytes read at the start; otherwise
                            // another program changed it and the run aborts.
                            if (!Same(Read(marker), old))
                            {
                                throw new IOException("Отметка ярлыков изменена другой программой.");
                            }
                            byte[] result = CommonMarker(state);
                            // Rewrites only when the new content differs from the old bytes.
                            if (!Same(result, old))
                            {
                                WriteMarker(marker, result);
                            }
                        }
                        finally
                        {
                            if (owned)
                            {
                                mutex.ReleaseMutex();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    warning = "Не удалось подготовить общие ярлыки. Повтори восстановление в обслуживании лаунчера.";
                }
            });
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            worker.Join();
        }
        catch (Exception)
        {
            warning = "Не удалось подготовить общие ярлыки. Повтори восстановление в обслуживании лаунчера.";
        }
        return warning;
    }

    /// <summary>
    /// Test helper: runs ReadLink on its own STA thread and rethrows any captured exception on the
    /// calling thread.
    /// </summary>
    internal static LinkInfo InspectForTest(string path)
    {
        LinkInfo result = null;
        Exception failure = null;
        Thread worker = new Thread(delegate()
        {
            object shell = null;
            try
            {
                shell = Shell();
                result = ReadLink(shell, path);
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                Release(shell);
            }
        });
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        worker.Join();
        if (failure != null)
        {
            throw failure;
        }
        return result;
    }

    /// <summary>
    /// Test helper that writes a shortcut with SaveLink after creating the parent folder, using the
    /// same STA pattern.
    /// </summary>
    internal static void CreateForTest(string path, string target, string directory, string arguments)
    {
        Exception failure = null;
        Thread worker = new Thread(delegate()
        {
            object shell = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                shell = Shell();
                SaveLink(shell, path, target, directory, arguments);
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                Release(shell);
            }
        });
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        worker.Join();
        if (failure != null)
        {
            throw failure;
        }
    }

    /// <summary>
    /// Test helper that changes only the icon and/or description of an existing shortcut. A null
    /// argument leaves that property as it is.
    /// </summary>
    internal static void CustomizeForTest(string path, string icon, string description)
    {
        Exception failure = null;
        Thread worker = new Thread(delegate()
        {
            object shell = null;
            object shortcut = null;
            try
            {
                shell = Shell();
                shortcut = Call(shell, "CreateShortcut", BindingFlags.InvokeMethod, path);
                if (icon != null)
                {
                    Call(shortcut, "IconLocation", BindingFlags.SetProperty, icon);
                }
                if (description != null)
                {
                    Call(shortcut, "Description", BindingFlags.SetProperty, description);
                }
                Call(shortcut, "Save", BindingFlags.InvokeMethod);
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                Release(shortcut);
                Release(shell);
            }
        });
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        worker.Join();
        if (failure != null)
        {
            throw failure;
        }
    }
}
