/*
 * Appends log entries as one-line XML to a file, filtered by the configured level, and sends
 * separate messages to the event log. The constructor only reads the level and sets log_path;
 * open_log_file must run before any write, and close_log_file ends writing. Writes and close are
 * serialized by a lock on the instance. Callers build an entry with create_log_node, add
 * attributes, then pass it to write(XmlNode), which filters it by its Type attribute.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace TalriVia
{
    /// <summary>
    /// The connector's log: one XML element a line in Logs/FaxConnectorForExchangeUM.log beside the
    /// program. LogLevel Error writes Error entries only, Information (the default) adds General and
    /// ReceiveCompleted, Debug adds Debug.
    /// </summary>
    class UM_FAX_LOG_FILE
    {
        const string source_name = "FaxConnectorForExchangeUM";

        public string log_path;
        Utils.LogLevels log_level;
        StreamWriter log_writer;

        public UM_FAX_LOG_FILE(XmlNode cfg_node)
        {
            log_path = Path.Combine(AppContext.BaseDirectory, "Logs");
            // A missing element gives null, which fails to parse, as does an unknown word; both
            // fall back to Information. Matching ignores case, so "debug" works.
            if (!Enum.TryParse(Utils.GetElementText(cfg_node, "LogLevel"), true, out log_level))
            {
                log_level = Utils.LogLevels.Information;
            }
        }

        public void open_log_file()
        {
            Directory.CreateDirectory(log_path);
            // true appends, so entries from earlier runs are kept; AutoFlush puts each line on
            // disk as it is written.
            log_writer = new StreamWriter(Path.Combine(log_path, source_name + ".log"), true);
            log_writer.AutoFlush = true;
        }

        public void close_log_file()
        {
            lock (this)
            {
                log_writer.Close();
                log_writer = null;
            }
        }

        public XmlNode create_log_node(UM_FAX_LOG_TYPE type)
        {
            // A document of its own, so that the worker and the service thread never share one.
            XmlNode node = new XmlDocument().CreateElement("Log");
            XmlDoc.AddAttribute(node, "Time", DateTime.Now.ToString("s"));
            XmlDoc.AddAttribute(node, "Type", type.ToString());
            return node;
        }

        public void write(UM_FAX_LOG_TYPE type, string message)
        {
            write(type, message, null);
        }

        public void write(UM_FAX_LOG_TYPE type, string message, string detail)
        {
            XmlNode node = create_log_node(type);
            XmlDoc.AddAttribute(node, "Message", message);
            if (detail != null)
            {
                XmlDoc.AddAttribute(node, "Detail", detail);
            }
            write(node);
        }

        public void write(Exception e)
        {
            write(UM_FAX_LOG_TYPE.Error, e.Message, e.ToString());
        }

        public void write(XmlNode node)
        {
            // The node must carry a Type attribute naming a UM_FAX_LOG_TYPE, as create_log_node
            // gives it; otherwise this line throws.
            UM_FAX_LOG_TYPE type = Enum.Parse<UM_FAX_LOG_TYPE>(node.Attributes["Type"].Value);
            // The entry's Type decides the level it needs. For example, with log_level Information
            // (1), Error needs 0 and General needs 1, so both are written, while Debug needs 2 and
            // is dropped.
            Utils.LogLevels needed = (type == UM_FAX_LOG_TYPE.Error) ? Utils.LogLevels.Error
                : (type == UM_FAX_LOG_TYPE.Debug) ? Utils.LogLevels.Debug
                : Utils.LogLevels.Information;

            if (log_level >= needed)
            {
                lock (this)
                {
                    log_writer.WriteLine(node.OuterXml);
                }
            }
        }

        public static void write_event_log(string message, EventLogEntryType type)
        {
            // The EventLog shown writes "source type: message" to standard error, which
            // CONNECTOR_RUN collects into event_log.
            EventLog.WriteEntry(source_name, message, type);
        }
    }
}
