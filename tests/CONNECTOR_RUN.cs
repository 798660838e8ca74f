/*
 * Test harness that copies the built program into a fresh temporary folder, writes its
 * configuration and spool files, and runs it as a child process. The program folder comes from
 * assembly metadata, the spool path reaches the program through the CASFAX_SPOOL variable, and
 * standard error is collected into event_log. A test constructs it, adds faxes and configuration,
 * optionally starts the mail server, starts the program, polls with wait_for, and stops it.
 * Dispose kills a program still running, cancels the mail server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace TalriVia
{
    /// <summary>
    /// One run of the built program in a folder of its own, with a fax spool of the driver stand-in
    /// and, when started, the mail server stand-in; the program's event log lines are kept.
    /// </summary>
    class CONNECTOR_RUN : IDisposable
    {
        public string folder = Path.Combine(Path.GetTempPath(), "faxconnector-" + Guid.NewGuid().ToString("N"));
        public string spool;
        public string mail;
        /// <summary>
        /// Picked once per run; config writes it into SmtpServer and start_mail_server listens on
        /// it, so the program and the server meet.
        /// </summary>
        public int smtp_port = free_port();
        public StringBuilder event_log = new StringBuilder();
        Process process;
        CancellationTokenSource mail_server;

        [DllImport("libc")]
        static extern int kill(int pid, int signal);

        public CONNECTOR_RUN()
        {
            // The test build must carry a ProgramFolder metadata entry; First throws when there is
            // none.
            string program = typeof(CONNECTOR_RUN).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProgramFolder").Value;
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(program))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            spool = Path.Combine(folder, "spool");
            mail = Path.Combine(folder, "mail");
            // Both queues exist before the program starts, and fax writes into them by queue name.
            Directory.CreateDirectory(Path.Combine(spool, "receiving"));
            Directory.CreateDirectory(Path.Combine(spool, "received"));
            // An empty key list still gives a complete configuration with the default SMTP server
            // and sender.
            config("");
        }

        public static int free_port()
        {
            // Port 0 lets the system choose a free port, which is read back and released for the
            // mail server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Writes the configuration: the mail server stand-in, FromAddress and FromName, then keys.
        /// </summary>
        public void config(string keys, string smtp_server_and_from = null)
        {
            // A given value replaces both the SmtpServer and FromAddress elements; FromName is
            // written in every case.
            smtp_server_and_from = smtp_server_and_from ?? "<SmtpServer>127.0.0.1:" + smtp_port + "</SmtpServer><FromAddress>admin@example.com</FromAddress>";
            File.WriteAllText(Path.Combine(folder, "FaxConnectorForExchangeUM.xml"),
                "<Configuration><FaxConnectorForExchangeUM>" + smtp_server_and_from + "<FromName>Fax Connector</FromName>" + keys + "</FaxConnectorForExchangeUM></Configuration>");
        }

        /// <summary>
        /// Puts a fax into a queue of the spool: its tags, and its .tif and .info where given.
        /// </summary>
        public void fax(string queue, int handle, string tags, string tif = null, string info = null)
        {
            string path = Path.Combine(spool, queue, handle.ToString());
            if (tif != null)
            {
                File.WriteAllText(path + ".tif", tif);
            }
            if (info != null)
            {
                File.WriteAllText(path + ".info", info);
            }
            // Tags are given semicolon-separated and stored one per line, so "A=1;B=2" becomes two
            // lines; this file is written after the .tif and .info.
            File.WriteAllText(path + ".txt", tags.Replace(";", "\n"));
        }

        public void start_mail_server(string mailboxes, string user = null, string password = null)
        {
            mail_server = new CancellationTokenSource();
            MAIL_SERVER.start(smtp_port, mail, mailboxes.Split(','), user, password, mail_server.Token);
        }

        public void start()
        {
            ProcessStartInfo start_info = new ProcessStartInfo(Path.Combine(folder, "FaxConnectorForExchangeUM"));
            start_info.WorkingDirectory = folder;
            start_info.Environment["CASFAX_SPOOL"] = spool;
            start_info.RedirectStandardError = true;
            process = Process.Start(start_info);
            // Lines arrive on another thread; the lock keeps appends from overlapping.
            process.ErrorDataReceived += (sender, e) => { lock (event_log) { event_log.AppendLine(e.Data); } };
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Ctrl+C, then the exit code.
        /// </summary>
        public int stop()
        {
            // Signal 2 is SIGINT, which Program handles like Ctrl+C, so a clean stop returns exit
            // code 0.
            kill(process.Id, 2);
            return exit_code();
        }

        public int exit_code()
        {
            // The timed wait fails the test after 30 s; the plain WaitForExit then waits until the
            // redirected standard error has been read, so event_log is complete.
            Assert.True(process.WaitForExit(30000), "the program did not end");
            process.WaitForExit();
            return process.ExitCode;
        }

        public string log()
        {
            string path = Path.Combine(folder, "Logs", "FaxConnectorForExchangeUM.log");
            // There is no file before the program opens its log, and the empty string lets
            // wait_for conditions keep polling with Contains.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public string[] mails()
        {
            // Mail file names start with the save time in ticks, so sorting by path orders the
            // mails by when they were saved.
            return Directory.Exists(mail) ? Directory.GetFiles(mail, "*.eml").OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public string[] received_files()
        {
            return Directory.GetFiles(Path.Combine(spool, "received"));
        }

        public static void wait_for(Func<bool> condition, int seconds, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // The assertion fails only once the deadline has passed; with checks every 250 ms,
                // 30 s allows about 120 checks.
                Assert.True(DateTime.Now < end, "waited " + seconds + " s for " + what);
                Thread.Sleep(250);
            }
        }

        public static int count(string text, string part)
        {
            // Counts occurrences by the length removed: in "abab", removing "ab" drops 4
            // characters, and 4 / 2 = 2.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                // Only a program still running, for example after a failed assertion, is killed,
                // so the folder is not deleted under it.
                process.Kill();
            }
            if (mail_server != null)
            {
                mail_server.Cancel();
            }
            Directory.Delete(folder, true);
        }
    }
}
