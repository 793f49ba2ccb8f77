using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ApiNexoDodatki;
using ApiNexoDodatki2;
using ERPnexo;

namespace modul_nexo
{
    /// <summary>
    /// Stan programu wspólny dla okien i trybu wsadowego: katalogi danych, uruchomiona sfera nexo,
    /// tryb demo z jego przyczyną oraz sprawdzanie licencji w usłudze producenta.
    /// </summary>
    public static class UstawieniaGlobalne
    {
        const string SYMBOL_PROGRAMU = "MONITOR_PLATNOSCI";
        const string SYMBOL_ALL_INCLUSIVE = "ALL_INCLUSIVE";

        /// <summary>Katalog danych programu na koncie Windows (ustawienia, blokady, liczniki).</summary>
        public static string SciezkaDoDanych { get; } = Katalog(() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenrilor", "MonitorPlatnosci"));

        /// <summary>Katalog logów programu.</summary>
        public static string SciezkaLogow { get; } = Katalog(() => Path.Combine(SciezkaDoDanych, "Logi"));

        public static string LinkAllInclusive => "https://dostawca.example/all-inclusive";
        public static string LinkKup => "https://dostawca.example/kup";

        public static NexoHelper NexoHelper { get; set; }
        public static bool NexoUruchomione { get; set; }

        /// <summary>Tryb demo — do czasu sprawdzenia licencji program działa jak bez licencji.</summary>
        public static bool Demo { get; set; } = true;
        public static EPowodDemo PowodDemo { get; set; } = EPowodDemo.BrakLicencji;
        public static string PowodDemoSzczegoly { get; set; } = "";

        /// <summary>Klucz licencji z profilu, dołączany do sprawdzenia licencji programu.</summary>
        public static string PodanyKlucz { get; set; } = "";

        /// <summary>Usługa licencji i aktywacji producenta.</summary>
        public static KlientApi ApiZenrilor { get; } = new KlientApi();

        /// <summary>
        /// Katalog tworzony przy pierwszym użyciu. Odczytywany z inicjalizatorów statycznych innych klas,
        /// więc nie może rzucić — przy błędzie katalog tymczasowy.
        /// </summary>
        static string Katalog(Func<string> sciezka)
        {
            try
            {
                string k = sciezka();
                Directory.CreateDirectory(k);
                return k;
            }
            catch { return Path.GetTempPath(); }
        }

        public static void OtworzKatalogLogow()
        {
            try { Process.Start(new ProcessStartInfo { FileName = SciezkaLogow, UseShellExecute = true }); }
            catch { /* brak eksploratora — nic do zrobienia */ }
        }

        public static DaneProgramu Pobierz_DaneDodatku() =>
            new DaneProgramu { Nazwa = "Monitor płatności", Symbol = SYMBOL_PROGRAMU, Wersja = "1.2.0" };

        /// <summary>Opis przyczyny trybu demo do komunikatów i logów.</summary>
        public static string OpisPowoduDemo()
        {
            string opis;
            switch (PowodDemo)
            {
                case EPowodDemo.Licencjonowany:   opis = "Licencja aktywna."; break;
                case EPowodDemo.BrakKluczaLubNip: opis = "W profilu nie podano NIP-u licencji."; break;
                case EPowodDemo.BladPobrania:     opis = "Nie udało się pobrać danych licencji z serwera licencji."; break;
                case EPowodDemo.BlednyKlucz:      opis = "Klucz licencji podany w profilu nie pasuje do licencji."; break;
                case EPowodDemo.Zablokowana:      opis = "Licencja jest zablokowana."; break;
                case EPowodDemo.Wygasla:          opis = "Licencja wygasła."; break;
                case EPowodDemo.NiezgodnyNip:     opis = "Licencja jest wystawiona na inny NIP niż NIP podmiotu nexo."; break;
                default:                          opis = "Nie odnaleziono licencji programu dla NIP-u podanego w profilu."; break;
            }
            return string.IsNullOrEmpty(PowodDemoSzczegoly) ? opis : opis + " Szczegóły: " + PowodDemoSzczegoly + ".";
        }

        /// <summary>Licencja programu dla NIP-u (z kluczem <see cref="PodanyKlucz"/>).</summary>
        public static StatusLicencji SprawdzPodstawowa(string nip, int proby, int timeoutMs, bool rzucPrzyBledzie)
            => Sprawdz(SYMBOL_PROGRAMU, nip, PodanyKlucz, proby, timeoutMs, rzucPrzyBledzie);

        /// <summary>Licencja pakietu All Inclusive dla NIP-u.</summary>
        public static StatusLicencji SprawdzAllIn(string nip, int proby = 2, int timeoutMs = 3000, bool rzucPrzyBledzie = false)
            => Sprawdz(SYMBOL_ALL_INCLUSIVE, nip, PodanyKlucz, proby, timeoutMs, rzucPrzyBledzie);

        /// <summary>
        /// Pyta usługę licencji, ponawiając do <paramref name="proby"/> razy, gdy nie odpowiada.
        /// Brak odpowiedzi: <see cref="StatusLicencji.BladPobrania"/> (albo wyjątek, gdy <paramref name="rzucPrzyBledzie"/>).
        /// </summary>
        static StatusLicencji Sprawdz(string symbol, string nip, string klucz, int proby, int timeoutMs, bool rzucPrzyBledzie)
        {
            StatusLicencji status = new StatusLicencji();
            for (int proba = 1; ; proba++)
            {
                try
                {
                    status.WaznaDo = ApiZenrilor.SprawdzLicencje(symbol, (nip ?? "").Trim(), klucz ?? "", timeoutMs);
                    break;
                }
                catch (Exception) when (proba < proby) { }
                catch (Exception ex)
                {
                    if (rzucPrzyBledzie) throw;
                    status.BladPobrania = true;
                    status.BladPobraniaOpis = ex.Message;
                    return status;
                }
            }

            // Klucz jest częścią wyszukania — licencja znaleziona to licencja z pasującym kluczem.
            status.Znaleziona = status.KluczPasuje = status.WaznaDo.HasValue;
            status.Wygasla = status.Znaleziona && status.WaznaDo.Value.Date < DateTime.Today;
            status.Wazna = status.Znaleziona && !status.Wygasla;
            return status;
        }

        /// <summary>Czy NIP licencji i NIP podmiotu są tym samym numerem (porównywane same cyfry; pusty — niezgodny).</summary>
        public static bool NipZgodny(string nipLicencji, string nipPodmiotu)
        {
            string a = new string((nipLicencji ?? "").Where(char.IsDigit).ToArray());
            string b = new string((nipPodmiotu ?? "").Where(char.IsDigit).ToArray());
            return a.Length > 0 && a == b;
        }
    }
}
