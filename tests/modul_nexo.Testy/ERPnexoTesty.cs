/*
 * Tests NexoHelper end to end against saved test databases: the list of invoices due soon and the
 * list of overdue ones, setting the sent-marker fields, PDF export with a choice of template,
 * creating a sales invoice from an order, and login with dictionary lists. Each test builds its
 * data with BazaTestowa, saves it, logs in by the returned name and checks the helper's results.
 * Several tests log in again on the same name to check what was actually saved.
 */
using ERPnexo;
using InsERT.Moria.ModelDanych;
using Orders;
using Xunit;

namespace modul_nexo.Testy
{
    public class ERPnexoTesty
    {
        /// <summary>
        /// Six invoices that differ in one thing each: primary e-mail, only a non-primary e-mail,
        /// no e-mail, due in 4 days, fully paid, already marked with the first reminder. Only the
        /// first two may be listed, in insertion order.
        /// </summary>
        [Fact]
        public void Przypomnienia_TerminZaNDni_NierozliczoneBezZnacznika_PreferencjaEmaila()
        {
            var baza = BazaTestowa.Nowa();
            var podstawowy = baza.DodajFakture("inny@klient.pl", 3);
            // DodajFakture added this contractor last, and its e-mail is Kontakty[0]. Demoting
            // that e-mail and adding a primary one checks that the primary address wins over the
            // one added earlier.
            baza.Podmioty.Last().Kontakty[0].Podstawowy = false;
            baza.Podmioty.Last().Kontakty.Add(new Kontakt { Rodzaj = new RodzajKontaktu { Nazwa = "e-mail" }, Wartosc = "glowny@klient.pl", Podstawowy = true });
            var niePodstawowy = baza.DodajFakture("b@klient.pl", 3);
            baza.Podmioty.Last().Kontakty[0].Podstawowy = false;
            var bezEmaila = baza.DodajFakture(null, 3);
            baza.DodajFakture("inny-dzien@klient.pl", 4);
            baza.DodajFakture("zaplacone@klient.pl", 3);
            // An unsettled amount of zero means paid, so this invoice must drop out even though
            // its due date matches.
            baza.Rozrachunki.Last().KwotaNierozliczona = 0;
            baza.DodajFakture("juz@klient.pl", 3).PolaWlasneAdv2[DokHelper.NazwaPolaAdvPrzypomnien1] = DateTime.Today;
            var nexo = BazaTestowa.Zaloguj(baza.Zapisz());
            var log = new List<WiadomoscLoga>();
            // The invoice without an e-mail is expected to produce exactly one error in this log
            // that names its number, instead of appearing in the list.
            nexo.Dokumenty.OnLog = log.Add;

            var lista = nexo.Dokumenty.DokumentySprzedazyZTerminemPlatnosciZa(3);

            Assert.Equal(new[] { podstawowy.Id, niePodstawowy.Id }, lista.Select(x => x.Id));
            Assert.Equal(new[] { "glowny@klient.pl", "b@klient.pl" }, lista.Select(x => x.Email));
            // DodajFakture sets no Waluta, yet PLN is expected.
            Assert.Equal("PLN", lista[0].Waluta);
            Assert.Equal(DateTime.Today.AddDays(3), lista[0].TerminPlatnosci);
            var blad = Assert.Single(log);
            Assert.Equal(ERodzajInfo.Blad, blad.RodzajInfo);
            Assert.Contains(bezEmaila.NumerWewnetrzny.PelnaSygnatura, blad.Wiadomosc);
        }

        /// <summary>
        /// Checks arguments 3 and 7. Five days overdue with no reminder is in, while 2 days overdue
        /// is not. Twenty days overdue with a first reminder 10 days old is in, but one only 2 days
        /// old is not. An invoice that already has a second reminder is out.
        /// </summary>
        [Fact]
        public void Monity_Monit1PoTerminie_Monit2DopieroGdyMonit1DostatecznieStary()
        {
            var baza = BazaTestowa.Nowa();
            var doMonitu1 = baza.DodajFakture("m1@klient.pl", -5);
            baza.Podmioty.Last().KontaktEmailDoWysylkiWindykacji = new Kontakt { Rodzaj = new RodzajKontaktu { Nazwa = "e-mail" }, Wartosc = "windykacja@klient.pl" };
            var doMonitu2 = baza.DodajFakture("m2@klient.pl", -20, monit1: DateTime.Today.AddDays(-10));
            baza.DodajFakture("swiezy@klient.pl", -20, monit1: DateTime.Today.AddDays(-2));
            baza.DodajFakture("oba@klient.pl", -20, monit1: DateTime.Today.AddDays(-10)).PolaWlasneAdv2[DokHelper.NazwaPolaAdvMonit2] = DateTime.Today;
            baza.DodajFakture("za-wczesnie@klient.pl", -2);
            var nexo = BazaTestowa.Zaloguj(baza.Zapisz());

            var lista = nexo.Dokumenty.DokumentySprzedazySpoznionyTerminPlatnosci(3, 7);

            Assert.Equal(new[] { doMonitu1.Id, doMonitu2.Id }, lista.Select(x => x.Id));
            Assert.Equal("windykacja@klient.pl", lista[0].Email);
            Assert.Null(lista[0].Monit1);
            Assert.Equal(DateTime.Today.AddDays(-10), lista[1].Monit1);
        }

