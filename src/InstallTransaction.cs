/*
 * Swaps a staged game update into place as one recoverable step. Apply builds a change list from
 * the download plan plus local files missing from the remote manifest, records whether each target
 * exists, and writes that list as a journal before any game file moves. It then moves each
 * existing file into a backup folder and each staged file from Update into Game, with the manifest
 * last. Recover walks the journal backwards, returning backups and sending new files back to
 * staging. It runs when Apply fails, and can be called alone whenever Pending finds a journal left
 * by an interrupted run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace NortaTor.Launcher
{
    // Every changed file is moved into `previous` before it is replaced. The
    // journal is written first, so a crash can restore the old build instead
    // of leaving a half-installed mix of old/new files.
    public static class InstallTransaction
    {
        private const string Manifest = "game-manifest.json";
        public const string DirectoryName = ".nortator-update-v1";

        /// <summary>
        /// One journal entry: install false with hadFile true means the file is only removed into
        /// backup. The lowercase public fields become the JSON keys, so renaming one makes existing
        /// journals unreadable.
        /// </summary>
        public sealed class Change
        {
            public string path;
            public bool hadFile;
            public bool install;
        }

        private static string Folder(string root) { return Path.Combine(root, DirectoryName); }
        private static string Journal(string root) { return Path.Combine(Folder(root), "pending.json"); }
        public static bool Pending(string root) { return File.Exists(Journal(root)); }

        /// <summary>
        /// FileShare.None makes a second Lock throw while one is held, and DeleteOnClose removes
        /// the file on dispose, so the caller keeps the stream open for the whole update.
        /// </summary>
        public static FileStream Lock(string root)
        {
            return new FileStream(Path.Combine(root, "launcher-update.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        }

        /// <summary>
        /// Only the manifest name or a "Game/" path is accepted; the five-character prefix is
        /// stripped, so "Game/Data/a.pak" resolves as "Data/a.pak" under root\Game, and anything
        /// else, null included, is a corrupt journal.
        /// </summary>
        private static string Target(string root, Change entry)
        {
            if (entry.path == Manifest) return Path.Combine(root, Manifest);
            if (entry.path == null || !entry.path.StartsWith("Game/", StringComparison.Ordinal))
                throw new InvalidDataException("Повреждён журнал установки.");
            return GameFiles.Resolve(Path.Combine(root, "Game"), entry.path.Substring(5));
        }

        /// <summary>
        /// Has no prefix check of its own; Apply and Recover call Target on each entry first.
        /// </summary>
        private static string Stage(string root, Change entry)
        {
            if (entry.path == Manifest) return Path.Combine(Folder(root), "next-manifest");
            return GameFiles.Resolve(Path.Combine(root, "Update"), entry.path.Substring(5));
        }

        private static string Backup(string root, Change entry)
        {
            // The full path, "Game/" prefix included, is kept under previous, so the manifest
            // backup cannot collide with a game file.
            return GameFiles.Resolve(Path.Combine(Folder(root), "previous"), entry.path);
        }

        private static void Move(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // File.Move throws if the destination exists, which is why Recover checks the staging
            // path first.
            File.Move(source, destination);
        }

        private static void Write(string path, string json)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the caller renames or relies on the
                // file.
                stream.Flush(true);
            }
        }

        public static bool Recover(string root)
        {
            if (!Pending(root)) return false;
            var changes = new JavaScriptSerializer { MaxJsonLength = 16000000 }
                .Deserialize<List<Change>>(File.ReadAllText(Journal(root)));
            foreach (var entry in changes.AsEnumerable().Reverse())
            {
                var target = Target(root, entry);
                var backup = Backup(root, entry);
                // hadFile with no backup means Apply never reached this entry, so it is left
                // untouched; an absent target with a backup means the backup moved but the staged
                // file did not.
                if (!entry.hadFile || File.Exists(backup))
                {
                    // Move the new file back to staging.
                    // A retry can then reuse it instead of downloading again.
                    if (entry.install && File.Exists(target))
                    {
                        var stage = Stage(root, entry);
                        if (!File.Exists(stage)) Move(target, stage);
                    }
                    if (entry.hadFile) Move(backup, target);
                }
            }
            // Deleted only after every entry is restored; an exception above keeps the journal for
            // another attempt.
            File.Delete(Journal(root));
            return true;
        }

        public static void Apply(string root, GameManifest remote, GameManifest local, List<FileEntry> plan)
        {
            var folder = Folder(root);
            // Deleting the folder also drops any leftover journal and its backups, so a pending
            // journal must be recovered before Apply runs.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            var changes = plan.Select(f => new Change { path = "Game/" + f.path, install = true }).ToList();
            // Case-insensitive: a local file matching a remote path in any casing is kept, not
            // removed.
            var keep = new HashSet<string>(remote.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            if (local != null) changes.AddRange(local.files.Where(f => !keep.Contains(f.path))
                .Select(f => new Change { path = "Game/" + f.path }));
            // The manifest goes last so it changes only after all game files, and Recover undoes
            // it first.
            changes.Add(new Change { path = Manifest, install = true });
            // Captures the pre-update state for the journal and, through Target, rejects bad paths
            // before anything moves.
            foreach (var entry in changes) entry.hadFile = File.Exists(Target(root, entry));

            var serializer = new JavaScriptSerializer { MaxJsonLength = 16000000 };
            Write(Path.Combine(folder, "next-manifest"), serializer.Serialize(remote));
            var tmp = Path.Combine(folder, "pending.tmp");
            Write(tmp, serializer.Serialize(changes));
            // The rename makes pending.json appear only once fully written, since Pending tests
            // its existence alone.
            File.Move(tmp, Journal(root));
            try
            {
                foreach (var entry in changes)
                {
                    var target = Target(root, entry);
                    if (entry.hadFile) Move(target, Backup(root, entry));
                    if (entry.install) Move(Stage(root, entry), target);
                }
                File.Delete(Journal(root));
            }
            catch { Recover(root); throw; }
            // The journal is already gone, so the update counts as done; a leftover backup folder
            // is cleared by the next Apply.
            try { Directory.Delete(folder, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
