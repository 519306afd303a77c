/*
 * Runs DMail's Config, Send and Receive against local mail servers: SMTP on ports 25, 465 and 587,
 * and IMAP on 143. Accounts are saved under a registry key, and the dialogs are answered by
 * callbacks that fill named controls and press a button. Each result is then checked by reading
 * the recipient's mailbox with MailKit over IMAP. Use resets the static account list before each
 * case. Inbox waits until mail has arrived before the assertions run. Get runs a DMail call and
 * decides what to do with the strings Ui.Run returns: keep them, or require that there are none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DMail;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Win32;
using MimeKit;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DMail against the servers of tests/mail.sh: domain dmail.test, any user, password "secret".
    /// Config is static, so all DMail cases live in this one class.
    /// </summary>
    [Collection("DMail")]
    public class DMailTests
    {
        /// <summary>
        /// Key is the registry root that Config.Init and SaveAccounts use. Doc is the per-call key
        /// passed to Send, Receive and GetAccount, and GetAccountChoosesAndRemembers clears its
        /// LastAccount value.
        /// </summary>
        const string Key = @"HKEY_CURRENT_USER\Software\DMailTests";
        const string Doc = Key + @"\Doc";

        /// <summary>
        /// Ten hex digits of a new Guid give every call a fresh mailbox, so counts in Inbox start
        /// from an empty inbox.
        /// </summary>
        static string NewAddress() { return "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@dmail.test"; }

        /// <summary>
        /// Without overrides the account uses IMAP, plain SMTP on localhost:25, password "secret"
        /// and a kept password; the theories pass other encryption and port pairs.
        /// </summary>
        static AccountInfo Account(string address, AccountEncryption encryption = AccountEncryption.None, int outPort = 25)
        {
            AccountInfo account = new AccountInfo
            {
                ID = Guid.NewGuid(), Name = address, EmailAddress = address, Password = "secret", RememberPassword = true,
                MailAccountType = AccountType.IMAP, IncomingServer = "localhost",
                OutgoingServer = "localhost", OutgoingPort = outPort, OutgoingPortEnabled = true, OutgoingEncryption = encryption
            };
            return account;
        }

        static void Use(params AccountInfo[] accounts)
        {
            Config.Init(null, Key);
            // Accounts is static, so without Clear the accounts of earlier cases would be saved
            // again. Use() with no arguments saves an empty list.
            Config.Accounts.Clear();
            Config.Accounts.AddRange(accounts);
            Config.SaveAccounts();
        }

        static string Attachment(string text)
        {
            // A random name keeps each attachment distinct, since the tests compare file names on
            // arrival.
            string path = Path.Combine(Path.GetTempPath(), "allegato" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The messages of a mailbox, once at least count have arrived.</summary>
        static List<MimeMessage> Inbox(string address, int count)
        {
            using (ImapClient imap = new ImapClient())
            {
                imap.Connect("localhost", 143, SecureSocketOptions.None);
                imap.Authenticate(address, "secret");
                imap.Inbox.Open(FolderAccess.ReadOnly);
                // The loop polls at most 100 times, 100 ms apart, which is about 10 s; NoOp lets
                // the server report new mail. On timeout it returns whatever is there, and the
                // caller's count assertion fails.
                for (int i = 0; i < 100 && imap.Inbox.Count < count; i++)
                {
                    Thread.Sleep(100);
                    imap.NoOp();
                }
                // Every message is returned, not just count of them, so Assert.Single also proves
                // nothing extra arrived.
                return Enumerable.Range(0, imap.Inbox.Count).Select(i => imap.Inbox.GetMessage(i)).ToList();
            }
        }

        static T Get<T>(Func<T> call, Action<Form> answer = null, List<string> boxes = null)
        {
            T result = default(T);
            // The result is captured through the closure; it stays default(T) if call never runs.
            List<string> shown = Ui.Run(() => result = call(), answer);
            // With no boxes list any returned string fails the case; otherwise the strings are
            // appended for the caller to inspect.
            if (boxes != null)
                boxes.AddRange(shown);
            else
                Assert.Empty(shown);
            return result;
        }

        static Action<Form> Press(string button, Action<Form> fill = null)
        {
            // fill runs before the click, so the controls hold their values when the button acts.
            return f => { fill?.Invoke(f); Ui.Find<Button>(f, button).PerformClick(); };
        }

        /// <summary>Sets a property in the grid as the user's edit does, so that the grid tells the form.</summary>
        static void Edit(PropertyGrid grid, string name, object value)
        {
            GridItem root = grid.SelectedGridItem;
            while (root.Parent != null)
                root = root.Parent;
            // Only two levels below the root are searched (category, then property); a deeper
            // property makes First throw.
            GridItem item = root.GridItems.Cast<GridItem>().SelectMany(c => c.GridItems.Cast<GridItem>()).First(i => i.PropertyDescriptor.Name == name);
            // SetValue(object, ref string) is found on the item's runtime type and invoked with
            // null for the string.
            item.GetType().GetMethod("SetValue", new[] { typeof(object), typeof(string).MakeByRefType() }).Invoke(item, new object[] { value, null });
        }

        [Fact]
        public void SettingsDialogSavesNewAccountAsDefault()
        {
            Use();
            string address = NewAddress();
            // The new account is edited through the grid's SelectedObject directly, then OK is
            // pressed.
            Ui.Run(Config.ShowAccountConfigForm, Press("btnOK", f =>
            {
                Ui.Find<Button>(f, "btnAdd").PerformClick();
                AccountInfo edited = (AccountInfo)Ui.Find<PropertyGrid>(f, "grdAccount").SelectedObject;
                edited.EmailAddress = address;
                edited.MailAccountType = AccountType.IMAP;
                edited.OutgoingEncryption = AccountEncryption.TLS;
            }));
            // Clearing before LoadAccounts proves the account was stored in the registry, not only
            // kept in memory.
            Config.Accounts.Clear();
            Config.LoadAccounts();
            AccountInfo account = Assert.Single(Config.Accounts);
            Assert.Equal(address, account.EmailAddress);
            Assert.Equal(AccountEncryption.TLS, account.OutgoingEncryption);
            // IsDefault was never set in the dialog; the only account ends up as the default.
            Assert.True(account.IsDefault);
            Assert.NotEqual(Guid.Empty, account.ID);

            // Annulla drops what was added
            Ui.Run(Config.ShowAccountConfigForm, Press("btnCancel", f => Ui.Find<Button>(f, "btnAdd").PerformClick()));
            Assert.Single(Config.Accounts);
            // also where the registry holds no accounts yet, closing the dialog by its close box
            Config.Init(null, Key + @"\Vuota");
            // Accounts is cleared as well, so the assertion below sees only what the dialog left.
            Config.Accounts.Clear();
            Ui.Run(Config.ShowAccountConfigForm, f => { Ui.Find<Button>(f, "btnAdd").PerformClick(); f.Close(); });
            Assert.Empty(Config.Accounts);

            // the account marked in the dialog becomes the one default
            AccountInfo second = Account(NewAddress());
            // Here account is the default loaded above. After the edit, Assert.Single with
            // IsDefault shows it lost the flag to second.
            Use(account, second);
            Ui.Run(Config.ShowAccountConfigForm, Press("btnOK", f =>
            {
                Ui.Find<ListBox>(f, "lstAccounts").SelectedIndex = 1;
                Edit(Ui.Find<PropertyGrid>(f, "grdAccount"), "IsDefault", true);
            }));
            Config.LoadAccounts();
            Assert.Equal(second.ID, Assert.Single(Config.Accounts, a => a.IsDefault).ID);
        }

        [Theory]
        [InlineData(AccountEncryption.None, 25)]
        [InlineData(AccountEncryption.SSL, 465)]
        [InlineData(AccountEncryption.TLS, 587)]
        public void SendReachesRecipientWithAttachment(AccountEncryption encryption, int port)
        {
            AccountInfo account = Account(NewAddress(), encryption, port);
            // In the TLS case the outgoing login carries the right password while Password is
            // wrong, so delivery shows that the outgoing credentials are the ones used.
            if (encryption == AccountEncryption.TLS)
            {
                account.OutgoingNeedsAuthentication = true;
                account.OutgoingLoginName = account.EmailAddress;
                account.OutgoingPassword = "secret";
                account.Password = "wrong";
            }
            Use(account);
            string to = NewAddress(), file = Attachment("contenuto " + encryption);
            // This five-argument SendMessage is given no answer callback; any returned string
            // fails the case.
            Ui.Run(() => Send.SendMessage(to, "Oggetto " + encryption, "Corpo", file, Doc)).ForEach(Assert.Fail);

            MimeMessage message = Assert.Single(Inbox(to, 1));
            Assert.Equal("Oggetto " + encryption, message.Subject);
            Assert.Equal(account.EmailAddress, message.From.Mailboxes.Single().Address);
            MimePart part = (MimePart)message.Attachments.Single();
            Assert.Equal(Path.GetFileName(file), part.FileName);
        }

        [Theory]
        [InlineData(AccountType.Pop3, true)]
        [InlineData(AccountType.IMAP, false)]
        public void ReceiveSavesAttachmentsUnderMessageIndex(AccountType type, bool ssl)
        {
            AccountInfo account = Account(NewAddress());
            account.MailAccountType = type;
            account.IncomingIsSSL = ssl;
            Use(account);
            // The account mails itself with no attachment, and Inbox waits until it is there.
            account.SendMessage(account.EmailAddress, "senza allegato", "", new string[] { });
            Inbox(account.EmailAddress, 1);
            // Null is expected when no message has an attachment.
            Assert.Null(Get(() => Receive.SaveAllAttachedToTempFolder(Doc)));

            string file = Attachment("contenuto " + type);
            account.SendMessage(account.EmailAddress, "con allegato", "", new string[] { file });
            Inbox(account.EmailAddress, 2);
            string folder = Get(() => Receive.SaveAllAttachedToTempFolder(Doc));
            // Only folder "1" exists: the attachment sits in the second message, index 1, and the
            // first message got no folder.
            Assert.Equal(new[] { "1" }, Directory.GetDirectories(folder).Select(Path.GetFileName));
            Assert.Equal("contenuto " + type, File.ReadAllText(Path.Combine(folder, "1", Path.GetFileName(file))));

            // two attached messages without a file name are both kept
            MimeMessage forward = new MimeMessage { Subject = "inoltro", Body = new Multipart("mixed") };
            forward.From.Add(MailboxAddress.Parse(account.EmailAddress));
            forward.To.Add(MailboxAddress.Parse(account.EmailAddress));
            foreach (string subject in new[] { "primo", "secondo" })
                ((Multipart)forward.Body).Add(new MessagePart { Message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = subject } },
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) });
            using (MailKit.Net.Smtp.SmtpClient smtp = new MailKit.Net.Smtp.SmtpClient())
            {
                smtp.Connect("localhost", 25, SecureSocketOptions.None);
                smtp.Send(forward);
            }
            Inbox(account.EmailAddress, 3);
            folder = Get(() => Receive.SaveAllAttachedToTempFolder(Doc));
            // Folder "2" belongs to the third message. Each file in it must load as a message, and
            // the two subjects prove neither file replaced the other.
            Assert.Equal(new[] { "primo", "secondo" }, Directory.GetFiles(Path.Combine(folder, "2")).Select(f => MimeMessage.Load(f).Subject).OrderBy(t => t));
        }

        [Fact]
        public void AutoSendAndComposeDialogReachMailbox()
        {
            AccountInfo account = Account(NewAddress());
            Use(account);
            // With no address given, the message goes to the account itself, as the check of its
            // own inbox shows.
            Ui.Run(() => Send.AutoSendMessage("a me stesso", "Corpo", null, Doc)).ForEach(Assert.Fail);
            Assert.Equal("a me stesso", Assert.Single(Inbox(account.EmailAddress, 1)).Subject);

            string to = NewAddress(), cc = NewAddress(), file = Attachment("composto");
            // The four-argument SendMessage opens the compose form. The form's fields replace the
            // proposed subject and body, while the file stays attached.
            bool sent = Get(() => Send.SendMessage("proposto", "Corpo", file, Doc), Press("btnSend", f =>
            {
                // Two addresses split by "; " with a trailing ";" both receive the mail, so the
                // empty last entry does not stop the send.
                Ui.Find<TextBox>(f, "txtTo").Text = to + "; " + cc + ";";
                Ui.Find<TextBox>(f, "txtObject").Text = "scritto";
                Ui.Find<TextBox>(f, "txtBody").Text = "testo scritto";
            }));
            Assert.True(sent);
            MimeMessage message = Assert.Single(Inbox(to, 1));
            Assert.Equal("scritto", message.Subject);
            Assert.Equal("testo scritto", message.TextBody.Trim());
            Assert.Equal(Path.GetFileName(file), ((MimePart)message.Attachments.Single()).FileName);
            Assert.Equal("scritto", Assert.Single(Inbox(cc, 1)).Subject);

            // a send that fails shows its error and leaves the dialog open, until Annulla
            bool open = false;
            List<string> boxes = new List<string>();
            Assert.False(Get(() => Send.SendMessage("proposto", "Corpo", file, Doc), Press("btnCancel", f =>
            {
                Ui.Find<TextBox>(f, "txtTo").Text = "non valido";
                Ui.Find<Button>(f, "btnSend").PerformClick();
                // Visibility is read right after the failed send and before Press clicks
                // btnCancel.
                open = f.Visible;
            }), boxes));
            Assert.True(open);
            Assert.Single(boxes);
        }

        [Fact]
        public void PasswordIsAskedWhenNotKept()
        {
            AccountInfo account = Account(NewAddress(), AccountEncryption.SSL, 465);
            // With no stored password and RememberPassword false, the SSL send has to get the
            // password from the dialog.
            account.Password = null;
            account.RememberPassword = false;
            Use(account);
            Ui.Run(() => Send.AutoSendMessage("annullato", "", null, Doc), Press("btnCancel")).ForEach(Assert.Fail);
            Ui.Run(() => Send.AutoSendMessage("con password", "", null, Doc),
                Press("btnOK", f => Ui.Find<TextBox>(f, "txtPassword").Text = "secret")).ForEach(Assert.Fail);
            // Single also shows the cancelled send delivered nothing.
            Assert.Equal("con password", Assert.Single(Inbox(account.EmailAddress, 1)).Subject);
        }

        [Fact]
        public void GetAccountChoosesAndRemembers()
        {
            AccountInfo first = Account(NewAddress()), second = Account(NewAddress());
            Use(first, second);
            // An empty LastAccount means no earlier choice is remembered when the dialog opens.
            Registry.SetValue(Doc, "LastAccount", "");
            AccountInfo chosen = Get(() => Config.GetAccount(Doc), Press("btnOK", f => Ui.Find<ListBox>(f, "lstAccounts").SelectedIndex = 1));
            Assert.Equal(second.ID, chosen.ID);
            // Pressing OK without touching the list returns second, because the choice above was
            // kept under Doc.
            Assert.Equal(second.ID, Get(() => Config.GetAccount(Doc), Press("btnOK")).ID);
            Assert.Null(Get(() => Config.GetAccount(Doc), Press("btnCancel")));
        }

        [Fact]
        public void NoAccountOrWrongPasswordIsShown()
        {
            Use();
            List<string> boxes = new List<string>();
            // With no accounts, GetAccount returns null and produces exactly this one string.
            Assert.Null(Get(() => Config.GetAccount(Doc), null, boxes));
            Assert.Equal(new[] { "Configurare un account di posta" }, boxes);

            AccountInfo account = Account(NewAddress());
            account.Password = "wrong";
            Use(account);
            boxes.Clear();
            // The default IMAP login with the wrong password makes Receive return null; the one
            // string it produces carries the server's failure text.
            Assert.Null(Get(() => Receive.SaveAllAttachedToTempFolder(Doc), null, boxes));
            Assert.Contains("Authentication failed", Assert.Single(boxes));
        }
    }
}
