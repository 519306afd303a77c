// Stands in for the SMTP client of ActiveUp.Net.Mail (MailSystem.NET), which no registry serves:
// only the members DMail's AccountInfo uses, handing on to MailKit. Without a port the standard
// ones are used (25 plain, 465 SSL); EncryptionType.TLS is STARTTLS.
using System.Collections.Generic;
using MailKit.Security;

namespace ActiveUp.Net.Mail
{
    public enum EncryptionType
    {
        None,
        SSL,
        TLS
    }

    public class Server
    {
        private int m_nPort = 25;

        public string Host { get; set; }
        public int Port { get { return m_nPort; } set { m_nPort = value; } }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool RequiresAuthentication { get; set; }
        public EncryptionType ServerEncryptionType { get; set; }
    }

    public class ServerCollection : List<Server>
    {
    }

    public static class SmtpClient
    {
        public static void Send(Message message, string host, string user, string password) { Send(message, host, 25, user, password); }
        public static void SendSsl(Message message, string host, string user, string password) { SendSsl(message, host, 465, user, password); }

        public static void Send(Message message, string host, int port, string user, string password)
        {
            Deliver(message, host, port, SecureSocketOptions.None, user, password);
        }

        public static void SendSsl(Message message, string host, int port, string user, string password)
        {
            Deliver(message, host, port, SecureSocketOptions.SslOnConnect, user, password);
        }

        /// <summary>Sends through the first server of the list that takes the message.</summary>
        public static void Send(Message message, ServerCollection servers)
        {
            System.Exception error = null;
            foreach (Server server in servers)
            {
                SecureSocketOptions options = server.ServerEncryptionType == EncryptionType.TLS ? SecureSocketOptions.StartTls
                    : server.ServerEncryptionType == EncryptionType.SSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None;
                try
                {
                    Deliver(message, server.Host, server.Port, options,
                        server.RequiresAuthentication ? server.Username : null, server.Password);
                    return;
                }
                catch (System.Exception e)
                {
                    error = e;
                }
            }
            throw error;
        }

        private static void Deliver(Message message, string host, int port, SecureSocketOptions options, string user, string password)
        {
            using (MailKit.Net.Smtp.SmtpClient client = new MailKit.Net.Smtp.SmtpClient())
            {
                client.Connect(host, port, options);
                if (user != null)
                    client.Authenticate(user, password);
                client.Send(message.ToMime());
                client.Disconnect(true);
            }
        }
    }
}
