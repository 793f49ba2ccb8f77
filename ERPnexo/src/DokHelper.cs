/*
 * Creates sales VAT invoices from incoming orders, exports sales documents to PDF, and finds
 * receivables that need a payment reminder or a dunning letter. The constructor resolves every
 * manager once from nexoHelper.Sfera, and all later calls share those instances. The search
 * methods skip documents whose advanced custom date fields already hold a send date. After a
 * message goes out, the caller stamps that field with Ustaw_WyslanoPoleWlasneAdv, so the next
 * search leaves the document out. Progress and log messages go out through optional callbacks, and
 * any exception they throw is swallowed.
 */
#pragma warning disable CS8618
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable IDE0090

using System.Collections.Generic;

using Dokumenty;

using InsERT;

using InsERT.Moria.Bank;
using InsERT.Moria.Dokumenty;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Kasa;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.ModelDanych.Sprzedaz;
using InsERT.Moria.ModelOrganizacyjny;
using InsERT.Moria.PolaWlasne;
using InsERT.Moria.PolaWlasne2;
using InsERT.Moria.Rozrachunki;
using InsERT.Moria.Sfera;
using InsERT.Moria.Wydruki;
using InsERT.Moria.Wydruki.Enums;
using InsERT.Mox.ObiektyBiznesowe;

using Orders;

using System.Linq;

using static ERPnexo.NexoHelper;

namespace ERPnexo
{
    public class DokHelper
    {
		/// <summary>
		/// Reports progress as idx out of suma. RaportujPostep passes (0, 0) for phase steps that
		/// have no item count yet.
		/// </summary>
		public delegate void PostepPrac(int idx, int suma);
        public delegate void PostepPracZOpisem(int idx, int suma, string? opisOperacji = null);
        /// <summary>
        /// Both hooks are raised by RaportujPostep on every report, so a subscriber can listen to
        /// either one.
        /// </summary>
        public PostepPrac? OnPostepPrac;
        public PostepPracZOpisem? OnPostepPracZOpisem;
        private NexoHelper nexoHelper;
        private IKonfiguracje KonfiguracjeDokumentow;
        private IMagazyny magazynyManager;
        private IDokumentySprzedazy dokumentySprzedazyManager;
        private IKategorieDokumentow kategorieDokumentowManager;
        private IFormyPlatnosci formyPlatnosciManager;
        private IOperacjeBankowe operacjeBankoweManager;
        private IWydruki wydrukiManager;
        private IRozrachunki rozrachunkiManager;
        private IPolaWlasne polaWlasneManager;
        private IZaawansowanePolaWlasne zaawansowanePolaWlasneManager;


        /// <summary>
        /// Names of advanced custom date fields on sales documents that hold the date a reminder,
        /// first dunning or second dunning was sent. SprawdzCzyJestPoleAdvDS checks that they exist
        /// with type Data before any search runs.
        /// </summary>
        public const string NazwaPolaAdvPrzypomnien1 = "AIT_MP_Przypomnienie1";
        public const string NazwaPolaAdvMonit1 = "AIT_MP_Monit1";
        public const string NazwaPolaAdvMonit2 = "AIT_MP_Monit2";

        /// <summary>
        /// When set, each log message is passed to the worker as the userState of a progress report
        /// with percent 0.
        /// </summary>
        public System.ComponentModel.BackgroundWorker? Worker { get; set; }
        public Action<WiadomoscLoga>? OnLog { get; set; }

        /// <summary>
        /// Each sink sits in its own try, so a failing worker or handler cannot stop the processing
        /// loop or block the other sink.
        /// </summary>
        private void Loguj(WiadomoscLoga w)
        {
            // BackgroundWorker.ReportProgress w UI
            try { Worker?.ReportProgress(0, w); } catch { }
            try { OnLog?.Invoke(w); } catch { }
        }

        /// <summary>
        /// Both callbacks are guarded separately, so an exception in a progress handler never
        /// aborts a search.
        /// </summary>
        private void RaportujPostep(int idx, int suma, string? opisOperacji = null)
        {
            try { OnPostepPrac?.Invoke(idx, suma); } catch { }
            try { OnPostepPracZOpisem?.Invoke(idx, suma, opisOperacji); } catch { }
        }


