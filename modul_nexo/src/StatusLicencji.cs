/*
 * Holds the result of a licence check: validity flags, expiry date, reason, whether the service
 * could not be reached, and whether the state came from a saved copy instead of the server.
 * OpisTerminuIZrodla turns the date and the source into log text.
 */
using System;

namespace modul_nexo
{
    /// <summary>Wynik sprawdzenia licencji w usłudze licencji.</summary>
    public class StatusLicencji
    {
        public bool Wazna { get; set; }
        public bool Znaleziona { get; set; }
        public bool KluczPasuje { get; set; }
        public bool Wygasla { get; set; }
        /// <summary>
        /// null means no expiry date; OpisTerminuIZrodla then writes "bez terminu ważności" instead
        /// of a yyyy-MM-dd date.
        /// </summary>
        public DateTime? WaznaDo { get; set; }
        public bool Zablokowana { get; set; }
        public string Powod { get; set; }

        /// <summary>Serwer licencji nie odpowiedział — stan licencji nieznany.</summary>
        public bool BladPobrania { get; set; }
        public string BladPobraniaOpis { get; set; }

        public bool ZKopiiZamiastSerwera { get; set; }
        public bool WOkresiePrzejsciowym { get; set; }

        /// <summary>Termin ważności i źródło stanu licencji, do logu.</summary>
        public string OpisTerminuIZrodla() =>
            (WaznaDo.HasValue ? "ważna do " + WaznaDo.Value.ToString("yyyy-MM-dd") : "bez terminu ważności") +
            (ZKopiiZamiastSerwera ? ", stan z zapisanej kopii (serwer licencji niedostępny)" : ", stan z serwera licencji") +
            (WOkresiePrzejsciowym ? ", w okresie przejściowym" : "");
    }
}
