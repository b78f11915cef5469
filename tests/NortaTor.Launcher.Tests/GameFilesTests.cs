/*
 * Exercises the manifest layer that the launcher's verify and update paths rely on. Load reads
 * game-manifest.json from a launcher folder, and Parse validates manifest JSON against a game
 * folder. Verify hashes the installed files against the manifest entries, and CoreInstalled checks
 * the core files. Every test builds its own temporary install through Build, so the tests share no
 * state. The verify test runs twice over one install, first clean and then after four kinds of
 * damage, to show that each damaged file is reported exactly once.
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
    public class GameFilesTests
    {
        [Fact]
        public void VerifyReportsEachMissingResizedChangedOrBadBlockFileOnce()
        {
            var files = Build.Core();
            files["Data/missing.pak"] = Build.Bytes(1000, 1);
            files["Data/resized.pak"] = Build.Bytes(1000, 2);
            files["Data/changed.pak"] = Build.Bytes(1000, 3);
            // At 3 MiB + 500 bytes this file is longer than one block, so Build.Entries also
            // records four block hashes: three full blocks and a 500-byte tail.
            files["Data/blocks.pak"] = Build.Bytes(3 * Build.MiB + 500, 4);
            var root = Build.Installed("1", files);
            var game = Path.Combine(root, "Game");

            // As VerifyCli calls it.
            var clean = GameFiles.Verify(game, GameFiles.Load(root), CancellationToken.None, null);
            Assert.Empty(clean.failures);
            // checkedFiles counts every manifest entry, the core files included.
            Assert.Equal(files.Count, clean.checkedFiles);

            File.Delete(Path.Combine(game, "Data/missing.pak"));
            // Writes 999 zero bytes, one byte short of the recorded size.
            File.WriteAllBytes(Path.Combine(game, "Data/resized.pak"), new byte[999]);
            // Keeps the same size but uses a different seed, so only the hash differs.
            File.WriteAllBytes(Path.Combine(game, "Data/changed.pak"), Build.Bytes(1000, 30));
            var blocks = files["Data/blocks.pak"].ToArray();
            // Flips every bit of one byte inside the third block, at offset 2 MiB + 7, while the
            // file length stays unchanged.
            blocks[2 * Build.MiB + 7] ^= 0xFF;
            File.WriteAllBytes(Path.Combine(game, "Data/blocks.pak"), blocks);

            var damaged = GameFiles.Verify(game, GameFiles.Load(root), CancellationToken.None, null);
            var bad = new[] { "Data/blocks.pak", "Data/changed.pak", "Data/missing.pak", "Data/resized.pak" };
            // The paths are sorted ordinally before comparing, so the order in which Verify
            // reports them does not matter.
            Assert.Equal(bad, damaged.badPaths.OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal(4, damaged.failures.Count);
            // A deleted file is still counted as checked.
            Assert.Equal(files.Count, damaged.checkedFiles);
        }

        /// <summary>
        /// Serialises the core entries after change has edited the list, so each bad case differs
        /// from a valid manifest by one edit.
        /// </summary>
        static string Json(Action<List<FileEntry>> change)
        {
            var entries = Build.Entries(Build.Core()).ToList();
            change(entries);
            return Build.Manifest("1", entries.ToArray());
        }

        /// <summary>
        /// The default hash is 64 'a' characters, which has the right form but matches no real
        /// content, so Parse is tested on shape alone.
        /// </summary>
        static FileEntry Entry(string path, long size = 10, string sha = null)
        {
            return new FileEntry { path = path, size = size, sha256 = sha ?? new string('a', 64) };
        }

        [Fact]
        public void ParseRejectsUnsafeDuplicateMalformedOrIncompleteLists()
        {
            var game = Path.Combine(Build.Folder(), "Game");
            // A backslash-separated path on its own parses. The duplicate case below pairs a
            // forward-slash path with one that differs from it only in separator and letter case.
            Assert.NotNull(GameFiles.Parse(Json(e => e.Add(Entry("Data\\a.pak"))), game));

            // In order, the bad cases are: a parent-folder escape, a rooted path, a case and
            // separator duplicate, a non-hex hash, a 63-character hash, two block hashes where
            // three 1 MiB blocks are needed, and three 1000-byte blocks, which are refused even
            // though the count matches.
            var bad = new List<string>
            {
                Json(e => e.Add(Entry("../outside.pak"))),
                Json(e => e.Add(Entry(Path.Combine(Path.GetTempPath(), "rooted.pak")))),
                Json(e => { e.Add(Entry("Data/a.pak")); e.Add(Entry("data\\A.pak")); }),
                Json(e => e.Add(Entry("Data/a.pak", sha: "zz" + new string('a', 62)))),
                Json(e => e.Add(Entry("Data/a.pak", sha: new string('a', 63)))),
                Json(e => e.Add(new FileEntry { path = "Data/a.pak", size = 3 * Build.MiB, sha256 = new string('a', 64), chunk = Build.MiB, chunks = new[] { new string('b', 64), new string('b', 64) } })),
                Json(e => e.Add(new FileEntry { path = "Data/a.pak", size = 3 * 1000, sha256 = new string('a', 64), chunk = 1000, chunks = Enumerable.Repeat(new string('b', 64), 3).ToArray() })),
            };
            // Removing any one core entry must make the manifest invalid.
            foreach (var core in Build.Core().Keys)
                bad.Add(Json(e => e.RemoveAll(f => f.path == core)));
            // A zero-size core entry does not count as that core file.
            bad.Add(Json(e => e.Single(f => f.path == "NortaTor.exe").size = 0));
            // Every rejection must surface as InvalidDataException; any other exception type fails
            // the test.
            foreach (var json in bad)
                Assert.Throws<InvalidDataException>(() => GameFiles.Parse(json, game));
        }

        [Fact]
        public void CoreInstalledFollowsTheSizesOnDisk()
        {
            var root = Build.Installed("1", Build.Core());
            var game = Path.Combine(root, "Game");
            var manifest = GameFiles.Load(root);
            Assert.True(manifest.CoreInstalled(game));

            // Growing a core file by a single byte is enough for CoreInstalled to report false.
            File.AppendAllText(Path.Combine(game, "UnityPlayer.dll"), "x");
            Assert.False(manifest.CoreInstalled(game));
            File.Delete(Path.Combine(game, "UnityPlayer.dll"));
            Assert.False(manifest.CoreInstalled(game));
        }
    }
}
