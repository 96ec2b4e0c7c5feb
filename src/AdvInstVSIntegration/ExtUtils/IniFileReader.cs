using System;
using System.IO;

namespace Selbedex.AdvInstVSIntegration.ExtUtils
{
    /// <summary>
    /// Reads values from an INI-style settings file.
    /// </summary>
    public class IniFileReader
    {
        private readonly string mFilePath;

        public IniFileReader(string aFilePath)
        {
            mFilePath = aFilePath;
        }

        /// <summary>
        /// The value of aKey in aSection, or an empty string where the file, section or key is missing.
        /// </summary>
        public string ReadIniValue(string aSection, string aKey)
        {
            if (!File.Exists(mFilePath))
            {
                return string.Empty;
            }

            string section = null;
            foreach (string rawLine in File.ReadAllLines(mFilePath))
            {
                string line = rawLine.Trim();
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (separator > 0 && string.Equals(section, aSection, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, separator).Trim(), aKey, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(separator + 1).Trim();
                }
            }

            return string.Empty;
        }
    }
}
