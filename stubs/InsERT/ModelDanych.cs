// Zastępstwo SDK systemu ERP: encje modelu danych (tylko pola, których używa projekt).
using System.Text.Json;
using System.Text.Json.Serialization;
using InsERT.Moria.Sfera;

namespace InsERT.Moria.ModelDanych
{
    public class Sygnatura
    {
        public string PelnaSygnatura { get; set; }
    }

    public class Firma { }
    public class MojaFirma : Firma { }

    public class RodzajKontaktu
    {
        public string Nazwa { get; set; }
    }

    public class Kontakt
    {
        public RodzajKontaktu Rodzaj { get; set; }
        public string Wartosc { get; set; }
        public bool Podstawowy { get; set; }
    }

    public class AdresSzczegoly
    {
        public string Ulica { get; set; }
        public string NrDomu { get; set; }
        public string NrLokalu { get; set; }
        public string Miejscowosc { get; set; }
        public string KodPocztowy { get; set; }
    }

    public class AdresPodmiotu
    {
        public string Nazwa { get; set; }
        public AdresSzczegoly Szczegoly { get; set; }
    }

    public class Podmiot
    {
        public int Id { get; set; }
        public Sygnatura Sygnatura { get; set; } = new();
        public string NazwaSkrocona { get; set; }
        public string NIP { get; set; }
        public string NIPUE { get; set; } = "";
        public bool Aktywny { get; set; } = true;
        public bool CzyMojaFirma { get; set; }
        public bool MozliwoscNegocjacjiCeny { get; set; }
        public AdresPodmiotu AdresPodstawowy { get; set; }
        public List<Kontakt> Kontakty { get; set; } = new();
        public Kontakt KontaktEmailDoWysylkiWindykacji { get; set; }

        [JsonIgnore] public Firma Firma => CzyMojaFirma ? new MojaFirma() : new Firma();

        // 10 cyfr zapisuje jako 123-456-78-90, inny numer zostaje bez zmian
        [JsonIgnore]
        public string NIPSformatowany
        {
            get
            {
                string cyfry = new string((NIP ?? "").Where(char.IsDigit).ToArray());
                return cyfry.Length == 10 ? $"{cyfry[..3]}-{cyfry[3..6]}-{cyfry[6..8]}-{cyfry[8..]}" : NIP ?? "";
            }
        }

        public bool JestMojaFirma() => CzyMojaFirma;
    }

    public class Waluta
    {
        public string Symbol { get; set; }
    }

    public class Cena
    {
        public decimal RabatProcent { get; set; }
        public decimal RabatWartosc { get; set; }
        public decimal BruttoPoRabacie { get; set; }
    }

    public class PozycjaDokumentu
    {
        public int Asortyment_Id { get; set; }
        public Cena Cena { get; set; } = new();
        public string Opis { get; set; }
    }

    public class Platnosc
    {
        public string FormaPlatnosci { get; set; }
        public bool Odroczona { get; set; }
    }

    /// <summary>
    /// Wartości pól własnych zaawansowanych dokumentu; zapis i odczyt tylko pól zdefiniowanych w bazie.
    /// </summary>
    public class PolaWlasneAdv : Dictionary<string, object>
    {
        internal Baza Baza;

        private void SprawdzPole(string nazwa)
        {
            // With no Baza attached this stub accepts any field name, while the SDK rejects a
            // field that the database does not define.
            if (Baza != null && !Baza.PolaWlasneDokumentow.Any(x => x.Nazwa == nazwa))
                throw new ArgumentException($"Obiekt nie ma pola własnego zaawansowanego o nazwie \"{nazwa}\".");
        }

        public T Get<T>(string nazwa)
        {
            SprawdzPole(nazwa);
            if (!TryGetValue(nazwa, out object wartosc) || wartosc is null)
                return default;
            if (wartosc is JsonElement e)
            {
                if (e.ValueKind == JsonValueKind.Null)
                    return default;
                if (e.ValueKind == JsonValueKind.String && (typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTime?)))
                    return (T)(object)Baza.ParsujDate(e.GetString());
                return e.Deserialize<T>();
            }
            return (T)wartosc;
        }

