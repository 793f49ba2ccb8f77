/*
 * Appends one timestamped, labelled line per call to a daily text file. The file name is fixed
 * from the date at construction, so a long-lived instance keeps writing to that day's file. One
 * static lock serialises writes from every instance in the process. Busy-file errors are retried
 * briefly, and any other failure drops the line.
 */
using System;
using System.IO;
using System.Text;
using ERPnexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Log do pliku (plik dobowy w podanym katalogu) — używany w trybie wsadowym.
    /// Zapis chroniony blokadą wspólną dla procesu.
    /// </summary>
    public class PlikLog : ILog
    {
        /// <summary>
        /// Static, so it serialises all instances in the process, even those writing to different
        /// files.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string _sciezkaPliku;

        public string SciezkaPliku => _sciezkaPliku;

        public PlikLog(string katalogLogow, string prefiks = "log")
        {
            // A failure here is ignored; later writes then fail and are silently dropped.
            try { Directory.CreateDirectory(katalogLogow); } catch { }
            // The default prefix gives "log_yyyy-MM-dd.txt" for the construction date.
            _sciezkaPliku = Path.Combine(katalogLogow, $"{prefiks}_{DateTime.Now:yyyy-MM-dd}.txt");
        }

        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.informacja)
        {
            string wiersz = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{Etykieta(rodzaj)}] {wiadomosc}";
            lock (_lock)
            {
                // Up to three attempts, with 30 ms between them on IOException. A third
                // IOException, or any other exception, falls through to the bare catch and the
                // line is lost.
                for (int proba = 1; proba <= 3; proba++)
                {
                    try
                    {
                        // kazdy Append otwiera i zamyka plik
                        File.AppendAllText(_sciezkaPliku, wiersz + Environment.NewLine, Encoding.UTF8);
                        return;
                    }
                    catch (IOException) when (proba < 3)
                    {
                        System.Threading.Thread.Sleep(30); // krótki back-off na wypadek zajętego pliku
                    }
                    catch
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Unlisted kinds, including informacja, are labelled INFO.
        /// </summary>
        private static string Etykieta(ERodzajInfo r)
        {
            switch (r)
            {
                case ERodzajInfo.blad: return "BŁĄD";
                case ERodzajInfo.ostrzezenie: return "OSTRZ";
                case ERodzajInfo.sukces: return "OK";
                case ERodzajInfo.separator: return "----";
                default: return "INFO";
            }
        }
    }
}
