/*
 * Tests Installer against real temporary folders and the current user's registry. IsSetup decides
 * whether a folder still needs setup, and Target picks the install folder. Install copies the
 * assembly containing Installer and registers an uninstall entry, and Uninstall removes the game
 * data and that entry.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NortaTor.Launcher;
using Xunit;

namespace NortaTor.Launcher.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// This per-user uninstall key is written by Install and removed by Uninstall.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NortaTor";

        [Fact]
        public void OnlyAFolderWithoutMarkerManifestOrGameIsSetup()
        {
            // An empty folder counts as setup; the marker file, game-manifest.json or a Game
            // folder each make it not.
            Assert.True(Installer.IsSetup(Build.Folder()));
            foreach (var file in new[] { Installer.Marker, "game-manifest.json" })
            {
                var root = Build.Folder();
                File.WriteAllText(Path.Combine(root, file), "");
                Assert.False(Installer.IsSetup(root));
            }
            var withGame = Build.Folder();
            Directory.CreateDirectory(Path.Combine(withGame, "Game"));
            Assert.False(Installer.IsSetup(withGame));
        }

        [Fact]
        public void TargetAddsNortaTorOnlyToAFolderNamedOtherwise()
        {
            var games = Path.Combine(Build.Folder(), "Games");
            // The name is appended to a folder with a different name, while a folder already named
            // that way, in any letter case, is used as it is.
            Assert.Equal(Path.Combine(games, "NortaTor"), Installer.Target(games));
            Assert.Equal(Path.Combine(games, "nortator"), Installer.Target(Path.Combine(games, "nortator")));
        }

        [Fact]
        public void InstallCopiesTheLauncherAndRegistersItsUninstaller()
        {
            var folder = Path.Combine(Build.Folder(), "NortaTor");

            var exe = Installer.Install(folder, false, 0);

            Assert.Equal(Path.Combine(folder, Installer.ExeName), exe);
            Assert.Equal(File.ReadAllBytes(typeof(Installer).Assembly.Location), File.ReadAllBytes(exe));
            Assert.True(File.Exists(Path.Combine(folder, Installer.Marker)));
            // Install writes the marker, so the folder no longer counts as setup.
            Assert.False(Installer.IsSetup(folder));
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                // The exe path is quoted, because it may contain spaces, and is followed by
                // --uninstall.
                Assert.Equal("\"" + exe + "\" --uninstall", key.GetValue("UninstallString"));
                Assert.Equal(folder, key.GetValue("InstallLocation"));
            }
        }

        [Fact]
        public void UninstallRemovesGameFoldersListedFilesAndTheEntry()
        {
            var folder = Path.Combine(Build.Folder(), "NortaTor");
            Installer.Install(folder, false, 0);
            foreach (var directory in new[] { "Game", "Update", InstallTransaction.DirectoryName })
                Directory.CreateDirectory(Path.Combine(folder, directory, "Data"));
            foreach (var file in new[] { "game-manifest.json", "update-result.json", "NortaTor Launcher.exe.old" })
                File.WriteAllText(Path.Combine(folder, file), "");
            File.WriteAllText(Path.Combine(folder, "saves.txt"), "kept");

            // The last step starts cmd.exe to delete the running exe, which this machine lacks.
            Record.Exception(() => Installer.Uninstall(folder));

            // Only the launcher exe and the unlisted saves.txt remain; the three folders and three
            // named files are gone.
            Assert.Equal(new[] { Path.Combine(folder, Installer.ExeName), Path.Combine(folder, "saves.txt") },
                Directory.GetFileSystemEntries(folder).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }
    }
}
