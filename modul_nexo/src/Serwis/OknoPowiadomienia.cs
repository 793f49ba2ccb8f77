/*
 * Two interchangeable IPowiadomienia implementations. One shows WPF message boxes and waits for
 * the user. The other writes each message to an ILog, prefixed with its title, at a severity
 * matching the method. It answers every question with a value fixed at construction.
 */
using System.Windows;
using ERPnexo;

namespace modul_nexo.Serwis
{
    /// <summary>Tryb interaktywny (z GUI) — normalny MessageBox, pytanie z odpowiedzią Tak/Nie.</summary>
    public class OknoPowiadomienia : IPowiadomienia
    {
        public void Informacja(string tresc, string tytul = "Informacja") =>
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Information);
        public void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie") =>
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Warning);
        public void Blad(string tresc, string tytul = "Błąd") =>
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Error);
        /// <summary>
        /// Any result other than Yes yields false.
        /// </summary>
        public bool Pytanie(string tresc, string tytul = "Pytanie") =>
            MessageBox.Show(tresc, tytul, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Tryb cichy — zero okien: wszystko wpada do loga,
    /// a pytanie dostaje zadeklarowaną odpowiedź (domyślnie twierdzącą).
    /// </summary>
    public class CichePowiadomienia : IPowiadomienia
    {
        readonly ILog _log;
        /// <summary>
        /// Defaults to true, so the silent mode agrees to every question unless told otherwise.
        /// </summary>
        readonly bool _domyslnaOdpowiedzPytania;

        public CichePowiadomienia(ILog log, bool domyslnaOdpowiedzPytania = true)
        { _log = log; _domyslnaOdpowiedzPytania = domyslnaOdpowiedzPytania; }

        /// <summary>
        /// The ?. makes every call a no-op when no log is given; Pytanie still returns the preset
        /// answer.
        /// </summary>
        public void Informacja(string tresc, string tytul = "Informacja") => _log?.Loguj(tytul + ": " + tresc, ERPnexo.ERodzajInfo.Zwykly);
        public void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie") => _log?.Loguj(tytul + ": " + tresc, ERPnexo.ERodzajInfo.Ostrzezenie);
        public void Blad(string tresc, string tytul = "Błąd") => _log?.Loguj(tytul + ": " + tresc, ERPnexo.ERodzajInfo.Blad);
        public bool Pytanie(string tresc, string tytul = "Pytanie")
        {
            // Example: title "Pytanie", text "Usunąć?" with the default true logs "Pytanie:
            // Usunąć? → [auto: TAK]".
            _log?.Loguj(tytul + ": " + tresc + " → [auto: " + (_domyslnaOdpowiedzPytania ? "TAK" : "NIE") + "]", ERPnexo.ERodzajInfo.Zwykly);
            return _domyslnaOdpowiedzPytania;
        }
    }
}
