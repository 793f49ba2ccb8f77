// Zastępstwo SDK systemu ERP: podmioty (kontrahenci i własna firma), rodzaje kontaktu, grupy.
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.Klienci
{
    public class DanePodmiotow : ZbiorDanych<Podmiot>
    {
        public DanePodmiotow(List<Podmiot> lista) : base(lista) { }

        public IQueryable<Podmiot> WszystkieFirmy() => Wszystkie();

        public IQueryable<Podmiot> WyszukajWgNIP(string nip) => Wszystkie().Where(x => Czysc(x.NIP) == Czysc(nip));

        private static string Czysc(string nip) => (nip ?? "").Replace("-", "").Replace(" ", "").ToUpper();
    }

    public interface IPodmiot : IObiektBiznesowy
    {
        Podmiot Dane { get; }
        void DodajAdres();
    }

    public interface IPodmioty
    {
        DanePodmiotow Dane { get; }
        IPodmiot ZnajdzMojaFirme();
        IPodmiot UtworzFirme();
        IPodmiot Znajdz(Podmiot podmiot);
    }

    public interface IRodzajeKontaktu
    {
        RodzajeKontaktuDomyslne DaneDomyslne { get; }
    }

    public class RodzajeKontaktuDomyslne
    {
        public RodzajKontaktu Email { get; } = new() { Nazwa = "e-mail" };
        public RodzajKontaktu Telefon { get; } = new() { Nazwa = "telefon" };
    }

    public interface IGrupy
    {
        ZbiorDanych<GrupaPodmiotow> Dane { get; }
    }

    internal class EdycjaPodmiotu : ObiektBiznesowy<Podmiot>, IPodmiot
    {
        public EdycjaPodmiotu(Baza baza, Podmiot dane) : base(baza, dane) { }

        public void DodajAdres() => Dane.AdresPodstawowy ??= new AdresPodmiotu { Szczegoly = new AdresSzczegoly() };

        protected override IEnumerable<string> Sprawdz()
        {
            if (string.IsNullOrWhiteSpace(Dane.NazwaSkrocona))
                yield return "Nazwa skrócona podmiotu jest wymagana.";
        }

        protected override void Dopisz()
        {
            if (baza.Podmioty.Contains(Dane))
                return;
            Dane.Id = Baza.NoweId(baza.Podmioty, x => x.Id);
            baza.Podmioty.Add(Dane);
        }
    }

    internal class Podmioty : IPodmioty
    {
        private readonly Baza baza;

        public Podmioty(Baza baza)
        {
            this.baza = baza;
            Dane = new DanePodmiotow(baza.Podmioty);
        }

        public DanePodmiotow Dane { get; }

        public IPodmiot ZnajdzMojaFirme()
        {
            var firma = baza.Podmioty.FirstOrDefault(x => x.CzyMojaFirma);
            return firma is null ? null : new EdycjaPodmiotu(baza, firma);
        }

        public IPodmiot UtworzFirme() => new EdycjaPodmiotu(baza, new Podmiot());

        public IPodmiot Znajdz(Podmiot podmiot) => new EdycjaPodmiotu(baza, baza.Podmioty.First(x => x.Id == podmiot.Id));
    }

    internal class RodzajeKontaktu : IRodzajeKontaktu
    {
        public RodzajeKontaktuDomyslne DaneDomyslne { get; } = new();
    }

    internal class Grupy : IGrupy
    {
        public Grupy(Baza baza) => Dane = new ZbiorDanych<GrupaPodmiotow>(baza.GrupyPodmiotow);
        public ZbiorDanych<GrupaPodmiotow> Dane { get; }
    }
}
