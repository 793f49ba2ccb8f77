/*
 * Appends timestamped, labelled lines to a text file. The file is either a daily name built in a
 * directory or an exact path. All instances share one static lock, and a write that fails on
 * IOException is retried briefly. Any failure that remains is dropped, so logging never throws to
 * the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using ERPnexo;

namespace modul_nexo.Serwis
{
    public class PlikLog : ILog
    {
        /// <summary>
        /// It is static so that instances writing to the same file in this process do not
        /// interleave. Other processes are not covered, which is why there are retries.
        /// </summary>
        static readonly object _lock = new object();
        readonly string _sciezkaPliku;

        /// <summary>Ścieżka faktycznego pliku (m.in. do załącznika maila o błędzie operacji).</summary>
        public string SciezkaPliku => _sciezkaPliku;

        /// <summary>Log dzienny: <paramref name="prefiks"/>_RRRR-MM-DD.txt w podanym katalogu.</summary>
        public PlikLog(string katalogLogow, string prefiks = "log")
            : this(Path.Combine(katalogLogow, $"{prefiks}_{DateTime.Now:yyyy-MM-dd}.txt"))
        { }

        PlikLog(string sciezkaPliku)
        {
            // If the directory cannot be created, the error is ignored; later writes fail and
            // Loguj drops them.
            try { Directory.CreateDirectory(Path.GetDirectoryName(sciezkaPliku)!); } catch { }
            // The path is fixed here, so a long-lived instance keeps writing to the daily file of
            // the day it was created.
            _sciezkaPliku = sciezkaPliku;
        }

        /// <summary>Log do konkretnego pliku.</summary>
        public static PlikLog DoPliku(string sciezkaPliku) => new PlikLog(sciezkaPliku);

        public void Loguj(string wiadomosc, ERPnexo.ERodzajInfo rodzaj = ERPnexo.ERodzajInfo.Zwykly)
        {
            // The line is built before the lock, so its timestamp is the call time, e.g.
            // "[yyyy-MM-dd HH:mm:ss] [OSTRZ] text" for a warning.
            string linia = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{Etykieta(rodzaj)}] {wiadomosc}";
            lock (_lock)
            {
                // kilka krótkich ponowień — inny proces może chwilowo trzymać plik
                for (int proba = 1; proba <= 3; proba++)
                {
                    // An IOException on attempts 1 and 2 waits 30 ms. A third IOException, or any
                    // other exception, falls to the catch-all and the line is lost.
                    try
                    {
                        File.AppendAllText(_sciezkaPliku, linia + Environment.NewLine, Encoding.UTF8);
                        return;
                    }
                    catch (IOException) when (proba < 3) { Thread.Sleep(30); }
                    catch { return; } // log nie może nigdy przerwać operacji
                }
            }
        }

        static string Etykieta(ERPnexo.ERodzajInfo r)
        {
            // Zwykly and any unlisted value map to INFO.
            switch (r)
            {
                case ERPnexo.ERodzajInfo.Blad: return "BŁĄD";
                case ERPnexo.ERodzajInfo.Ostrzezenie: return "OSTRZ";
                case ERPnexo.ERodzajInfo.Sukces: return "OK";
                case ERPnexo.ERodzajInfo.Naglowek: return "----";
                default: return "INFO";
            }
        }
    }
}
