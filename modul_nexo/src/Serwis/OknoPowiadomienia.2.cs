/*
 * Provides two interchangeable IPowiadomienia implementations. The window version shows modal WPF
 * message boxes that block until closed. The silent version writes every message to an ILog as
 * "title: text" at the matching level, and answers questions with a default fixed in the
 * constructor. This lets the same calling code run with a UI or in batch mode.
 */
using System.Windows;
using ERPnexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Powiadomienia w oknach WPF (tryb z interfejsem).
    /// </summary>
    public class OknoPowiadomienia : IPowiadomienia
    {
        public void Informacja(string tresc, string tytul = "Informacja")
        {
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie")
        {
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void Blad(string tresc, string tytul = "Błąd")
        {
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool Pytanie(string tresc, string tytul = "Pytanie")
        {
            // Only a Yes click gives true; any other result counts as no.
            return MessageBox.Show(tresc, tytul, MessageBoxButton.YesNo, MessageBoxImage.Question)
                   == MessageBoxResult.Yes;
        }
    }

    /// <summary>
    /// Powiadomienia bez okien (tryb wsadowy): wszystko trafia do logu,
    /// a na pytania pada odpowiedź domyślna.
    /// </summary>
    public class CichePowiadomienia : IPowiadomienia
    {
        private readonly ILog _log;
        /// <summary>
        /// Defaults to true, so batch runs answer yes unless told otherwise.
        /// </summary>
        private readonly bool _domyslnaOdpowiedzPytania;

        public CichePowiadomienia(ILog log, bool domyslnaOdpowiedzPytania = true)
        {
            _log = log;
            _domyslnaOdpowiedzPytania = domyslnaOdpowiedzPytania;
        }

        public void Informacja(string tresc, string tytul = "Informacja")
        {
            // With a null log the message is silently dropped.
            _log?.Loguj(tytul + ": " + tresc, ERodzajInfo.informacja);
        }

        public void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie")
        {
            _log?.Loguj(tytul + ": " + tresc, ERodzajInfo.ostrzezenie);
        }

        public void Blad(string tresc, string tytul = "Błąd")
        {
            _log?.Loguj(tytul + ": " + tresc, ERodzajInfo.blad);
        }

        public bool Pytanie(string tresc, string tytul = "Pytanie")
        {
            // The question is logged together with the automatic answer at information level. For
            // example, a default of true gives "Pytanie: ... → [auto: TAK]".
            _log?.Loguj(tytul + ": " + tresc + " → [auto: " + (_domyslnaOdpowiedzPytania ? "TAK" : "NIE") + "]",
                ERodzajInfo.informacja);
            return _domyslnaOdpowiedzPytania;
        }
    }
}
