using System.IO;

namespace Utilities
{
    public class TlgFileSearch
    {
        /// <summary>
        /// The transaction log beside the company file, or null when there is none.
        /// </summary>
        public string GetTlgFile(string companyFile)
        {
            string tlgFile = companyFile + ".TLG";
            return File.Exists(tlgFile) ? tlgFile : null;
        }
    }
}
