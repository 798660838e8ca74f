/*
 * Holds the log level order that UM_FAX_LOG_FILE compares, and forwards XML text lookups to
 * XmlDoc.
 */
using System.Xml;

namespace TalriVia
{
    static class Utils
    {
        public enum LogLevels { Error, Information, Debug }

        public static string GetElementText(XmlNode node, string xpath)
        {
            return XmlDoc.GetElementText(node, xpath);
        }
    }
}
