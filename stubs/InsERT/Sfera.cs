// Zastępstwo SDK systemu ERP: połączenie z bazą podmiotu, logowanie operatora i menedżery obiektów.
using System.Data;
using System.Data.Common;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.Bank;
using InsERT.Moria.Dokumenty;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Kasa;
using InsERT.Moria.Klienci;
using InsERT.Moria.ModelOrganizacyjny;
using InsERT.Moria.PolaWlasne;
using InsERT.Moria.PolaWlasne2;
using InsERT.Moria.Rozrachunki;
using InsERT.Moria.Wydruki;
using InsERT.Mox.Product;

namespace InsERT.Mox.Product
{
    public enum ProductId
    {
        Subiekt
    }
}

namespace InsERT.Moria.Sfera
{
    public class DanePolaczenia
    {
        public string Serwer { get; private set; }
        public string Baza { get; private set; }

        /// <summary>
        /// Only the server and database name are kept. The Windows authentication flag, user and
        /// password are ignored, while the SDK uses them to sign in to SQL Server.
        /// </summary>
        public static DanePolaczenia Jawne(string serwer, string baza, bool autentykacjaWindows, string uzytkownik = "", string haslo = "")
            => new DanePolaczenia { Serwer = serwer, Baza = baza };
    }

    public class MenedzerPolaczen
    {
        public bool DostepDoUI { get; set; } = true;

        /// <summary>
        /// The product and DostepDoUI are ignored and no SQL Server connection is opened; the
        /// handle works on the database that Baza.Wczytaj loads.
        /// </summary>
        public Uchwyt Polacz(DanePolaczenia dane, ProductId produkt) => new Uchwyt(Sfera.Baza.Wczytaj(dane.Serwer, dane.Baza));
    }

    public class Uchwyt : IDisposable
    {
        private readonly Baza baza;
        private readonly PolaczenieBazy polaczenie;
        private readonly Dictionary<Type, Func<object>> menedzery;
        private bool zamkniety;

        internal Uchwyt(Baza baza)
        {
            this.baza = baza;
            polaczenie = new PolaczenieBazy(baza.Nazwa);
            menedzery = new()
            {
                [typeof(IPodmioty)] = () => new Podmioty(baza),
                [typeof(IRodzajeKontaktu)] = () => new RodzajeKontaktu(),
                [typeof(IGrupy)] = () => new Grupy(baza),
                [typeof(IKonfiguracje)] = () => new Konfiguracje(),
                [typeof(IMagazyny)] = () => new Magazyny(baza),
                [typeof(IDokumentySprzedazy)] = () => new DokumentySprzedazy(baza),
                [typeof(IKategorieDokumentow)] = () => new KategorieDokumentow(baza),
                [typeof(IStatusyDokumentow)] = () => new StatusyDokumentow(),
                [typeof(IFormyPlatnosci)] = () => new FormyPlatnosci(baza),
                [typeof(IOperacjeBankowe)] = () => new OperacjeBankowe(),
                [typeof(IWydruki)] = () => new MenedzerWydrukow(baza),
                [typeof(IRozrachunki)] = () => new MenedzerRozrachunkow(baza),
                [typeof(IPolaWlasne)] = () => new MenedzerPolWlasnych(),
                [typeof(IZaawansowanePolaWlasne)] = () => new ZaawansowanePolaWlasne(baza),
                [typeof(IAsortymenty)] = () => new MenedzerAsortymentow(baza),
                [typeof(IGrupyAsortymentu)] = () => new GrupyAsortymentu(baza),
            };
        }

        public T PodajObiektTypu<T>()
        {
            ObjectDisposedException.ThrowIf(zamkniety, this);
            return (T)menedzery[typeof(T)]();
        }

        public bool SprawdzHaslo(string login, string haslo) =>
            baza.Operatorzy.Any(x => x.Symbol == login && (x.Haslo ?? "") == (haslo ?? ""));

        /// <summary>
        /// Login here only checks the symbol and password against the stored operators and records
        /// no logged-in operator.
        /// </summary>
        public bool ZalogujOperatora(string login, string haslo) => SprawdzHaslo(login, haslo);

        public DbConnection PodajPolaczenie() => polaczenie;

        public void Dispose()
        {
            zamkniety = true;
            polaczenie.Close();
        }
    }

    /// <summary>
    /// Połączenie bez serwera SQL: zna tylko nazwę bazy i swój stan.
    /// </summary>
    internal class PolaczenieBazy : DbConnection
    {
        private readonly string baza;
        private ConnectionState stan = ConnectionState.Open;

        public PolaczenieBazy(string baza) => this.baza = baza;

        public override string ConnectionString { get; set; } = "";
        public override string Database => baza;
        public override string DataSource => "";
        public override string ServerVersion => "";
        public override ConnectionState State => stan;
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        public override void Close() => stan = ConnectionState.Closed;
        public override void Open() => stan = ConnectionState.Open;
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
        /// <summary>
        /// Commands and transactions throw NotSupportedException, so this connection cannot run
        /// SQL, unlike a SQL Server connection.
        /// </summary>
        protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
    }
}
