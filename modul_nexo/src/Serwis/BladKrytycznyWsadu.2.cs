using System;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Błąd przerywający całe uruchomienie wsadu (a nie tylko pojedynczą pozycję).
    /// </summary>
    public class BladKrytycznyWsadu : Exception
    {
        /// <summary>
        /// Thrown to abort the whole batch run rather than only the current item.
        /// </summary>
        public BladKrytycznyWsadu(string wiadomosc) : base(wiadomosc) { }
        public BladKrytycznyWsadu(string wiadomosc, Exception wewnetrzny) : base(wiadomosc, wewnetrzny) { }
    }
}
