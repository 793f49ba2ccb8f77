/*
 * Supplies the built-in e-mail templates for three stages of payment chasing: a reminder before
 * the due date, a first demand after it and a final demand. Each stage offers an official, a
 * friendly and a concise variant. Three private builders assemble the HTML bodies from ready
 * markup fragments, and the static lists are filled once, when the class is first initialized.
 * Placeholders such as <<Numer>> or <<Kwota>> stay in subjects and bodies as written.
 * PokazMenuWyboru lists one stage's variants in a pop-up menu, and Wczytaj asks for confirmation
 * before it hands the chosen template to the caller's callback.
 */
namespace modul_nexo.Klasy;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>
/// Wbudowane szablony wysyłki: Przypomnienie, Monit 1, Monit 2. Każdy występuje w trzech
/// wariantach — Oficjalnym, Przyjaznym i Zwięzłym.
/// </summary>
public static class SzablonyDomyslne
{
    /// <summary>Kolory akcentu kart.</summary>
    private const string AKCENT_PRZYPOMNIENIE = "#2f6fa8"; // niebieski
    private const string AKCENT_MONIT1 = "#c87f0a"; // ciemny bursztyn
    private const string AKCENT_MONIT2 = "#a61212"; // ciemna czerwień

    /// <summary>
    /// Every builder interpolates this font stack into each font-family declaration, not only the
    /// outer element, so that the font is set again on every element that has a style attribute.
    /// The names inside are wrapped in single quotes because the whole value sits inside a
    /// double-quoted HTML style attribute.
    /// </summary>
    private const string CZCIONKA = "'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif";

