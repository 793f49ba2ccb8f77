/*
 * Three members with implicit values 0 to 2, Symbol first.
 */
namespace ERPnexo
{
    public enum ERozpoznaj_TowaryWg
    {
        Symbol,
        Nazwa,
        KodKreskowy,
    }
}
