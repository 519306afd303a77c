// Stands in for the POP3 and IMAP clients of ActiveUp.Net.Mail (MailSystem.NET), which no
// registry serves: only the members DMail's AccountInfo uses, handing on to MailKit.
// Message numbers are 1-based; without a port the standard ones are used.
using MailKit;
using MailKit.Security;

namespace ActiveUp.Net.Mail
{
    public class Pop3Client
    {
        private MailKit.Net.Pop3.Pop3Client m_client = new MailKit.Net.Pop3.Pop3Client();

        public void Connect(string host, string user, string password) { Connect(host, 110, user, password); }
        public void ConnectSsl(string host, string user, string password) { ConnectSsl(host, 995, user, password); }

        public void Connect(string host, int port, string user, string password)
        {
            m_client.Connect(host, port, SecureSocketOptions.None);
            m_client.Authenticate(user, password);
        }

        public void ConnectSsl(string host, int port, string user, string password)
        {
            m_client.Connect(host, port, SecureSocketOptions.SslOnConnect);
            m_client.Authenticate(user, password);
        }

        public int MessageCount { get { return m_client.Count; } }
        public bool IsConnected { get { return m_client.IsConnected; } }

        public Message RetrieveMessageObject(int index)
        {
            return new Message(m_client.GetMessage(index - 1));
        }

        public void Disconnect() { m_client.Disconnect(true); }
    }

    public class Imap4Client
    {
        private MailKit.Net.Imap.ImapClient m_client = new MailKit.Net.Imap.ImapClient();

        public void Connect(string host) { Connect(host, 143); }
        public void ConnectSsl(string host) { ConnectSsl(host, 993); }
        public void Connect(string host, int port) { m_client.Connect(host, port, SecureSocketOptions.None); }
        public void ConnectSsl(string host, int port) { m_client.Connect(host, port, SecureSocketOptions.SslOnConnect); }
        public void Login(string user, string password) { m_client.Authenticate(user, password); }
        public bool IsConnected { get { return m_client.IsConnected; } }
        public void Disconnect() { m_client.Disconnect(true); }

        public Mailbox SelectMailbox(string name)
        {
            IMailFolder folder = m_client.GetFolder(name);
            folder.Open(FolderAccess.ReadWrite);
            return new Mailbox(folder);
        }
    }

    public class Mailbox
    {
        private IMailFolder m_folder;

        internal Mailbox(IMailFolder folder) { m_folder = folder; }

        public int MessageCount { get { return m_folder.Count; } }
        public Fetch Fetch { get { return new Fetch(m_folder); } }
    }

    public class Fetch
    {
        private IMailFolder m_folder;

        internal Fetch(IMailFolder folder) { m_folder = folder; }

        public Message MessageObject(int index)
        {
            return new Message(m_folder.GetMessage(index - 1));
        }
    }
}
