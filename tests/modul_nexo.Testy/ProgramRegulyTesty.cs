/*
 * Checks the program's pure rules: placeholder substitution in message templates, the list of
 * reminder day offsets, the fallback to demo mode when refreshing the license, and tax ID
 * comparison. The class is in the "Program" collection because the license test changes static
 * state on UstawieniaGlobalne (Demo, PowodDemo), and that collection runs without parallelism.
 */
using Dokumenty;
using modul_nexo.Serwis;
using Xunit;

namespace modul_nexo.Testy
{
    [Collection("Program")]
    public class ProgramRegulyTesty
    {
        [Fact]
        public void PodstawZnaczniki_WszystkieZDokumentu_PustySzablonPusty()
        {
            var d = new DokumentInfo { Numer = "FS 7/2026", DataWystawienia = new DateTime(2026, 1, 2), TerminPlatnosci = new DateTime(2026, 1, 16),
                                       KwotaBrutto = 1234.5m, Waluta = "EUR", KontrahentNazwa = "Alfa" };

            // The amount is built in the expected string with the same N2 format, so the check
            // does not depend on the current culture; the dates must come out as dd.MM.yyyy.
            Assert.Equal($"FS 7/2026|02.01.2026|16.01.2026|{1234.5m:N2} EUR|Alfa",
                WysylkaSerwis.PodstawZnaczniki("<<Numer>>|<<DataWystawienia>>|<<TerminPlatnosci>>|<<Kwota>> <<Waluta>>|<<Kontrahent>>", d));
            // A null template yields an empty string, not an exception.
            Assert.Equal("", WysylkaSerwis.PodstawZnaczniki(null, d));
        }

        [Fact]
        public void DniPrzypomnien_PiatekDokladaDwaDni_ZalegleOdPierwszego()
        {
            // With both flags off, only the given offset is returned. The third argument adds the
            // two following days (3 becomes 3, 4, 5). The second argument starts the range at 1
            // instead of at the offset. Both together give 1 through 5.
            Assert.Equal(new[] { 3 }, WysylkaSerwis.DniPrzypomnien(3, false, false));
            Assert.Equal(new[] { 3, 4, 5 }, WysylkaSerwis.DniPrzypomnien(3, false, true));
            Assert.Equal(new[] { 1, 2, 3 }, WysylkaSerwis.DniPrzypomnien(3, true, false));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, WysylkaSerwis.DniPrzypomnien(3, true, true));
        }

        [Fact]
        public void OdswiezStanLicencji_PustyNipBezPytania_SerwerOdmawiaBrakLicencji()
        {
            // A whitespace-only NIP counts as missing, so demo mode is set with the missing key or
            // NIP reason.
            var profil = new Profil { Licencja_NIP = " " };
            WysylkaSerwis.OdswiezStanLicencji(profil, null);
            Assert.Equal((true, EPowodDemo.BrakKluczaLubNip), (UstawieniaGlobalne.Demo, UstawieniaGlobalne.PowodDemo));

            profil.Licencja_NIP = "5252248481";
            profil.Licencja_Klucz = "ABCD EFGH";
            // A NIP and key that the license server does not recognise give a status that is
            // neither valid nor found and has no download error. The reason is therefore no
            // license rather than a failed fetch.
            var status = WysylkaSerwis.OdswiezStanLicencji(profil, null);
            Assert.Equal((true, EPowodDemo.BrakLicencji), (UstawieniaGlobalne.Demo, UstawieniaGlobalne.PowodDemo));
            Assert.False(status.Wazna || status.Znaleziona || status.BladPobrania);
            Assert.False(UstawieniaGlobalne.SprawdzAllIn("5252248481").Wazna);
        }

        [Fact]
        public void NipZgodny_PorownujeSameCyfry_PustyNiezgodny()
        {
            // Only the digits are compared, so the country prefix, spaces and dashes are ignored.
            // Two empty values count as a mismatch, not as equal.
            Assert.True(UstawieniaGlobalne.NipZgodny("PL 525-224-84-81", "5252248481"));
            Assert.False(UstawieniaGlobalne.NipZgodny("5252248481", "5252248482"));
            Assert.False(UstawieniaGlobalne.NipZgodny("", ""));
        }
    }
}
