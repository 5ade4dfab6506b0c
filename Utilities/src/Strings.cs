using System;
using System.Resources;

namespace Utilities
{
    /// <summary>
    /// The tool's texts, from the Strings resource.
    /// </summary>
    public class Strings
    {
        private static readonly ResourceManager m_resources = new ResourceManager("Utilities.Strings", typeof(Strings).Assembly);

        public string GetString(string key)
        {
            return m_resources.GetString(key) ?? String.Empty;
        }
    }
}
