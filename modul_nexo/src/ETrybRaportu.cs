/*
 * Log report mode; SettingsView maps its two radio buttons to these values.
 */
namespace modul_nexo
{
    public enum ETrybRaportu
    {
        Wszystkie = 0,
        TylkoBledy = 1
    }
}
