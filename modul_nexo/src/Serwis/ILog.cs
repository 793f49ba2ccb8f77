/*
 * Logging contract: one method taking a message and a kind, defaulting to Zwykly.
 */
using ERPnexo;

namespace modul_nexo.Serwis
{
    public interface ILog
    {
        void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly);
    }
}
