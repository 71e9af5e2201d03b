/*
 * Command-line tool that scans a source folder and a target folder into checksum databases,
 * compares them, then prints the files to download with their sizes, the files and folders to
 * delete, and the total held in the static BytesRequired counter.
 */
using System;
using System.Collections.Generic;
using ASORSYNC.Logging;

namespace ChecksumDB.Example
{
    /// <summary>
    /// Acts as both progress handler and logger: scan task messages and logged exception messages
    /// are printed, while numeric scan progress is dropped.
    /// </summary>
    class ConsoleProgress : IProgressHandler, IASORSYNC2Logger
    {
        public string ScanTask { set { Console.WriteLine(value); } }
        public float ScanProgress { set { } }
        public IASORSYNC2Logger Logger { get; set; }

        public void Log(LogLevel level, Exception e)
        {
            Console.WriteLine(level + ": " + e.Message);
        }
    }

    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ChecksumDB.Example <sourceFolder> <targetFolder>");
                return 1;
            }
            var progress = new ConsoleProgress();
            // The handler logs through itself, so library warnings also reach the console.
            progress.Logger = progress;
            ChecksumDB source = ChecksumDB.ReadFolder(args[0], progress);
            ChecksumDB target = ChecksumDB.ReadFolder(args[1], progress);

            var filesToDownload = new List<string>();
            var filesToDelete = new List<string>();
            var foldersToDelete = new List<string>();
            source.Compare(target, filesToDownload, filesToDelete, foldersToDelete);

            foreach (string file in filesToDownload)
                Console.WriteLine("download " + file + " (" + source.SizeOf(file) + " bytes)");
            foreach (string file in filesToDelete)
                Console.WriteLine("delete file " + file);
            foreach (string folder in foldersToDelete)
                Console.WriteLine("delete folder " + folder);
            Console.WriteLine("bytes required: " + ChecksumDB.BytesRequired);
            return 0;
        }
    }
}
