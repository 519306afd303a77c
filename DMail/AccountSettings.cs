using System;
using System.Collections.Generic;

namespace DMail
{
    /// <summary>
    /// Gli account di posta configurati, salvati da Config nel registro (XmlSerializer)
    /// </summary>
    public class AccountSettings : List<AccountInfo>
    {
        #region Proprietà
        /// <summary>
        /// L'account marcato come predefinito, null se nessuno lo è
        /// </summary>
        public AccountInfo DefaultAccount
        {
            get { return Find(a => a.IsDefault); }
        }
        #endregion

        #region Metodi
        /// <summary>
        /// Se ci sono account, fa sì che esattamente uno sia il predefinito: il primo marcato,
        /// oppure il primo della lista se nessuno lo è
        /// </summary>
        public void VerifyDefaultAccount()
        {
            AccountInfo defaultAccount = DefaultAccount;
            if (defaultAccount == null && Count > 0)
                defaultAccount = this[0];
            foreach (AccountInfo account in this)
                account.IsDefault = (account == defaultAccount);
        }
        #endregion
    }
}
