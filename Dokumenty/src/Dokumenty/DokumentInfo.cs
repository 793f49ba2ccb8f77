/*
 * Holds one document's data as a plain mutable record of amounts, dates, counterparty details and
 * currency, with no logic or validation.
 */
namespace Dokumenty
{
    using System;

    public class DokumentInfo
    {
        public int Id { get; set; }
        public string Numer { get; set; }
        public DateTime DataWystawienia { get; set; }
        public decimal KwotaNetto { get; set; }
        public decimal KwotaBrutto { get; set; }
        /// <summary>
        /// This is a non-nullable DateTime, so an unset value stays at DateTime.MinValue rather
        /// than null.
        /// </summary>
        public DateTime TerminPlatnosci { get; set; }
        public string KontrahentNazwa { get; set; }
        public string KontrahentNip { get; set; }
        public string Email { get; set; }
        public string Waluta { get; set; }
        // Data wysłania pierwszego przypomnienia
        public DateTime? Monit1 { get; set; }
    }
}
