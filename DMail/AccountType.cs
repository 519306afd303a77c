using System;

namespace DMail
{
    /// <summary>
    /// Protocollo con cui un account riceve la posta
    /// </summary>
    public enum AccountType
    {
        Pop3,
        IMAP
    }
}