    /// <summary>Szkielet Oficjalnego: karta 600 px na szarym tle, pasek koloru u góry, kolor akcentu
    /// w nagłówku i w obramowaniu bloku szczegółów, stała stopka z numerem faktury.</summary>
    private static string KartaOficjalna(string akcent, string tytul, string akapity, string szczegoly, string zastrzezenie, string podpis)
    {
        // In this verbatim interpolated string "" gives one quote and a brace opens a hole, so any
        // literal CSS brace must be doubled. Arguments go in as they are, without HTML escaping,
        // so callers pass ready markup. <<Numer>> in the footer is not a hole and stays in the
        // result as written. The top accent cell holds &nbsp; and sets font-size and line-height
        // to 5 px, so it neither collapses nor grows to text height. width="600" together with
        // max-width 600px and width 100% gives a fixed card that can still shrink on narrow
        // screens.
        return $@"<table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""100%"" style=""background-color: #f4f4f4;"">
  <tbody>
    <tr>
      <td align=""center"" style=""padding: 20px 0; font-family: {CZCIONKA}; color: #333333;"">
        <table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""600"" style=""background-color: #ffffff; max-width: 600px; width: 100%; border: 1px solid #dddddd;"">
          <tbody>
            <tr>
              <td bgcolor=""{akcent}"" height=""5"" style=""height: 5px; font-size: 5px; line-height: 5px;"">&nbsp;</td>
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

    /// <summary>Szkielet Przyjaznego: karta 600 px z zaokrąglonymi rogami, bez paska akcentu
    /// (kolor idzie tylko w nagłówku powitania), w stopce numer, kwota i termin.</summary>
    private static string KartaPrzyjazna(string akcent, string powitanie, string akapity, string podpis)
    {
        // Like the official card, this is a verbatim interpolated string: arguments go in
        // unescaped and the <<Numer>>, <<Kwota>>, <<Waluta>> and <<TerminPlatnosci>> tokens in the
        // footer stay literal. Unlike it, the signature sits in the same cell as the paragraphs,
        // 25 px below them, and the card uses an 8 px border-radius with no coloured strip at the
        // top.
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
                  Faktura <<Numer>> &nbsp;|&nbsp; kwota <<Kwota>> <<Waluta>> &nbsp;|&nbsp; termin <<TerminPlatnosci>>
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

    /// <summary>Szkielet Zwięzłego: brak tabeli i paska — tylko akapity prosto pod sobą i podpis.</summary>
    private static string Zwiezly(string akapity, string podpis)
    {
        // The concise body has no table and no outer background. Only max-width 600px keeps lines
        // short on wide screens, and the font, size and colour set on the div are inherited by the
        // inserted paragraphs. The signature is again inserted as raw markup.
        return $@"<div style=""font-family: {CZCIONKA}; font-size: 15px; line-height: 1.6; color: #222222; max-width: 600px;"">
    {akapity}
    <p style=""margin: 20px 0 0 0;"">{podpis}</p>
</div>";
    }

    /// <summary>Pokazuje pod wskazanym elementem menu z wariantami szablonu; wybranie pozycji
    /// wczytuje szablon po potwierdzeniu.</summary>
    public static void PokazMenuWyboru(
        IReadOnlyList<SzablonEmail> warianty, UIElement zakotwiczenie, string nazwaFunkcji, Action<SzablonEmail> wczytaj)
    {
        // Returns without showing anything when there are no variants or no callback. An empty
        // list is not caught here, so it still reaches IsOpen and opens a menu with no items.
        if (warianty == null || wczytaj == null) { return; }

        // The menu is positioned against the given element and opens directly below it. It is not
        // attached as that element's ContextMenu, so it appears only when this method runs and not
        // on a right-click.
        ContextMenu menu = new ContextMenu
        {
            PlacementTarget = zakotwiczenie,
            Placement = PlacementMode.Bottom,
        };

        // Items are added in list order, so the menu always shows Oficjalny, Przyjazny and Zwięzły
        // in the order in which the static lists declare them.
        foreach (SzablonEmail szablon in warianty)
        {
            // Each click handler captures the template of its own iteration. The second item
            // therefore loads the second variant, not the last one in the list.
            SzablonEmail wszablon = szablon;
            // The header shows the short variant name, and the tooltip shows the longer
            // description of its tone and use, for example "Formalne wezwanie do zapłaty — dla
            // korespondencji B2B." for the official first demand.
            MenuItem pozycja = new MenuItem { Header = wszablon.Nazwa, ToolTip = wszablon.Opis };
            // A click does not call the callback directly. It goes through Wczytaj, so the
            // overwrite warning always comes first. nazwaFunkcji is used only in that dialog's
            // text.
            pozycja.Click += (nadawca, arg) => Wczytaj(wszablon, nazwaFunkcji, wczytaj);
            menu.Items.Add(pozycja);
        }

        // Opening the menu in code shows it at once, so a single button click is enough to bring
        // up the list.
        menu.IsOpen = true;
    }

    /// <summary>Potwierdzenie wczytania z ostrzeżeniem o utracie zmian; szablon nie jest zapisywany.</summary>
    private static void Wczytaj(SzablonEmail szablon, string nazwaFunkcji, Action<SzablonEmail> wczytaj)
    {
        // A modal Yes/No warning with No as the default button, so pressing Enter declines. The
        // text names the template and the function, warns that the subject and body now in the
        // editor will be overwritten, and explains that nothing is saved until "Zapisz szablon" is
        // clicked.
        MessageBoxResult potwierdzenie = MessageBox.Show(
            $"Wczytać wbudowany szablon „{szablon.Nazwa}” dla funkcji {nazwaFunkcji}?\n\nObecny temat i treść w edytorze zostaną NADPISANE — Twoje zmiany przepadną.\n\nPo wczytaniu zobaczysz szablon w podglądzie. Zmiana zapisze się dopiero po kliknięciu „Zapisz szablon”.",
            "Wczytanie wbudowanego szablonu",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        // Any answer other than Yes ends here, and the callback is not called.
        if (potwierdzenie != MessageBoxResult.Yes) { return; }
        // The callback receives the template object exactly as it is held in the static list.
        // Whatever it does with Temat and Tresc decides what reaches the editor, and this class
        // stores nothing.
        wczytaj(szablon);
    }

    /// <summary>Szablony Przypomnienia o zbliżającym się terminie płatności.</summary>
    public static IReadOnlyList<SzablonEmail> Przypomnienia { get; } = new List<SzablonEmail>
    {
        new SzablonEmail
        {
            // The variants of a stage appear in the menu in the order declared here. The official
            // body passes the intro paragraphs positionally and the remaining parts as named
            // arguments. The accent literal matches the blue used for this stage. The paragraphs
            // use the $@ prefix, so a literal brace added to them would have to be doubled, while
            // the << >> tokens need no escaping. This reminder uses Numer, Kontrahent,
            // DataWystawienia, Kwota, Waluta and TerminPlatnosci, and the card footer adds Numer
            // once more.
            Nazwa = "Oficjalny",
            Opis = "Formalny ton i pełna forma — dla korespondencji B2B.",
            Temat = "Przypomnienie o terminie płatności — faktura <<Numer>>",
            Tresc = KartaOficjalna("#2f6fa8", "Przypomnienie o terminie płatności", $@"<p style=""margin: 0 0 15px 0; line-height: 1.6;"">Szanowni Państwo,</p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  uprzejmie przypominamy o zbliżającym się terminie płatności faktury nr <strong><<Numer>></strong>
                  wystawionej dla <strong><<Kontrahent>></strong> w dniu <<DataWystawienia>>.
                </p>", szczegoly: @"Kwota do zapłaty: <strong style=""font-size: 17px;""><<Kwota>> <<Waluta>></strong><br>
                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>
                  Dokument w załączniku (PDF)", zastrzezenie: @"<p style=""margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;"">
                  Jeżeli płatność została już zrealizowana, prosimy o potraktowanie tej wiadomości jako bezprzedmiotowej.
                </p>", podpis: "Z poważaniem,<br>Dział Rozliczeń"),
        },
        new SzablonEmail
        {
            Nazwa = "Przyjazny",
            Opis = "Ciepły, mniej formalny ton — dla stałych klientów i usług.",
            Temat = "Faktura <<Numer>> — termin płatności <<TerminPlatnosci>>",
            Tresc = KartaPrzyjazna("#2f6fa8", "Dzień dobry!", @"<p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Przypominamy, że termin płatności faktury nr <strong><<Numer>></strong> mija
                  <strong><<TerminPlatnosci>></strong>. Kwota do zapłaty to <strong><<Kwota>> <<Waluta>></strong>.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Fakturę znajdziesz w załączniku. Jeśli płatność już do nas trafiła — dziękujemy i prosimy
                  o zignorowanie tej wiadomości.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  W razie pytań wystarczy odpowiedzieć na tego e-maila.
                </p>", podpis: "Pozdrawiamy,<br>Dział Rozliczeń"),
        },
        new SzablonEmail
        {
            Nazwa = "Zwięzły",
            Opis = "Kilka zdań, bez grafiki — dobrze czyta się na telefonie.",
            Temat = "Przypomnienie: faktura <<Numer>>, termin <<TerminPlatnosci>>",
            Tresc = Zwiezly(@"<p style=""margin: 0 0 14px 0;"">Dzień dobry,</p>
    <p style=""margin: 0 0 14px 0;"">
      przypominamy o zbliżającym się terminie płatności faktury <strong><<Numer>></strong>
      dla <<Kontrahent>>.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Kwota: <strong><<Kwota>> <<Waluta>></strong><br>
      Termin: <strong><<TerminPlatnosci>></strong><br>
      Faktura w załączniku.
    </p>
    <p style=""margin: 0 0 14px 0;"">Jeśli płatność już nastąpiła, prosimy zignorować tę wiadomość.</p>", podpis: "Z poważaniem,<br>Dział Rozliczeń"),
        },
    };

    /// <summary>Szablony Monitu 1: wezwanie do zapłaty po upływie terminu.</summary>
    public static IReadOnlyList<SzablonEmail> Monit1 { get; } = new List<SzablonEmail>
    {
        new SzablonEmail
        {
            // The first demand reuses the official card with the amber accent. Compared with the
            // reminder, its details box shows the amount at 18 px instead of 17 px and adds a line
            // with the issue date. The intro asks for payment to the account shown on the invoice.
            Nazwa = "Oficjalny",
            Opis = "Formalne wezwanie do zapłaty — dla korespondencji B2B.",
            Temat = "Wezwanie do zapłaty — faktura <<Numer>>",
            Tresc = KartaOficjalna("#c87f0a", "Wezwanie do zapłaty", $@"<p style=""margin: 0 0 15px 0; line-height: 1.6;"">Szanowni Państwo,</p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  informujemy, że do dnia dzisiejszego nie odnotowaliśmy wpłaty za fakturę nr
                  <strong><<Numer>></strong> wystawioną dla <strong><<Kontrahent>></strong>.
                  Termin płatności upłynął <strong><<TerminPlatnosci>></strong>.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  Prosimy o uregulowanie należności na rachunek wskazany na fakturze.
                </p>", szczegoly: @"Kwota zaległości: <strong style=""font-size: 18px;""><<Kwota>> <<Waluta>></strong><br>
                  Data wystawienia: <<DataWystawienia>><br>
                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>
                  Dokument w załączniku (PDF)", zastrzezenie: @"<p style=""margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;"">
                  Jeżeli wpłata została dokonana w ciągu ostatnich dni, prosimy o potraktowanie tego wezwania
                  jako bezprzedmiotowego.
                </p>", podpis: "Z poważaniem,<br>Dział Rozliczeń"),
        },
        new SzablonEmail
        {
            Nazwa = "Przyjazny",
            Opis = "Uprzejme upomnienie — zakłada zwykłe przeoczenie, nie unikanie płatności.",
            Temat = "Faktura <<Numer>> — brak wpłaty, termin minął <<TerminPlatnosci>>",
            Tresc = KartaPrzyjazna("#c87f0a", "Dzień dobry,", @"<p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  zauważyliśmy, że faktura nr <strong><<Numer>></strong> z terminem płatności
                  <strong><<TerminPlatnosci>></strong> pozostaje nieopłacona. Zdarza się, że taki dokument
                  po prostu umknie — dlatego przypominamy.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Do zapłaty pozostaje <strong><<Kwota>> <<Waluta>></strong>. Fakturę dołączamy w załączniku.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Jeśli płatność jest już w drodze albo coś wymaga wyjaśnienia — prosimy o odpowiedź
                  na tę wiadomość.
                </p>", podpis: "Pozdrawiamy,<br>Dział Rozliczeń"),
        },
        new SzablonEmail
        {
            Nazwa = "Zwięzły",
            Opis = "Krótkie, rzeczowe wezwanie — bez grafiki i bez zbędnych słów.",
            Temat = "Brak wpłaty: faktura <<Numer>> (termin <<TerminPlatnosci>>)",
            Tresc = Zwiezly(@"<p style=""margin: 0 0 14px 0;"">Dzień dobry,</p>
    <p style=""margin: 0 0 14px 0;"">
      nie odnotowaliśmy wpłaty za fakturę <strong><<Numer>></strong> dla <<Kontrahent>>.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Kwota zaległości: <strong><<Kwota>> <<Waluta>></strong><br>
      Termin płatności minął: <strong><<TerminPlatnosci>></strong><br>
      Faktura w załączniku.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Prosimy o uregulowanie należności na rachunek wskazany na fakturze.
      Jeśli wpłata już nastąpiła, prosimy zignorować tę wiadomość.
    </p>", podpis: "Z poważaniem,<br>Dział Rozliczeń"),
        },
    };

    /// <summary>Szablony Monitu 2: ostateczne wezwanie z zapowiedzią windykacji.</summary>
    public static IReadOnlyList<SzablonEmail> Monit2 { get; } = new List<SzablonEmail>
    {
        new SzablonEmail
        {
            // The final demand uses the red accent. The intro adds a bold paragraph announcing
            // debt collection and its extra costs, and the disclaimer adds an apology in case
            // payment has already arrived. The details box is the same as in the first demand.
            Nazwa = "Oficjalny",
            Opis = "Ostateczne wezwanie z zapowiedzią kroków prawnych.",
            Temat = "Ostateczne wezwanie do zapłaty — faktura <<Numer>>",
            Tresc = KartaOficjalna("#a61212", "Ostateczne wezwanie do zapłaty", $@"<p style=""margin: 0 0 15px 0; line-height: 1.6;"">Szanowni Państwo,</p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  mimo wcześniejszego wezwania nie odnotowaliśmy wpłaty za fakturę nr
                  <strong><<Numer>></strong> wystawioną dla <strong><<Kontrahent>></strong>.
                  Termin płatności upłynął <strong><<TerminPlatnosci>></strong>.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.6;"">
                  Jest to <strong>ostateczne wezwanie</strong> do dobrowolnego uregulowania należności.
                  Brak wpłaty oznacza skierowanie sprawy na drogę windykacji, co wiąże się z dodatkowymi
                  kosztami po Państwa stronie.
                </p>", szczegoly: @"Kwota zaległości: <strong style=""font-size: 18px;""><<Kwota>> <<Waluta>></strong><br>
                  Data wystawienia: <<DataWystawienia>><br>
                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>
                  Dokument w załączniku (PDF)", zastrzezenie: @"<p style=""margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;"">
                  Jeżeli wpłata została już dokonana, prosimy o potraktowanie wezwania jako bezprzedmiotowego
                  i przyjęcie naszych przeprosin.
                </p>", podpis: "Z poważaniem,<br>Dział Rozliczeń"),
        },
        new SzablonEmail
        {
            Nazwa = "Przyjazny",
            Opis = "Stanowczy, ale wciąż partnerski — proponuje kontakt i ustalenia.",
            Temat = "Pilne: nieuregulowana faktura <<Numer>> — prosimy o kontakt",
            Tresc = KartaPrzyjazna("#a61212", "Dzień dobry,", @"<p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  mimo naszego wcześniejszego przypomnienia faktura nr <strong><<Numer>></strong>
                  z terminem płatności <strong><<TerminPlatnosci>></strong> wciąż pozostaje nieopłacona.
                  Do zapłaty pozostaje <strong><<Kwota>> <<Waluta>></strong>.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Zależy nam na dobrej współpracy, dlatego zanim przekażemy sprawę dalej, prosimy o kontakt.
                  Jeśli termin jest dla Państwa trudny, chętnie ustalimy rozwiązanie.
                </p>
                <p style=""margin: 0 0 15px 0; line-height: 1.7;"">
                  Brak odpowiedzi i wpłaty zmusi nas do rozpoczęcia windykacji należności.
                </p>", podpis: "Pozdrawiamy,<br>Dział Rozliczeń"),
        },
        new SzablonEmail
        {
            Nazwa = "Zwięzły",
            Opis = "Twarde, jednoakapitowe wezwanie ostateczne.",
            Temat = "OSTATECZNE WEZWANIE DO ZAPŁATY — faktura <<Numer>>",
            Tresc = Zwiezly(@"<p style=""margin: 0 0 14px 0;"">Dzień dobry,</p>
    <p style=""margin: 0 0 14px 0;"">
      mimo wcześniejszego wezwania faktura <strong><<Numer>></strong> dla <<Kontrahent>>
      pozostaje nieopłacona.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Kwota zaległości: <strong><<Kwota>> <<Waluta>></strong><br>
      Termin płatności minął: <strong><<TerminPlatnosci>></strong><br>
      Faktura w załączniku.
    </p>
    <p style=""margin: 0 0 14px 0;"">
      Jest to <strong>ostateczne wezwanie</strong>. Brak wpłaty oznacza skierowanie sprawy
      na drogę windykacji.
    </p>", podpis: "Z poważaniem,<br>Dział Rozliczeń"),
        },
    };
}
