/*
 * Finds the first assortment item whose chosen field, or any of several fields, matches a search
 * value. The constructor takes the assortment manager from the nexo sphere once. ZnajdzTowar then
 * reads the items through it and asks PolaTowaru for the strings of each item to compare, stopping
 * at the first hit.
 */
using InsERT.Moria.Asortymenty;
using InsERT.Moria.ModelDanych;
using System.Collections.Generic;
using System.Linq;

namespace ERPnexo
{
    /// <summary>
    /// Klasa pomocnicza obsługująca wyszukiwanie asortymentu
    /// </summary>
    public class AsortymentyHelper
    {
        private NexoHelper nexoHelper;
        private IAsortymenty asortymentyManager;

        public AsortymentyHelper(NexoHelper nexoHelperCore)
        {
            nexoHelper = nexoHelperCore;
            // Taken once here, so every search reuses the same manager from the sphere of the
            // given NexoHelper.
            asortymentyManager = nexoHelper.Sfera.PodajObiektTypu<IAsortymenty>();
        }

        /// <summary>
        /// Wyszukuje towar po wybranym polu
        /// </summary>
        /// <param name="wartosc">Szukana wartość</param>
        /// <param name="rozpoznajWg">Pole, po którym towar jest rozpoznawany</param>
        /// <param name="dokladnie">true - cała wartość pola, false - wartość zawarta w polu (wielkość liter bez znaczenia)</param>
        /// <returns>Asortyment lub null, jeżeli nie znaleziono</returns>
        public Asortyment ZnajdzTowar(string wartosc, ERozpoznajTowaryWg rozpoznajWg, bool dokladnie)
        {
            // Blank input returns null before any data is read.
            if (string.IsNullOrWhiteSpace(wartosc))
                return null;

            // Items are enumerated in memory and null fields are skipped. Case is ignored in both
            // modes, so with dokladnie false the value "abc" matches the symbol "XABCY".
            return asortymentyManager.Dane.Wszystkie().AsEnumerable().FirstOrDefault(a => PolaTowaru(a, rozpoznajWg).Any(p => p != null &&
                (dokladnie ? p.Equals(wartosc, StringComparison.OrdinalIgnoreCase) : p.Contains(wartosc, StringComparison.OrdinalIgnoreCase))));
        }

        private static IEnumerable<string> PolaTowaru(Asortyment a, ERozpoznajTowaryWg rozpoznajWg)
        {
            switch (rozpoznajWg)
            {
                case ERozpoznajTowaryWg.Symbol: return new[] { a.Symbol };
                case ERozpoznajTowaryWg.NazwaTowaru: return new[] { a.Nazwa };
                case ERozpoznajTowaryWg.KodKreskowy: return new[] { a.KodKreskowyPodstawowy };
                case ERozpoznajTowaryWg.SymbolUDostawcy: return new[] { a.SymbolUPodstDostawcy };
                case ERozpoznajTowaryWg.Opis: return new[] { a.Opis };
                case ERozpoznajTowaryWg.Uwagi: return new[] { a.Uwagi };
                case ERozpoznajTowaryWg.PW_dowolne: return a.PolaWlasne;
                case ERozpoznajTowaryWg.Dowolne:
                    // Dowolne checks the six standard fields first, then every custom field.
                    return new[] { a.Symbol, a.Nazwa, a.KodKreskowyPodstawowy, a.SymbolUPodstDostawcy, a.Opis, a.Uwagi }.Concat(a.PolaWlasne);
                default:
                    // PW1..PW8
                    int nr = rozpoznajWg - ERozpoznajTowaryWg.PW1;
                    // nr is the distance of the enum value from PW1. With nr = 2, Skip(2).Take(1)
                    // returns the third custom field; a shorter list yields an empty sequence, so
                    // the item cannot match.
                    return a.PolaWlasne.Skip(nr).Take(1);
            }
        }
    }
}
