/*
 * Holds an order as mutable data with two nested records, DaneFV and DaneLic, for party details
 * and licence details. The constructor creates both so they start non-null. DaneLic builds a
 * display string from its own fields.
 */
using Dokumenty;

namespace Orders
{
    public class DaneLic
    {
        public string? NIP { get; set; }
        public string? WWW { get; set; }
        public string? Program { get; set; }
        public string? Nazwa { get; set; }
        public string? Klucz { get; set; }

        public string? DisplaySummary
        {
            // When Nazwa has text, returns "Nazwa (Program)": Nazwa "A" and Program "B" give "A
            // (B)", and a null Program gives "A ()". Otherwise returns Program alone, which may be
            // null.
            get
            {
                if (!string.IsNullOrEmpty(Nazwa))
                {
                    return $"{Nazwa} ({Program})";
                }
                return Program;
            }
        }
    }
    public class DaneFV
    {
        public string NIP { get; set; }
        public string Nazwa { get; set; }
        public string AdresPelny { get; set; }
        public string Ulica { get; set; }
        public string Miasto { get; set; }
        public string Kod { get; set; }
        public string Email { get; set; }
        public string Telefon { get; set; }
    }
    public class OrderModel
    {
        public int ID { get; set; }
        public string TypZamowienia { get; set; }
        public string Kategoria { get; set; }
        public string FormaPlatnosci { get; set; }
        public bool Automat { get; set; }
        public string DataPotwierdzenia { get; set; }
        public string CzasLicencji { get; set; }
        public decimal WartoscBrutto { get; set; }
        public string Opis { get; set; }
        public string? NumerProformy { get; set; }
        public string? DataProformy { get; set; }
        public DaneFV DaneFV { get; set; }
        public DaneLic DaneLic { get; set; }

        /// <summary>
        /// Both nested objects start with every field null, so callers can set their properties
        /// without first checking the object for null.
        /// </summary>
        public OrderModel()
        {
            DaneFV = new DaneFV();
            DaneLic = new DaneLic();
        }
    }



}
