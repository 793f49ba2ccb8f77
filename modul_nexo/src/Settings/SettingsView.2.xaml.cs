/*
 * Code-behind for a WPF settings panel that edits the active profile,
 * UIManager.Ustawienia.Aktywny. On Loaded it copies the e-mail, footer, report and print-template
 * values into the controls, and BtnZapisz_Click copies them back and calls UIManager.Zapisz, so
 * nothing is persisted until the user saves. Unchecking the footer box runs an All Inclusive
 * licence check off the UI thread and checks the box again unless the check returns a valid
 * status. Print templates come from nexo when it is running; otherwise only "Domyślny" and the
 * saved names are offered.
 */
using System.Windows;
using System.Windows.Controls;
using ERPnexo;

namespace modul_nexo.Settings
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Click runs after IsChecked has already toggled, so true here means the user turned the
        /// footer on, which needs no check; turning it off stays only when the licence status comes
        /// back valid.
        /// </summary>
        private async void CbDolaczajStopke_Click(object sender, RoutedEventArgs e)
        {
            if (cbDolaczajStopke.IsChecked == true)
            {
                txtStopkaInfo.Visibility = Visibility.Collapsed;
                return;
            }
            // Disabled during the await so a second click cannot start another check; the finally
            // block enables it again on every path, including the early return.
            cbDolaczajStopke.IsEnabled = false;
            try
            {
                // A null Licencja_NIP becomes an empty string, which is still passed to the check.
                string nip = (UIManager.Ustawienia.Aktywny.Licencja_NIP ?? "").Trim();
                StatusLicencji status = null;
                try
                {
                    // Runs the check on a thread-pool thread so the UI stays responsive while it
                    // waits.
                    status = await System.Threading.Tasks.Task.Run(() =>
                        UstawieniaGlobalne.SprawdzAllIn(nip, 1, 3000, false));
                }
                catch { }

                // Any exception from the check leaves status null, which is handled like an
                // invalid licence and checks the box again below.
                if (status != null && status.Wazna)
                {
                    txtStopkaInfo.Visibility = Visibility.Collapsed;
                    return;
                }

                // Setting IsChecked from code does not raise Click, so this does not re-enter the
                // handler.
                cbDolaczajStopke.IsChecked = true;
                txtStopkaInfo.Visibility = Visibility.Visible;
                // Only BladPobrania selects the retry text; a null status or a fetched status that
                // is not valid gets the package text.
                txtStopkaInfo.Text = status != null && status.BladPobrania
                    ? "Nie udało się teraz sprawdzić licencji All Inclusive. Jeśli masz aktywny pakiet, sprawdź status licencji w module URUCHOM i spróbuj ponownie."
                    : "Wyłączenie stopki reklamowej jest funkcją pakietu All Inclusive. Bez niego stopka będzie dołączana do wiadomości niezależnie od tego ustawienia.";
                MessageBox.Show(
                    txtStopkaInfo.Text + "\n\nSzczegóły pakietu: " + UstawieniaGlobalne.LinkAllInclusive,
                    "Funkcja All Inclusive",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                cbDolaczajStopke.IsEnabled = true;
            }
        }

        /// <summary>
        /// Any exception from creating or showing the wizard is reported in a message box instead
        /// of propagating.
        /// </summary>
        private void BtnKreatorSkrotu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var win = new KreatorSkrotuWindow(UIManager.Ustawienia.Profile);
                // Owner ties the modal dialog to the window hosting this control.
                win.Owner = Window.GetWindow(this);
                win.ShowDialog();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć kreatora: " + ex.Message, "Błąd",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on every load and overwrites any unsaved edits; the footer box shows the inverse of
        /// WylaczStopke.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var ust = UIManager.Ustawienia.Aktywny;

            cbWlaczWysylke.IsChecked = ust.Email_WlaczWysylke;
            tbSmtpHost.Text = ust.Email_SmtpHost;
            tbSmtpPort.Text = ust.Email_SmtpPort.ToString();
            tbSmtpUser.Text = ust.Email_User;
            pbSmtpPass.Password = ust.Email_Pass;
            cbSsl.IsChecked = ust.Email_Ssl;
            tbEmailBcc.Text = ust.Email_KopiaUkryta;
            tbKatalogPdfMonity.Text = ust.Email_KatalogPdfMonity;
            cbDolaczajStopke.IsChecked = !ust.WylaczStopke;
            txtStopkaInfo.Visibility = Visibility.Collapsed;

            cbWysylajRaport.IsChecked = ust.Logi_WysylajRaport;
            tbAdresAdmina.Text = ust.Logi_AdresAdmina;
            // Each radio button is set from the enum, so for either of the two values exactly one
            // is checked.
            rbRaportWszystkie.IsChecked = ust.Logi_Tryb == ETrybRaportu.Wszystkie;
            rbRaportBledy.IsChecked = ust.Logi_Tryb == ETrybRaportu.TylkoBledy;

            WypelnijWzorce(ust);
        }

        /// <summary>Lista wzorców wydruku z nexo. Gdy nexo jest zgaszone, pozostają
        /// wartości zapisane (z "Domyślny" zawsze jako punkt odniesienia).</summary>
        private void WypelnijWzorce(Profil ust)
        {
            // This list is used as it stands when nexo is not running or the fetch throws.
            var wzorce = new System.Collections.Generic.List<string> { "Domyślny" };
            string info = null;
            if (UstawieniaGlobalne.NexoUruchomione && UstawieniaGlobalne.NexoHelper != null)
            {
                try
                {
                    // On success the fetched list replaces the default outright, so "Domyślny"
                    // appears only if nexo returns it or UstawWzorzec adds it.
                    wzorce = UstawieniaGlobalne.NexoHelper.Dokumenty.DostepneWzorceWydrukuDS();
                }
                catch (System.Exception ex)
                {
                    info = "Nie udało się pobrać listy wzorców z nexo: " + ex.Message;
                }
            }
            else
            {
                info = "Lista wzorców pochodzi z nexo — uruchom sferę w module URUCHOM i wejdź tu ponownie, aby ją pobrać. " +
                       "Do tego czasu widać tylko ustawienie zapisane w profilu.";
            }

            // Both combos get the same list, but UstawWzorzec copies it, so a saved name added for
            // one does not show up in the other.
            UstawWzorzec(cmbWzorzec, wzorce, ust.WzorzecWydruku);
            UstawWzorzec(cmbWzorzecRabat, wzorce, ust.WzorzecWydrukuZRabatem);

            txtWzorceInfo.Text = info;
            // info stays null only after a successful fetch, so the note is hidden in that case.
            txtWzorceInfo.Visibility = info == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Example: for list {"A","B"} and saved "C" the items are A, B, C with C selected; a blank
        /// saved value selects "Domyślny" and appends it if it is missing.
        /// </summary>
        private static void UstawWzorzec(ComboBox combo, System.Collections.Generic.List<string> wzorce, string zapisany)
        {
            if (string.IsNullOrWhiteSpace(zapisany)) zapisany = "Domyślny";
            var lista = new System.Collections.Generic.List<string>(wzorce);
            if (!lista.Contains(zapisany)) lista.Add(zapisany);
            combo.ItemsSource = lista;
            combo.SelectedItem = zapisany;
        }

        private void BtnWybierzKatalogMonity_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves the text box unchanged; the using block disposes the WinForms
            // dialog.
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    tbKatalogPdfMonity.Text = fbd.SelectedPath;
            }
        }

        /// <summary>
        /// Writes the fields into the in-memory profile one by one before Zapisz, so an exception
        /// partway leaves the earlier fields changed and shows the error instead of the success
        /// message.
        /// </summary>
        private void BtnZapisz_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ust = UIManager.Ustawienia.Aktywny;

                ust.Email_WlaczWysylke = cbWlaczWysylke.IsChecked == true;
                ust.Email_SmtpHost = tbSmtpHost.Text;
                // A port that does not parse, such as "abc", silently keeps the stored port.
                if (int.TryParse(tbSmtpPort.Text, out int port)) ust.Email_SmtpPort = port;
                ust.Email_User = tbSmtpUser.Text;
                ust.Email_Pass = pbSmtpPass.Password;
                ust.Email_Ssl = cbSsl.IsChecked == true;
                ust.Email_KopiaUkryta = tbEmailBcc.Text.Trim();
                ust.Email_KatalogPdfMonity = tbKatalogPdfMonity.Text;
                // Stored inverted: a checked footer box saves WylaczStopke as false.
                ust.WylaczStopke = cbDolaczajStopke.IsChecked != true;
                // With nothing selected, the previous template name is kept rather than cleared.
                ust.WzorzecWydruku = cmbWzorzec.SelectedItem as string ?? ust.WzorzecWydruku;
                ust.WzorzecWydrukuZRabatem = cmbWzorzecRabat.SelectedItem as string ?? ust.WzorzecWydrukuZRabatem;

                ust.Logi_WysylajRaport = cbWysylajRaport.IsChecked == true;
                ust.Logi_AdresAdmina = tbAdresAdmina.Text.Trim();
                // Unless Wszystkie is checked, TylkoBledy is saved.
                ust.Logi_Tryb = rbRaportWszystkie.IsChecked == true ? ETrybRaportu.Wszystkie : ETrybRaportu.TylkoBledy;

                UIManager.Zapisz();

                MessageBox.Show("Ustawienia zostały zapisane pomyślnie.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Błąd zapisu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
