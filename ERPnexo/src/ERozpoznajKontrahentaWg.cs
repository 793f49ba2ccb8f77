/*
 * Five members numbered 0 through 4; Ustawienia uses NIP as its default.
 */
namespace ERPnexo
{
    public enum ERozpoznajKontrahentaWg
    {
        Symbol,
        Nazwa,
        NIP,        
        EMail,
        Dowolny,
    }
}
