using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.SqlClient;
using modul_nexo.Klasy;
using Dokumenty;
using ERPnexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Tryb wsadowy ("silnik" programu) uruchamiany bez interfejsu graficznego, przeznaczony do wywoływania
    /// z Harmonogramu zadań systemu Windows: wszystkie parametry potrzebne do wysyłki odczytywane są z profilu
    /// zapisanego w ustawieniach programu, bez wyświetlania okien do wyboru profilu, dokumentów czy wyników.
    ///
    /// Wywołania:
    ///   program.exe -profil "nazwa profilu" -akcja przypomnienia
    ///   program.exe -profil "nazwa profilu" -akcja monit1
    ///   program.exe -profil "nazwa profilu" -akcja monit2
    ///
    /// Kody wyjścia: 0 — wykonano, 1 — wykonano z błędami, 2 — błąd krytyczny (zadanie nie zostało wykonane),
    /// 3 — pominięto, ta akcja profilu już działa (blokada przebiegu).
    /// Przełączniki: nieznany przełącznik jest błędem krytycznym — literówka nie zmienia cichutko tego, co program pyta.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
    public class TrybWsadowy
    {
        /// <summary>Kody wyjścia trybu wsadowego (planer zadań widzi je jako "Ostatnie uruchomienie zakończone działaniem: …").</summary>
        public const int KOD_OK          = 0;
        public const int KOD_BLEDY_WYSYLKI = 1;
        public const int KOD_BLAD_KRYTYCZNY = 2;

        /// <summary>Uruchomienie pominięte — wsad dla tego profilu i tej samej akcji już działa (ochrona przed dublowaniem wiadomości).</summary>
        public const int KOD_JUZ_DZIALA  = 3;

        /// <summary>Dozwolone wartości przełącznika -akcja.</summary>
        public const string AKCJA_PRZYPOMNIENIA = "przypomnienia";
        public const string AKCJA_MONIT1        = "monit1";
        public const string AKCJA_MONIT2        = "monit2";

        /// <summary>Wszystkie znane przełączniki wiersza poleceń — nieznany blokuje start (literówka nie zmienia cichutko tego, co program pyta).</summary>
        public static readonly string[] ZnanePrzelaczniki = { "-profil", "-akcja" };

        private readonly Dictionary<string, string> _args;
        private readonly string _nazwaProfilu;
        private readonly string _akcja;
        private readonly PlikLog _plikLog;            // własny dziennik przebiegu (załączany do raportu)
        private readonly ILog _log;                   // plikLog + bufor (na raport)
        private readonly IPowiadomienia _powiadomienia;
        /// <summary>
        /// Wall-clock start is used for the report, and the stopwatch is used for stage and total
        /// durations.
        /// </summary>
        private readonly DateTime _start = DateTime.Now;
        private readonly Stopwatch _czas = Stopwatch.StartNew();
        private readonly BuforLog _bufor = new BuforLog();

        private Profil _profil;
        private ERPnexo.NexoHelper _nexo;

        /// <summary>
        /// Holds the code fixed by the first Zakoncz call. The initial critical value is what a
        /// caller receives if it reads this field before that first call has stored a code.
        /// </summary>
        private int _kodKoncowy = KOD_BLAD_KRYTYCZNY;
        private bool _pominietoJuzDziala;
        private BlokadaAkcji _blokada;
        private int _nrEtapu;
        /// <summary>
        /// Holds 0 or 1 and is set only through Interlocked.Exchange in Zakoncz, which makes the
        /// shutdown sequence run once.
        /// </summary>
        private int _zakonczono;

        /// <summary>Okres przechowywania logów przebiegu w katalogu Logi (starsze usuwane przy kolejnym uruchomieniu).</summary>
        private const int DNI_PRZECHOWYWANIA_LOGOW = 30;

        public TrybWsadowy(Dictionary<string, string> args)
        {
            // A null argument map becomes an empty case-insensitive one, so validation reports the
            // missing -profil instead of throwing.
            _args = args ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _nazwaProfilu = Wartosc("-profil").Trim();
            // The action is lower-cased here, so "Monit1" matches the constants and the log file
            // name.
            _akcja = Wartosc("-akcja").Trim().ToLowerInvariant();

            // Logi rozdzielane po profilu i akcji: każde uruchomienie dostaje własny plik (czas startu i ID procesu w nazwie).
            _plikLog = PlikLog.DoPliku(SciezkaLoguPrzebiegu(_nazwaProfilu, _akcja));
            _log = new ZlozonyLog(_plikLog, _bufor);
            _powiadomienia = new CichePowiadomienia(_log, true);   // wsad: zero okien
        }

        /// <summary>Uruchamia wsad i zwraca kod wyjścia.</summary>
        public async Task<int> UruchomAsync()
        {
            ZapiszNaglowek();
            // Cleanup runs after the header and writes only to the file log, so its messages never
            // reach the report body.
            UsunStareLogi();

            WynikWysylki wynik = null;
            Exception bladKrytyczny = null;
            int kod;
            try
            {
                Etap("parametry");
                SprawdzParametry();

                Etap("blokada profilu i akcji");
                // The lock is taken before the profile is loaded or the sphere is started, so an
                // overlapping run stops before it touches the ERP or SMTP.
                if (!ZajmijBlokadePrzebiegu())
                {
                    kod = KOD_JUZ_DZIALA;
                    // On a skipped run the profile is loaded only so the report has an SMTP
                    // account. The exit code is already fixed at 3.
                    SprobujWczytacProfilDoRaportu();
                }
                else
                {
                    wynik = await WykonajAkcjeAsync();
                    kod = KodZWyniku(wynik);
                }
            }
            catch (Exception ex)
            {
                bladKrytyczny = ex;
                kod = KOD_BLAD_KRYTYCZNY;

                _powiadomienia.Blad(ex.Message, "BŁĄD KRYTYCZNY");

                // Szczegóły techniczne tylko do pliku logu; powiadomienie dostaje krótki opis.
                if (ex is not BladKrytycznyWsadu || ex.InnerException != null)
                    _plikLog.Loguj("Szczegóły techniczne: " + ex, ERodzajInfo.Blad);
                ZapiszPlikBleduKrytycznego(ex);
            }
            finally
            {
                try { UstawieniaGlobalne.NexoHelper?.ZakonczSfere(); }
                catch { /* zamykanie nie może przesłonić wyniku trybu wsadowego */ }
            }

            // Kept outside the try block so that every path, including a critical error, logs the
            // end of the run, sends the report and releases the lock.
            return Zakoncz(kod, bladKrytyczny, wynik);
        }

        /// <summary>Wykonuje wybraną akcję wsadową (przypomnienia / monit1 / monit2) i zwraca wynik wysyłki.</summary>
        private async Task<WynikWysylki> WykonajAkcjeAsync()
        {
            // 1. Profil z ustawień programu — wszystkie parametry wysyłki z niego, bez interaktywnego wyboru.
            Etap("profil");
            WczytajUstawieniaIProfil();

            // 2. Licencja All Inclusive — bez niej wsad nie startuje wcale.
            Etap("licencja");
            SprawdzBramkeLicencji();

            // 3. Wersja nexo podmiotu — odczyt bezpośrednio z bazy przed uruchomieniem sfery.
            Etap("wersja nexo podmiotu");
            SprawdzWersjePodmiotu();

            // 4. Sfera Subiekta nexo PRO.
            Etap("Sfera i NIP podmiotu");
            UruchomSfereIZwalidujNip();

            // 5. Dokumenty.
            WysylkaSerwis serwis = new WysylkaSerwis(_nexo, _profil, _log) { PrzerwijGdyDemo = true, BlokadaWywolujacego = _blokada };
            Etap("pobieranie dokumentów");
            List<DokumentInfo> dokumenty = PobierzDokumenty(serwis);

            // 6. Wysyłka.
            ParametryWysylki parametry = ParametryDlaAkcji(serwis);
            Etap("wysyłka");
            if (dokumenty.Count == 0)
            {
                _log.Loguj("Brak dokumentów spełniających kryteria — nie ma czego wysyłać.", ERodzajInfo.Naglowek);
                // With nothing to send, the exit code comes from a fresh WynikWysylki.
                return new WynikWysylki();
            }

            // Wysyłka blokująca (SMTP bez asynchronii) w osobnym zadaniu.
            return await Task.Run(() => serwis.Wyslij(dokumenty, parametry, null, CancellationToken.None));
        }

        /// <summary>Wynik wysyłki zmieniony na kod wyjścia trybu wsadowego (planer zadań widzi "Ostatnie uruchomienie zakończone działaniem: …").</summary>
        private int KodZWyniku(WynikWysylki wynik)
        {
            // The checks run in order of precedence: already running, then demo detected just
            // before sending, then the SMTP watchdog, and only then the error counts. For example,
            // Bledy 0 and BledyZnacznika 2 give code 1.
            if (wynik.PominietoJuzDziala)
            {
                _pominietoJuzDziala = true;
                return KOD_JUZ_DZIALA;
            }
            if (wynik.PrzerwanoBrakLicencji)
            {
                // The licence passed the gate earlier, but the state re-checked just before
                // sending can still switch to demo. That case counts as critical because nothing
                // was sent.
                _log.Loguj("Nie wysłano nic — stan licencji sprawdzony tuż przed wysyłką wskazał tryb demo. " + UstawieniaGlobalne.OpisPowoduDemo(), ERodzajInfo.Blad);
                return KOD_BLAD_KRYTYCZNY;
            }
            // Wysyłka przerwana przez watchdog SMTP.
            if (wynik.PrzerwanoWatchdogSmtp) return KOD_BLAD_KRYTYCZNY;
            return wynik.Bledy > 0 || wynik.BledyZnacznika > 0 ? KOD_BLEDY_WYSYLKI : KOD_OK;
        }

        /// <summary>
        /// Jednokrotne, uporządkowane zamknięcie: log "zakończono", raport wysłany mailem (jeżeli zaznaczono)
        /// na adres administratora z profilu, blokada zwolniona. Przy ponownym wywołaniu zwraca kod ustalony za pierwszym razem.
        /// </summary>
        private int Zakoncz(int kod, Exception bladKrytyczny, WynikWysylki wynik)
        {
            // Both UruchomAsync and ZakonczPoNieobsluzonymWyjatku can reach this point, and the
            // flag lets only the first caller through. That caller is the only one that logs the
            // end of the run, sends the report and disposes the lock. A later call sends no second
            // report and returns the code stored here.
            if (Interlocked.Exchange(ref _zakonczono, 1) == 1) return _kodKoncowy;
            _kodKoncowy = kod;

            _log.Loguj($"Zakończono tryb wsadowy: kod wyjścia {kod} ({OpisKodu(kod)}), czas {_czas.Elapsed.TotalSeconds:0.0} s.",
                kod == KOD_OK ? ERodzajInfo.Naglowek : ERodzajInfo.Blad);

            WyslijRaport(kod, bladKrytyczny, wynik);
            _blokada?.Dispose();
            return kod;
        }

        /// <summary>Nieobsłużony wyjątek wewnątrz trybu wsadowego — najpierw zapis do logu programu, potem kontrolowane zakończenie.</summary>
        public int ZakonczPoNieobsluzonymWyjatku(Exception ex)
        {
            _plikLog.Loguj("Nieobsłużony wyjątek trybu wsadowego, szczegóły techniczne: " + ex, ERodzajInfo.Blad);
            _log.Loguj("Nieoczekiwany błąd: " + ex.Message, ERodzajInfo.Blad);
            try { UstawieniaGlobalne.NexoHelper?.ZakonczSfere(); } catch { /* zamykanie nie może przesłonić kodu awaryjnego */ }
            return Zakoncz(KOD_BLAD_KRYTYCZNY, ex, null);
        }

        /// <summary>Błąd zadania w tle — zapisywany tylko do pliku logu, bez wpływu na wynik przebiegu.</summary>
        public void ZalogujBladZadaniaWTle(Exception ex)
        {
            _plikLog.Loguj("Błąd zadania w tle (bez wpływu na wynik przebiegu): " + ex, ERodzajInfo.Ostrzezenie);
        }

        // ---------------------------------------------------------- parametry i akcje

        private void SprawdzParametry()
        {
            // Unknown switches are matched ignoring case against ZnanePrzelaczniki, the same list
            // used to mask values in the header.
            List<string> nieznane = _args.Keys.Where(k => !ZnanePrzelaczniki.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
            if (nieznane.Count > 0)
                throw new BladKrytycznyWsadu("Nieznany przełącznik: " + string.Join(", ", nieznane.Select(NazwaDoLogu)) +
                    ". Dostępne: -profil \"<nazwa profilu>\" -akcja przypomnienia|monit1|monit2.");

            if (string.IsNullOrWhiteSpace(_nazwaProfilu))
                throw new BladKrytycznyWsadu("Brak wymaganego parametru -profil \"<nazwa profilu>\".");

            // An empty action and a wrong one produce different messages, so a missing switch is
            // not shown as an unknown action.
            if (_akcja != AKCJA_PRZYPOMNIENIA && _akcja != AKCJA_MONIT1 && _akcja != AKCJA_MONIT2)
                throw new BladKrytycznyWsadu(string.IsNullOrWhiteSpace(_akcja)
                    ? "Brak wymaganego parametru -akcja. Dostępne: \"przypomnienia\", \"monit1\", \"monit2\"."
                    : $"Nieznana akcja wsadowa: \"{_akcja}\". Dostępne: \"{AKCJA_PRZYPOMNIENIA}\", \"{AKCJA_MONIT1}\", \"{AKCJA_MONIT2}\".");
        }

        /// <summary>
        /// Zakłada blokadę profilu i akcji (<see cref="modul_nexo.Serwis.BlokadaAkcji"/>). Błąd przy zakładaniu nie wstrzymuje przebiegu;
        /// <c>false</c>, gdy ta akcja profilu już działa.
        /// </summary>
        private bool ZajmijBlokadePrzebiegu()
        {
            // There are three outcomes. An exception lets the run continue with _blokada left
            // null. A null result means the same profile and action are already running. Any other
            // result is the lock this run owns.
            try
            {
                _blokada = BlokadaAkcji.Zajmij(_nazwaProfilu, _akcja);
            }
            catch (Exception ex)
            {
                _log.Loguj("Nie udało się założyć blokady przebiegu: " + ex.Message + ". Pracuję dalej; przed wysyłką program spróbuje założyć ją jeszcze raz.", ERodzajInfo.Ostrzezenie);
                return true;
            }

            if (_blokada != null) return true;

            // This marks the run as skipped, which sets the report title and the banner.
            _pominietoJuzDziala = true;
            _log.Loguj($"Pominięto uruchomienie — akcja \"{_akcja}\" dla profilu \"{_nazwaProfilu}\" już trwa " +
                "(żeby te same wiadomości nie poszły dwa razy). Jeśli to się powtarza, sprawdź, czy poprzedni przebieg nie zawiesił się i czy zadania w Harmonogramie nie nachodzą na siebie.", ERodzajInfo.Blad);
            return false;
        }

        /// <summary>
        /// Wczytuje profil do wysłania raportu z przebiegu, gdy nie wczytał go wcześniej żaden etap (przebieg pominięty, bo ta akcja już działa).
        /// Błąd do tego ograniczony: raport po prostu nie pójdzie (zapisane w pliku logu), ale wynik uruchomienia (kod wyjścia) został ustalony wcześniej.
        /// </summary>
        private void SprobujWczytacProfilDoRaportu()
        {
            try { WczytajUstawieniaIProfil(); }
            catch (Exception ex) { _plikLog.Loguj("Nie wczytano profilu do raportu: " + ex.Message, ERodzajInfo.Ostrzezenie); }
        }

        // ---------------------------------------------------------- profil

        /// <summary>
        /// Wczytuje ustawienia programu i szuka profilu po nazwie przekazanej przełącznikiem -profil.
        /// </summary>
        private void WczytajUstawieniaIProfil()
        {
            // IOException must be caught before Exception, because C# rejects a general catch
            // placed ahead of a more specific one. A locked settings file gets its own message
            // this way.
            try { UIManager.Wczytaj(); }
            catch (IOException ex)
            {
                throw new BladKrytycznyWsadu("Nie można odczytać profilu: plik ustawień jest zablokowany przez inny program albo niedostępny (" + ex.Message + "). Jeśli to się powtarza, sprawdź program antywirusowy, kopie zapasowe i synchronizację katalogu.", ex);
            }
            catch (Exception ex)
            {
                throw new BladKrytycznyWsadu("Nie udało się wczytać ustawień programu — plik konfiguracji może być uszkodzony. Uruchom program w trybie okienkowym i sprawdź ustawienia. Szczegóły: " + ex.Message, ex);
            }

            List<Profil> profile = UIManager.Ustawienia.Profile;
            // The name match ignores case, matching the case-insensitive profile ID in log and
            // error file names. If two profiles differ only in case, the first one in the list
            // wins.
            _profil = profile?.FirstOrDefault(x => string.Equals(x.NazwaProfilu, _nazwaProfilu, StringComparison.OrdinalIgnoreCase));

            if (_profil == null)
            {
                // A null profile list is treated as empty, so the hint about per-account
                // configuration is shown instead of a null dereference.
                List<string> dostepne = (profile ?? new List<Profil>()).Select(x => "\"" + x.NazwaProfilu + "\"").ToList();
                string podpowiedz = dostepne.Count > 0
                    ? "Dostępne profile: " + string.Join(", ", dostepne) + "."
                    : "Nie znaleziono ŻADNEGO profilu, więc najpewniej nie chodzi o pisownię nazwy: konfiguracja zapisywana jest osobno dla każdego konta Windows, a wsad działa teraz na koncie \"" + Environment.UserName + "\". Uruchom program w trybie okienkowym NA TYM koncie i skonfiguruj profil albo ustaw zadanie w Harmonogramie na konto, na którym profile już istnieją. (To samo konto jest potrzebne do odczytania haseł — są szyfrowane per konto.)";

                throw new BladKrytycznyWsadu("Nie znaleziono profilu \"" + _nazwaProfilu + "\". " + podpowiedz);
            }
            if (!_profil.Email_WlaczWysylke)
                throw new BladKrytycznyWsadu("W profilu \"" + _profil.NazwaProfilu + "\" wyłączona jest funkcja wysyłania e-maili (moduł Ustawienia → „Włącz funkcję wysyłania e-maili”). Wsad nie ma jak wysłać wiadomości.");

            _log.Loguj($"Wczytano profil \"{_profil.NazwaProfilu}\" (serwer: {_profil.SQL_Server}, podmiot: {_profil.SQL_Database}, operator: {_profil.ERP_Operator}).", ERodzajInfo.Zwykly);

            SprawdzDostepDoHasel();
        }

        /// <summary>
        /// Hasła w profilu są szyfrowane DLA KONTA, które je zapisało. Gdy wsad startuje na innym koncie, odszyfrowanie się
        /// nie powiedzie. Lepiej przerwać z jasną podpowiedzią —
        /// w Harmonogramie trzeba zaznaczyć "Uruchom niezależnie od tego, czy użytkownik jest zalogowany" i podać hasło konta.
        /// </summary>
        private void SprawdzDostepDoHasel()
        {
            List<string> nieodczytane = new List<string>();
            // The SQL password is checked only when SQL_Authentication is false. The operator and
            // SMTP passwords are always checked, and all unreadable ones are collected into a
            // single error.
            if (!_profil.SQL_Authentication && !SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.SQL_PassEnc)) nieodczytane.Add("hasło użytkownika SQL");
            if (!SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.ERP_OperatorPassEnc)) nieodczytane.Add("hasło operatora nexo");
            if (!SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.Email_PassEnc)) nieodczytane.Add("hasło konta SMTP");

            if (nieodczytane.Count == 0) return;

            throw new BladKrytycznyWsadu("Nie udało się odczytać haseł zapisanych w profilu (" + string.Join(", ", nieodczytane) +
                "). Hasła są szyfrowane na konto Windows, które je zapisało, a wsad działa teraz na koncie \"" + Environment.UserName +
                "\". Sprawdź w Harmonogramie Windows, czy zadanie jest uruchamiane na TYM SAMYM koncie, na którym skonfigurowano profil, i czy w zakładce „Ogólne” nie zaznaczono opcji „Nie przechowuj hasła…” — przy niej Windows startuje zadanie bez dostępu do haseł. Zalecane ustawienie: „Uruchom niezależnie od tego, czy użytkownik jest zalogowany” z podanym hasłem konta.");
        }

        // ---------------------------------------------------------- licencja

        /// <summary>
        /// Tryb wsadowy (Harmonogram Windows) przyjmuje tylko aktywną licencję All Inclusive;
        /// tryb demo i licencja programu nie wystarczają.
        /// </summary>
        private void SprawdzBramkeLicencji()
        {
            // Świeży stan licencji programu przed decyzją o trybie demo.
            StatusLicencji statusProgramu = WysylkaSerwis.OdswiezStanLicencji(_profil, null);

            // Demo mode stops the run even when All Inclusive would be valid. It is read after the
            // refresh above so the decision uses the fresh state.
            if (UstawieniaGlobalne.Demo)
                throw new BladKrytycznyWsadu("Tryb wsadowy wymaga aktywnej licencji — program działałby w trybie demo. " + UstawieniaGlobalne.OpisPowoduDemo());

            string nip = (_profil.Licencja_NIP ?? "").Trim();
            StatusLicencji statusAI = UstawieniaGlobalne.SprawdzAllIn(nip, 2, 3000, false);
            if (!statusAI.Wazna)
            {
                // Opis przyczyny zależnie od stanu licencji.
                string przyczyna;
                // A download failure is tested first, so a network or proxy problem is not
                // reported as a missing or expired licence.
                if (statusAI.BladPobrania)
                    przyczyna = "nie udało się pobrać danych licencji All Inclusive (problem z połączeniem, firewall/proxy lub serwer licencji chwilowo niedostępny) — jeżeli posiadasz aktywny pakiet, sprawdź status licencji w oknie programu" + (string.IsNullOrEmpty(statusAI.BladPobraniaOpis) ? "" : ". Szczegóły: " + statusAI.BladPobraniaOpis);
                else if (statusAI.Zablokowana)
                    przyczyna = "licencja All Inclusive jest zablokowana" + (string.IsNullOrEmpty(statusAI.Powod) ? "" : " — " + statusAI.Powod);
                else if (statusAI.Wygasla)
                    przyczyna = "licencja All Inclusive wygasła" + (statusAI.WaznaDo.HasValue ? " (ważna do " + statusAI.WaznaDo.Value.ToString("yyyy-MM-dd") + ")" : "");
                else
                    przyczyna = "nie odnaleziono licencji All Inclusive dla NIP " + nip + ". Szczegóły pakietu: " + UstawieniaGlobalne.LinkAllInclusive;

                throw new BladKrytycznyWsadu("Tryb wsadowy (uruchamianie z Harmonogramu Windows) wymaga aktywnej licencji All Inclusive — " + przyczyna + ".");
            }

            // Stan licencji programu do logu (informacyjnie — wystarcza samo A.I.).
            ZalogujLicencje("Licencja programu", statusProgramu);
            ZalogujLicencje("Licencja All Inclusive", statusAI);
        }

        private void ZalogujLicencje(string rodzaj, StatusLicencji s)
        {
            // A status taken from a cached copy or inside a transition period is logged as a
            // warning even though it is accepted.
            _log.Loguj($"{rodzaj}: {s.OpisTerminuIZrodla()}.",
                s.ZKopiiZamiastSerwera || s.WOkresiePrzejsciowym ? ERodzajInfo.Ostrzezenie : ERodzajInfo.Sukces);
        }

        // ---------------------------------------------------------- uruchomienie sfery i walidacja NIPu

        /// <summary>
        /// Sprawdza wersję nexo podmiotu przed uruchomieniem sfery: wersja poniżej minimalnej przerywa wsad z czytelnym komunikatem.
        /// Błąd odczytu nie blokuje (diagnostyka ma pomagać, nie zatrzymywać).
        /// </summary>
        private void SprawdzWersjePodmiotu()
        {
            // Odczyt bezpośrednio przez SQL, bez sfery.
            string wersja = PolaczenieNexo.WersjaPodmiotu(PolaczenieNexo.PolaczenieSql(_profil.SQL_Server, _profil.SQL_Authentication, _profil.SQL_User, _profil.SQL_Pass), _profil.SQL_Database);
            // A null version means the read failed. That is only a warning, and the sphere start
            // that follows will surface the real error.
            if (wersja == null)
            {
                _log.Loguj($"Nie udało się odczytać wersji nexo podmiotu „{_profil.SQL_Database}” (brak dostępu do bazy albo inna struktura bazy). Próbuję dalej; jeśli sfera nie wstanie, przyczyna będzie w kolejnym wpisie.", ERodzajInfo.Ostrzezenie);
            }
            else if (PolaczenieNexo.WersjaPonizejMinimalnej(wersja))
            {
                throw new BladKrytycznyWsadu($"Podmiot „{_profil.SQL_Database}” ma nexo w wersji {wersja}. " +
                    PolaczenieNexo.PowodWersjaPonizejMinimalnej + " Sfera nie została uruchomiona, nic nie wysłano.");
            }
            else _log.Loguj($"Wersja nexo podmiotu „{_profil.SQL_Database}”: {wersja} (wymagana od {PolaczenieNexo.MINIMALNY_ROK_NEXO}).", ERodzajInfo.Zwykly);

            ZalogujStanDostosowania(wersja);
        }

        private void ZalogujStanDostosowania(string wersjaPodmiotu)
        {
            if (!UIManager.Ustawienia.Dostosowano)
            {
                _log.Loguj("Program nie ma zapisanego dostosowania do wersji podmiotu. Jeśli pliki nexo skopiował ręcznie administrator, to w porządku. W przeciwnym razie sfera nie wstanie — uruchom program w trybie okienkowym i użyj przycisku „Dostosuj do tego podmiotu”.", ERodzajInfo.Ostrzezenie);
                return;
            }

            string dostosowaneDo = (UIManager.Ustawienia.Dostosowano_DoWersji ?? "").Trim();
            // With no saved target version, or no version read from the database, there is nothing
            // to compare.
            if (string.IsNullOrEmpty(dostosowaneDo)) return;
            if (wersjaPodmiotu == null) return;

            // This uses substring containment, not equality. For example, a saved "62" matches any
            // podmiot version string that contains "62". A mismatch only warns, because the files
            // may have been copied by hand.
            if (!wersjaPodmiotu.Contains(dostosowaneDo))
                _log.Loguj($"Program zapisano jako dostosowany do wersji nexo {dostosowaneDo}, a podmiot " +
                    $"„{_profil.SQL_Database}” ma wersję {wersjaPodmiotu}. Jeśli sfera nie wstanie, to najpewniej " +
                    "ta przyczyna (np. zaktualizowano Subiekta nexo PRO) — wtedy użyj „Dostosuj do tego podmiotu”. " +
                    "Próbuję dalej, bo pliki mógł skopiować ręcznie administrator.", ERodzajInfo.Ostrzezenie);
            else
                _log.Loguj($"Program dostosowany do wersji nexo {dostosowaneDo}, podmiot ma {wersjaPodmiotu}.", ERodzajInfo.Zwykly);
        }

        /// <summary>
        /// Uruchamia sferę Subiekta nexo PRO i porównuje NIP licencji z NIP podmiotu. Sfera musi wstać przed pobraniem dokumentów.
        /// </summary>
        private void UruchomSfereIZwalidujNip()
        {
            _log.Loguj("Uruchamianie sfery Subiekta nexo PRO (to może chwilę potrwać)...", ERodzajInfo.Zwykly);

            // Tylko dane wybranego profilu — nazwisko i hasło operatora idą z niego, nie z ostatnich ustawień profilu okienkowego.
            DanePolaczeniaZeStartu.Ustaw(_profil.SQL_Server, _profil.SQL_Database, _profil.ERP_Operator, _profil.ERP_OperatorPass,
                                         _profil.SQL_Authentication, _profil.SQL_User, _profil.SQL_Pass);

            // Any start failure is wrapped with its inner exception, so the handler in
            // UruchomAsync also writes the technical details to the log file.
            try { _nexo = PolaczenieNexo.Uruchom(); }
            catch (Exception ex) { throw new BladKrytycznyWsadu(ex.Message, ex); }

            _log.Loguj("Sfera uruchomiona, operator \"" + _profil.ERP_Operator + "\" zalogowany.", ERodzajInfo.Sukces);

            string nipLicencji = (_profil.Licencja_NIP ?? "").Trim();
            string nipPodmiotu = "";
            // If the NIP cannot be read it stays "", and the decision is left to NipZgodny. The
            // error message then shows "(nie odczytano)".
            try { nipPodmiotu = _nexo.Podmioty.Podmiot_PodajNIP() ?? ""; } catch { /* brak dostępu do bieżącego podmiotu */ }

            if (!UstawieniaGlobalne.NipZgodny(nipLicencji, nipPodmiotu))
                throw new BladKrytycznyWsadu("Niezgodność numerów NIP — uruchomienie zablokowane. Licencja przypisana jest do NIP: " + nipLicencji +
                                             ", a wybrany w profilu podmiot nexo ma NIP: " + (string.IsNullOrEmpty(nipPodmiotu) ? "(nie odczytano)" : nipPodmiotu) + ". Popraw profil tak, by podmiot zgadzał się z zakupioną licencją.");

            // The flag is set only after the NIP check has passed.
            UstawieniaGlobalne.NexoUruchomione = true;
            _log.Loguj("NIP podmiotu (" + nipPodmiotu + ") zgodny z NIP licencji.", ERodzajInfo.Zwykly);

            // Log uruchomienia do serwera licencyjnego
            LogSerwera.WyslijLogUruchomienia(nipLicencji, nipPodmiotu, _profil.SQL_Database);
        }

        // ---------------------------------------------------------- pobieranie i wysyłka

        private List<DokumentInfo> PobierzDokumenty(WysylkaSerwis serwis)
        {
            // SprawdzParametry has already limited _akcja to the three constants, so the default
            // branch cannot be reached from UruchomAsync. It exists because the method must return
            // or throw on every path.
            switch (_akcja)
            {
                case AKCJA_PRZYPOMNIENIA:
                    _log.Loguj($"Pobieranie dokumentów z terminem płatności za {_profil.Reminders_DaysBeforeDue} dni...", ERodzajInfo.Zwykly);
                    return serwis.PobierzPrzypomnienia(_profil.Reminders_DaysBeforeDue, _profil.Reminders_Zalegle, true);

                case AKCJA_MONIT1:
                    _log.Loguj($"Pobieranie dokumentów przeterminowanych o co najmniej {_profil.Monit1_DaysPastDue} dni (Monit 1)...", ERodzajInfo.Zwykly);
                    return serwis.PobierzMonity1(_profil.Monit1_DaysPastDue);

                case AKCJA_MONIT2:
                    _log.Loguj($"Pobieranie dokumentów do drugiego monitu (Monit 1 wysłany co najmniej {_profil.Monit2_DniOdMonitu1} dni temu, brak wpłaty)...", ERodzajInfo.Zwykly);
                    // The second dunning uses both thresholds: days past due from Monit 1 and days
                    // since Monit 1 was sent.
                    return serwis.PobierzMonity2(_profil.Monit1_DaysPastDue, _profil.Monit2_DniOdMonitu1);

                default:
                    throw new BladKrytycznyWsadu("Nieznana akcja wsadowa: \"" + _akcja + "\".");
            }
        }

        private ParametryWysylki ParametryDlaAkcji(WysylkaSerwis serwis)
        {
            switch (_akcja)
            {
                case AKCJA_PRZYPOMNIENIA: return serwis.ParametryPrzypomnien();
                case AKCJA_MONIT1:        return serwis.ParametryMonit1();
                case AKCJA_MONIT2:        return serwis.ParametryMonit2();
                default:                  throw new BladKrytycznyWsadu("Nieznana akcja wsadowa: \"" + _akcja + "\".");
            }
        }

        // ---------------------------------------------------------- raport mailowy i podsumowanie

        /// <summary>
        /// Wysyła log przebiegu mailem na adres administratora wskazany w profilu, gdy wysyłka raportu jest włączona w profilu.
        /// W trybie "tylko błędy" raport idzie tylko przy błędzie krytycznym lub błędach wysyłki.
        /// </summary>
        private void WyslijRaport(int kod, Exception bladKrytyczny, WynikWysylki wynik)
        {
            // This is null when the run failed before any profile was loaded and no usable active
            // profile exists.
            Profil profilDoKonta = ProfilDoRaportu();
            if (profilDoKonta == null)
            {
                _log.Loguj("Nie ma jak wysłać raportu — nie wczytano profilu z kontem SMTP.", ERodzajInfo.Ostrzezenie);
                return;
            }
            if (!profilDoKonta.Logi_WysylajRaport)
            {
                _log.Loguj("Wysyłka raportu z trybu wsadowego jest wyłączona w profilu — pomijam (log zapisany w pliku).", ERodzajInfo.Zwykly);
                return;
            }

            string adres = (profilDoKonta.Logi_AdresAdmina ?? "").Trim();
            if (string.IsNullOrWhiteSpace(adres))
            {
                _log.Loguj("Wysyłka raportu włączona, ale nie podano adresu administratora — pomijam.", ERodzajInfo.Ostrzezenie);
                return;
            }

            // An error counts if there was a critical exception, any error entry in the buffer, or
            // any failed or marker error in the send result.
            bool sąBłędy = bladKrytyczny != null || _bufor.BylyBledy || (wynik != null && (wynik.Bledy > 0 || wynik.BledyZnacznika > 0));
            if (profilDoKonta.Logi_Tryb == ETrybRaportu.TylkoBledy && !sąBłędy)
            {
                _log.Loguj("Bez błędów, a raport ustawiony na „tylko błędy” — nie wysyłam.", ERodzajInfo.Zwykly);
                return;
            }

            // Załącznik: cały dziennik przebiegu.
            // Kopia w katalogu tymczasowym: plik dziennika jest OTWARTY przez ten sam proces, więc nie da się go załączyć wprost.
            string kopiaLogu = null;
            try
            {
                // The title prefix follows a fixed precedence: skipped, then critical, then
                // errors, then OK.
                string tytul = (_pominietoJuzDziala ? "[POMINIĘTO] " : bladKrytyczny != null ? "[BŁĄD KRYTYCZNY] " : sąBłędy ? "[BŁĘDY] " : "[OK] ") +
                               $"Monitor płatności — {_akcja} — profil \"{_nazwaProfilu}\" (kod {kod})";
                // The copy is taken at this moment, so entries logged after it, such as the "sent"
                // line, appear only in the file and not in the attachment.
                kopiaLogu = KopiaLoguDoZalacznika();
                modul_nexo.Klasy.EmailHelper.WyslijWiadomoscZZalacznikiem(profilDoKonta, adres, tytul,
                    TrescRaportu(kod, bladKrytyczny, wynik, sąBłędy), kopiaLogu ?? _plikLog.SciezkaPliku);
                // Written only to the file, because the report body has already been built from
                // the buffer.
                _plikLog.Loguj("Wysłano raport z trybu wsadowego na adres: " + adres + ".", ERodzajInfo.Zwykly);
            }
            catch (Exception ex) { _plikLog.Loguj("Nie udało się wysłać raportu na adres " + adres + ": " + ex.Message, ERodzajInfo.Blad); }
            finally
            {
                // The temporary copy is removed whether sending succeeded or threw.
                if (kopiaLogu != null)
                {
                    try { File.Delete(kopiaLogu); }
                    catch (Exception ex) { _plikLog.Loguj("Nie usunięto kopii logu z katalogu tymczasowego: " + ex.Message, ERodzajInfo.Ostrzezenie); }
                }
            }
        }

        /// <summary>
        /// Kopia dziennika przebiegu w katalogu tymczasowym, pod tą samą nazwą pliku.
        /// <c>null</c> przy błędzie — wtedy załącznik idzie z oryginału.
        /// </summary>
        private string KopiaLoguDoZalacznika()
        {
            try
            {
                // The file name carries the process ID and start time, so runs in parallel do not
                // overwrite each other's copy. Overwrite only replaces a copy left by the same
                // run.
                string plik = Path.Combine(Path.GetTempPath(), Path.GetFileName(_plikLog.SciezkaPliku));
                File.Copy(_plikLog.SciezkaPliku, plik, overwrite: true);
                return plik;
            }
            catch (Exception ex)
            {
                _plikLog.Loguj("Nie udało się skopiować logu do załącznika (" + ex.Message + "), załączam oryginał.", ERodzajInfo.Ostrzezenie);
                return null;
            }
        }

        /// <summary>
        /// Profil, którym wychodzi raport: wczytany do wyszukania dokumentów, a gdy go nie wczytano,
        /// aktywny profil w ustawieniach — ale TYLKO gdy jest w nim włączona wysyłka raportów i podany adres administratora.
        /// </summary>
        private Profil ProfilDoRaportu()
        {
            // A loaded profile always wins, even when its report is disabled. WyslijRaport then
            // logs the skip.
            if (_profil != null) return _profil;

            try
            {
                // Ustawienia can be null if loading never ran. Any other failure falls through to
                // no report.
                Profil aktywny = UIManager.Ustawienia?.Aktywny;
                if (aktywny != null && aktywny.Logi_WysylajRaport && !string.IsNullOrWhiteSpace(aktywny.Logi_AdresAdmina))
                {
                    _log.Loguj($"Raport wysyłany kontem profilu aktywnego (\"{aktywny.NazwaProfilu}\"), bo profilu \"{_nazwaProfilu}\" nie udało się wczytać.", ERodzajInfo.Zwykly);
                    return aktywny;
                }
            }
            catch
            {
                // Brak ustawień = brak raportu; kod wyjścia ustalony wcześniej.
            }
            return null;
        }

        private string TrescRaportu(int kod, Exception bladKrytyczny, WynikWysylki wynik, bool bylyBledy)
        {
            // Every value goes through Esc and lands only in element text, never in an attribute
            // value, so escaping &, < and > is enough for it to display literally.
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
            html.Append(Wiersz("Wynik:", wynik != null ? wynik.ToString() : "operacja nie została wykonana"));
            html.Append(Wiersz("Kod wyjścia:", $"{kod} ({OpisKodu(kod)})"));
            html.Append("</table>");

            // The banner order matches the title precedence in WyslijRaport.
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
            // The body shows only entries written through _log. Entries written only to _plikLog,
            // such as stack traces, appear only in the attachment.
            html.Append(Esc(_bufor.Tekst()));
            html.Append("</pre>");
            html.Append("<p style=\"color:#888; font-size:11px; margin-top:16px;\">Wiadomość wygenerowana automatycznie przez Monitor płatności (ZENRILOR) ").Append(Esc("1.2.0")).Append(".</p>");
            html.Append("</div>");
            return html.ToString();
        }

        /// <summary>Zapis szczegółów błędu krytycznego do pliku w katalogu danych, żeby administrator zobaczył przyczynę także bez zaglądania do raportu.</summary>
        private void ZapiszPlikBleduKrytycznego(Exception ex)
        {
            try
            {
                // The name has no timestamp, so each critical error overwrites the previous file
                // for the same profile and action.
                string plik = Path.Combine(UstawieniaGlobalne.SciezkaDoDanych, "blad_krytyczny_" + IdentyfikatorProfilu(_nazwaProfilu) + "_" + CzescAkcji(_akcja) + ".log");
                File.WriteAllText(plik, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Profil: \"{_nazwaProfilu}\", akcja: \"{_akcja}\"{Environment.NewLine}" +
                                         ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace, Encoding.UTF8);
            }
            catch { /* brak możliwości zapisu nie może przesłonić oryginalnego wyniku programu */ }
        }

        // ---------------------------------------------------------- helpery

        private string Wartosc(string klucz) => _args.TryGetValue(klucz, out string v) ? v ?? "" : "";

        private static string Esc(string s) =>
            (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>Nazwa do nazwy pliku: bez znaków zabronionych w nazwach plików i bez spacji, przycięta do podanej długości.</summary>
        public static string BezpiecznaNazwa(string nazwa, int maksDlugosc = 200)
        {
            // Null, empty or whitespace input gives the fixed name "bez_profilu".
            if (string.IsNullOrWhiteSpace(nazwa)) return "bez_profilu";
            char[] zabronione = Path.GetInvalidFileNameChars();
            // Characters invalid in file names and spaces become underscores. For example, "Firma
            // A/B" becomes "Firma_A_B".
            string czysta = new string(nazwa.Trim().Select(c => zabronione.Contains(c) || c == ' ' ? '_' : c).ToArray());
            return czysta.Length <= maksDlugosc ? czysta : czysta.Substring(0, maksDlugosc);
        }

        /// <summary>
        /// Bezpieczny identyfikator profilu do nazw plików: czytelny fragment nazwy (do <paramref name="dlugoscCzytelna"/> znaków)
        /// plus skrót SHA-256 z pełnej nazwy, żeby profile różniące się dopiero w dalszej części nazwy dawały różne pliki.
        /// </summary>
        public static string IdentyfikatorProfilu(string nazwaProfilu, int dlugoscCzytelna = 40)
        {
            // The name is trimmed and lower-cased before hashing, so names that differ only in
            // case or padding share one ID.
            string pelna = (nazwaProfilu ?? "").Trim().ToLowerInvariant();
            using SHA256 sha = SHA256.Create();
            byte[] skrot = sha.ComputeHash(Encoding.UTF8.GetBytes(pelna));
            // The first 6 hash bytes give 12 hex characters with the dashes removed. With the
            // readable part capped at 40, the ID is at most 53 characters.
            string tag = BitConverter.ToString(skrot, 0, 6).Replace("-", "");
            return BezpiecznaNazwa(pelna, dlugoscCzytelna) + "_" + tag;
        }

        /// <summary>
        /// Plik logu zależny od profilu i akcji oraz od czasu startu i ID procesu — każde uruchomienie dostaje własny plik.
        /// </summary>
        public static string SciezkaLoguPrzebiegu(string nazwaProfilu, string akcja)
        {
            Process p = Process.GetCurrentProcess();
            // Process start time plus process ID gives each run its own log file.
            string nazwa = $"Batch_{IdentyfikatorProfilu(nazwaProfilu)}_{CzescAkcji(akcja)}_{p.StartTime:yyyy-MM-dd_HH-mm-ss}_{p.Id}.log";
            return Path.Combine(UstawieniaGlobalne.SciezkaLogow, nazwa);
        }

        private void ZapiszNaglowek()
        {
            var zestaw = UstawieniaGlobalne.Pobierz_DaneDodatku();
            _log.Loguj($"=== {zestaw.Nazwa} 1.2.0, tryb wsadowy ===", ERodzajInfo.Naglowek);

            // Nazwy przełączników z _args to tekst z obcego wywołania — wartości do logu tylko dla rozpoznanych.
            _log.Loguj("Parametry: " + string.Join(" ", _args.Select(a => ZnanePrzelaczniki.Contains(a.Key, StringComparer.OrdinalIgnoreCase)
                ? a.Key + " „" + a.Value + "”"
                : NazwaDoLogu(a.Key) + " (wartość pominięta)")), ERodzajInfo.Zwykly);

            int sesja = Process.GetCurrentProcess().SessionId;
            _log.Loguj($"Komputer {Environment.MachineName}, konto Windows {Environment.UserDomainName}\\{Environment.UserName}, sesja {sesja} " +
                       $"({(Environment.UserInteractive && sesja != 0 ? "interaktywna" : "bez pulpitu, np. zadanie Harmonogramu bez zalogowanego użytkownika")}), " +
                       $"proces {Environment.ProcessId}.", ERodzajInfo.Zwykly);
        }

        private void Etap(string nazwa)
        {
            // Pre-increment, so the first stage is numbered 1.
            _log.Loguj($"Etap {++_nrEtapu}: {nazwa} (od startu {_czas.Elapsed.TotalSeconds:0.0} s)", ERodzajInfo.Zwykly);
        }

        /// <summary>
        /// Usuwa logi trybu wsadowego starsze niż <see cref="DNI_PRZECHOWYWANIA_LOGOW"/> dni: aktualny format "Batch_*.log" (jeden profil i akcja w swoim przebiegu)
        /// oraz stare logi wspólne "wsad_*.txt". Błąd bez wpływu na wysyłkę.
        /// </summary>
        private void UsunStareLogi()
        {
            int usuniete = 0;
            try
            {
                // The cutoff uses LastWriteTime. A run's own log was just written, so it never
                // falls before the cutoff.
                DateTime granica = DateTime.Now.AddDays(-DNI_PRZECHOWYWANIA_LOGOW);
                DirectoryInfo katalog = new DirectoryInfo(UstawieniaGlobalne.SciezkaLogow);
                // GetFiles returns complete arrays, so deleting files inside the loop does not
                // disturb the enumeration.
                foreach (FileInfo plik in katalog.GetFiles("Batch_*.log").Concat(katalog.GetFiles("wsad_*.txt"))
                                                 .Where(p => p.LastWriteTime < granica))
                {
                    try { plik.Delete(); usuniete++; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _plikLog.Loguj("Nie usunięto starego logu " + plik.Name + ": " + ex.Message, ERodzajInfo.Zwykly); }
                }
            }
            catch (Exception ex)
            {
                _plikLog.Loguj("Nie udało się posprzątać starych logów: " + ex.Message, ERodzajInfo.Ostrzezenie);
            }

            // The count includes only files actually deleted.
            if (usuniete > 0) _plikLog.Loguj($"Usunięto {usuniete} logów wsadu starszych niż {DNI_PRZECHOWYWANIA_LOGOW} dni.", ERodzajInfo.Zwykly);
        }

        /// <summary>Opis kodu wyjścia trybu wsadowego (0 OK, 1 wykonano z błędami, 2 błąd krytyczny, 3 pominięto — ta akcja już działa).</summary>
        public static string OpisKodu(int kod)
        {
            switch (kod)
            {
                case KOD_OK:             return "wykonano";
                case KOD_BLEDY_WYSYLKI:  return "wykonano częściowo, część wiadomości z błędem";
                case KOD_BLAD_KRYTYCZNY: return "błąd krytyczny, zadanie nie zostało wykonane";
                case KOD_JUZ_DZIALA:     return "pominięto, ta akcja profilu już działa";
                default:                 return "nieznany kod";
            }
        }

        /// <summary>
        /// Nazwa przełącznika do logu i komunikatu — tylko gdy wygląda jak przełącznik (jeden lub dwa myślniki, litery, cyfry, podkreślenia, do 20 znaków),
        /// w przeciwnym razie zastępczy opis.
        /// </summary>
        private static string NazwaDoLogu(string przelacznik) =>
            Regex.IsMatch(przelacznik ?? "", @"^-{1,2}[\p{L}_][\p{L}\p{Nd}_]{0,19}$") ? przelacznik : "(nieczytelny przełącznik)";

        private static string CzescAkcji(string akcja) =>
            string.IsNullOrWhiteSpace(akcja) ? "bez_akcji" : BezpiecznaNazwa(akcja.Trim().ToLowerInvariant(), maksDlugosc: 20);
    }
}
