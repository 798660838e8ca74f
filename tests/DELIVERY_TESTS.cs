/*
 * End-to-end tests that drop faxes into the spool, run the program against the local SMTP server,
 * and check the mail it sends, its log, the event log lines and what stays in the received queue.
 * Each test uses its own CONNECTOR_RUN, so folders, ports and processes are not shared. The cases
 * cover normal delivery with Exchange UM partner headers, partner status chosen from completion
 * code and content, routing to the administrator, retry while the SMTP server is down, and SMTP
 * authentication.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace TalriVia
{
    public class DELIVERY_TESTS
    {
        /// <summary>
        /// The mail server accepts only the recipient mailbox and the FromAddress mailbox; any
        /// other RCPT TO gets 550.
        /// </summary>
        const string mailboxes = "ann@example.com,admin@example.com";
        /// <summary>
        /// The tests expect these keys to authenticate when the server requires user fax with
        /// password faxpass, and to fail when it requires otherpass.
        /// </summary>
        const string credentials = "<UserName>fax</UserName><UserPassword>dlqkWvFaWh+fWlrfDVpaalqv/VpaLFq5vVpaLFps</UserPassword>";

        static string info(string recipient, string context)
        {
            // The .info line carries the recipient and a context, which comes back in the mail as
            // the PartnerContext header.
            return "referred_by=<sip:fax@um.example.com;msExchUMFaxRecipient=smtp:" + recipient + ";msExchUMContext=" + context + ">\n";
        }

        static string unfolded(string mail)
        {
            // "Subject: a\r\n b" becomes "Subject: a b", and "abc=\r\ndef" becomes "abcdef", so
            // long headers and encoded text match in one piece.
            return mail.Replace("=\r\n", "").Replace("\r\n ", " ");  // soft line breaks, folded headers
        }

        static void run_until_delivered(CONNECTOR_RUN run)
        {
            run.start();
            // The ReceiveCompleted entry comes only after delivery, so the program is stopped
            // after that point.
            CONNECTOR_RUN.wait_for(() => run.log().Contains("ReceiveCompleted"), 30, "the delivery");
            run.stop();
        }

        [Fact]
        public void delivers_fax_to_exchange_recipient_with_partner_headers()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                // CPS_TIME=42 is expected as Duration 00:00:42 in the log, and the .tif text
                // "II*fax" as its base64 form in the mail.
                run.fax("received", 1, "CPS_SENDER_NAME=+15550100;CPS_PAGE_COUNT=2;CPS_COMPLETION_CODE=0;CPS_TIME=42;CPS_BIT_RATE=14400", "II*fax", info("ann@example.com", "ctx-42"));
                run.start_mail_server(mailboxes);
                run_until_delivered(run);

                string mail = run.mails().Single();
                Assert.Contains("\r\nTo: ann@example.com\r\n", mail);
                Assert.Contains("\r\nFrom: \"Fax Connector\" <admin@example.com>\r\n", mail);
                Assert.Contains("\r\nSubject: Fax\r\n", mail);
                Assert.Contains("Content-Class: MS-Exchange-UM-Partner\r\n", mail);
                Assert.Contains("X-MS-Exchange-UM-PartnerContent: Fax\r\n", mail);
                Assert.Contains("X-MS-Exchange-UM-PartnerStatus: 200 OK\r\n", mail);
                Assert.Contains("X-MS-Exchange-UM-PartnerContext: ctx-42\r\n", mail);
                Assert.Contains("X-FaxNumberOfPages: 2\r\n", mail);
                Assert.Contains("Content-Type: image/tiff; name=Fax.tif", mail);
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("II*fax")), mail);

                string log = run.log();
                Assert.Contains("Type=\"ReceiveCompleted\" Message=\"Received successfully\" EmailTo=\"ann@example.com\" PageCount=\"2\"", log);
                Assert.Contains("CallerId=\"+15550100\" Duration=\"00:00:42\" Speed=\"14400\" MsgHandle=\"1\" Status=\"Fax received\"", log);
                Assert.Contains("Information: Message = Received successfully", run.event_log.ToString());
                // A delivered fax leaves no files behind in the received queue.
                Assert.Empty(run.received_files());
            }
        }

        [Fact]
        public void partner_status_follows_completion_code_and_content()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                // The test expects this key to make the first fax handled report 500 with the
                // null-reference message.
                run.config("<GenerateInternalErrorCount>1</GenerateInternalErrorCount>");
                run.fax("received", 1, "CPS_PAGE_COUNT=1;CPS_COMPLETION_CODE=0", "II*", info("ann@example.com", "internal"));
                // Expected: code 29200 with no pages and no image gives 204, while 29200 or 17
                // with a page gives 206, and code 0 with no image gives 500 Invalid CONTENT_PART.
                run.fax("received", 2, "CPS_PAGE_COUNT=0;CPS_COMPLETION_CODE=29200", null, info("ann@example.com", "cancelled"));
                run.fax("received", 3, "CPS_PAGE_COUNT=1;CPS_COMPLETION_CODE=29200", "II*", info("ann@example.com", "partial"));
                run.fax("received", 4, "CPS_PAGE_COUNT=1;CPS_COMPLETION_CODE=17", "II*", info("ann@example.com", "failed"));
                run.fax("received", 5, "CPS_PAGE_COUNT=1;CPS_COMPLETION_CODE=0", null, info("ann@example.com", "no-image"));
                run.start_mail_server(mailboxes);
                run.start();
                CONNECTOR_RUN.wait_for(() => run.mails().Length == 5, 40, "five faxes");
                run.stop();

                // Mails are unfolded first because long status headers can be folded over two
                // lines.
                Func<string, string> status = context => run.mails().Select(unfolded).Single(m => m.Contains("PartnerContext: " + context + "\r\n"));
                Assert.Contains("PartnerStatus: 500 Internal server error:Object reference not set", status("internal"));
                Assert.Contains("PartnerStatus: 204 Fax cancelled\r\n", status("cancelled"));
                Assert.Contains("PartnerStatus: 206 Fax incomplete\r\n", status("partial"));
                Assert.Contains("PartnerStatus: 206 Fax incomplete\r\n", status("failed"));
                Assert.Contains("PartnerStatus: 500 Internal server error:Invalid CONTENT_PART\r\n", status("no-image"));
            }
        }

        [Fact]
        public void fax_without_recipient_goes_to_administrator()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.config("<Subject>Incoming fax</Subject>");
                run.fax("received", 1, "CPS_SENDER_NAME=+15550101;CPS_STATION=Sales;CPS_PAGE_COUNT=3;CPS_COMPLETION_CODE=0", "II*");
                run.start_mail_server(mailboxes);
                run_until_delivered(run);

                string mail = unfolded(run.mails().Single());
                Assert.Contains("\r\nTo: admin@example.com\r\n", mail);
                Assert.Contains("\r\nSubject: Incoming fax\r\n", mail);
                Assert.DoesNotContain("Content-Class", mail);
                // With no recipient, the body names the page count, caller, station and
                // "<unknown>" with the reason.
                Assert.Contains("The attached fax of 3 page(s) from +15550101 to Sales had no known recipient (<unknown>): Exchange supplied no recipient for the fax", mail);
                Assert.Contains("name=Fax.tif", mail);

                string log = run.log();
                int routed = log.IndexOf("Type=\"Error\" Message=\"Exchange supplied no recipient for the fax, routed to admin@example.com\"");
                // The Error entry must come before ReceiveCompleted, so routing is logged before
                // the delivery completes.
                Assert.True(routed > 0 && log.IndexOf("Type=\"ReceiveCompleted\"") > routed, log);
            }
        }

        [Fact]
        public void refused_mailbox_routes_fax_to_administrator()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.fax("received", 1, "CPS_SENDER_NAME=+15550102;CPS_PAGE_COUNT=1;CPS_COMPLETION_CODE=0", "II*", info("bob@example.com", "ctx-43"));
                run.start_mail_server(mailboxes);
                run_until_delivered(run);

                string mail = unfolded(run.mails().Single());
                Assert.Contains("\r\nTo: admin@example.com\r\n", mail);
                // The 550 refusal text is quoted in the mail sent on to the administrator.
                Assert.Contains("could not be delivered to bob@example.com: Mailbox unavailable", mail);
                Assert.Contains("EmailTo=\"bob@example.com\"", run.log());
                Assert.Contains("mailbox unavailable, routed to admin@example.com", run.log());
                Assert.Empty(run.received_files());
            }
        }

        [Fact]
        public void fax_waits_while_mail_server_is_down()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.fax("received", 1, "CPS_PAGE_COUNT=1;CPS_COMPLETION_CODE=0", "II*", info("ann@example.com", "ctx-44"));
                run.start();
                CONNECTOR_RUN.wait_for(() => run.log().Contains("Failure sending mail"), 30, "the SMTP error");
                // All three files (.tif, .info, .txt) stay in the received queue until a send
                // succeeds.
                Assert.Equal(3, run.received_files().Length);

                run.start_mail_server(mailboxes);
                // The fax is sent on a later attempt once the server is up, and the queue then
                // empties.
                CONNECTOR_RUN.wait_for(() => run.received_files().Length == 0, 80, "the later delivery");
                run.stop();
                Assert.Contains("\r\nTo: ann@example.com\r\n", run.mails().Single());
            }
        }

        [Fact]
        public void mail_server_credentials_are_sent()
        {
            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.config(credentials);
                run.fax("received", 1, "CPS_PAGE_COUNT=1;CPS_COMPLETION_CODE=0", "II*", info("ann@example.com", "ctx-45"));
                run.start_mail_server(mailboxes, "fax", "faxpass");
                run_until_delivered(run);
                Assert.Single(run.mails());
            }

            using (CONNECTOR_RUN run = new CONNECTOR_RUN())
            {
                run.config(credentials);
                run.fax("received", 1, "CPS_PAGE_COUNT=1;CPS_COMPLETION_CODE=0", "II*", info("ann@example.com", "ctx-46"));
                run.start_mail_server(mailboxes, "fax", "otherpass");
                run.start();
                // With a wrong password the server refuses AUTH and the program logs an Error,
                // sending no mail.
                CONNECTOR_RUN.wait_for(() => run.log().Contains("Type=\"Error\""), 30, "the refusal");
                run.stop();
                Assert.Empty(run.mails());
                Assert.Contains("not authenticated", run.log());
                // As when the server is down, the fax's three files stay queued after the refusal.
                Assert.Equal(3, run.received_files().Length);
            }
        }
    }
}