        /// <summary>
        /// The Sfera session in nexoHelperCore must already be open, because every manager is
        /// requested here and reused by all methods.
        /// </summary>
        public DokHelper(NexoHelper nexoHelperCore)
        {
            nexoHelper = nexoHelperCore;
            KonfiguracjeDokumentow = nexoHelper.Sfera.PodajObiektTypu<IKonfiguracje>();
            magazynyManager = nexoHelper.Sfera.PodajObiektTypu<IMagazyny>();
            dokumentySprzedazyManager = nexoHelper.Sfera.PodajObiektTypu<IDokumentySprzedazy>();
            kategorieDokumentowManager = nexoHelper.Sfera.PodajObiektTypu<IKategorieDokumentow>();
            formyPlatnosciManager = nexoHelper.Sfera.PodajObiektTypu<IFormyPlatnosci>();
            operacjeBankoweManager = nexoHelper.Sfera.PodajObiektTypu<IOperacjeBankowe>();
            wydrukiManager = nexoHelper.Sfera.PodajObiektTypu<IWydruki>();
            rozrachunkiManager = nexoHelper.Sfera.PodajObiektTypu<IRozrachunki>();
            polaWlasneManager = nexoHelper.Sfera.PodajObiektTypu<IPolaWlasne>();
            zaawansowanePolaWlasneManager = nexoHelper.Sfera.PodajObiektTypu<IZaawansowanePolaWlasne>();
		}

