/*
 * Keeps mail account settings in static state and persists them as XML text in an "Accounts"
 * registry value under the configured key. Init sets that key, and setting it immediately loads
 * the stored settings. The Accounts property instead creates and loads the settings lazily on
 * first use. Both SaveAccounts and LoadAccounts do nothing while no key is set, and both run the
 * default-account check. GetAccount picks an account for callers and asks the user to choose when
 * several are configured.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace DMail
{
    public class Config
    {
        /// <summary>
        /// Shared by every caller, and replaced whenever LoadAccounts reads a stored value.
        /// </summary>
        private static AccountSettings s_accSettings;
        public static AccountSettings Accounts
        {
            get
            {
                // Empty settings are created first, so an unset key or a missing registry value
                // still yields a non-null object.
                if (s_accSettings == null)
                {
                    s_accSettings = new AccountSettings();
                    LoadAccounts();
                }
                return s_accSettings;
            }
        }
        public static void ShowAccountConfigForm()
        {
            AccountSettingsForm frm = new AccountSettingsForm();
            frm.ShowDialog();
        }

        private static string s_strRegistry;
        private static string s_strExePath;

        public static void Init(string strExePath, string strKey)
        {
            // The key is assigned first because its setter loads the accounts.
            RegistryKey = strKey;
            ExePath = strExePath;
        }

        public static string RegistryKey
        {
            get
            {
                return s_strRegistry;
            }
            set
            {
                s_strRegistry = value;
                LoadAccounts();
            }
        }

        public static string ExePath
        {
            get
            {
                return s_strExePath;
            }
            set
            {
                s_strExePath = value;
            }
        }

        public static void SaveAccounts()
        {
            if (String.IsNullOrEmpty(s_strRegistry))
            {
                return;
            }

            // The same default-account check that LoadAccounts applies after reading runs here
            // before writing.
            s_accSettings.VerifyDefaultAccount();

            XmlSerializer serializer = new XmlSerializer(s_accSettings.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, s_accSettings);
                writer.Flush();
                writer.Close();

                // With a full key path, Registry.SetValue creates the key if it does not exist and
                // stores the XML as a string value.
                Registry.SetValue(s_strRegistry, "Accounts", writer.ToString());
            }
        }

        public static void LoadAccounts()
        {
            if (String.IsNullOrEmpty(s_strRegistry))
            {
                return;
            }

            // The result is null when either the key or the value is absent, and loading then
            // stops with the current settings left untouched.
            object objSettings = Registry.GetValue(s_strRegistry, "Accounts", null);
            if (objSettings == null)
            {
                return;
            }
            XmlSerializer serializer = new XmlSerializer(typeof(AccountSettings));
            using (StringReader reader = new StringReader(objSettings.ToString()))
            {
                try
                {
                    // Malformed XML is swallowed, which leaves the previous object in place, while
                    // a result of the wrong type becomes null and is replaced below.
                    s_accSettings = serializer.Deserialize(reader) as AccountSettings;
                }
                catch (Exception)
                {
                }
                reader.Close();
            }
            if (s_accSettings == null)
            {
                s_accSettings = new AccountSettings();
            }
            s_accSettings.VerifyDefaultAccount();
        }

        public static AccountInfo GetAccount(string accountRegistry)
        {
            AccountSettings accSettings = Config.Accounts;
            // With no accounts, the user is notified and null is returned.
            if (accSettings.Count <= 0)
            {
                MessageBox.Show("Configurare un account di posta");
                return null;
            }
            // With exactly one account, the default one is used without a prompt.
            AccountInfo accountInfo = accSettings.DefaultAccount;
            if (accSettings.Count > 1)
            {
                //selezione account se ne sono configurati 2 o più
                SelectAccountForm f = new SelectAccountForm();
                // The caller's registry path is handed to the picker form.
                f.m_strRegistry = accountRegistry;
                // Cancelling the picker returns null, just as having no accounts does.
                if (f.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }
                accountInfo = f.GetResult();
            }
            return accountInfo;
        }
    }
}
