/*
 * Drives WysylkaSerwis against a fresh test database and the test SMTP server. In the reminder
 * test, five invoices fall due in three days. The one with no e-mail is left out of the list and
 * logged as an error. The excepted address stays in the list but is not sent to. Demo mode caps a
 * run at two messages, so the last invoice is held back. Sent messages carry a PDF, the archive
 * blind copy and the automatic-message footer, and afterwards only unsent invoices are listed
 * again. The dunning test checks which overdue invoices qualify for the first and the second
 * notice.
 */
using ERPnexo;
using modul_nexo.Serwis;
using Xunit;

namespace modul_nexo.Testy
{
    [Collection("Program")]
    public class ProgramWysylkaTesty
    {
        [Fact]
        public void Przypomnienia_JakEkran_DemoWysylaDwieZPdf_TrzeciaWstrzymana_WyjatekIBezEmailaPominiete()
        {
            using var smtp = new ProgramSerwerSmtp();
            var baza = BazaTestowa.Nowa();
            var a = baza.DodajFakture("a@klient.test", 3);
            var wyjatek = baza.DodajFakture("Wyjatek@Klient.test", 3);
            var bezEmaila = baza.DodajFakture(null, 3);
            var b = baza.DodajFakture("b@klient.test", 3);
            var c = baza.DodajFakture("c@klient.test", 3);
            var profil = ProgramTestowy.Profil("Firma Okno", smtp);
            profil.Reminders_Exceptions.Add(" wyjatek@klient.test ");
            ProgramTestowy.ZapiszUstawienia(profil);
            ProgramTestowy.UruchomSfere(profil, baza);
            var log = new List<(string Wiadomosc, ERodzajInfo Rodzaj)>();
            // The callback collects each message with its kind, for the assertions below.
            var serwis = new WysylkaSerwis(UstawieniaGlobalne.NexoHelper, UIManager.Ustawienia.Aktywny, new AkcjaLog((w, r) => log.Add((w, r))));

            var lista = serwis.PobierzPrzypomnienia(profil.Reminders_DaysBeforeDue, profil.Reminders_Zalegle, true);
            // jedyna wysyłka w trybie demo w tym procesie: limit na uruchomienie (2) jest wspólny dla wszystkich testów
            var wynik = serwis.Wyslij(lista, serwis.ParametryPrzypomnien(), null, CancellationToken.None);

            Assert.Equal(new[] { a.Id, wyjatek.Id, b.Id, c.Id }, lista.Select(d => d.Id));
            Assert.Contains(log, l => l.Rodzaj == ERodzajInfo.Blad && l.Wiadomosc.Contains(bezEmaila.NumerWewnetrzny.PelnaSygnatura));
            Assert.True(UstawieniaGlobalne.Demo);
            // Of the four listed invoices, a and b are sent. The exception and c, held back by the
            // demo limit, make up the two skipped.
            Assert.Equal((2, 2, 0), (wynik.Sukcesy, wynik.Pominiete, wynik.Bledy));
            Assert.Contains(log, l => l.Wiadomosc.Contains("maks. 2 wiadomości") && l.Wiadomosc.Contains(c.NumerWewnetrzny.PelnaSygnatura));
            Assert.Equal(new[] { "a@klient.test", "b@klient.test" }, smtp.Odebrane.Select(o => o.Wiadomosc.To.Mailboxes.Single().Address));
            Assert.All(smtp.Odebrane, o =>
            {
                // The archive address appears only among the RCPT recipients, which makes it a
                // blind copy.
                Assert.Contains("archiwum@firma.test", o.Odbiorcy);
                Assert.EndsWith(".pdf", Assert.Single(o.Wiadomosc.Attachments).ContentDisposition.FileName);
                Assert.Contains("Wiadomość wysłana automatycznie z programu", o.Wiadomosc.HtmlBody);
            });
            Assert.Contains(a.NumerWewnetrzny.PelnaSygnatura, smtp.Odebrane.First().Wiadomosc.Subject);
            // znaczniki wysyłki w nexo: przy kolejnym pobraniu zostają tylko dokumenty bez wysłanego przypomnienia
            Assert.Equal(new[] { wyjatek.Id, c.Id }, serwis.PobierzPrzypomnienia(3, false, true).Select(d => d.Id));
        }

        [Fact]
        public void Monity_Monit1BezWyslanego_Monit2PoDostatecznieStarymMonicie1()
        {
            var baza = BazaTestowa.Nowa();
            // This invoice is ten days overdue with no first notice. The second one has a first
            // notice ten days old, the third one a notice only two days old, and the fourth is
            // only two days overdue.
            var doMonitu1 = baza.DodajFakture("m1@klient.test", -10);
            var doMonitu2 = baza.DodajFakture("m2@klient.test", -20, monit1: DateTime.Today.AddDays(-10));
            baza.DodajFakture("swiezy@klient.test", -20, monit1: DateTime.Today.AddDays(-2));
            baza.DodajFakture("za-wczesnie@klient.test", -2);
            var profil = ProgramTestowy.Profil("Firma Monity");
            ProgramTestowy.ZapiszUstawienia(profil);
            ProgramTestowy.UruchomSfere(profil, baza);
            var serwis = new WysylkaSerwis(UstawieniaGlobalne.NexoHelper, UIManager.Ustawienia.Aktywny, null);

            // The invoices that already have a first notice are excluded, and the one two days
            // overdue is expected to fall below the profile's threshold.
            Assert.Equal(new[] { doMonitu1.Id }, serwis.PobierzMonity1(profil.Monit1_DaysPastDue).Select(d => d.Id));
            // Only the invoice whose first notice is old enough qualifies. The one noticed two
            // days ago does not.
            Assert.Equal(new[] { doMonitu2.Id }, serwis.PobierzMonity2(profil.Monit1_DaysPastDue, profil.Monit2_DniOdMonitu1).Select(d => d.Id));
        }
    }
}
