namespace modul_nexo.Klasy
{
    /// <summary>Wbudowany szablon wiadomości (temat i treść HTML ze znacznikami &lt;&lt;...&gt;&gt;).</summary>
    public class SzablonEmail
    {
        public string Nazwa { get; set; }
        public string Opis { get; set; }
        public string Temat { get; set; }
        public string Tresc { get; set; }
    }
}
