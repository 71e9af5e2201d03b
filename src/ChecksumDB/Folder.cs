/*
 * Builds an in-memory tree of a directory's files with MD5 checksums, stores it as a binary cache,
 * and compares two trees to produce download and delete lists. ChecksumDB.ReadFolder sizes the
 * directory and loads the previous cache for that path. Folder.ReadFolder then walks the
 * directory, reusing cached checksums where a file's size and timestamp are unchanged and hashing
 * the rest, and the new tree is written back as the cache. Folder.Compare walks one tree against
 * another. Progress and byte counters are static fields of ChecksumDB, shared by every instance
 * and reset at the start of each scan and compare.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;

namespace ChecksumDB
{
    /// <summary>
    /// One directory level: its files and subfolders, each keyed by bare name rather than by path.
    /// </summary>
    public class Folder
    {

        /// <summary>
        /// OrdinalIgnoreCase means names differing only in case share one key, and Add throws on
        /// the second.
        /// </summary>
        public Dictionary<String, FileEntry> FileEntries = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<String, Folder> Folders = new Dictionary<string, Folder>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adds the contents of the directory at path to this folder. cache is the same level of
        /// the previous tree, or null, and entries are matched by name. The md5 instance is shared
        /// by the whole recursion, and progress also serves as the lock object around its own
        /// updates.
        /// </summary>
        public void ReadFolder(string path, Folder cache, System.Security.Cryptography.MD5 md5, IProgressHandler progress)
        {

            String[] files = Directory.GetFiles(path);

            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                FileEntry entry = new FileEntry();
                // Without a cache hit the entry keeps size and timestamp zero, so the check below
                // hashes the file unless its size and timestamp are also zero.
                if (cache != null && cache.FileEntries.ContainsKey(fileName))
                {
                    entry = cache.FileEntries[fileName];
                }

                var fi = new System.IO.FileInfo(file);

                lock (progress)
                {
                    progress.ScanTask = "Scanning " + System.IO.Path.GetFileName(file);
                    // Fraction of all bytes processed so far. TotalDone is advanced only after
                    // this line, so with 250 of 1000 bytes done it reports 0.25 while the current
                    // file is handled.
                    progress.ScanProgress = (float)ChecksumDB.TotalDone / ChecksumDB.TotalSize;
                }

                string csum = entry.Checksum;
                // A cached checksum is reused only when both the size and the UTC last-write time,
                // as a FILETIME value, equal the cached values.
                if (
                    fi.LastWriteTimeUtc.ToFileTimeUtc() != entry.TimeStamp ||
                    fi.Length != entry.FileSize
                    )
                {
                    // recompute the checksum if the timestamp or size doesn't match the cache
                    csum = System.BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
                }

                // Counted whether the file was hashed or reused, so progress measures bytes
                // examined, not bytes read.
                ChecksumDB.TotalDone += fi.Length;

                // A new entry is stored so that the current size and timestamp are recorded, even
                // when the checksum came from the cache.
                FileEntries.Add(fileName, new FileEntry
                {
                    Checksum = csum,
                    FileSize = fi.Length,
                    TimeStamp = fi.LastWriteTimeUtc.ToFileTimeUtc()
                });
            }

            // Recurse into subdirectories of this directory.
            string[] subdirectoryEntries = Directory.GetDirectories(path);
            foreach (string subdirectory in subdirectoryEntries)
            {

                Folder sFolder = new Folder();
                // Takes the last path component under either separator; for example, "mods/addons"
                // gives "addons".
                string[] sSplit = subdirectory.Split(new char[] { '\\', '/' });

                string sDirName = sSplit[sSplit.Length - 1];

                //if the directory ends with a backslash then the name will be empty, and you need the length-2 item
                if (string.IsNullOrWhiteSpace(sDirName)) sDirName = sSplit[sSplit.Length - 2];
                // Directories named .a3s are neither recorded nor scanned, though DirSize still
                // counts their bytes, so progress can finish below 1.
                if (sDirName == ".a3s") continue;

                Folder cacheFolder = null;
                if (cache != null && cache.Folders.ContainsKey(sDirName))
                {
                    cacheFolder = cache.Folders[sDirName];
                }

                // Passes the matching cached subfolder, or null, so cache reuse stays aligned
                // level by level.
                sFolder.ReadFolder(subdirectory, cacheFolder, md5, progress);
                Folders.Add(sDirName, sFolder);
            }
        }

        /// <summary>
        /// Writes depth-first: the file count, then the name, checksum, size and timestamp of each
        /// file, then the subfolder count, then each subfolder's name followed by its own contents.
        /// The static ReadFolder below reads this exact order, so the two must change together.
        /// </summary>
        public void SaveFolder(BinaryWriter w)
        {
            w.Write(FileEntries.Count);
            foreach (var entry in FileEntries)
            {
                w.Write(entry.Key);
                w.Write(entry.Value.Checksum);
                w.Write(entry.Value.FileSize);
                w.Write(entry.Value.TimeStamp);
            }
            w.Write(Folders.Count);
            foreach (var entry in Folders)
            {
                w.Write(entry.Key);
                entry.Value.SaveFolder(w);
            }
        }

        /// <summary>
        /// Rebuilds a folder from the SaveFolder layout, recursing once per subfolder. A repeated
        /// name, ignoring case, makes Add throw, and ReadCache treats any exception as no cache.
        /// </summary>
        public static Folder ReadFolder(BinaryReader r)
        {
            Folder output = new Folder();
            int fileCount = r.ReadInt32();
            for (int i = 0; i < fileCount; i++)
            {
                string file = ReadEntryName(r);
                output.FileEntries.Add(file, new FileEntry
                {
                    Checksum = r.ReadString(),
                    FileSize = r.ReadInt64(),
                    TimeStamp = r.ReadInt64()
                });
            }
            int folderCount = r.ReadInt32();
            for (int i = 0; i < folderCount; i++)
            {
                string folder = ReadEntryName(r);
                output.Folders.Add(folder, ReadFolder(r));
            }
            return output;
        }

        /// <summary>
        /// Rejects empty, "." and ".." names and names containing a separator, so each key stays a
        /// single path component when Compare joins it with a backslash.
        /// </summary>
        private static string ReadEntryName(BinaryReader r)
        {
            string name = r.ReadString();
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new char[] { '\\', '/' }) >= 0)
                throw new FormatException("Invalid entry name in checksum data: " + name);
            return name;
        }

        /// <summary>
        /// Treats this folder as the wanted state and other as the existing one, with null when the
        /// folder is absent there. Files missing from other, or differing in size or checksum, are
        /// added to filesToDownload and their sizes to BytesRequired. Timestamps are ignored. Below
        /// the root, files and folders that exist only in other are listed for deletion. Output
        /// paths are path, then a backslash, then the name.
        /// </summary>
        public void Compare(Folder other, string path, List<string> filesToDownload, List<string> filesToDelete, List<string> foldersToDelete, bool root = true)
        {

            if (!root && other != null)
            {
                //we delete old files if we aren't at the root because we want to keep all files in the repo's directory root.  Sorry remote folder dumpers.
                foreach (var file in other.FileEntries.Keys)
                {
                    if (!FileEntries.ContainsKey(file))
                        filesToDelete.Add(path + "\\" + file);
                }
                foreach (var folder in other.Folders.Keys)
                {
                    // A folder found only in other is listed once as a whole, and its contents are
                    // not walked.
                    if (!Folders.ContainsKey(folder))
                        foldersToDelete.Add(path + "\\" + folder);
                }
            }

            foreach (var entry in FileEntries)
            {
                // Example: a 100-byte a.pbo absent from other adds path\a.pbo to the download list
                // and 100 to BytesRequired.
                if (other == null || !other.FileEntries.ContainsKey(entry.Key))
                {
                    ChecksumDB.BytesRequired += entry.Value.FileSize;
                    filesToDownload.Add(path + "\\" + entry.Key);
                    continue;
                }
                else
                {
                    FileEntry otherEntry = other.FileEntries[entry.Key];
                    if (otherEntry.FileSize != entry.Value.FileSize || otherEntry.Checksum != entry.Value.Checksum)
                    {
                        ChecksumDB.BytesRequired += entry.Value.FileSize;
                        filesToDownload.Add(path + "\\" + entry.Key);
                        continue;
                    }
                }

            }

            //recurse through folders
            foreach (var folder in Folders)
            {
                // A subfolder absent from other recurses with null, which lists every file beneath
                // it for download.
                Folder otherFolder = null;
                if (other != null && other.Folders.ContainsKey(folder.Key))
                {
                    otherFolder = other.Folders[folder.Key];
                }
                string pth = path + "\\" + folder.Key;
                // root is false from here down, so deletions apply at every level below the top.
                folder.Value.Compare(otherFolder, pth, filesToDownload, filesToDelete, foldersToDelete, false);
            }
        }
    }

    /// <summary>
    /// Owns the root Folder of one scanned tree and the static counters shared by all scans and
    /// compares.
    /// </summary>
    public class ChecksumDB
    {
        public Folder RootFolder = new Folder();
        /// <summary>
        /// TotalSize and TotalDone feed the progress fraction, and BytesRequired totals the sizes
        /// that Compare queues for download. Because they are static, scans running at the same
        /// time would share them.
        /// </summary>
        public static long TotalSize = 0;
        public static long TotalDone = 0;
        public static long BytesRequired = 0;


        /// <summary>
        /// The cache name is the uppercase hex MD5 of the UTF-8 folder string plus ".hashcache", so
        /// different spellings of one directory get separate caches. Returns an empty string when
        /// LocalAppData names no existing directory.
        /// </summary>
        public static string GetCacheFilename(string folder)
        {
            string cacheName = System.BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(folder))).Replace("-", "") + ".hashcache";
            string localAppData = Environment.GetEnvironmentVariable("LocalAppData");
            if (Directory.Exists(localAppData))
                return localAppData + "\\Arma 3\\ASORSYNC2\\" + cacheName;
            else
                return "";
        }


        /// <summary>
        /// Returns null when the cache file is missing or when reading or parsing it throws, in
        /// which case every file gets hashed.
        /// </summary>
        public static ChecksumDB ReadCache(string folder)
        {
            string cacheFile = GetCacheFilename(folder);
            if (!System.IO.File.Exists(cacheFile)) return null;
            try
            {
                var data = ReadAllBytes(cacheFile);
                return ReadFromStream(new MemoryStream(data));
            }
            catch
            {
                return null;
            }
        }

        public static ChecksumDB ReadFromStream(Stream stream)
        {
            BinaryReader r = new BinaryReader(stream);
            ChecksumDB output = new ChecksumDB();
            output.RootFolder = Folder.ReadFolder(r);
            return output;
        }

        public void SaveCache(string folder)
        {
            string cacheFile = GetCacheFilename(folder);
            // The parameter is reused to hold the cache file's directory, which is created if
            // needed.
            folder = Path.GetDirectoryName(cacheFile);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // The whole tree is serialized into memory before the file is opened for writing.
            var ms = new MemoryStream();
            SaveToStream(ms);
            WriteAllBytes(cacheFile, ms.ToArray());
        }

        public void SaveToStream(Stream stream)
        {
            BinaryWriter w = new BinaryWriter(stream);
            RootFolder.SaveFolder(w);
        }

        /// <summary>
        /// Sums file lengths recursively over all subdirectories, including .a3s folders that the
        /// scan skips.
        /// </summary>
        private static long DirSize(DirectoryInfo d)
        {
            long size = 0;
            // Calculate the number of bytes in all files in directory 
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }
            // Add subdirectory. 
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                size += DirSize(di);
            }
            return size;
        }


        /// <summary>
        /// Full scan: resets the counters, sizes the tree for progress, walks it using the previous
        /// cache, and saves the new cache. Throws DirectoryNotFoundException if path does not
        /// exist. A failure to save the cache is only logged as a warning.
        /// </summary>
        public static ChecksumDB ReadFolder(string path, IProgressHandler progress)
        {
            BytesRequired = 0;
            TotalDone = 0;

            lock (progress)
            {
                progress.ScanTask = "Checking size of " + path;
                progress.ScanProgress = (float)ChecksumDB.TotalDone / ChecksumDB.TotalSize;
            }

            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException("ChecksumDb Error - Can't find folder " + path);

            TotalSize = DirSize(new DirectoryInfo(path));

            Folder output = new Folder();
            string[] directories = Directory.GetDirectories(path);
            var md5 = System.Security.Cryptography.MD5.Create();

            var cache = ReadCache(path);
            Folder cacheFolder = cache == null ? null : cache.RootFolder;
            output.ReadFolder(path, cacheFolder, md5, progress);

            ChecksumDB db = new ChecksumDB
            {
                RootFolder = output
            };
            try
            {
                db.SaveCache(path);
            }
            catch (Exception e)
            {
                progress.Logger.Log(ASORSYNC.Logging.LogLevel.Warning, e);
            }


            var filesToDownload = new List<string>();
            var filesToDelete = new List<string>();
            var foldersToDelete = new List<string>();
            // Comparing the tree with itself yields empty lists and leaves BytesRequired and
            // TotalDone at zero.
            db.Compare(db, filesToDownload, filesToDelete, foldersToDelete);

            lock (progress)
            {
                progress.ScanTask = "Finished scanning " + path + ".";
            }
            return db;
        }

        /// <summary>
        /// With the default includeRoot of false, Folder.Compare gets root set to true, so
        /// top-level entries that exist only in other are kept. The default path "\" makes every
        /// output path begin with a doubled backslash.
        /// </summary>
        public void Compare(ChecksumDB other, List<string> filesToDownload, List<string> filesToDelete, List<String> foldersToDelete, bool includeRoot = false, string path = "\\")
        {
            BytesRequired = 0;
            TotalDone = 0;
            RootFolder.Compare(other == null ? null : other.RootFolder, path, filesToDownload, filesToDelete, foldersToDelete, !includeRoot);
        }

        public long SizeOf(string filePath)
        {
            // Empty parts are dropped, so leading or doubled backslashes are tolerated. Lookups
            // ignore case, and a missing folder or file throws KeyNotFoundException from the
            // indexers.
            var pathParts = (from t in filePath.Split('\\') where t.Length > 0 select t).ToArray();
            Folder currentFolder = RootFolder;
            for (int i = 0; i < pathParts.Length - 1; i++)
            {
                currentFolder = currentFolder.Folders[pathParts[i]];
            }
            string fileName = pathParts[pathParts.Length - 1];
            return currentFolder.FileEntries[fileName].FileSize;
        }
        /// <summary>
        /// FileShare.ReadWrite lets a file that another process holds open for writing still be
        /// read. Files longer than Int32.MaxValue bytes make Convert.ToInt32 throw.
        /// </summary>
        static byte[] ReadAllBytes(string fileName)
        {
            byte[] buffer = null;
            using (FileStream fs = System.IO.File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int len = Convert.ToInt32(fs.Length);
                buffer = new byte[len];
                fs.Read(buffer, 0, len);
            }
            return buffer;
        }
        /// <summary>
        /// FileMode.Create replaces any existing file.
        /// </summary>
        static void WriteAllBytes(string fileName, byte[] bytes)
        {
            using (FileStream fs = System.IO.File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                fs.Write(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>
    /// Receives scan status. Callers lock on the handler object itself while setting its
    /// properties.
    /// </summary>
    public interface IProgressHandler
    {
        string ScanTask { set; }
        float ScanProgress { set; }
        ASORSYNC.Logging.IASORSYNC2Logger Logger { get; set; }
    }

}
