/*
 * Provides ILog adapters. AkcjaLog forwards each message to a delegate. BuforLog keeps timestamped
 * lines in memory up to a cap, and adds a note with the count of dropped lines at the end of its
 * text. ZlozonyLog passes each message on to several loggers in turn. Exceptions from the delegate
 * or from child loggers are swallowed, so logging never throws back to the caller.
 */
using System;
using System.Runtime.Versioning;
using ERPnexo;

namespace modul_nexo.Serwis
{
    /// <summary>Log podpięty do akcji (np. ViewModel.LogujInfo / LogujBlad).</summary>
    public class AkcjaLog : ILog
    {
        /// <summary>
        /// May be null, in which case Loguj does nothing.
        /// </summary>
        private readonly Action<string, ERodzajInfo> _akcja;
        public AkcjaLog(Action<string, ERodzajInfo> akcja) { _akcja = akcja; }
        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.informacja)
        {
            try { _akcja?.Invoke(wiadomosc, rodzaj); } catch { }
        }
    }

    /// <summary>
    /// Bufor tekstu z limitem liczby linii — nadmiarowe linie są tylko zliczane
    /// i zgłaszane na końcu tekstu.
    /// </summary>
    public class BuforLog : ILog
    {
        /// <summary>
        /// Set on any error message, even one dropped by the line cap, because the check comes
        /// before the limit test.
        /// </summary>
        public bool BylyBledy { get; private set; }
        private const int MAKS_LINII = 2000;
        private readonly System.Collections.Generic.List<string> _linie = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Guards the list, the skipped counter and the error flag, so concurrent Loguj and Tekst
        /// calls see a consistent state.
        /// </summary>
        private readonly object _lock = new object();
        private int _pominietych;

        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.informacja)
        {
            lock (_lock)
            {
                if (rodzaj == ERodzajInfo.blad) BylyBledy = true;
                // Once 2000 lines are stored, further messages are only counted. For example, 2005
                // calls give 2000 lines plus a note about 5 skipped ones.
                if (_linie.Count >= MAKS_LINII)
                {
                    _pominietych++;
                    return;
                }
                // Only errors and warnings get a prefix; every other kind is written bare.
                string poziom = rodzaj == ERodzajInfo.blad ? "BŁĄD: " :
                                rodzaj == ERodzajInfo.ostrzezenie ? "UWAGA: " : "";
                _linie.Add($"[{DateTime.Now:HH:mm:ss}] {poziom}{wiadomosc}");
            }
        }

        public string Tekst()
        {
            lock (_lock)
            {
                // Lines are joined without a trailing newline, and an empty buffer gives "".
                string wynik = string.Join(Environment.NewLine, _linie);
                if (_pominietych > 0)
                {
                    wynik += Environment.NewLine + $"... (pominięto {_pominietych} kolejnych linii — pełny log w załączniku)";
                }
                return wynik;
            }
        }

        public BuforLog()
        {
        }
    }

    /// <summary>Loguje do kilku odbiorców naraz (np. okno + plik + bufor do maila raportu)</summary>
    public class ZlozonyLog : ILog
    {
        private readonly ILog[] _loggery;
        /// <summary>
        /// A null array becomes empty, and null entries are skipped by the ?. below.
        /// </summary>
        public ZlozonyLog(params ILog[] loggery) { _loggery = loggery ?? Array.Empty<ILog>(); }
        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.informacja)
        {
            foreach (ILog l in _loggery)
            {
                // A throwing logger does not stop the ones after it in the array.
                try { l?.Loguj(wiadomosc, rodzaj); } catch { }
            }
        }
    }
}
