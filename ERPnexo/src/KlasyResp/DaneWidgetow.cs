/*
 * Holds widget figures, mostly as pairs of a current value and the same value for the preceding
 * period. The per-point chart series are lists of PozycjaWykresu, and the single top item and top
 * client are stored as a name with their amounts. Both classes only store data and run no logic of
 * their own.
 */
using System;
using System.Collections.Generic;

namespace ERPnexo.KlasyResp
{
    public class DaneWidgetow
    {
        public decimal WartoscSprzedazy { get; set; }
        public decimal WartoscSprzedazyPoprzedniOkres { get; set; }

        public decimal IloscDokSprzedazy { get; set; }
        public decimal IloscDokSprzedazyPoprzedniOkres { get; set; }

        public decimal WartoscZamowien { get; set; }
        public decimal WartoscZamowienPoprzedniOkres { get; set; }

        public decimal IloscZamowien { get; set; }
        public decimal IloscZamowienPoprzedniOkres { get; set; }

        // sprzedaż wykres
        public List<PozycjaWykresu> WartoscSprzedazyList { get; set; } = new List<PozycjaWykresu>(); 
        /// <summary>
        /// Every list starts empty, so items can be added right away, but the public setter can
        /// still replace a list with null.
        /// </summary>
        public List<PozycjaWykresu> WartoscSprzedazyPoprzedniOkresList { get; set; } = new List<PozycjaWykresu>();

        // zamówienia wykres
        public List<PozycjaWykresu> WartoscZamowienList { get; set; } = new List<PozycjaWykresu>();
        public List<PozycjaWykresu> WartoscZamowienPoprzedniOkresList { get; set; } = new List<PozycjaWykresu>();

        // Top 1
        public String Top1Asortyment { get; set; }
        public decimal Top1AsortymentWartosc { get; set; }
        public decimal Top1AsortymentIlosc { get; set; }

        public String Top1Klient { get; set; }
        public decimal Top1KlientWartosc { get; set; }
    }    

    /// <summary>
    /// One chart point, with its value and quantity, an LP number, a label and a date.
    /// </summary>
    public class PozycjaWykresu
    {
        public decimal Wartosc { get; set; }
        public int LP { get; set; }
        public String Etykieta { get; set; } 
        public DateTime Data { get; set; }
        public decimal Ilosc { get; set; }
    }
}
