/*
 * Plain records for server and local file hashes and whitelisted relative paths.
 */
namespace SoltaDex
{
    public class FileHash
    {
        public string FileName { get; set; } = "";
        public string Hash { get; set; } = "";
    }
    public class WhiteListFile
    {
        public string FileName { get; set; } = "";
    }
}
