using System.IO;
using System.Resources;
using System.Xml.Serialization;
using FB_ENUMS;

namespace TalriVia
{
    /// <summary>
    /// One message of the program's message table. Each message is kept in the
    /// FaxConnectorForExchangeUM_Strings resources as an FB_MSG serialized to XML, under its name
    /// or, for the numbered messages, under its number.
    /// </summary>
    public class FB_MSG
    {
        public string brief_str;

        static ResourceManager message_table = new ResourceManager(typeof(FaxConnectorForExchangeUM_Strings).Name, typeof(FB_MSG).Assembly);

        public static FB_MSG read_and_deserialize_msg(ResourceManager rm, string name)
        {
            // A name with no resource gives null, which the reader refuses.
            using (StringReader reader = new StringReader(rm.GetString(name)))
            {
                return (FB_MSG)new XmlSerializer(typeof(FB_MSG)).Deserialize(reader);
            }
        }

        public static string get_brief_msg_string(uint code)
        {
            return read_and_deserialize_msg(message_table, code.ToString()).brief_str;
        }
    }
}
