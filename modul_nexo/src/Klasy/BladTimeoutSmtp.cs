using System;

namespace modul_nexo.Klasy
{
    /// <summary>
    /// Przekroczenie czasu oczekiwania na serwer SMTP przy wysyłce wiadomości.
    /// </summary>
    public class BladTimeoutSmtp : Exception
    {
        /// <summary>
        /// WysylkaSerwis catches this type separately to count consecutive timeouts.
        /// </summary>
        public BladTimeoutSmtp(string wiadomosc, Exception wewnetrzny) : base(wiadomosc, wewnetrzny) { }
    }
}
