using Dokumenty;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Stan paska postępu rozliczania.
    /// Dwa tryby: etapowy (Etap) oraz liczony (Aktualny/Suma + Dokument/StatusDokumentu).
    /// </summary>
    public class Postep
    {
        public int Aktualny { get; set; }
        public int Zakonczone { get; set; }    // pozycji przetworzonych
        public int Suma { get; set; }          // <= 0 → pasek w trybie "nieokreślony"
        public string Etap { get; set; }
        public bool Nieokreslony => Suma <= 0;

        public DokumentInfo Dokument { get; set; }
        public string StatusDokumentu { get; set; }
        public bool Wyslano { get; set; }

        /// <summary>
        /// Based on Zakonczone, not Aktualny. The 64-bit multiply avoids overflow; e.g. 3 of 8
        /// gives 37.
        /// </summary>
        public int Procent => Suma > 0 ? (int)(Zakonczone * 100L / Suma) : 0;
    }
}
