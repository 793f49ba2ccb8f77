/*
 * Declares a single logging call whose kind defaults to ERodzajInfo.INFO.
 */
using ERPnexo;

namespace modul_nexo.Serwis
{
    public interface ILog
    {
        void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.INFO);
    }
}
