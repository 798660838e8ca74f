// Stand-in for Exchange's mail server, a host this machine lacks. The SmtpServer package does the
// SMTP work on 127.0.0.1; each accepted message is stored as an .eml file in the mail folder.
// Usage: MailServer port folder mailbox[,mailbox...] [user password]
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace TalriVia
{
    /// <summary>
    /// Accepts RCPT TO only for its mailboxes (550 for any other, as Exchange does for an unknown
    /// mailbox) and, when given a user and password, requires AUTH (LOGIN or PLAIN) with them.
    /// </summary>
    public class MAIL_SERVER : IMessageStore, IMailboxFilter, IUserAuthenticator
    {
        string folder;
        string[] mailboxes;
        string user;
        string password;

        MAIL_SERVER(string folder, string[] mailboxes, string user, string password)
        {
            this.folder = folder;
            this.mailboxes = mailboxes;
            this.user = user;
            this.password = password;
        }

        public static Task start(int port, string folder, string[] mailboxes, string user, string password, CancellationToken cancel)
        {
            Directory.CreateDirectory(folder);
            MAIL_SERVER server = new MAIL_SERVER(folder, mailboxes, user, password);
            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint
                    .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                    .AllowUnsecureAuthentication(true)
                    .AuthenticationRequired(user != null))
                .Build();

            ServiceProvider services = new ServiceProvider();
            services.Add((IMessageStore)server);
            services.Add((IMailboxFilter)server);
            if (user != null)
            {
                services.Add((IUserAuthenticator)server);
            }
            return new SmtpServer.SmtpServer(options, services).StartAsync(cancel);
        }

        public Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancel)
        {
            File.WriteAllBytes(Path.Combine(folder, DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N") + ".eml"), buffer.ToArray());
            return Task.FromResult(SmtpResponse.Ok);
        }

        public Task<bool> CanAcceptFromAsync(ISessionContext context, IMailbox from, int size, CancellationToken cancel)
        {
            return Task.FromResult(true);
        }

        public Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken cancel)
        {
            return Task.FromResult(mailboxes.Contains(to.AsAddress(), StringComparer.OrdinalIgnoreCase));
        }

        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancel)
        {
            return Task.FromResult(user == this.user && password == this.password);
        }

        static void Main(string[] args)
        {
            bool with_user = args.Length > 4;
            start(int.Parse(args[0]), args[1], args[2].Split(','), with_user ? args[3] : null, with_user ? args[4] : null, CancellationToken.None).Wait();
        }
    }
}
