using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace TalriVia
{
    /// <summary>
    /// Fetches the notice that the update server publishes at UpdateUrl and queues each new one in
    /// the folder that pulse is given: a text file named for its Last-Modified date, and beside it a
    /// .msgxml that main_thread_ep mails to FromAddress. No UpdateUrl, no check.
    /// </summary>
    class HTTP_UPDATER
    {
        string update_url;
        DateTimeOffset? last_modified;
        HttpClient http_client = new HttpClient();
        CancellationTokenSource cancel = new CancellationTokenSource();
        Task check;

        public HTTP_UPDATER(XmlNode cfg_node)
        {
            update_url = Utils.GetElementText(cfg_node, "UpdateUrl");
        }

        /// <summary>
        /// Starts a check in the background, unless one is still running, so that faxes never wait
        /// on the network.
        /// </summary>
        public void pulse(string path)
        {
            if (string.IsNullOrEmpty(update_url) || (check != null && !check.IsCompleted))
            {
                return;
            }
            check = Task.Run(() => check_for_notice(path));
        }

        public void shutdown()
        {
            cancel.Cancel();
            if (check != null)
            {
                check.Wait();
            }
        }

        async Task check_for_notice(string path)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, update_url))
                {
                    request.Headers.IfModifiedSince = last_modified;
                    using (HttpResponseMessage response = await http_client.SendAsync(request, cancel.Token))
                    {
                        string body = await response.Content.ReadAsStringAsync(cancel.Token);
                        if (response.StatusCode != HttpStatusCode.OK || body.Length == 0)
                        {
                            return;
                        }

                        DateTimeOffset modified = response.Content.Headers.LastModified ?? DateTimeOffset.UtcNow;
                        string name = "Notice_" + modified.UtcDateTime.ToString("yyyyMMddHHmmss") + ".txt";
                        File.WriteAllText(Path.Combine(path, name), body);

                        // The .msgxml comes last, so that the flush never finds it without its text.
                        XmlDocument msg_doc = new XmlDocument();
                        XmlNode email = msg_doc.AppendChild(msg_doc.CreateElement("Notice"));
                        XmlDoc.AddAttribute(email, "Name", name);
                        email.AppendChild(msg_doc.CreateElement("IsHTML")).InnerText =
                            (response.Content.Headers.ContentType?.MediaType == "text/html") ? "1" : "0";
                        msg_doc.Save(Path.Combine(path, Path.ChangeExtension(name, ".msgxml")));

                        last_modified = response.Content.Headers.LastModified;
                    }
                }
            }
            catch (Exception)
            {
                // An error or no answer queues nothing; the next pulse asks again.
            }
        }
    }
}
