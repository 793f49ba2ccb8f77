/*
 * Holds process-wide static settings that any code can read or overwrite; WybranyMagazyn stays
 * null until it is assigned.
 */
using InsERT;

namespace ERPnexo
{
    public static class Ustawienia
    {
        public static ERozpoznajTowaryWg RozpoznajTowaryWg = ERozpoznajTowaryWg.Symbol;
        public static ERozpoznajKontrahentaWg RozpoznajKontrahentaWg = ERozpoznajKontrahentaWg.NIP;

        public static InsERT.Moria.ModelDanych.Magazyn WybranyMagazyn = null;
    }
}
