/*
 * Drives GameUpdater end to end against a local UpdateServer. FetchLatest reads the announcement
 * through NORTATOR_UPDATE_URL, the existing game-manifest.json is loaded if there is one, and Run
 * fetches and installs the plan. The tests cover a first install, a block-level delta, resuming a
 * partial download, repairing silently damaged files, and refusing inconsistent manifests. Each
 * test checks the bytes on disk, the recorded build and the byte count in Network. Because every
 * server rewrites the same environment variable, the class joins a collection whose tests run one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NortaTor.Launcher;
using Xunit;

namespace NortaTor.Launcher.Tests
{
    /// <summary>Tests that point NORTATOR_UPDATE_URL at their own server, one at a time.</summary>
    [CollectionDefinition("update server", DisableParallelization = true)]
    public class UpdateServerCollection { }

    [Collection("update server")]
    public class GameUpdaterTests
    {
        /// <summary>As UpdateCli runs it.</summary>
        static GameUpdater Update(string root, ICollection<string> repair = null)
        {
            // FetchLatest takes no URL; it reaches the server through the environment variable
            // that UpdateServer set.
            var latest = GameUpdater.FetchLatest(CancellationToken.None);
            // With no manifest on disk, local is null; the first-install test shows Run then
            // fetches everything.
            GameManifest local = File.Exists(Path.Combine(root, "game-manifest.json")) ? GameFiles.Load(root) : null;
            // The log callback discards every line.
            var updater = new GameUpdater(root, line => { });
            updater.Run(latest, local, repair, CancellationToken.None);
            return updater;
        }

        static void AssertInstalled(string root, string build, IDictionary<string, byte[]> files)
        {
            foreach (var pair in files)
                Assert.Equal(pair.Value, File.ReadAllBytes(Path.Combine(root, "Game", pair.Key)));
            Assert.Equal(build, GameFiles.Load(root).build);
            // After a finished run, neither the Update staging folder nor the transaction folder
            // may remain.
            Assert.False(Directory.Exists(Path.Combine(root, "Update")));
            Assert.False(Directory.Exists(Path.Combine(root, InstallTransaction.DirectoryName)));
        }

        [Fact]
        public void FirstInstallFetchesEveryFileIntoAnEmptyFolder()
        {
            using (var server = new UpdateServer())
            {
                var files = Build.Core();
                // The space in the name exercises URL escaping; the server unescapes the path
                // before looking the file up.
                files["Data/my level.pak"] = Build.Bytes(200000, 1);
                server.Publish("beta 1", files);
                var root = Build.Folder();

                var updater = Update(root);

                AssertInstalled(root, "beta 1", files);
                // Network equals the sum of all file sizes, because a first install has nothing on
                // disk to reuse.
                Assert.Equal(files.Values.Sum(f => (long)f.Length), updater.Network);
                Assert.False(File.Exists(Path.Combine(root, "launcher-update.lock")));
            }
        }

        [Fact]
        public void DeltaUpdateFetchesOnlyTheChangedBlockAndDropsRemovedFiles()
        {
            using (var server = new UpdateServer())
            {
                var old = Build.Core();
                // At 4 MiB + 300 bytes this file has five blocks: four full blocks and a 300-byte
                // tail.
                old["Data/big.pak"] = Build.Bytes(4 * Build.MiB + 300, 2);
                old["Data/dropped.pak"] = Build.Bytes(100, 3);
                var root = Build.Installed("beta 1", old);

                var next = Build.Core();
                var big = old["Data/big.pak"].ToArray();
                // Changes 100 bytes at the start of the fourth block, at offset 3 MiB, and leaves
                // every other block identical.
                for (int i = 0; i < 100; i++) big[3 * Build.MiB + i] ^= 0x5A;
                next["Data/big.pak"] = big;
                server.Publish("beta 2", next);

                var updater = Update(root);

                AssertInstalled(root, "beta 2", next);
                // Exactly one 1 MiB block is downloaded. The core files are unchanged, and the
                // other four blocks are taken from the installed copy.
                Assert.Equal(Build.MiB, updater.Network);
                // dropped.pak is not in the new build, so the update must delete it.
                Assert.False(File.Exists(Path.Combine(root, "Game", "Data/dropped.pak")));
            }
        }

        [Fact]
        public void InterruptedDownloadResumesWithARangeRequest()
        {
            using (var server = new UpdateServer())
            {
                var files = Build.Core();
                var pak = Build.Bytes(300000, 4);
                files["Data/a.pak"] = pak;
                server.Publish("beta 1", files);
                var root = Build.Folder();
                // A leftover .part file under Update holds the first 100000 bytes, as if an
                // earlier download had been cut off.
                Build.Write(Path.Combine(root, "Update"), new Dictionary<string, byte[]> { { "Data/a.pak.part", pak.Take(100000).ToArray() } });

                var updater = Update(root);

                AssertInstalled(root, "beta 1", files);
                // The resumed request asks for the range from byte 100000 to the end of the file.
                Assert.Contains("files/Data/a.pak bytes=100000-", server.Requests);
                // Network counts only the bytes fetched in this run, so the 100000 bytes already
                // present are subtracted.
                Assert.Equal(files.Values.Sum(f => (long)f.Length) - 100000, updater.Network);
            }
        }

        [Fact]
        public void ContentDamagedBehindAMatchingRecordIsFetchedOnlyWhenInTheRepairSet()
        {
            using (var server = new UpdateServer())
            {
                var files = Build.Core();
                files["Data/a.pak"] = Build.Bytes(5000, 5);
                server.Publish("beta 1", files);
                var root = Build.Installed("beta 1", files);
                var target = Path.Combine(root, "Game", "Data/a.pak");
                // The file keeps its size but gets new content, while game-manifest.json still
                // records the old hash.
                File.WriteAllBytes(target, Build.Bytes(5000, 50));

                // With no repair set, the update trusts the local record and plans no files,
                // leaving the damaged content in place.
                Assert.Equal(0, Update(root).FilesTotal);
                Assert.Equal(Build.Bytes(5000, 50), File.ReadAllBytes(target));

                // Naming the path in the repair set forces that one file to be fetched again.
                var repaired = Update(root, new List<string> { "Data/a.pak" });
                Assert.Equal(1, repaired.FilesTotal);
                AssertInstalled(root, "beta 1", files);
            }
        }

        [Fact]
        public void ManifestOfAnotherBuildOrIncompleteDescriptionIsRefused()
        {
            using (var server = new UpdateServer())
            {
                var old = Build.Core();
                var root = Build.Installed("beta 1", old);
                var next = Build.Core();
                next["Data/new.pak"] = Build.Bytes(100, 6);
                // latest.json announces beta 2, but the manifest it points at says beta 3.
                server.Publish("beta 2", next, manifestBuild: "beta 3");

                Assert.Throws<InvalidDataException>(() => Update(root));
                // The refusal leaves both the recorded build and the Game folder unchanged.
                Assert.Equal("beta 1", GameFiles.Load(root).build);
                Assert.False(File.Exists(Path.Combine(root, "Game", "Data/new.pak")));

                // Each of these announcements lacks one of the build, manifest and files fields.
                foreach (var json in new[] { "{\"manifest\":\"m.json\",\"files\":\"files/\"}", "{\"build\":\"2\",\"files\":\"files/\"}", "{\"build\":\"2\",\"manifest\":\"m.json\"}" })
                {
                    server.Put("latest.json", json);
                    Assert.Throws<InvalidDataException>(() => GameUpdater.FetchLatest(CancellationToken.None));
                }
            }
        }
    }
}