        public void Set<T>(string nazwa, T wartosc)
        {
            SprawdzPole(nazwa);
            this[nazwa] = wartosc;
        }
    }

    public class DokumentDS
    {
        [JsonIgnore] internal Baza Baza;

        public int Id { get; set; }
        public Sygnatura NumerWewnetrzny { get; set; } = new();
        public int? Podmiot_Id { get; set; }
        public int? Magazyn_Id { get; set; }
        public int? KategoriaDokumentu_Id { get; set; }
        public DateTime DataWprowadzenia { get; set; }
        public DateTime DataSprzedazy { get; set; }
        public string Podtytul { get; set; }
        public string Uwagi { get; set; }
        public decimal WartoscBrutto { get; set; }
        public Waluta Waluta { get; set; } = new() { Symbol = "PLN" };
        public List<PozycjaDokumentu> Pozycje { get; set; } = new();
        public List<Platnosc> Platnosci { get; set; } = new();
        public PolaWlasneAdv PolaWlasneAdv2 { get; set; } = new();

        [JsonIgnore]
        public Podmiot Podmiot
        {
            // This resolves only after Przypnij and gives null on a detached entity, while an SDK
            // entity loads its related object itself.
            get => Baza?.Podmioty.FirstOrDefault(x => x.Id == Podmiot_Id);
            set => Podmiot_Id = value?.Id;
        }

        [JsonIgnore]
        public Magazyn Magazyn
        {
            get => Baza?.Magazyny.FirstOrDefault(x => x.Id == Magazyn_Id);
            set => Magazyn_Id = value?.Id;
        }

        [JsonIgnore]
        public KategoriaDokumentu KategoriaDokumentu
        {
            get => Baza?.KategorieDokumentow.FirstOrDefault(x => x.Id == KategoriaDokumentu_Id);
            set => KategoriaDokumentu_Id = value?.Id;
        }

        internal void Przypnij(Baza baza)
        {
            Baza = baza;
            PolaWlasneAdv2 ??= new();
            PolaWlasneAdv2.Baza = baza;
        }
    }

    public class PozycjaRozrachunku
    {
        public DateTime? TerminPlatnosci { get; set; }
    }

    public class Rozrachunek
    {
        [JsonIgnore] internal Baza Baza;

        public int Id { get; set; }
        public byte Typ { get; set; }
        public int? Dokument_Id { get; set; }
        public int? Podmiot_Id { get; set; }
        public decimal KwotaNierozliczona { get; set; }
        public decimal KwotaPozostala { get; set; }
        public DateTime? DataDokumentuZrodlowego { get; set; }
        public string DokumentZrodlowy { get; set; }
        public List<PozycjaRozrachunku> Pozycje { get; set; } = new();

        [JsonIgnore] public DokumentDS Dokument => Baza?.Dokumenty.FirstOrDefault(x => x.Id == Dokument_Id);
        [JsonIgnore] public Podmiot Podmiot => Baza?.Podmioty.FirstOrDefault(x => x.Id == Podmiot_Id);

        // najwcześniejszy termin spośród pozycji rozrachunku
        public DateTime? TerminPlatnosci() => Pozycje.Where(x => x.TerminPlatnosci.HasValue).Min(x => x.TerminPlatnosci);
    }

    public class Asortyment
    {
        public int Id { get; set; }
        public string Symbol { get; set; }
        public string Nazwa { get; set; }
        public string Opis { get; set; }
        public string Uwagi { get; set; }
        public string SymbolUPodstDostawcy { get; set; }
        public string KodKreskowyPodstawowy { get; set; }
        // wartości pól własnych PW1..PW8
        public List<string> PolaWlasne { get; set; } = new();
    }

    public class FormaPlatnosci
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
    }

    public class KategoriaDokumentu
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
    }

    public class Magazyn
    {
        public int Id { get; set; }
        public string Symbol { get; set; }
        public string Nazwa { get; set; }
    }

    public class GrupaAsortymentu
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
    }

    public class GrupaPodmiotow
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
    }

    public class StatusDokumentu
    {
        public string Nazwa { get; set; }
    }
}
