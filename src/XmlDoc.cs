using System.Xml;

namespace TalriVia
{
    static class XmlDoc
    {
        /// <summary>
        /// Text of the element or attribute ("@Name") that xpath selects under node; null when there is none.
        /// </summary>
        public static string GetElementText(XmlNode node, string xpath)
        {
            XmlNode found = node.SelectSingleNode(xpath);
            return (found == null) ? null : found.InnerText;
        }

        public static void AddAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute attribute = node.OwnerDocument.CreateAttribute(name);
            attribute.Value = value;
            node.Attributes.Append(attribute);
        }
    }
}
