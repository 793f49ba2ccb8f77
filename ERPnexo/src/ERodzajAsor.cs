/*
 * Six members with explicit values 0 through 5; Brak is 5.
 */
namespace ERPnexo
{
    public enum ERodzajAsor
    {
        Towar = 0,
        Komplet = 1,
        Opakowanie = 2,
        Usluga = 3,
        Oplata = 4,
        Brak = 5
    }
}
