// Zastępstwo usługi licencji i aktywacji producenta programu: ta usługa zawsze odmawia.
// Nie ma w niej żadnej licencji, więc dla żadnego NIP-u (program ani pakiet All Inclusive) licencja się nie znajdzie;
// nic nie zmienia tej odpowiedzi. Statystyki (adres IP, log uruchomienia) kończą się tak, jak przy niedostępnej usłudze.
using System;
using System.Net.Http;

namespace ApiNexoDodatki2
{
    public class KlientApi
    {
        /// <summary>
        /// Szuka licencji dodatku <paramref name="symbol"/> dla NIP-u i klucza. Zwraca termin ważności znalezionej licencji,
        /// <c>null</c> — gdy licencji nie ma (klucz jest częścią wyszukania: zły klucz to brak licencji).
        /// </summary>
        public DateTime? SprawdzLicencje(string symbol, string nip, string klucz, int timeoutMs)
        {
            // Usługa zastępcza nie prowadzi rejestru licencji: odpowiedź zawsze brzmi "nie znaleziono".
            return null;
        }

        /// <summary>Publiczny adres IP komputera według usługi.</summary>
        public string GetPublicIP() => throw Niedostepna();

        /// <summary>Wpis o uruchomieniu programu w logu usługi.</summary>
        public void WyslijLog(string symbol, string nip, string wersja, string ip, string komputer, string instancja) => throw Niedostepna();

        private static HttpRequestException Niedostepna() =>
            new HttpRequestException("Usługa aktywacji jest niedostępna (brak połączenia z serwerem).");
    }
}
