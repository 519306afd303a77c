/*
 * Holds one mail account's settings and uses them with the ActiveUp mail library to reach its
 * servers. Connect must run first: it opens a POP3 or IMAP client, chosen by the account type, and
 * keeps it in fields that Count, GetMessage and SaveAllAttachedToTempFolder then read. Disconnect
 * closes whichever of those clients is still open. SendMessage does not use the incoming
 * connection: it builds a Message and sends it over SMTP in a single call, taking credentials and
 * encryption from the outgoing settings. Connect and SendMessage both ask for a password in a
 * modal dialog when none is stored and remembering is off.
 */
using System;
using ActiveUp.Net.Mail;
using Message = ActiveUp.Net.Mail.Message;
using System.Windows.Forms;
using System.IO;

namespace DMail
{
    public class AccountInfo
    {
        #region Attributi GUI
        private String m_strName;
        private String m_strEmailAddress;
        private String m_strLoginName;
        private String m_strPassword;
        private Boolean m_bRememberPassword;
        /// <summary>
        /// When true, SendMessage uses the outgoing login, password and remember flag; when false
        /// it reuses the incoming ones.
        /// </summary>
        private Boolean m_bOutgoingNeedsAuthentication;
        private String m_strOutgoingLoginName;
        private String m_strOutgoingPassword;
        private Boolean m_bOutgoingRememberPassword;
        /// <summary>
        /// Chooses the POP3 or IMAP branch in Connect, Count and GetMessage; any other value makes
        /// Connect and Count throw NotImplementedException.
        /// </summary>
        private AccountType m_nType;
        private String m_strInServer;
        private Int32 m_nInPort;
        /// <summary>
        /// When false, Connect calls the library overloads that take no port, so m_nInPort is
        /// ignored.
        /// </summary>
        private Boolean m_bInPortEnabled;
        private Boolean m_bIncomingIsSSL;
        private String m_strOutServer;
        private Int32 m_nOutPort;
        /// <summary>
        /// When false, SendMessage never passes m_nOutPort to the SMTP calls.
        /// </summary>
        private Boolean m_bOutPortEnabled;
        private AccountEncryption m_nOutgoingEncryption;
        private Boolean m_bIsDefault;
        private Guid m_ID;
        #endregion

