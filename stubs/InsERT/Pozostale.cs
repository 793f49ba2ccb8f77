// Zastępstwo SDK systemu ERP: magazyny, asortyment, rozrachunki i pola własne.
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.ModelOrganizacyjny
{
    public interface IMagazyny
    {
        ZbiorDanych<Magazyn> Dane { get; }
    }

    internal class Magazyny : IMagazyny
    {
        public Magazyny(Baza baza) => Dane = new ZbiorDanych<Magazyn>(baza.Magazyny);
        public ZbiorDanych<Magazyn> Dane { get; }
    }
}

namespace InsERT.Moria.Asortymenty
{
    public interface IAsortymenty
    {
        ZbiorDanych<Asortyment> Dane { get; }
    }

    public interface IGrupyAsortymentu
    {
        ZbiorDanych<GrupaAsortymentu> Dane { get; }
    }

    internal class MenedzerAsortymentow : IAsortymenty
    {
        public MenedzerAsortymentow(Baza baza) => Dane = new ZbiorDanych<Asortyment>(baza.Asortymenty);
        public ZbiorDanych<Asortyment> Dane { get; }
    }

    internal class GrupyAsortymentu : IGrupyAsortymentu
    {
        public GrupyAsortymentu(Baza baza) => Dane = new ZbiorDanych<GrupaAsortymentu>(baza.GrupyAsortymentu);
        public ZbiorDanych<GrupaAsortymentu> Dane { get; }
    }
}

namespace InsERT.Moria.Rozrachunki
{
    public interface IRozrachunki
    {
        ZbiorDanych<Rozrachunek> Dane { get; }
    }

    internal class MenedzerRozrachunkow : IRozrachunki
    {
        public MenedzerRozrachunkow(Baza baza) => Dane = new ZbiorDanych<Rozrachunek>(baza.Rozrachunki);
        public ZbiorDanych<Rozrachunek> Dane { get; }
    }
}

namespace InsERT.Moria.PolaWlasne
{
    public interface IPolaWlasne { }

    /// <summary>
    /// In this stub the interface and the manager are empty, while the SDK's custom-field manager
    /// has members.
    /// </summary>
    internal class MenedzerPolWlasnych : IPolaWlasne { }
}

namespace InsERT.Moria.PolaWlasne2
{
    public enum TypSkalarnyZaawansowanegoPolaWlasnego
    {
        Tekst,
        Liczba,
        Data,
        Logiczny
    }

    public interface IZaawansowanePolaWlasne
    {
        IEnumerable<PoleWlasneDefinicja> PobierzZaawansowanePolaWlasne<T>();
        bool PosiadaZaawansowanePoleWlasne(Type typ, string nazwa);
    }

    // pola własne zaawansowane ma w tej bazie tylko dokument sprzedaży
    internal class ZaawansowanePolaWlasne : IZaawansowanePolaWlasne
    {
        private readonly Baza baza;

        public ZaawansowanePolaWlasne(Baza baza) => this.baza = baza;

        public IEnumerable<PoleWlasneDefinicja> PobierzZaawansowanePolaWlasne<T>() =>
            typeof(T) == typeof(DokumentDS) ? baza.PolaWlasneDokumentow.ToList() : new List<PoleWlasneDefinicja>();

        public bool PosiadaZaawansowanePoleWlasne(Type typ, string nazwa) =>
            typ == typeof(DokumentDS) && baza.PolaWlasneDokumentow.Any(x => x.Nazwa == nazwa);
    }
}
