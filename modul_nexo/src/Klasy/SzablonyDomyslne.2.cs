/*
 * Provides the built-in email templates for three stages: a payment reminder, a first payment
 * demand and a final demand. Each stage has three variants, and a WPF popup menu lets the user
 * pick one. Three private builders wrap HTML fragments supplied by the caller in a fixed layout
 * and insert the stage's accent colour. The three public lists are static properties, so their
 * HTML is built once, when the class is first used. PokazMenuWyboru turns a list into a
 * ContextMenu, and a click passes through the Yes/No confirmation in Wczytaj before the caller's
 * callback runs. Placeholders such as <<Numer>> stay as literal text in Temat and Tresc, because
 * nothing here replaces them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace modul_nexo.Klasy
{
    /// <summary>
    /// Gotowe wbudowane szablony wiadomości: przypomnienie o terminie płatności oraz monit I i II,
    /// każdy w kilku wariantach. Są bazą startową — można je wczytać do edytora i dowolnie zmienić.
    /// </summary>
    public static class SzablonyDomyslne
    {
        // Akcent koloru każdej funkcji na tyle widoczny, żeby odbiorca rozpoznał funkcję od razu.
        private const string AKCENT_PRZYPOMNIENIE = "#2f6fa8";   // stonowany niebieski — zwykły
        /// <summary>
        /// Amber accent, passed to the official and friendly variants of Monit1 only, because the
        /// concise builder takes no colour.
        /// </summary>
        private const string AKCENT_MONIT1        = "#c87f0a";   // bursztyn — uwaga, ale bez presji
        /// <summary>
        /// Red accent for Monit2, used the same way: it colours the heading, the top stripe and the
        /// detail box border in the official layout, and the heading in the friendly one.
        /// </summary>
        private const string AKCENT_MONIT2        = "#a61212";   // stanowczy czerwony — ostateczne wezwanie

        /// <summary>
        /// The font stack is a const, so the static list initializers below can use it without
        /// depending on declaration order. It is repeated in the style of each cell and heading
        /// instead of being set once on the outer table.
        /// </summary>
        private const string CZCIONKA = "'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif";

        // Szablony w stylu oficjalnym: nagłówek-pas, odrębny blok główny, stonowana stopka.
        // Oparte na inline'owym CSS-ie, żeby klienci pocztowi pokazywali je tak samo.
        private static string KartaOficjalna(string akcent, string tytul, string akapity, string szczegoly, string zastrzezenie, string podpis)
        {
            // In this verbatim interpolated string a doubled quote produces one quote, and braces
            // are the only other special characters. Any literal { or } added here, for example in
            // a CSS rule, must be doubled or the code will not compile. <<Numer>> passes through
            // unchanged. Arguments are inserted raw with no HTML encoding, so every parameter,
            // including tytul, must already be valid HTML. The layout is a full-width grey table
            // holding a 600px white card, whose rows are: a 5px accent stripe, the title with the
            // paragraphs, a grey detail box with an accent left border, the disclaimer with the
            // signature, and a footer. The stripe cell uses &nbsp; with font-size 0 and
            // line-height 0 so that its height stays 5px. The footer always refers to <<Numer>>,
            // whatever the paragraphs contain.
            return $@"<table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""100%"" style=""background-color: #f4f4f4;"">
  <tbody>
    <tr>
      <td align=""center"" style=""padding: 20px 0; font-family: {CZCIONKA}; color: #333333;"">
        <table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""600"" style=""background-color: #ffffff; max-width: 600px; width: 100%; border: 1px solid #dddddd;"">
          <tbody>
            <tr>
              <td bgcolor=""{akcent}"" height=""5"" style=""font-size: 0; line-height: 0;"">&nbsp;</td>
            </tr>
            <tr>
              <td style=""padding: 30px 40px 10px 40px; font-family: {CZCIONKA}; font-size: 15px; color: #333333;"">
                <h2 style=""margin: 0 0 25px 0; font-family: {CZCIONKA}; font-size: 20px; font-weight: 600; color: {akcent};"">{tytul}</h2>
                {akapity}
              </td>
            </tr>
            <tr>
              <td style=""padding: 0 40px;"">
                <table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""100%"" style=""background-color: #fafafa; border-left: 4px solid {akcent};"">
                  <tbody>
                    <tr>
                      <td style=""padding: 15px; font-family: {CZCIONKA}; font-size: 15px; line-height: 1.6; color: #333;"">
                        {szczegoly}
                      </td>
                    </tr>
                  </tbody>
                </table>
              </td>
            </tr>
            <tr>
              <td style=""padding: 25px 40px 30px 40px; font-family: {CZCIONKA}; font-size: 15px; color: #333333;"">
                {zastrzezenie}
                <p style=""margin: 0; line-height: 1.6;"">{podpis}</p>
              </td>
            </tr>
            <tr>
              <td bgcolor=""#fafafa"" style=""padding: 15px 40px; border-top: 1px solid #eeeeee; font-family: {CZCIONKA}; font-size: 12px; color: #999999;"">
                Wiadomość dotyczy faktury nr <<Numer>>. W razie pytań prosimy o odpowiedź na tę wiadomość.
              </td>
            </tr>
          </tbody>
        </table>
      </td>
    </tr>
  </tbody>
</table>";
        }

        // Szablony przyjazne: jedna jasna karta, bez nagłówka-pasa, akapity zamiast boksu —
        // placeholdery nadal działają w każdym miejscu treści.
        private static string KartaPrzyjazna(string akcent, string powitanie, string akapity, string podpis)
        {
            // The friendly layout has no stripe and no detail box, and the card has rounded
            // corners. The greeting goes into the h2 in the accent colour, and the signature
            // follows the paragraphs with a 25px gap. The footer is fixed and always repeats
            // <<Numer>>, <<Kwota>> followed by a hardcoded "zł", and <<TerminPlatnosci>>, so every
            // friendly variant shows those three values even if its paragraphs leave them out.
            // Arguments are inserted raw, as in KartaOficjalna.
            return $@"<table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""100%"">
  <tbody>
    <tr>
      <td align=""center"" style=""padding: 25px 0; font-family: {CZCIONKA}; color: #333333;"">
        <table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""600"" style=""background-color: #ffffff; max-width: 600px; width: 100%; border-radius: 8px; border: 1px solid #eeeeee;"">
          <tbody>
            <tr>
              <td style=""padding: 35px 40px 30px 40px; font-family: {CZCIONKA}; font-size: 15px; color: #333333;"">
                <h2 style=""margin: 0 0 20px 0; font-family: {CZCIONKA}; font-size: 21px; font-weight: 600; color: {akcent};"">{powitanie}</h2>
                {akapity}
                <p style=""margin: 25px 0 0 0; line-height: 1.7;"">{podpis}</p>
              </td>
            </tr>
            <tr>
              <td style=""padding: 0 40px 30px 40px; font-family: {CZCIONKA};"">
                <div style=""border-top: 1px solid #eeeeee; padding-top: 15px; font-family: {CZCIONKA}; font-size: 12px; color: #999999;"">
                  Faktura <<Numer>> &nbsp;|&nbsp; kwota <<Kwota>> zł &nbsp;|&nbsp; termin <<TerminPlatnosci>>
                </div>
              </td>
            </tr>
          </tbody>
        </table>
      </td>
    </tr>
  </tbody>
</table>";
        }

        // Najprostszy wariant — nie udaje „karty”, tylko zwykły akapit tekstu i podpis.
        private static string Zwiezly(string akapity, string podpis)
        {
            // This builder takes no accent, so the concise variants of all three stages look the
            // same apart from their text. The result is a single div limited to 600px, with the
            // signature 20px below the paragraphs.
            return $@"<div style=""font-family: {CZCIONKA}; font-size: 15px; line-height: 1.6; color: #222222; max-width: 600px;"">
    {akapity}
    <p style=""margin: 20px 0 0 0;"">{podpis}</p>
</div>";
        }

        /// <summary>
        /// Otwiera menu z wbudowanymi wariantami — kliknięcie pozycji (po potwierdzeniu) przekazuje ją
        /// do wczytania (bez tworzenia czegokolwiek w bazie). Celowo wspólne, a nie duplikowane
        /// w każdym oknie dla każdej funkcji.
        /// </summary>
        public static void PokazMenuWyboru(IReadOnlyList<SzablonEmail> warianty, UIElement zakotwiczenie,
                                           string nazwaFunkcji, System.Action<SzablonEmail> wczytaj)
        {
            // With a null list or callback the method returns silently and no menu appears. An
            // empty list still opens a menu, just one with no items.
            if (warianty == null || wczytaj == null) return;

            // Bottom placement opens the menu directly below the anchor element.
            var menu = new ContextMenu { PlacementTarget = zakotwiczenie, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // Items appear in list order, which is Oficjalny, Przyjazny, Zwięzły for each of the
            // three built-in lists.
            foreach (SzablonEmail wariant in warianty)
            {
                // The lambda captures this per-item local, so each menu item loads the variant it
                // was built from.
                SzablonEmail capture = wariant;
                // The header shows the variant name, and hovering over it shows the description,
                // for example "Oficjalny" with "Formalny ton i pełna forma — dla korespondencji
                // B2B.".
                var pozycja = new MenuItem { Header = capture.Nazwa, ToolTip = capture.Opis };
                // A click does not call the callback directly. It goes through Wczytaj, which
                // first asks the user to confirm.
                pozycja.Click += (_, _) => Wczytaj(capture, nazwaFunkcji, wczytaj);
                // The menu is built fresh on every call and no reference to it is kept here, so
                // repeated calls create separate menus.
                menu.Items.Add(pozycja);
            }
            // Setting IsOpen shows the menu and the method returns at once. The user's choice
            // arrives later through the Click handlers, after this method has finished.
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shows a modal warning that the subject and body in the editor will be overwritten. It
        /// only calls the callback on an explicit Yes. The default button is No, so pressing Enter
        /// declines, and any result other than Yes leaves the editor untouched. The message says
        /// that saving happens later, when the user clicks "Zapisz szablon", and this method does
        /// not save anything itself.
        /// </summary>
        private static void Wczytaj(SzablonEmail szablon, string nazwaFunkcji, System.Action<SzablonEmail> wczytaj)
        {
            // Nadpisuje bieżący temat+treść w edytorze — pytanie zabezpiecza przed omyłkowym
            // zniszczeniem czegoś, nad czym użytkownik właśnie pracował.
            if (MessageBox.Show(
                    $"Wczytać wbudowany szablon „{szablon.Nazwa}” dla funkcji {nazwaFunkcji}?\n\n" +
                    $"Obecny temat i treść w edytorze zostaną NADPISANE — Twoje zmiany przepadną.\n\n" +
                    $"Po wczytaniu zobaczysz szablon w podglądzie. Zmiana zapisze się dopiero " +
                    $"po kliknięciu „Zapisz szablon”.",
                    "Wczytanie wbudowanego szablonu",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // The callback receives the same SzablonEmail object that is stored in the static
            // list.
            wczytaj(szablon);
        }

        // ---- Przypomnienie o płatności ----------------------------------------------------------
        public static IReadOnlyList<SzablonEmail> Przypomnienia { get; } = new List<SzablonEmail>
        {
            new SzablonEmail
            {
                // The reminder variants use the blue accent. The six builder arguments are
                // positional (accent, title, paragraphs, details, disclaimer, signature), so
                // swapping two of them places text in the wrong section without any error.
                // Placeholders used here are <<Numer>>, <<Kontrahent>>, <<DataWystawienia>>,
                // <<Kwota>> and <<TerminPlatnosci>>, and "zł" is always hardcoded after <<Kwota>>.
                Nazwa = "Oficjalny",
                Opis  = "Formalny ton i pełna forma — dla korespondencji B2B.",
                Temat = "Przypomnienie o terminie płatności — faktura <<Numer>>",
                Tresc = KartaOficjalna(AKCENT_PRZYPOMNIENIE, "Przypomnienie o terminie płatności", @"<p style=""margin: 0 0 15px 0; line-height: 1.6;"">Szanowni Państwo,</p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  uprzejmie przypominamy o zbliżającym się terminie płatności faktury nr <strong><<Numer>></strong>
                  wystawionej dla <strong><<Kontrahent>></strong> w dniu <<DataWystawienia>>.
                </p>", @"Kwota do zapłaty: <strong style=""font-size: 17px;""><<Kwota>> zł</strong><br>
                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>
                  Dokument w załączniku (PDF)", @"<p style=""margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;"">
                  Jeżeli płatność została już zrealizowana, prosimy o potraktowanie tej wiadomości jako bezprzedmiotowej.
                </p>", @"Z poważaniem,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Przyjazny",
                Opis  = "Ciepły, mniej formalny ton — dla stałych klientów i usług.",
                Temat = "Faktura <<Numer>> — termin płatności <<TerminPlatnosci>>",
                Tresc = KartaPrzyjazna(AKCENT_PRZYPOMNIENIE, "Dzień dobry!", @"<p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Przypominamy, że termin płatności faktury nr <strong><<Numer>></strong> mija
                  <strong><<TerminPlatnosci>></strong>. Kwota do zapłaty to <strong><<Kwota>> zł</strong>.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Fakturę znajdziesz w załączniku. Jeśli płatność już do nas trafiła — dziękujemy i prosimy
                  o zignorowanie tej wiadomości.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  W razie pytań wystarczy odpowiedzieć na tego e-maila.
                </p>", "Pozdrawiamy,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Zwięzły",
                Opis  = "Kilka zdań, bez grafiki — dobrze czyta się na telefonie.",
                Temat = "Przypomnienie: faktura <<Numer>>, termin <<TerminPlatnosci>>",
                Tresc = Zwiezly(@"<p style=""margin: 0 0 14px 0;"">Dzień dobry,</p>
    <p style=""margin: 0 0 14px 0;"">
      przypominamy o zbliżającym się terminie płatności faktury <strong><<Numer>></strong>
      dla <<Kontrahent>>.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Kwota: <strong><<Kwota>> zł</strong><br>
      Termin: <strong><<TerminPlatnosci>></strong><br>
      Faktura w załączniku.
    </p>
    <p style=""margin: 0 0 14px 0;"">Jeśli płatność już nastąpiła, prosimy zignorować tę wiadomość.</p>", "Z poważaniem,<br>Dział Rozliczeń")
            }
        };

        // ---- Monit I ----------------------------------------------------------------------------
        public static IReadOnlyList<SzablonEmail> Monit1 { get; } = new List<SzablonEmail>
        {
            new SzablonEmail
            {
                // The first demand keeps the same three layouts and order, now with the amber
                // accent. The official detail box adds a <<DataWystawienia>> line and enlarges the
                // amount to 18px, against 17px in the reminder, and the subjects say that the due
                // date has passed.
                Nazwa = "Oficjalny",
                Opis  = "Formalne wezwanie do zapłaty — dla korespondencji B2B.",
                Temat = "Wezwanie do zapłaty — faktura <<Numer>>",
                Tresc = KartaOficjalna(AKCENT_MONIT1, "Wezwanie do zapłaty", @"<p style=""margin: 0 0 15px 0; line-height: 1.6;"">Szanowni Państwo,</p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  informujemy, że do dnia dzisiejszego nie odnotowaliśmy wpłaty za fakturę nr
                  <strong><<Numer>></strong> wystawioną dla <strong><<Kontrahent>></strong>.
                  Termin płatności upłynął <strong><<TerminPlatnosci>></strong>.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  Prosimy o uregulowanie należności na rachunek wskazany na fakturze.
                </p>", @"Kwota zaległości: <strong style=""font-size: 18px;""><<Kwota>> zł</strong><br>
                  Data wystawienia: <<DataWystawienia>><br>
                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>
                  Dokument w załączniku (PDF)", @"<p style=""margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;"">
                  Jeżeli wpłata została dokonana w ciągu ostatnich dni, prosimy o potraktowanie tego wezwania
                  jako bezprzedmiotowego.
                </p>", @"Z poważaniem,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Przyjazny",
                Opis  = "Uprzejme upomnienie — zakłada zwykłe przeoczenie, nie unikanie płatności.",
                Temat = "Faktura <<Numer>> — brak wpłaty, termin minął <<TerminPlatnosci>>",
                Tresc = KartaPrzyjazna(AKCENT_MONIT1, "Dzień dobry,", @"<p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  zauważyliśmy, że faktura nr <strong><<Numer>></strong> z terminem płatności
                  <strong><<TerminPlatnosci>></strong> pozostaje nieopłacona. Zdarza się, że taki dokument
                  po prostu umknie — dlatego przypominamy.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Do zapłaty pozostaje <strong><<Kwota>> zł</strong>. Fakturę dołączamy w załączniku.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Jeśli płatność jest już w drodze albo coś wymaga wyjaśnienia — prosimy o odpowiedź
                  na tę wiadomość.
                </p>", "Pozdrawiamy,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Zwięzły",
                Opis  = "Krótkie, rzeczowe wezwanie — bez grafiki i bez zbędnych słów.",
                Temat = "Brak wpłaty: faktura <<Numer>> (termin <<TerminPlatnosci>>)",
                Tresc = Zwiezly(@"<p style=""margin: 0 0 14px 0;"">Dzień dobry,</p>
    <p style=""margin: 0 0 14px 0;"">
      nie odnotowaliśmy wpłaty za fakturę <strong><<Numer>></strong> dla <<Kontrahent>>.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Kwota zaległości: <strong><<Kwota>> zł</strong><br>
      Termin płatności minął: <strong><<TerminPlatnosci>></strong><br>
      Faktura w załączniku.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Prosimy o uregulowanie należności na rachunek wskazany na fakturze.
      Jeśli wpłata już nastąpiła, prosimy zignorować tę wiadomość.
    </p>", "Z poważaniem,<br>Dział Rozliczeń")
            }
        };

        // ---- Monit II ---------------------------------------------------------------------------
        public static IReadOnlyList<SzablonEmail> Monit2 { get; } = new List<SzablonEmail>
        {
            new SzablonEmail
            {
                // The final demand uses the red accent and the same order. Index 0 is the
                // official, 1 the friendly and 2 the concise variant in all three lists. The texts
                // warn that the case will go to debt collection, and the concise subject is
                // written in capitals.
                Nazwa = "Oficjalny",
                Opis  = "Ostateczne wezwanie z zapowiedzią kroków prawnych.",
                Temat = "Ostateczne wezwanie do zapłaty — faktura <<Numer>>",
                Tresc = KartaOficjalna(AKCENT_MONIT2, "Ostateczne wezwanie do zapłaty", @"<p style=""margin: 0 0 15px 0; line-height: 1.6;"">Szanowni Państwo,</p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  mimo wcześniejszego wezwania nie odnotowaliśmy wpłaty za fakturę nr
                  <strong><<Numer>></strong> wystawioną dla <strong><<Kontrahent>></strong>.
                  Termin płatności upłynął <strong><<TerminPlatnosci>></strong>.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  Jest to <strong>ostateczne wezwanie</strong> do dobrowolnego uregulowania należności.
                  Brak wpłaty oznacza skierowanie sprawy na drogę windykacji, co wiąże się z dodatkowymi
                  kosztami po Państwa stronie.
                </p>", @"Kwota zaległości: <strong style=""font-size: 18px;""><<Kwota>> zł</strong><br>
                  Data wystawienia: <<DataWystawienia>><br>
                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>
                  Dokument w załączniku (PDF)", @"<p style=""margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;"">
                  Jeżeli wpłata została już dokonana, prosimy o potraktowanie wezwania jako bezprzedmiotowego
                  i przyjęcie naszych przeprosin.
                </p>", @"Z poważaniem,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Przyjazny",
                Opis  = "Stanowczy, ale wciąż partnerski — proponuje kontakt i ustalenia.",
                Temat = "Pilne: nieuregulowana faktura <<Numer>> — prosimy o kontakt",
                Tresc = KartaPrzyjazna(AKCENT_MONIT2, "Dzień dobry,", @"<p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  mimo naszego wcześniejszego przypomnienia faktura nr <strong><<Numer>></strong>
                  z terminem płatności <strong><<TerminPlatnosci>></strong> wciąż pozostaje nieopłacona.
                  Do zapłaty pozostaje <strong><<Kwota>> zł</strong>.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Zależy nam na dobrej współpracy, dlatego zanim przekażemy sprawę dalej, prosimy o kontakt.
                  Jeśli termin jest dla Państwa trudny, chętnie ustalimy rozwiązanie.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Brak odpowiedzi i wpłaty zmusi nas do rozpoczęcia windykacji należności.
                </p>", "Pozdrawiamy,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Zwięzły",
                Opis  = "Twarde, jednoakapitowe wezwanie ostateczne.",
                Temat = "OSTATECZNE WEZWANIE DO ZAPŁATY — faktura <<Numer>>",
                Tresc = Zwiezly(@"<p style=""margin: 0 0 14px 0;"">Dzień dobry,</p>
    <p style=""margin: 0 0 14px 0;"">
      mimo wcześniejszego wezwania faktura <strong><<Numer>></strong> dla <<Kontrahent>>
      pozostaje nieopłacona.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Kwota zaległości: <strong><<Kwota>> zł</strong><br>
      Termin płatności minął: <strong><<TerminPlatnosci>></strong><br>
      Faktura w załączniku.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Jest to <strong>ostateczne wezwanie</strong>. Brak wpłaty oznacza skierowanie sprawy
      na drogę windykacji.
    </p>", "Z poważaniem,<br>Dział Rozliczeń")
            }
        };
    }
}
