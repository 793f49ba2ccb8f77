/*
 * An about panel that fills its name, version and log-folder texts when it loads, falling back to
 * default values when the add-on data is missing. Every contact link and label goes through
 * Otworz, which hands an address to the shell. The mail actions first call Mailto, which builds a
 * mail link whose subject carries the current add-on version.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using modul_nexo;



namespace modul_nexo.OProgramie
{
    public partial class OProgramie : UserControl
    {
        public OProgramie()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If this call throws, the catch leaves the texts defined in XAML; if it returns
                // null, the ?? fallbacks fill in the name and version.
                var dane = UstawieniaGlobalne.Pobierz_DaneDodatku();
                textBlockNazwa.Text = dane?.Nazwa ?? "Subiekt nexo PRO - Monitor płatności";
                textBlockWersja.Text = "Wersja " + (dane?.Wersja ?? "1.2.0");
                textBlockSciezkaLogow.Text = UstawieniaGlobalne.SciezkaLogow;
            }
            catch { /* bez danych → zostają wartości domyślne */ }
        }

        // ---------- linki kontaktowe ----------
        static void Otworz(string adres)
        {
            // UseShellExecute = true lets Windows pick the handler, so mail links and web pages
            // open in the default apps.
            try { new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo { FileName = adres, UseShellExecute = true } }.Start(); }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć:\n" + adres + "\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        static string Mailto(string temat)
        {
            // The same fallback version is used whether the data is null or reading it throws, so
            // the subject always ends with a version.
            string ver; try { ver = UstawieniaGlobalne.Pobierz_DaneDodatku()?.Wersja ?? "1.2.0"; } catch { ver = "1.2.0"; }
            // EscapeDataString percent-encodes the whole subject, including spaces, the dash and
            // Polish letters, so the link stays a valid URI.
            return "mailto:info@dostawca.example?subject=" + Uri.EscapeDataString(temat + " — Monitor płatności nexo " + ver);
        }

        /// <summary>
        /// The mail handler ignores e.Uri and builds its own link; Handled = true stops further
        /// routing once the address is opened.
        /// </summary>
        private void Email_RequestNavigate(object sender, RequestNavigateEventArgs e) { Otworz(Mailto("Pytanie")); e.Handled = true; }
        private void Strona_RequestNavigate(object sender, RequestNavigateEventArgs e) { Otworz(e.Uri.AbsoluteUri); e.Handled = true; }
        private void PodstronaProduktu_RequestNavigate(object sender, RequestNavigateEventArgs e) { Otworz(e.Uri.AbsoluteUri); e.Handled = true; }

        private void labelWyslijSugestie_MouseUp(object sender, MouseButtonEventArgs e) => Otworz(Mailto("Sugestia"));
        private void labelZglosBlad_MouseUp(object sender, MouseButtonEventArgs e) => Otworz(Mailto("Zgłoszenie błędu"));
        private void labelOtworzLogi_MouseUp(object sender, MouseButtonEventArgs e) => UstawieniaGlobalne.OtworzKatalogLogow();
    }
}
