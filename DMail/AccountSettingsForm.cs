/*
 * Edits Config.Accounts in place: the list box holds the same AccountInfo objects that the
 * property grid edits, and Aggiungi and Rimuovi change the list and Config.Accounts together. At
 * construction the accounts are serialised to XML as the undo point. When the form closes with any
 * result but OK, OnClosed empties the collection, refills it from that XML and calls
 * Config.LoadAccounts. On OK, the Click handler calls Config.SaveAccounts, and OnClosed leaves the
 * edits as they are.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace DMail
{
    /// <summary>
    /// Configurazione degli account di posta: elenca Config.Accounts, aggiunge e rimuove account
    /// e ne modifica le impostazioni; OK li salva nel registro, altrimenti la chiusura li riporta a come erano
    /// all'apertura e li ricarica da esso
    /// </summary>
    public class AccountSettingsForm : Form
    {
        #region Attributi GUI
        private ListBox m_lstAccounts;
        private PropertyGrid m_grdAccount;
        private Button m_btnAdd;
        private Button m_btnRemove;
        private Button m_btnOK;
        private Button m_btnCancel;
        #endregion

        #region Attributi
        // gli account all'apertura (XML), ripristinati alla chiusura senza OK anche se il registro non ne ha
        private String m_strAccounts;
        #endregion

        #region Costruttore
        public AccountSettingsForm()
        {
            Text = "Account di posta";
            ClientSize = new Size(640, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            m_lstAccounts = new ListBox { Name = "lstAccounts", Bounds = new Rectangle(8, 8, 240, 350) };
            m_grdAccount = new PropertyGrid { Name = "grdAccount", Bounds = new Rectangle(256, 8, 376, 350) };
            m_btnAdd = new Button { Name = "btnAdd", Text = "Aggiungi", Bounds = new Rectangle(8, 368, 75, 23) };
            m_btnRemove = new Button { Name = "btnRemove", Text = "Rimuovi", Bounds = new Rectangle(89, 368, 75, 23) };
            m_btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(476, 368, 75, 23) };
            m_btnCancel = new Button { Name = "btnCancel", Text = "Annulla", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(557, 368, 75, 23) };
            Controls.AddRange(new Control[] { m_lstAccounts, m_grdAccount, m_btnAdd, m_btnRemove, m_btnOK, m_btnCancel });
            AcceptButton = m_btnOK;
            CancelButton = m_btnCancel;

            // The grid gets the selected AccountInfo itself, so each grid edit changes the object
            // held in Config.Accounts; with no selection SelectedItem is null and the grid
            // empties.
            m_lstAccounts.SelectedIndexChanged += (s, e) => m_grdAccount.SelectedObject = m_lstAccounts.SelectedItem;
            m_grdAccount.PropertyValueChanged += OnPropertyValueChanged;
            m_btnAdd.Click += OnAdd;
            m_btnRemove.Click += OnRemove;
            // Saving happens here, in the Click handler; OnClosed then sees DialogResult.OK and
            // skips the restore.
            m_btnOK.Click += (s, e) => Config.SaveAccounts();
            FormClosed += OnClosed;

            // The snapshot is taken before any edit, so a cancel returns to the opening state even
            // after several adds, removes and edits.
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(AccountSettings)).Serialize(writer, Config.Accounts);
            m_strAccounts = writer.ToString();
            // The items are the account objects themselves, and the list shows each one's
            // ToString.
            foreach (AccountInfo account in Config.Accounts)
                m_lstAccounts.Items.Add(account);
        }
        #endregion

        #region Eventi
        /// <summary>
        /// Putting the item back into its own slot makes the ListBox redraw its text from ToString.
        /// Only switching IsDefault on clears the others: with accounts A (default) and B, marking
        /// B sets A to false and B to true. Switching the flag off changes no other account.
        /// </summary>
        private void OnPropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            // aggiorna il nome mostrato nell'elenco
            m_lstAccounts.Items[m_lstAccounts.SelectedIndex] = m_lstAccounts.SelectedItem;
            // l'account appena marcato predefinito diventa l'unico
            if (e.ChangedItem.PropertyDescriptor.Name == "IsDefault" && (Boolean)e.ChangedItem.Value)
                foreach (AccountInfo account in Config.Accounts)
                    account.IsDefault = (account == m_lstAccounts.SelectedItem);
        }

        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            // Annulla, Esc e la casella di chiusura scartano le modifiche
            if (DialogResult == DialogResult.OK)
                return;
            // Clear plus AddRange keeps the same AccountSettings instance in Config.Accounts, so
            // holders of that instance see the restored list; the accounts in it are new objects
            // read from the XML, not the edited ones.
            Config.Accounts.Clear();
            Config.Accounts.AddRange((AccountSettings)new XmlSerializer(typeof(AccountSettings)).Deserialize(new StringReader(m_strAccounts)));
            Config.LoadAccounts();
        }

        private void OnAdd(object sender, EventArgs e)
        {
            AccountInfo account = new AccountInfo();
            // A fresh Guid gives the new account its own ID, the value SelectAccountForm matches
            // when it proposes the last chosen account.
            account.ID = Guid.NewGuid();
            account.Name = "Nuovo account";
            Config.Accounts.Add(account);
            // Items.Add returns the new index; selecting it raises SelectedIndexChanged, which
            // puts the new account in the grid for editing.
            m_lstAccounts.SelectedIndex = m_lstAccounts.Items.Add(account);
        }

        private void OnRemove(object sender, EventArgs e)
        {
            AccountInfo account = m_lstAccounts.SelectedItem as AccountInfo;
            // With nothing selected, or a selected item that is not an AccountInfo, there is
            // nothing to remove.
            if (account == null)
                return;
            Config.Accounts.Remove(account);
            m_lstAccounts.Items.Remove(account);
            // The grid is emptied explicitly so that it no longer edits the removed account.
            m_grdAccount.SelectedObject = null;
        }
        #endregion
    }
}
