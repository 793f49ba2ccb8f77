/*
 * Declares four user message calls, each with a Polish default title; only Pytanie returns a
 * value, a bool answer.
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
