/// <summary>
/// Eight explicitly numbered reasons, zero through seven, describing demo state.
/// </summary>
public enum EPowodDemo
{
    Licencjonowany = 0,
    BrakKluczaLubNip = 1,
    BladPobrania = 2,
    BlednyKlucz = 3,
    Zablokowana = 4,
    Wygasla = 5,
    BrakLicencji = 6,
    NiezgodnyNip = 7
}
