/*
 * Fifteen members with implicit values 0 through 14, starting at Symbol and ending at PW8.
 */
namespace ERPnexo
{
    public enum EPolaNexo
    {
        Symbol,
        Nazwa,
        Opis,
        Charakterystyka,
        SymbolUPodstDostawcy,
        Uwagi,
        KodKreskowyPodstawowy,
        PW1,
        PW2,
        PW3,
        PW4,
        PW5,
        PW6,
        PW7,
        PW8,
    }
}
