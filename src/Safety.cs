using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SuiteApp
{
    /// <summary>The checks that keep a job to the previewed files: no links, no changes, no running browser.</summary>
    public static class Safety
    {
        /// <summary>
        /// Files at the paths, folders walked without following links; unreadable paths are logged
        /// and skipped. With oldOnly only files last changed at least seven days ago are kept.
        /// </summary>
        public static List<FileItem> Enumerate(IEnumerable<string> paths, CancellationToken token, Action<string> log, string label, string processName, bool oldOnly)
        {
            var found = new List<FileItem>();
            var cutoff = DateTime.UtcNow.AddDays(-7);
            var pending = new Stack<string>(paths.Reverse());
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var path = pending.Pop();
                try
                {
                    var attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) { log("Skipped link: " + path); continue; }
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        foreach (var entry in Directory.EnumerateFileSystemEntries(path).Reverse()) pending.Push(entry);
                        continue;
                    }
                    var info = new FileInfo(path);
                    if (oldOnly && info.LastWriteTimeUtc > cutoff) continue;
                    found.Add(new FileItem { Path = path, Size = info.Length, ProcessName = processName, LastWriteUtc = info.LastWriteTimeUtc, State = "Ready" });
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { log("Skipped " + path + ": " + exception.Message); }
            }
            log($"{label}: {found.Count:N0} files, {FileItem.Format(found.Sum(x => x.Size))}");
            return found;
        }

        /// <summary>Whether a process of that name runs; an empty name never does.</summary>
        public static bool Running(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return false;
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }

        /// <summary>False, with the reason, when the file is gone, became a link or changed since preview.</summary>
        public static bool Unchanged(FileItem file, out string changed)
        {
            var info = new FileInfo(file.Path);
            changed = !info.Exists ? "file is gone"
                : (info.Attributes & FileAttributes.ReparsePoint) != 0 ? "file became a link"
                : info.Length != file.Size || info.LastWriteTimeUtc != file.LastWriteUtc ? "file changed after preview"
                : "";
            return changed.Length == 0;
        }

        /// <summary>Throws unless the root is a drive path that is not a link.</summary>
        public static void Validate(string root)
        {
            if (!FrameworkCompat.IsPathFullyQualified(root)) throw new IOException("Not a full drive path: " + root);
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("The folder is a link: " + root);
        }
    }
}
