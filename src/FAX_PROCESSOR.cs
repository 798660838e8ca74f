/*
 * Runs a background loop that polls a fax driver through taglist calls, turns each completed
 * incoming fax into an SMTP mail with the image attached, and records the outcome in an XML log
 * and the event log. start loads CONFIG from the XML file beside the executable, opens the log,
 * the driver and the taglist library, and then launches main_thread_ep on its own thread. Dispose
 * signals the shutdown event and joins that thread before it closes the driver and the log. Each
 * processing pass enumerates driver queues through FAX_MSG_LIST and resolves the recipient with
 * get_exchange_info. It mails the fax with send_email, falls back to the configured FromAddress
 * when the recipient is refused, and deletes the driver message only once a mail went out. Some
 * passes also mail queued .msgxml/text file pairs found in the log folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using TalriVia;
using FB_ENUMS;

namespace TalriVia
{
    /// <summary>
    /// Owns the worker thread and the objects it shares with it. start creates cfg, log and
    /// updater, and main_thread_ep reads them without locking, so they must stay in place until
    /// Dispose has joined the thread.
    /// </summary>
    class FAX_PROCESSOR : IDisposable
    {
        /// <summary>
        /// Stays unsignalled until Dispose sets it. The worker waits on it for 2.5 s at the top of
        /// each wake-up, so it also paces the loop.
        /// </summary>
        public ManualResetEvent shutdown;
        public Thread thread;
        public CONFIG cfg;
        public UM_FAX_LOG_FILE log;
        /// <summary>
        /// Shut down first in Dispose, before the worker thread is stopped.
        /// </summary>
        public HTTP_UPDATER updater;
        public List<string> email_list = new List<string>();

        /// <summary>
        /// Completion code that is reported as a cancelled or partial fax, instead of a plain
        /// incomplete one, when NormalCallClearingCancel is on.
        /// </summary>
        const int normal_call_clearing_code = 29200;

        /// <summary>
        /// Returns null on success. On a config error, the error goes to trace and the event log
        /// and is returned, and no log, driver, updater or thread is created, so Dispose then has
        /// nothing to stop.
        /// </summary>
        public FB_ERROR start()
        {
            FB_ERROR error = null;

            cfg = new CONFIG();
            if((error = cfg.load()) != null)
            {
                Trace.WriteLine("FaxConnectorForExchangeUM: " + error.error_message);
                UM_FAX_LOG_FILE.write_event_log(error.error_message, EventLogEntryType.Error);
            }
            else
            {
                log = new UM_FAX_LOG_FILE(cfg.cfg_node);
                log.open_log_file();

                // The driver and taglist library are opened before the thread starts because every
                // pass of main_thread_ep issues taglist commands through them.
                CASFAX.Open(0, string.Empty, 0);
                CAS.StartUp("CASTaglist.dll");

                log.write(UM_FAX_LOG_TYPE.General, "Started");
                UM_FAX_LOG_FILE.write_event_log("Started", EventLogEntryType.Information);

                updater = new HTTP_UPDATER(cfg.cfg_node);
                shutdown = new ManualResetEvent(false);
                // The worker is created last, once log, updater and shutdown exist, because it
                // uses all three from its first wake-up.
                thread = new Thread(main_thread_ep, 128 * 1024);
                thread.Start();
            }
            return error;
        }

        /// <summary>
        /// Stops in reverse dependency order. The updater goes first; the worker is then signalled
        /// and joined before the driver and taglist library shut down, so no pass can issue a
        /// taglist call on a closed driver. The log closes last so the thread can still write while
        /// finishing.
        /// </summary>
        public void Dispose()
        {
            if (log != null)
            {
                log.write(UM_FAX_LOG_TYPE.Debug, "Stopping");
            }

            if (updater != null)
            {
                updater.shutdown();
                updater = null;
            }

            // thread is only non-null after a successful start, so a failed start skips the join
            // and the driver shutdown.
            if (thread != null)
            {
                shutdown.Set();
                thread.Join();
                thread = null;
                shutdown.Close();

                CAS.ShutDown();
                CASFAX.Close();
            }

            if (log != null)
            {
                UM_FAX_LOG_FILE.write_event_log("Stopped", EventLogEntryType.Information);
                log.write(UM_FAX_LOG_TYPE.General, "Stopped");
                log.close_log_file();
                log = null;
            }
        }

        /// <summary>
        /// Shared delimiter for cutting key values out of the referred_by line in
        /// get_exchange_info.
        /// </summary>
        static char[] semicolon_array = new char[] { ';' };

        /// <summary>
        /// Snapshot of one completed fax's tags, taken from its queue entry. log_receive_completed
        /// may rewrite the completion code and string through its ref parameter.
        /// </summary>
        private struct RECEIVED_FAX
        {
            public int message_handle;
            public string sender_name;
            public string receiver_csid;
            public string sender_csid;
            public int connect_seconds;
            public int connect_speed;
            public int page_count;
            public long start_time;

            public int message_completion_code;
            public string message_completion_code_str;

            /// <summary>
            /// Numeric tags default to 0 when absent, except the completion code, which defaults to
            /// -1, so a missing code is handled as a failure rather than as 0.
            /// </summary>
            public RECEIVED_FAX(CASTAGLIST msg_tl, int message_handle)
            {
                this.message_handle = message_handle;
                this.sender_name = CAS.GetTag(msg_tl, (int)(CPS_TAG.CPS_SENDER_NAME), 0);
                this.receiver_csid = CAS.GetTag(msg_tl, (int)(CPS_TAG.CPS_STATION), 0);
                this.sender_csid = CAS.GetTag(msg_tl, (int)(CPS_TAG.CPS_REMOTE_CSID), 0);
                this.connect_seconds = CAS.GetTagNumber(msg_tl, (int)(CPS_TAG.CPS_TIME), 0, 0);
                this.connect_speed = CAS.GetTagNumber(msg_tl, (int)(CPS_TAG.CPS_BIT_RATE), 0, 0);
                this.page_count = CAS.GetTagNumber(msg_tl, (int)(CPS_TAG.CPS_PAGE_COUNT), 0, 0);
                // A missing or non-numeric tag value gives start_time 0 through long_parse.
                this.start_time = long_parse(CAS.GetTag(msg_tl, (int)(CPS_TAG.CPS_LOCAL_TSI), 0));
                this.message_completion_code = CAS.GetTagNumber(msg_tl, (int)(CPS_TAG.CPS_COMPLETION_CODE), 0, -1);
                this.message_completion_code_str = CAS.GetTag(msg_tl, (int)(CPS_TAG.CPS_COMPLETION_STRING), 0);
            }

            /// <summary>
            /// Swallows every parse exception, so null, empty, non-numeric or out-of-range input
            /// all give 0.
            /// </summary>
            private static long long_parse(string input_str)
            {
                try
                {
                    return long.Parse(input_str);
                }
                catch { }

                return 0;
            }
        }

        /// <summary>
        /// Enumerates one driver queue and is its own enumerator. The queue is fetched lazily on
        /// the first MoveNext. Dispose, which foreach calls on normal exit or break, frees both
        /// taglists, so the next foreach over the same object fetches the queue again. Only
        /// previous_failure_retrieving_queue carries over between passes.
        /// </summary>
        class FAX_MSG_LIST : IEnumerator<CASTAGLIST>
        {
            UM_FAX_LOG_FILE log;
            CASTAGLIST q_tl;
            CASTAGLIST msg_tl;
            /// <summary>
            /// Index of the next message section to read from q_tl; reset to 0 each time the queue
            /// is fetched.
            /// </summary>
            int msg_index;
            /// <summary>
            /// Kept across passes so that a fetch succeeding after a failure logs a single recovery
            /// line.
            /// </summary>
            bool previous_failure_retrieving_queue;

            /// <summary>
            /// Handle of the message in Current, read from its section; 0 when the tag is missing.
            /// </summary>
            public int current_msg_handle;

            Q_TYPE q_type;
            public enum Q_TYPE { RECEIVING, RECEIVED }

            public FAX_MSG_LIST(UM_FAX_LOG_FILE log, Q_TYPE q_type)
            {
                this.log = log;
                this.q_type = q_type;
            }

            /// <summary>
            /// Returns this instead of a new enumerator, so foreach runs over the same instance
            /// every pass and the object must not be enumerated twice at once.
            /// </summary>
            public IEnumerator<CASTAGLIST> GetEnumerator()
            {
                return this;
            }

            public CASTAGLIST Current
            {
                get { return msg_tl; }
            }


            object System.Collections.IEnumerator.Current
            {
                get { return msg_tl; }
            }


            public void Dispose()
            {
                if (msg_tl != null)
                {
                    CAS.Delete(msg_tl);
                    msg_tl = null;
                }

                if (q_tl != null)
                {
                    CAS.Delete(q_tl);
                    q_tl = null;
                }
            }


            /// <summary>
            /// The first call builds and runs the queue query. Later calls free the previous
            /// message section and take the next one. A failed status or a zero count ends the
            /// enumeration at once and leaves the reply in q_tl for Dispose to free.
            /// </summary>
            public bool MoveNext()
            {
                if (q_tl == null)
                {
                    q_tl = CAS.New();
                    CAS.AddTag(q_tl, (int)(CPS_TAG.SENDRECV_CMD));
                    // The received queue is capped at ten messages per fetch, so a larger backlog
                    // drains over several processing passes.
                    if (q_type == Q_TYPE.RECEIVED)
                    {
                        CAS.AddTag(q_tl, (int)(CPS_TAG.SENDRECV_MSG_Q_ID), "Q_ID_RECEIVED");
                        CAS.AddTag(q_tl, (int)(CPS_TAG.CPS_MESSAGE_COUNT), 10);  //no more than 10 messages
                    }
                    else
                    {
                        // The receiving query asks for the sender name in each list entry, which
                        // the main loop logs when a new incoming call appears.
                        CAS.AddTag(q_tl, (int)(CPS_TAG.SENDRECV_MSG_Q_ID), "Q_ID_RECEIVING");

                        CASTAGLIST section = CAS.BeginSection(q_tl, (int)(CPS_TAG.SENDRECV_MSG_LIST), 0);
                        CAS.AddTag(section, (int)(CPS_TAG.CPS_SENDER_NAME));
                        CAS.EndSection(section);
                    }

                    // The driver's reply replaces the request in q_tl; every later read and the
                    // final Delete work on the reply.
                    q_tl = CASFAX.ProcessTaglist(q_tl);

                    int status = CAS.GetTagNumber(q_tl, (int)(CPS_TAG.CPS_STATUS), 0, -1);
                    // Only the received queue logs fetch errors; a failure on the receiving queue
                    // just ends that enumeration without a log line.
                    if (status != 0)
                    {
                        if (q_type == Q_TYPE.RECEIVED)
                        {
                            log.write(UM_FAX_LOG_TYPE.Error, "Error retrieving received fax queue: " + string.Format("{0}, {1}", CAS.GetTag(q_tl, (int)(CPS_TAG.CPS_ERROR_STRING), 0), status));
                        }
                        previous_failure_retrieving_queue = true;
                        return false;
                    }
                    else if (previous_failure_retrieving_queue)
                    {
                        previous_failure_retrieving_queue = false;
                        if (q_type == Q_TYPE.RECEIVED)
                        {
                            log.write(UM_FAX_LOG_TYPE.General, "Success retrieving received fax queue following error");
                        }
                    }

                    int msg_count = CAS.GetTagNumber(q_tl, (int)(CPS_TAG.CPS_MESSAGE_COUNT), 0, 0);
                    if (msg_count == 0)
                    {
                        return false;
                    }
                    else if (q_type == Q_TYPE.RECEIVED)
                    {
                        log.write(UM_FAX_LOG_TYPE.Debug, "Found " + msg_count + " received fax messages...");
                    }

                    msg_index = 0;
                }

                if (msg_tl != null)
                {
                    CAS.Delete(msg_tl);
                    msg_tl = null;
                }

                // Sections are looked up by index among those tagged CPS_MESSAGE_HANDLE.
                // Enumeration ends when GetSection returns null, not when msg_index reaches
                // msg_count.
                msg_tl = CAS.GetSection(q_tl, msg_index, (int)(CPS_TAG.CPS_MESSAGE_HANDLE));
                msg_index++;

                if (msg_tl == null)
                {
                    return false;
                }

                current_msg_handle = CAS.GetTagNumber(msg_tl, (int)(CPS_TAG.CPS_MESSAGE_HANDLE), 0, 0);

                return true;
            }


            /// <summary>
            /// Restarting relies on Dispose clearing q_tl instead of on Reset.
            /// </summary>
            public void Reset()
            {
                throw new NotSupportedException("Reset is not supported");
            }
        }

        /// <summary>
        /// Settings read from the FaxConnectorForExchangeUM element of the XML file beside the
        /// executable. load must have succeeded before get_SmtpClient or any field is used.
        /// </summary>
        public class CONFIG
        {
            const string FaxConnectorForExchangeUM_node_name = "FaxConnectorForExchangeUM";

            /// <summary>
            /// Kept after loading; start also hands it to the log and updater constructors.
            /// </summary>
            public XmlNode cfg_node;

            public string SmtpServerHost;
            public int SmtpServerPort;
            public bool EnableSsl;
            public string UserName;
            public string UserPassword;
            public string UserDomain;
            public string FromAddress;
            public string FullFrom;
            public string Subject;
            public string LogLevel;

            /// <summary>
            /// Number of forced internal errors left. main_thread_ep decrements it while it is
            /// positive, once for each received fax that reaches that step.
            /// </summary>
            public int GenerateInternalErrorCount;
            public bool NormalCallClearingCancel;  //treat normal call clearing as a cancelled fax

            /// <summary>
            /// Fields are read only after the file loads. SmtpServer and FromAddress are required,
            /// and any missing ones are gathered into one UmConfigInvalidKey error; for example,
            /// both missing gives the key list "SmtpServer,FromAddress". The other fields are still
            /// filled in when that error is returned.
            /// </summary>
            public FB_ERROR load()
            {
                FB_ERROR error = load_config_file();
                if (error == null)
                {
                    List<string> strings = new List<string>();

                    this.SmtpServerHost = Utils.GetElementText(cfg_node, "SmtpServer");

                    if (string.IsNullOrEmpty(this.SmtpServerHost))
                    {
                        strings.Add("SmtpServer");
                    }
                    else
                    {
                        // An optional :port suffix is split off: "host:587" gives port 587 and a
                        // bare "host" gives 25. A non-numeric port makes int.Parse throw out of
                        // load.
                        string[] server_toks = this.SmtpServerHost.Split(':');
                        this.SmtpServerHost = server_toks[0];
                        SmtpServerPort = (server_toks.Length == 1) ? 25 : int.Parse(server_toks[1]);
                    }

                    string fromname = get_xml_node_str(cfg_node, "FromName");
                    this.FromAddress = get_xml_node_str(cfg_node, "FromAddress");
                    if (this.FromAddress.Length == 0)
                    {
                        strings.Add("FromAddress");
                    }
                    else
                    {
                        // FullFrom becomes "Name <address>" when FromName is set and just the
                        // address otherwise. It stays unset when FromAddress is missing.
                        this.FullFrom = ((fromname.Length == 0) ? this.FromAddress : string.Format("{0} <{1}>", fromname, this.FromAddress));
                    }

                    this.Subject = Utils.GetElementText(cfg_node, "Subject");
                    if (string.IsNullOrEmpty(Subject))
                    {
                        Subject = get_resource_str(FaxConnectorForExchangeUM_Strings.FaxConnectorForExchangeUM_DefaultSubject);
                    }

                    this.EnableSsl = get_xml_node_bool(cfg_node, "EnableSsl", false);
                    this.UserName = get_xml_node_str(cfg_node, "UserName");
                    // The stored value goes through decrypt_password; an empty value gives an
                    // empty password.
                    this.UserPassword = this.decrypt_password(get_xml_node_str(cfg_node, "UserPassword"), false);
                    this.UserDomain = get_xml_node_str(cfg_node, "UserDomain");
                    this.LogLevel = Utils.GetElementText(cfg_node, "LogLevel");
                    if (string.IsNullOrEmpty(LogLevel))
                    {
                        LogLevel = Utils.LogLevels.Information.ToString();
                    }

                    this.GenerateInternalErrorCount = get_xml_node_int(cfg_node, "GenerateInternalErrorCount", 0);
                    // Read from the element SpecialNormalCallClearing; defaults to true when that
                    // element is absent or empty.
                    this.NormalCallClearingCancel = get_xml_node_bool(cfg_node, "SpecialNormalCallClearing", true);

                    if (strings.Count > 0)
                    {
                        error = new FB_ERROR(UM_FAX_PROCESSOR_MSG_CLASS.UmConfigInvalidKey, new object[] { string.Join(",", strings.ToArray()), FaxConnectorForExchangeUM_node_name });
                    }
                }

                return error;
            }

            /// <summary>
            /// Builds a new client for each send from the configured host, port and SSL flag, and
            /// callers dispose it with using. Credentials are attached only when UserName is
            /// non-empty; otherwise none are set here.
            /// </summary>
            public SmtpClient get_SmtpClient()
            {
                SmtpClient smtp = new SmtpClient(SmtpServerHost, SmtpServerPort);
                smtp.EnableSsl = this.EnableSsl;

                if (UserName.Length > 0)
                {
                    smtp.Credentials = new NetworkCredential(UserName, this.UserPassword, UserDomain);
                }

                return smtp;
            }
            /// <summary>
            /// Maps a missing element (null) to an empty string, so callers can test Length without
            /// null checks.
            /// </summary>
            private string get_xml_node_str(XmlNode node, string xpath)
            {
                string result = Utils.GetElementText(node, xpath);
                if (result == null)
                {
                    return string.Empty;
                }
                return result;
            }

            private bool get_xml_node_bool(XmlNode node, string xpath, bool default_value)
            {
                return this.parse_bool_str(this.get_xml_node_str(node, xpath), default_value);
            }

            /// <summary>
            /// "12" gives 12, while empty, missing or non-integer text such as "12a" gives
            /// default_value.
            /// </summary>
            private int get_xml_node_int(XmlNode node, string xpath, int default_value)
            {
                int result;
                string text = this.get_xml_node_str(node, xpath);
                if (string.IsNullOrEmpty(text) || !int.TryParse(text, out result))
                {
                    result = default_value;
                }
                return result;
            }

            /// <summary>
            /// Any non-empty value other than "1" or a case-insensitive "true" is false; for
            /// example, "yes" gives false. Only empty or missing text falls back to default_value.
            /// </summary>
            private bool parse_bool_str(string bool_str, bool default_value)
            {
                try
                {
                    if (!string.IsNullOrEmpty(bool_str))
                    {
                        return bool_str == "1" || string.Compare(bool_str, bool.TrueString, true) == 0;
                    }
                }
                catch
                {
                }
                return default_value;
            }

            /// <summary>
            /// Reverses the stored password encoding. The Base64 bytes are read in pairs, and one
            /// byte of each pair is kept. That byte is XORed with a rolling key and written into
            /// the result from the end backwards. The four bytes at each end of the result are then
            /// dropped before UTF-8 decoding. Invalid Base64 throws FormatException from Convert.
            /// </summary>
            private string decrypt_password(string str, bool null_ok)
            {
                byte x = 126;

                if (str.Length == 0)
                {
                    return string.Empty;
                }

                byte[] bytes = System.Convert.FromBase64String(str);
                int len = bytes.Length;
                byte[] result_bytes = new byte[len / 2];

                int check_byte = 0;
                int i = 0;
                // Runs once per byte pair. With 8 input bytes, len goes 6, 4, 2, 0, giving four
                // output bytes written at indices 3, 2, 1, 0.
                while ((len -= 2) >= 0)
                {
                    // check_byte is 0 or 1 and picks which byte of the current pair is used. It
                    // flips whenever a used byte has its low bit set.
                    byte input_byte = bytes[i + check_byte];
                    byte output_byte = result_bytes[len / 2] = (byte)(input_byte ^ x);
                    i += 2;
                    check_byte ^= input_byte & 0x01;

                    // The key for the next byte depends on the byte just decoded, with byte
                    // arithmetic wrapping mod 256, so the pairs must be processed in this order.
                    x += (byte)(output_byte + 77);
                }

                // Needs at least eight decoded bytes. The password text is the middle part between
                // the 4-byte prefix and the 4-byte suffix.
                return Encoding.UTF8.GetString(result_bytes, 4, result_bytes.Length - (4 + 4));
            }

            /// <summary>
            /// Loads the .xml file named after the running executable; for example, Service.exe
            /// gives Service.xml in the same folder. A load or parse exception is retried, up to
            /// three attempts 100 ms apart. A missing FaxConnectorForExchangeUM element is returned
            /// at once without retry.
            /// </summary>
            private FB_ERROR load_config_file()
            {
                FB_ERROR error = null;

                int retries = 3;
                string filename = Path.ChangeExtension(Process.GetCurrentProcess().MainModule.FileName, ".xml");
                while (true)
                {
                    try
                    {
                        XmlDocument cfg_doc = new XmlDocument();
                        cfg_doc.PreserveWhitespace = false;
                        cfg_doc.Load(filename);

                        // The settings element must be a direct child of the document root.
                        cfg_node = cfg_doc.DocumentElement.SelectSingleNode(FaxConnectorForExchangeUM_node_name);
                        if (cfg_node == null)
                        {
                            error = new FB_ERROR(UM_FAX_PROCESSOR_MSG_CLASS.UmConfigMissingNode, new object[] { FaxConnectorForExchangeUM_node_name, filename });
                        }
                        else
                        {
                            error = null;
                        }
                        break;
                    }
                    catch
                    {
                        error = new FB_ERROR(UM_FAX_PROCESSOR_MSG_CLASS.UmConfigFileInvalid, new object[] { filename });
                    }

                    if (--retries <= 0)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }

                return error;
            }
        }

        /// <summary>
        /// Routing data filled by get_exchange_info. Every field starts as an empty string, so an
        /// unknown recipient shows up as an empty recipient_address.
        /// </summary>
        private struct EXCHANGE_INFO
        {
            public string recipient_address;
            public string context;
            public string error_str;
        }

        /// <summary>
        /// Carries one fax through processing and send_email by ref. The main loop fills the fax
        /// and partner fields, and send_email writes smtp_status and smtp_error_str back for the
        /// next decision. A new instance starts with partner_status OK.
        /// </summary>
        private struct SEND_EMAIL_ARGS
        {
            public EXCHANGE_INFO exi;

            public bool send_partner_headers;

            public string fax_filename;
            public int fax_pages;
            public string internal_error_str;
            public PARTNER_STATUS partner_status;
            /// <summary>
            /// Each value maps to a status line in the partner headers that send_email adds.
            /// </summary>
            public enum PARTNER_STATUS { OK, FAX_CANCELLED, FAX_INCOMPLETE, INTERNAL_ERROR }

            public string body_text;
            public string smtp_error_str;
            public SMTP_STATUS smtp_status;
            public enum SMTP_STATUS { Sent, RecipientError, SMTPFatalError, GeneralFatalError, Unknown }
        }




        /// <summary>
        /// Every 2.5 s the worker logs newly arriving calls. On every third wake-up it runs a
        /// processing pass over the received queue, and every fifth processing pass also pulses the
        /// updater and sends queued .msgxml mails. An exception escaping a pass is logged and the
        /// loop continues, so only the shutdown event ends it.
        /// </summary>
        public void main_thread_ep()
        {
            int sleep_count = 0;
            int pulse_count = 0;
            // Handles seen on the receiving queue at the previous wake-up; used to log each
            // incoming call once.
            List<int> waiting_receipt_handles = new List<int>();

            // Both lists are reused across passes. Each foreach disposes its list at the end,
            // which makes the next foreach fetch the queue afresh.
            FAX_MSG_LIST receiving_fax_list = new FAX_MSG_LIST(log, FAX_MSG_LIST.Q_TYPE.RECEIVING);
            FAX_MSG_LIST received_fax_list = new FAX_MSG_LIST(log, FAX_MSG_LIST.Q_TYPE.RECEIVED);

            while (true)
            {
                try
                {
                    // Returns true as soon as Dispose sets the event, otherwise false after 2.5 s,
                    // which is the loop's base tick.
                    if (shutdown.WaitOne(2500, false))
                    {
                        break;
                    }

                    //log receiving activity start
                    List<int> receipt_handles = new List<int>();
                    foreach (CASTAGLIST receiving_fax_tl in receiving_fax_list)
                    {
                        receipt_handles.Add(receiving_fax_list.current_msg_handle);

                        // For example, handles {5} and then {5, 7} on the next wake-up log call 5
                        // once and then only call 7.
                        if (!waiting_receipt_handles.Contains(
                            receiving_fax_list.current_msg_handle))
                        {
                            log.write(UM_FAX_LOG_TYPE.General,
                                string.Format("Receiving a fax, {0}", CAS.GetTag(
                                receiving_fax_tl, (int)(CPS_TAG.CPS_SENDER_NAME), 0)));
                        }
                    }
                    // Replacing the list instead of merging it forgets calls that have left the
                    // receiving queue.
                    waiting_receipt_handles = receipt_handles;
                    //log receiving activity end

                    if (sleep_count-- > 0) { continue; }
                    // With the post-decrement test above, the value 2 skips the next two wake-ups:
                    // the checks see 2 and 1 and continue, then 0 falls through. A pass therefore
                    // runs about every 7.5 s. The fatal-error value 20 likewise skips 20 wake-ups,
                    // about 50 s.
                    sleep_count = 2;

                    // pulse_count is tested before it is incremented, so the first processing pass
                    // pulses and then every fifth one does: passes 0, 5, 10 and so on.
                    if (((pulse_count++) % 5) == 0)
                    {
                        updater.pulse(log.log_path);

                        //send any msgxml in log.log_path to cfg.FromAddress
                        foreach (string filename in Directory.GetFiles(log.log_path, "*.msgxml"))
                        {
                            // Deletion is the default. Both files are removed after a successful
                            // send or when the .msgxml has no Name attribute. They are kept for
                            // the next pulse only when sending fails after the Name was read.
                            bool skip_msgxml = true;
                            bool skip_msgtxt = true;
                            string txt_path = null;
                            try
                            {
                                XmlDocument msg_doc = new XmlDocument();
                                msg_doc.Load(filename);

                                XmlNode email = msg_doc.DocumentElement;
                                // The Name attribute names the companion text file in the log
                                // folder that holds the body.
                                string file = XmlDoc.GetElementText(email, "@Name");
                                string subject = XmlDoc.GetElementText(email, "Subject");
                                string is_html = XmlDoc.GetElementText(email, "IsHTML");

                                if (!string.IsNullOrEmpty(file))
                                {
                                    skip_msgxml = false;
                                    txt_path = Path.Combine(log.log_path, file);

                                    string body;
                                    using (StreamReader reader = new StreamReader(txt_path))
                                    {
                                        body = reader.ReadToEnd();
                                        reader.Close();
                                    }

                                    // Queued messages go to the configured FromAddress with the
                                    // FullFrom sender and no partner headers.
                                    using (SmtpClient smtpClient = cfg.get_SmtpClient())
                                    using (MailMessage message = new MailMessage(cfg.FullFrom, cfg.FromAddress))
                                    {
                                        // The subject falls back to the text file name when the
                                        // .msgxml has none.
                                        message.Subject = string.IsNullOrEmpty(subject)
                                            ? file
                                            : subject;
                                        if (!string.IsNullOrEmpty(body))
                                        {
                                            message.IsBodyHtml = (is_html != null && is_html == "1");
                                            message.Body = body;
                                        }

                                        log.write(UM_FAX_LOG_TYPE.General, "Send SMTP message '" + message.Subject + "' to " + cfg.FromAddress);
                                        smtpClient.Send(message);
                                    }
                                }
                            }
                            catch (System.Exception e)
                            {
                                // Both files are kept only when the failure came after the Name
                                // was read, so the send is tried again at the next pulse. A
                                // .msgxml that fails to load is deleted.
                                skip_msgtxt = skip_msgxml;
                                log.write(UM_FAX_LOG_TYPE.Error, "Failed to send message: " + e.Message);
                            }

                            if (skip_msgtxt)
                            {
                                // File.Delete does not throw for a file that is already gone, so a
                                // missing companion file is not an error here.
                                File.Delete(filename);
                                if (txt_path != null)
                                {
                                    File.Delete(txt_path);
                                }
                            }
                        }
                    }

                    //send email messages to mail server for any receive completed messages
                    foreach (CASTAGLIST received_fax_tl in received_fax_list)
                    {
                        // A fresh args value starts with partner_status OK, and the steps below
                        // can only downgrade it.
                        SEND_EMAIL_ARGS email_args = new SEND_EMAIL_ARGS();
                        RECEIVED_FAX fax = new RECEIVED_FAX(received_fax_tl, received_fax_list.current_msg_handle);
                        string processing_error_str = String.Empty;

                        //retrieve extended_message_info fields
                        try
                        {
                            // Without extended info the recipient stays empty, which routes the
                            // fax to FromAddress further down.
                            if (!this.get_exchange_info(received_fax_list.current_msg_handle, out email_args.exi))
                            {
                                log.write(UM_FAX_LOG_TYPE.Error, processing_error_str = "Received fax [" + received_fax_list.current_msg_handle + "] has no extended message info", "Message: \r\n" + CAS.DumpTagListToString(received_fax_tl));
                            }

                            // Only faxes with pages look for a file; a zero-page fax is mailed
                            // without an attachment.
                            if ((email_args.fax_pages = CAS.GetTagNumber(received_fax_tl, (int)(CPS_TAG.CPS_PAGE_COUNT), 0, 0)) > 0)
                            {
                                // The first CPS_MESSAGE_CONTENT_PART section holds the path of the
                                // received image file.
                                CASTAGLIST section = CAS.GetSection(received_fax_tl, 0, (int)(CPS_TAG.CPS_MESSAGE_CONTENT_PART));
                                if (section == null)
                                {
                                    email_args.partner_status = SEND_EMAIL_ARGS.PARTNER_STATUS.INTERNAL_ERROR;
                                    email_args.internal_error_str = processing_error_str = "Invalid CONTENT_PART";
                                }
                                else
                                {
                                    email_args.fax_filename = CAS.GetTag(section, (int)(CPS_TAG.CPS_CURRENT_FILESPEC), 0);
                                    CAS.Delete(section);

                                    // A path that is empty or no longer on disk is cleared, so
                                    // send_email does not try to attach it.
                                    if (string.IsNullOrEmpty(email_args.fax_filename) || !File.Exists(email_args.fax_filename))
                                    {
                                        email_args.fax_filename = null;
                                        email_args.partner_status = SEND_EMAIL_ARGS.PARTNER_STATUS.INTERNAL_ERROR;
                                        email_args.internal_error_str = processing_error_str = "Invalid CURRENT_FILESPEC";
                                    }
                                }
                            }

                            // While the configured count is positive, each fax reaching this step
                            // decrements it and then throws a NullReferenceException by
                            // dereferencing null. The catch below turns that exception into an
                            // INTERNAL_ERROR result.
                            if (this.cfg.GenerateInternalErrorCount > 0)
                            {
                                this.cfg.GenerateInternalErrorCount--;
                                object test_npe = null;
                                test_npe.ToString();
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception here is logged and recorded as an internal error
                            // instead of ending the pass.
                            log.write(e);
                            email_args.partner_status = SEND_EMAIL_ARGS.PARTNER_STATUS.INTERNAL_ERROR;
                            email_args.internal_error_str = processing_error_str = e.Message;
                        }

                        //set partner status from the fax completion code
                        if (email_args.partner_status != SEND_EMAIL_ARGS.PARTNER_STATUS.INTERNAL_ERROR)
                        {
                            // An internal error keeps its status, and a zero completion code
                            // leaves OK. For example, code 29200 with 3 pages and
                            // NormalCallClearingCancel on gives "Partial fax was cancelled (...)"
                            // and FAX_INCOMPLETE, while the same code with 0 pages gives
                            // FAX_CANCELLED.
                            if (fax.message_completion_code != 0)
                            {
                                if (fax.message_completion_code == normal_call_clearing_code && this.cfg.NormalCallClearingCancel)
                                {
                                    if (email_args.fax_pages == 0)
                                    {
                                        fax.message_completion_code_str = "Fax was cancelled (" + fax.message_completion_code_str + ")";
                                        email_args.partner_status = SEND_EMAIL_ARGS.PARTNER_STATUS.FAX_CANCELLED;
                                    }
                                    else
                                    {
                                        fax.message_completion_code_str = "Partial fax was cancelled (" + fax.message_completion_code_str + ")";
                                        email_args.partner_status = SEND_EMAIL_ARGS.PARTNER_STATUS.FAX_INCOMPLETE;
                                    }
                                }
                                else if (email_args.fax_pages == 0)
                                {
                                    // Any other failing code, including the -1 default, is logged
                                    // and treated as cancelled when there are no pages, and as
                                    // incomplete otherwise.
                                    log.write(UM_FAX_LOG_TYPE.Error, processing_error_str = "Received fax has no pages", "Message: \r\n" + CAS.DumpTagListToString(received_fax_tl));
                                    email_args.partner_status = SEND_EMAIL_ARGS.PARTNER_STATUS.FAX_CANCELLED;
                                }
                                else
                                {
                                    email_args.partner_status = SEND_EMAIL_ARGS.PARTNER_STATUS.FAX_INCOMPLETE;
                                }
                            }
                        }

                        //try to send fax to email_args.exi.recipient_address; if empty, fall back to cfg.FromAddress
                        FaxConnectorForExchangeUM_Strings fallback_body_text_resource_enum = FaxConnectorForExchangeUM_Strings.FaxConnectorForExchangeUM_DefaultBodyText;
                        // With no recipient, the first send is skipped and the state is set as if
                        // the recipient had been refused, so the fallback block below mails
                        // FromAddress using the second fallback body text.
                        if (string.IsNullOrEmpty(email_args.exi.recipient_address))
                        {
                            email_args.smtp_error_str = get_resource_str(FaxConnectorForExchangeUM_Strings.FaxConnectorForExchangeUM_FallbackBodyText1);
                            // "<unknown>" never matches FromAddress, so the fallback below always
                            // runs on this path. The value also appears in the log and in the
                            // {ADDR} placeholder.
                            email_args.exi.recipient_address = "<unknown>";
                            email_args.smtp_status = SEND_EMAIL_ARGS.SMTP_STATUS.RecipientError;
                            fallback_body_text_resource_enum = FaxConnectorForExchangeUM_Strings.FaxConnectorForExchangeUM_FallbackBodyText2;
                        }
                        else
                        {
                            email_args.send_partner_headers = true;
                            // The first attempt goes to the resolved mailbox with partner headers.
                            this.send_email(ref email_args);

                            // On a server or general failure, the fax is logged but stays in the
                            // driver queue. break leaves the received loop, so the remaining faxes
                            // wait out the longer pause, and the ended foreach frees the queue
                            // taglists.
                            if (email_args.smtp_status == SEND_EMAIL_ARGS.SMTP_STATUS.SMTPFatalError ||
                                email_args.smtp_status == SEND_EMAIL_ARGS.SMTP_STATUS.GeneralFatalError)
                            {
                                comma_append(ref processing_error_str, email_args.smtp_error_str);
                                log_receive_completed(ref fax, ref email_args, processing_error_str, false);
                                sleep_count = 20;  //longer on fatal errors, and the other faxes wait for that pass
                                break;
                            }
                        }

                        //if the email address is wrong, try default route address
                        string mailbox_recipient_address = email_args.exi.recipient_address;
                        // The fallback runs only when the mailbox was refused and is not already
                        // FromAddress, compared ignoring case. A refusal of FromAddress itself
                        // ends in the not-sent branch below.
                        if (email_args.smtp_status == SEND_EMAIL_ARGS.SMTP_STATUS.RecipientError &&
                            string.Compare(mailbox_recipient_address, cfg.FromAddress, true) != 0)
                        {
                            // The refused first attempt is logged as its own entry before the
                            // fallback is sent.
                            log_receive_completed(ref fax, ref email_args,
                                email_args.smtp_error_str + ", routed to " + cfg.FromAddress, false);


                            //handle failure for destination address (users mailbox), then fail over to admin inbox
                            if (fallback_body_text_resource_enum == FaxConnectorForExchangeUM_Strings.FaxConnectorForExchangeUM_FallbackBodyText2)  //no recipient address was known
                            {
                                // With no known recipient, the fallback reason becomes the whole
                                // processing error; otherwise it is appended after any earlier
                                // errors.
                                processing_error_str = email_args.smtp_error_str;
                            }
                            else
                            {
                                comma_append(ref processing_error_str,
                                    "First send attempt failed: " + email_args.smtp_error_str);
                            }

                            // The template placeholders are filled from this fax: {PAGES} with
                            // page_count, {ANI} with sender_name and {CSID} with receiver_csid.
                            // {ADDR} gets the refused or unknown address, captured before the
                            // recipient is replaced.
                            email_args.body_text = get_resource_str(fallback_body_text_resource_enum)
                            .Replace("{ADDR}", mailbox_recipient_address)
                            .Replace("{ERR}", email_args.smtp_error_str)
                            .Replace("{PAGES}", fax.page_count.ToString())
                            .Replace("{ANI}", fax.sender_name)
                            .Replace("{CSID}", fax.receiver_csid);

                            // The fallback mail goes to FromAddress without partner headers, so
                            // send_email uses cfg.Subject and the filled body. The fax file is
                            // still attached when one was found.
                            email_args.exi.recipient_address = cfg.FromAddress;
                            email_args.send_partner_headers = false;

                            this.send_email(ref email_args);
                        }

                        //log all
                        if (email_args.smtp_status != SEND_EMAIL_ARGS.SMTP_STATUS.Sent)
                        {
                            // An unsent outcome leaves the message in the driver queue, so the
                            // same fax is processed again on a later pass.
                            comma_append(ref processing_error_str, email_args.smtp_error_str);
                            log_receive_completed(ref fax, ref email_args, processing_error_str, false);
                        }
                        else
                        {
                            // Only a sent mail, to the mailbox or to the fallback, leads to the
                            // message being deleted from the driver by its handle.
                            log_receive_completed(ref fax, ref email_args, processing_error_str, true);

                            // delete message from driver received queue
                            CASTAGLIST cas_deletefaxmessage_tl = CAS.New();
                            CAS.AddTag(cas_deletefaxmessage_tl, (int)(CPS_TAG.CPS_COMMAND_DELETEFAXMESSAGE));
                            CAS.AddTag(cas_deletefaxmessage_tl, (int)(CPS_TAG.CPS_MESSAGE_HANDLE), received_fax_list.current_msg_handle);
                            // The reply to the delete command is freed without its status being
                            // read.
                            CAS.Delete(CASFAX.ProcessTaglist(cas_deletefaxmessage_tl));

                            log.write(UM_FAX_LOG_TYPE.Debug, "Delete message [" + received_fax_list.current_msg_handle + "] from fax driver");
                        }

                    }
                }
                catch (System.Exception e)
                {
                    log.write(e);
                }
            }
        }

        /// <summary>
        /// Joins with ", " only when str already has text: "" plus "x" gives "x", and "a" plus "b"
        /// gives "a, b". str must not be null.
        /// </summary>
        private void comma_append(ref string str, string append)
        {
            if (str.Length > 0)
            {
                str += ", ";
            }
            str += append;
        }

        /// <summary>
        /// Writes one XML log node and a matching event log entry for a fax outcome. With
        /// email_was_submitted, it writes a ReceiveCompleted entry that reports success only for
        /// completion code 0 with partner status OK. Otherwise it writes an Error entry whose
        /// Message is processing_error_str. msg is passed by ref, so changes made here stay on the
        /// caller's fax.
        /// </summary>
        private void log_receive_completed(ref RECEIVED_FAX msg, ref FAX_PROCESSOR.SEND_EMAIL_ARGS args, string processing_error_str, bool email_was_submitted)
        {
            string fax_status_str;
            EventLogEntryType event_type;
            UM_FAX_LOG_TYPE fax_log_type;
            if (email_was_submitted)
            {
                fax_log_type = UM_FAX_LOG_TYPE.ReceiveCompleted;
                if (msg.message_completion_code == 0 && args.partner_status == SEND_EMAIL_ARGS.PARTNER_STATUS.OK)
                {
                    fax_status_str = "Received successfully";
                    event_type = EventLogEntryType.Information;
                }
                else
                {
                    fax_status_str = "Receive error";
                    event_type = EventLogEntryType.Error;
                    // A fax the driver reported as complete but that failed internally gets the
                    // file-save error code and the internal error text, so an error line never
                    // shows status 0.
                    if (msg.message_completion_code == 0)  //revert to internal error status
                    {
                        msg.message_completion_code = (int)(CPS_REMOTE_RESULT_INFO_EX_DWORD.CRRIE_FAX_ERROR_IN_FILE_SAVE);
                        msg.message_completion_code_str = args.internal_error_str;
                    }
                }
            }
            else
            {
                fax_log_type = UM_FAX_LOG_TYPE.Error;
                fax_status_str = processing_error_str;
                event_type = EventLogEntryType.Error;
            }

            // output common fax attributes for completed receive
            XmlNode receive_completed_node = log.create_log_node(fax_log_type);
            XmlDoc.AddAttribute(receive_completed_node, "Message", fax_status_str);

            if (!string.IsNullOrEmpty(processing_error_str))
            {
                XmlDoc.AddAttribute(receive_completed_node, "ProcessingError", processing_error_str);
            }

            if (!string.IsNullOrEmpty(args.exi.recipient_address))
            {
                XmlDoc.AddAttribute(receive_completed_node, "EmailTo", args.exi.recipient_address);
            }

            XmlDoc.AddAttribute(receive_completed_node, "PageCount", msg.page_count.ToString());
            XmlDoc.AddAttribute(receive_completed_node, "RemoteCSID", msg.sender_csid != null ? msg.sender_csid : string.Empty);
            XmlDoc.AddAttribute(receive_completed_node, "CallerId", msg.sender_name != null ? msg.sender_name : string.Empty);
            // Seconds become a TimeSpan string; for example, 95 gives "00:01:35".
            XmlDoc.AddAttribute(receive_completed_node, "Duration", new TimeSpan(0, 0, msg.connect_seconds).ToString());
            XmlDoc.AddAttribute(receive_completed_node, "Speed", msg.connect_speed.ToString());
            XmlDoc.AddAttribute(receive_completed_node, "MsgHandle", msg.message_handle.ToString());

            // When the driver gave no status text, it is looked up from the code. A negative code
            // such as the -1 default makes Convert.ToUInt32 throw OverflowException, which is
            // swallowed and leaves the text empty.
            if (string.IsNullOrEmpty(msg.message_completion_code_str))
            {
                //load real status string
                try
                {
                    msg.message_completion_code_str = FB_MSG.get_brief_msg_string(Convert.ToUInt32(msg.message_completion_code));
                }
                catch { }
            }

            XmlDoc.AddAttribute(receive_completed_node, "Status", msg.message_completion_code_str);
            XmlDoc.AddAttribute(receive_completed_node, "StatusNum", msg.message_completion_code.ToString());

            // log the fax delivery
            log.write(receive_completed_node);

            // write it to the event log
            StringBuilder sb = new StringBuilder(256);
            // The event log text lists every attribute except Time and Type as "Name = Value"
            // lines.
            foreach (XmlAttribute ea in receive_completed_node.Attributes)
            {
                if (ea.Name != "Time" &&
                    ea.Name != "Type")
                {
                    sb.Append(ea.Name);
                    sb.Append(" = ");
                    sb.AppendLine(ea.Value);
                }
            }

            UM_FAX_LOG_FILE.write_event_log(sb.ToString(), event_type);
        }

        /// <summary>
        /// Sends one mail to args.exi.recipient_address and reports the result only through args.
        /// smtp_status and smtp_error_str are reset first and set again on every exit path.
        /// </summary>
        private void send_email(ref FAX_PROCESSOR.SEND_EMAIL_ARGS args)
        {
            args.smtp_status = FAX_PROCESSOR.SEND_EMAIL_ARGS.SMTP_STATUS.Unknown;
            args.smtp_error_str = null;

            try
            {
                using (SmtpClient smtpClient = cfg.get_SmtpClient())
                using (MailMessage message = new MailMessage(cfg.FullFrom, args.exi.recipient_address))
                {
                    // Partner headers carry the fax outcome as a status line. For example,
                    // FAX_INCOMPLETE gives "206 Fax incomplete", and INTERNAL_ERROR gives "500
                    // Internal server error:" followed by internal_error_str; OK gives "200 OK".
                    if (args.send_partner_headers)
                    {
                        string partner_status;
                        switch (args.partner_status)
                        {
                            case (SEND_EMAIL_ARGS.PARTNER_STATUS.FAX_CANCELLED):
                                partner_status = "204 Fax cancelled";
                                break;

                            case (SEND_EMAIL_ARGS.PARTNER_STATUS.FAX_INCOMPLETE):
                                partner_status = "206 Fax incomplete";
                                break;

                            case (SEND_EMAIL_ARGS.PARTNER_STATUS.INTERNAL_ERROR):
                                partner_status = "500 Internal server error:" + args.internal_error_str;
                                break;

                            default:
                                partner_status = "200 OK";
                                break;
                        }

                        NameValueCollection headers = message.Headers;
                        headers.Add("Content-Class", "MS-Exchange-UM-Partner");
                        headers.Add("X-MS-Exchange-UM-PartnerContent", "Fax");
                        headers.Add("X-MS-Exchange-UM-PartnerStatus", partner_status);

                        if (args.exi.context != null)
                        {
                            headers.Add("X-MS-Exchange-UM-PartnerContext", args.exi.context);
                        }

                        headers.Add("X-FaxNumberOfPages", args.fax_pages.ToString());

                        message.Subject = "Fax";
                    }
                    else
                    {
                        message.Subject = this.cfg.Subject;
                    }

                    if (!string.IsNullOrEmpty(args.body_text))
                    {
                        message.Body = args.body_text;
                        message.IsBodyHtml = false;
                    }

                    // The file stream and attachment are disposed in finally, so the fax file
                    // handle is released even when Send throws.
                    FileStream tif_stream = null;
                    Attachment tif_attachment = null;
                    try
                    {
                        if (!string.IsNullOrEmpty(args.fax_filename))
                        {
                            tif_stream = new FileStream(args.fax_filename, FileMode.Open, FileAccess.Read);
                            // The fax file is always attached as Fax.tif with type image/tiff,
                            // whatever its name on disk.
                            tif_attachment = new Attachment(tif_stream, "Fax.tif", "image/tiff");
                            message.Attachments.Add(tif_attachment);
                        }

                        log.write(UM_FAX_LOG_TYPE.Debug, "Send SMTP message '" + message.Subject + "' to " + args.exi.recipient_address);
                        smtpClient.Send(message);
                        // A fixed 2 s pause follows each successful send before the status is set
                        // to Sent.
                        Thread.Sleep(2000);

                        args.smtp_status = FAX_PROCESSOR.SEND_EMAIL_ARGS.SMTP_STATUS.Sent;
                    }
                    finally
                    {
                        if (tif_attachment != null) { tif_attachment.Dispose(); }
                        if (tif_stream != null) { tif_stream.Dispose(); }
                    }
                }
            }
            catch (SmtpFailedRecipientException sfreex)
            {
                args.smtp_error_str = sfreex.Message;
                args.smtp_status = FAX_PROCESSOR.SEND_EMAIL_ARGS.SMTP_STATUS.RecipientError;
            }
            catch (SmtpException sex)
            {
                args.smtp_error_str = sex.Message;
                args.smtp_status = FAX_PROCESSOR.SEND_EMAIL_ARGS.SMTP_STATUS.SMTPFatalError;
            }
            catch (Exception ex)
            {
                // Anything else, such as an unreadable fax file or an address that MailMessage
                // rejects, is a general fatal error.
                args.smtp_error_str = ex.Message;
                args.smtp_status = FAX_PROCESSOR.SEND_EMAIL_ARGS.SMTP_STATUS.GeneralFatalError;
            }
        }

        /// <summary>
        /// Asks the driver for a message's extended info and scans its text, as UTF-8 lines, for
        /// the first line that begins with referred_by= in any case. Returns true once that line is
        /// found, even if neither key is in it. Returns false on a driver error, with the driver's
        /// text in error_str, or when no such line exists.
        /// </summary>
        private bool get_exchange_info(int message_handle, out EXCHANGE_INFO info)
        {
            bool got_exchange_info = false;
            // All fields are set to empty first, so the out value is complete on every path.
            info.recipient_address = info.context = info.error_str = string.Empty;

            CASTAGLIST gemi_tl = CAS.New();
            CAS.AddTag(gemi_tl, "GET_EXTENDED_MESSAGE_INFO");
            CAS.AddTag(gemi_tl, (int)(CPS_TAG.CPS_MESSAGE_HANDLE), message_handle);
            gemi_tl = CASFAX.ProcessTaglist(gemi_tl);

            if (CAS.GetTagNumber(gemi_tl, (int)(CPS_TAG.CPS_STATUS), 0, -1) != 0)
            {
                info.error_str = CAS.GetTag(gemi_tl, (int)(CPS_TAG.CPS_ERROR_STRING), 0);
            }
            else
            {
                const string key_ref_by = "referred_by=";
                const string key_recip_smtp = "msExchUMFaxRecipient=smtp:";
                const string key_recip_context = "msExchUMContext=";

                byte[] bytes = CAS.GetByteBlockTag(gemi_tl, (int)(CPS_TAG.CPS_MESSAGE_CONTENT_DATA), 0);
                using (StreamReader reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith(key_ref_by, StringComparison.InvariantCultureIgnoreCase))
                        {
                            got_exchange_info = true;

                            //value may be bracketed and URI-encoded
                            line = Uri.UnescapeDataString(line.Substring(key_ref_by.Length).Trim(new char[] { '<', '>' }));

                            int index;
                            // For example,
                            // "referred_by=<msExchUMFaxRecipient=smtp:R;msExchUMContext=C>" loses
                            // its angle brackets, is unescaped, and yields recipient R and context
                            // C, each cut at the next semicolon.
                            if ((index = line.IndexOf(key_recip_smtp, StringComparison.InvariantCultureIgnoreCase)) >= 0)
                            {
                                info.recipient_address = line.Substring(index + key_recip_smtp.Length).Split(semicolon_array)[0];
                            }

                            if ((index = line.IndexOf(key_recip_context, StringComparison.InvariantCultureIgnoreCase)) >= 0)
                            {
                                info.context = line.Substring(index + key_recip_context.Length).Split(semicolon_array)[0];
                            }

                            // Only the first referred_by line is used.
                            break;
                        }
                    }
                    reader.Close();
                }
            }

            // The reply taglist is freed on both the error and the success path.
            CAS.Delete(gemi_tl);
            return got_exchange_info;
        }

        static bool trust_all_certificates(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }

        /// <summary>
        /// Looks up the entry named after the enum value, such as
        /// FaxConnectorForExchangeUM_DefaultSubject, in the resource set named after the enum type
        /// in the same assembly, and returns its brief text. A new ResourceManager is created on
        /// every call.
        /// </summary>
        static string get_resource_str(FaxConnectorForExchangeUM_Strings str)
        {
            Type type = typeof(FaxConnectorForExchangeUM_Strings);
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager(type.Name, type.Assembly);

            return FB_MSG.read_and_deserialize_msg(rm, str.ToString()).brief_str;
        }
    }
}
