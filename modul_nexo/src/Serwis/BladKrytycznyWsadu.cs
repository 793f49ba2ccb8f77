using System;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Sygnalizuje, że wysyłka jest niemożliwa w sposób KRYTYCZNY,
    /// dlatego cykl wysyłki ma ogłosić błąd krytyczny i zakończyć się.
    /// </summary>
    public class BladKrytycznyWsadu : Exception
    {
        /// <summary>
        /// The message is what the send cycle reports when it ends with the critical error.
        /// </summary>
        public BladKrytycznyWsadu(string wiadomosc) : base(wiadomosc) { }
        public BladKrytycznyWsadu(string wiadomosc, Exception wewnetrzny) : base(wiadomosc, wewnetrzny) { }
    }
}
