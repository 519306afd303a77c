using System;

namespace DMail
{
    /// <summary>
    /// Cifratura della posta in uscita: None invia in chiaro, SSL apre la connessione già
    /// cifrata, TLS la cifra dopo l'apertura (STARTTLS)
    /// </summary>
    public enum AccountEncryption
    {
        None,
        SSL,
        TLS
    }
}
