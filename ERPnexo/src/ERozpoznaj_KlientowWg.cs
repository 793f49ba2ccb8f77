/*
 * Four members numbered 0 to 3; NIP is 1 here but 2 in ERozpoznajKontrahentaWg.
 */
namespace ERPnexo
{
    public enum ERozpoznaj_KlientowWg
    {
        Symbol,
        NIP,
        Nazwa,
        Email,
    }
}