        /// <summary>
        /// Finds or creates the customer, then builds a one-line invoice for the licensed product,
        /// sets descriptions, category and payment, and saves. Returns the new document Id and its
        /// full signature. Every failure is rethrown with a prefix, and only the message text is
        /// carried forward.
        /// </summary>
        public (int _nexoId, string _nexoKod) DodajFaktureSprzedazy(OrderModel order)
        {
            try
            {
                // znajdz podmiot
                Podmiot podmiot = UstalPodmiot(order);

				// tworzenie dokumentu
				using (IDokumentSprzedazy dokSprzedazy = dokumentySprzedazyManager.Utworz(KonfiguracjeDokumentow.DaneDomyslne.FakturaVAT))
				{
					// The customer comes from UstalPodmiot, which may have just created or updated
					// it.
					dokSprzedazy.Dane.Podmiot = podmiot;

                    // ustawianie magazynu
                    if (Ustawienia.WybranyMagazyn is not null)
						dokSprzedazy.Dane.Magazyn = Ustawienia.WybranyMagazyn;

					// data wprowadzenia
					DateTime? dataSprzedazy = null;
					// DateTime.Parse uses the current culture. On failure the raw text is put in
					// the message, so the caller sees the exact value that was rejected.
					try
					{
						dataSprzedazy = DateTime.Parse(order.DataPotwierdzenia);
					}
					catch (Exception ex)
					{
						throw new Exception($"Błąd odczytu daty sprzedaży [{order.DataPotwierdzenia}]: {ex.Message}");
                    }

                    // The entry date is the moment of creation. The sale date is the order
                    // confirmation date.
                    dokSprzedazy.Dane.DataWprowadzenia = DateTime.Now;
                    dokSprzedazy.Dane.DataSprzedazy = dataSprzedazy.Value;

                    // dodawanie pozycji
                    Asortyment asortyment = UstalAsortyment(order);
					// Each invoice holds exactly one position, for the product matched by the
					// license's program symbol.
					PozycjaDokumentu pozycja = dokSprzedazy.Pozycje.Dodaj(asortyment.Id);

					// cena brutto po rabacie
					pozycja.Cena.BruttoPoRabacie = order.WartoscBrutto;
					dokSprzedazy.Przelicz();

					// jezeli podmiot z bazy ma inny NIP niz jest w zamowieniu ustawionym na fakture
					// dodatkowy opis w pozycji
					string NIPpodmiotu = podmiot.NIPSformatowany.Replace("-", "").Replace(" ", "");
					string NIPlicencji = order.DaneLic.NIP.Replace("-", "").Replace(" ", "");

					// When the NIPs match, the "Klucz:" line is appended with += to whatever
					// description the position already holds.
					if (NIPpodmiotu != NIPlicencji)
						pozycja.Opis = $"NIP: {NIPlicencji}{Environment.NewLine}";

					pozycja.Opis += $"Klucz: {order.DaneLic.Klucz}";

					// opis faktury - podtytul
					if (order.NumerProformy.IsNotEmpty())
						dokSprzedazy.Dane.Podtytul = $"Do {order.NumerProformy}";

					// The remark prefix tells partner orders from others: order 42 gives "P_ID:
					// 42" for a partner and "ID: 42" otherwise.
					if (order.TypZamowienia == "Partner")
						dokSprzedazy.Dane.Uwagi = $"P_ID: {order.ID}";
					else
						dokSprzedazy.Dane.Uwagi = $"ID: {order.ID}";

					// The category name is matched case-insensitively. A missing category is only
					// logged, and the invoice is still saved.
					var kategoriaDokumentu = kategorieDokumentowManager.Dane.Wszystkie(x => x.Nazwa.ToLower() == order.Kategoria.ToLower()).FirstOrDefault();

					if (kategoriaDokumentu is not null)
						dokSprzedazy.Dane.KategoriaDokumentu = kategoriaDokumentu;
					else
						Loguj(new WiadomoscLoga($"Nie znaleziono kategorii dokumentu: {order.Kategoria}", ERodzajInfo.Blad));

					// formy platnosci
					var formaPlatnosci = formyPlatnosciManager.Dane.Wszystkie(x => x.Nazwa.ToLower() == order.FormaPlatnosci.ToLower()).FirstOrDefault();

					// A missing payment form stops the invoice, unlike a missing category.
					if (formaPlatnosci is null)
						throw new Exception($"Nie znaleziono formy płatności: {order.FormaPlatnosci}");

					// obsługa płatności
					if (formaPlatnosci.Nazwa.ToLower() == "payu")
					{
						// Payu payments are recorded as immediate.
						dokSprzedazy.Platnosci.DodajPlatnoscNatychmiastowa(formaPlatnosci);
					}
					else if (formaPlatnosci.Nazwa.ToLower() == "przedpłata")
					{
						// Prepayment is also immediate.
						dokSprzedazy.Platnosci.DodajPlatnoscNatychmiastowa(formaPlatnosci);
					}
					else if (formaPlatnosci.Nazwa.ToLower() == "przelew 7 dni")
					{
						// "przelew 7 dni" is the only deferred payment.
						dokSprzedazy.Platnosci.DodajPlatnoscOdroczona(formaPlatnosci);
					}
					else
					{
						throw new Exception($"Nieobsługiwana forma płatności: {order.FormaPlatnosci}");
					}

					// zapisywanie dokumentu
					if (!dokSprzedazy.Zapisz())
					{
						// The error text comes from Rozszerzenia.getBledy after WypiszBledy has
						// been called on the failed document.
						dokSprzedazy.WypiszBledy();
						throw new Exception($"Błąd zapisu faktury do zamówienia [{order.ID}]: {Rozszerzenia.getBledy()}");
					}
					else
					{
                        // The Id and signature are read after a successful save, so they refer to
                        // the stored document.
                        int nexoId = dokSprzedazy.Dane.Id;
                        string nexoKod = dokSprzedazy.Dane.NumerWewnetrzny.PelnaSygnatura;
                        return (nexoId, nexoKod);
					}
				}
			}
			catch (Exception e)
            {
                throw new Exception($"Błąd podczas dodawania faktury sprzedaży: {e.Message}");
            }
        }

