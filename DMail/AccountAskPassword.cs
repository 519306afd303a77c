/*
 * A modal dialog with one masked text box and OK/Annulla buttons. The buttons close it with
 * DialogResult.OK or Cancel, and Enter and Esc do the same because the buttons are the form's
 * accept and cancel buttons. The caller reads Password after ShowDialog returns; the form itself
 * neither checks nor keeps the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DMail
{
    /// <summary>
    /// Chiede la password di un account che non la tiene memorizzata
    /// </summary>
    public class AccountAskPassword : Form
    {
        #region Attributi GUI
        private Label m_lblPassword;
        private TextBox m_txtPassword;
        private Button m_btnOK;
        private Button m_btnCancel;
        #endregion

        #region Proprietà
        public String Password
        {
            // Read straight from the text box when asked, so it gives an empty string when nothing
            // was typed.
            get { return m_txtPassword.Text; }
        }
        #endregion

        #region Costruttore
        public AccountAskPassword()
        {
            Text = "Password";
            ClientSize = new Size(300, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            m_lblPassword = new Label { Text = "Inserire la password:", Bounds = new Rectangle(8, 8, 284, 20) };
            m_txtPassword = new TextBox { Name = "txtPassword", PasswordChar = '*', Bounds = new Rectangle(8, 30, 284, 20) };
            m_btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(136, 60, 75, 23) };
            m_btnCancel = new Button { Name = "btnCancel", Text = "Annulla", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(217, 60, 75, 23) };
            Controls.AddRange(new Control[] { m_lblPassword, m_txtPassword, m_btnOK, m_btnCancel });
            AcceptButton = m_btnOK;
            CancelButton = m_btnCancel;
        }
        #endregion
    }
}
