/*
 * Provides shared fixtures for the tests. Build makes temporary folders, seeded content, SHA-256
 * hex strings, manifests and installed layouts, and UpdateServer serves a folder over HTTP on
 * loopback. A test usually makes files with Core and Bytes, then installs them with Installed or
 * publishes them with UpdateServer.Publish, and runs launcher code against them. UpdateServer sets
 * NORTATOR_UPDATE_URL when it is built and clears it on Dispose, so tests that use it cannot
 * overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NortaTor.Launcher;

namespace NortaTor.Launcher.Tests
{
    /// <summary>Temporary folders, game builds and manifests for the tests.</summary>
    static class Build
    {
        /// <summary>
        /// Size of one block in bytes; it is also the default block size for Entries.
        /// </summary>
        public const int MiB = 1048576;

        public static string Folder()
        {
            // A GUID in N format gives each call a fresh, unique folder under the temp path.
            var path = Path.Combine(Path.GetTempPath(), "nortator-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static byte[] Bytes(int length, int seed)
        {
            var data = new byte[length];
            // The same length and seed always give the same bytes, so tests can rebuild expected
            // content, while different seeds give different content.
            new Random(seed).NextBytes(data);
            return data;
        }

        public static string Sha(byte[] data, int offset = 0, int length = -1)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data, offset, length < 0 ? data.Length - offset : length)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The three core files every manifest needs.</summary>
        public static Dictionary<string, byte[]> Core()
        {
            return new Dictionary<string, byte[]>
            {
                { "NortaTor.exe", Encoding.UTF8.GetBytes("game executable") },
                { "UnityPlayer.dll", Encoding.UTF8.GetBytes("unity player") },
                { "NortaTor_Data/globalgamemanagers", Encoding.UTF8.GetBytes("game data") },
            };
        }

        /// <summary>Entries for the files; those longer than one block of chunk bytes get block hashes.</summary>
        public static FileEntry[] Entries(IDictionary<string, byte[]> files, int chunk = MiB)
        {
            return files.Select(pair =>
            {
                var entry = new FileEntry { path = pair.Key, size = pair.Value.Length, sha256 = Sha(pair.Value) };
                // A file of exactly chunk bytes gets no block hashes; only longer files get them.
                if (pair.Value.Length > chunk)
                {
                    entry.chunk = chunk;
                    // Ceiling division: 4 MiB + 300 bytes with 1 MiB blocks gives 5 blocks, and
                    // Math.Min makes the last hash cover only the 300-byte tail.
                    entry.chunks = Enumerable.Range(0, (pair.Value.Length + chunk - 1) / chunk)
                        .Select(i => Sha(pair.Value, i * chunk, Math.Min(chunk, pair.Value.Length - i * chunk))).ToArray();
                }
                return entry;
            }).ToArray();
        }

        public static string Manifest(string build, FileEntry[] entries)
        {
            // version repeats build, and totalBytes is the sum of every entry's size.
            return new JavaScriptSerializer().Serialize(new GameManifest { build = build, version = build, files = entries, totalBytes = entries.Sum(e => e.size) });
        }

        public static string Manifest(string build, IDictionary<string, byte[]> files)
        {
            return Manifest(build, Entries(files));
        }

        public static void Write(string folder, IDictionary<string, byte[]> files)
        {
            foreach (var pair in files)
            {
                var path = Path.Combine(folder, pair.Key);
                // Creates the parent folders for nested keys such as Data/a.pak.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, pair.Value);
            }
        }

        /// <summary>A launcher folder with the build installed under Game and its game-manifest.json.</summary>
        public static string Installed(string build, IDictionary<string, byte[]> files)
        {
            var root = Folder();
            Write(Path.Combine(root, "Game"), files);
            File.WriteAllText(Path.Combine(root, "game-manifest.json"), Manifest(build, files));
            return root;
        }
    }

    /// <summary>
    /// The update server as the tests need it: a static HTTP host on 127.0.0.1 serving a temporary
    /// folder, honouring single byte ranges. NORTATOR_UPDATE_URL points at its latest.json while it runs.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Folder = Build.Folder();
        public readonly string Url;
        /// <summary>Each request as "path range", range empty when none was asked.</summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public UpdateServer()
        {
            GameUpdater.ConfigureNetwork();
            // Binding to port 0 lets the OS choose a free port, which is read and then released
            // for the HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // Serving runs on a background task, so the constructor returns once the listener is
            // up.
            Task.Run(() => Serve());
            // The variable is set last, after the listener is running.
            Environment.SetEnvironmentVariable("NORTATOR_UPDATE_URL", Url + "latest.json");
        }

        /// <summary>Publishes a build: latest.json, manifest.json and the files under files/.</summary>
        public void Publish(string build, IDictionary<string, byte[]> files, string manifestBuild = null)
        {
            Build.Write(Path.Combine(Folder, "files"), files);
            // manifestBuild lets the manifest's build differ from the one announced in
            // latest.json.
            File.WriteAllText(Path.Combine(Folder, "manifest.json"), Build.Manifest(manifestBuild ?? build, files));
            Put("latest.json", new JavaScriptSerializer().Serialize(new LatestInfo { build = build, manifest = "manifest.json", files = "files/" }));
        }

        public void Put(string path, string text) { Put(path, Encoding.UTF8.GetBytes(text)); }

        public void Put(string path, byte[] data)
        {
            Build.Write(Folder, new Dictionary<string, byte[]> { { path, data } });
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and that ends the loop.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                // Each request is answered on its own task, so concurrent downloads do not wait on
                // each other.
                Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // Unescaping maps a request for my%20level.pak to the file whose name contains a
                // space.
                string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
                string range = context.Request.Headers["Range"] ?? "";
                // The request is recorded before the lookup, so requests that get a 404 are logged
                // too.
                Requests.Enqueue(relative + " " + range);
                string path = Path.Combine(Folder, relative);
                if (!File.Exists(path)) { response.StatusCode = 404; return; }
                byte[] data = File.ReadAllBytes(path);
                long start = 0, end = data.Length - 1;
                // Only a single "bytes=start-[end]" range is understood. For example,
                // "bytes=100000-" on a 300000-byte file gives start 100000, end 299999, status 206
                // and Content-Range "bytes 100000-299999/300000".
                if (range.StartsWith("bytes="))
                {
                    var bounds = range.Substring(6).Split('-');
                    start = long.Parse(bounds[0]);
                    // An explicit end is clamped to the last byte of the file.
                    if (bounds[1] != "") end = Math.Min(end, long.Parse(bounds[1]));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
                }
                // A range is inclusive at both ends, hence the +1; with no range the whole file is
                // sent.
                response.ContentLength64 = end - start + 1;
                response.OutputStream.Write(data, (int)start, (int)(end - start + 1));
            }
            catch (Exception) { }
            finally { try { response.Close(); } catch (Exception) { } }
        }

        public void Dispose()
        {
            // The variable is cleared before the listener closes, so later code does not find a
            // URL with nothing serving it.
            Environment.SetEnvironmentVariable("NORTATOR_UPDATE_URL", null);
            listener.Close();
        }
    }
}
