/*
 * Reads the licence number of the newest installed version from the registry, posts it to the
 * entitlement service and reads the answer's IsValid= and Message= lines into a ValidationResult.
 * A failed call or an answer without those lines leaves IsValid false and Message null, while
 * LicenseNo still holds what the registry gave.
 */
using System;
using System.Configuration;
using System.Linq;
using Microsoft.Win32;
using Utilities;

namespace FDTFileUpload
{
    /// <summary>
    /// Checks with the entitlement service whether the installed QuickBooks' licence has an active
    /// support plan, which the upload needs.
    /// </summary>
    public class QBRegInfo
    {
        public class ValidationResult
        {
            public bool IsValid;
            public string LicenseNo = "";
            public string Message;
        }

        private class LicenceQuery
        {
            public string LicenseNo;
        }

        public ValidationResult ValidateRegistration()
        {
            ValidationResult result = new ValidationResult();
            result.LicenseNo = InstalledLicenseNumber();
            try
            {
                string answer = Util.PostRecord(ConfigurationManager.AppSettings["EntitlementServiceUrl"], new LicenceQuery { LicenseNo = result.LicenseNo });
                // Lines are split on newline and trimmed, so answers with CRLF endings also parse;
                // when a key appears twice the later line wins.
                foreach (string line in answer.Split('\n').Select(l => l.Trim()))
                {
                    if (line.StartsWith("IsValid="))
                    {
                        // Substring(8) skips the eight-character prefix; only "true" in any case
                        // counts, so "IsValid=TRUE" is valid and "IsValid=yes" is not.
                        result.IsValid = line.Substring(8).Equals("true", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (line.StartsWith("Message="))
                    {
                        result.Message = line.Substring(8);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Licence check failed: " + e.Message);
            }
            Logger.WriteToLog("Licence " + result.LicenseNo + " valid: " + result.IsValid);
            return result;
        }

        /// <summary>
        /// The LicenseNumber value of the newest installed QuickBooks that has one, or "".
        /// </summary>
        private static string InstalledLicenseNumber()
        {
            // Versions are tried from the highest MajorVer down, so the newest one holding a
            // licence number wins.
            foreach (QBProducts.InstalledProductElement product in new QBProducts().InstalledQBProducts.OrderByDescending(p => p.MajorVer))
            {
                object licence = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuickBooks\" + product.MajorVer + @".0\" + product.Flavour, "LicenseNumber", null);
                // A missing key or value comes back as null and a non-string value is skipped too,
                // so the search moves on to the next version.
                if (licence is string)
                {
                    return (string)licence;
                }
            }
            return "";
        }
    }
}