        /// <summary>
        /// Exports a sales document to PDF in the folder given by path and returns the expected
        /// file path.
        /// </summary>
        public string GenerujPdf(int idDok, string path, string? wzorzec = null, string? wzorzecZRabatem = null)
        {
            string pelnaSciezkaDoPliku = null;

			// odczyt dokumentu z bazy
			DokumentDS nexoDokument = dokumentySprzedazyManager.Dane.Wszystkie().FirstOrDefault(x => x.Id == idDok);

			if (nexoDokument is null)
				throw new Exception($"Nie znaleziono dokumentu o ID: {idDok}");

			using (IWydruk wydruk = wydrukiManager.Utworz(TypWzorcaWydruku.WydrukDokumentu))
			{
                wydruk.ObiektDoWydruku = nexoDokument;

            // Wybór wzorca zależny od rabatów na pozycjach faktury
            string? nazwaWzorca = CzyMaRabaty(nexoDokument) ? wzorzecZRabatem : wzorzec;

            // A blank name, or the WzorzecDomyslny label, keeps the printout's default template. A
            // name not found among DostepneWzorce also keeps the default silently.
            if (!string.IsNullOrWhiteSpace(nazwaWzorca) && nazwaWzorca != WzorzecDomyslny)
            {
                var wybranyWzorzec = wydruk.ParametryDrukowania.DostepneWzorce.FirstOrDefault(x => x.Nazwa == nazwaWzorca);
                if (wybranyWzorzec is not null)
                    wydruk.ParametryDrukowania.WybranyWzorzec = wybranyWzorzec;
            }

            // The file name is the document signature with unsuitable characters replaced by '_'
            // through Funkcje.UstawNazwePliku.
            wydruk.ParametryDrukowania.NazwaDokumentuUzytkownika = Funkcje.UstawNazwePliku(nexoDokument.NumerWewnetrzny.PelnaSygnatura ?? "", '_');
				wydruk.ParametryDrukowania.SciezkaEksportu = path;
				// An existing file with the same name is overwritten.
				wydruk.ParametryDrukowania.ZastapPliki = true;
				wydruk.Eksport();

				// The returned path is built from the folder and file name, not read back from the
				// export.
				pelnaSciezkaDoPliku = Path.Combine(path, wydruk.ParametryDrukowania.NazwaDokumentuUzytkownika + ".pdf");
            }

            return pelnaSciezkaDoPliku;
        }

