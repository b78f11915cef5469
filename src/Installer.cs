/*
 * Installs, registers and removes a per-user copy of the launcher. IsSetup tells from the contents
 * of a folder whether the executable should act as a first-time installer. Install copies the
 * running executable and embedded fonts through InstallFiles, writes the marker, creates shortcuts
 * through the WScript.Shell COM object and writes an uninstall entry under HKCU whose command runs
 * the installed exe with --uninstall. Uninstall reverses those steps item by item and finally
 * deletes the running executable through a delayed cmd.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace NortaTor.Launcher
{
    // Marks a per-user setup so the same .exe can serve as the visible first
    // installer and the uninstaller.
    public static class Installer
    {
        public const string Marker = "launcher.install";
        public const string ExeName = "NortaTor Launcher.exe";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NortaTor";
        /// <summary>
        /// Each name is read from the manifest resource "Assets." plus the name; a name without
        /// such a resource is skipped silently.
        /// </summary>
        public static readonly string[] AssetNames = { "BebasNeue-Bold.otf" };

        public static bool IsSetup(string root)
        {
            // True only when none of marker, manifest or Game folder exist, so any one of them
            // marks the folder as an existing install.
            return !File.Exists(Path.Combine(root, Marker)) &&
                   !File.Exists(Path.Combine(root, "game-manifest.json")) &&
                   !Directory.Exists(Path.Combine(root, "Game"));
        }

        public static string DefaultFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "NortaTor");
        }

        public static string Target(string chosen)
        {
            // TrimEnd keeps GetFileName from returning empty for a trailing backslash: "D:\Games\"
            // becomes "D:\Games\NortaTor", while "D:\Games\nortator" is kept as is. A drive root
            // keeps its backslash, so "D:\" becomes "D:\NortaTor" and not the drive-relative "D:NortaTor".
            var full = Path.GetFullPath(chosen);
            if (full != Path.GetPathRoot(full)) full = full.TrimEnd('\\');
            if (!string.Equals(Path.GetFileName(full), "NortaTor", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(full, "NortaTor");
            return full;
        }

        public static void ExtractAssets(string root)
        {
            var assets = Path.Combine(root, "Assets");
            Directory.CreateDirectory(assets);
            foreach (var name in AssetNames)
            {
                var path = Path.Combine(assets, name);
                using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("Assets." + name))
                {
                    if (src == null) continue;
                    // Only length is compared; an existing file of equal length is kept.
                    if (File.Exists(path) && new FileInfo(path).Length == src.Length) continue;
                    // Copying to a unique temp name and then replacing means the font path never
                    // holds a half-written file; the finally removes the temp after any failure.
                    var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (var output = File.Create(temp))
                        {
                            src.CopyTo(output);
                            output.Flush(true);
                        }
                        if (File.Exists(path)) File.Replace(temp, path, null);
                        else File.Move(temp, path);
                    }
                    finally
                    {
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                }
            }
        }

        internal static string InstallFiles(string folder)
        {
            Directory.CreateDirectory(folder);
            var exe = Path.Combine(folder, ExeName);
            var self = Assembly.GetExecutingAssembly().Location;
            // Skips the copy when the running exe already is the target, since a file cannot be
            // copied onto itself.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
            {
                var temp = exe + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.Copy(self, temp);
                    if (File.Exists(exe)) File.Replace(temp, exe, null);
                    else File.Move(temp, exe);
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            ExtractAssets(folder);
            // Written after the exe and fonts, so IsSetup stops offering setup only once the files
            // are in place; the content is a UTC timestamp in round-trip format.
            File.WriteAllText(Path.Combine(folder, Marker), "installed " + DateTime.UtcNow.ToString("o") + Environment.NewLine, Encoding.UTF8);
            return exe;
        }

        public static string Install(string folder, bool desktop, long gameBytes)
        {
            var exe = InstallFiles(folder);
            if (desktop)
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NortaTor.lnk"), exe);
            // The Start menu shortcut is always created; the desktop one only on request.
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NortaTor.lnk"), exe);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "NortaTor");
                key.SetValue("Publisher", "NortaTor");
                key.SetValue("DisplayIcon", exe);
                key.SetValue("InstallLocation", folder);
                key.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                // Size in KB with a floor of 7000000000 bytes: gameBytes of 2 GB still gives
                // 7000000000 / 1024 = 6835937, and the result is clamped to fit the DWORD.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, Math.Max(gameBytes, 7000000000L) / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            return exe;
        }

        /// <summary>
        /// Late binding through the ProgID needs no interop reference; every error is swallowed, so
        /// a missing shortcut never fails the install.
        /// </summary>
        private static void Shortcut(string path, string exe)
        {
            try
            {
                var type = Type.GetTypeFromProgID("WScript.Shell");
                var shell = Activator.CreateInstance(type);
                var link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) });
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { exe + ",0" });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "NortaTor" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch (Exception) { }
        }

        public static void Uninstall(string root)
        {
            // Both shortcut paths are tried whether or not a desktop shortcut was made; each step
            // below catches its own errors so one locked item does not stop the rest.
            foreach (var shortcut in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NortaTor.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NortaTor.lnk") })
                try { if (File.Exists(shortcut)) File.Delete(shortcut); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
            foreach (var directory in new[] { "Game", "Update", "Assets", InstallTransaction.DirectoryName })
            {
                var path = Path.Combine(root, directory);
                try { if (Directory.Exists(path)) Directory.Delete(path, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // The launcher exe is not listed here because it is still running.
            foreach (var file in new[] { "game-manifest.json", Marker, "verification-result.json", "update-result.json",
                ExeName + ".old", ExeName + ".new", "Как запустить.txt", "Проверки и открытые баги.md" })
                try { var path = Path.Combine(root, file); if (File.Exists(path)) File.Delete(path); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            var self = Assembly.GetExecutingAssembly().Location;
            // ping -n 3 waits about two seconds so this process can exit and release its exe;
            // rmdir without /s removes root only if nothing else is left in it.
            var cleanup = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + self + "\" & rmdir \"" + root.TrimEnd('\\') + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            Process.Start(cleanup);
        }
    }
}
