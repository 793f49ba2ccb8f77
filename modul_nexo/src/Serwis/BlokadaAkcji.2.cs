using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Blokada współbieżności jednej akcji dla profilu: plik strażnika otwarty na wyłączność
    /// (FileShare.None). Drugi chętny (wątek, proces lub stanowisko) dostaje IOException
    /// i akcja jest pomijana. Plik strażnika jest DeleteOnClose, więc nie zostaje na stałe.
    /// </summary>
    public sealed class BlokadaAkcji : IDisposable
    {
        private FileStream _uchwyt; // wyłączny uchwyt na pliku strażnika
        public string Sciezka { get; }

        private BlokadaAkcji(FileStream uchwyt, string sciezka)
        {
            _uchwyt = uchwyt;
            Sciezka = sciezka;
        }

        private static string KatalogBlokad =>
            Path.Combine(UstawieniaGlobalne.SciezkaDoDanych, "Blokady");

        /// <summary>Stabilna ścieżka strażnika per (profil, klucz akcji) — hash, bo klucze
        /// bywają długie/niebezpieczne w nazwie pliku.</summary>
        public static string SciezkaBlokady(string nazwaProfilu, string kluczAkcji)
        {
            // Trimming and lower-casing make " Profil A" and "profil a" map to the same guard
            // file.
            string profil = (nazwaProfilu ?? "").Trim().ToLowerInvariant();
            string klucz = (kluczAkcji ?? "").Trim().ToLowerInvariant();
            using (SHA256 sha = SHA256.Create())
            {
                // The hash covers the full normalized pair, which keeps names distinct even when
                // the readable labels below are cut to 40 and 20 characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(profil + "|" + klucz));
                string etykieta = TrybWsadowy.BezpiecznaNazwa(profil, 40) + "_" +
                                  TrybWsadowy.BezpiecznaNazwa(klucz, 20) + "_" +
                                  BitConverter.ToString(hash, 0, 6).Replace("-", "");
                return Path.Combine(KatalogBlokad, etykieta + ".lock");
            }
        }

        /// <summary>Zajmuje blokadę albo null, jeśli ktoś inny trzyma akcję.
        /// DeleteOnClose: po zwolnieniu plik strażnika znika.</summary>
        public static BlokadaAkcji Zajmij(string nazwaProfilu, string kluczAkcji)
        {
            string sciezka = SciezkaBlokady(nazwaProfilu, kluczAkcji);
            Directory.CreateDirectory(KatalogBlokad);
            try
            {
                // With FileShare.None, a second open fails with IOException while this handle
                // lives; that failure is the "taken" signal.
                FileStream uchwyt = new FileStream(sciezka, FileMode.Create, FileAccess.ReadWrite,
                    FileShare.None,
                    1, FileOptions.DeleteOnClose);
                return new BlokadaAkcji(uchwyt, sciezka);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>Czy akcja jest wolna TERAZ (zajmij i od razu zwolnij).</summary>
        public static bool CzyWolna(string nazwaProfilu, string kluczAkcji)
        {
            try
            {
                using (BlokadaAkcji b = Zajmij(nazwaProfilu, kluczAkcji))
                {
                    // Disposing at once releases the guard, so the answer holds only for this
                    // instant. A using block on null is allowed.
                    return b != null;
                }
            }
            catch
            {
                return true; // awaria sprawdzania nie blokuje pracy
            }
        }

        public void Dispose()
        {
            try
            {
                _uchwyt?.Dispose(); // strażnik znika razem z uchwytem (DeleteOnClose)
            }
            catch
            {
                // best-effort
            }
            // Clearing the field makes a second Dispose a no-op.
            _uchwyt = null;
        }
    }
}
