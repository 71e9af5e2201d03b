/*
 * xUnit tests that build small folder trees in a private temporary directory and check ChecksumDB
 * scanning, cache reuse, the stream round trip, entry-name validation, comparison and size lookup.
 * Each instance makes its own directory and clears LocalAppData in the constructor. Dispose
 * restores the variable and deletes the directory, so a test only sees a cache when it sets the
 * variable itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ASORSYNC.Logging;
using Xunit;

// The library keeps static counters and reads the LocalAppData environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChecksumDB.Tests
{
    /// <summary>
    /// Records every scan task message and logged level for assertions; the constructor points
    /// Logger at itself so library warnings land in Logged.
    /// </summary>
    class Progress : IProgressHandler, IASORSYNC2Logger
    {
        public List<string> Tasks = new List<string>();
        public List<LogLevel> Logged = new List<LogLevel>();
        public string ScanTask { set { Tasks.Add(value); } }
        public float ScanProgress { set { } }
        public IASORSYNC2Logger Logger { get; set; }
        public Progress() { Logger = this; }
        public void Log(LogLevel level, Exception e) { Logged.Add(level); }
    }

    public class ChecksumDBTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID name keeps test directories apart, since xUnit builds a new class instance
        /// for each test.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "ChecksumDBTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor clears it, so Dispose can put the original value back.
        /// </summary>
        readonly string savedLocalAppData = Environment.GetEnvironmentVariable("LocalAppData");

        public ChecksumDBTests()
        {
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("LocalAppData", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LocalAppData", savedLocalAppData);
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Creates any missing parent folders before writing, and returns the absolute path so
        /// tests can read the file's metadata.
        /// </summary>
        string Write(string relativePath, string content)
        {
            string file = Path.Combine(temp, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        /// <summary>
        /// Gives uppercase hex with no separators, the form the Checksum assertions expect; UTF-8
        /// bytes match what File.WriteAllText writes by default.
        /// </summary>
        static string Md5(string content)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(content))).Replace("-", "");
        }

        [Fact]
        public void ReadFolderChecksumsEveryFileAndSkipsA3s()
        {
            string file = Write("mod/a.txt", "hello");
            Write("mod/sub/b.txt", "world!");
            // Sits under the root, yet the folder-key assertion expects only sub, so the .a3s
            // folder is left out of the tree.
            Write("mod/.a3s/index", "skipped");
            string root = Path.Combine(temp, "mod");
            var progress = new Progress();

            ChecksumDB db = ChecksumDB.ReadFolder(root, progress);

            FileEntry a = db.RootFolder.FileEntries["a.txt"];
            Assert.Equal(Md5("hello"), a.Checksum);
            Assert.Equal(5, a.FileSize);
            Assert.Equal(new FileInfo(file).LastWriteTimeUtc.ToFileTimeUtc(), a.TimeStamp);
            Assert.Equal(new[] { "sub" }, db.RootFolder.Folders.Keys.ToArray());
            Assert.Equal(Md5("world!"), db.RootFolder.Folders["sub"].FileEntries["b.txt"].Checksum);
            Assert.Equal("Finished scanning " + root + ".", progress.Tasks.Last());
            // A missing root throws rather than producing an empty tree.
            Assert.Throws<DirectoryNotFoundException>(() => ChecksumDB.ReadFolder(Path.Combine(temp, "missing"), progress));
        }

        [Fact]
        public void ReadFolderReusesCacheOnlyWhenSizeAndTimeMatch()
        {
            string same = Write("mod/same.txt", "same");
            string touched = Write("mod/touched.txt", "touched");
            string root = Path.Combine(temp, "mod");
            Directory.CreateDirectory(Path.Combine(temp, "appdata"));
            Environment.SetEnvironmentVariable("LocalAppData", Path.Combine(temp, "appdata"));

            ChecksumDB.ReadFolder(root, new Progress());
            // With LocalAppData set, a scan leaves a cache file at the path GetCacheFilename
            // derives from the root.
            Assert.True(File.Exists(ChecksumDB.GetCacheFilename(root)));

            var cache = new ChecksumDB();
            foreach (string file in new[] { same, touched })
            {
                var fi = new FileInfo(file);
                // Entries copy the real size and time but carry a fake checksum, so any reused
                // cache entry shows up as CACHED.
                cache.RootFolder.FileEntries.Add(fi.Name, new FileEntry { Checksum = "CACHED", FileSize = fi.Length, TimeStamp = fi.LastWriteTimeUtc.ToFileTimeUtc() });
            }
            // Moving touched.txt back by one file-time tick makes only its timestamp mismatch, so
            // its checksum must be recomputed while same.txt keeps CACHED.
            cache.RootFolder.FileEntries["touched.txt"].TimeStamp -= 1;
            cache.SaveCache(root);

            ChecksumDB db = ChecksumDB.ReadFolder(root, new Progress());
            Assert.Equal("CACHED", db.RootFolder.FileEntries["same.txt"].Checksum);
            Assert.Equal(Md5("touched"), db.RootFolder.FileEntries["touched.txt"].Checksum);

            // With the variable cleared again, the scan hashes same.txt afresh and logs exactly
            // one Warning.
            Environment.SetEnvironmentVariable("LocalAppData", null);
            var progress = new Progress();
            db = ChecksumDB.ReadFolder(root, progress);
            Assert.Equal(Md5("same"), db.RootFolder.FileEntries["same.txt"].Checksum);
            Assert.Equal(new[] { LogLevel.Warning }, progress.Logged);
        }

        [Fact]
        public void SaveToStreamThenReadFromStreamGivesTheSameTree()
        {
            Write("mod/a.txt", "hello");
            Write("mod/sub/deep/b.txt", "world!");
            ChecksumDB db = ChecksumDB.ReadFolder(Path.Combine(temp, "mod"), new Progress());
            var stream = new MemoryStream();

            db.SaveToStream(stream);
            stream.Position = 0;
            ChecksumDB read = ChecksumDB.ReadFromStream(stream);

            FileEntry a = read.RootFolder.FileEntries["a.txt"];
            Assert.Equal((Md5("hello"), 5L, db.RootFolder.FileEntries["a.txt"].TimeStamp), (a.Checksum, a.FileSize, a.TimeStamp));
            Assert.Equal(Md5("world!"), read.RootFolder.Folders["sub"].Folders["deep"].FileEntries["b.txt"].Checksum);
        }

        [Fact]
        public void ReadFromStreamRejectsInvalidEntryNames()
        {
            foreach (string name in new[] { "", ".", "..", "a/b", "a\\b" })
            {
                var stream = new MemoryStream();
                var w = new BinaryWriter(stream);
                // Each stream holds two integers followed by BinaryWriter's length-prefixed name;
                // every candidate, from empty to names with either separator, must fail with
                // FormatException.
                w.Write(0);
                w.Write(1);
                w.Write(name);
                stream.Position = 0;
                Assert.Throws<FormatException>(() => ChecksumDB.ReadFromStream(stream));
            }
        }

        [Fact]
        public void CompareListsDownloadsAndDeletesBelowTheRoot()
        {
            Write("source/new.txt", "new");
            Write("source/same.txt", "same");
            Write("source/sub/changed.txt", "abcd");
            Write("target/same.txt", "same");
            Write("target/extra.txt", "extra");
            Directory.CreateDirectory(Path.Combine(temp, "target", "extrafolder"));
            Write("target/sub/changed.txt", "wxyz");
            Write("target/sub/old.txt", "old");
            Directory.CreateDirectory(Path.Combine(temp, "target", "sub", "oldfolder"));
            ChecksumDB source = ChecksumDB.ReadFolder(Path.Combine(temp, "source"), new Progress());
            ChecksumDB target = ChecksumDB.ReadFolder(Path.Combine(temp, "target"), new Progress());
            var download = new List<string>();
            var deleteFiles = new List<string>();
            var deleteFolders = new List<string>();

            source.Compare(target, download, deleteFiles, deleteFolders);

            // Expected paths start with a double backslash and use backslash separators; order is
            // not asserted, hence the sort. new.txt is absent from the target and changed.txt
            // differs in content.
            Assert.Equal(new[] { "\\\\new.txt", "\\\\sub\\changed.txt" }, download.OrderBy(p => p));
            // Sum of the download sizes: new.txt has 3 bytes and changed.txt has 4, giving 7.
            Assert.Equal(7, ChecksumDB.BytesRequired);
            // Without the last argument, extra.txt and extrafolder at the root are not listed;
            // only entries missing from the source below the root are.
            Assert.Equal(new[] { "\\\\sub\\old.txt" }, deleteFiles);
            Assert.Equal(new[] { "\\\\sub\\oldfolder" }, deleteFolders);

            deleteFiles.Clear();
            deleteFolders.Clear();
            // Passing true also lists the root-level extras for deletion.
            source.Compare(target, new List<string>(), deleteFiles, deleteFolders, true);
            Assert.Equal(new[] { "\\\\extra.txt", "\\\\sub\\old.txt" }, deleteFiles.OrderBy(p => p));
            Assert.Equal(new[] { "\\\\extrafolder", "\\\\sub\\oldfolder" }, deleteFolders.OrderBy(p => p));
        }

        [Fact]
        public void SizeOfGivesTheSizeOfANestedFileFromTheDownloadList()
        {
            Write("mod/sub/deep/file.bin", "0123456789");
            ChecksumDB db = ChecksumDB.ReadFolder(Path.Combine(temp, "mod"), new Progress());
            var download = new List<string>();

            // With a null target the file lands in the download list, and SizeOf resolves that
            // path to the nested entry's 10 bytes.
            db.Compare(null, download, new List<string>(), new List<string>());

            Assert.Equal(10, db.SizeOf(download.Single()));
        }
    }
}
