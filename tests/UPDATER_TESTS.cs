/*
 * Serves an update notice from a local HTTP listener and checks that the connector mails it once
 * to the configured recipient. It then asks again with If-Modified-Since and gets a 304 answer.
 * The test also puts a .msgxml file with no name element in the Logs folder and checks that it is
 * gone afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TalriVia
{
    public class UPDATER_TESTS
    {
        [Fact]
        public void mails_a_new_notice_once_and_drops_msgxml_without_name()
        {
            DateTime published = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
            int not_modified = 0;
            HttpListener server = new HttpListener();
            int port = CONNECTOR_RUN.free_port();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context = server.GetContext();
                    string since = context.Request.Headers["If-Modified-Since"];
                    // Any request dated at or after the publish time gets a 304 and is counted.
                    // The wait below needs such a request to show that the connector kept the
                    // Last-Modified date.
                    if (since != null && DateTime.Parse(since).ToUniversalTime() >= published)
                    {
                        context.Response.StatusCode = 304;
                        not_modified++;
                    }
                    else
                    {
                        byte[] body = Encoding.UTF8.GetBytes("<p>Version 2 is out</p>");
                        context.Response.ContentType = "text/html";
                        // Format "R" is the RFC 1123 form that HTTP date headers use, so the
                        // connector can send this value back in If-Modified-Since.
                        context.Response.Headers["Last-Modified"] = published.ToString("R");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                }
            });

            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.config("<UpdateUrl>http://127.0.0.1:" + port + "/notice.html</UpdateUrl>");
                string logs = Path.Combine(run.folder, "Logs");
                Directory.CreateDirectory(logs);
                File.WriteAllText(Path.Combine(logs, "unnamed.msgxml"), "<Notice><IsHTML>1</IsHTML></Notice>");
                run.start_mail_server("admin@example.com");
                run.start();

                // The notice is queued on the first pulse and mailed on the next, which asks again.
                CONNECTOR_RUN.wait_for(() => run.mails().Length > 0 && not_modified > 0, 60, "the notice");
                run.stop();
                server.Stop();

                string mail = run.mails().Single();
                Assert.Contains("To: admin@example.com", mail);
                // The subject holds the Last-Modified time as digits from year down to second.
                Assert.Contains("Subject: Notice_20261201083000.txt", mail);
                Assert.Contains("Content-Type: text/html", mail);
                Assert.Contains("Version 2 is out", mail);
                // The unnamed notice file is deleted; the single mail above shows it was not sent.
                Assert.Empty(Directory.GetFiles(logs, "*.msgxml"));
            }
        }
    }
}
