using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using ApiNexoDodatki2;
using Dokumenty;
using ERPnexo;
using modul_nexo.Klasy;
using modul_nexo.Serwis;

namespace modul_nexo.Serwis
{
    /// <summary>Parametry wysyłki jednego rodzaju wiadomości (przypomnienie albo monit).</summary>
    public class ParametryWysylki
    {
        /// <summary>
        /// The subject and body templates may hold &lt;&lt;...&gt;&gt; markers, which
        /// PodstawZnaczniki fills per document. An empty or null template produces an empty string.
        /// </summary>
        public string SzablonTemat { get; set; }
        public string SzablonTresc { get; set; }
        /// <summary>
        /// E-mail addresses to skip. They are compared after trimming and lower-casing, so letter
        /// case and surrounding spaces do not matter.
        /// </summary>
        public IEnumerable<string> Wyjatki { get; set; }
        public string KatalogPdf { get; set; }
        /// <summary>Funkcja wybierająca POLE WŁASNE ADV dla dokumentu.</summary>
        public System.Func<DokumentInfo, string> WybierzPoleAdv { get; set; }
        /// <summary>Nazwa akcji widoczna w komunikatach (np. "przypomnienie", "wezwanie (monit 1)").</summary>
        public string NazwaAkcji { get; set; } = "wiadomość";
        /// <summary>
        /// Klucz akcji (np. "przypomnienia" albo "monit1"/"monit2") — używany do blokady,
        /// żeby ta sama akcja profilu nie ruszyła dwa razy naraz. Może być pusty (wtedy bez blokady i z ostrzeżeniem).
        /// </summary>
        public string KluczAkcji { get; set; } = "";

        // Znaczniki <<...>> są podstawiane w metodzie PodstawZnaczniki().
    }

    /// <summary>Wynik wysyłki jednego rodzaju (statystyki do logu / powiadomienia).</summary>
    public class WynikWysylki
    {
        /// <summary>
        /// A document whose e-mail went out but whose nexo marker failed counts here and also in
        /// BledyZnacznika.
        /// </summary>
        public int Sukcesy { get; set; }
        /// <summary>
        /// Counts documents skipped for no address, an address on the exception list or a demo
        /// limit. None of these are marked in nexo.
        /// </summary>
        public int Pominiete { get; set; }
        public int Bledy { get; set; }
        public bool Anulowano { get; set; }
        /// <summary>Ile wiadomości już wyszło, ale znacznika wysyłki nie udało się zapisać w nexo.</summary>
        public int BledyZnacznika { get; set; }
        /// <summary>Wysyłka przerwana od razu: stan licencji wskazuje tryb demo.</summary>
        public bool PrzerwanoBrakLicencji { get; set; }

        /// <summary>Wysyłka przerwana przez watchdog SMTP — serwer pocztowy nie odpowiada.</summary>
        public bool PrzerwanoWatchdogSmtp { get; set; }

        /// <summary>Akcja nie ruszyła, bo ta sama akcja tego profilu już trwa (inne okno albo zadanie z Harmonogramu).</summary>
        public bool PominietoJuzDziala { get; set; }

