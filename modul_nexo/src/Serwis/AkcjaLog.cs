using System;
using ERPnexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Adapter <see cref="ILog"/> do dowolnej akcji (np. <c>DodajLog</c> z okna głównego) —
    /// tak aby mini-programy mogły pisać do logu wspólnego.
    /// </summary>
    public class AkcjaLog : ILog
    {
        /// <summary>
        /// A null action is accepted; Loguj then does nothing.
        /// </summary>
        readonly Action<string, ERodzajInfo> _akcja;
        public AkcjaLog(Action<string, ERodzajInfo> akcja) { _akcja = akcja; }
        /// <summary>
        /// Exceptions from the target are swallowed so that logging never breaks the caller's
        /// operation.
        /// </summary>
        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly) { try { _akcja?.Invoke(wiadomosc, rodzaj); } catch { } }
    }

    /// <summary>
    /// Zrzut logu trzymany w pamięci — do wysłania mailem po zakończeniu operacji.
    /// Liczbę linii ucina do rozsądku, żeby nie wysłać ogromnej treści.
    /// Zapamiętuje, czy wystąpiły BŁĘDY.
    /// </summary>
    public class BuforLog : ILog
    {
        const int MAKS_LINII = 2000;
        readonly System.Collections.Generic.List<string> _linie = new System.Collections.Generic.List<string>();
        readonly object _lock = new object();
        int _pominietych;
        public bool BylyBledy { get; private set; }

        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            lock (_lock)
            {
                // Set before the line-limit check, so an error is remembered even when its line is
                // dropped.
                if (rodzaj == ERodzajInfo.Blad) BylyBledy = true;
                // Past 2000 lines, entries are only counted; Tekst adds one summary line with that
                // count.
                if (_linie.Count >= MAKS_LINII) { _pominietych++; return; }
                string etyk = rodzaj == ERodzajInfo.Blad ? "BŁĄD: " : rodzaj == ERodzajInfo.Ostrzezenie ? "UWAGA: " : "";
                _linie.Add($"[{DateTime.Now:HH:mm:ss}] {etyk}{wiadomosc}");
            }
        }

        public string Tekst()
        {
            lock (_lock)
            {
                var s = string.Join(Environment.NewLine, _linie);
                if (_pominietych > 0) s += Environment.NewLine + $"... (pominięto {_pominietych} kolejnych linii — pełny log w załączniku)";
                return s;
            }
        }
    }

    /// <summary>Rozsyła wpisy logu do wielu odbiorców (np. do pliku + do bufora wysyłki).</summary>
    public class ZlozonyLog : ILog
    {
        readonly ILog[] _loggery;
        /// <summary>
        /// A null array becomes empty, and null entries are skipped in Loguj.
        /// </summary>
        public ZlozonyLog(params ILog[] loggery) { _loggery = loggery ?? System.Array.Empty<ILog>(); }
        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            // Each target is isolated: one throwing logger does not stop the remaining ones.
            foreach (var l in _loggery) { try { l?.Loguj(wiadomosc, rodzaj); } catch { } }
        }
    }
}
