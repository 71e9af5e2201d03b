/*
 * Holds one file's cached checksum, byte size and last-write timestamp.
 */
namespace ChecksumDB
{
    public class FileEntry
    {
        public string Checksum;
        public long TimeStamp;
        public long FileSize;
    }
}
