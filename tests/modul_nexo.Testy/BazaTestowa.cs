/*
 * Builds test databases as Baza objects, saves each one as a JSON file in a directory unique to
 * the test process, and opens a logged-in NexoHelper on a saved database by its name. A module
 * initializer creates that directory and puts its path in NEXO_STUB_DANE before any test runs, so
 * Zapisz always has somewhere to write. The usual order is Nowa, then DodajFakture and direct
 * edits to the lists, then Zapisz, whose returned name goes to Zaloguj. The file holds the state
 * at the moment of Zapisz, so later edits need another Zapisz, which gives a new name.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using ERPnexo;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.PolaWlasne2;
using InsERT.Moria.Sfera;

namespace modul_nexo.Testy
{
    /// <summary>
    /// Bazy zastępstwa SDK pisane przez testy: każdy test dostaje własną bazę w jednym katalogu procesu.
    /// </summary>
    public static class BazaTestowa
    {
        /// <summary>
        /// The process id in the name keeps test processes running at the same time from sharing
        /// files; every database of one run lands here.
        /// </summary>
        public static readonly string Katalog = Path.Combine(Path.GetTempPath(), "modul_nexo_testy_" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void UstawKatalog()
        {
            Directory.CreateDirectory(Katalog);
            Environment.SetEnvironmentVariable("NEXO_STUB_DANE", Katalog);
        }

        /// <summary>
        /// Fills in what a session needs: operator Szef with password tajne, which Zaloguj uses;
        /// the own company with Id 1; two print templates; product Id 1, which invoice lines point
        /// to; three payment forms; two categories; and two warehouses.
        /// </summary>
        public static Baza Nowa()
        {
            var baza = new Baza
            {
                Operatorzy = { new Operator { Symbol = "Szef", Haslo = "tajne" } },
                Podmioty = { new Podmiot { Id = 1, NazwaSkrocona = "Moja Firma", NIP = "5252248481", CzyMojaFirma = true } },
                Wzorce = { "Faktura", "Faktura z rabatem" },
                Asortymenty = { new Asortyment { Id = 1, Symbol = "PROG", Nazwa = "Program" } },
                FormyPlatnosci = { new FormaPlatnosci { Id = 1, Nazwa = "PayU" }, new FormaPlatnosci { Id = 2, Nazwa = "Przelew 7 dni" }, new FormaPlatnosci { Id = 3, Nazwa = "Gotówka" } },
                KategorieDokumentow = { new KategoriaDokumentu { Id = 1, Nazwa = "Sprzedaż" }, new KategoriaDokumentu { Id = 2, Nazwa = "Abonament" } },
                Magazyny = { new Magazyn { Id = 1, Symbol = "MAG", Nazwa = "Główny" }, new Magazyn { Id = 2, Symbol = "BIS", Nazwa = "Drugi" } },
            };
            // These are the three advanced custom fields the document queries check, all of type
            // Data. Tests remove one of them or retype the first one (Przypomnien1) to provoke
            // errors.
            foreach (var pole in new[] { DokHelper.NazwaPolaAdvPrzypomnien1, DokHelper.NazwaPolaAdvMonit1, DokHelper.NazwaPolaAdvMonit2 })
                baza.PolaWlasneDokumentow.Add(new PoleWlasneDefinicja { Nazwa = pole, Typ = TypSkalarnyZaawansowanegoPolaWlasnego.Data });
            return baza;
        }

        /// <summary>
        /// Kontrahent z fakturą na 100 zł i nierozliczonym rozrachunkiem z terminem za dniDoTerminu dni.
        /// </summary>
        public static DokumentDS DodajFakture(this Baza baza, string email, int dniDoTerminu, decimal rabat = 0, DateTime? monit1 = null)
        {
            // Ids follow the document count, so the n-th invoice gets document Id n, contractor Id
            // 100+n and NIP 1000000000+n. The first invoice gets 1, 101 and "1000000001", and its
            // number is FS 1/ followed by the current year.
            int id = baza.Dokumenty.Count + 1;
            var podmiot = new Podmiot { Id = 100 + id, NazwaSkrocona = "Klient " + id, NIP = (1000000000 + id).ToString() };
            // A null email leaves the contractor with no contact at all. A given address becomes
            // its only contact, a primary e-mail.
            if (email != null)
                podmiot.Kontakty.Add(new Kontakt { Rodzaj = new RodzajKontaktu { Nazwa = "e-mail" }, Wartosc = email, Podstawowy = true });
            baza.Podmioty.Add(podmiot);
            var dok = new DokumentDS { Id = id, NumerWewnetrzny = new Sygnatura { PelnaSygnatura = $"FS {id}/{DateTime.Today.Year}" }, Podmiot_Id = podmiot.Id, WartoscBrutto = 100, DataWprowadzenia = DateTime.Today };
            dok.Pozycje.Add(new PozycjaDokumentu { Asortyment_Id = 1, Cena = new Cena { RabatProcent = rabat, BruttoPoRabacie = 100 } });
            if (monit1 != null)
                dok.PolaWlasneAdv2[DokHelper.NazwaPolaAdvMonit1] = monit1;
            baza.Dokumenty.Add(dok);
            // Settlement of type 1 that shares the document id and is fully unpaid (100 of 100).
            // It was issued 30 days ago and has one instalment due dniDoTerminu days from today,
            // so a negative value makes it overdue.
            baza.Rozrachunki.Add(new Rozrachunek
            {
                Id = id, Typ = 1, Dokument_Id = id, Podmiot_Id = podmiot.Id, KwotaNierozliczona = 100, KwotaPozostala = 100,
                DataDokumentuZrodlowego = DateTime.Today.AddDays(-30), DokumentZrodlowy = dok.NumerWewnetrzny.PelnaSygnatura,
                Pozycje = { new PozycjaRozrachunku { TerminPlatnosci = DateTime.Today.AddDays(dniDoTerminu) } }
            });
            return dok;
        }

        public static string Zapisz(this Baza baza)
        {
            // The N format gives 32 hex digits without dashes, so each save gets a fresh name and
            // never overwrites an earlier test's file.
            string nazwa = "Test" + Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(Katalog, nazwa + ".json"), JsonSerializer.Serialize(baza));
            return nazwa;
        }

        public static NexoHelper Zaloguj(string nazwaBazy)
        {
            var nexo = new NexoHelper();
            // Connects with server "(local)" and the saved name, then logs in as the operator that
            // Nowa creates, so the database must contain Szef with password tajne.
            nexo.UruchomSfere("(local)", nazwaBazy);
            nexo.ZalogujOperatoraSfery("Szef", "tajne");
            return nexo;
        }
    }
}
