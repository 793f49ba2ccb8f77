using System;
using System.Security.Cryptography;
using System.Text;

namespace modul_nexo.Serwis
{
    public static class SzyfrowanieHasla
    {
        // Entropia specyficzna dla programu — sprawia, że ciąg NIE odszyfruje się w innym programie
        // używającym DPAPI (nawet tego samego użytkownika). Zmiana w przyszłości wymagałaby migracji
        // (stare zapisy nie odszyfrują się → user musiałby znowu wpisać hasła).
        static readonly byte[] _entropia = Encoding.UTF8.GetBytes("<ENTROPIA_DPAPI>");

        /// <summary>
        /// Szyfruje tekst jawny hasła (UTF8) używając DPAPI (scope: CurrentUser).
        /// Zwraca Base64 gotowy do zapisu w pliku konfiguracyjnym.
        /// </summary>
        public static string Zaszyfruj(string jawne)
        {
            // An empty password is stored as "" without DPAPI. An encryption failure also returns
            // "", indistinguishable from an empty password.
            if (string.IsNullOrEmpty(jawne)) return "";
            try
            {
                byte[] surowe = Encoding.UTF8.GetBytes(jawne);
                byte[] zaszyfrowane = ProtectedData.Protect(surowe, _entropia, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(zaszyfrowane);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Odszyfrowuje ciąg Base64 (CurrentUser DPAPI). Przy błędzie (zły użytkownik, uszkodzone
        /// dane) zwraca pusty string. Wywołujący rozpoznaje pusty wynik jako "brakujące hasło".
        /// </summary>
        public static string Odszyfruj(string zaszyfrowaneBase64)
        {
            if (string.IsNullOrEmpty(zaszyfrowaneBase64)) return "";
            try
            {
                byte[] zaszyfrowane = Convert.FromBase64String(zaszyfrowaneBase64);
                // Only the same Windows user with the same entropy can decrypt. A config copied to
                // another account gives "".
                byte[] surowe = ProtectedData.Unprotect(zaszyfrowane, _entropia, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(surowe);
            }
            catch { return ""; }
        }

        /// <summary>
        /// W PRZECIWIEŃSTWIE do <see cref="Odszyfruj"/> zwraca true, gdy wartość da się POPRAWNIE
        /// odczytać (nawet pusta) — dzięki temu pusty wynik nie jest mylony z błędem odszyfrowania.
        /// </summary>
        public static bool CzyMoznaOdszyfrowac(string zaszyfrowaneBase64)
        {
            // Empty counts as readable, because Zaszyfruj stores an empty password as "".
            if (string.IsNullOrEmpty(zaszyfrowaneBase64)) return true;
            try
            {
                byte[] zaszyfrowane = Convert.FromBase64String(zaszyfrowaneBase64);
                // The result is discarded; only whether Base64 decoding and Unprotect succeed
                // matters.
                ProtectedData.Unprotect(zaszyfrowane, _entropia, DataProtectionScope.CurrentUser);
                return true;
            }
            catch { return false; }
        }
    }
}
