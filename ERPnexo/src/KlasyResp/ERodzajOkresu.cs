/*
 * Three members numbered 0 to 2; Tydzien is 0.
 */
namespace ERPnexo.KlasyResp
{
    public enum ERodzajOkresu
    {
        Tydzien,
        Miesiac,
        Rok
    }

}
