using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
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

        public ValidationResult ValidateRegistration()
        {
            ValidationResult result = new ValidationResult();
            result.LicenseNo = InstalledLicenseNumber();
            try
            {
                NameValueCollection values = new NameValueCollection();
                values["LicenseNo"] = result.LicenseNo;
                string answer;
                using (WebClient client = new WebClient())
                {
                    answer = Encoding.UTF8.GetString(client.UploadValues(ConfigurationManager.AppSettings["EntitlementServiceUrl"], values));
                }
                foreach (string line in answer.Split('\n').Select(l => l.Trim()))
                {
                    if (line.StartsWith("IsValid="))
                    {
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
            foreach (QBProducts.InstalledProductElement product in new QBProducts().InstalledQBProducts.OrderByDescending(p => p.MajorVer))
            {
                object licence = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuickBooks\" + product.MajorVer + @".0\" + product.Flavour, "LicenseNumber", null);
                if (licence is string)
                {
                    return (string)licence;
                }
            }
            return "";
        }
    }
}
