using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Selbedex.AdvInstProjectEditor.DataAccess
{
    /// <summary>
    /// Reads the tool's command output and project files.
    /// </summary>
    public static class AiUtils
    {
        /// <summary>
        /// Maps each command to its result: the tool echoes each command on a line of its own and prints
        /// its result on the lines after it, up to the next command's echo.
        /// </summary>
        public static Dictionary<string, string> ParseAipData(List<string> aCommands, string aOutput)
        {
            Dictionary<string, StringBuilder> results = new Dictionary<string, StringBuilder>();
            StringBuilder current = null;
            int nextCommand = 0;
            foreach (string rawLine in aOutput.Split('\n'))
            {
                string line = rawLine.TrimEnd('\r');
                if (nextCommand < aCommands.Count && line.Trim() == aCommands[nextCommand])
                {
                    current = new StringBuilder();
                    results[aCommands[nextCommand++]] = current;
                }
                else if (current != null)
                {
                    current.AppendLine(line);
                }
            }

            return results.ToDictionary(r => r.Key, r => r.Value.ToString().Trim());
        }

        /// <summary>
        /// True when the file is XML whose root element is DOCUMENT.
        /// </summary>
        public static bool IsValidAip(string aAipFilePath)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(aAipFilePath))
                {
                    return reader.MoveToContent() == XmlNodeType.Element && reader.Name == "DOCUMENT";
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
