using System;

namespace Utilities
{
    /// <summary>
    /// Version data of a company file: its major version (22 = QuickBooks 2012), release and edition.
    /// </summary>
    public class QBFileVersionInfo
    {
        public uint majorVer;
        public uint release;
        public string flavour = "";
        public string stratum = "";

        /// <summary>
        /// The edition name of a flavour: pro, superpro (Premier), accountant or bel (Enterprise).
        /// </summary>
        public static string StratumOf(string flavour)
        {
            switch (flavour.ToLowerInvariant())
            {
                case "pro": return "Pro";
                case "superpro": return "Premier";
                case "accountant": return "Accountant";
                case "bel": return "Enterprise";
                default: return "";
            }
        }
    }
}
