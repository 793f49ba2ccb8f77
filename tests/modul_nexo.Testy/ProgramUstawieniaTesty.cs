/*
 * Checks persistence in ustawienia.json in the data directory. A corrupt file throws
 * JsonException. A missing file produces one default profile that is active and uses the first
 * default reminder subject. A save and load round trip keeps the profile order, the active
 * profile, the exception addresses and the report mode, and leaves the plain password property out
 * of the file.
 */
using System.Text.Json;
using modul_nexo.Klasy;
using Xunit;

namespace modul_nexo.Testy
{
    [Collection("Program")]
    public class ProgramUstawieniaTesty
    {
        [Fact]
        public void ZapiszIWczytaj_ProfileIAktywny_BezPlikuJedenDomyslny_UszkodzonyToNieIOException()
        {
            string plik = Path.Combine(UstawieniaGlobalne.SciezkaDoDanych, "ustawienia.json");
            File.WriteAllText(plik, "{ uszkodzony");
            // The file must be removed before the next load, otherwise the default-profile path
            // below would not run.
            Assert.Throws<JsonException>(UIManager.Wczytaj);
            File.Delete(plik);

            UIManager.Wczytaj();
            var domyslny = Assert.Single(UIManager.Ustawienia.Profile);
            Assert.Same(domyslny, UIManager.Ustawienia.Aktywny);
            Assert.Equal(SzablonyDomyslne.Przypomnienia[0].Temat, domyslny.Reminders_Subject);

            var oddzial = new Profil { NazwaProfilu = "Oddział", Reminders_Exceptions = { "x@klient.test" }, Logi_Tryb = ETrybRaportu.TylkoBledy };
            UIManager.Ustawienia.Profile.Add(oddzial);
            UIManager.Ustawienia.Aktywny = oddzial;
            UIManager.Zapisz();
            UIManager.Wczytaj();

            Assert.Equal(new[] { "Domyślny", "Oddział" }, UIManager.Ustawienia.Profile.Select(p => p.NazwaProfilu));
            // After loading, Aktywny is the same instance as the list element, not a separate
            // copy.
            Assert.Same(UIManager.Ustawienia.Profile[1], UIManager.Ustawienia.Aktywny);
            Assert.Equal(new[] { "x@klient.test" }, UIManager.Ustawienia.Aktywny.Reminders_Exceptions);
            Assert.Equal(ETrybRaportu.TylkoBledy, UIManager.Ustawienia.Aktywny.Logi_Tryb);
            Assert.DoesNotContain("\"Email_Pass\"", File.ReadAllText(plik));   // hasła tylko zaszyfrowane (*Enc)
        }
    }
}