        /// <summary>
        /// Returns open receivables with a payment date exactly iloscDni days from today that have
        /// not yet had a reminder, each with a customer e-mail.
        /// </summary>
        public List<DokumentInfo> DokumentySprzedazyZTerminemPlatnosciZa(int iloscDni, CancellationToken ct = default)
        {
            List<DokumentInfo> wynik = new List<DokumentInfo>();

            // Example: at 15:30 on the 10th with iloscDni 3, the window is from the 13th 00:00 up
            // to, but not including, the 14th 00:00.
            DateTime szukanyDzienPoczatek = DateTime.Now.AddDays(iloscDni).Date;
            DateTime szukanyDzienKoniec = szukanyDzienPoczatek.AddDays(1);
            // Only receivables whose Typ equals this value are selected.
            byte typ = 1;

            ct.ThrowIfCancellationRequested();
            RaportujPostep(0, 0, "Sprawdzanie pól własnych w nexo");
            // Fails early with setup instructions if the reminder field is missing or is not a
            // date field.
            SprawdzCzyJestPoleAdvDS(NazwaPolaAdvPrzypomnien1);

            ct.ThrowIfCancellationRequested();
            RaportujPostep(0, 0, "Wyszukiwanie nierozliczonych należności");
            // Keeps unpaid receivables that are linked to a document and a customer and have at
            // least one position due inside the window.
            List<Rozrachunek> listaBezWyslanychPrzypomnien = rozrachunkiManager.Dane.Wszystkie()
                .Where(x => x.Typ == typ && x.Dokument != null && x.KwotaNierozliczona > 0 && x.Podmiot_Id.HasValue && x.Pozycje.Count > 0 && x.Pozycje.Any(p => p.TerminPlatnosci.HasValue && p.TerminPlatnosci.Value >= szukanyDzienPoczatek && p.TerminPlatnosci.Value < szukanyDzienKoniec)).ToList<Rozrachunek>();

            List<int?> doZaplatyDokIds = listaBezWyslanychPrzypomnien.Select(x => x.Dokument?.Id).ToList();

            ct.ThrowIfCancellationRequested();
            RaportujPostep(0, 0, "Odfiltrowywanie wysłanych już przypomnień");
            // AsEnumerable makes the custom-field check run in memory on the loaded documents. A
            // document is kept only while its reminder date is empty.
            List<DokumentDS> listaBezWyslanychPrzypomnien2 = dokumentySprzedazyManager.Dane.Wszystkie().Where(x => doZaplatyDokIds.Contains(x.Id)).AsEnumerable<DokumentDS>().Where(x => x.PolaWlasneAdv2?.Get<DateTime?>(NazwaPolaAdvPrzypomnien1) == null).ToList<DokumentDS>();
            // Narrows the receivables to those whose document passed the reminder-field filter.
            listaBezWyslanychPrzypomnien = listaBezWyslanychPrzypomnien.Where(x => listaBezWyslanychPrzypomnien2.Any(d => d.Id == x.Dokument?.Id)).ToList<Rozrachunek>();

            int suma = listaBezWyslanychPrzypomnien.Count;
            int idx = 0;
            foreach (Rozrachunek rozrachunek in listaBezWyslanychPrzypomnien)
            {
                ct.ThrowIfCancellationRequested();
                RaportujPostep(++idx, suma, "Wczytywanie danych kontrahentów");

                try
                {
                    // A null document date or payment date makes .Value throw. The catch below
                    // logs the error and skips that receivable.
                    DokumentInfo d = new DokumentInfo()
                    {
                        Id = rozrachunek.Dokument.Id,
                        DataWystawienia = rozrachunek.DataDokumentuZrodlowego.Value,
                        KontrahentNip = rozrachunek.Podmiot.NIPSformatowany,
                        KontrahentNazwa = rozrachunek.Podmiot.NazwaSkrocona,
                        KwotaBrutto = rozrachunek.KwotaPozostala,
                        Numer = rozrachunek.DokumentZrodlowy,
                        TerminPlatnosci = rozrachunek.TerminPlatnosci().Value,
                        Waluta = rozrachunek.Dokument.Waluta.Symbol
                    };

                    // A primary e-mail contact is preferred, then any e-mail contact. With
                    // neither, the document is logged and left out.
                    var email = rozrachunek.Podmiot.Kontakty.FirstOrDefault(x => x.Rodzaj.Nazwa == "e-mail" && x.Podstawowy)?.Wartosc;
                    if (string.IsNullOrWhiteSpace(email))
                        email = rozrachunek.Podmiot.Kontakty.FirstOrDefault(x => x.Rodzaj.Nazwa == "e-mail")?.Wartosc;

                    if (email.IsNotEmpty())
                        d.Email = email;
                    else
                        throw new Exception($"Brak adresu e-mail kontrahenta.");

                    wynik.Add(d);
                }
                catch (Exception ex)
                {
                    // Each failing receivable is logged and skipped, so one bad record does not
                    // end the search.
                    Loguj(new WiadomoscLoga($"Błąd pobierania dokumentu do przypomnienia o płatności. Dokument: {rozrachunek.Dokument.NumerWewnetrzny.PelnaSygnatura}: {ex.Message}", ERodzajInfo.Blad));
                }
            }

            return wynik;
        }

