/*
 * Sixteen members numbered 0 through 15, with PW_dowolne and Dowolne last; Ustawienia uses Symbol
 * as its default.
 */
namespace ERPnexo
{
    public enum ERozpoznajTowaryWg
    {
        Symbol,
        NazwaTowaru,
        KodKreskowy,
        SymbolUDostawcy,
        Opis,
        Uwagi,
        PW1,
        PW2,
        PW3,
        PW4,
        PW5,
        PW6,
        PW7,
        PW8,
        PW_dowolne,
        Dowolne,
    }
}