        #region Proprietà
        public Guid ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }
        public String Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }
        public String EmailAddress
        {
            get { return m_strEmailAddress; }
            set { m_strEmailAddress = value; }
        }
        public String LoginName
        {
            get { return m_strLoginName; }
            set { m_strLoginName = value; }
        }
        public String Password
        {
            get { return m_strPassword; }
            set { m_strPassword = value; }
        }
        public Boolean RememberPassword
        {
            get { return m_bRememberPassword; }
            set { m_bRememberPassword = value; }
        }

        public Boolean OutgoingNeedsAuthentication
        {
            get { return m_bOutgoingNeedsAuthentication; }
            set { m_bOutgoingNeedsAuthentication = value; }
        }
        public String OutgoingLoginName
        {
            get { return m_strOutgoingLoginName; }
            set { m_strOutgoingLoginName = value; }
        }
        public String OutgoingPassword
        {
            get { return m_strOutgoingPassword; }
            set { m_strOutgoingPassword = value; }
        }
        public Boolean OutgoingRememberPassword
        {
            get { return m_bOutgoingRememberPassword; }
            set { m_bOutgoingRememberPassword = value; }
        }
        public AccountType MailAccountType
        {
            get { return m_nType; }
            set { m_nType = value; }
        }
        public String IncomingServer
        {
            get { return m_strInServer; }
            set { m_strInServer = value; }
        }
        public Int32 IncomingPort
        {
            get { return m_nInPort; }
            set { m_nInPort = value; }
        }
        public Boolean IncomingPortEnabled
        {
            get { return m_bInPortEnabled; }
            set { m_bInPortEnabled = value; }
        }
        public Boolean IncomingIsSSL
        {
            get { return m_bIncomingIsSSL; }
            set { m_bIncomingIsSSL = value; }
        }
        public String OutgoingServer
        {
            get { return m_strOutServer; }
            set { m_strOutServer = value; }
        }
        public Int32 OutgoingPort
        {
            get { return m_nOutPort; }
            set { m_nOutPort = value; }
        }
        public Boolean OutgoingPortEnabled
        {
            get { return m_bOutPortEnabled; }
            set { m_bOutPortEnabled = value; }
        }
        public AccountEncryption OutgoingEncryption
        {
            get { return m_nOutgoingEncryption; }
            set { m_nOutgoingEncryption = value; }
        }
        public Boolean IsDefault
        {
            get { return m_bIsDefault; }
            set { m_bIsDefault = value; }
        }
        #endregion

        #region Metodi override
        public override string ToString()
        {
            String str = m_strName + " <" + m_strEmailAddress + ">";
            if (m_bIsDefault)
                str += " (Predefinito)";
            return str;
        }
        #endregion

        #region Metodi POP3
        /// <summary>
        /// These clients stay null until Connect sets them, and Disconnect does not reset them; a
        /// later Connect replaces the client for the current account type.
        /// </summary>
        Pop3Client m_pop3Client = null;
        Imap4Client m_imap4Client = null;
        Mailbox m_imap4Mailbox = null;

        /// <summary>
        /// Funzione che prova ad aprire la connessione con il server, usando i
        /// parametri dati
        /// </summary>
        /// <returns>Esito della prova</returns>
        public Boolean Connect()
        {
            // A null or empty login name falls back to the e-mail address as the username.
            String username = m_strLoginName;
            if (username == null || username.Equals(String.Empty))
                username = m_strEmailAddress;
            String password = m_strPassword;
            // The dialog appears only when remembering is off and no password is stored. A typed
            // password is used for this call only and is not written back to m_strPassword. With
            // remembering on and an empty password, the empty value is sent as is.
            if (!m_bRememberPassword && String.IsNullOrEmpty(password))
            {
                using (AccountAskPassword dlg = new AccountAskPassword())
                {
                    DialogResult dr = dlg.ShowDialog();
                    if (dr != DialogResult.OK)
                        return false;
                    password = dlg.Password;
                }
            }

            // The POP3 overloads log in as part of connecting, while IMAP needs the separate Login
            // call below.
            if (m_nType == AccountType.Pop3)
            {
                m_pop3Client = new Pop3Client();
                // Each else binds to the nearest if, giving four cases: SSL with or without an
                // explicit port, then plain with or without one.
                if (m_bIncomingIsSSL)
                    if (m_bInPortEnabled)
                        m_pop3Client.ConnectSsl(m_strInServer, m_nInPort, username, password);
                    else
                        m_pop3Client.ConnectSsl(m_strInServer, username, password);
                else
                    if (m_bInPortEnabled)
                    m_pop3Client.Connect(m_strInServer, m_nInPort, username, password);
                else
                    m_pop3Client.Connect(m_strInServer, username, password);
            }
            else if (m_nType == AccountType.IMAP)
            {
                m_imap4Client = new Imap4Client();
                if (m_bIncomingIsSSL)
                    if (m_bInPortEnabled)
                        m_imap4Client.ConnectSsl(m_strInServer, m_nInPort);
                    else
                        m_imap4Client.ConnectSsl(m_strInServer);
                else
                    if (m_bInPortEnabled)
                    m_imap4Client.Connect(m_strInServer, m_nInPort);
                else
                    m_imap4Client.Connect(m_strInServer);
                // Login must follow the connect call. Selecting the inbox afterwards is what makes
                // m_imap4Mailbox available to Count and GetMessage.
                m_imap4Client.Login(username, password);

                // Lato server seleziono la mailbox dell'account
                m_imap4Mailbox = m_imap4Client.SelectMailbox("inbox");
            }
            else
                throw new NotImplementedException();
            // false is returned only when the password dialog is cancelled; connection or login
            // failures reach the caller as exceptions from the library.
            return true;
        }

        /// <summary>
        /// Effettua la disconnessione da un eventuale server
        /// </summary>
        public void Disconnect()
        {
            // The null and IsConnected checks let this run before Connect, or more than once,
            // without error.
            if (m_pop3Client != null && m_pop3Client.IsConnected)
                m_pop3Client.Disconnect();
            if (m_imap4Client != null && m_imap4Client.IsConnected)
                m_imap4Client.Disconnect();
        }

        /// <summary>
        /// Ritorna il numero di messaggi presenti sul server remoto
        /// </summary>
        public Int32 Count
        {
            get
            {
                // Requires a prior Connect for the current type. For IMAP, the count comes from
                // the mailbox object selected at connect time.
                Int32 nCount = 0;
                if (m_nType == AccountType.Pop3)
                {
                    if (m_pop3Client == null)
                        throw new NullReferenceException("Connessione con il client POP3 assente.");
                    nCount = m_pop3Client.MessageCount;
                }
                else if (m_nType == AccountType.IMAP)
                {
                    if (m_imap4Client == null)
                        throw new NullReferenceException("Connessione con il client POP3 assente.");

                    if (m_imap4Mailbox == null)
                        throw new NullReferenceException("Mailbox non selezionata");

                    nCount = m_imap4Mailbox.MessageCount;
                }
                else
                    throw new NotImplementedException();
                return nCount;
            }
        }

        /// <summary>
        /// Scarica il messaggio dal server remoto
        /// </summary>
        /// <param name="index">Indice (0-based) del messaggio da scaricare</param>
        /// <returns>Messaggio recuperato</returns>
        private Message GetMessage(int index)
        {
            // Converts the 0-based index to the server's 1-based message numbers, so index 0
            // fetches message 1. There is no null check here, so Connect must have succeeded
            // first. Any other account type yields null.
            if (m_nType == AccountType.Pop3)
                return m_pop3Client.RetrieveMessageObject(index + 1);
            if (m_nType == AccountType.IMAP)
                return m_imap4Mailbox.Fetch.MessageObject(index + 1);
            return null;
        }

        /// <summary>
        /// Salva tutti i messaggi con degli allegati nell'apposita cartella
        /// temporanea.
        /// </summary>
        /// <returns>
        /// Il nome della cartella temporanea, <code>null</code> se non sono
        /// stati trovati allegati
        /// </returns>
        public String SaveAllAttachedToTempFolder()
        {
            // The folder is created lazily, on the first message with attachments, so when no
            // message has any, no directory is made and null is returned.
            String tempFolder = null;
            // Count is read once before the loop. Every message is downloaded in full to inspect
            // its attachments, including those that turn out to have none.
            Int32 count = Count;
            for (Int32 i = 0; i < count; i++)
            {
                Message message = GetMessage(i);
                if (message != null && message.Attachments.Count > 0)
                {
                    // Se tempFolder è ancora nullo allora creo la cartella
                    // temporanea
                    if (tempFolder == null)
                    {
                        // Keeps drawing random names under the system temp path until one is not
                        // already an existing directory.
                        do
                        {
                            tempFolder = Path.Combine(Path.GetTempPath(),
                                Path.GetRandomFileName());
                        } while (Directory.Exists(tempFolder));
                        Directory.CreateDirectory(tempFolder);
                    }
                    // Nessuno garantisce che la chiave del messaggio sia un
                    // nome compatibile con il file system; nonostante ciò,
                    // siamo certi che la chiave è un valore numerico,
                    // per cui possiamo prendere l'uscita di ToString e
                    // "ripulirla" dai caratteri proibiti
                    String messageFolderName = i.ToString();
                    // The subfolder name is the loop index i, not a server key; for example, the
                    // third message's attachments go to subfolder "2". Digit strings contain no
                    // invalid path characters, so this loop leaves them unchanged.
                    foreach (Char c in Path.GetInvalidPathChars())
                        messageFolderName = messageFolderName.Replace(c, '_');

                    String messageFolder = Path.Combine(tempFolder, messageFolderName);
                    Directory.CreateDirectory(messageFolder);

                    // Each message with attachments gets its own subfolder, so attachments with
                    // equal file names from different messages do not land in the same directory.
                    message.Attachments.StoreToFolder(messageFolder);
                }
            }

            return tempFolder;
        }
        #endregion // Metodi POP3

        #region Metodi SMTP
        /// <summary>
        /// Returns the sent message. Returns null when the password dialog is cancelled. Library
        /// failures are rethrown to the caller.
        /// </summary>
        public Message SendMessage(String recipient, String subject, String body,
            String[] attachments)
        {
            Message message = new Message();
            try
            {
                message.From.Email = m_strEmailAddress;
                String tokens = ",;";
                String[] recipients = recipient.Split(tokens.ToCharArray());
                // Empty entries, as after a trailing separator, are skipped and spaces trimmed.
                foreach (String r in recipients)
                    if (!String.IsNullOrWhiteSpace(r))
                        message.To.Add(r.Trim());
                message.Subject = subject;
                message.BodyText.Text = body;
                // attachments must not be null, since foreach over null throws; pass an empty
                // array when there are none. Each entry is handed to Attachments.Add as a path.
                foreach (String attachment in attachments)
                    message.Attachments.Add(attachment, false);

                // These three values are picked together, so password and remember flag always
                // come from the same settings group as the login.
                String outLoginName = m_bOutgoingNeedsAuthentication ? m_strOutgoingLoginName : m_strLoginName;
                String outPassword = m_bOutgoingNeedsAuthentication ? m_strOutgoingPassword : m_strPassword;
                Boolean outRememberPassword = m_bOutgoingNeedsAuthentication ? m_bOutgoingRememberPassword : m_bRememberPassword;

                // If the chosen login is empty, all three fall back to the e-mail address and the
                // incoming password and flag. For example, with authentication on and no outgoing
                // login, the outgoing password is ignored and m_strPassword is used.
                if (String.IsNullOrEmpty(outLoginName))
                {
                    outLoginName = m_strEmailAddress;
                    outPassword = m_strPassword;
                    outRememberPassword = m_bRememberPassword;
                }

                // Same prompt rule as in Connect; the typed password is not stored.
                if (!outRememberPassword && String.IsNullOrEmpty(outPassword))
                {
                    using (AccountAskPassword dlg = new AccountAskPassword())
                    {
                        DialogResult dr = dlg.ShowDialog();
                        if (dr != DialogResult.OK)
                            return null;
                        outPassword = dlg.Password;
                    }
                }

                // Only the TLS case honours m_bOutgoingNeedsAuthentication through
                // RequiresAuthentication. The SSL and default cases always pass the login and
                // password to SmtpClient.
                switch (OutgoingEncryption)
                {
                    case AccountEncryption.TLS:
                        ServerCollection servers = new ServerCollection();
                        Server server = new Server();
                        // Without this, the Server keeps whatever port it defaults to.
                        if (m_bOutPortEnabled)
                            server.Port = m_nOutPort;
                        server.Host = m_strOutServer;
                        server.Username = outLoginName;
                        server.Password = outPassword;
                        server.RequiresAuthentication = m_bOutgoingNeedsAuthentication;
                        server.ServerEncryptionType = EncryptionType.TLS;
                        servers.Add(server);
                        SmtpClient.Send(message, servers);
                        break;
                    case AccountEncryption.SSL:
                        if (m_bOutPortEnabled)
                            SmtpClient.SendSsl(message, m_strOutServer, m_nOutPort,
                                outLoginName, outPassword);
                        else
                            SmtpClient.SendSsl(message, m_strOutServer,
                                outLoginName, outPassword);
                        break;
                    default:
                        if (m_bOutPortEnabled)
                            SmtpClient.Send(message,
                                m_strOutServer, m_nOutPort,
                                outLoginName, outPassword);
                        else
                            SmtpClient.Send(message,
                                m_strOutServer, outLoginName, outPassword);
                        break;
                }
            }
            catch (Exception error)
            {
                // Clearing message has no effect for the caller, because the following throw means
                // the method never returns it.
                message = null;
                throw error;
            }

            return message;
        }
        #endregion // Metodi SMTP
    }
}
