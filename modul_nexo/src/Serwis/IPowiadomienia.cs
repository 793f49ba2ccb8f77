/*
 * Notification contract for information, warning, error and a yes/no question returning bool, each
 * with a default title.
 */
namespace modul_nexo.Serwis
{
    public interface IPowiadomienia
    {
        void Informacja(string tresc, string tytul = "Informacja");
        void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie");
        void Blad(string tresc, string tytul = "Błąd");
        bool Pytanie(string tresc, string tytul = "Pytanie");
    }
}
