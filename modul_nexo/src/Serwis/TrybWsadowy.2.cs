/*
 * Runs one scheduled pass without a window for a named profile and action. It validates the
 * arguments and loads the settings and the profile, then checks that the passwords are readable.
 * After that it checks the per-profile-action lock and the licences, starts the nexo sphere and
 * compares the subject's NIP with the licence. Only then does it fetch the matching documents and
 * hand them to WysylkaSerwis. Every log line goes through a composite log that writes a
 * per-profile-action file and an in-memory buffer; the buffer becomes the HTML body of the final
 * report and the file becomes its attachment. Any exception from these steps becomes exit code 2
 * plus an error file, and the sphere is closed before the report is sent.
 */
using ApiNexoDodatki;
using Dokumenty;
using ERPnexo;
using modul_nexo.Klasy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Tryb wsadowy uruchamiania (do Harmonogramu Windows). Gdy aplikacja dostanie parametry
    /// <c>-profil "&lt;nazwa profilu&gt;" -akcja &lt;przypomnienia|monit1|monit2&gt;</c>, NIE pokazuje okna — uruchamia
    /// sferę nexo i wybraną akcję w tle, zapisuje log do pliku, wysyła raport i zwraca kod wyjścia.
    ///
    /// Bez aktywnej licencji ani licencji All Inclusive tryb wsadowy się nie uruchamia.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public class TrybWsadowy
    {
        /// <summary>Kod wyjścia: wszystko poszło dobrze.</summary>
        public const int KOD_OK = 0;
        /// <summary>Kod wyjścia: operacja zakończona, ale część wysyłek się nie udała (szczegóły w logu).</summary>
        public const int KOD_BLEDY_WYSYLKI = 1;
        /// <summary>Kod wyjścia: nie dało się uruchomić nexo ani wykonać wysyłki (błąd krytyczny).</summary>
        public const int KOD_BLAD_KRYTYCZNY = 2;
        /// <summary>Kod wyjścia: to samo polecenie już działało (zabezpieczenie przed podwójnym startem).</summary>
        public const int KOD_JUZ_DZIALA = 3;

        /// <summary>Wartości klucza <c>-akcja</c>.</summary>
        public const string AKCJA_PRZYPOMNIENIA = "przypomnienia";
        public const string AKCJA_MONIT1 = "monit1";
        public const string AKCJA_MONIT2 = "monit2";

        /// <summary>
        /// Lookups of "-profil" and "-akcja" follow whatever key comparer the caller's dictionary
        /// uses; only the fallback built for a null map is case-insensitive.
        /// </summary>
        private readonly Dictionary<string, string> _args;
        private readonly string _nazwaProfilu;
        private readonly string _akcja;
        /// <summary>
        /// Captured at construction, so the logged duration and the report's start time include
        /// argument parsing and log setup, not only the run itself.
        /// </summary>
        private readonly DateTime _start = DateTime.Now;
        /// <summary>
        /// Kept apart from _log so the report step can write to the file alone, after the buffer
        /// text has already been copied into the e-mail body.
        /// </summary>
        private readonly PlikLog _plikLog;
        /// <summary>
        /// Collects the run's log lines for the report body; its error flag also decides whether a
        /// report set to "only errors" is sent.
        /// </summary>
        private readonly BuforLog _bufor = new BuforLog();
        private readonly ILog _log;
        private readonly IPowiadomienia _powiadomienia;
        /// <summary>
        /// Stays null until WczytajUstawieniaIProfil finds the profile; the report code checks for
        /// that and falls back to the active profile.
        /// </summary>
        private Profil _profil;
        /// <summary>
        /// Set only by UruchomSfereIZwalidujNip; WysylkaSerwis is built from it afterwards, so that
        /// step must run first.
        /// </summary>
        private NexoHelper _nexo;

        /// <summary>Ustawiane, gdy uruchomienie zostało pominięte, bo to samo polecenie już działało.</summary>
        private bool _pominietoJuzDziala;

        /// <summary>
        /// Builds the logging chain at once, so even a run with missing or invalid arguments gets a
        /// log file and a report attempt.
        /// </summary>
        public TrybWsadowy(Dictionary<string, string> args)
        {
            // When args is null, every lookup returns "" and the missing-profile check in
            // WczytajUstawieniaIProfil stops the run.
            _args = args ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _nazwaProfilu = Wartosc("-profil").Trim();
            // Lower-casing makes "-akcja MONIT1" match AKCJA_MONIT1. The profile name keeps its
            // case and is matched case-insensitively later.
            _akcja = Wartosc("-akcja").Trim().ToLowerInvariant();

            // The file name is built from the trimmed raw arguments before they are validated.
            // Missing values give the fallback parts, e.g. "wsad_bez_profilu_<12 hex>_bez_akcji".
            _plikLog = new PlikLog(UstawieniaGlobalne.SciezkaLogow, PrefiksLogu(_nazwaProfilu, _akcja));
            _log = new ZlozonyLog(_plikLog, _bufor);
            // Error messages passed to this object are routed into _log, i.e. into the file and
            // the report buffer.
            _powiadomienia = new CichePowiadomienia(_log, true);
        }

        /// <summary>Pełne uruchomienie: wczytanie ustawień, uruchomienie sfery nexo, wysyłka, raport. Zwraca kod wyjścia procesu.</summary>
        public async Task<int> UruchomAsync()
        {
            // Exit codes are assigned as follows: 0 when all went well or there was nothing to
            // send, and 1 when sending finished with Bledy or BledyZnacznika above zero. Any
            // exception or an aborted send gives 2, and 3 means the profile action was already
            // running.
            ApiNexoDodatki.DaneProgramu info = UstawieniaGlobalne.Pobierz_DaneDodatku();
            _log.Loguj($"=== {info.Nazwa} 1.0.0 — tryb wsadowy ===", ERodzajInfo.Info);
            _log.Loguj($"Profil: „{_nazwaProfilu}”, akcja: „{_akcja}”.", ERodzajInfo.Szczegoly);

            Exception bladKrytyczny = null;
            WynikWysylki wynik = null;
            int kod;

            try
            {
                // Runs before the lock check, so a bad action or an unknown profile ends as code 2
                // before the lock is consulted, not as code 3.
                WczytajUstawieniaIProfil();

                // Blokada AKCJI profilu (NIE globalna) — to samo polecenie nie może pójść dwa razy.
                if (!CzyAkcjaProfiluWolna())
                {
                    _pominietoJuzDziala = true;
                    kod = KOD_JUZ_DZIALA;
                    _log.Loguj($"Pominięto uruchomienie — akcja \"{_akcja}\" dla profilu \"{_nazwaProfilu}\" już trwa " +
                               "(żeby te same wiadomości nie poszły dwa razy). Jeśli to się powtarza, sprawdź, " +
                               "czy poprzedni przebieg nie zawiesił się i czy zadania w Harmonogramie nie nachodzą na siebie.", ERodzajInfo.Blad);
                }
                else
                {
                    // The licence gate and the version log sit after the lock check and before the
                    // sphere start, so a locked or unlicensed run never pays for starting the
                    // sphere.
                    SprawdzBramkeLicencji();
                    ZalogujStanDostosowania();
                    UruchomSfereIZwalidujNip();

                    // The result's PrzerwanoBrakLicencji flag, checked below, is how a stop for
                    // demo mode inside the service comes back to this method.
                    WysylkaSerwis serwis = new WysylkaSerwis(_nexo, _profil, _log)
                    {
                        PrzerwijGdyDemo = true,
                    };

                    // Both calls switch on _akcja, which was already validated, so the documents
                    // and the send parameters always belong to the same action.
                    List<DokumentInfo> dokumenty = PobierzDokumenty(serwis);
                    ParametryWysylki parametry = ParametryDlaAkcji(serwis);

                    // With no documents Wyslij is never called. The empty WynikWysylki has all
                    // counts at zero and all flags false, so the run ends with KOD_OK.
                    if (dokumenty.Count == 0)
                    {
                        _log.Loguj("Brak dokumentów spełniających kryteria — nie ma czego wysyłać.", ERodzajInfo.Info);
                        wynik = new WynikWysylki();
                    }
                    else
                    {
                        // Task.Run moves the synchronous Wyslij off the calling thread. No
                        // progress callback is passed, and CancellationToken.None can never
                        // cancel.
                        wynik = await Task.Run(() => serwis.Wyslij(dokumenty, parametry, null, CancellationToken.None));
                    }

                    // The service can also report that the action was already running. It is then
                    // handled like the lock check above: code 3 and a "[POMINIĘTO]" report.
                    if (wynik.PominietoJuzDziala)
                    {
                        _pominietoJuzDziala = true;
                        kod = KOD_JUZ_DZIALA;
                    }
                    else if (wynik.PrzerwanoBrakLicencji)
                    {
                        kod = KOD_BLAD_KRYTYCZNY;
                        _log.Loguj("Nie wysłano nic — stan licencji sprawdzony tuż przed wysyłką wskazał tryb demo. " +
                                   UstawieniaGlobalne.OpisPowoduDemo(), ERodzajInfo.Blad);
                    }
                    else if (wynik.PrzerwanoWatchdogSmtp)
                    {
                        // No extra log line is written here; the flag reaches the report through
                        // WynikWysylki.ToString.
                        kod = KOD_BLAD_KRYTYCZNY;
                    }
                    else
                    {
                        // Example: Sukcesy 5, Bledy 0 and BledyZnacznika 1 give KOD_BLEDY_WYSYLKI,
                        // because a message sent without its marker in nexo counts as an error.
                        kod = (wynik.Bledy > 0 || wynik.BledyZnacznika > 0) ? KOD_BLEDY_WYSYLKI : KOD_OK;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from the steps lands here, whether a BladKrytycznyWsadu with a
                // prepared message or any other; its Message becomes the report's headline.
                bladKrytyczny = ex;
                kod = KOD_BLAD_KRYTYCZNY;
                _powiadomienia.Blad(ex.Message, "BŁĄD KRYTYCZNY");
                ZapiszPlikBleduKrytycznego(ex);
            }
            finally
            {
                // Closes the sphere through the global helper rather than _nexo and swallows any
                // error, so a failed shutdown cannot change the exit code or block the report.
                try { UstawieniaGlobalne.NexoHelper?.ZakonczSfere(); } catch { }
            }

            // The TimeSpan format prints hours, minutes and seconds, e.g. a 95-second run logs
            // "00:01:35".
            _log.Loguj($"Zakończono tryb wsadowy (kod wyjścia {kod}, czas {DateTime.Now - _start:hh\\:mm\\:ss}).", ERodzajInfo.Info);

            // Runs after the sphere was closed and after the final log line, so that line is in
            // both the buffer and the file. A failed report never changes kod.
            WyslijRaport(bladKrytyczny, wynik);
            return kod;
        }

        // ------------------------------------------------------------ kroki

        private void WczytajUstawieniaIProfil()
        {
            // The checks run in a fixed order and the first failure throws: name present, action
            // known, settings readable, profile found, e-mail sending enabled, passwords
            // decryptable.
            if (string.IsNullOrWhiteSpace(_nazwaProfilu))
            {
                throw new BladKrytycznyWsadu(
                    "Brak wymaganego parametru -profil \"<nazwa profilu>\".");
            }

            if (_akcja != AKCJA_PRZYPOMNIENIA && _akcja != AKCJA_MONIT1 && _akcja != AKCJA_MONIT2)
            {
                throw new BladKrytycznyWsadu(
                    string.IsNullOrWhiteSpace(_akcja)
                        ? $"Brak wymaganego parametru -akcja. Dostępne: \"{AKCJA_PRZYPOMNIENIA}\", \"{AKCJA_MONIT1}\", \"{AKCJA_MONIT2}\"."
                        : $"Nieznana akcja wsadowa: \"{_akcja}\". Dostępne: \"{AKCJA_PRZYPOMNIENIA}\", \"{AKCJA_MONIT1}\", \"{AKCJA_MONIT2}\".");
            }

            try
            {
                UIManager.Wczytaj();
            }
            catch (Exception ex)
            {
                throw new BladKrytycznyWsadu(
                    "Nie udało się wczytać ustawień programu — plik konfiguracji może być uszkodzony. " +
                    "Uruchom program w trybie okienkowym i sprawdź ustawienia. Szczegóły: " + ex.Message, ex);
            }

            // The lookup is case-insensitive, so "firma a" finds a profile named "Firma A". If two
            // names differ only in case, the first one in the list wins.
            _profil = UIManager.Ustawienia.Profile?.FirstOrDefault(x =>
                string.Equals(x.NazwaProfilu, _nazwaProfilu, StringComparison.OrdinalIgnoreCase));

            if (_profil == null)
            {
                // A null profile list is treated as empty, which selects the message about
                // per-account configuration instead of a list of names.
                List<string> dostepne = (UIManager.Ustawienia.Profile ?? new List<Profil>())
                    .Select(x => "\"" + x.NazwaProfilu + "\"")
                    .ToList();
                string pomoc = dostepne.Count > 0
                    ? "Dostępne profile: " + string.Join(", ", dostepne) + "."
                    : "Nie znaleziono ŻADNEGO profilu, więc najpewniej nie chodzi o pisownię nazwy: " +
                      "konfiguracja zapisywana jest osobno dla każdego konta Windows, a wsad działa teraz " +
                      "na koncie \"" + Environment.UserName + "\". Uruchom program w trybie okienkowym " +
                      "NA TYM koncie i skonfiguruj profil albo ustaw zadanie w Harmonogramie na konto, na " +
                      "którym profile już istnieją. (To samo konto jest potrzebne do odczytania haseł — są szyfrowane per konto.)";
                throw new BladKrytycznyWsadu($"Nie znaleziono profilu \"{_nazwaProfilu}\". "
                    + pomoc);
            }

            if (!_profil.Email_WlaczWysylke)
            {
                throw new BladKrytycznyWsadu(
                    $"W profilu \"{_profil.NazwaProfilu}\" wyłączona jest funkcja wysyłania e-maili " +
                    "(moduł Ustawienia → „Włącz funkcję wysyłania e-maili”). Wsad nie ma jak wysłać wiadomości.");
            }

            _log.Loguj($"Wczytano profil \"{_profil.NazwaProfilu}\" (serwer: {_profil.SQL_Server}, podmiot: {_profil.SQL_Database}, operator: {_profil.ERP_Operator}).", ERodzajInfo.Szczegoly);
            // Passwords are checked last, once the profile is known and its connection details are
            // already in the log.
            SprawdzDostepDoHasel();
        }

        /// <summary>
        /// Hasła zapisane w profilu są szyfrowane na konto Windows, które je zapisało. Gdy wsad działa
        /// na innym koncie i nie da się ich odszyfrować, zgłaszamy jasny komunikat zamiast późniejszego
        /// błędu połączenia.
        /// </summary>
        private void SprawdzDostepDoHasel()
        {
            // All unreadable passwords are collected first, so one exception names each of them.
            // The SQL password is checked only when SQL_Authentication is false.
            List<string> brakujace = new List<string>();
            if (!_profil.SQL_Authentication && !SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.SQL_PassEnc))
                brakujace.Add("hasło użytkownika SQL");
            if (!SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.ERP_OperatorPassEnc))
                brakujace.Add("hasło operatora nexo");
            if (!SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.Email_PassEnc))
                brakujace.Add("hasło konta SMTP");

            if (brakujace.Count == 0) return;

            throw new BladKrytycznyWsadu(
                "Nie udało się odczytać haseł zapisanych w profilu (" + string.Join(", ", brakujace) + "). " +
                "Hasła są szyfrowane na konto Windows, które je zapisało, a wsad działa teraz na koncie \"" +
                Environment.UserName + "\". Sprawdź w Harmonogramie Windows, czy zadanie jest uruchamiane " +
                "na TYM SAMYM koncie, na którym skonfigurowano profil, i czy w zakładce „Ogólne” nie zaznaczono " +
                "opcji „Nie przechowuj hasła…” — przy niej Windows startuje zadanie bez dostępu do haseł. " +
                "Zalecane ustawienie: „Uruchom niezależnie od tego, czy użytkownik jest zalogowany” z podanym hasłem konta.");
        }

        /// <summary>
        /// Bramka licencji — w trybie demo albo bez ważnej licencji All Inclusive tryb wsadowy
        /// się nie uruchamia.
        /// </summary>
        private void SprawdzBramkeLicencji()
        {
            // The state is refreshed before UstawieniaGlobalne.Demo is read, so the gate does not
            // rely on whatever value that global flag held before.
            WysylkaSerwis.OdswiezStanLicencji(_profil);

            if (UstawieniaGlobalne.Demo)
            {
                throw new BladKrytycznyWsadu(
                    "Tryb wsadowy wymaga aktywnej licencji — program działałby w trybie demo. " +
                    UstawieniaGlobalne.OpisPowoduDemo());
            }

            // A missing NIP becomes "", which is still passed to SprawdzAllIn; the outcome for it
            // is decided there.
            string nipProfilu = (_profil.Licencja_NIP ?? "").Trim();
            StatusLicencji stanAio = UstawieniaGlobalne.SprawdzAllIn(nipProfilu);
            if (!stanAio.Wazna)
            {
                string powod;
                // Reasons are picked in a fixed order: download failure, then blocked, then
                // expired, otherwise no licence found for this NIP. Only the first match is
                // reported.
                if (stanAio.BladPobrania)
                {
                    powod = "nie udało się pobrać danych licencji All Inclusive (problem z połączeniem, firewall/proxy lub serwer licencji chwilowo niedostępny) — " +
                            "jeżeli posiadasz aktywny pakiet, sprawdź status licencji w oknie programu" +
                            (string.IsNullOrEmpty(stanAio.BladPobraniaOpis) ? "" : ". Szczegóły: " + stanAio.BladPobraniaOpis);
                }
                else if (stanAio.Zablokowana)
                {
                    powod = "licencja All Inclusive jest zablokowana" + (string.IsNullOrEmpty(stanAio.Powod) ? "" : " — " + stanAio.Powod);
                }
                else if (stanAio.Wygasla)
                {
                    powod = "licencja All Inclusive wygasła" + (stanAio.WaznaDo.HasValue ? " (ważna do " + stanAio.WaznaDo.Value.ToString("yyyy-MM-dd") + ")" : "");
                }
                else
                {
                    powod = "nie odnaleziono licencji All Inclusive dla NIP " + nipProfilu +
                            ". Szczegóły pakietu: " + UstawieniaGlobalne.LinkAllInclusive;
                }

                throw new BladKrytycznyWsadu(
                    "Tryb wsadowy (uruchamianie z Harmonogramu Windows) wymaga aktywnej licencji All Inclusive — " +
                    powod + ".");
            }

            _log.Loguj("Licencja podstawowa oraz All Inclusive — aktywne.", ERodzajInfo.Sukces);
        }

        /// <summary>
        /// Loguje, czy program jest dostosowany do wersji podmiotu nexo. Nie przerywa uruchomienia.
        /// </summary>
        private void ZalogujStanDostosowania()
        {
            // This method contains no throw of its own, so a version mismatch only adds a warning
            // and the run goes on to the sphere start.
            if (!UIManager.Ustawienia.Dostosowano)
            {
                _log.Loguj(
                    "Program nie ma zapisanego dostosowania do wersji podmiotu. Jeśli pliki nexo skopiował ręcznie " +
                    "administrator, to w porządku. W przeciwnym razie sfera nie wstanie — uruchom program w trybie " +
                    "okienkowym i użyj przycisku „Dostosuj do tego podmiotu”.", ERodzajInfo.Ostrzezenie);
                return;
            }

            // An empty saved version leaves nothing to compare, so the method returns without a
            // log line.
            string zapisanaWersja = (UIManager.Ustawienia.Dostosowano_DoWersji ?? "").Trim();
            if (string.IsNullOrEmpty(zapisanaWersja))
                return;

            // Opens its own SQL connection from the profile data before the sphere exists. A null
            // result means the version could not be read.
            string wersjaPodmiotu = PolaczenieNexo.WersjaPodmiotu(
                PolaczenieNexo.PolaczenieSql(_profil.SQL_Server, _profil.SQL_Authentication,
                    _profil.SQL_User, _profil.SQL_Pass),
                _profil.SQL_Database);

            if (wersjaPodmiotu == null)
            {
                _log.Loguj("Nie udało się odczytać wersji podmiotu — pomijam porównanie z wersją dostosowania.",
                    ERodzajInfo.Ostrzezenie);
                return;
            }

            // This is a substring test, not equality: the saved version counts as matching
            // whenever it appears anywhere inside the subject's version string.
            if (!wersjaPodmiotu.Contains(zapisanaWersja))
            {
                _log.Loguj(
                    $"Program zapisano jako dostosowany do wersji nexo {zapisanaWersja}, a podmiot " +
                    $"„{_profil.SQL_Database}” ma wersję {wersjaPodmiotu}. Jeśli sfera nie wstanie, to najpewniej " +
                    "ta przyczyna (np. zaktualizowano Subiekta nexo PRO) — wtedy użyj „Dostosuj do tego podmiotu”. " +
                    "Próbuję dalej, bo pliki mógł skopiować ręcznie administrator.", ERodzajInfo.Ostrzezenie);
                return;
            }

            _log.Loguj($"Program dostosowany do wersji nexo {zapisanaWersja}, podmiot ma {wersjaPodmiotu}.",
                ERodzajInfo.Szczegoly);
        }

        /// <summary>
        /// Order matters: the connection data is stored, the sphere is started, the NIP is
        /// compared, and only then is the global NexoUruchomione flag set.
        /// </summary>
        private void UruchomSfereIZwalidujNip()
        {
            _log.Loguj("Uruchamianie sfery Subiekta nexo PRO (to może chwilę potrwać)...", ERodzajInfo.Szczegoly);

            // Dane połączenia (SQL + operator) pochodzą z profilu
            DanePolaczeniaZeStartu.Ustaw(
                _profil.SQL_Server, _profil.SQL_Database,
                _profil.ERP_Operator, _profil.ERP_OperatorPass,
                _profil.SQL_Authentication, _profil.SQL_User, _profil.SQL_Pass);
            // The connection data is handed over through DanePolaczeniaZeStartu just above,
            // because PolaczenieNexo.Uruchom is called without arguments. Any start failure is
            // rewrapped so its message becomes the report headline.
            try
            {
                _nexo = PolaczenieNexo.Uruchom();
            }
            catch (Exception ex)
            {
                throw new BladKrytycznyWsadu(ex.Message, ex);
            }

            _log.Loguj($"Sfera uruchomiona, operator \"{_profil.ERP_Operator}\" zalogowany.", ERodzajInfo.Sukces);

            string nipLicencji = (_profil.Licencja_NIP ?? "").Trim();
            string nipPodmiotu = "";
            // A failure to read the subject's NIP is swallowed and leaves "". NipZgodny then
            // decides, and the message shows "(nie odczytano)".
            try { nipPodmiotu = _nexo.Podmioty.Podmiot_PodajNIP() ?? ""; } catch { }

            if (!UstawieniaGlobalne.NipZgodny(nipLicencji, nipPodmiotu))
            {
                throw new BladKrytycznyWsadu(
                    "Niezgodność numerów NIP — uruchomienie zablokowane. " +
                    $"Licencja przypisana jest do NIP: {nipLicencji}, a wybrany w profilu podmiot nexo ma NIP: {(string.IsNullOrEmpty(nipPodmiotu) ? "(nie odczytano)" : nipPodmiotu)}. " +
                    "Popraw profil tak, by podmiot zgadzał się z zakupioną licencją.");
            }

            // Set only after the NIP matches, so a mismatched subject never counts as started.
            UstawieniaGlobalne.NexoUruchomione = true;
            _log.Loguj($"NIP podmiotu ({nipPodmiotu}) zgodny z NIP licencji.", ERodzajInfo.Szczegoly);
        }

        /// <summary>
        /// The check is keyed only on the raw profile name and the lower-cased action passed to
        /// BlokadaAkcji.
        /// </summary>
        private bool CzyAkcjaProfiluWolna()
        {
            return BlokadaAkcji.CzyWolna(_nazwaProfilu, _akcja);
        }

        /// <summary>Pobiera dokumenty dla akcji wsadowej wybranej parametrem <c>-akcja</c>.</summary>
        private List<DokumentInfo> PobierzDokumenty(WysylkaSerwis serwis)
        {
            // Each action reads its own day thresholds from the profile; monit2 needs both the
            // Monit 1 overdue days and the days since Monit 1 was sent.
            switch (_akcja)
            {
                case AKCJA_PRZYPOMNIENIA:
                    _log.Loguj($"Pobieranie dokumentów z terminem płatności za {_profil.Reminders_DaysBeforeDue} dni...", ERodzajInfo.Szczegoly);
                    return serwis.PobierzPrzypomnienia(_profil.Reminders_DaysBeforeDue, true);

                case AKCJA_MONIT1:
                    _log.Loguj($"Pobieranie dokumentów przeterminowanych o co najmniej {_profil.Monit1_DaysPastDue} dni (Monit 1)...", ERodzajInfo.Szczegoly);
                    return serwis.PobierzMonity1(_profil.Monit1_DaysPastDue);

                case AKCJA_MONIT2:
                    _log.Loguj($"Pobieranie dokumentów do drugiego monitu (Monit 1 wysłany co najmniej {_profil.Monit2_DniOdMonitu1} dni temu, brak wpłaty)...", ERodzajInfo.Szczegoly);
                    return serwis.PobierzMonity2(_profil.Monit1_DaysPastDue, _profil.Monit2_DniOdMonitu1);

                default:
                    // Not reached from UruchomAsync, because WczytajUstawieniaIProfil already
                    // rejects unknown actions.
                    throw new BladKrytycznyWsadu($"Nieznana akcja wsadowa: \"{_akcja}\".");
            }
        }

        /// <summary>Parametry wysyłki dla akcji wsadowej wybranej parametrem <c>-akcja</c>.</summary>
        private ParametryWysylki ParametryDlaAkcji(WysylkaSerwis serwis)
        {
            // Uses the same switch as PobierzDokumenty, so the fetched documents and the templates
            // always belong to the same action.
            switch (_akcja)
            {
                case AKCJA_PRZYPOMNIENIA: return serwis.ParametryPrzypomnien();
                case AKCJA_MONIT1: return serwis.ParametryMonit1();
                case AKCJA_MONIT2: return serwis.ParametryMonit2();
                default:
                    throw new BladKrytycznyWsadu($"Nieznana akcja wsadowa: \"{_akcja}\".");
            }
        }

        // ------------------------------------------------------------ raport

        /// <summary>
        /// Wysyła raport końcowy przez konto SMTP profilu (zgodnie z ustawieniami profilu).
        /// Załącznik to plik logu tego uruchomienia; w treści — skrót (uruchomienie, nazwa
        /// profilu, wynik, błędy) i pełny log wklejony do tekstu wiadomości.
        /// </summary>
        private void WyslijRaport(Exception bladKrytyczny, WynikWysylki wynik)
        {
            // Profil bywa niewczytany — wtedy raport idzie kontem aktywnego profilu programu (patrz ProfilDoRaportu).
            Profil profilDoRaportu = ProfilDoRaportu();
            // The report is skipped, with the reason logged, in four cases: no profile is
            // available, reports are off, no admin address is set, or the mode is "only errors"
            // and nothing failed.
            if (profilDoRaportu == null)
            {
                _log.Loguj("Nie ma jak wysłać raportu — nie wczytano profilu z kontem SMTP.", ERodzajInfo.Ostrzezenie);
                return;
            }

            if (!profilDoRaportu.Logi_WysylajRaport)
            {
                _log.Loguj("Wysyłka raportu z trybu wsadowego jest wyłączona w profilu — pomijam (log zapisany w pliku).", ERodzajInfo.Szczegoly);
                return;
            }

            string odbiorca = (profilDoRaportu.Logi_AdresAdmina ?? "").Trim();
            if (string.IsNullOrWhiteSpace(odbiorca))
            {
                _log.Loguj("Wysyłka raportu włączona, ale nie podano adresu administratora — pomijam.", ERodzajInfo.Ostrzezenie);
                return;
            }

            // Errors can come from three sources: a critical exception, the log buffer's own error
            // flag, or error counts in the send result. wynik is null when the run stopped before
            // sending.
            bool bylyBledy = bladKrytyczny != null || _bufor.BylyBledy ||
                             (wynik != null && (wynik.Bledy > 0 || wynik.BledyZnacznika > 0));

            // Tryb raportu: zawsze wszystko albo tylko jak były błędy
            if (profilDoRaportu.Logi_Tryb == ETrybRaportu.TylkoBledy && !bylyBledy)
            {
                _log.Loguj("Bez błędów, a raport ustawiony na „tylko błędy” — nie wysyłam.", ERodzajInfo.Szczegoly);
                return;
            }

            try
            {
                // The subject tag follows a priority order: skipped beats critical error, which
                // beats errors, else OK. A run stopped by the lock is therefore tagged
                // "[POMINIĘTO]".
                string temat = (_pominietoJuzDziala ? "[POMINIĘTO] "
                              : bladKrytyczny != null ? "[BŁĄD KRYTYCZNY] "
                              : bylyBledy ? "[BŁĘDY] " : "[OK] ") + $"Monitor płatności — {_akcja} — profil \"{_nazwaProfilu}\"";

                // The body is built before sending, so lines logged afterwards through _plikLog
                // reach only the file.
                string tresc = TrescRaportu(bladKrytyczny, wynik, bylyBledy);

                // Wysyłka kontem profilu, załącznik — log uruchomienia
                EmailHelper.WyslijWiadomoscZZalacznikiem(profilDoRaportu, odbiorca, temat, tresc, _plikLog.SciezkaPliku, false, false);
                // Written to the file only, so this confirmation is absent from the report body.
                _plikLog.Loguj($"Wysłano raport z trybu wsadowego na adres: {odbiorca}.", ERodzajInfo.Szczegoly);
            }
            catch (Exception ex)
            {
                _plikLog.Loguj($"Nie udało się wysłać raportu na adres {odbiorca}: {ex.Message}", ERodzajInfo.Blad);
                // Raport nie jest najistotniejszą rzeczą tego trybu — wsad NIE kończy się błędem
            }
        }

        /// <summary>
        /// Profil, którego konto SMTP posłuży do raportu: właściwy profil wsadu, a gdy
        /// jego nie wczytano — AKTYWNY profil programu, o ile ma włączone raporty
        /// i podany adres odbiorcy.
        /// </summary>
        private Profil ProfilDoRaportu()
        {
            // WyslijRaport re-checks the profile's own report flags. The fallback checks them here
            // first, so an active profile that would not send is never logged as the report
            // account.
            if (_profil != null) return _profil;
            try
            {
                // Ustawienia may be null or unreadable when loading the settings failed. Any
                // exception here simply means there is no report profile.
                Profil aktywny = UIManager.Ustawienia?.Aktywny;
                if (aktywny != null && aktywny.Logi_WysylajRaport && !string.IsNullOrWhiteSpace(aktywny.Logi_AdresAdmina))
                {
                    _log.Loguj($"Raport wysyłany kontem profilu aktywnego (\"{aktywny.NazwaProfilu}\"), bo profilu \"{_nazwaProfilu}\" nie udało się wczytać.", ERodzajInfo.Szczegoly);
                    return aktywny;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// All dynamic text passes through Esc before entering the HTML. Wiersz builds one
        /// label/value row of the summary table.
        /// </summary>
        private string TrescRaportu(Exception bladKrytyczny, WynikWysylki wynik, bool bylyBledy)
        {
            string Wiersz(string etykieta, string wartosc) =>
                $"<tr><td style=\"padding:2px 12px 2px 0; color:#666;\">{Esc(etykieta)}</td><td style=\"padding:2px 0;\"><b>{Esc(wartosc)}</b></td></tr>";

            StringBuilder html = new StringBuilder();

            html.Append("<div style=\"font-family:Segoe UI,Arial,sans-serif; font-size:14px; color:#333;\">");
            html.Append("<p style=\"font-size:16px; margin:0 0 12px 0;\"><b>Monitor płatności</b> — raport z uruchomienia w tle</p>");

            html.Append("<table style=\"border-collapse:collapse; font-size:13px;\">");
            html.Append(Wiersz("Profil:", _nazwaProfilu));
            html.Append(Wiersz("Akcja:", _akcja));
            html.Append(Wiersz("Podmiot nexo:", _profil?.SQL_Database ?? "(nie wczytano)"));
            html.Append(Wiersz("Uruchomiono:", _start.ToString("yyyy-MM-dd HH:mm:ss")));
            html.Append(Wiersz("Zakończono:", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            html.Append(Wiersz("Komputer:", Environment.MachineName));
            // WynikWysylki.ToString gives e.g. "Wysłano: 3, Pominięto: 1, Błędy: 0 (anulowano)". A
            // null result means the run ended before sending.
            html.Append(Wiersz("Wynik:", wynik != null ? wynik.ToString() : "operacja nie została wykonana"));
            html.Append("</table>");

            // Only one banner is shown, with the same priority as the subject tag: skipped, then
            // critical error, then errors.
            if (_pominietoJuzDziala)
            {
                html.Append("<div style=\"margin:16px 0; padding:12px; background:#fff5f5; border-left:4px solid #d30505;\">");
                html.Append("<b style=\"color:#d30505;\">Ten przebieg został POMINIĘTY — nic nie wysłano.</b><br>");
                html.Append("Wsad dla tego profilu już działał, więc kolejne uruchomienie zostało wstrzymane, aby te same wiadomości nie poszły dwa razy. Jeśli powtarza się to codziennie, sprawdź, czy poprzedni przebieg nie zawiesił się oraz czy zadania w Harmonogramie nie nachodzą na siebie.");
                html.Append("</div>");
            }
            else if (bladKrytyczny != null)
            {
                html.Append("<div style=\"margin:16px 0; padding:12px; background:#fff5f5; border-left:4px solid #d30505;\">");
                html.Append("<b style=\"color:#d30505;\">Zaplanowane zadanie NIE zostało wykonane.</b><br>");
                html.Append(Esc(bladKrytyczny.Message));
                html.Append("</div>");
            }
            else if (bylyBledy)
            {
                html.Append("<div style=\"margin:16px 0; padding:12px; background:#fffcf5; border-left:4px solid #f68a00;\">");
                html.Append("Operacja zakończona, ale wystąpiły błędy — szczegóły w logu poniżej.");
                html.Append("</div>");
            }

            html.Append("<p style=\"margin:16px 0 4px 0; color:#666;\">Log z tego uruchomienia (pełny log w załączniku):</p>");
            html.Append("<pre style=\"font-family:Consolas,monospace; font-size:12px; background:#f8f8f8; border:1px solid #eee; padding:10px; white-space:pre-wrap;\">");
            // The buffer holds every line logged through _log up to this point, including the
            // final summary line from UruchomAsync.
            html.Append(Esc(_bufor.Tekst()));
            html.Append("</pre>");
            html.Append($"<p style=\"color:#888; font-size:11px; margin-top:16px;\">Wiadomość wygenerowana automatycznie przez Monitor płatności (ZENRILOR) {Esc("1.0.0")}.</p>");

            html.Append("</div>");
            return html.ToString();
        }

        /// <summary>
        /// Writes one file per profile and action under the data folder, rewritten on each critical
        /// failure of that pair, e.g. "blad_krytyczny_firma_a_&lt;12 hex&gt;_monit1.log". Write
        /// errors are swallowed so the catch block in UruchomAsync cannot throw again.
        /// </summary>
        private void ZapiszPlikBleduKrytycznego(Exception ex)
        {
            try
            {
                string plik = Path.Combine(UstawieniaGlobalne.SciezkaDoDanych,
                                           "blad_krytyczny_" + IdentyfikatorProfilu(_nazwaProfilu, 40) + "_" + CzescAkcji(_akcja) + ".log");
                string tresc = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Profil: \"{_nazwaProfilu}\", akcja: \"{_akcja}\"{Environment.NewLine}" +
                               ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace;
                File.WriteAllText(plik, tresc, Encoding.UTF8);
            }
            catch { }
        }

        // ------------------------------------------------------------ pomocnicze

        private string Wartosc(string klucz)
        {
            // A missing key and a null value both give "", so the Trim calls in the constructor
            // never see null.
            return _args.TryGetValue(klucz, out string wartosc) ? (wartosc ?? "") : "";
        }

        /// <summary>
        /// Escapes only &amp;, &lt; and &gt;, with &amp; first so the entities added by the later
        /// replacements are not escaped twice. That is enough for text inside elements, which is
        /// the only place it is used.
        /// </summary>
        private static string Esc(string s) => (s ?? "")
            .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Nazwa bezpieczna do użycia w nazwie pliku: pierwsze <paramref name="maksDlugosc"/> znaków nazwy
        /// z zastąpionymi przez '_' znakami niedozwolonymi w nazwach plików (danymi przez
        /// <see cref="Path.GetInvalidFileNameChars"/>) oraz spacjami.
        /// </summary>
        public static string BezpiecznaNazwa(string nazwa, int maksDlugosc = 200)
        {
            // Example: "  Klient/Nowy A " is trimmed and becomes "Klient_Nowy_A". The cut to
            // maksDlugosc happens after the replacement, so the result never exceeds that length.
            if (string.IsNullOrWhiteSpace(nazwa)) return "bez_profilu";

            char[] zabronione = Path.GetInvalidFileNameChars();
            string czysta = new string(nazwa.Trim().Select(c =>
                zabronione.Contains(c) || c == ' ' ? '_' : c).ToArray());

            return czysta.Length > maksDlugosc ? czysta.Substring(0, maksDlugosc) : czysta;
        }

        /// <summary>
        /// Identyfikator profilu: do <paramref name="dlugoscCzytelna"/> znaków BezpiecznaNazwa nazwy
        /// w małych literach + "_" + 12 znaków skrótu SHA-256 tejże nazwy. Dzięki skrótowi nazwy
        /// różniące się tylko diakrytyką dostają różne identyfikatory.
        /// </summary>
        public static string IdentyfikatorProfilu(string nazwaProfilu, int dlugoscCzytelna = 40)
        {
            // Normalizacja wielkości liter — nazwy różniące się tylko wielkością liter dają ten sam identyfikator.
            string normalna = (nazwaProfilu ?? "").Trim().ToLowerInvariant();
            // The hash comes from the normalised name, not the sanitised one, so "a/b" and "a_b"
            // share a readable part but get different suffixes. BitConverter prints six bytes as
            // "XX-XX-..."; removing the dashes leaves 12 upper-case hex digits.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalna));
                return BezpiecznaNazwa(normalna, dlugoscCzytelna) + "_" + BitConverter.ToString(hash, 0, 6).Replace("-", "");
            }
        }

        /// <summary>
        /// Prefiks nazwy pliku logu trybu wsadowego — osobny dla każdego profilu i akcji,
        /// patrz <see cref="IdentyfikatorProfilu"/>.
        /// </summary>
        public static string PrefiksLogu(string nazwaProfilu, string akcja)
        {
            // Example: profile "Firma A" with action "monit1" gives "wsad_firma_a_<12
            // hex>_monit1"; the same parts also name the critical error file.
            return "wsad_" + IdentyfikatorProfilu(nazwaProfilu, 40) + "_" + CzescAkcji(akcja);
        }

        /// <summary>Bezpieczna nazwa akcji do prefiksu pliku logu — <see cref="BezpiecznaNazwa"/> w małych literach.</summary>
        private static string CzescAkcji(string akcja)
        {
            // A blank action gives "bez_akcji". Otherwise the result is at most 20 characters of
            // the sanitised, lower-cased action.
            return string.IsNullOrWhiteSpace(akcja)
                ? "bez_akcji"
                : BezpiecznaNazwa(akcja.Trim().ToLowerInvariant(), 20);
        }
    }

    /// <summary>
    /// Parametry jednej wysyłki, podawane do <see cref="WysylkaSerwis.Wyslij"/>.
    /// </summary>
    public class ParametryWysylki
    {
        /// <summary>Szablon tematu wiadomości.</summary>
        public string SzablonTemat { get; set; }
        /// <summary>Szablon treści wiadomości.</summary>
        public string SzablonTresc { get; set; }
        public IEnumerable<string> Wyjatki { get; set; }
        public string KatalogPdf { get; set; }
        /// <summary>Delegat wybierający pole ADV z dokumentu.</summary>
        public Func<DokumentInfo, string> WybierzPoleAdv { get; set; }
        /// <summary>Nazwa akcji w logu i komunikatach.</summary>
        public string NazwaAkcji { get; set; } = "wiadomość";
        /// <summary>Klucz akcji (domyślnie pusty).</summary>
        public string KluczAkcji { get; set; } = "";
    }

    /// <summary>
    /// Returned by WysylkaSerwis.Wyslij, or created empty when there is nothing to send.
    /// UruchomAsync maps its flags and counts to the exit code, and the report shows its ToString.
    /// </summary>
    public class WynikWysylki
    {
        public int Sukcesy { get; set; }
        public int Pominiete { get; set; }
        public int Bledy { get; set; }
        public bool Anulowano { get; set; }
        /// <summary>Ile wiadomości wysłano bez zapisania znacznika w nexo.</summary>
        public int BledyZnacznika { get; set; }
        /// <summary>Wysyłka przerwana — stan licencji sprawdzony tuż przed wysyłką wskazał tryb demo.</summary>
        public bool PrzerwanoBrakLicencji { get; set; }
        /// <summary>Wysyłka przerwana — serwer SMTP nie odpowiadał.</summary>
        public bool PrzerwanoWatchdogSmtp { get; set; }
        /// <summary>Ta akcja profilu już trwała — przebieg pominięto.</summary>
        public bool PominietoJuzDziala { get; set; }

        /// <summary>
        /// The three counts always appear, and each optional part is appended only when set, in a
        /// fixed order, e.g. "Wysłano: 0, Pominięto: 0, Błędy: 2, bez znacznika w nexo: 1".
        /// </summary>
        public override string ToString() =>
            $"Wysłano: {Sukcesy}, Pominięto: {Pominiete}, Błędy: {Bledy}" +
            (BledyZnacznika > 0 ? $", bez znacznika w nexo: {BledyZnacznika}" : "") +
            (Anulowano ? " (anulowano)" : "") +
            (PrzerwanoBrakLicencji ? " (przerwano — brak licencji)" : "") +
            (PrzerwanoWatchdogSmtp ? " (przerwano — serwer SMTP nie odpowiada)" : "") +
            (PominietoJuzDziala ? " (pominięto — ta akcja profilu już trwa)" : "");
    }
}
