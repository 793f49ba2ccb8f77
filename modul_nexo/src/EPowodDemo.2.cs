/*
 * Enumerates eight named outcomes; its default value is Licencjonowany, the first member.
 */
using System.Windows.Controls;

public enum EPowodDemo
{
    Licencjonowany,
    BrakKluczaLubNip,
    BladPobrania,
    BlednyKlucz,
    Zablokowana,
    Wygasla,
    BrakLicencji,
    NiezgodnyNip
}
