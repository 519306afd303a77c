/*
 * Lists the AccountInfo objects of Config.Accounts and hands back the selected one through
 * GetResult, or null when nothing is selected. On load, the selection goes to the account whose ID
 * string equals the LastAccount value under the registry key in m_strRegistry, or else to
 * Config.Accounts.DefaultAccount. On OK, the chosen ID is written back under the same key. The
 * caller sets m_strRegistry before showing the form; if it is null or empty, the registry is
 * neither read nor written.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DMail
{
    /// <summary>
    /// Scelta dell'account con cui lavorare, quando ne sono configurati due o più. L'ultimo
    /// scelto è ricordato sotto la chiave di registro m_strRegistry e proposto la volta dopo
    /// </summary>
    public class SelectAccountForm : Form
    {
        #region Attributi GUI
        public String m_strRegistry;
        private ListBox m_lstAccounts;
        private Button m_btnOK;
        private Button m_btnCancel;
        #endregion

        #region Costruttore
        public SelectAccountForm()
        {
            Text = "Scegliere un account di posta";
            ClientSize = new Size(320, 240);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            m_lstAccounts = new ListBox { Name = "lstAccounts", Bounds = new Rectangle(8, 8, 304, 190) };
            m_btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(156, 208, 75, 23) };
            m_btnCancel = new Button { Name = "btnCancel", Text = "Annulla", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(237, 208, 75, 23) };
            Controls.AddRange(new Control[] { m_lstAccounts, m_btnOK, m_btnCancel });
            AcceptButton = m_btnOK;
            CancelButton = m_btnCancel;

            m_btnOK.Click += OnOK;
            foreach (AccountInfo account in Config.Accounts)
                m_lstAccounts.Items.Add(account);
        }
        #endregion

        #region Metodi
        public AccountInfo GetResult()
        {
            return m_lstAccounts.SelectedItem as AccountInfo;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // propone l'ultimo account scelto, altrimenti il predefinito
            Object lastID = String.IsNullOrEmpty(m_strRegistry) ? null : Registry.GetValue(m_strRegistry, "LastAccount", null);
            // String.Equals(object) is false for null and for any value that is not a string, so
            // when LastAccount is missing, or no ID matches, the selection falls back to the
            // default account.
            m_lstAccounts.SelectedItem = Config.Accounts.Find(a => a.ID.ToString().Equals(lastID)) ?? Config.Accounts.DefaultAccount;
        }
        #endregion

        #region Eventi
        private void OnOK(object sender, EventArgs e)
        {
            if (GetResult() != null && !String.IsNullOrEmpty(m_strRegistry))
                Registry.SetValue(m_strRegistry, "LastAccount", GetResult().ID.ToString());
        }
        #endregion
    }
}
