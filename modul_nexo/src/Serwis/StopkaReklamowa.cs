using System;
using modul_nexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Stopka reklamowa z nazwą programu i linkiem jest domyślnie DOKLEJANA na końcu każdego monitu.
    /// Doklejanie można wyłączyć per profil zaznaczając „Wyłącz doklejanie stopki"
    /// (<see cref="Profil.WylaczStopke"/>) — wyłączenie działa tylko przy ważnej licencji.
    /// </summary>
    public static class StopkaReklamowa
    {
        /// <summary>
        /// Stopka jest doklejana, gdy profil jej nie wyłącza albo gdy licencja nie jest ważna.
        /// </summary>
        public static bool CzyDoklejac(Profil profil)
        {
            // With no profile, the footer is always added.
            if (profil == null) return true;
            // Bez zaznaczonego „Wyłącz doklejanie stopki" stopka jest zawsze doklejana.
            if (!profil.WylaczStopke) return true;
            try
            {
                string nip = (profil.Licencja_NIP ?? "").Trim();
                // wyłączenie stopki wymaga ważnej licencji
                var st = UstawieniaGlobalne.SprawdzAllIn(nip, 1, 3000, false);
                // A failed licence download drops the footer, and so does any exception. Only a
                // null status or a confirmed invalid licence keeps it.
                if (st != null && st.BladPobrania) return false;       // błąd sprawdzania → bez stopki
                return st == null || !st.Wazna;                        // brak ważnej licencji → stopka
            }
            catch { return false; }
        }

        /// <summary>Blok HTML (do wstrzyknięcia przed &lt;/body&gt;).</summary>
        public static string Html()
        {
            var dane = UstawieniaGlobalne.Pobierz_DaneDodatku();
            string nazwa = dane.Nazwa;

            return
                "<div style=\"margin-top:24px; padding-top:12px; border-top:1px solid #e0e0e0; font-family:'Segoe UI',Roboto,'Helvetica Neue',Arial,sans-serif; font-size:11px; color:#9a9a9a; text-align:center;\">" +
                $"Wiadomość wysłana automatycznie z programu &middot; <b>{Esc(nazwa)}</b> " +
                $"&middot; <a href=\"{UstawieniaGlobalne.LinkKup}\" style=\"color:#9a9a9a; text-decoration:underline;\">dostawca.example</a>" +
                "</div>";
        }

        /// <summary>Wstawia stopkę PRZED &lt;/body&gt; (jeśli obecne), inaczej na końcu.</summary>
        public static string Doklej(string trescHtml)
        {
            string blok = Html();
            // Null or empty content gives just the footer block.
            if (string.IsNullOrEmpty(trescHtml)) return blok;
            // LastIndexOf, so an earlier "</body>" inside the content is not used. The match is
            // case-insensitive, so "</BODY>" also counts.
            int idx = trescHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return trescHtml + blok;
            return trescHtml.Insert(idx, blok);
        }

        /// <summary>
        /// Escapes only &amp;, &lt; and &gt;. It is used for element text inside &lt;b&gt;, where
        /// quotes need no escaping.
        /// </summary>
        private static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }
}
