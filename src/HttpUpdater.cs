/*
 * Checks the published build description, compares every file the server lists with the local game
 * folder, and downloads only the files that differ into a staging folder before handing them to an
 * install step. Run takes a lock and recovers any interrupted install. RunLocked then fetches the
 * file list, picks the files to fetch, checks free space, downloads up to six files at once and
 * refuses to install while the game is running. Each file is fetched whole with resume, block by
 * block from its previous copy, or in parallel blocks, and each one is checked with SHA-256 before
 * its .part file is renamed. Progress fields are shared by all worker threads and changed with
 * Interlocked. Static helpers download a new launcher beside the running one and swap it in by
 * renaming.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Web.Script.Serialization;

namespace NortaTor.Launcher {
    // Online status: player counts per game mode.
    public sealed class OnlineMode {
        public string mode;
        public int    players;
    }

    public sealed class OnlineStats {
        public int        online;     // players connected to the server right now
        public int        inMatches;  // how many of them are in a running match
        public OnlineMode[] modes;
    }

    /// <summary>
    /// Describes a downloadable launcher. NewerLauncher accepts it only with a url, a 64-character
    /// sha256, a positive size and a version above the running assembly's.
    /// </summary>
    public sealed class LauncherInfo {
        public string version;
        public string url;
        public string sha256;
        public long   size;
    }

    /// <summary>
    /// Shape of the published build description, filled by JavaScriptSerializer from the JSON.
    /// FetchLatest rejects it unless build, manifest and files are set.
    /// </summary>
    public sealed class LatestInfo {
        /// <summary>
        /// Must equal the build named inside the manifest, or RunLocked throws.
        /// </summary>
        public string build;
        public string manifest;      // файл со списками файлов
        public string files;         // подпапка с файлами
        public long   totalBytes;
        public string[] notes;
        public LauncherInfo launcher;
    }

    /// <summary>
    /// One instance per update run. Several download threads write the public counters at once
    /// while progress is read elsewhere, so Done and Network change only through Interlocked, and a
    /// failed attempt subtracts what it added.
    /// </summary>
    public sealed class GameUpdater {
        // Address of the published build description; an environment variable can override it.
        public const string DefaultUrl = "https://downloads.example/downloads/pc/latest.json";

        /// <summary>
        /// Concurrent block workers inside one file. Six files at a time with eight workers each
        /// gives up to 48 connections, which matches the limit set in ConfigureNetwork.
        /// </summary>
        private const int BlockWorkers = 8;

        /// <summary>
        /// An unset or empty variable falls back to DefaultUrl.
        /// </summary>
        public static string LatestUrl() {
            string env = Environment.GetEnvironmentVariable("NORTATOR_UPDATE_URL");
            return string.IsNullOrEmpty(env) ? DefaultUrl : env;
        }

        /// <summary>
        /// Process-wide settings, so they belong before the first request; connection limits apply
        /// to service points created after they are set.
        /// </summary>
        public static void ConfigureNetwork() {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 48;   // parallel downloads
        }

        /// <summary>
        /// Every request gets the same agent and timeouts: 30 s for the response and 60 s per read.
        /// With fresh set, caches are bypassed; the description and manifest use it, while file and
        /// range downloads pass false.
        /// </summary>
        private static HttpWebRequest Request(Uri url, bool fresh) {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "NortaTorLauncher/" + Assembly.GetExecutingAssembly().GetName().Version;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            if (fresh) req.CachePolicy = new HttpRequestCachePolicy(
                HttpRequestCacheLevel.NoCacheNoStore);
            return req;
        }

        /// <summary>
        /// Registering Abort lets cancellation interrupt a blocking GetResponse or read. The check
        /// after ReadToEnd makes a cancel that lands during the read still end in
        /// OperationCanceledException.
        /// </summary>
        private static string GetString(Uri url, CancellationToken token) {
            var req = Request(url, true);
            using (token.Register(req.Abort))
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                string text = reader.ReadToEnd();
                token.ThrowIfCancellationRequested();
                return text;
            }
        }

        // Relative entries in the manifest are resolved against the manifest address.
        public static Uri Relative(string value) {
            // Standard Uri resolution: a bare file name resolves to the folder of the build
            // description, and an absolute URL is used as is.
            return new Uri(new Uri(LatestUrl()), value);
        }

        /// <summary>
        /// Throws InvalidDataException when the parsed object is null or lacks build, manifest or
        /// files, so callers get either a usable description or an exception.
        /// </summary>
        public static LatestInfo FetchLatest(CancellationToken token) {
            string json = GetString(new Uri(LatestUrl()), token);
            var latest = new JavaScriptSerializer().Deserialize<LatestInfo>(json);
            if (latest == null || string.IsNullOrEmpty(latest.build) ||
                string.IsNullOrEmpty(latest.manifest) || string.IsNullOrEmpty(latest.files))
                throw new InvalidDataException("Сервер вернул неполные данные о сборке.");
            return latest;
        }

        /// <summary>
        /// TryParse fails on a null or malformed version, so such info counts as not newer. For
        /// example, published 1.2.0 against a running 1.1.5 returns true; 1.1.5 against 1.1.5
        /// returns false.
        /// </summary>
        public static bool NewerLauncher(LauncherInfo info) {
            Version v;
            return info != null && !string.IsNullOrEmpty(info.url) && info.sha256 != null &&
                   info.sha256.Length == 64 && info.size > 0 && Version.TryParse(info.version, out v) &&
                   v > Assembly.GetExecutingAssembly().GetName().Version;
        }

        public  long   Total;        // bytes of all planned downloads
        /// <summary>
        /// Counts bytes accounted for, whether downloaded, copied from an old file or already on
        /// disk. A failed attempt subtracts its share again.
        /// </summary>
        public  long   Done;
        public  long   Network;      // bytes fetched over the network this session
        /// <summary>
        /// Set once after the comparison. FilesDone is incremented per finished file from the
        /// parallel loop.
        /// </summary>
        public  int    FilesTotal;
        public  int    FilesDone;
        /// <summary>
        /// Volatile so a progress reader on another thread sees fresh text. With parallel workers,
        /// Current shows whichever worker wrote last.
        /// </summary>
        public volatile string Stage   = "";
        public  volatile string Current = "";

        private readonly string root;          // folder with the launcher
        /// <summary>
        /// Receives plain-text summary and retry lines.
        /// </summary>
        private readonly Action<string> log;

        public GameUpdater(string root, Action<string> log) {
            this.root = root;
            this.log = log;
        }

        /// <summary>
        /// Game files live under Game and downloads are staged under Update, both beside the
        /// launcher; game-manifest.json sits directly in root.
        /// </summary>
        private string GameRoot { get { return Path.Combine(root, "Game"); } }
        private string Staging  { get { return Path.Combine(root, "Update"); } }

        // Compares the local build with the published one and downloads only what changed.
        // Returns the installed manifest.
        public GameManifest Run(LatestInfo latest, GameManifest local,
                                ICollection<string> repair, CancellationToken token) {
            // The lock is held across recovery, download and install, so two runs cannot share the
            // staging folder. When Recover returns true, the caller's manifest may not match disk,
            // so it is reloaded from game-manifest.json or set to null.
            using (InstallTransaction.Lock(root)) {
                if (InstallTransaction.Recover(root))
                    local = File.Exists(Path.Combine(root, "game-manifest.json"))
                        ? GameFiles.Load(root) : null;
                return RunLocked(latest, local, repair, token);
            }
        }

        private GameManifest RunLocked(LatestInfo latest, GameManifest local,
                                       ICollection<string> repair, CancellationToken token) {
            Stage = "Получаю список файлов";
            // The build check rejects a manifest whose build differs from the one the description
            // announced.
            var remote = GameFiles.Parse(GetString(Relative(latest.manifest), token), GameRoot);
            if (remote.build != latest.build)
                throw new InvalidDataException("Список файлов на сервере не совпадает с объявленной сборкой.");

            // Case-insensitive to match Windows paths. A later duplicate path in the local
            // manifest overwrites an earlier one.
            var installed = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            if (local != null) foreach (var f in local.files) installed[f.path] = f;

            Stage = "Сравниваю файлы";
            var todo = new List<FileEntry>();
            foreach (var f in remote.files) {
                token.ThrowIfCancellationRequested();
                Current = f.path;
                string dest = GameFiles.Resolve(GameRoot, f.path);
                // Only existence and size are checked here; content is judged by the record or by
                // hashing below.
                bool present = File.Exists(dest) && new FileInfo(dest).Length == f.size;
                FileEntry have;
                // True when the local manifest already records this exact size and hash.
                bool current = installed.TryGetValue(f.path, out have) &&
                               have.size == f.size &&
                               string.Equals(have.sha256, f.sha256, StringComparison.OrdinalIgnoreCase);
                bool doubted = repair != null && repair.Contains(f.path);
                if (present && current && !doubted) continue;
                if (present && !current && string.Equals(Hash(dest, token), f.sha256, StringComparison.OrdinalIgnoreCase)) continue;
                todo.Add(f);
            }
            // Full sizes, even for files partly staged or later copied block by block from the old
            // file.
            Total = todo.Sum(f => f.size);
            FilesTotal = todo.Count;

            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root)));
            long available = drive.AvailableFreeSpace;
            // Estimates the missing bytes per file: if a finished staged file or its .part exists,
            // its length is subtracted, plus a 256 MiB margin for the whole run. Example: a 1000
            // MB file with 600 MB in its .part needs 400 MB; a finished staged file of full size
            // needs 0.
            long needed = todo.Sum(f => { string staged = GameFiles.Resolve(Staging, f.path);
                        string existing = File.Exists(staged) ? staged : staged + ".part";
                        return File.Exists(existing) ? Math.Max(0L, f.size - new FileInfo(existing).Length) : f.size; })
                       + 256L * 1024 * 1024;
            // Skipped when nothing is queued, so a full disk does not fail a run with nothing to
            // download.
            if (todo.Count > 0 && available < needed)
                throw new IOException("Недостаточно места на диске: нужно " + Gb(needed) +
                                      " ГБ, свободно " + Gb(available) + " ГБ.");

            log("update " + remote.build + " files=" + todo.Count + " bytes=" + Total);

            if (todo.Count > 0) {
                Stage = "Скачиваю";
                var baseUri = Relative(latest.files);
                try {
                    // Largest files start first, so the longest downloads overlap the many small
                    // ones; at most six files run at a time.
                    Parallel.ForEach(todo.OrderByDescending(f => f.size),
                        new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = token }, delegate(FileEntry f) {
                        Fetch(f, baseUri, token);
                        Interlocked.Increment(ref FilesDone);
                    });
                } catch (AggregateException e) {
                    token.ThrowIfCancellationRequested();
                    throw e.Flatten().InnerExceptions.First();
                }
            }
            token.ThrowIfCancellationRequested();

            Stage = "Устанавливаю";
            Current = "";
            // Checked after downloading, so a running game blocks only the install; staged files
            // remain in Update and are reused by the next run.
            if (GameRunning())
                throw new InvalidOperationException("Закрой игру, чтобы установить обновление.");

            // Apply receives both manifests and the downloaded list. The staging folder is removed
            // only after it returns, and a failure to remove it does not fail the run.
            InstallTransaction.Apply(root, remote, local, todo);
            try { if (Directory.Exists(Staging)) Directory.Delete(Staging, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Stage = "Готово";
            log("update applied " + remote.build);
            return remote;
        }

        private bool GameRunning() {
            return GameRunning(root);
        }
        /// <summary>
        /// Matches by full executable path under Game, so a copy started from another folder does
        /// not count. Processes whose main module cannot be read are skipped.
        /// </summary>
        public static bool GameRunning(string root) {
            string target = Path.Combine(root, "Game", "NortaTor.exe");
            foreach (var p in Process.GetProcessesByName("NortaTor")) {
                try { if (string.Equals(p.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { /* insufficient rights or the process has already exited */ }
                finally { p.Dispose(); }
            }
            return false;
        }

        /// <summary>
        /// Binary gigabytes with one decimal, e.g. 1610612736 bytes gives 1.5.
        /// </summary>
        private static string Gb(long bytes) { return (bytes / 1073741824.0).ToString("0.0"); }

        // Downloads one file with resume support; verifies its checksum afterwards.
        private void Fetch(FileEntry f, Uri baseUri, CancellationToken token) {
            // The download goes to part. After verification it is renamed to done, and the space
            // check and later runs treat the existence of done as a finished file.
            string part = GameFiles.Resolve(Staging, f.path) + ".part";
            string old = GameFiles.Resolve(GameRoot, f.path);
            Directory.CreateDirectory(Path.GetDirectoryName(GameFiles.Resolve(Staging, f.path)));

            string done = GameFiles.Resolve(Staging, f.path);
            // A staged file from an earlier run is reused only when its size and hash match; its
            // size is still added to Done. Otherwise it is deleted and fetched again.
            if (File.Exists(done)) {
                if (new FileInfo(done).Length == f.size &&
                    string.Equals(Hash(done, token), f.sha256, StringComparison.OrdinalIgnoreCase)) {
                    Interlocked.Add(ref Done, f.size); return;
                }
                File.Delete(done);
            }

            // Each path segment is escaped on its own, so the slashes stay separators, e.g.
            // data/my file.pak becomes data/my%20file.pak.
            Uri url = new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/" +
                              string.Join("/", f.path.Split('/').Select(Uri.EscapeDataString)));
            // Block copying needs chunk hashes and an existing old file. Parallelizable is tried
            // first and also works without an old file.
            bool perBlock = f.chunks != null && f.chunk > 0 && File.Exists(old);
            // Retry only failures that another download attempt can plausibly fix.
            for (int attempt = 1; ; attempt++) {
                // Holds what this attempt added to Done, so a failure can take exactly that amount
                // back out.
                long counted = 0;
                Current = f.path;
                try {
                    if (Parallelizable(f)) FetchBlocksParallel(f, url, File.Exists(old) ? old : null, part, token, ref counted);
                    else if (perBlock) FetchBlocks(f, url, old, part, token, ref counted);
                    else FetchWhole(url, part, f.size, f.sha256, token, ref counted);
                    // File.Move fails if the target exists; done was either absent or deleted
                    // above.
                    File.Move(part, done);
                    break;
                } catch (Exception e) {
                    Interlocked.Add(ref Done, -counted);
                    if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                    // A checksum failure deletes the .part so the retry starts from zero. Network
                    // and disk errors keep it for resume. Any other exception is rethrown at once.
                    if (e is InvalidDataException) { try { File.Delete(part); } catch (IOException) { } }
                    else if (!(e is WebException) && !(e is IOException)) throw;
                    log("download retry " + attempt + " " + f.path + ": " + e.Message);
                    // Six attempts in all. The waits are 2, 4, 8, 16 and then 30 seconds (1 <<
                    // attempt, capped at 30), and cancellation ends a wait early.
                    if (attempt >= 6) throw new IOException("Не удалось скачать " + f.path + ": " + e.Message, e);
                    token.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Min(30, 1 << attempt)));
                }
            }
        }

        // Downloads `url` into `part`, resuming a partial file and verifying the whole file hash.
        public void FetchWhole(Uri url, string part, long size, string sha256,
                               CancellationToken token, ref long counted) {
            // Resume needs the bytes already written to be hashed too,
            // so the final check covers the whole file.
            SHA256 sha = SHA256.Create();
            try {
                using (var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                                 FileShare.None, 1048576)) {
                    // A .part longer than the expected size cannot be a prefix of this file, so it
                    // is emptied and downloaded from zero.
                    long have = file.Length;
                    if (have > size) { file.SetLength(0); have = 0; }

                    var buffer = new byte[1048576];
                    // Hashing the bytes already on disk first makes the final SHA-256 cover old
                    // and new bytes alike. For example, 300 MB on disk is read and hashed, then
                    // bytes from 300 MB onward are requested.
                    HashPrefix(file, sha, have, buffer, token);
                    Interlocked.Add(ref Done, have); counted += have;
                    if (have < size) {
                        var req = Request(url, false);
                        if (have > 0) req.AddRange(have);
                        using (token.Register(req.Abort))
                        using (var resp = (HttpWebResponse)req.GetResponse()) {
                            // A resume is accepted only as a 206 response whose Content-Range
                            // starts exactly at have. A full 200 body or a different offset
                            // appended after the prefix would produce a wrong file.
                            if (have > 0 && (resp.StatusCode != HttpStatusCode.PartialContent ||
                                !(resp.Headers["Content-Range"] ?? "").StartsWith("bytes " + have + "-"))) {
                                // The server ignored the range: start over.
                                Interlocked.Add(ref Done, -have); counted -= have;
                                have = 0;
                                file.SetLength(0);
                                // The hash object already contains the discarded prefix, so a new
                                // one replaces it.
                                sha.Dispose(); sha = SHA256.Create();
                            }
                            file.Position = have;
                            using (var input = resp.GetResponseStream()) {
                                int n;
                                // Reads never go past size, so extra body bytes are not written. A
                                // short body ends the loop early and is caught by the length check
                                // below.
                                while (have < size && (n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, size - have))) > 0) {
                                    token.ThrowIfCancellationRequested();
                                    file.Write(buffer, 0, n);
                                    sha.TransformBlock(buffer, 0, n, null, 0);
                                    have += n;
                                    Interlocked.Add(ref Done, n);
                                    Interlocked.Add(ref Network, n);
                                    counted += n;
                                }
                            }
                        }
                    }
                    // An early end of stream throws IOException, which Fetch retries while keeping
                    // the .part for resume.
                    if (file.Length != size) throw new IOException("Соединение прервалось.");
                    sha.TransformFinalBlock(buffer, 0, 0);
                }
                // A mismatch throws InvalidDataException. Fetch then deletes the .part;
                // DownloadLauncher deletes it and tries once more.
                if (!string.Equals(Hex(sha.Hash), sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма не совпала.");
            } finally { sha.Dispose(); }
        }

        // Downloads only the chunks where the old file differs from the new one and
        // copies the unchanged ones locally, verifying both sources against the manifest.
        private void FetchBlocks(FileEntry f, Uri url, string old, string part,
                                 CancellationToken token, ref long counted) {
            SHA256 sha = SHA256.Create();
            try {
                using (var src = new FileStream(old, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                using (var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1048576)) {
                    // Keep the part of the file already downloaded and verified (resume support).
                    long have = Math.Min(file.Length / f.chunk * f.chunk, f.size);
                    file.SetLength(have);
                    var buffer = new byte[f.chunk];
                    HashPrefix(file, sha, have, buffer, token);
                    Interlocked.Add(ref Done, have); counted += have;
                    file.Position = have;

                    // One manifest hash per chunk. The last chunk may be shorter, so length is
                    // capped at the bytes left.
                    for (int i = (int)(have / f.chunk); i < f.chunks.Length; i++) {
                        token.ThrowIfCancellationRequested();
                        long pos = (long)i * f.chunk;
                        int length = (int)Math.Min(f.chunk, f.size - pos);

                        bool copied = false;
                        // The old file is read at the same offset, so only chunks that stayed in
                        // place can be reused; changed or moved chunks are downloaded.
                        if (src.Length >= pos + length) {                       // unchanged chunk: local copy
                            src.Position = pos;
                            ReadExactly(src, buffer, length);
                            copied = string.Equals(BlockHash(buffer, length), f.chunks[i],
                                                   StringComparison.OrdinalIgnoreCase);
                        }
                        if (!copied) {
                            FetchRange(url, pos, length, buffer, token);
                            if (!string.Equals(BlockHash(buffer, length), f.chunks[i], StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Контрольная сумма блока не совпала.");
                            // Network counts only downloaded bytes, while Done counts copied and
                            // downloaded bytes alike.
                            Interlocked.Add(ref Network, length);
                        }
                        file.Write(buffer, 0, length);
                        sha.TransformBlock(buffer, 0, length, null, 0);
                        Interlocked.Add(ref Done, length); counted += length;
                    }
                    file.Flush();
                    sha.TransformFinalBlock(buffer, 0, 0);
                }
                // Unlike FetchWhole, a whole-file mismatch here deletes the .part before throwing.
                if (!string.Equals(Hex(sha.Hash), f.sha256, StringComparison.OrdinalIgnoreCase)) {
                    File.Delete(part);
                    throw new InvalidDataException("Контрольная сумма не совпала.");
                }
            } finally { sha.Dispose(); }
        }

        /// <summary>
        /// True only when the chunk list covers size exactly, the last chunk holding between 1 and
        /// chunk bytes, and there are at least four chunks. Example: 17 MiB with 4 MiB chunks needs
        /// exactly 5 hashes and qualifies; 10 MiB needs 3 and does not.
        /// </summary>
        private static bool Parallelizable(FileEntry f) {
            return f.chunks != null && f.chunk > 0 && f.chunks.Length >= 4 &&
                   (long)f.chunks.Length * f.chunk >= f.size &&
                   (long)(f.chunks.Length - 1) * f.chunk < f.size;
        }

        /// <summary>
        /// Per-thread state for the parallel loop. Each thread has its own handles and buffer, so
        /// no stream position is shared. FileShare.ReadWrite lets every worker write its own
        /// disjoint ranges of the same .part.
        /// </summary>
        private sealed class BlockWorker : IDisposable {
            public readonly FileStream Target, Source;
            public readonly byte[] Buffer;
            public BlockWorker(string part, string old, int chunk) {
                Target = new FileStream(part, FileMode.Open, FileAccess.ReadWrite,
                                        FileShare.ReadWrite, 65536);
                if (old != null) Source = new FileStream(old, FileMode.Open, FileAccess.Read,
                                                         FileShare.Read, 65536);
                Buffer = new byte[chunk];
            }
            public void Dispose() {
                // Flush(true) pushes written blocks to disk before the handle closes, so a later
                // resume reads them back.
                Target.Flush(true);
                Target.Dispose();
                if (Source != null) Source.Dispose();
            }
        }

        // Independent blocks can be downloaded and verified concurrently.
        private void FetchBlocksParallel(FileEntry f, Uri url, string old, string part,
                                         CancellationToken token, ref long counted) {
            // A .part of exactly the final size is taken as an earlier parallel attempt, and its
            // blocks are checked one by one. Any other length is resized to size, and the blocks
            // are then filled from the old file or the network.
            bool resume;
            using (var check = new FileStream(part, FileMode.OpenOrCreate,
                                              FileAccess.ReadWrite, FileShare.ReadWrite)) {
                resume = check.Length == f.size;
                if (!resume) check.SetLength(f.size);
            }
            // Collects this file's bytes across threads. It is added to counted in finally, so
            // Fetch can undo even a partly finished run.
            long local = 0;
            try {
                try {
                    Parallel.For(0, f.chunks.Length,
                        new ParallelOptions { MaxDegreeOfParallelism = BlockWorkers, CancellationToken = token },
                        () => new BlockWorker(part, old, f.chunk),
                        (i, state, w) => {
                            token.ThrowIfCancellationRequested();
                            long pos = (long)i * f.chunk;
                            int length = (int)Math.Min(f.chunk, f.size - pos);
                            bool have = false;
                            bool downloaded = false;
                            // Per block: keep what the .part already holds, else copy from the old
                            // file at the same offset, else download. Each source is accepted only
                            // if its hash matches the manifest.
                            if (resume) {
                                w.Target.Position = pos;
                                ReadExactly(w.Target, w.Buffer, length);
                                have = string.Equals(BlockHash(w.Buffer, length), f.chunks[i],
                                                     StringComparison.OrdinalIgnoreCase);
                            }
                            if (!have && w.Source != null && w.Source.Length >= pos + length) {
                                w.Source.Position = pos;
                                ReadExactly(w.Source, w.Buffer, length);
                                have = string.Equals(BlockHash(w.Buffer, length), f.chunks[i],
                                                     StringComparison.OrdinalIgnoreCase);
                                if (have) {      // keep the old-file copy: resume works
                                    w.Target.Position = pos;
                                    w.Target.Write(w.Buffer, 0, length);
                                }
                            }
                            if (!have) {
                                // FetchRange fills exactly length bytes or throws, so a short read
                                // never reaches the hash check.
                                FetchRange(url, pos, length, w.Buffer, token);
                                if (!string.Equals(BlockHash(w.Buffer, length), f.chunks[i], StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidDataException("Контрольная сумма блока не совпала.");
                                w.Target.Position = pos;
                                w.Target.Write(w.Buffer, 0, length);
                                downloaded = true;
                            }
                            Current = f.path;
                            Interlocked.Add(ref Done, length);
                            Interlocked.Add(ref local, length);
                            if (downloaded) Interlocked.Add(ref Network, length);
                            // Returning the worker hands it to this thread's next block; the last
                            // delegate disposes it when the thread finishes.
                            return w;
                        },
                        w => w.Dispose());
                } catch (AggregateException e) {
                    token.ThrowIfCancellationRequested();
                    throw e.Flatten().InnerExceptions.First();
                }
            } finally {
                counted += Interlocked.Read(ref local);
            }
        }

        /// <summary>
        /// Requests an inclusive range. For example, start 8388608 and length 4194304 ask for bytes
        /// 8388608-12582911. Any status other than 206 throws IOException, which Fetch retries.
        /// </summary>
        private static void FetchRange(Uri url, long start, int length, byte[] buffer,
                                       CancellationToken token) {
            var req = Request(url, false);
            req.AddRange(start, start + length - 1);
            using (token.Register(req.Abort))
            using (var resp = (HttpWebResponse)req.GetResponse()) {
                if (resp.StatusCode != HttpStatusCode.PartialContent)
                    throw new IOException("Сервер не поддерживает докачку.");
                using (var input = resp.GetResponseStream())
                    ReadExactly(input, buffer, length);
            }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. If the stream ends before length
        /// bytes arrive, it throws IOException.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int length) {
            int got = 0, n;
            while (got < length && (n = stream.Read(buffer, got, length - got)) > 0) got += n;
            if (got != length) throw new IOException("Соединение прервалось.");
        }

        // Feed an already-written part of a file into the running hash.
        private static void HashPrefix(FileStream file, HashAlgorithm sha, long length, byte[] buffer, CancellationToken token) {
            // Always starts from offset 0, whatever the current position; callers set Position
            // afterwards. A file shorter than length throws.
            file.Position = 0;
            long left = length;
            while (left > 0) {
                token.ThrowIfCancellationRequested();
                int n = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0) throw new IOException("Не удалось прочитать частично скачанный файл.");
                sha.TransformBlock(buffer, 0, n, null, 0);
                left -= n;
            }
        }

        /// <summary>
        /// Lowercase hex, compared case-insensitively with the manifest's hashes.
        /// </summary>
        private static string BlockHash(byte[] buffer, int length) {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(buffer, 0, length));
        }

        /// <summary>
        /// For example, the bytes 0xAB 0x01 become "ab01".
        /// </summary>
        private static string Hex(byte[] hash) {
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reads 1 MiB at a time and checks cancellation between reads. It is used both to judge
        /// installed files and to reuse staged ones.
        /// </summary>
        public static string Hash(string path, CancellationToken token) {
            var buffer = new byte[1048576];
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                             buffer.Length, FileOptions.SequentialScan))
            using (var sha = SHA256.Create()) {
                int n;
                while ((n = file.Read(buffer, 0, buffer.Length)) > 0) {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, n, null, 0);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }

        // Downloads the new launcher into a sibling .new file, verifying checksum and size.
        public static string DownloadLauncher(LauncherInfo info, string exe, CancellationToken token) {
            // A .new.part left by an earlier attempt is resumed. On a checksum mismatch it is
            // deleted and downloaded once more from zero; a second mismatch reaches the caller.
            string part = exe + ".new.part", fresh = exe + ".new";
            long written = 0;
            // A temporary instance supplies FetchWhole, which writes to instance counters; its log
            // discards every line.
            var updater = new GameUpdater(Path.GetDirectoryName(exe), delegate(string line) { });
            try { updater.FetchWhole(Relative(info.url), part, info.size, info.sha256, token, ref written); }
            catch (InvalidDataException) {
                File.Delete(part);
                written = 0;
                updater.FetchWhole(Relative(info.url), part, info.size, info.sha256, token, ref written);
            }
            // A .new left from an earlier run is replaced.
            if (File.Exists(fresh)) File.Delete(fresh);
            File.Move(part, fresh);
            return fresh;
        }

        // The running exe cannot be deleted or overwritten on Windows, but it can be renamed.
        public static void SwapLauncher(string exe, string fresh) {
            // Any previous .old backup is removed first, because File.Move fails when the target
            // exists.
            string old = exe + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            // If moving the new file in fails, the original is moved back before rethrowing, so
            // the exe path again holds the running launcher.
            try { File.Move(fresh, exe); } catch { File.Move(old, exe); throw; }
        }
    }
}