        [Fact]
        public void Znacznik_DokumentZnikaZKolejnejListy_BrakPolaDajeOpisanyBlad()
        {
            var baza = BazaTestowa.Nowa();
            var dok = baza.DodajFakture("a@klient.pl", 3);
            string nazwa = baza.Zapisz();
            var nexo = BazaTestowa.Zaloguj(nazwa);

            // After the first reminder is marked as sent, both this session and a fresh login on
            // the saved name must stop listing the invoice, so the mark has to reach the saved
            // database.
            Assert.True(nexo.Dokumenty.Ustaw_WyslanoPoleWlasneAdv(dok.Id, DokHelper.NazwaPolaAdvPrzypomnien1));

            Assert.Empty(nexo.Dokumenty.DokumentySprzedazyZTerminemPlatnosciZa(3));
            Assert.Empty(BazaTestowa.Zaloguj(nazwa).Dokumenty.DokumentySprzedazyZTerminemPlatnosciZa(3));
            // An undefined field name must throw, and so must a document id that is not in the
            // database (999).
            var ex = Assert.Throws<Exception>(() => nexo.Dokumenty.Ustaw_WyslanoPoleWlasneAdv(dok.Id, "AIT_MP_Brak"));
            Assert.StartsWith("Błąd podczas ustawiania pola [AIT_MP_Brak]", ex.Message);
            Assert.Throws<Exception>(() => nexo.Dokumenty.Ustaw_WyslanoPoleWlasneAdv(999, DokHelper.NazwaPolaAdvMonit1));

            // The in-memory baza still has the original definitions. Removing Monit2, retyping
            // index 0 (the Przypomnien1 field Nowa adds first) and saving gives a new database
            // with broken definitions.
            baza.PolaWlasneDokumentow.RemoveAll(x => x.Nazwa == DokHelper.NazwaPolaAdvMonit2);
            baza.PolaWlasneDokumentow[0].Typ = InsERT.Moria.PolaWlasne2.TypSkalarnyZaawansowanegoPolaWlasnego.Tekst;
            var bezPol = BazaTestowa.Zaloguj(baza.Zapisz()).Dokumenty;
            // Each query checks its own fields: the overdue query reports the missing Monit2, and
            // the due-soon query reports the wrong type of its field.
            Assert.Contains("nie mają pola własnego zaawansowanego o nazwie \"AIT_MP_Monit2\"", Assert.Throws<Exception>(() => bezPol.DokumentySprzedazySpoznionyTerminPlatnosci(3)).Message);
            Assert.Contains("musi mieć typ [Data]", Assert.Throws<Exception>(() => bezPol.DokumentySprzedazyZTerminemPlatnosciZa(3)).Message);
        }

        [Fact]
        public void Pdf_PlikPowstaje_WzorzecZRabatemDlaPozycjiZRabatem()
        {
            var baza = BazaTestowa.Nowa();
            var zwykly = baza.DodajFakture("a@klient.pl", 3);
            var zRabatem = baza.DodajFakture("b@klient.pl", 3, rabat: 10);
            var nexo = BazaTestowa.Zaloguj(baza.Zapisz());
            string katalog = Directory.CreateTempSubdirectory().FullName;

            string plik = nexo.Dokumenty.GenerujPdf(zRabatem.Id, katalog, "Faktura", "Faktura z rabatem");
            string plikZwykly = nexo.Dokumenty.GenerujPdf(zwykly.Id, katalog, "Faktura", "Faktura z rabatem");

            // The slash in FS 2/ plus the year becomes an underscore in the file name.
            Assert.Equal(Path.Combine(katalog, $"FS 2_{DateTime.Today.Year}.pdf"), plik);
            Assert.StartsWith("%PDF", File.ReadAllText(plik));
            Assert.Contains("Wzorzec: Faktura z rabatem", File.ReadAllText(plik));
            Assert.DoesNotContain("rabatem", File.ReadAllText(plikZwykly));
            // Domyślny is expected ahead of the two template names that Nowa stores.
            Assert.Equal(new[] { "Domyślny", "Faktura", "Faktura z rabatem" }, nexo.Dokumenty.DostepneWzorceWydrukuDS());
        }

        private static OrderModel Zamowienie(string nip, string forma = "Przelew 7 dni") => new OrderModel
        {
            ID = 7, TypZamowienia = "Partner", Kategoria = "sprzedaż", FormaPlatnosci = forma, DataPotwierdzenia = "2026-12-01",
            WartoscBrutto = 246, DaneFV = { NIP = nip, Nazwa = "Nowa Nazwa", AdresPelny = "Długa 5, 00-950 Warszawa", Ulica = "Długa 5", Miasto = "Warszawa", Kod = "00-950", Email = "nowy@klient.pl" },
            DaneLic = { NIP = nip, Program = "prog", Klucz = "K-1" }
        };

