/*
 * Holds a log entry that is either a text message with its kind or a progress count. Only the
 * counters can be changed after construction.
 */
using ERPnexo;

namespace ERPnexo
{
    public class WiadomoscLoga
    {
        public string Wiadomosc { get; private set; }
        public ERodzajInfo RodzajInfo { get; private set; }

        public int WykonanaOperacja { get; set; }
        public int SumaOperacji { get; set; }

        public WiadomoscLoga(string wiadomosc, ERodzajInfo rodzajInfo)
        {
            Wiadomosc = wiadomosc;
            RodzajInfo = rodzajInfo;
        }

        /// <summary>
        /// In a progress entry, Wiadomosc stays null and RodzajInfo keeps its default value 0,
        /// which is Blad.
        /// </summary>
        public WiadomoscLoga(int operacja, int sumaOperacji)
        {
            WykonanaOperacja = operacja;
            SumaOperacji = sumaOperacji;
        }
    }
}
