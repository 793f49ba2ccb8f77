/*
 * Runs batch mode end to end through ProgramTestowy.Wsad, using settings saved to the temporary
 * account directory. It checks the exit code, the per-run log, the critical-error file and the
 * report e-mail caught by the test SMTP server. One test expects the license gate to stop a run
 * before any work. A theory covers invalid switches and unusable profiles, which all end with the
 * critical-error code. The last test holds the action lock so the run is skipped, and expects an
 * errors-only report to be sent anyway.
 */
using modul_nexo.Serwis;
using Xunit;

namespace modul_nexo.Testy
{
    [Collection("Program")]
    public class ProgramTrybWsadowyTesty
    {
        [Fact]
        public async Task Przypomnienia_StajeNaBramceLicencji_Kod2_PowodWLogu_PlikBledu_RaportMailem()
        {
            using var smtp = new ProgramSerwerSmtp();
            var profil = ProgramTestowy.Profil("Firma Bramka", smtp);
            profil.Logi_WysylajRaport = true;
            profil.Logi_AdresAdmina = "admin@firma.test";
            ProgramTestowy.ZapiszUstawienia(profil);

            // No valid license is expected for the profile's NIP, so the run must stop at the
            // gate.
            int kod = await ProgramTestowy.Wsad("-profil", "Firma Bramka", "-akcja", "przypomnienia");

            Assert.Equal(TrybWsadowy.KOD_BLAD_KRYTYCZNY, kod);
            Assert.Equal(EPowodDemo.BrakLicencji, UstawieniaGlobalne.PowodDemo);
            // The log must hold the fixed gate message followed by the description of the current
            // demo reason.
            Assert.Contains("Tryb wsadowy wymaga aktywnej licencji — program działałby w trybie demo. " + UstawieniaGlobalne.OpisPowoduDemo(),
                ProgramTestowy.LogWsadu("Firma Bramka", "przypomnienia"));
            // The file name uses IdentyfikatorProfilu rather than the raw profile name, e.g.
            // "blad_krytyczny_<identifier>_przypomnienia.log".
            string plikBledu = Path.Combine(UstawieniaGlobalne.SciezkaDoDanych,
                "blad_krytyczny_" + TrybWsadowy.IdentyfikatorProfilu("Firma Bramka") + "_przypomnienia.log");
            Assert.Contains("wymaga aktywnej licencji", File.ReadAllText(plikBledu));
            var (raport, odbiorcy) = Assert.Single(smtp.Odebrane);
            Assert.StartsWith("[BŁĄD KRYTYCZNY]", raport.Subject);
            // Only the admin address appears among the RCPT recipients, so the profile's blind
            // copy address is not added to the report.
            Assert.Equal(new[] { "admin@firma.test" }, odbiorcy);   // raport bez ukrytej kopii
            Assert.EndsWith(".log", Assert.Single(raport.Attachments).ContentDisposition.FileName);
        }

        /// <summary>
        /// Each row gives a profile name, the spelling of the action switch, and a fragment that
        /// must appear in the log. The rows cover a misspelled switch, an empty profile, an unknown
        /// profile and a profile with mail turned off.
        /// </summary>
        [Theory]
        [InlineData("Firma Literówka", "-akcjja", "Nieznany przełącznik: -akcjja")]
        [InlineData("", "-akcja", "Brak wymaganego parametru -profil")]
        [InlineData("Firma Nieznana", "-akcja", "Nie znaleziono profilu \"Firma Nieznana\". Dostępne profile: \"Firma Zapisana\", \"Firma Bez Poczty\".")]
        [InlineData("Firma Bez Poczty", "-akcja", "wyłączona jest funkcja wysyłania e-maili")]
        public async Task BledneWywolanieAlboProfil_Kod2(string profil, string przelacznikAkcji, string powod)
        {
            var bezPoczty = ProgramTestowy.Profil("Firma Bez Poczty");
            bezPoczty.Email_WlaczWysylke = false;
            // The profiles are saved in this order, and the unknown-profile message lists them in
            // the same order.
            ProgramTestowy.ZapiszUstawienia(ProgramTestowy.Profil("Firma Zapisana"), bezPoczty);

            int kod = await ProgramTestowy.Wsad("-profil", profil, przelacznikAkcji, "przypomnienia");

            Assert.Equal(TrybWsadowy.KOD_BLAD_KRYTYCZNY, kod);
            // With a misspelled switch no action is recognised, so the log is looked up under an
            // empty action name.
            Assert.Contains(powod, ProgramTestowy.LogWsadu(profil, przelacznikAkcji == "-akcja" ? "przypomnienia" : ""));
        }

        [Fact]
        public async Task TaSamaAkcjaProfiluJuzDziala_Kod3_RaportTylkoBledowIdzie()
        {
            using var smtp = new ProgramSerwerSmtp();
            var profil = ProgramTestowy.Profil("Firma Zajęta", smtp);
            profil.Logi_WysylajRaport = true;
            profil.Logi_AdresAdmina = "admin@firma.test";
            profil.Logi_Tryb = ETrybRaportu.TylkoBledy;
            ProgramTestowy.ZapiszUstawienia(profil);

            // The lock is held only inside the using, so the batch run sees the action as already
            // running and returns KOD_JUZ_DZIALA.
            using (BlokadaAkcji.Zajmij("Firma Zajęta", "przypomnienia"))
                Assert.Equal(TrybWsadowy.KOD_JUZ_DZIALA, await ProgramTestowy.Wsad("-profil", "Firma Zajęta", "-akcja", "przypomnienia"));

            // pominięcie jest zapisane w logu jako błąd, więc raport "tylko błędy" wychodzi
            Assert.StartsWith("[POMINIĘTO]", Assert.Single(smtp.Odebrane).Wiadomosc.Subject);
        }
    }
}