        /// <summary>
        /// Only non-zero or set flags are appended. A plain run reads just "Wysłano: x, Pominięto:
        /// y, Błędy: z".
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

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Logika wysyłki przypomnień i monitów: pobranie listy dokumentów, generowanie PDF, wysyłka e-mail,
    /// oznaczenie wysyłki w nexo, z raportowaniem postępu.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public class WysylkaSerwis
    {
        private readonly NexoHelper _nexo;
        private readonly Profil _profil;
        private readonly ILog _log;

        /// <summary>
        /// Ile wiadomości PODRZĄD może zakończyć się timeoutem SMTP (brak odpowiedzi serwera),
        /// zanim wysyłka zostanie przerwana (watchdog).
        /// </summary>
        public const int LIMIT_TIMEOUTOW_SMTP = 10;

        /// <summary>
        /// Gdy true i stan licencji wskazuje na tryb demo — wysyłka jest PRZERYWANA bez wysyłania.
        /// </summary>
        public bool PrzerwijGdyDemo { get; set; }

        /// <summary>
        /// Blokada założona przez wywołującego. Gdy dotyczy tej samej akcji tego profilu, wysyłka jej używa
        /// zamiast zakładać nową (bez samoblokady).
        /// </summary>
        public BlokadaAkcji BlokadaWywolujacego { get; set; }

        /// <summary>
        /// A null log becomes a no-op logger, so the rest of the class never checks _log for null.
        /// The nexo document layer's OnLog is assigned here, which replaces any handler that was
        /// set before.
        /// </summary>
        public WysylkaSerwis(NexoHelper nexo, Profil profil, ILog log)
        {
            _nexo = nexo;
            _profil = profil;
            _log = log ?? new AkcjaLog((s, r) => { });
            // log z warstwy dokumentów → do naszego logu
            if (_nexo?.Dokumenty != null)
                _nexo.Dokumenty.OnLog = w => _log.Loguj(w?.Wiadomosc ?? "", w?.RodzajInfo ?? ERodzajInfo.Zwykly);
        }

        /// <summary>Parametry wysyłki przypomnienia o płatności.</summary>
        public ParametryWysylki ParametryPrzypomnien() => new ParametryWysylki
        {
            SzablonTemat = _profil.Reminders_Subject,
            SzablonTresc = _profil.Reminders_Body,
            Wyjatki = _profil.Reminders_Exceptions,
            KatalogPdf = _profil.Email_KatalogPdfMonity,
            NazwaAkcji = "przypomnienie",
            KluczAkcji = TrybWsadowy.AKCJA_PRZYPOMNIENIA,
            WybierzPoleAdv = d => DokHelper.NazwaPolaAdvPrzypomnien1
        };

        /// <summary>Parametry wysyłki monitu 1.</summary>
        public ParametryWysylki ParametryMonit1() => new ParametryWysylki
        {
            SzablonTemat = _profil.Monit1_Subject,
            SzablonTresc = _profil.Monit1_Body,
            Wyjatki = _profil.Monit1_Exceptions,
            KatalogPdf = _profil.Email_KatalogPdfMonity,
            NazwaAkcji = "wezwanie (monit 1)",
            KluczAkcji = TrybWsadowy.AKCJA_MONIT1,
            WybierzPoleAdv = d => DokHelper.NazwaPolaAdvMonit1
        };

        /// <summary>Parametry wysyłki monitu 2.</summary>
        public ParametryWysylki ParametryMonit2() => new ParametryWysylki
        {
            SzablonTemat = _profil.Monit2_Subject,
            SzablonTresc = _profil.Monit2_Body,
            Wyjatki = _profil.Monit2_Exceptions,
            KatalogPdf = _profil.Email_KatalogPdfMonity,
            NazwaAkcji = "wezwanie (monit 2)",
            KluczAkcji = TrybWsadowy.AKCJA_MONIT2,
            WybierzPoleAdv = d => DokHelper.NazwaPolaAdvMonit2
        };

        /// <summary>
        /// Podpina raportowanie postępu POBIERANIA z nexo do podanego IProgress.
        /// Zwraca dispose-able do odpięcia. <paramref name="prefiksEtapu"/> jest doklejany do etykiety postępu
        /// (np. "Dzień 2 z 3"), gdy pobranie obejmuje kilka dni terminu.
        /// </summary>
        private System.IDisposable PodepnijPostepPobierania(System.IProgress<Postep> postep, string prefiksEtapu)
        {
            // Without a document layer there is nothing to hook. The empty disposable keeps the
            // caller's using block the same.
            if (_nexo?.Dokumenty == null)
                return new PustySprzatacz();
            // This is an assignment, not +=, so it replaces any progress handler already attached
            // to the shared document layer.
            _nexo.Dokumenty.OnPostepPracZOpisem = (idx, suma, opis) =>
            {
                var e = string.IsNullOrEmpty(prefiksEtapu) ? opis : prefiksEtapu + " — " + opis;
                // The item idx is still being fetched, so only idx - 1 items count as finished.
                // For example, idx 4 of 10 reports 3 done.
                postep?.Report(new Postep { Aktualny = idx, Zakonczone = idx > 0 ? idx - 1 : 0, Suma = suma, Etap = e });
            };
            return new AkcjaSprzatacz(() =>
            {
                // Detaching on dispose stops later callbacks from reporting into a progress object
                // that belongs to a finished stage.
                try { _nexo.Dokumenty.OnPostepPracZOpisem = null; } catch { }
            });
        }

        /// <summary>
        /// Pobiera dokumenty do przypomnienia z terminem płatności za <paramref name="dniPrzedTerminem"/> dni;
        /// opcjonalnie także zaległe, a w piątek (tryb piątkowy) także dla dwóch kolejnych dni.
        /// </summary>
        public List<DokumentInfo> PobierzPrzypomnienia(int dniPrzedTerminem, bool zalegle, bool trybPiatkowy = true,
                                                       IProgress<Postep> postep = null,
                                                       System.Threading.CancellationToken ct = default)
        {
            // Tryb piątkowy — czy dziś jest piątek (gdy tryb wyłączony, zawsze false).
            // Piątek ⇒ weekend: wybrany dzień oraz dwa kolejne.
            bool piatek = trybPiatkowy && DateTime.Now.DayOfWeek == DayOfWeek.Friday;
            // Example: dniPrzedTerminem 3, zalegle true, Friday. This yields days 1..5, each
            // queried on its own.
            var dni = DniPrzypomnien(dniPrzedTerminem, zalegle, piatek);
            if (piatek)
                _log.Loguj("Dziś piątek — tryb weekendowy (pobieranie dla wybranego dnia oraz dwóch kolejnych).", ERodzajInfo.Zwykly);

            // Przedział zaczyna się wcześniej niż wybrany dzień — pobierane są też zaległe.
            if (dni[0] < dniPrzedTerminem)
                _log.Loguj($"Także zaległe: termin płatności za {dni[0]}-{dniPrzedTerminem - 1} dni, bez wysłanego przypomnienia.", ERodzajInfo.Zwykly);

            // Każdy dzień to osobne zapytanie do nexo; dla dni zaległych pomijane są faktury wystawione
            // po dniu, w którym przypomnienie powinno było wyjść.
            var lacznie = new List<DokumentInfo>();
            for (int k = 0; k < dni.Count; k++)
            {
                // Cancellation is checked between day queries and is also passed into each query.
                ct.ThrowIfCancellationRequested();
                var etapDnia = dni.Count > 1 ? $"Dzień {k + 1} z {dni.Count}" : null;
                using (PodepnijPostepPobierania(postep, etapDnia))
                {
                    var czesc = _nexo.Dokumenty.DokumentySprzedazyZTerminemPlatnosciZa(dni[k], ct);
                    if (czesc != null)
                        lacznie.AddRange(dni[k] < dniPrzedTerminem ? ZaleglePoWystawieniu(czesc, dni[k], dniPrzedTerminem) : czesc);
                }
            }
            // Duplicates can only arise when several days are queried. For instance, an instalment
            // due on two of the examined days returns the same document twice.
            if (dni.Count > 1)
            {
                var przed = lacznie.Count;
                // Keeps the first occurrence per Id, which is the one from the earliest day in the
                // list.
                lacznie = lacznie.GroupBy(d => d.Id).Select(g => g.First()).ToList();
                if (lacznie.Count < przed)
                    _log.Loguj($"{(piatek && !zalegle ? "Tryb weekendowy: scalono" : "Scalono")} {przed - lacznie.Count} powtórzeń tego samego " +
                               "dokumentu (rata z terminem w więcej niż jednym z badanych dni).", ERodzajInfo.Zwykly);
            }
            return lacznie;
        }

        /// <summary>
        /// Pomija zaległe dokumenty wystawione po dniu, w którym przypomnienie powinno było wyjść.
        /// Faktury wystawione do tego dnia zostają.
        /// </summary>
        private List<DokumentInfo> ZaleglePoWystawieniu(List<DokumentInfo> czesc, int dzien, int dniPrzedTerminem)
        {
            // Example: dzien 1, dniPrzedTerminem 3. The reminder was due 2 days ago, so only
            // invoices issued on or before today minus 2 stay.
            var czasPrzypomnienia = DateTime.Now.Date.AddDays(dzien - dniPrzedTerminem);
            var zostawione = czesc.Where(d => d.DataWystawienia.Date <= czasPrzypomnienia).ToList();
            if (zostawione.Count < czesc.Count)
                _log.Loguj($"Zaległe z terminem za {dzien} dni: pominięte faktury wystawione po {czasPrzypomnienia:dd.MM.yyyy}, " +
                           $"czyli po dniu, w którym przypomnienie powinno było wyjść (liczba: {czesc.Count - zostawione.Count}).", ERodzajInfo.Zwykly);
            return zostawione;
        }

        /// <summary>
        /// Dni terminu płatności, dla których pobiera się przypomnienia: od 1 (gdy zaległe) albo od wybranego dnia,
        /// do wybranego dnia (w piątek — do wybranego dnia + 2).
        /// </summary>
        internal static List<int> DniPrzypomnien(int dniPrzedTerminem, bool zalegle, bool piatek)
        {
            // With overdue included, the range starts at 1, or lower when the chosen day is
            // already below 1. Example: 3 gives start 1, and 0 gives start 0.
            int zakres = zalegle ? System.Math.Min(1, dniPrzedTerminem) : dniPrzedTerminem;
            int wysoki = piatek ? dniPrzedTerminem + 2 : dniPrzedTerminem;
            // Range(start, count) includes both ends. Example: start 1, high 5 gives [1, 2, 3, 4,
            // 5].
            return Enumerable.Range(zakres, wysoki - zakres + 1).ToList();
        }

        /// <summary>
        /// Dokumenty po terminie płatności (co najmniej <paramref name="dniPoTerminie"/> dni),
        /// z uwzględnieniem <paramref name="dniOdMonitu1"/>.
        /// </summary>
        public List<DokumentInfo> PobierzMonity(int dniPoTerminie, int dniOdMonitu1,
                                                IProgress<Postep> postep = null,
                                                System.Threading.CancellationToken ct = default)
        {
            using (PodepnijPostepPobierania(postep, null))
                return _nexo.Dokumenty.DokumentySprzedazySpoznionyTerminPlatnosci(dniPoTerminie, dniOdMonitu1, ct) ?? new List<DokumentInfo>();
        }

        /// <summary>Dokumenty do monitu 1 — bez wysłanego monitu 1.</summary>
        public List<DokumentInfo> PobierzMonity1(int dniPoTerminie, IProgress<Postep> postep = null,
                                                 System.Threading.CancellationToken ct = default)
            => PobierzMonity(dniPoTerminie, 0, postep, ct).Where(d => !d.Monit1.HasValue).ToList();

        /// <summary>Dokumenty do monitu 2 — z wysłanym już monitem 1.</summary>
        public List<DokumentInfo> PobierzMonity2(int dniPoTerminie, int dniOdMonitu1,
                                                 IProgress<Postep> postep = null,
                                                 System.Threading.CancellationToken ct = default)
            => PobierzMonity(dniPoTerminie, dniOdMonitu1, postep, ct).Where(d => d.Monit1.HasValue).ToList();

        #region Licencja

        /// <summary>
        /// Odświeża stan licencji dla profilu: ustawia <c>UstawieniaGlobalne.Demo</c>, <c>PowodDemo</c>
        /// i <c>PowodDemoSzczegoly</c>. Licencja na NIP inny niż NIP podmiotu w nexo nie jest uznawana.
        /// </summary>
        /// <returns>Status licencji odczytany z usługi (pusty, gdy nie podano NIP-u).</returns>
        public static StatusLicencji OdswiezStanLicencji(Profil profil, NexoHelper nexo)
        {
            StatusLicencji status = new StatusLicencji();
            try
            {
                // A missing NIP, or the literal "demo", puts the profile into demo mode without
                // calling the licence service. In that case the returned status is a fresh, empty
                // object.
                string pelnyNip = (profil?.Licencja_NIP ?? "").Trim();
                if (string.IsNullOrWhiteSpace(pelnyNip) || pelnyNip.Equals("demo", System.StringComparison.OrdinalIgnoreCase))
                {
                    UstawieniaGlobalne.Demo = true;
                    UstawieniaGlobalne.PowodDemo = EPowodDemo.BrakKluczaLubNip;
                    UstawieniaGlobalne.PowodDemoSzczegoly = "";
                    return status;
                }

                // Spaces are removed from the key before checking, so a key typed in spaced groups
                // still matches.
                UstawieniaGlobalne.PodanyKlucz = (profil.Licencja_Klucz ?? "").Replace(" ", "");
                status = UstawieniaGlobalne.SprawdzPodstawowa(pelnyNip, 2, 3000,
                    false);

                EPowodDemo powod;
                string szcz = "";
                // The first matching branch wins. A valid licence is checked before fetch errors,
                // blocking, a wrong key and expiry, so the reported reason follows that order.
                if (status.Wazna)
                {
                    powod = EPowodDemo.Licencjonowany;
                }
                else if (status.BladPobrania)
                {
                    powod = EPowodDemo.BladPobrania;
                    szcz = status.BladPobraniaOpis ?? "";
                }
                else if (status.Zablokowana)
                {
                    powod = EPowodDemo.Zablokowana;
                    szcz = status.Powod ?? "";
                }
                else if (status.Znaleziona && !status.KluczPasuje)
                {
                    powod = EPowodDemo.BlednyKlucz;
                }
                else if (status.Znaleziona && status.Wygasla)
                {
                    powod = EPowodDemo.Wygasla;
                    szcz = status.WaznaDo?.ToString("yyyy-MM-dd") ?? "";
                }
                else
                {
                    powod = EPowodDemo.BrakLicencji;
                }

                // Licencja wystawiona na inny NIP niż NIP podmiotu w nexo.
                if (powod == EPowodDemo.Licencjonowany)
                {
                    string nipPodmiotu = "";
                    try { nipPodmiotu = nexo?.Podmioty?.Podmiot_PodajNIP() ?? ""; } catch { }
                    // The NIP match is checked only when the entity's NIP could be read. If
                    // reading fails or returns nothing, the licence stays accepted.
                    if (!string.IsNullOrEmpty(nipPodmiotu) && !UstawieniaGlobalne.NipZgodny(pelnyNip, nipPodmiotu))
                    {
                        powod = EPowodDemo.NiezgodnyNip;
                        szcz = "licencja: " + pelnyNip + ", podmiot: " + nipPodmiotu;
                    }
                }

                // Reason and details are written before Demo, and Demo is derived from the reason
                // alone.
                UstawieniaGlobalne.PowodDemo = powod;
                UstawieniaGlobalne.PowodDemoSzczegoly = szcz;
                UstawieniaGlobalne.Demo = (powod != EPowodDemo.Licencjonowany);
            }
            catch (System.Exception ex)
            {
                // Any failure while checking ends in demo mode with a fetch-error reason and the
                // exception text as details.
                UstawieniaGlobalne.Demo = true;
                UstawieniaGlobalne.PowodDemo = EPowodDemo.BladPobrania;
                UstawieniaGlobalne.PowodDemoSzczegoly = ex.Message;
            }
            return status;
        }

        #endregion

        /// <summary>
        /// Wykonuje wysyłkę wg parametrów z ochroną przed współbieżnym uruchomieniem tej samej akcji profilu.
        /// Gdy ta sama akcja już trwa (np. okno + zadanie z Harmonogramu) — <b>nic nie wysyła</b> i zgłasza powód
        /// (zwraca <see cref="WynikWysylki.PominietoJuzDziala"/>). <paramref name="postep"/> raportuje komunikat i postęp.
        /// Wyjątek tylko dla blokady wywołującego, żeby uniknąć samoblokady.
        /// </summary>
        public WynikWysylki Wyslij(IList<DokumentInfo> dokumenty, ParametryWysylki p,
                                   IProgress<Postep> postep, System.Threading.CancellationToken ct)
        {
            // Success is reported even without a lock: when the caller's lock is reused, when
            // there is no key, or when taking the lock throws. Only a lock held elsewhere blocks
            // the send.
            var blokada = ZajmijBlokade(p, out bool udaloSie);
            try
            {
                if (!udaloSie)
                {
                    // Ktoś inny (inne okno profilu albo zadanie z Harmonogramu) już wykonuje tę akcję — nie wysyłamy drugi raz.
                    var pominiecie = new WynikWysylki { PominietoJuzDziala = true };
                    _log.Loguj($"Pominięto wysyłkę ({p.NazwaAkcji}) — ta sama akcja profilu \"{_profil.NazwaProfilu}\" już trwa " +
                               "(inne okno albo zadanie z Harmonogramu). Nic nie wysłano, żeby te same wiadomości nie poszły dwa razy.",
                        ERodzajInfo.Blad);
                    return pominiecie;
                }

                return WyslijZBlokada(dokumenty, p, postep, ct);
            }
            finally
            {
                // Disposes only a lock taken here. A reused caller lock comes back as null, so the
                // caller keeps ownership of it.
                blokada?.Dispose();
            }
        }

        /// <summary>
        /// Zakłada blokadę tej akcji tego profilu. Zwraca uchwyt (albo null), <paramref name="udaloSie"/> = czy wolno wysyłać
        /// (blokada założona, użyta blokada wywołującego, brak klucza albo błąd zakładania blokady).
        /// </summary>
        private BlokadaAkcji ZajmijBlokade(ParametryWysylki p, out bool udaloSie)
        {
            // Blokada wywołującego dotyczy tej samej akcji — używamy jej, bez zakładania nowej.
            if (BlokadaWywolujacego != null &&
                string.Equals(BlokadaWywolujacego.Sciezka, BlokadaAkcji.SciezkaBlokady(_profil.NazwaProfilu, p.KluczAkcji),
                              StringComparison.OrdinalIgnoreCase))
            {
                // The caller already holds this exact lock path. Taking it again here would
                // collide with the caller's own lock.
                udaloSie = true;
                return null;
            }

            if (string.IsNullOrWhiteSpace(p.KluczAkcji))
            {
                _log.Loguj("UWAGA: akcja bez klucza blokady — wysyłka bez zabezpieczenia przed zdublowaniem.", ERodzajInfo.Ostrzezenie);
                udaloSie = true;
                return null;
            }

            try
            {
                var b = BlokadaAkcji.Zajmij(_profil.NazwaProfilu, p.KluczAkcji);
                // A null from Zajmij means another holder has the lock, so nothing is sent.
                udaloSie = b != null;
                return b;
            }
            catch (System.Exception ex)
            {
                _log.Loguj("Nie udało się założyć blokady akcji: " + ex.Message +
                           ". Wysyłka rusza bez zabezpieczenia przed zdublowaniem — upewnij się, że ta sama akcja tego profilu nie działa równolegle.",
                    ERodzajInfo.Ostrzezenie);
                udaloSie = true;
                return null;
            }
        }

        /// <summary>Katalog PDF profilu (z fallbackiem na temp) — podkatalog własny profilu.</summary>
        private string KatalogPdfProfilu(string katalogZProfilu)
        {
            // Katalog WŁASNY profilu — dokumenty PDF zapisywane we wspólnym katalogu przez dwa profile
            // pracujące naraz mogłyby się przy tym samym numerze NADPISAĆ.
            string nadrzedny = katalogZProfilu;
            // A missing or unset directory falls back to a fixed subfolder of the user's temp
            // path.
            if (string.IsNullOrWhiteSpace(nadrzedny) || !Directory.Exists(nadrzedny))
                nadrzedny = Path.Combine(Path.GetTempPath(), "MonitorPlatnosciPDF");
            string katalog = Path.Combine(nadrzedny, TrybWsadowy.IdentyfikatorProfilu(_profil.NazwaProfilu, 40));
            try { Directory.CreateDirectory(katalog); return katalog; }
            catch (System.Exception ex)
            {
                _log.Loguj($"Nie udało się utworzyć katalogu na PDF-y „{katalog}”: {ex.Message}. Używam katalogu " +
                           "nadrzędnego. Jeśli pracuje kilka profili równocześnie, ustaw każdemu WŁASNY katalog PDF " +
                           "(Ustawienia → Wysyłka e-mail → „Lokalizacje plików PDF”) — inaczej dokumenty o tym samym " +
                           "numerze mogą się nadpisać.", ERodzajInfo.Ostrzezenie);
                // The parent is still created if possible so that PDF generation has somewhere to
                // write.
                try { Directory.CreateDirectory(nadrzedny); } catch { }
                return nadrzedny;
            }
        }

        private WynikWysylki WyslijZBlokada(IList<DokumentInfo> dokumenty, ParametryWysylki p,
                                            IProgress<Postep> postep, System.Threading.CancellationToken ct)
        {
            var wynik = new WynikWysylki();
            if (dokumenty == null || dokumenty.Count == 0)
            {
                _log.Loguj("Brak dokumentów do wysyłki.", ERodzajInfo.Ostrzezenie);
                return wynik;
            }

            // The licence is refreshed immediately before sending, so a run never relies on a demo
            // state read earlier.
            postep?.Report(new Postep { Etap = "Sprawdzanie licencji", Suma = 0 });
            OdswiezStanLicencji(_profil, _nexo);

            if (UstawieniaGlobalne.Demo)
            {
                _log.Loguj("Tryb DEMO. " + UstawieniaGlobalne.OpisPowoduDemo(), ERodzajInfo.Ostrzezenie);

                // Without this flag, demo mode still sends, but only within the global and per-run
                // demo limits checked per document.
                if (PrzerwijGdyDemo)
                {
                    wynik.PrzerwanoBrakLicencji = true;
                    _log.Loguj("Przerwano bez wysyłania — ta operacja wymaga aktywnej licencji, a stan licencji sprawdzony " +
                               "tuż przed wysyłką wskazuje tryb demo.", ERodzajInfo.Blad);
                    return wynik;
                }
            }

            // Null entries become empty strings, and every entry is trimmed and lower-cased to
            // match the comparison at the address check.
            var wyjatki = new System.Collections.Generic.HashSet<string>((p.Wyjatki ?? Enumerable.Empty<string>())
                .Select(x => (x ?? "").Trim().ToLowerInvariant()));

            var katalogPdf = KatalogPdfProfilu(p.KatalogPdf);
            int suma = dokumenty.Count, idx = 0;
            // Counts only consecutive SMTP timeouts. A successful send or any other exception
            // resets it. Skipped documents and PDF failures leave it unchanged.
            int timeoutyPodRzad = 0;
            _log.Loguj($"Rozpoczęto wysyłkę ({p.NazwaAkcji}) dla {suma} dokumentów.", ERodzajInfo.Naglowek);

            foreach (var dok in dokumenty)
            {
                // Cancellation is honoured only between documents, so a document already being
                // sent and marked finishes first.
                if (ct.IsCancellationRequested) { wynik.Anulowano = true; _log.Loguj("Anulowano przez użytkownika.", ERodzajInfo.Ostrzezenie); break; }
                idx++;
                try
                {
                    if (string.IsNullOrWhiteSpace(dok.Email))
                    {
                        Raport(postep, idx, suma, "Wysyłanie", dok, "Brak Email", false, domkniety: true);
                        _log.Loguj($"Pominięto {dok.Numer} — brak adresu e-mail.", ERodzajInfo.Ostrzezenie);
                        wynik.Pominiete++; continue;
                    }
                    if (wyjatki.Contains(dok.Email.Trim().ToLowerInvariant()))
                    {
                        Raport(postep, idx, suma, "Wysyłanie", dok, "Pominięto (Wyjątek)", false, domkniety: true);
                        _log.Loguj($"Pominięto {dok.Numer} — adres {dok.Email} jest na liście wyjątków.", ERodzajInfo.Ostrzezenie);
                        wynik.Pominiete++; continue;
                    }
                    if (UstawieniaGlobalne.Demo)
                    {
                        // The global limit is checked before the per-run limit, so the message
                        // names the exhausted global limit when both apply.
                        if (LicznikWysylekDemo.OsiagnietoLimitGlobalny())
                        {
                            Raport(postep, idx, suma, "Demo", dok, "DEMO — limit wyczerpany", false, domkniety: true);
                            var sciana = UstawieniaGlobalne.PowodDemo == EPowodDemo.BladPobrania
                                ? "Uwaga: przyczyną trybu demo jest błąd pobrania licencji — sprawdź status licencji."
                                : "Zakup licencję, aby wysyłać dalej.";
                            _log.Loguj($"Wersja DEMO — osiągnięto globalny limit 20 wysyłek. " +
                                       $"{dok.Numer} NIE wysłany. {sciana}", ERodzajInfo.Ostrzezenie);
                            wynik.Pominiete++; continue;
                        }
                        if (LicznikWysylekDemo.OsiagnietoLimitUruchomienia())
                        {
                            Raport(postep, idx, suma, "Demo", dok, "DEMO — limit na uruchomienie", false, domkniety: true);
                            _log.Loguj($"Wersja DEMO — w jednym uruchomieniu wysyłane są maks. 2 wiadomości. " +
                                       $"{dok.Numer}: byłoby wysłane do {dok.Email}, ale to wersja demo (nie wysłano).", ERodzajInfo.Ostrzezenie);
                            wynik.Pominiete++; continue;
                        }
                    }

                    // PDF
                    Raport(postep, idx, suma, "Generowanie PDF", dok, "Generowanie PDF...", false, domkniety: false);
                    _log.Loguj($"Przetwarzanie ({p.NazwaAkcji}): {dok.Numer}...", ERodzajInfo.Zwykly);
                    string plikPdf = ""; string bladPdf = null;
                    try
                    {
                        plikPdf = _nexo.Dokumenty.GenerujPdf(dok.Id, katalogPdf, _profil.WzorzecWydruku, _profil.WzorzecWydrukuZRabatem);
                        // The generator may return a path without producing the file, so existence
                        // is checked as well as the returned value.
                        if (string.IsNullOrWhiteSpace(plikPdf) || !File.Exists(plikPdf))
                            bladPdf = "plik PDF nie powstał w katalogu „" + katalogPdf + "” — sprawdź prawa zapisu konta, na którym działa program";
                    }
                    catch (System.Exception ex) { bladPdf = OpisWyjatku.WJednejLinii(ex); }

                    // A document without its PDF is neither sent nor marked. It stays eligible for
                    // the next run and does not affect the timeout count.
                    if (bladPdf != null)
                    {
                        Raport(postep, idx, suma, "Błąd", dok, "Błąd PDF: " + bladPdf, false, domkniety: true);
                        _log.Loguj($"BŁĄD: {dok.Numer} — nie udało się przygotować PDF: {bladPdf}. Wiadomość NIE została wysłana, " +
                                   "bo wezwanie bez faktury nie ma sensu. Dokument nie został oznaczony w nexo — pójdzie przy następnym " +
                                   "uruchomieniu, gdy przyczyna zniknie.", ERodzajInfo.Blad);
                        wynik.Bledy++;
                        continue;
                    }

                    Raport(postep, idx, suma, "Wysyłanie", dok, "Wysyłanie...", false, domkniety: false);

                    string temat = PodstawZnaczniki(p.SzablonTemat, dok);
                    string tresc = PodstawZnaczniki(p.SzablonTresc, dok);
                    string adres = dok.Email;
                    // Sending happens before marking in nexo. If the send fails, the document
                    // stays unmarked and returns next time instead of being lost.
                    modul_nexo.Klasy.EmailHelper.WyslijWiadomoscZZalacznikiem(_profil, adres, temat, tresc, plikPdf, true, true);
                    timeoutyPodRzad = 0; // serwer odpowiada — watchdog od nowa
                    Raport(postep, idx, suma, "Wysłano", dok, "Wysłano", true, domkniety: true);
                    _log.Loguj($"Wysłano ({p.NazwaAkcji}) do: {adres} — {dok.Numer}.", ERodzajInfo.Sukces);
                    wynik.Sukcesy++;
                    // The demo counter grows only after a message actually went out.
                    if (UstawieniaGlobalne.Demo)
                        LicznikWysylekDemo.ZarejestrujWyslanie();

                    try
                    {
                        // A marker failure does not undo the send. The document stays a success,
                        // increments BledyZnacznika, and will be sent again next run unless it is
                        // marked by hand.
                        string adv = p.WybierzPoleAdv(dok);
                        _nexo.Dokumenty.Ustaw_WyslanoPoleWlasneAdv(dok.Id, adv);
                        _log.Loguj($"Oznaczono wysyłkę w nexo (pole {adv}) dla {dok.Numer}.", ERodzajInfo.Zwykly);
                    }
                    catch (System.Exception exAdv)
                    {
                        Raport(postep, idx, suma, "Wysłano", dok, "Wysłano (uwaga: brak znacznika w nexo)", true, domkniety: true);
                        wynik.BledyZnacznika++;
                        _log.Loguj($"BŁĄD: {dok.Numer} — e-mail wysłany, ale nie udało się zapisać znacznika wysyłki w nexo: " +
                                   $"{OpisWyjatku.WJednejLinii(exAdv)}. Dokument wróci na listę przy następnym pobraniu i wiadomość pójdzie DRUGI RAZ, " +
                                   "jeśli nie oznaczysz go ręcznie w nexo.", ERodzajInfo.Blad);
                    }
                }
                catch (BladTimeoutSmtp tex)
                {
                    // Błąd TEGO dokumentu (serwer nie odpowiada) — do watchdoga.
                    timeoutyPodRzad++;
                    Raport(postep, idx, suma, "Błąd", dok, "Błąd: " + tex.Message, false, domkniety: true);
                    _log.Loguj($"BŁĄD przy {dok.Numer}: {OpisWyjatku.WJednejLinii(tex)} — timeout {timeoutyPodRzad} z {LIMIT_TIMEOUTOW_SMTP} pod rząd.",
                               ERodzajInfo.Blad);
                    wynik.Bledy++;

                    // Example: with a limit of 10, the tenth timeout in a row stops the loop.
                    // Remaining documents are left unmarked for the next run.
                    if (timeoutyPodRzad >= LIMIT_TIMEOUTOW_SMTP)
                    {
                        wynik.PrzerwanoWatchdogSmtp = true;
                        AlarmWatchdogSmtp(p, wynik, idx, suma);
                        break;
                    }
                }
                catch (System.Exception ex)
                {
                    // A non-timeout error shows the server responded, so the watchdog count
                    // restarts.
                    timeoutyPodRzad = 0;
                    Raport(postep, idx, suma, "Błąd", dok, "Błąd: " + ex.Message, false, domkniety: true);
                    _log.Loguj("BŁĄD przy " + dok.Numer + ": " + OpisWyjatku.WJednejLinii(ex), ERodzajInfo.Blad);
                    wynik.Bledy++;
                }
            }

            _log.Loguj($"Zakończono. {wynik}", ERodzajInfo.Naglowek);
            return wynik;
        }

        /// <summary>
        /// Alarm watchdoga: serwer SMTP nie odpowiada na kolejne próby wysyłki — zapis do logu
        /// + powiadomienie Windows.
        /// </summary>
        private void AlarmWatchdogSmtp(ParametryWysylki p, WynikWysylki wynik, int zatrzymanoNa, int suma)
        {
            // zatrzymanoNa is the 1-based position of the document that hit the limit.
            string serwer = _profil.Email_SmtpHost + ":" + _profil.Email_SmtpPort;
            _log.Loguj($"WATCHDOG SMTP: przerwano wysyłkę ({p.NazwaAkcji}) — serwer {serwer} nie odpowiedział {LIMIT_TIMEOUTOW_SMTP} razy pod rząd. " +
                       $"Zatrzymano na dokumencie {zatrzymanoNa} z {suma}. Dokumenty, do których nie doszła wysyłka, NIE zostały oznaczone w nexo " +
                       "i pójdą przy następnym uruchomieniu — nic nie przepadło. Sprawdź dostępność serwera poczty i ustawienia SMTP w profilu.",
                ERodzajInfo.Blad);

            NotyfikacjaWindows.Pokaz("Monitor płatności — przerwano wysyłkę",
                $"Serwer SMTP {serwer} nie odpowiada. Profil \"{_profil.NazwaProfilu}\", {p.NazwaAkcji}: wysłano {wynik.Sukcesy} " +
                $"z {suma}, reszta pójdzie przy następnym uruchomieniu. Szczegóły w logu programu.");
        }

        private static void Raport(IProgress<Postep> postep, int aktualny, int suma, string etap, DokumentInfo dok, string statusDok,
                                   bool wyslano = false, bool domkniety = true)
        {
            // An item still in progress is not yet finished. For example, document 3 of 10 while
            // generating the PDF reports 2 done, and 3 once closed.
            postep?.Report(new Postep
            {
                Aktualny = aktualny, Zakonczone = domkniety ? aktualny : aktualny - 1, Suma = suma,
                Etap = etap, Dokument = dok, StatusDokumentu = statusDok, Wyslano = wyslano
            });
        }

        /// <summary>Podstawia znaczniki <<...>> w szablonie (temat oraz treść).</summary>
        public static string PodstawZnaczniki(string szablon, DokumentInfo d)
        {
            // Dates use the dd.MM.yyyy format, while the amount uses N2 in the current culture. A
            // null Waluta is replaced explicitly.
            if (string.IsNullOrEmpty(szablon)) return "";
            return szablon
                .Replace("<<Numer>>", d.Numer)
                .Replace("<<DataWystawienia>>", d.DataWystawienia.ToString("dd.MM.yyyy"))
                .Replace("<<TerminPlatnosci>>", d.TerminPlatnosci.ToString("dd.MM.yyyy"))
                .Replace("<<Kwota>>", d.KwotaBrutto.ToString("N2"))
                .Replace("<<Waluta>>", d.Waluta ?? "")
                .Replace("<<Kontrahent>>", d.KontrahentNazwa);
        }

        // --- drobne pomocnicze do Dispose ---
        private sealed class PustySprzatacz : System.IDisposable { public void Dispose() { } }

        /// <summary>
        /// Runs the given action once per Dispose call. A null action makes Dispose do nothing.
        /// </summary>
        private sealed class AkcjaSprzatacz : System.IDisposable
        {
            private readonly System.Action _akcja;
            public AkcjaSprzatacz(System.Action akcja) { _akcja = akcja; }
            public void Dispose() { _akcja?.Invoke(); }
        }
    }
}
