/*
 * Loads the game's JSON file list, checks every entry and locates the core game files among them.
 * It then checks installed files against that list by size and SHA-256. Parse normalizes each
 * path, proves that it stays inside the game folder, rejects duplicates and bad hashes, and
 * records the executable, player and data entries that CoreInstalled later checks by size only.
 * Verify first filters out missing or resized files one by one. It then hashes whole files or
 * fixed-size blocks in parallel, with shared counters and failure lists guarded by a single lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NortaTor.Launcher
{
    /// <summary>
    /// When chunks is set, chunk is the block length in bytes and chunks holds one 64-character hex
    /// SHA-256 per block, in file order.
    /// </summary>
    public sealed class FileEntry { public string path; public string sha256; public long size; public int chunk; public string[] chunks; }
    public sealed class GameManifest
    {
        public string build; public string version; public long totalBytes; public FileEntry[] files;
        /// <summary>
        /// Only Parse assigns these, and never from a zero-size entry.
        /// </summary>
        internal FileEntry executable, unityPlayer, looseData, packedData;
        /// <summary>
        /// Needs the executable, the player, and at least one of the two data forms; each present
        /// one must exist with the listed length, and no hash is computed.
        /// </summary>
        internal bool CoreInstalled(string gameRoot){
            return Matches(gameRoot,executable)&&Matches(gameRoot,unityPlayer)&&(looseData!=null||packedData!=null)&&
                (looseData==null||Matches(gameRoot,looseData))&&(packedData==null||Matches(gameRoot,packedData));
        }
        static bool Matches(string root,FileEntry entry){
            if(entry==null)return false;
            var info=new FileInfo(GameFiles.Resolve(root,entry.path));
            try{return info.Exists&&info.Length==entry.size;}
            catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
        }
    }
    public sealed class LaunchSettings { public int width = 1280, height = 720; public bool fullscreen, minimize = true, autoUpdate = true; public string mode; public bool vsync; public int fps = -1; public Dictionary<string, string> keys = new Dictionary<string, string>(); }
    public sealed class VerifyResult
    {
        public int checkedFiles; public long bytes;
        public List<string> failures = new List<string>();
        public List<string> badPaths = new List<string>();
    }

    public static class GameFiles
    {
        /// <summary>
        /// Rejects blank or rooted paths, then requires the full path to start with root plus a
        /// trailing directory separator, so "..\x" under C:\G becomes C:\x and fails, and a sibling
        /// folder C:\G2 cannot match C:\G.
        /// </summary>
        public static string Resolve(string root, string relative)
        {
            if(string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("Недопустимый путь в списке файлов.");
            string path=Path.GetFullPath(Path.Combine(root,relative));
            if(!path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь выходит за пределы папки игры.");
            return path;
        }
        /// <summary>
        /// The list is read from root itself, but entries are resolved against its Game subfolder.
        /// </summary>
        public static GameManifest Load(string root){ return Parse(File.ReadAllText(Path.Combine(root,"game-manifest.json"),Encoding.UTF8),Path.Combine(root,"Game")); }
        public static GameManifest Parse(string json, string gameRoot)
        {
            var serializer=new JavaScriptSerializer{MaxJsonLength=16000000};
            var manifest=serializer.Deserialize<GameManifest>(json);
            // Accepts between 1 and 50,000 entries.
            if(manifest==null||manifest.files==null||manifest.files.Length==0||manifest.files.Length>50000) throw new InvalidDataException("Список файлов игры повреждён.");
            var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var f in manifest.files)
            {
                if(f==null||string.IsNullOrEmpty(f.path)) throw new InvalidDataException("Некорректная запись списка файлов.");
                // Forward slashes make duplicate detection and the core-file switch independent of
                // separator style; Resolve is called here only for its exceptions.
                f.path=f.path.Replace('\\','/');Resolve(gameRoot,f.path);
                if(f.size<0||f.sha256==null||f.sha256.Length!=64||!f.sha256.All(Uri.IsHexDigit)||!paths.Add(f.path)) throw new InvalidDataException("Некорректная запись списка файлов.");
                // Blocks must be at least 1 MiB and cover the file exactly: size 2,500,000 with
                // chunk 1,048,576 needs ceil(2.37) = 3 hashes.
                if(f.chunks!=null&&(f.chunk<1048576||f.chunks.Length!=(int)((f.size+f.chunk-1)/f.chunk)||f.chunks.Any(c=>c==null||c.Length!=64||!c.All(Uri.IsHexDigit)))) throw new InvalidDataException("Некорректные блоки в списке файлов.");
                // Empty files are still validated, but none can serve as a core file.
                if(f.size==0) continue;
                switch(f.path.ToLowerInvariant())
                {
                    case "nortator.exe":manifest.executable=f;break;
                    case "unityplayer.dll":manifest.unityPlayer=f;break;
                    case "nortator_data/globalgamemanagers":manifest.looseData=f;break;
                    case "nortator_data/data.unity3d":manifest.packedData=f;break;
                }
            }
            if(manifest.executable==null||manifest.unityPlayer==null||(manifest.looseData==null&&manifest.packedData==null)) throw new InvalidDataException("В списке файлов не хватает компонентов игры.");
            return manifest;
        }
        public static VerifyResult Verify(string root, GameManifest manifest, System.Threading.CancellationToken token, Action<int,long,string> progress)
        {
            var result=new VerifyResult();object gate=new object();
            var bad=new HashSet<string>(StringComparer.Ordinal);
            var left=new Dictionary<string,int>(StringComparer.Ordinal);
            var parts=new List<Tuple<FileEntry,string,int>>();
            // Reports each path at most once, even when several of its blocks fail.
            Action<FileEntry,string> fail=(f,why)=>{lock(gate){if(bad.Add(f.path)){result.failures.Add(f.path+" — "+why);result.badPaths.Add(f.path);}}};
            // Progress runs inside the lock on worker threads, so calls never overlap but must
            // return quickly.
            Action<FileEntry> finished=f=>{lock(gate){result.checkedFiles++;if(progress!=null)progress(result.checkedFiles,result.bytes,f.path);}};
            foreach(var e in manifest.files)
            {
                token.ThrowIfCancellationRequested();string path;
                // Files that fail here count as checked immediately and add no work items.
                try{path=Resolve(root,e.path);}catch(Exception){fail(e,"файл недоступен");finished(e);continue;}
                if(!File.Exists(path)){fail(e,"отсутствует");finished(e);continue;}
                if(new FileInfo(path).Length!=e.size){fail(e,"изменён размер");finished(e);continue;}
                // Only files with more than one block are split; index -1 marks a whole-file hash.
                if(e.chunks!=null&&e.chunk>0&&e.chunks.Length>1){left[e.path]=e.chunks.Length;for(int i=0;i<e.chunks.Length;i++)parts.Add(Tuple.Create(e,path,i));}
                else {left[e.path]=1;parts.Add(Tuple.Create(e,path,-1));}
            }
            // Orders work items largest first, by block length or file size, so the longest reads
            // start earliest.
            parts.Sort((a,b)=>(b.Item3<0?b.Item1.size:b.Item1.chunk).CompareTo(a.Item3<0?a.Item1.size:a.Item1.chunk));
            // Uses between 2 and 6 workers.
            var options=new ParallelOptions{CancellationToken=token,MaxDegreeOfParallelism=Math.Max(2,Math.Min(6,Environment.ProcessorCount))};
            // Each worker reuses one 1 MiB buffer of its own, created by the local-init delegate
            // and returned after every item.
            Parallel.ForEach(parts,options,()=>new byte[1024*1024],(item,state,buffer)=>
            {
                var e=item.Item1;
                try
                {
                    long offset=item.Item3<0?0:(long)item.Item3*e.chunk;
                    // For size 2,500,000, chunk 1,048,576 and index 2: offset 2,097,152 and
                    // expected 402,848.
                    long expected=item.Item3<0?e.size:Math.Min(e.chunk,e.size-offset);
                    using(var stream=new FileStream(item.Item2,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan))
                    using(var hash=SHA256.Create())
                    {
                        stream.Position=offset;long seen=0;
                        while(seen<expected)
                        {
                            token.ThrowIfCancellationRequested();
                            int read=stream.Read(buffer,0,(int)Math.Min(buffer.Length,expected-seen));
                            // A file that gets shorter during the read leaves seen below expected,
                            // which is then reported as a checksum mismatch.
                            if(read<=0)break;
                            hash.TransformBlock(buffer,0,read,buffer,0);seen+=read;
                        }
                        // Bytes actually read count toward the total even when the hash later
                        // fails.
                        hash.TransformFinalBlock(buffer,0,0);lock(gate){result.bytes+=seen;}
                        string expectedHash=item.Item3<0?e.sha256:e.chunks[item.Item3];
                        if(seen!=expected||!string.Equals(BitConverter.ToString(hash.Hash).Replace("-",""),expectedHash,StringComparison.OrdinalIgnoreCase))
                            fail(e,"контрольная сумма не совпадает");
                    }
                }
                catch(OperationCanceledException){throw;}
                catch(IOException){fail(e,"файл недоступен");}catch(UnauthorizedAccessException){fail(e,"нет доступа");}
                // The file counts as checked only when its last outstanding block finishes,
                // whether it passed or failed.
                bool finishedFile;lock(gate){finishedFile=(--left[e.path])==0;}
                if(finishedFile)finished(e);
                return buffer;
            },buffer=>{});
            return result;
        }
    }
}