        /// <summary>
        /// The existing invoice creates contractor 101 with NIP 1000000001, so the new invoice is
        /// FS 2. The PL-prefixed, dashed NIP must create a new contractor whose NIP holds digits
        /// only. The plain NIP must reuse 101, rename it and add the order's e-mail as a second
        /// contact.
        /// </summary>
        [Fact]
        public void FakturaZZamowienia_NowyIIstniejacyPodmiot_NieznanaFormaIPowtorzonyNip()
        {
            var baza = BazaTestowa.Nowa();
            baza.DodajFakture("stary@klient.pl", 3);
            string nazwa = baza.Zapisz();
            var nexo = BazaTestowa.Zaloguj(nazwa);

            var (idNowy, numer) = nexo.Dokumenty.DodajFaktureSprzedazy(Zamowienie("PL 777-000-11-22"));
            var (idIstn, _) = nexo.Dokumenty.DodajFaktureSprzedazy(Zamowienie("1000000001", "PayU"));

            // Reads through a fresh login, so the checks see what was saved.
            var dane = BazaTestowa.Zaloguj(nazwa).Sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentySprzedazy>().Dane.Wszystkie().ToList();
            var nowa = dane.Single(x => x.Id == idNowy);
            Assert.Equal($"FS 2/{DateTime.Today.Year}", numer);
            Assert.Equal("7770001122", nowa.Podmiot.NIP);
            Assert.Equal("nowy@klient.pl", nowa.Podmiot.Kontakty.Single().Wartosc);
            Assert.Equal("P_ID: 7", nowa.Uwagi);
            // The order's lower-case category sprzedaż is expected to resolve to Sprzedaż.
            Assert.Equal("Sprzedaż", nowa.KategoriaDokumentu.Nazwa);
            Assert.Equal(246, nowa.WartoscBrutto);
            var istn = dane.Single(x => x.Id == idIstn);
            Assert.Equal(101, istn.Podmiot.Id);
            Assert.Equal("Nowa Nazwa", istn.Podmiot.NazwaSkrocona);
            Assert.Equal(2, istn.Podmiot.Kontakty.Count);

            // Gotówka exists in the database but is refused, while Czek is not there at all, and
            // each case has its own message.
            Assert.Contains("Nieobsługiwana forma płatności: Gotówka", Assert.Throws<Exception>(() => nexo.Dokumenty.DodajFaktureSprzedazy(Zamowienie("7770001122", "Gotówka"))).Message);
            Assert.Contains("Nie znaleziono formy płatności: Czek", Assert.Throws<Exception>(() => nexo.Dokumenty.DodajFaktureSprzedazy(Zamowienie("7770001122", "Czek"))).Message);
            // Only the in-memory baza gets this second contractor with 101's NIP. Saving again and
            // logging in makes the NIP lookup find two matches.
            baza.Podmioty.Add(new Podmiot { Id = 50, NazwaSkrocona = "Duplikat", NIP = "1000000001" });
            var dwa = BazaTestowa.Zaloguj(baza.Zapisz());
            Assert.Contains("podmiotów o takim samym nr NIP", Assert.Throws<Exception>(() => dwa.Dokumenty.DodajFaktureSprzedazy(Zamowienie("1000000001"))).Message);
        }

        [Fact]
        public void Logowanie_ZleHaslo_OrazListySlownikow()
        {
            string nazwa = BazaTestowa.Nowa().Zapisz();
            var nexo = new NexoHelper();
            nexo.UruchomSfere("(local)", nazwa);

            // A wrong password must throw ArgumentException and leave the session stopped.
            Assert.Throws<ArgumentException>(() => nexo.ZalogujOperatoraSfery("Szef", "zle"));
            Assert.False(nexo.CzySferaUruchomiona());

            nexo = BazaTestowa.Zaloguj(nazwa);
            // Warehouses are expected sorted by symbol and categories by name, with a Brak entry
            // of Id 0 added after them.
            Assert.Equal(new[] { "BIS", "MAG" }, nexo.LadujMagazyny().Select(x => x.Symbol));
            Assert.Equal(new[] { "Abonament", "Sprzedaż", "Brak" }, nexo.LadujKategorieDokumentow().Select(x => x.Nazwa));
            Assert.Equal(0, nexo.LadujKategorieDokumentow().Last().Id);
            // Symbol matching is case-sensitive: MAG is found and mag is not. After the failed
            // call, Ustawienia holds no selected warehouse.
            Assert.True(nexo.UstawWybranyMagazyn("MAG"));
            Assert.False(nexo.UstawWybranyMagazyn("mag"));
            Assert.Null(Ustawienia.WybranyMagazyn);
            Assert.Equal(nazwa, nexo.PobierzNazweDb());

            nexo.ZakonczSfere();
            Assert.False(nexo.CzySferaUruchomiona());
            // After the session has ended, logging in must throw.
            Assert.Throws<Exception>(() => nexo.ZalogujOperatoraSfery("Szef", ""));
        }
    }
}
