using System;
using System.Security.Cryptography;
using System.Text;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Szyfrowanie haseł na poziomie systemu (DPAPI, Windows).
    /// Klucze per użytkownik Windows — do plików trafia tylko zaszyfrowany Base64.
    /// </summary>
    public static class SzyfrowanieHasla
    {
        // Stała suplementarna (nie sekret — sam DPAPI zarządza kluczami)
        private static readonly byte[] _entropia = Encoding.UTF8.GetBytes("MonitorPlatnosciZenrilorSalt");

        /// <summary>
        /// Empty input and any encryption failure both give "", so a caller cannot tell them apart.
        /// </summary>
        public static string Zaszyfruj(string jawne)
        {
            if (string.IsNullOrEmpty(jawne))
            {
                return "";
            }
            try
            {
                byte[] dane = Encoding.UTF8.GetBytes(jawne);
                // Decryption needs the same entropy, so changing it makes every stored password
                // unreadable.
                byte[] zaszyfrowane = ProtectedData.Protect(dane, _entropia, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(zaszyfrowane);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Bad Base64, another user's blob or different entropy all return "", the same as no
        /// password.
        /// </summary>
        public static string Odszyfruj(string zaszyfrowaneBase64)
        {
            if (string.IsNullOrEmpty(zaszyfrowaneBase64))
            {
                return "";
            }
            try
            {
                byte[] zaszyfrowane = Convert.FromBase64String(zaszyfrowaneBase64);
                byte[] dane = ProtectedData.Unprotect(zaszyfrowane, _entropia, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dane);
            }
            catch
            {
                return "";
            }
        }

        // Czy zaszyfrowane hasło da się odszyfrować na tej maszynie i tym koncie Windows
        // (false np. gdy zaszyfrowano je na innym koncie).
        public static bool CzyMoznaOdszyfrowac(string zaszyfrowaneBase64)
        {
            if (string.IsNullOrEmpty(zaszyfrowaneBase64))
            {
                // Empty means no password is stored, so there is nothing to check.
                return true; // puste hasło = brak ryzyka, nie blokujemy
            }
            try
            {
                byte[] zaszyfrowane = Convert.FromBase64String(zaszyfrowaneBase64);
                // The result is discarded; only whether Unprotect throws matters.
                ProtectedData.Unprotect(zaszyfrowane, _entropia, DataProtectionScope.CurrentUser);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
