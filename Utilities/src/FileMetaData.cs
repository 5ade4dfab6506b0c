/*
 * Carries a company file's size, name, version, release, edition, database version, GUID and error
 * text as settable properties, with no logic.
 */
namespace Utilities
{
    public class FileMetaData
    {
        public long FileSize { get; set; }
        public string FileName { get; set; }
        public string FileVersion { get; set; }
        public string ReleaseNumber { get; set; }
        public string QBFlavour { get; set; }
        public string DBVersion { get; set; }
        public string FileGUID { get; set; }
        public string ErrorString { get; set; }
    }
}
