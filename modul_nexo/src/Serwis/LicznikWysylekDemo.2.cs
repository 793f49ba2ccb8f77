using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Limit WYSYŁEK w wersji demo (2 na uruchomienie / 20 globalnie na stanowisko).
    /// Licznik żyje w dwóch miejscach naraz — plik w katalogu danych i wartość w rejestrze
    /// HKCU. Usunięcie jednej kopii nie zeruje licznika, bo odczyt bierze większą z nich.
    ///
    /// Ochrona:
    ///  - odczyt = MAX(plik, rejestr); kopia nieczytelna lub podrobiona liczy się jako LIMIT_GLOBALNY,
    ///  - każda kopia podpisana HMAC-SHA256 i zaszyfrowana per użytkownik (DPAPI),
    ///  - rejestr zapisywany best-effort — brak uprawnień nie blokuje pracy programu.
    /// </summary>
    public static class LicznikWysylekDemo
    {
        public const int LIMIT_NA_URUCHOMIENIE = 2;
        public const int LIMIT_GLOBALNY = 20;

        private const string RegSciezka = @"Software\Zenrilor\MonitorPlatnosci";
        private const string RegNazwa = "d";
        private static readonly byte[] _sekret = Encoding.UTF8.GetBytes("<HMAC_KEY_PLACEHOLDER>");
        /// <summary>
        /// Resolved once, when the class is first used, from the data path at that moment.
        /// </summary>
        private static readonly string _sciezkaPliku = Path.Combine(UstawieniaGlobalne.SciezkaDoDanych, "mpd.bin");

        /// <summary>
        /// Starts at 0 on every program start; only the file and registry copies persist.
        /// </summary>
        private static int _wTymUruchomieniu = 0; // lokalne, w procesie

        public static int WTymUruchomieniu => _wTymUruchomieniu;
        public static int Globalnie => Odczytaj();

        /// <summary>Czy demo pozwala wysłać coś w ogóle (lokalny i globalny limit nie przekroczony)</summary>
        public static bool MoznaWyslacWDemo()
        {
            // Both limits must hold. For example, after 2 sends in this run sending is blocked
            // even if the global count is 5.
            return _wTymUruchomieniu < LIMIT_NA_URUCHOMIENIE && Odczytaj() < LIMIT_GLOBALNY;
        }

        public static bool OsiagnietoLimitGlobalny()
        {
            return Odczytaj() >= LIMIT_GLOBALNY;
        }

        public static bool OsiagnietoLimitUruchomienia()
        {
            return _wTymUruchomieniu >= LIMIT_NA_URUCHOMIENIE;
        }

        /// <summary>Wywołać po UDANEJ wysyłce w demo (plik podpisany + rejestr)</summary>
        public static void ZarejestrujWyslanie()
        {
            _wTymUruchomieniu++;
            // Writes max + 1 to both copies, so a lower or missing copy is raised to match. For
            // example, file 7 with no registry value makes both 8.
            Zapisz(Odczytaj() + 1);
        }

        private static int Odczytaj()
        {
            // MAX z dwóch źródeł: skasowanie jednego nie obniża licznika
            int plik = OdczytajZ(BezpiecznyOdczytPliku());
            int rejestr = OdczytajZ(BezpiecznyOdczytRejestru());
            int wieksza = Math.Max(plik, rejestr);
            // When both copies are absent, each returns -1 and the result is clamped to 0.
            return wieksza < 0 ? 0 : wieksza;
        }

        /// <summary>
        /// Wartość licznika z jednego źródła. Brak kopii = -1; nieczytelna / sfałszowana
        /// (w tym podrobiony HMAC) = LIMIT_GLOBALNY.
        /// </summary>
        private static int OdczytajZ(string blobBase64)
        {
            if (string.IsNullOrEmpty(blobBase64))
            {
                return -1; // kopia nieobecna — nie zna się jej wartości
            }
            try
            {
                byte[] zaszyfrowane = Convert.FromBase64String(blobBase64);
                byte[] jawne = ProtectedData.Unprotect(zaszyfrowane, null, DataProtectionScope.CurrentUser);
                string txt = Encoding.UTF8.GetString(jawne);
                // The last '|' is used, so the signature is whatever follows it.
                int ogranicznik = txt.LastIndexOf('|');
                // No separator, or a separator as the first character (empty number), counts as
                // tampered.
                if (ogranicznik <= 0)
                {
                    return LIMIT_GLOBALNY;
                }
                string liczbaTxt = txt.Substring(0, ogranicznik);
                string podpisHex = txt.Substring(ogranicznik + 1);

                if (!int.TryParse(liczbaTxt, out int liczba))
                {
                    return LIMIT_GLOBALNY;
                }
                if (!PodpisPoprawny(liczbaTxt, podpisHex))
                {
                    return LIMIT_GLOBALNY;
                }
                // A negative number with a valid signature is still treated as the limit.
                return liczba < 0 ? LIMIT_GLOBALNY : liczba;
            }
            catch
            {
                // Bad Base64, or a blob DPAPI cannot unprotect for this Windows user, also reads
                // as the limit.
                return LIMIT_GLOBALNY;
            }
        }

        private static void Zapisz(int wartosc)
        {
            try
            {
                string liczbaTxt = wartosc.ToString();
                // The plain form is "<number>|<64 upper-case hex digits>"; the check compares
                // case-insensitively.
                string jawne = $"{liczbaTxt}|{Podpisz(liczbaTxt)}";
                // With CurrentUser scope only the same Windows user can unprotect, so a copy taken
                // to another account reads as the limit.
                byte[] zaszyfrowane = ProtectedData.Protect(Encoding.UTF8.GetBytes(jawne), null, DataProtectionScope.CurrentUser);
                string blob = Convert.ToBase64String(zaszyfrowane);
                BezpiecznyZapisPliku(blob);     // kopia 1 (plik)
                BezpiecznyZapisRejestru(blob);  // kopia 2 (HKCU) — best-effort
            }
            catch
            {
                // best-effort: błąd zapisu nie przerywa pracy
            }
        }

        private static string Podpisz(string wartosc)
        {
            using (HMACSHA256 hmac = new HMACSHA256(_sekret))
            {
                byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(wartosc));
                return Convert.ToHexString(mac);
            }
        }

        private static bool PodpisPoprawny(string wartosc, string hmacHex)
        {
            return string.Equals(Podpisz(wartosc), hmacHex, StringComparison.OrdinalIgnoreCase);
        }

        private static string BezpiecznyOdczytPliku()
        {
            try
            {
                // A missing or unreadable file gives null, which OdczytajZ treats as an absent
                // copy.
                return File.Exists(_sciezkaPliku) ? File.ReadAllText(_sciezkaPliku, Encoding.UTF8) : null;
            }
            catch
            {
                return null;
            }
        }

        private static void BezpiecznyZapisPliku(string blob)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_sciezkaPliku));
                File.WriteAllText(_sciezkaPliku, blob, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static string BezpiecznyOdczytRejestru()
        {
            try
            {
                using RegistryKey k = Registry.CurrentUser.OpenSubKey(RegSciezka);
                // A missing key or a non-string value also reads as absent.
                return k?.GetValue(RegNazwa) as string;
            }
            catch
            {
                return null;
            }
        }

        private static void BezpiecznyZapisRejestru(string blob)
        {
            try
            {
                using RegistryKey k = Registry.CurrentUser.CreateSubKey(RegSciezka);
                k?.SetValue(RegNazwa, blob, RegistryValueKind.String);
            }
            catch
            {
            }
        }
    }
}
