/*
 * Fetches sales documents that are due for a reminder or a first or second payment demand, using
 * NexoHelper. Each document is then sent as an e-mail with a generated PDF, using sender and SMTP
 * data from the current Profil. The Parametry* methods build the ParametryWysylki that Wyslij
 * consumes. Wyslij first takes a lock per profile and action. WyslijZBlokada then refreshes the
 * licence state in UstawieniaGlobalne and skips documents without an e-mail, on the exception list
 * or over demo limits. For each remaining document it generates the PDF and sends it, and only
 * then writes a marker into nexo. Progress reaches the caller as Postep reports, both while
 * fetching (through a callback attached to NexoHelper.Dokumenty for one fetch) and per document
 * while sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
#pragma warning disable CA1416 // WPF/okienkowo
using System.Threading;
using System.Drawing.Printing;
using ERPnexo;
using ERPnexo.Adodb;
using System.IO.Compression;
using System.IO;
using Dokumenty;

using UstawieniaNexo = ERPnexo.Ustawienia;
using ApiNexoDodatki2;
using System.Windows;
using Dokumenty.Formularz.Typy;
using System.Net.NetworkInformation;

using System.Data;



using ApiNexoDodatki2.UI;
using ERPnexo.FormatyElinkera;
namespace modul_nexo.Serwis
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
    public class WysylkaSerwis
    {
        private readonly NexoHelper _nexo;
        private readonly Profil _profil;   // dane nadawcy/SMTP prosto z bieżącego profilu
        private readonly ILog _log;

        /// <summary>Sprzątacz, który nic nie robi — gdy nie ma czego odpinać.</summary>
        private sealed class PustySprzatacz : IDisposable { public void Dispose() { } }

        /// <summary>
        /// Runs the stored action each time Dispose is called. This lets PodepnijPostepPobierania
        /// hand back an object that a using block disposes to detach the progress callback.
        /// </summary>
        private sealed class AkcjaSprzatacz : IDisposable
        {
            private readonly Action _akcja;
            public AkcjaSprzatacz(Action akcja) { _akcja = akcja; }
            public void Dispose() { _akcja?.Invoke(); }
        }
        
        /// <summary>
        /// Po tylu timeoutach SMTP pod rząd bezpiecznik przerywa całą wysyłkę.
        /// </summary>
        public const int LIMIT_TIMEOUTOW_SMTP = 10;

        /// <summary>Gdy włączone — w trybie demo wysyłka jest przerywana bez wysyłania.
        /// Stan licencji jest odświeżany tuż przed wysyłką. Bez tej flagi serwis
        /// w trybie demo wysyła do limitu.</summary>
        public bool PrzerwijGdyDemo { get; set; }

        public WysylkaSerwis(NexoHelper nexo, Profil profil, ILog log)
        {
            _nexo = nexo;
            _profil = profil;
            // With no logger supplied, substitutes one whose callback ignores its arguments. Every
            // later _log.Loguj call can therefore run without null checks.
            _log = log ?? new AkcjaLog((s, r) => { });

            // Komunikaty z obsługi dokumentów trafiają do logu programu.
            if (_nexo?.Dokumenty != null)
                _nexo.Dokumenty.OnLog = w => _log.Loguj(w?.Wiadomosc ?? "", w?.RodzajInfo ?? ERPnexo.ERodzajInfo.Informacja);
        }

        /// <summary>Parametry przypomnień z aktualnie wczytanego profilu.</summary>
        public ParametryWysylki ParametryPrzypomnien()
        {
            // WybierzPoleAdv below ignores its document and returns this name for every one.
            // WyslijZBlokada therefore writes the reminder marker into one fixed nexo field.
            string szablonMailaSWybranymPDF = "AIT_MP_Przypomnienie1";
            // KluczAkcji is the lock key ZajmijBlokade uses, so runs with different keys can
            // overlap. NazwaAkcji only appears in log and notification text.
            return new ParametryWysylki
            {
                SzablonTemat = _profil.Reminders_Subject,
                SzablonTresc = _profil.Reminders_Body,
                Wyjatki = _profil.Reminders_Exceptions,
                KatalogPdf = _profil.Email_KatalogPdfMonity,
                NazwaAkcji = "przypomnienie",
                KluczAkcji = "przypomnienia",
                WybierzPoleAdv = d => szablonMailaSWybranymPDF,
            };
        }

        /// <summary>Parametry wezwania do zapłaty (1. monit) z aktualnie wczytanego profilu.</summary>
        public ParametryWysylki ParametryMonit1()
        {
            // Fixed field name that receives the first-demand marker for every document sent with
            // these parameters.
            string szablonMailaSWybranymPDF = "AIT_MP_Monit1";
            return new ParametryWysylki
            {
                SzablonTemat = _profil.Monit1_Subject,
                SzablonTresc = _profil.Monit1_Body,
                Wyjatki = _profil.Monit1_Exceptions,
                KatalogPdf = _profil.Email_KatalogPdfMonity,
                NazwaAkcji = "wezwanie (monit 1)",
                KluczAkcji = "monit1",
                WybierzPoleAdv = d => szablonMailaSWybranymPDF,
            };
        }

        /// <summary>Parametry wezwania do zapłaty (2. monit) z aktualnie wczytanego profilu.</summary>
        public ParametryWysylki ParametryMonit2()
        {
            string szablonMailaSWybranymPDF = "AIT_MP_Monit2";
            // The PDF folder setting is shared with the other two actions, but KatalogPdfProfilu
            // still separates the files per profile.
            return new ParametryWysylki { 
                SzablonTemat = _profil.Monit2_Subject, 
                SzablonTresc = _profil.Monit2_Body, 
                Wyjatki = _profil.Monit2_Exceptions, 
                KatalogPdf = _profil.Email_KatalogPdfMonity, 
                NazwaAkcji = "wezwanie (monit 2)",
                KluczAkcji = "monit2",
                WybierzPoleAdv = d => szablonMailaSWybranymPDF,
            };
        }
        /// <summary>Podpina postęp pobierania z NexoHelper.Dokumenty na czas
        /// jednego pobierania i odpina go przy dowolnym wyjściu z metody
        /// pobierającej.
        /// prefiksEtapu (opcjonalny) - wstawiany przed etapem, żeby wyglądało to
        /// np. "Dzień 2 z 3 — Pobieranie danych z bazy".</summary>
        private IDisposable PodepnijPostepPobierania(IProgress<Postep> postep, string prefiksEtapu)
        {
            // Without a document service there is nothing to attach. The empty disposer keeps the
            // caller's using block valid.
            if (_nexo?.Dokumenty == null) return new PustySprzatacz();

            // Plain assignment replaces any callback already set, so only one fetch at a time can
            // report through this NexoHelper.
            _nexo.Dokumenty.OnPostepPracZOpisem = (idx, suma, opis) =>
            {
                string etap = string.IsNullOrEmpty(prefiksEtapu) ? opis : prefiksEtapu + " — " + opis;
                // Zakonczone lags Aktualny by one because item idx is still being processed; an
                // idx of 0 stays 0. Example: (3, 10, "Pobieranie") with prefix "Dzień 2 z 3"
                // reports Aktualny 3, Zakonczone 2, Suma 10 and Etap "Dzień 2 z 3 — Pobieranie".
                postep?.Report(new Postep { Aktualny = idx, Zakonczone = idx > 0 ? idx - 1 : 0, Suma = suma, Etap = etap });
            };

            // Disposing resets the callback to null. Any exception from that reset is swallowed so
            // it cannot replace an exception already leaving the using block.
            return new AkcjaSprzatacz(() =>
            {
                try { _nexo.Dokumenty.OnPostepPracZOpisem = null; } catch { /* nieistotne */ }
            });
        }

        // ── Pobieranie ──────────────────────────────────────────────────────

        /// <summary>Przypomnienia o zbliżającym się terminie — dokumenty z
        /// terminem płatności wypadającym za dniPrzedTerminem dni od dziś.
        /// trybPiatkowy = true: gdy dziś jest piątek, pobiera dokumenty z terminem
        /// za dniPrzedTerminem, dniPrzedTerminem+1 i dniPrzedTerminem+2 dni,
        /// żeby objąć weekend. W pozostałe dni pobiera dokładnie dniPrzedTerminem.</summary>
        public List<DokumentInfo> PobierzPrzypomnienia(int dniPrzedTerminem, bool trybPiatkowy = true, IProgress<Postep> postep = null, CancellationToken ct = default)
        {
            List<DokumentInfo> wynik;
            // Uses the local clock's weekday. With trybPiatkowy false the three-day expansion
            // never happens, even on a Friday.
            bool trybWeekendowy = trybPiatkowy && DateTime.Now.DayOfWeek == DayOfWeek.Friday;
            if (trybWeekendowy)
            {
                _log.Loguj("Dziś piątek — tryb weekendowy (pobieranie dla wybranego dnia oraz dwóch kolejnych).", ERodzajInfo.Informacja);
                wynik = new List<DokumentInfo>();
                // Example: dniPrzedTerminem 1 on a Friday queries 1, 2 and 3 days ahead, which
                // means documents due Saturday, Sunday and Monday.
                for (int dni = dniPrzedTerminem; dni <= dniPrzedTerminem + 2; dni++)
                {
                    // Cancellation is checked between days here. Within a single day's query it
                    // depends on the token passed to nexo.
                    ct.ThrowIfCancellationRequested();
                    int numerPodrzedny = dni - dniPrzedTerminem + 1; // 1..3, dla "Dzień 1 z 3" itd.
                    // Each day gets its own progress hookup so the prefix changes. The callback is
                    // detached even if that day's query throws.
                    using (PodepnijPostepPobierania(postep, $"Dzień {numerPodrzedny} z 3"))
                    {
                        var zDnia = _nexo.Dokumenty.DokumentySprzedazyZTerminemPlatnosciZa(dni, ct);
                        // A null result for a day counts as no documents.
                        if (zDnia != null) wynik.AddRange(zDnia);
                    }
                }

                // W trybie weekendowym ten sam dokument może trafić do więcej niż jednego
                // z trzech zapytań (np. raty z różnymi terminami) — scalamy po Id, żeby
                // kontrahent nie dostał kilku maili z tą samą fakturą.
                int przedDeduplikacja = wynik.Count;
                // GroupBy keeps groups in first-seen order and First takes the earliest item. Each
                // Id therefore keeps the copy from the earliest of the three days queried.
                wynik = wynik.GroupBy(d => d.Id).Select(g => g.First()).ToList();
                if (wynik.Count < przedDeduplikacja)
                    _log.Loguj($"Tryb weekendowy: scalono {przedDeduplikacja - wynik.Count} powtórzeń tego samego " +
                               $"dokumentu (rata z terminem w więcej niż jednym z badanych dni).", ERodzajInfo.Informacja);
            }
            else
            {
                using (PodepnijPostepPobierania(postep, null))
                {
                    // A null result becomes an empty list, so callers never receive null from this
                    // method.
                    wynik = _nexo.Dokumenty.DokumentySprzedazyZTerminemPlatnosciZa(dniPrzedTerminem, ct) ?? new List<DokumentInfo>();
                }
            }
            return wynik;
        }

        /// <summary>Przeterminowane faktury — dokumenty z TerminPlatnosci conajmniej dniPoTerminie dni temu,
        /// z uwzględnieniem interwału między kolejnymi monitami (dniOdMonitu1 = 0 -> pierwszy monit).</summary>
        public List<DokumentInfo> PobierzMonity(int dniPoTerminie, int dniOdMonitu1, IProgress<Postep> postep = null, CancellationToken ct = default)
        {
            using (PodepnijPostepPobierania(postep, null))
            {
                // A null result becomes an empty list. The interval between demands is applied
                // inside the nexo query, not here.
                return _nexo.Dokumenty.DokumentySprzedazySpoznionyTerminPlatnosci(dniPoTerminie, dniOdMonitu1, ct) ?? new List<DokumentInfo>();
            }
        }

        /// <summary>Wezwania do zapłaty (1. monit) - faktury po terminie,
        /// które nie dostały jeszcze żadnego monitu.</summary>
        public List<DokumentInfo> PobierzMonity1(int dniPoTerminie, IProgress<Postep> postep = null, CancellationToken ct = default)
        {
            // Passing 0 as the interval, then keeping only documents with no Monit1 date, selects
            // invoices that never got a first demand. The filter runs after the whole fetch.
            return PobierzMonity(dniPoTerminie, 0, postep, ct).Where(d => !d.Monit1.HasValue).ToList();
        }

        /// <summary>Wezwania do zapłaty (2. monit) - faktury po terminie,
        /// które już dostały monit 1 i upłynął interwał dniOdMonitu1.</summary>
        public List<DokumentInfo> PobierzMonity2(int dniPoTerminie, int dniOdMonitu1, IProgress<Postep> postep = null, CancellationToken ct = default)
        {
            // Keeps only documents that already carry a Monit1 date. Documents without one are
            // left for PobierzMonity1.
            return PobierzMonity(dniPoTerminie, dniOdMonitu1, postep, ct).Where(d => d.Monit1.HasValue).ToList();
        }

        // ── Stan licencji ───────────────────────────────────────────────────

        public static void OdswiezStanLicencji(Profil profil, NexoHelper nexo)
        {
            // Always leaves Demo, PowodDemo and PowodDemoSzczegoly in UstawieniaGlobalne set
            // together. Any exception, including one from the licence check itself, ends in demo
            // mode with BladPobrania and the exception message.
            try
            {
                string nipLicencji = (profil?.Licencja_NIP ?? "").Trim();
                // An empty NIP, or the word demo in any letter case, means demo mode without
                // running the licence check.
                if (string.IsNullOrWhiteSpace(nipLicencji) || nipLicencji.Equals("demo", StringComparison.OrdinalIgnoreCase))
                {
                    UstawieniaGlobalne.Demo = true;
                    UstawieniaGlobalne.PowodDemo = EPowodDemo.BrakKluczaLubNip;
                    UstawieniaGlobalne.PowodDemoSzczegoly = "";
                    return;
                }

                // Spaces are removed from the key before it is stored for the check that follows.
                UstawieniaGlobalne.PodanyKlucz = (profil.Licencja_Klucz ?? "").Replace(" ", "");
                var stan = UstawieniaGlobalne.SprawdzPodstawowa(nipLicencji, 2, 3000, false);

                EPowodDemo powod; string szczegoly = "";
                // The order of checks decides the reported reason. A fetch error wins over a
                // block, a block over a wrong key, and a wrong key over expiry. Anything unmatched
                // becomes BrakLicencji.
                if (stan.Wazna) powod = EPowodDemo.Licencjonowany;
                else if (stan.BladPobrania) { powod = EPowodDemo.BladPobrania; szczegoly = stan.BladPobraniaOpis ?? ""; }
                else if (stan.Zablokowana) { powod = EPowodDemo.Zablokowana; szczegoly = stan.Powod ?? ""; }
                else if (stan.Znaleziona && !stan.KluczPasuje) powod = EPowodDemo.BlednyKlucz;
                else if (stan.Znaleziona && stan.Wygasla) { powod = EPowodDemo.Wygasla; szczegoly = stan.WaznaDo?.ToString("yyyy-MM-dd") ?? ""; }
                else powod = EPowodDemo.BrakLicencji;

                // Only a valid licence is cross-checked against the company NIP. If the company
                // NIP cannot be read or is empty, the licence stays valid.
                if (powod == EPowodDemo.Licencjonowany)
                {
                    string nipPodmiotu = "";
                    try { nipPodmiotu = nexo?.Podmioty?.Podmiot_PodajNIP() ?? ""; } catch { /* brak dostępu do podmiotu = nie blokujemy licencji */ }
                    if (!string.IsNullOrEmpty(nipPodmiotu) && !UstawieniaGlobalne.NipZgodny(nipLicencji, nipPodmiotu))
                    {
                        powod = EPowodDemo.NiezgodnyNip;
                        szczegoly = $"licencja: {nipLicencji}, podmiot: {nipPodmiotu}";
                    }
                }

                UstawieniaGlobalne.PowodDemo = powod;
                UstawieniaGlobalne.PowodDemoSzczegoly = szczegoly;
                // Demo follows from the final reason, so a NIP mismatch also switches to demo
                // mode.
                UstawieniaGlobalne.Demo = powod != EPowodDemo.Licencjonowany;
            }
            catch (Exception ex)
            {
                UstawieniaGlobalne.Demo = true;
                UstawieniaGlobalne.PowodDemo = EPowodDemo.BladPobrania;
                UstawieniaGlobalne.PowodDemoSzczegoly = ex.Message;
            }
        }

        // ── Wysyłka ─────────────────────────────────────────────────────────
        
         
        /// <summary>
        /// Generyczna wysyłka dla przypomnień i monitów - szablony tematu/treści oraz
        /// lista wyjątków pochodzą z przekazywanych Parametrów (profil wybrany w okienku).
        /// Blokada per (profil, akcja) jest pierwszą rzeczą — ta sama akcja tego samego
        /// profilu nie rusza równolegle.
        /// </summary>
        public WynikWysylki Wyslij(IList<DokumentInfo> dokumenty, ParametryWysylki p, IProgress<Postep> postep, CancellationToken ct)
        {
            // The lock is disposed when either branch returns. When there is no key or locking
            // threw, blokada is null and using skips Dispose.
            using (BlokadaAkcji blokada = ZajmijBlokade(p, out bool udaloSie))
            {
                if (!udaloSie)
                {
                    // Ta sama akcja tego profilu już trwa (np. ręczna wysyłka z okna w czasie
                    // zadania z Harmonogramu) — nie startujemy równolegle, bo te same wiadomości
                    // poszłyby do kontrahentów dwa razy.
                    WynikWysylki wynikPominiety = new WynikWysylki { PominietoJuzDziala = true };
                    _log.Loguj(
                        $"Pominięto wysyłkę ({p.NazwaAkcji}) — ta sama akcja profilu " +
                        $"\"{_profil.NazwaProfilu}\" już trwa (inne okno albo zadanie z Harmonogramu). " +
                        $"Nic nie wysłano, żeby te same wiadomości nie poszły dwa razy.", ERodzajInfo.Blednosc);
                    return wynikPominiety;
                }

                // Blokada trzymana przez całą wysyłkę.
                return WyslijZBlokada(dokumenty, p, postep, ct);
            }
        }

        /// <summary>
        /// Zajmuje blokadę akcji dla bieżącego profilu. Pusty klucz akcji — wysyłka
        /// bez blokady. Gdy blokady nie da się założyć — wysyłka rusza bez niej, z ostrzeżeniem.
        /// </summary>
        private BlokadaAkcji ZajmijBlokade(ParametryWysylki p, out bool udaloSie)
        {
            if (string.IsNullOrWhiteSpace(p.KluczAkcji))
            {
                _log.Loguj("UWAGA: akcja bez klucza blokady — wysyłka bez zabezpieczenia przed zdublowaniem.",
                    ERodzajInfo.Ostrzezenie);
                udaloSie = true;
                return null;
            }
            try
            {
                var blokada = BlokadaAkcji.Zajmij(_profil.NazwaProfilu, p.KluczAkcji);
                // A null from Zajmij sets udaloSie false, which Wyslij reports as the same action
                // already running and skips the send.
                udaloSie = blokada != null;
                return blokada;
            }
            catch (Exception ex)
            {
                // Nie udało się założyć blokady — wysyłka rusza bez niej, ale z informacją,
                // bo istnieje ryzyko dublowania.
                _log.Loguj($"Nie udało się założyć blokady akcji: {ex.Message}. Wysyłka rusza bez zabezpieczenia " +
                           $"przed zdublowaniem — upewnij się, że ta sama akcja tego profilu nie działa równolegle.",
                    ERodzajInfo.Ostrzezenie);
                // Returning true with a null lock lets the send go ahead unprotected rather than
                // stopping it.
                udaloSie = true;
                return null;
            }
        }

        /// <summary>
        /// Katalog roboczy tego profilu na pliki PDF — własny podkatalog (identyfikator
        /// profilu) pod katalogiem z profilu albo, gdy ten nie istnieje, pod katalogiem
        /// tymczasowym, żeby profile nie nadpisywały sobie plików. Gdy podkatalogu nie da
        /// się utworzyć — używany jest katalog nadrzędny.
        /// </summary>
        private string KatalogPdfProfilu(string katalogZProfilu)
        {
            string baza = katalogZProfilu;
            // Falls back to MonitorPlatnosciPDF under the user's temp path when the configured
            // folder is blank or missing. The configured folder itself is never created here.
            if (string.IsNullOrWhiteSpace(baza) || !Directory.Exists(baza))
                baza = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MonitorPlatnosciPDF");

            string idProfilu = TrybWsadowy.IdentyfikatorProfilu(_profil.NazwaProfilu, 40);
            string katalog = System.IO.Path.Combine(baza, idProfilu);
            try
            {
                // CreateDirectory also succeeds when the folder already exists, so repeated runs
                // reuse the same subfolder.
                Directory.CreateDirectory(katalog);
                return katalog;
            }
            catch (Exception ex)
            {
                _log.Loguj($"Nie udało się utworzyć katalogu na PDF-y „{katalog}”: {ex.Message}. Używam katalogu " +
                           $"nadrzędnego. Jeśli pracuje kilka profili równocześnie, ustaw każdemu WŁASNY " +
                           $"katalog PDF (Ustawienia → Wysyłka e-mail → „Lokalizacje plików PDF”) — inaczej " +
                           $"dokumenty o tym samym numerze mogą się nadpisać.", ERodzajInfo.Ostrzezenie);
                // Errors creating the base folder are ignored here. If writing still fails, it
                // shows up per document as a PDF error in WyslijZBlokada.
                try { Directory.CreateDirectory(baza); } catch { }
                return baza;
            }
        }

        private WynikWysylki WyslijZBlokada(IList<DokumentInfo> dokumenty, ParametryWysylki p, IProgress<Postep> postep, CancellationToken ct)
        {
            var wynik = new WynikWysylki();

            // Returns before the licence refresh and before the start entry is logged. An empty
            // list therefore leaves the licence state and the demo counters untouched.
            if (dokumenty == null || dokumenty.Count == 0)
            {
                _log.Loguj("Brak dokumentów do wysyłki.", ERodzajInfo.Ostrzezenie);
                return wynik;
            }

            postep?.Report(new Postep { Etap = "Sprawdzanie licencji", Suma = 0 });

            // Licencja sprawdzana w chwili wysyłki, nie przy starcie programu —
            // okno mogło być otwarte długo i stan licencji mógł się zmienić.
            OdswiezStanLicencji(_profil, _nexo);
            // Without PrzerwijGdyDemo the run continues in demo mode, and the per-document demo
            // limits below apply.
            if (UstawieniaGlobalne.Demo)
            {
                _log.Loguj($"Tryb DEMO. {UstawieniaGlobalne.OpisPowoduDemo()}", ERodzajInfo.Ostrzezenie);
                if (PrzerwijGdyDemo)
                {
                    // Operacja wymaga licencji — przerwij bez wysyłania.
                    wynik.PrzerwanoBrakLicencji = true;
                    _log.Loguj("Przerwano bez wysyłania — ta operacja wymaga aktywnej licencji, a stan licencji " +
                               "sprawdzony tuż przed wysyłką wskazuje tryb demo.", ERodzajInfo.Blednosc);
                    return wynik;
                }
            }

            // Exception addresses are trimmed and lower-cased, with null entries becoming empty
            // strings. This matches how each document's address is normalised before the lookup
            // below.
            var wyjatki = new HashSet<string>((p.Wyjatki ?? Enumerable.Empty<string>())
                .Select(x => (x ?? "").Trim().ToLowerInvariant()));

            // Katalog roboczy PDF-ów w obrębie TEGO profilu (patrz KatalogPdfProfilu).
            string katalogPdf = KatalogPdfProfilu(p.KatalogPdf);

            // idx counts every document reached, including skipped and failed ones, so progress
            // advances for each of them.
            int suma = dokumenty.Count, idx = 0;
            // Counts SMTP timeouts with no successful send and no other exception between them.
            int timeoutySmtp = 0;
            _log.Loguj($"Rozpoczęto wysyłkę ({p.NazwaAkcji}) dla {suma} dokumentów.", ERodzajInfo.Start);

            foreach (var d in dokumenty)
            {
                // Cancellation is checked only before each document, so a send already in progress
                // completes. Remaining documents are left untouched, and the summary is still
                // logged after the loop.
                if (ct.IsCancellationRequested) { wynik.Anulowano = true; _log.Loguj("Anulowano przez użytkownika.", ERodzajInfo.Ostrzezenie); break; }
                idx++;

                // An exception in one document is counted as an error and the loop moves to the
                // next. The only exception to this is a run of SMTP timeouts, which ends the loop.
                try
                {
                    if (string.IsNullOrWhiteSpace(d.Email))
                    {
                        Raport(postep, idx, suma, "Wysyłanie", d, "Brak Email", domkniety: true);
                        _log.Loguj($"Pominięto {d.Numer} — brak adresu e-mail.", ERodzajInfo.Ostrzezenie);
                        wynik.Pominiete++;
                        continue;
                    }

                    if (wyjatki.Contains(d.Email.Trim().ToLowerInvariant()))
                    {
                        Raport(postep, idx, suma, "Wysyłanie", d, "Pominięto (Wyjątek)", domkniety: true);
                        _log.Loguj($"Pominięto {d.Numer} — adres {d.Email} jest na liście wyjątków.", ERodzajInfo.Ostrzezenie);
                        wynik.Pominiete++;
                        continue;
                    }

                    // Demo is the state set by the refresh above. The global limit is checked
                    // before the per-run limit, so its message is the one shown when both apply.
                    if (UstawieniaGlobalne.Demo)
                    {
                        // Globalny limit wysyłek w wersji demo.
                        if (LicznikWysylekDemo.OsiagnietoLimitGlobalny())
                        {
                            Raport(postep, idx, suma, "Demo", d, "DEMO — limit wyczerpany", domkniety: true);
                            string dopilnuj = UstawieniaGlobalne.PowodDemo == EPowodDemo.BladPobrania
                                ? "Uwaga: przyczyną trybu demo jest błąd pobrania licencji — sprawdź status licencji."
                                : "Zakup licencję, aby wysyłać dalej.";
                            _log.Loguj($"Wersja DEMO — osiągnięto globalny limit " +
                                       $"20 wysyłek. {d.Numer} NIE wysłany. " +
                                       $"{dopilnuj}", ERodzajInfo.Ostrzezenie);
                            wynik.Pominiete++;
                            continue;
                        }

                        // Limit wiadomości na jedno uruchomienie w wersji demo.
                        if (LicznikWysylekDemo.OsiagnietoLimitUruchomienia())
                        {
                            Raport(postep, idx, suma, "Demo", d, "DEMO — limit na uruchomienie", domkniety: true);
                            _log.Loguj($"Wersja DEMO — w jednym uruchomieniu wysyłane są maks. " +
                                       $"2 wiadomości. {d.Numer}: byłoby " +
                                       $"wysłane do {d.Email}, ale to wersja demo (nie wysłano).",
                                       ERodzajInfo.Ostrzezenie);
                            wynik.Pominiete++;
                            continue;
                        }
                    }

                    Raport(postep, idx, suma, "Generowanie PDF", d, "Generowanie PDF...", domkniety: false);
                    _log.Loguj($"Przetwarzanie ({p.NazwaAkcji}): {d.Numer}...", ERodzajInfo.Informacja);

                    string pdfPath = "";
                    string bladPdf = null;
                    // PDF failures are caught here rather than by the outer handlers. They get
                    // their own message and leave the timeout counter unchanged.
                    try
                    {
                        pdfPath = _nexo.Dokumenty.GenerujPdf(d.Id, 
                            katalogPdf,
                            _profil.WzorzecWydruku,
                            _profil.WzorzecWydrukuZRabatem);
                        // A blank path, or a path with no file behind it, is treated the same as
                        // an exception from the generator.
                        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
                            bladPdf = "plik PDF nie powstał w katalogu „" + katalogPdf + "” — sprawdź prawa zapisu konta, na którym działa program";
                    }
                    catch (Exception ex)
                    {
                        bladPdf = ex.Message;
                    }

                    // Without a PDF no e-mail is sent and no marker is written, so the document is
                    // still selected on a later fetch.
                    if (bladPdf != null)
                    {
                        Raport(postep, idx, suma, "Błąd", d, "Błąd PDF: " + bladPdf, domkniety: true);
                        _log.Loguj($"BŁĄD: {d.Numer} — nie udało się przygotować PDF: {bladPdf}. " +
                                   "Wiadomość NIE została wysłana, bo wezwanie bez faktury nie ma sensu. Dokument nie został oznaczony w nexo — pójdzie przy następnym uruchomieniu, gdy przyczyna zniknie.", ERodzajInfo.Blednosc);
                        wynik.Bledy++;
                        continue;
                    }

                    // The positional false, false means not sent and not finished, so Zakonczone
                    // stays at idx - 1 while the mail is going out.
                    Raport(postep, idx, suma, "Wysyłanie", d, "Wysyłanie...", false, false);

                    string temat = PodstawZnaczniki(p.SzablonTemat, d);
                    string tresc = PodstawZnaczniki(p.SzablonTresc, d);
                    string adres = d.Email;

                    // A BladTimeoutSmtp from this call goes to the timeout handler and any other
                    // exception to the general one. Either way, no marker is written and Sukcesy
                    // is not increased.
                    modul_nexo.Klasy.EmailHelper.WyslijWiadomoscZZalacznikiem(_profil, adres, temat, tresc, pdfPath, true, true);

                    // Reset only after a successful send, so the limit counts timeouts with no
                    // success between them. Skips and PDF errors in between leave the count as it
                    // was.
                    timeoutySmtp = 0;
                    Raport(postep, idx, suma, "Wysłano", d, "Wysłano", wyslano: true);
                    _log.Loguj($"Wysłano ({p.NazwaAkcji}) do: {adres} — {d.Numer}.", ERodzajInfo.Sukces);
                    wynik.Sukcesy++;

                    // Demo sends are registered only after success, so skipped, failed or
                    // timed-out documents do not use up the demo quota.
                    if (UstawieniaGlobalne.Demo)
                        LicznikWysylekDemo.ZarejestrujWyslanie();

                    // Znacznik wysyłki w nexo zapisywany dopiero po wysłaniu wiadomości.
                    try
                    {
                        // A failure here does not undo the send. The document stays counted in
                        // Sukcesy and is also counted in BledyZnacznika.
                        var pole = p.WybierzPoleAdv(d);
                        _nexo.Dokumenty.Ustaw_WyslanoPoleWlasneAdv(d.Id, pole);
                        _log.Loguj($"Oznaczono wysyłkę w nexo (pole {pole}) dla {d.Numer}.", ERodzajInfo.Informacja);
                    }
                    catch (Exception ex)
                    {
                        // A second report for the same index overrides the earlier Wysłano status
                        // with the warning.
                        Raport(postep, idx, suma, "Wysłano", d, "Wysłano (uwaga: brak znacznika w nexo)", wyslano: true);
                        wynik.BledyZnacznika++;
                        _log.Loguj($"BŁĄD: {d.Numer} — e-mail wysłany, ale nie udało się zapisać znacznika wysyłki " +
                                   $"w nexo: {ex.Message}. Dokument wróci na listę przy następnym pobraniu i wiadomość " +
                                   $"pójdzie DRUGI RAZ, jeśli nie oznaczysz go ręcznie w nexo.", ERodzajInfo.Blednosc);
                    }
                }
                catch (modul_nexo.Klasy.BladTimeoutSmtp ex)
                {
                    // Timeouty SMTP liczone pod rząd — po serii przerywamy całą wysyłkę.
                    timeoutySmtp++;
                    Raport(postep, idx, suma, "Błąd", d, $"Błąd: {ex.Message}", wyslano: false);
                    _log.Loguj($"BŁĄD przy {d.Numer}: {ex.Message} — timeout {timeoutySmtp} z {LIMIT_TIMEOUTOW_SMTP} pod rząd.", ERodzajInfo.Blednosc);
                    wynik.Bledy++;
                    // Example: with LIMIT_TIMEOUTOW_SMTP at 10, ten timeouts in a row stop the run
                    // at the tenth. Nine timeouts followed by a success start the count again from
                    // zero.
                    if (timeoutySmtp >= LIMIT_TIMEOUTOW_SMTP)
                    {
                        wynik.PrzerwanoWatchdogSmtp = true;
                        // The break skips all remaining documents, which stay unmarked in nexo.
                        // The summary line after the loop is still logged.
                        AlarmWatchdogSmtp(p, wynik, idx, suma);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Inny błąd przerywa serię timeoutów.
                    timeoutySmtp = 0;
                    Raport(postep, idx, suma, "Błąd", d, $"Błąd: {ex.Message}", wyslano: false);
                    _log.Loguj($"BŁĄD przy {d.Numer}: {ex.Message}", ERodzajInfo.Blednosc);
                    wynik.Bledy++;
                }
            }

            // Logs the text form of WynikWysylki with the final counters. This line is reached
            // after normal completion, cancellation or a watchdog stop alike.
            _log.Loguj($"Zakończono. {wynik}", ERodzajInfo.Start);
            return wynik;
        }

        /// <summary>
        /// Przerwanie wysyłki przez watchdog SMTP — wpis w logu i powiadomienie
        /// Windows dla operatora.
        /// </summary>
        private void AlarmWatchdogSmtp(ParametryWysylki p, WynikWysylki wynik, int zatrzymanoNa, int suma)
        {
            // Host and port are joined only for the log and notification text.
            string serwer = _profil.Email_SmtpHost + ":" + _profil.Email_SmtpPort;
            _log.Loguj($"WATCHDOG SMTP: przerwano wysyłkę ({p.NazwaAkcji}) — serwer {serwer} nie odpowiedział " +
                       $"{LIMIT_TIMEOUTOW_SMTP} razy pod rząd. Zatrzymano na dokumencie {zatrzymanoNa} z {suma}. " +
                       $"Dokumenty, do których nie doszła wysyłka, NIE zostały oznaczone w nexo i pójdą przy " +
                       $"następnym uruchomieniu — nic nie przepadło. Sprawdź dostępność serwera poczty i " +
                       $"ustawienia SMTP w profilu.", ERodzajInfo.Blednosc);
            // wynik.Sukcesy is the number sent before the stop. suma is the full list length,
            // including documents that were skipped.
            NotyfikacjaWindows.Pokaz("Monitor płatności — przerwano wysyłkę",
                $"Serwer SMTP {serwer} nie odpowiada. Profil \"{_profil.NazwaProfilu}\", {p.NazwaAkcji}: " +
                $"wysłano {wynik.Sukcesy} z {suma}, reszta pójdzie przy następnym uruchomieniu. " +
                $"Szczegóły w logu programu.");
        }

        /// <summary>
        /// Zakonczone equals aktualny when the document is finished (skipped, sent or failed) and
        /// aktualny - 1 while it is still being worked on. Example: document 4 of 10 generating its
        /// PDF reports 3 done out of 10.
        /// </summary>
        private static void Raport(IProgress<Postep> postep, int aktualny, int suma, string etap, DokumentInfo dok, string statusDok, bool wyslano = false, bool domkniety = true)
        {
            postep?.Report(new Postep
            {
                Aktualny = aktualny,
                Zakonczone = domkniety ? aktualny : aktualny - 1,
                Suma = suma,
                Etap = etap,
                Dokument = dok,
                StatusDokumentu = statusDok,
                Wyslano = wyslano
            });
        }

        /// <summary>Podstawia dane dokumentu za znaczniki w szablonie tematu lub treści.</summary>
        public static string PodstawZnaczniki(string szablon, DokumentInfo d)
        {
            // A null or empty template gives an empty string. Placeholders match exactly and
            // case-sensitively. Dates use dd.MM.yyyy and the amount uses N2 (two decimals with
            // group separators) under the current culture. A null Numer or KontrahentNazwa removes
            // its placeholder.
            if (string.IsNullOrEmpty(szablon)) return "";
            return szablon
                .Replace("<<Numer>>",            d.Numer)
                .Replace("<<DataWystawienia>>",  d.DataWystawienia.ToString("dd.MM.yyyy"))
                .Replace("<<TerminPlatnosci>>",  d.TerminPlatnosci.ToString("dd.MM.yyyy"))
                .Replace("<<Kwota>>",            d.KwotaBrutto.ToString("N2"))
                .Replace("<<Kontrahent>>",       d.KontrahentNazwa);
        }
    }
}
