/*
 * Five members with implicit values 0 through 4; Blad is 0.
 */
namespace ERPnexo
{
    public enum ERodzajInfo
    {
        Blad,
        Ostrzezenie,
        Sukces,
        Naglowek,
        Zwykly
    }
}
