namespace modul_nexo
{
    /// <summary>
    /// Model zadania zarządzanego przez monitor.
    /// Dodatkowe pola dla kreatora zadań.
    /// </summary>
    public class ZadanieKreatora
    {
        /// <summary>Nazwa zadania</summary>
        public string Nazwa { get; set; }

        /// <summary>Profil zadania</summary>
        public string Profil { get; set; }

        /// <summary>Akcja zadania</summary>
        public string Akcja { get; set; }

        /// <summary>Opis akcji do wyświetlenia</summary>
        public string AkcjaOpis { get; set; }

        /// <summary>Godzina uruchomienia</summary>
        public string Godzina { get; set; }

        /// <summary>Stan zadania</summary>
        public string Stan { get; set; }

        /// <summary>Wynik ostatniego uruchomienia</summary>
        public string OstatniWynik { get; set; }

        /// <summary>Tekst podpowiedzi</summary>
        public string Podpowiedz { get; set; }
    }
}
