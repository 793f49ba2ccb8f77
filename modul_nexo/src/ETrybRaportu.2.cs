/*
 * Defines two report modes, which SettingsView maps onto two radio buttons.
 */
namespace modul_nexo
{
    public enum ETrybRaportu
    {
        Wszystkie,
        TylkoBledy
    }
}
