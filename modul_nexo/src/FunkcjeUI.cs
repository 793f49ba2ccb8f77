using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace modul_nexo
{
    /// <summary>Drobne funkcje interfejsu wspólne dla okien i modułów.</summary>
    public static class FunkcjeUI
    {
        /// <summary>
        /// Odmalowuje okno od razu — pusta akcja w priorytecie Render wykonuje się dopiero po narysowaniu tego,
        /// co czeka w kolejce (np. okno wczytywania przed długim budowaniem okna głównego).
        /// </summary>
        public static void Refresh(Window okno)
        {
            okno.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }

        /// <summary>Kopiuje nazwę pola do schowka; link na 2 s pokazuje „Skopiowano”, potem wraca jego napis.</summary>
        public static void KopiujNazwePola(string nazwaPola, Hyperlink link)
        {
            try { Clipboard.SetText(nazwaPola); }
            catch (Exception ex) { MessageBox.Show("Błąd schowka: " + ex.Message); return; }

            // Pierwotny napis trzymany w Tag — drugie kliknięcie w ciągu 2 s nie zapamięta „Skopiowano”.
            string napis = link.Tag as string ?? new TextRange(link.ContentStart, link.ContentEnd).Text;
            link.Tag = napis;
            link.Inlines.Clear();
            link.Inlines.Add(new Run("Skopiowano ✓"));
            DispatcherTimer zegar = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            zegar.Tick += (s, e) =>
            {
                zegar.Stop();
                link.Inlines.Clear();
                link.Inlines.Add(new Run(napis));
                link.Tag = null;
            };
            zegar.Start();
        }
    }
}
