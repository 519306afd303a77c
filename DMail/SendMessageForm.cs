/*
 * The caller presets subject, body and attachment path through the public fields, and OnLoad
 * copies them into the text boxes. Invia copies the boxes back into those fields, gets the account
 * from Config.GetAccount(m_strRegistry) and calls its SendMessage. DialogResult becomes OK only
 * when an account is found and SendMessage returns a non-null value. Any exception from the lookup
 * or the send is shown in a message box, and the form stays open for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DMail
{
    /// <summary>
    /// Composizione di un messaggio: Invia lo spedisce con l'account dato da
    /// Config.GetAccount(m_strRegistry) e chiude con OK; se l'invio fallisce mostra l'errore e
    /// resta aperta
    /// </summary>
    public class SendMessageForm : Form
    {
        #region Attributi GUI
        public String m_strRegistry;
        public String m_strObject;
        public String m_strBody;
        public String m_strAttachment;
        private TextBox m_txtTo;
        private TextBox m_txtObject;
        private TextBox m_txtAttachment;
        private TextBox m_txtBody;
        private Button m_btnSend;
        private Button m_btnCancel;
        #endregion

        #region Costruttore
        public SendMessageForm()
        {
            Text = "Nuovo messaggio";
            ClientSize = new Size(500, 360);
            StartPosition = FormStartPosition.CenterScreen;

            m_txtTo = new TextBox { Name = "txtTo", Bounds = new Rectangle(80, 8, 412, 20) };
            m_txtObject = new TextBox { Name = "txtObject", Bounds = new Rectangle(80, 34, 412, 20) };
            m_txtAttachment = new TextBox { Name = "txtAttachment", Bounds = new Rectangle(80, 60, 412, 20) };
            m_txtBody = new TextBox { Name = "txtBody", Multiline = true, ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(8, 88, 484, 232) };
            m_btnSend = new Button { Name = "btnSend", Text = "Invia", Bounds = new Rectangle(336, 328, 75, 23) };
            m_btnCancel = new Button { Name = "btnCancel", Text = "Annulla", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(417, 328, 75, 23) };
            Controls.AddRange(new Control[] {
                new Label { Text = "A:", Bounds = new Rectangle(8, 10, 70, 20) },
                new Label { Text = "Oggetto:", Bounds = new Rectangle(8, 36, 70, 20) },
                new Label { Text = "Allegato:", Bounds = new Rectangle(8, 62, 70, 20) },
                m_txtTo, m_txtObject, m_txtAttachment, m_txtBody, m_btnSend, m_btnCancel });
            // No AcceptButton is set, so pressing Enter never triggers Invia.
            CancelButton = m_btnCancel;

            m_btnSend.Click += OnSend;
        }
        #endregion

        #region Eventi
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            m_txtObject.Text = m_strObject;
            m_txtBody.Text = m_strBody;
            m_txtAttachment.Text = m_strAttachment;
        }

        private void OnSend(object sender, EventArgs e)
        {
            // The fields are updated before sending, so a caller reading them after the dialog
            // gets the last typed text even if the send failed.
            m_strObject = m_txtObject.Text;
            m_strBody = m_txtBody.Text;
            m_strAttachment = m_txtAttachment.Text;
            try
            {
                // An empty attachment box is passed as an empty array rather than as an array
                // holding one empty path.
                AccountInfo account = Config.GetAccount(m_strRegistry);
                // senza account o con la password non data nulla è inviato e la finestra resta aperta
                if (account == null || account.SendMessage(m_txtTo.Text, m_strObject, m_strBody,
                    String.IsNullOrEmpty(m_strAttachment) ? new String[] { } : new String[] { m_strAttachment }) == null)
                    return;
                // Setting DialogResult on a modal form closes it.
                DialogResult = DialogResult.OK;
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message);
            }
        }
        #endregion
    }
}
