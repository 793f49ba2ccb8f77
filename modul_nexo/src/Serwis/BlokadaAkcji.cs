using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using modul_nexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Blokada pojedynczej "akcji" na profilu — nie pozwala uruchomić tej samej akcji
    /// tego samego mini-programu naraz z dwóch miejsc. Używamy FileStream + FileShare.None — to wykrywa także inne procesy
    /// (a nie wyłącznie inne wątki w tym procesie). DeleteOnClose czyści pliki po procesie.
    /// </summary>
    public sealed class BlokadaAkcji : IDisposable
    {
        private FileStream _uchwyt;
        public string Sciezka { get; }

        private BlokadaAkcji(FileStream uchwyt, string sciezka)
        {
            _uchwyt = uchwyt;
            Sciezka = sciezka;
        }

        private static string KatalogBlokad => Path.Combine(UstawieniaGlobalne.SciezkaDoDanych, "Blokady");

        /// <summary>Ścieżka pliku blokady dla danego profilu + klucza akcji.</summary>
        public static string SciezkaBlokady(string nazwaProfilu, string kluczAkcji)
        {
            // Trimmed and lower-cased, so " Profil A" and "profil a" map to the same lock file.
            string np = (nazwaProfilu ?? "").Trim().ToLowerInvariant();
            string ka = (kluczAkcji ?? "").Trim().ToLowerInvariant();
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(np + "|" + ka));
                // The first 6 hash bytes give 12 hex characters, which keep names distinct when
                // the truncated readable parts collide.
                string krotka = BitConverter.ToString(h, 0, 6).Replace("-", "");
                string nazwa = TrybWsadowy.BezpiecznaNazwa(np, 40) + "_" + TrybWsadowy.BezpiecznaNazwa(ka, 20) + "_" + krotka + ".lock";
                return Path.Combine(KatalogBlokad, nazwa);
            }
        }

        /// <summary>
        /// Otwiera plik blokady na wyłączność (gdy zajęty — IOException z FileShare.None → null).
        /// Przy UnauthorizedAccess ponawiamy kilka razy.
        /// </summary>
        public static BlokadaAkcji Zajmij(string nazwaProfilu, string kluczAkcji)
        {
            string sciezka = SciezkaBlokady(nazwaProfilu, kluczAkcji);
            Directory.CreateDirectory(KatalogBlokad);
            for (int proba = 1; ; proba++)
            {
                try
                {
                    // FileShare.None makes a second open fail with IOException, both in this and
                    // in another process. DeleteOnClose removes the file once the handle is
                    // disposed.
                    var f = new FileStream(sciezka, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1,
                        FileOptions.DeleteOnClose);
                    return new BlokadaAkcji(f, sciezka);
                }
                catch (IOException) { return null; } // ktoś to już robi
                catch (UnauthorizedAccessException) when (proba < PROBY_BRAKU_DOSTEPU)
                {
                    // Access denied is retried up to PROBY_BRAKU_DOSTEPU (3) attempts, 100 ms
                    // apart. The third failure is rethrown as IOException.
                    Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException uae)
                {
                    // lepiej odmówić akcji niż pozwolić na równoległe wykonanie bez blokady
                    throw new IOException("Brak dostępu do pliku blokady " + sciezka + ": " + uae.Message, uae);
                }
            }
        }
        const int PROBY_BRAKU_DOSTEPU = 3;

        public void Dispose()
        {
            // A second Dispose does nothing; closing the handle is what frees the lock.
            try { _uchwyt?.Dispose(); } catch { }
            _uchwyt = null;
        }
    }
}
