/*
 * Tests InstallTransaction, which moves staged files from Update into Game and swaps in the new
 * game-manifest.json under a journal, so that a failure or crash can be rolled back. One test
 * makes Apply fail partway, another hand-builds the journal a killed process would leave and runs
 * Recover on it, and a third checks that the folder lock refuses a second holder. Both rollback
 * tests expect the new files back under Update, the old files and manifest back in place, and no
 * pending journal afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NortaTor.Launcher;
using Xunit;

namespace NortaTor.Launcher.Tests
{
    public class InstallTransactionTests
    {
        static string Read(string root, string path) { return File.ReadAllText(Path.Combine(root, path)); }

        [Fact]
        public void FailureInTheMiddleOfApplyPutsTheOldBuildBackAndRethrows()
        {
            var old = Build.Core();
            old["Data/a.pak"] = Build.Bytes(10, 1);
            old["Data/b.pak"] = Build.Bytes(10, 2);
            var root = Build.Installed("1", old);
            var oldManifest = Read(root, "game-manifest.json");
            var next = Build.Core();
            next["Data/a.pak"] = Build.Bytes(10, 3);
            next["Data/b.pak"] = Build.Bytes(10, 4);
            // Only a.pak was staged: b.pak is missing, so the move of b.pak fails after a.pak is in.
            Build.Write(Path.Combine(root, "Update"), new Dictionary<string, byte[]> { { "Data/a.pak", next["Data/a.pak"] } });
            // Parsing against the Game folder gives the remote manifest. The plan holds only the
            // Data/ entries, because the core files are identical in both builds.
            var remote = GameFiles.Parse(Build.Manifest("2", next), Path.Combine(root, "Game"));
            var plan = remote.files.Where(f => f.path.StartsWith("Data/")).ToList();

            // Apply must roll back and then rethrow the original exception type.
            Assert.Throws<FileNotFoundException>(() => InstallTransaction.Apply(root, remote, GameFiles.Load(root), plan));

            Assert.Equal(old["Data/a.pak"], File.ReadAllBytes(Path.Combine(root, "Game/Data/a.pak")));
            Assert.Equal(old["Data/b.pak"], File.ReadAllBytes(Path.Combine(root, "Game/Data/b.pak")));
            Assert.Equal(oldManifest, Read(root, "game-manifest.json"));
            // The staged a.pak goes back to Update instead of being lost.
            Assert.Equal(next["Data/a.pak"], File.ReadAllBytes(Path.Combine(root, "Update/Data/a.pak")));
            Assert.False(InstallTransaction.Pending(root));
        }

        [Fact]
        public void RecoverUndoesAJournalLeftByAnInterruptedRun()
        {
            // As Apply leaves it when the process dies after moving a.pak and new.pak in, before the manifest.
            var root = Build.Installed("1", Build.Core());
            var oldManifest = Read(root, "game-manifest.json");
            var folder = Path.Combine(root, InstallTransaction.DirectoryName);
            // Game holds the newer contents, while previous/ keeps the displaced original a.pak.
            // new.pak has no previous copy because it did not exist before.
            Build.Write(root, new Dictionary<string, byte[]>
            {
                { "Game/Data/a.pak", new byte[] { 2 } },
                { "Game/Data/new.pak", new byte[] { 3 } },
                { InstallTransaction.DirectoryName + "/previous/Game/Data/a.pak", new byte[] { 1 } },
            });
            File.WriteAllText(Path.Combine(folder, "next-manifest"), "{}");
            // In the journal, hadFile marks a path that has an old copy to restore, and install
            // marks a path that was already moved in. new.pak has hadFile false, so Recover
            // returns it to Update and leaves nothing in its place.
            File.WriteAllText(Path.Combine(folder, "pending.json"), new JavaScriptSerializer().Serialize(new[]
            {
                new InstallTransaction.Change { path = "Game/Data/a.pak", hadFile = true, install = true },
                new InstallTransaction.Change { path = "Game/Data/new.pak", install = true },
                new InstallTransaction.Change { path = "game-manifest.json", hadFile = true, install = true },
            }));
            Assert.True(InstallTransaction.Pending(root));

            // Recover returns true when it found a journal and undid it.
            Assert.True(InstallTransaction.Recover(root));

            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(root, "Game/Data/a.pak")));
            Assert.False(File.Exists(Path.Combine(root, "Game/Data/new.pak")));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(root, "Update/Data/a.pak")));
            Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(root, "Update/Data/new.pak")));
            Assert.Equal(oldManifest, Read(root, "game-manifest.json"));
            Assert.False(InstallTransaction.Pending(root));
            // A second call finds no journal and returns false.
            Assert.False(InstallTransaction.Recover(root));
        }

        [Fact]
        public void SecondLockThrowsWhileOneIsHeld()
        {
            var root = Build.Folder();
            // While the first lock is held, a second Lock throws IOException; once the first is
            // disposed, the lock can be taken again.
            using (InstallTransaction.Lock(root))
                Assert.Throws<IOException>(() => InstallTransaction.Lock(root));
            InstallTransaction.Lock(root).Dispose();
        }
    }
}
