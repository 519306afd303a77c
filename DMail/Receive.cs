/*
 * Lets the user pick an account, connects to it and saves all its attachments to a temporary
 * folder. It returns that folder's path, or null when no account is chosen, the connection fails
 * or an error occurs, and it reports errors in message boxes instead of throwing.
 */
using System;
using ActiveUp.Net.Mail;
using System.Windows.Forms;

namespace DMail
{
    public class Receive
    {
        public static string SaveAllAttachedToTempFolder(string accountRegistry)
        {
            string strFolder = null;
            AccountInfo accountInfo = null;

            try
            {
                accountInfo = Config.GetAccount(accountRegistry);
                if (accountInfo != null && accountInfo.Connect())
                {
                    strFolder = accountInfo.SaveAllAttachedToTempFolder();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // Disconnect runs in its own try whenever an account was obtained, even if connecting
            // or saving failed, so cleanup errors are reported separately.
            if (accountInfo != null)
            {
                try
                {
                    accountInfo.Disconnect();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            return strFolder;
        }
    }
}
