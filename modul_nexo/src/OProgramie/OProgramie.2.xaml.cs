/*
 * Builds the "about" tab of the settings. On load it fills the name, version and log-folder text
 * blocks from the add-on data, using fixed defaults when that data is null. If reading the data
 * throws, the XAML texts stay. Hyperlinks and labels open either their own target or a mailto:
 * address whose subject carries the program version. They go through one shell-launch helper that
 * shows a warning box when the launch fails. A further label opens the log folder.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace modul_nexo.OProgramie
{
    /// <summary>
    /// O programie — zakładka Ustawień. Nazwę i wersję bierze każdorazowo
    /// z danych dodatku (Pobierz_DaneDodatku).
    /// </summary>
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
                // If this call throws, nothing below runs and the XAML values stay. A null result
                // instead gets the fallback name and version.
                ApiNexoDodatki.DaneProgramu dane = UstawieniaGlobalne.Pobierz_DaneDodatku();
                textBlockNazwa.Text = dane?.Nazwa ?? "Subiekt nexo PRO - Monitor płatności";
                textBlockWersja.Text = "Wersja " + (dane?.Wersja ?? "1.0.0");
                textBlockSciezkaLogow.Text = UstawieniaGlobalne.SciezkaLogow;
            }
            catch
            {
                // Brak danych dodatku — zostają wartości z XAML
            }
        }

        /// <summary>Bezpieczne otwarcie adresu w domyślnej przeglądarce</summary>
        private static void Otworz(string adres)
        {
            try
            {
                // UseShellExecute hands a URL or mailto: address to the shell's registered handler
                // rather than trying to start it as an executable.
                Process.Start(new ProcessStartInfo { FileName = adres, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć:\n" + adres + "\n\n" + ex.Message,
                    "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Adres mailto: z tematem zawierającym wersję programu</summary>
        private static string Mailto(string temat)
        {
            string wersja;
            try
            {
                // The version is read again on every call. A null result or an exception both fall
                // back to the default.
                wersja = UstawieniaGlobalne.Pobierz_DaneDodatku()?.Wersja ?? "1.0.0";
            }
            catch
            {
                wersja = "1.0.0";
            }
            // EscapeDataString percent-encodes the whole subject, so spaces, the dash and Polish
            // letters stay valid in the query. For example, "Pytanie" becomes "Pytanie%20..."
            // followed by the encoded version.
            return "mailto:info@software.example?subject=" +
                   Uri.EscapeDataString(temat + " — Monitor płatności nexo " + wersja);
        }

        private void Email_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The hyperlink's own NavigateUri is ignored here. A mailto address with a "Pytanie"
            // subject is built instead.
            Otworz(Mailto("Pytanie"));
            // Marking the routed event handled stops further processing of the navigation request
            // after the shell launch.
            e.Handled = true;
        }

        private void Strona_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens whatever absolute URI the hyperlink declares in XAML.
            Otworz(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void PodstronaProduktu_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Otworz(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void labelWyslijSugestie_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Otworz(Mailto("Sugestia"));
        }

        private void labelZglosBlad_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Otworz(Mailto("Zgłoszenie błędu"));
        }

        private void labelOtworzLogi_MouseUp(object sender, MouseButtonEventArgs e)
        {
            UstawieniaGlobalne.OtworzKatalogLogow();
        }
    }
}
