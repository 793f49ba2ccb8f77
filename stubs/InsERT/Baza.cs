// Zastępstwo SDK systemu ERP: baza danych jednego podmiotu trzymana w pamięci.
// Czytana z pliku <katalog>/<nazwa bazy>.json (katalog: zmienna NEXO_STUB_DANE, inaczej "dane" obok biblioteki)
// i zapisywana z powrotem po każdym udanym Zapisz(). Daty można podać względnie: "dziś", "dziś+3", "dziś-10".
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using InsERT.Moria.ModelDanych;

namespace InsERT.Moria.Sfera
{
    public class Operator
    {
        public string Symbol { get; set; }
        public string Haslo { get; set; }
    }

    public class PoleWlasneDefinicja
    {
        public string Nazwa { get; set; }
        public InsERT.Moria.PolaWlasne2.TypSkalarnyZaawansowanegoPolaWlasnego Typ { get; set; }
    }

    public class Baza
    {
        public List<Operator> Operatorzy { get; set; } = new();
        public List<Podmiot> Podmioty { get; set; } = new();
        public List<DokumentDS> Dokumenty { get; set; } = new();
        public List<Rozrachunek> Rozrachunki { get; set; } = new();
        public List<PoleWlasneDefinicja> PolaWlasneDokumentow { get; set; } = new();
        public List<string> Wzorce { get; set; } = new();
        public List<Asortyment> Asortymenty { get; set; } = new();
        public List<FormaPlatnosci> FormyPlatnosci { get; set; } = new();
        public List<KategoriaDokumentu> KategorieDokumentow { get; set; } = new();
        public List<Magazyn> Magazyny { get; set; } = new();
        public List<GrupaAsortymentu> GrupyAsortymentu { get; set; } = new();
        public List<GrupaPodmiotow> GrupyPodmiotow { get; set; } = new();

        [JsonIgnore] public string Nazwa { get; private set; }
        [JsonIgnore] private string sciezka;

        private static readonly JsonSerializerOptions opcje = new()
        {
            WriteIndented = true,
            Converters = { new KonwerterDaty(), new JsonStringEnumConverter() },
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static string Katalog =>
            Environment.GetEnvironmentVariable("NEXO_STUB_DANE") is { Length: > 0 } k ? k : Path.Combine(AppContext.BaseDirectory, "dane");

        /// <summary>
        /// In this stub each database is a JSON file that is read whole into memory, whereas the
        /// real ERP keeps its databases on SQL Server.
        /// </summary>
        internal static Baza Wczytaj(string serwer, string nazwa)
        {
            string plik = Path.Combine(Katalog, nazwa + ".json");
            if (!File.Exists(plik))
                throw new InvalidOperationException($"Na serwerze {serwer} nie ma bazy danych {nazwa}.");
            var baza = JsonSerializer.Deserialize<Baza>(File.ReadAllText(plik), opcje);
            baza.Nazwa = nazwa;
            baza.sciezka = plik;
            foreach (var d in baza.Dokumenty) d.Przypnij(baza);
            foreach (var r in baza.Rozrachunki) r.Baza = baza;
            return baza;
        }

        internal void Zapisz()
        {
            lock (this)
                File.WriteAllText(sciezka, JsonSerializer.Serialize(this, opcje));
        }

        internal static int NoweId<T>(List<T> lista, Func<T, int> id) => lista.Count == 0 ? 1 : lista.Max(id) + 1;

        internal static DateTime ParsujDate(string tekst)
        {
            if (tekst.StartsWith("dziś"))
                return DateTime.Today.AddDays(tekst.Length > 4 ? int.Parse(tekst.Substring(4), CultureInfo.InvariantCulture) : 0);
            return DateTime.Parse(tekst, CultureInfo.InvariantCulture);
        }

        private class KonwerterDaty : JsonConverter<DateTime>
        {
            public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => ParsujDate(reader.GetString());
            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString("s", CultureInfo.InvariantCulture));
        }
    }
}
