using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace modul_nexo
{
    /// <summary>Ustawienia programu zapisywane w pliku: profile, profil aktywny i stan dostosowania do wersji nexo.</summary>
    public class UstawieniaProgramu
    {
        public List<Profil> Profile { get; set; } = new List<Profil>();
        /// <summary>Numer aktywnego profilu na liście — zapisywany zamiast drugiej kopii profilu.</summary>
        public int IndeksAktywnego { get; set; }
        [JsonIgnore] public Profil Aktywny { get; set; }
        public bool Dostosowano { get; set; }
        public string Dostosowano_DoWersji { get; set; } = "";
        /// <summary>Układ kolumn siatek (kolejność, widoczność, szerokość) pod kluczem siatki.</summary>
        public Dictionary<string, List<Klasy.UkladKolumny>> Kolumny { get; set; } = new Dictionary<string, List<Klasy.UkladKolumny>>();
    }

    /// <summary>Wczytywanie i zapis ustawień programu (plik JSON w katalogu danych konta Windows).</summary>
    public static class UIManager
    {
        public static UstawieniaProgramu Ustawienia { get; private set; }

        static string PlikUstawien => Path.Combine(UstawieniaGlobalne.SciezkaDoDanych, "ustawienia.json");

        static readonly JsonSerializerOptions _opcje = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Wczytuje ustawienia; bez pliku — jeden profil domyślny. Plik zablokowany przez inny program: <see cref="IOException"/>,
        /// plik uszkodzony: <see cref="JsonException"/>.
        /// </summary>
        public static void Wczytaj()
        {
            UstawieniaProgramu u;
            if (File.Exists(PlikUstawien))
                u = JsonSerializer.Deserialize<UstawieniaProgramu>(File.ReadAllText(PlikUstawien, Encoding.UTF8), _opcje)
                    ?? throw new JsonException("Plik ustawień jest pusty.");
            else
                u = new UstawieniaProgramu { Profile = new List<Profil> { new Profil() } };

            u.Profile ??= new List<Profil>();
            u.Aktywny = u.IndeksAktywnego >= 0 && u.IndeksAktywnego < u.Profile.Count ? u.Profile[u.IndeksAktywnego]
                      : u.Profile.Count > 0 ? u.Profile[0] : null;
            Ustawienia = u;
        }

        public static void Zapisz()
        {
            Ustawienia.IndeksAktywnego = Ustawienia.Profile.IndexOf(Ustawienia.Aktywny);
            Directory.CreateDirectory(UstawieniaGlobalne.SciezkaDoDanych);
            File.WriteAllText(PlikUstawien, JsonSerializer.Serialize(Ustawienia, _opcje), Encoding.UTF8);
        }
    }
}
