using ApiNexoDodatki;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Reklama własnego programu w treści maili („Wiadomość wysłana automatycznie z programu ...").
    /// Stopka jest doklejana, chyba że użytkownik ją wyłączy i nie ma ważnej licencji
    /// potwierdzonej bez błędu.
    /// </summary>
    public static class StopkaReklamowa
    {
        /// <summary>
        /// Czy doklejać stopkę do wysyłanych maili (per profil).
        /// true = stopka jest (domyślnie oraz przy wyłączeniu bez ważnej licencji).
        /// false = użytkownik wyłączył stopkę i licencja jest ważna albo nie dało się jej sprawdzić.
        /// </summary>
        public static bool CzyDoklejac(Profil profil)
        {
            if (profil == null)
            {
                return true;
            }
            if (!profil.WylaczStopke)
            {
                return true; // domyślnie zawsze ze stopką
            }
            try
            {
                StatusLicencji status = UstawieniaGlobalne.SprawdzAllIn(
                    (profil.Licencja_NIP ?? "").Trim(), 1, 3000, false);
                // A download error means the license could not be checked, and the footer is
                // dropped in the user's favour.
                if (status != null && status.BladPobrania)
                    return false; // awaria serwera licencji — na korzyść użytkownika
                // A null status or an invalid license keeps the footer.
                return status == null || !status.Wazna; // brak WAŻNEJ licencji → stopka zostaje
            }
            catch
            {
                return false; // awaria sprawdzania — na korzyść użytkownika
            }
        }

        /// <summary>Reklamowy fragment HTML (lecący za treścią maila, tuż przed &lt;/body&gt;).</summary>
        public static string Html()
        {
            DaneProgramu dane = UstawieniaGlobalne.Pobierz_DaneDodatku();
            return "<div style=\"margin-top:24px; padding-top:12px; border-top:1px solid #e0e0e0; " +
                "font-family:'Segoe UI',Roboto,'Helvetica Neue',Arial,sans-serif; font-size:11px; color:#9a9a9a; text-align:center;\">" +
                "Wiadomość wysłana automatycznie z programu &middot; <b>" + Esc(dane.Nazwa) + "</b>" +
                " &middot; <a href=\"" + UstawieniaGlobalne.LinkKup + "\" style=\"color:#9a9a9a; text-decoration:underline;\">software.example</a>" +
                "</div>";
        }

        /// <summary>Przyjmuje złożoną treść i zwraca ją z dopiętą stopką (przed &lt;/body&gt; jeśli jest).</summary>
        public static string Doklej(string trescHtml)
        {
            string stopka = Html();
            // An empty body yields the footer alone.
            if (string.IsNullOrEmpty(trescHtml))
            {
                return stopka;
            }
            // Uses the last "</body>", case-insensitive; without one the footer is appended at the
            // end.
            int zamkniecie = trescHtml.LastIndexOf("</body>", System.StringComparison.OrdinalIgnoreCase);
            if (zamkniecie < 0)
            {
                return trescHtml + stopka;
            }
            return trescHtml.Insert(zamkniecie, stopka);
        }

        /// <summary>Minimalne escapowanie do wstawki HTML (nazwa programu).</summary>
        private static string Esc(string s)
        {
            // Quotes are left as they are; this covers text content, not attribute values.
            return (s ?? "")
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }
    }
}
