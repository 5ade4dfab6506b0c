/*
 * Reads the installed QuickBooks versions from the registry once, when the object is constructed.
 * Each numeric version subkey is walked flavour by flavour, and a product is kept only where the
 * flavour's Path value names a folder holding QBW32.EXE. Failures are logged and leave the
 * products found so far. Callers build a new instance each time, so each rereads the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Utilities
{
    /// <summary>
    /// The QuickBooks versions installed here, from HKLM\SOFTWARE\QuickBooks\&lt;major&gt;.0\&lt;flavour&gt;,
    /// whose value Path names the folder that holds QBW32.EXE.
    /// </summary>
    public class QBProducts
    {
        private const string QB_KEY = @"SOFTWARE\QuickBooks";

        public class InstalledProductElement
        {
            public string Name;
            public string Path;
            public uint MajorVer;
            public string Flavour;
        }

        private readonly List<InstalledProductElement> m_products = new List<InstalledProductElement>();

        public QBProducts()
        {
            try
            {
                using (RegistryKey qbKey = Registry.LocalMachine.OpenSubKey(QB_KEY))
                {
                    foreach (string version in qbKey == null ? new string[0] : qbKey.GetSubKeyNames())
                    {
                        uint major;
                        // Example: "22.0" gives 22; non-numeric subkey names are skipped.
                        if (!uint.TryParse(version.Split('.')[0], out major))
                        {
                            continue;
                        }
                        using (RegistryKey versionKey = qbKey.OpenSubKey(version))
                        {
                            foreach (string flavour in versionKey.GetSubKeyNames())
                            {
                                // Lowercased so that StratumOf matches and Flavour is stored in
                                // one case; the registry lookup itself ignores case.
                                AddProduct(versionKey, major, flavour.ToLowerInvariant());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to read the installed QuickBooks versions: " + e.Message);
            }
        }

        private void AddProduct(RegistryKey versionKey, uint major, string flavour)
        {
            using (RegistryKey flavourKey = versionKey.OpenSubKey(flavour))
            {
                string folder = flavourKey.GetValue("Path") as string;
                string exe = folder == null ? null : System.IO.Path.Combine(folder, "QBW32.EXE");
                if (exe != null && File.Exists(exe))
                {
                    InstalledProductElement product = new InstalledProductElement();
                    // Example: major 22 with flavour superpro gives "QuickBooks Premier 2012"; an
                    // unknown flavour leaves a double space.
                    product.Name = "QuickBooks " + QBFileVersionInfo.StratumOf(flavour) + " " + (major - 10 + 2000);
                    product.Path = exe;
                    product.MajorVer = major;
                    product.Flavour = flavour;
                    m_products.Add(product);
                }
            }
        }

        public int NumberOfQBVersions
        {
            get { return m_products.Count; }
        }

        /// <summary>
        /// Returns the internal list itself, so changes made by a caller show up in this instance.
        /// </summary>
        public List<InstalledProductElement> InstalledQBProducts
        {
            get { return m_products; }
        }
    }
}
