namespace modul_nexo.Serwis
{
    /// <summary>Stan postępu cyklu wysyłki.</summary>
    public class Postep
    {
        /// <summary>Numer aktualnie wysyłanej wiadomości, gdy trwa wysyłka.</summary>
        public int Aktualny { get; set; }
        /// <summary>Liczba operacji zakończonych.</summary>
        public int Zakonczone { get; set; }
        /// <summary>Łączna liczba operacji; 0 = jeszcze nieznana.</summary>
        public int Suma { get; set; }
        public string Etap { get; set; }
        /// <summary>True gdy suma jest nieznana — pasek powinien być nieokreślony.</summary>
        public bool Nieokreslony => Suma <= 0;
        /// <summary>Dokument, którego dotyczy bieżący komunikat (gdy znany).</summary>
        public Dokumenty.DokumentInfo Dokument { get; set; }
        /// <summary>Krótki status dokumentu, np. „wysyłam 48/52 (92%)".</summary>
        public string StatusDokumentu { get; set; }
        /// <summary>True, gdy wiadomość dotycząca <see cref="Dokument"/> została już wysłana (sukces).</summary>
        public bool Wyslano { get; set; }
        /// <summary>Procent ukończenia 0–100 (pasek).</summary>
        public int Procent => Suma > 0 ? (int)(Zakonczone * 100L / Suma) : 0;
    }
}
