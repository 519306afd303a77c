/*
 * Sends mail through accounts taken from Config in three ways: by opening SendMessageForm
 * prefilled with the given text, by sending straight to a given recipient, or by sending to the
 * account's own address. Each method catches any exception and shows its message in a message box
 * instead of passing it on.
 */
using System;
using ActiveUp.Net.Mail;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace DMail
{
	public class Send
	{
		public static bool SendMessage(string subject, string body, string attachments, string accountRegistry)
		{
			try
			{
				AccountSettings accountSettings = Config.Accounts;
				// With no account configured, no form opens; the user is asked to set up an
				// account and false is returned.
				if (accountSettings.Count > 0)
				{
					SendMessageForm form = new SendMessageForm();
					form.m_strRegistry = accountRegistry;
					form.m_strObject = subject;
					form.m_strBody = body;
					form.m_strAttachment=attachments;

					// True only when the dialog closes with OK.
					return (form.ShowDialog() == DialogResult.OK);					
				}
				else
					System.Windows.Forms.MessageBox.Show("Configurare un account di posta");
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message);
			}

			return false;
		}


        public static void SendMessage(string to, string subject, string body, string attachments, string accountRegistry)
        {
            try
            {
                AccountInfo acc = Config.GetAccount(accountRegistry);
                // An unknown registry key sends nothing and shows no message.
                if (acc == null)
                    return;

                // The attachments string is treated as one path, and null or empty becomes an
                // empty array.
                acc.SendMessage(to, subject, body, string.IsNullOrEmpty(attachments) ? new string[] { } : new string[] { attachments });
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }

        }

        public static void AutoSendMessage(string subject, string body, string attachments, string accountRegistry)
        {
            try
            {
                AccountInfo acc = Config.GetAccount(accountRegistry);
                if (acc == null)
                    return;

                // The recipient is the account's own address, so the mail goes back to the sender.
                acc.SendMessage(acc.EmailAddress, subject, body, string.IsNullOrEmpty(attachments) ? new string[] { } : new string[] { attachments });
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
    }
}