        /// <summary>
        /// Returns overdue receivables that are due either a first dunning or a second one, each
        /// with a customer e-mail.
        /// </summary>
        public List<DokumentInfo> DokumentySprzedazySpoznionyTerminPlatnosci(int minimalnaIloscDniSpoznienia, int iloscDniOdMonitu1 = 7, CancellationToken ct = default)
        {
            List<DokumentInfo> wynik = new List<DokumentInfo>();

            // Example: on the 20th with minimalnaIloscDniSpoznienia 14, the bound is the 7th
            // 00:00. A due date on the 6th or earlier is at least 14 days late.
            DateTime dataGranicznaSufit = DateTime.Now.AddDays(-minimalnaIloscDniSpoznienia).Date.AddDays(1);
            // dokumenty ktore maja termin platnosci wczesniej niż sufit mają więcej niż minimalną iloma spoznienia dla wysłania monitu 1
            DateTime dataGranicznaMonit1 = DateTime.Now.AddDays(-iloscDniOdMonitu1).Date;
            byte typ = 1;

            ct.ThrowIfCancellationRequested();
            RaportujPostep(0, 0, "Sprawdzanie pól własnych w nexo");
            SprawdzCzyJestPoleAdvDS(NazwaPolaAdvMonit1);
            SprawdzCzyJestPoleAdvDS(NazwaPolaAdvMonit2);

            ct.ThrowIfCancellationRequested();
            RaportujPostep(0, 0, "Wyszukiwanie przeterminowanych należności");
            // A receivable with no positions fails Any, so no count check is needed here.
            List<Rozrachunek> listaBezWyslanychPrzeterminowanych = rozrachunkiManager.Dane.Wszystkie()
                .Where(x => x.Typ == typ && x.Dokument != null && x.KwotaNierozliczona > 0 && x.Podmiot_Id.HasValue && x.Pozycje.Any(p => p.TerminPlatnosci.HasValue && p.TerminPlatnosci.Value < dataGranicznaSufit)).ToList<Rozrachunek>();

            List<int?> doZaplatyDokIds = listaBezWyslanychPrzeterminowanych.Select(x => x.Dokument?.Id).ToList();

            ct.ThrowIfCancellationRequested();
            RaportujPostep(0, 0, "Odfiltrowywanie wysłanych już monitów");
            // First-dunning candidates are documents with an empty Monit1 field.
            List<DokumentDS> listaBezWyslanychMonitow1 = dokumentySprzedazyManager.Dane.Wszystkie().Where(x => doZaplatyDokIds.Contains(x.Id)).AsEnumerable<DokumentDS>().Where(x => x.PolaWlasneAdv2?.Get<DateTime?>(NazwaPolaAdvMonit1) == null).ToList<DokumentDS>();

            ct.ThrowIfCancellationRequested();
            // szukanie dokumentow ktore maja wslany monit 1 i spelniaja warunki do wysłania monitu 2
            List<DokumentDS> listaBezWyslanychMonitow2 = dokumentySprzedazyManager.Dane.Wszystkie().Where(x => doZaplatyDokIds.Contains(x.Id)).AsEnumerable<DokumentDS>().Where(x => x.PolaWlasneAdv2?.Get<DateTime?>(NazwaPolaAdvMonit2) == null
                &&
                (x.PolaWlasneAdv2?.Get<DateTime?>(NazwaPolaAdvMonit1)).HasValue && x.PolaWlasneAdv2?.Get<DateTime?>(NazwaPolaAdvMonit1) < dataGranicznaMonit1).ToList<DokumentDS>();

            // Keeps receivables whose document is in either candidate list.
            listaBezWyslanychPrzeterminowanych = listaBezWyslanychPrzeterminowanych.Where(x => listaBezWyslanychMonitow1.Any(d => d.Id == x.Dokument?.Id) || listaBezWyslanychMonitow2.Any(d => d.Id == x.Dokument?.Id)).ToList<Rozrachunek>();

            int suma = listaBezWyslanychPrzeterminowanych.Count;
            int idx = 0;
            foreach (Rozrachunek rozrachunek in listaBezWyslanychPrzeterminowanych)
            {
                ct.ThrowIfCancellationRequested();
                RaportujPostep(++idx, suma, "Wczytywanie danych kontrahentów");

                try
                {
                    // Missing dates fall back to defaults instead of throwing, so here they do not
                    // drop the receivable as they do in the reminder search.
                    DokumentInfo d = new DokumentInfo()
                    {
                        Id = rozrachunek.Dokument.Id,
                        DataWystawienia = rozrachunek.DataDokumentuZrodlowego ?? DateTime.MinValue,
                        KontrahentNip = rozrachunek.Podmiot.NIPSformatowany,
                        KontrahentNazwa = rozrachunek.Podmiot.NazwaSkrocona,
                        KwotaBrutto = rozrachunek.KwotaPozostala,
                        Numer = rozrachunek.DokumentZrodlowy,
                        TerminPlatnosci = rozrachunek.TerminPlatnosci().GetValueOrDefault(),
                        Waluta = rozrachunek.Dokument.Waluta.Symbol,
                        Monit1 = listaBezWyslanychMonitow2.FirstOrDefault(x => x.Id == rozrachunek.Dokument.Id)?.PolaWlasneAdv2?.Get<DateTime?>(NazwaPolaAdvMonit1)
                    };

                    // The contact set for collection mailings is tried first, then the primary
                    // e-mail, then any e-mail contact.
                    var email = rozrachunek.Podmiot.KontaktEmailDoWysylkiWindykacji?.Wartosc;
                    if (string.IsNullOrWhiteSpace(email))
                        email = rozrachunek.Podmiot.Kontakty.FirstOrDefault(x => x.Rodzaj.Nazwa == "e-mail" && x.Podstawowy)?.Wartosc;
                    if (string.IsNullOrWhiteSpace(email))
                        email = rozrachunek.Podmiot.Kontakty.FirstOrDefault(x => x.Rodzaj.Nazwa == "e-mail")?.Wartosc;

                    if (string.IsNullOrWhiteSpace(email))
                        throw new Exception($"Brak adresu e-mail kontrahenta.");
                    else
                        d.Email = email;

                    wynik.Add(d);
                }
                catch (Exception ex)
                {
                    // Reading the number is guarded so that building the log text cannot throw. It
                    // falls back to DokumentZrodlowy, then to "Nieznany".
                    string nrDok = "Nieznany";
                    try { nrDok = rozrachunek.Dokument?.NumerWewnetrzny?.PelnaSygnatura ?? rozrachunek.DokumentZrodlowy; } catch { }
                    Loguj(new WiadomoscLoga($"Błąd pobierania dokumentu do przypomnienia o płatności. Dokument: {nrDok}: {ex.Message}", ERodzajInfo.Blad));
                }
            }

            return wynik;
        }

