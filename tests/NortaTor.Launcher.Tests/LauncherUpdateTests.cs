/*
 * Tests the launcher's self-update. NewerLauncher decides whether an announcement describes a
 * complete, higher version. DownloadLauncher fetches that version, checks it and stages it next to
 * the running exe, and SwapLauncher swaps it in and keeps the old copy. The class shares the
 * update-server collection because the download comes from an UpdateServer.
 */
using System;
using System.IO;
using System.Threading;
using NortaTor.Launcher;
using Xunit;

namespace NortaTor.Launcher.Tests
{
    [Collection("update server")]
    public class LauncherUpdateTests
    {
        /// <summary>
        /// The defaults form a complete announcement, and each case breaks one field.
        /// </summary>
        static LauncherInfo Info(string version, string sha = null, string url = "launcher/new.exe", long size = 10)
        {
            return new LauncherInfo { version = version, url = url, sha256 = sha ?? new string('a', 64), size = size };
        }

        [Fact]
        public void OnlyACompleteAnnouncementOfAHigherVersionIsNewer()
        {
            var running = typeof(GameUpdater).Assembly.GetName().Version;
            // Raises the build component of the launcher assembly's own version, so the value is
            // higher whatever version is running.
            var higher = new Version(running.Major, running.Minor, running.Build + 1).ToString();
            Assert.True(GameUpdater.NewerLauncher(Info(higher)));
            Assert.False(GameUpdater.NewerLauncher(Info(running.ToString())));
            Assert.False(GameUpdater.NewerLauncher(Info("0.9")));
            Assert.False(GameUpdater.NewerLauncher(Info("not a version")));
            // A hash that is not 64 characters, an empty url or a zero size each make the
            // announcement incomplete.
            Assert.False(GameUpdater.NewerLauncher(Info(higher, sha: "abc")));
            Assert.False(GameUpdater.NewerLauncher(Info(higher, url: "")));
            Assert.False(GameUpdater.NewerLauncher(Info(higher, size: 0)));
            Assert.False(GameUpdater.NewerLauncher(null));
        }

        [Fact]
        public void DownloadedLauncherIsCheckedAndSwappedIn()
        {
            using (var server = new UpdateServer())
            {
                var fresh = Build.Bytes(70000, 7);
                server.Put("launcher/new.exe", fresh);
                var folder = Build.Folder();
                var exe = Path.Combine(folder, Installer.ExeName);
                File.WriteAllText(exe, "old launcher");

                // The announced size is right but the hash belongs to other bytes, so the download
                // must be rejected on content.
                var bad = Info("9.0", sha: Build.Sha(Build.Bytes(70000, 8)), size: fresh.Length);
                Assert.Throws<InvalidDataException>(() => GameUpdater.DownloadLauncher(bad, exe, CancellationToken.None));

                var staged = GameUpdater.DownloadLauncher(Info("9.0", sha: Build.Sha(fresh), size: fresh.Length), exe, CancellationToken.None);
                // The download is staged beside the exe with .new appended to its name.
                Assert.Equal(exe + ".new", staged);
                GameUpdater.SwapLauncher(exe, staged);

                Assert.Equal(fresh, File.ReadAllBytes(exe));
                // The previous launcher is kept as .old, and the staged file is moved away.
                Assert.Equal("old launcher", File.ReadAllText(exe + ".old"));
                Assert.False(File.Exists(staged));
            }
        }
    }
}
