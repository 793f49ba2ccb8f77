// Zastępstwo SDK systemu ERP: dokumenty sprzedaży, ich konfiguracje, kategorie, statusy i formy płatności.
using System.Linq.Expressions;
using InsERT.Moria.Dokumenty;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.Dokumenty
{
    public class KonfiguracjaDokumentu
    {
        public string Symbol { get; set; }
    }

    public class KonfiguracjeDomyslne
    {
        public KonfiguracjaDokumentu FakturaVAT { get; } = new() { Symbol = "FS" };
    }

    public interface IKonfiguracje
    {
        KonfiguracjeDomyslne DaneDomyslne { get; }
    }

    public interface IKategorieDokumentow
    {
        ZbiorDanych<KategoriaDokumentu> Dane { get; }
    }

    public class StatusyDomyslne
    {
        public StatusDokumentu ZamowienieOdKlienta_BezRezerwacji { get; } = new() { Nazwa = "Bez rezerwacji" };
        public StatusDokumentu ZamowienieOdKlienta_CzesciowaRezerwacjaDostawy { get; } = new() { Nazwa = "Częściowa rezerwacja dostawy" };
        public StatusDokumentu ZamowienieOdKlienta_RezerwacjaDostawy { get; } = new() { Nazwa = "Rezerwacja dostawy" };
        public StatusDokumentu ZamowienieOdKlienta_RezerwacjaStanu { get; } = new() { Nazwa = "Rezerwacja stanu" };
    }

    public interface IStatusyDokumentow
    {
        StatusyDomyslne DaneDomyslne { get; }
    }

    internal class Konfiguracje : IKonfiguracje
    {
        public KonfiguracjeDomyslne DaneDomyslne { get; } = new();
    }

    internal class StatusyDokumentow : IStatusyDokumentow
    {
        public StatusyDomyslne DaneDomyslne { get; } = new();
    }

    internal class KategorieDokumentow : IKategorieDokumentow
    {
        public KategorieDokumentow(Baza baza) => Dane = new ZbiorDanych<KategoriaDokumentu>(baza.KategorieDokumentow);
        public ZbiorDanych<KategoriaDokumentu> Dane { get; }
    }
}

namespace InsERT.Moria.Kasa
{
    public interface IFormyPlatnosci
    {
        ZbiorDanych<FormaPlatnosci> Dane { get; }
    }

    internal class FormyPlatnosci : IFormyPlatnosci
    {
        public FormyPlatnosci(Baza baza) => Dane = new ZbiorDanych<FormaPlatnosci>(baza.FormyPlatnosci);
        public ZbiorDanych<FormaPlatnosci> Dane { get; }
    }
}

namespace InsERT.Moria.Bank
{
    /// <summary>
    /// This interface has no members in this stub, so no bank operation can be reached through it,
    /// whereas the real interface exposes bank operations.
    /// </summary>
    public interface IOperacjeBankowe { }

    internal class OperacjeBankowe : IOperacjeBankowe { }
}

namespace InsERT.Moria.Dokumenty.Logistyka
{
    public class PozycjeDokumentu
    {
        private readonly Baza baza;
        private readonly DokumentDS dokument;

        internal PozycjeDokumentu(Baza baza, DokumentDS dokument)
        {
            this.baza = baza;
            this.dokument = dokument;
        }

        public PozycjaDokumentu Dodaj(int idAsortymentu)
        {
            if (!baza.Asortymenty.Any(x => x.Id == idAsortymentu))
                throw new ArgumentException($"Nie ma asortymentu o Id {idAsortymentu}.");
            var pozycja = new PozycjaDokumentu { Asortyment_Id = idAsortymentu };
            dokument.Pozycje.Add(pozycja);
            return pozycja;
        }
    }

    public class PlatnosciDokumentu
    {
        private readonly DokumentDS dokument;

        internal PlatnosciDokumentu(DokumentDS dokument) => this.dokument = dokument;

        public void DodajPlatnoscNatychmiastowa(FormaPlatnosci forma) => dokument.Platnosci.Add(new Platnosc { FormaPlatnosci = forma.Nazwa });

        public void DodajPlatnoscOdroczona(FormaPlatnosci forma) => dokument.Platnosci.Add(new Platnosc { FormaPlatnosci = forma.Nazwa, Odroczona = true });
    }

    public interface IDokumentSprzedazy : IObiektBiznesowy
    {
        DokumentDS Dane { get; }
        PozycjeDokumentu Pozycje { get; }
        PlatnosciDokumentu Platnosci { get; }
        void Przelicz();
    }

    public interface IDokumentySprzedazy
    {
        ZbiorDanych<DokumentDS> Dane { get; }
        IDokumentSprzedazy Znajdz(Expression<Func<DokumentDS, bool>> warunek);
        IDokumentSprzedazy Utworz(KonfiguracjaDokumentu konfiguracja);
    }

    internal class EdycjaDokumentu : ObiektBiznesowy<DokumentDS>, IDokumentSprzedazy
    {
        private readonly string symbol;

        public EdycjaDokumentu(Baza baza, DokumentDS dane, string symbol) : base(baza, dane)
        {
            this.symbol = symbol;
            Pozycje = new PozycjeDokumentu(baza, dane);
            Platnosci = new PlatnosciDokumentu(dane);
        }

        public PozycjeDokumentu Pozycje { get; }
        public PlatnosciDokumentu Platnosci { get; }

        public void Przelicz() => Dane.WartoscBrutto = Dane.Pozycje.Sum(x => x.Cena.BruttoPoRabacie);

        protected override IEnumerable<string> Sprawdz()
        {
            if (Dane.Podmiot is null)
                yield return "Dokument nie ma wskazanego podmiotu.";
            if (Dane.Pozycje.Count == 0)
                yield return "Dokument nie ma pozycji.";
        }

        protected override void Dopisz()
        {
            if (baza.Dokumenty.Contains(Dane))
                return;
            Dane.Id = Baza.NoweId(baza.Dokumenty, x => x.Id);
            int rok = Dane.DataWprowadzenia.Year;
            int numer = baza.Dokumenty.Count(x => x.NumerWewnetrzny.PelnaSygnatura?.StartsWith(symbol + " ") == true && x.DataWprowadzenia.Year == rok) + 1;
            Dane.NumerWewnetrzny.PelnaSygnatura = $"{symbol} {numer}/{rok}";
            baza.Dokumenty.Add(Dane);
        }
    }

    internal class DokumentySprzedazy : IDokumentySprzedazy
    {
        private readonly Baza baza;

        public DokumentySprzedazy(Baza baza)
        {
            this.baza = baza;
            Dane = new ZbiorDanych<DokumentDS>(baza.Dokumenty);
        }

        public ZbiorDanych<DokumentDS> Dane { get; }

        public IDokumentSprzedazy Znajdz(Expression<Func<DokumentDS, bool>> warunek)
        {
            var dokument = Dane.Wszystkie(warunek).FirstOrDefault();
            return dokument is null ? null : new EdycjaDokumentu(baza, dokument, null);
        }

        public IDokumentSprzedazy Utworz(KonfiguracjaDokumentu konfiguracja)
        {
            var dokument = new DokumentDS();
            dokument.Przypnij(baza);
            return new EdycjaDokumentu(baza, dokument, konfiguracja.Symbol);
        }
    }
}
