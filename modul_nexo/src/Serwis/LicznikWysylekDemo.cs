using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using modul_nexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Zlicza wysyłki w trybie demo: licznik globalny w Rejestrze Windows (HKCU) i w pliku danych
    /// + licznik per-uruchomienie. NIE modyfikuje katalogu instalacji (HKLM/ProgramFiles).
    /// </summary>
    public static class LicznikWysylekDemo
    {
        /// <summary>
        /// The per-run limit uses a static counter that restarts with the process; the global limit
        /// is persisted across runs.
        /// </summary>
        public const int LIMIT_NA_URUCHOMIENIE = 2;
        public const int LIMIT_GLOBALNY = 20;

        private const string RegSciezka = @"Software\Zenrilor\MonitorPlatnosci";
        private const string RegNazwa = "d"; // celowo krótka/zaciemniona nazwa wartości

        // Klucz HMAC — pozwala wykryć ręczną edycję wartości licznika w pliku/Rejestrze
        // (np. by resetować na 0). Ktoś, kto zna klucz, może go podrobić,
        // więc to "security by friction", nie pełna ochrona.
        private static readonly byte[] _sekret = Encoding.UTF8.GetBytes("<KLUCZ_HMAC_DEMO>");

        /// <summary>
        /// Evaluated at type initialisation, so UstawieniaGlobalne.SciezkaDoDanych must already be
        /// usable on first use of this class.
        /// </summary>
        private static readonly string _sciezkaPliku = Path.Combine(
            UstawieniaGlobalne.SciezkaDoDanych, "mpd.bin"); // Base64 z DPAPI

        static int _wTymUruchomieniu = 0;
        public static int WTymUruchomieniu => _wTymUruchomieniu;

        /// <summary>
        /// Licznik globalny: maksimum z pliku i Rejestru (brak = 0). Podpis HMAC chroni przed
        /// edycją wartości. Gdy źródła się różnią, bierzemy MAKSIMUM (nigdy niższe).
        /// </summary>
        public static int Globalnie => Odczytaj();
        /// <summary>
        /// Both limits must be below their caps. Every call reads the file and the registry again.
        /// </summary>
        public static bool MoznaWyslacWDemo() => _wTymUruchomieniu < LIMIT_NA_URUCHOMIENIE && Odczytaj() < LIMIT_GLOBALNY;
        public static bool OsiagnietoLimitGlobalny() => Odczytaj() >= LIMIT_GLOBALNY;
        public static bool OsiagnietoLimitUruchomienia() => _wTymUruchomieniu >= LIMIT_NA_URUCHOMIENIE;

        public static void ZarejestrujWyslanie()
        {
            // The in-memory count rises even when persisting fails, because Zapisz swallows all
            // errors.
            _wTymUruchomieniu++;
            // The new value goes to both stores, so deleting one of them does not lower the count.
            Zapisz(Odczytaj() + 1); // plik + HKCU
        }

        // --- odczyt ---
        /// <summary>Maksimum licznika z pliku i Rejestru (HKCU). Brak = 0.</summary>
        static int Odczytaj()
        {
            // Taking the maximum means that removing or rolling back one store keeps the other's
            // higher value. Example: file 5, registry 7 gives 7; both missing gives -1 and -1,
            // which becomes 0.
            int c = OdczytajZ(BezpiecznyOdczytPliku());
            int a = OdczytajZ(BezpiecznyOdczytReg());
            int zmax = Math.Max(c, a);
            return zmax >= 0 ? zmax : 0;
        }

        /// <summary>Blob (Base64 z DPAPI). Brak → -1; uszkodzone/podrobione → <see cref="LIMIT_GLOBALNY"/>.</summary>
        static int OdczytajZ(string blobBase64)
        {
            // A missing blob is -1, below any valid count, so the other source wins in Math.Max.
            if (string.IsNullOrEmpty(blobBase64)) return -1;
            try
            {
                byte[] surowe = ProtectedData.Unprotect(Convert.FromBase64String(blobBase64), null, DataProtectionScope.CurrentUser);
                string jawne = Encoding.UTF8.GetString(surowe);
                int idx = jawne.LastIndexOf('|');
                // Expected plaintext is "<value>|<HMAC hex>". Anything undecryptable, malformed or
                // wrongly signed counts as LIMIT_GLOBALNY (20), so editing a store uses up the
                // demo instead of resetting it.
                if (idx <= 0) return LIMIT_GLOBALNY;
                string wartoscTekst = jawne.Substring(0, idx);
                string hmac = jawne.Substring(idx + 1);
                if (!int.TryParse(wartoscTekst, out int wartosc)) return LIMIT_GLOBALNY;
                if (!PodpisPoprawny(wartoscTekst, hmac)) return LIMIT_GLOBALNY;
                return wartosc < 0 ? LIMIT_GLOBALNY : wartosc;
            }
            catch { return LIMIT_GLOBALNY; }
        }

        // --- zapis ---
        static void Zapisz(int wartosc)
        {
            try
            {
                // DPAPI with CurrentUser scope: a blob written under another Windows account fails
                // to decrypt and reads as the limit.
                string jawne = wartosc + "|" + Podpisz(wartosc.ToString());
                string blob = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(jawne),
                    null, DataProtectionScope.CurrentUser));
                BezpiecznyZapisPliku(blob);
                BezpiecznyZapisReg(blob);
            }
            catch { }
        }

        static string Podpisz(string wartosc)
        {
            using (var hmac = new HMACSHA256(_sekret))
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(wartosc)));
        }

        static bool PodpisPoprawny(string wartosc, string hmacHex)
        {
            string oczek = Podpisz(wartosc);
            // Case-insensitive, so a stored hex signature in lower case still matches the upper
            // case from ToHexString.
            return string.Equals(oczek, hmacHex, StringComparison.OrdinalIgnoreCase);
        }

        // --- backend: plik ---
        static string BezpiecznyOdczytPliku()
        {
            try { return File.Exists(_sciezkaPliku) ? File.ReadAllText(_sciezkaPliku, Encoding.UTF8) : null; }
            catch { return null; }
        }
        static void BezpiecznyZapisPliku(string blob)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(_sciezkaPliku)!); File.WriteAllText(_sciezkaPliku, blob, Encoding.UTF8); }
            catch { }
        }

        // --- backend: rejestr Windows ---
        static string BezpiecznyOdczytReg()
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RegSciezka);
                return k?.GetValue(RegNazwa) as string;
            }
            catch { return null; }
        }
        static void BezpiecznyZapisReg(string blob)
        {
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(RegSciezka);
                k?.SetValue(RegNazwa, blob, RegistryValueKind.String);
            }
            catch { }
        }
    }
}