        /// <summary>
        /// Writes the current time into the named date field and saves the document. It returns
        /// true on success and throws otherwise, so the shown paths never return false. Passing one
        /// of the three field names makes later searches exclude the document.
        /// </summary>
        public bool Ustaw_WyslanoPoleWlasneAdv(int dokId, string nazwaPolaAdvDlaDS)
        {
            try
            {
                using (IDokumentSprzedazy dokSpr = dokumentySprzedazyManager.Znajdz(x => x.Id == dokId))
                {
                    if (dokSpr is null)
                        throw new Exception($"Nie znaleziono dokumentu o ID: {dokId}");
                    // The value is set through the advanced custom field API, so the field must
                    // exist on sales documents with type Data.
                    dokSpr.Dane.PolaWlasneAdv2.Set<DateTime>(nazwaPolaAdvDlaDS, DateTime.Now);

                    if (dokSpr.Zapisz())
                        return true;

                    dokSpr.WypiszBledy();
                    // The save errors become the message, and the outer catch adds the field name
                    // to it.
                    throw new Exception($"{Rozszerzenia.getBledy()}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Błąd podczas ustawiania pola [{nazwaPolaAdvDlaDS}]: {ex.Message}");
            }
        }

        /// <summary>
        /// A label, not a real template name. GenerujPdf treats it as "keep the default", and
        /// DostepneWzorceWydrukuDS lists it first.
        /// </summary>
        public const string WzorzecDomyslny = "Domyślny";

        /// <summary>
        /// Opens a temporary document printout only to read its template names, which are sorted by
        /// name after the default label.
        /// </summary>
        public List<string> DostepneWzorceWydrukuDS()
        {
            var wzorce = new List<string>();
            wzorce.Add(WzorzecDomyslny);

            try
            {
                using (IWydruk wydruk = wydrukiManager.Utworz(TypWzorcaWydruku.WydrukDokumentu))
                {
                    foreach (var wzorzec in wydruk.ParametryDrukowania.DostepneWzorce.OrderBy(x => x.Nazwa))
                    {
                        wzorce.Add(wzorzec.Nazwa);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Błąd podczas pobierania dostępnych wzorców wydruku: {ex.Message}");
            }

            return wzorce;
        }

        /// <summary>
        /// True as soon as any position has a percentage discount or a value discount above zero. A
        /// document without positions gives false.
        /// </summary>
        private bool CzyMaRabaty(DokumentDS dokument)
        {
            bool maRabaty = false;
            foreach (var pozycja in dokument.Pozycje)
            {
                if (pozycja.Cena.RabatProcent > 0 || pozycja.Cena.RabatWartosc > 0)
                {
                    maRabaty = true;
                    break;
                }
            }
            return maRabaty;
        }

        /// <summary>
        /// Looks up the customer from the invoice data and creates it when not found. A failure to
        /// look up or create is rethrown and stops the invoice.
        /// </summary>
        private Podmiot UstalPodmiot(OrderModel order)
        {
            // znajdz podmiot
            Podmiot podmiot = null;
            try
            {
                podmiot = nexoHelper.Podmioty.ZnajdzKontrahenta(order.DaneFV);
            }
            catch (Exception e)
            {
                throw new Exception($"Błąd podczas wyszukiwania podmiotu: {e.Message}");
            }

            if (podmiot is null)
            {
                // tworzenie nowego podmiotu
                try
                {
                    podmiot = nexoHelper.Podmioty.DodajPodmiot(order.DaneFV);
                }
                catch (Exception e)
                {
                    throw new Exception($"Błąd podczas dodawania podmiotu: {e.Message}");
                }
            }
            else
            {
                // aktualizowanie podmiotu
                try
                {
                    // An existing customer is updated only when both name and full address are
                    // present, so partial order data cannot overwrite it.
                    if (!string.IsNullOrWhiteSpace(order.DaneFV.Nazwa) &&
                        !string.IsNullOrWhiteSpace(order.DaneFV.AdresPelny))
                    {
                        podmiot = nexoHelper.Podmioty.AktualizujPodmiot(order.DaneFV, podmiot);
                    }
                }
                catch (Exception e)
                {
                    // A failed update is only logged, and the invoice continues with the customer
                    // as found.
                    Loguj(new WiadomoscLoga($"Błąd podczas aktualizacji podmiotu: {e.Message}", ERodzajInfo.Blad));
                }
            }
            return podmiot;
        }

        /// <summary>
        /// Matches the product by the license's program symbol, using the mode set in
        /// Ustawienia.RozpoznajTowaryWg.
        /// </summary>
        private Asortyment UstalAsortyment(OrderModel order)
        {
            try
            {
                var asortyment = nexoHelper.Asortymenty.ZnajdzTowar(order.DaneLic.Program, Ustawienia.RozpoznajTowaryWg, true);
                if (asortyment is null)
                    throw new Exception($"Nie znaleziono asortymentu o symbolu [{order.DaneLic.Program}]");

                return asortyment;
            }
            catch (Exception e)
            {
                // The not-found error is wrapped too, so the message reads "Błąd podczas
                // wyszukiwania asortymentu: Nie znaleziono asortymentu o symbolu [...]".
                throw new Exception($"Błąd podczas wyszukiwania asortymentu: {e.Message}");
            }
        }
        /// <summary>
        /// Checks that the named advanced field exists on sales documents with type Data. The
        /// messages tell the user how to fix the setup in nexo.
        /// </summary>
        private void SprawdzCzyJestPoleAdvDS(string nazwaPola)
        {
            var p = zaawansowanePolaWlasneManager.PobierzZaawansowanePolaWlasne<DokumentDS>().FirstOrDefault(x => x.Nazwa == nazwaPola);
            if (p is null)
                throw new Exception($"Dokumenty sprzedaży w nexo nie mają pola własnego zaawansowanego o nazwie \"{nazwaPola}\".\n\nTo w nim program zapisuje datę wysyłki — bez niego nie wiedziałby, komu już wysłał, i przy kolejnym uruchomieniu ten sam dokument poszedłby do kontrahenta ponownie.\n\nPole trzeba utworzyć w nexo — typ: data. Nazwa musi zgadzać się co do znaku.");
            // Without the null check above, p.Typ would throw a null reference instead of the
            // explanatory message.
            if (p.Typ != InsERT.Moria.PolaWlasne2.TypSkalarnyZaawansowanegoPolaWlasnego.Data)
                throw new Exception($"Pole własne zaawansowane \"{nazwaPola}\" w nexo ma typ [{p.Typ.ToString()}], a musi mieć typ [Data].\n\nProgram zapisuje w nim datę wysyłki — na polu innego typu odczyt kończy się błędem.\n\nTyp pola trzeba zmienić w nexo.");
        }

    }
}
