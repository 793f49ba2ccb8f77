/*
 * Code-behind for the settings panel that edits the profile in UIManager.Ustawienia.Aktywny.
 * Loading copies profile fields into the controls and fills the print-template lists; saving
 * copies them back and persists through UIManager.Zapisz. The SMTP test writes the current field
 * values, even unsaved ones, onto the object returned by Klonuj rather than onto Aktywny.
 * Unchecking the footer option starts a background All Inclusive licence check, and the checkbox
 * is put back to checked unless a valid licence is confirmed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace modul_nexo.Settings
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every click; only the change to unchecked needs a licence check, so checking it
        /// just hides the notice.
        /// </summary>
        private async void CbDolaczajStopke_Click(object sender, RoutedEventArgs e)
        {
            // Wyłączenie stopki jest funkcją All Inclusive. Bez ważnej licencji
            // stopka i tak będzie dołączana — pokazujemy komunikat i wracamy
            // całe ustawienie na stopkę.
            if (cbDolaczajStopke.IsChecked == true) { txtStopkaInfo.Visibility = Visibility.Collapsed; return; }

            // Disabling the checkbox during the await prevents overlapping checks from repeated
            // clicks; finally re-enables it on every path, including the early return.
            cbDolaczajStopke.IsEnabled = false;
            try
            {
                string nip = (UIManager.Ustawienia.Aktywny.Licencja_NIP ?? "").Trim();
                StatusLicencji status = null;
                // The check runs off the UI thread; any exception is swallowed and leaves status
                // null, which the code below handles like an invalid licence.
                try { status = await System.Threading.Tasks.Task.Run(() => UstawieniaGlobalne.SprawdzAllIn(nip, 1, 3000, false)); } catch { }

                if (status != null && status.Wazna)
                {
                    txtStopkaInfo.Visibility = Visibility.Collapsed; // licencja OK — wyłączenie dozwolone
                    return;
                }

                cbDolaczajStopke.IsChecked = true; // bezwarunkowa stopka — z powrotem
                txtStopkaInfo.Visibility = Visibility.Visible;
                // BladPobrania separates a failed lookup from a missing licence; a null status
                // from an exception gets the no-licence text.
                txtStopkaInfo.Text = (status != null && status.BladPobrania)
                    ? "Nie udało się teraz sprawdzić licencji All Inclusive. Jeśli masz aktywny pakiet, sprawdź status licencji w module URUCHOM i spróbuj ponownie."
                    : "Wyłączenie stopki reklamowej jest funkcją pakietu All Inclusive. Bez niego stopka będzie dołączana do wiadomości niezależnie od tego ustawienia.";

                MessageBox.Show(txtStopkaInfo.Text + "\n\nSzczegóły pakietu: " + UstawieniaGlobalne.LinkAllInclusive,
                    "Funkcja All Inclusive", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                cbDolaczajStopke.IsEnabled = true;
            }
        }

        private void LinkInstrukcjaGmail_Click(object sender, RoutedEventArgs e)
        {
            // Instrukcja jest w oknie modalnym, a nie przez wyjście do przeglądarki.
            try
            {
                var okno = new GmailInstrukcjaWindow { Owner = Window.GetWindow(this) };
                okno.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć instrukcji: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Recipient and port are validated first; each failure is shown inline through
        /// PokazWynikTestu and returns before the button is disabled or anything is sent.
        /// </summary>
        private async void BtnTestSmtp_Click(object sender, RoutedEventArgs e)
        {
            string adres = tbEmailTest.Text.Trim();
            if (string.IsNullOrEmpty(adres))
            {
                PokazWynikTestu("Podaj adres, na który ma przyjść wiadomość testowa.", false);
                tbEmailTest.Focus();
                return;
            }

            int port;
            // Example: "587 " trims to 587 and passes; "abc" fails here and no mail is attempted.
            if (!int.TryParse(tbSmtpPort.Text.Trim(), out port))
            {
                PokazWynikTestu("Port SMTP musi być liczbą (np. 587 lub 465).", false);
                return;
            }

            // Wysyłamy na testowanych ustawieniach — z pól, także NIEZAPISANYCH
            // (żeby sprawdzić, zanim klikniesz Zapisz).
            var ust = UIManager.Ustawienia.Aktywny.Klonuj();
            // Fields go onto the Klonuj result, not Aktywny, so Zapisz is still needed to keep
            // them.
            ust.Email_SmtpHost = tbSmtpHost.Text.Trim();
            ust.Email_SmtpPort = port;
            ust.Email_User = tbSmtpUser.Text.Trim();
            ust.Email_Pass = pbSmtpPass.Password;
            ust.Email_Ssl = cbSsl.IsChecked == true;

            // The add-on name from Pobierz_DaneDodatku appears in both the subject and the body.
            var dane = UstawieniaGlobalne.Pobierz_DaneDodatku();
            string temat = "Wiadomość testowa — " + dane.Nazwa;
            // The body is HTML; the gray footer records host, port, SSL flag and local send time,
            // showing which settings produced the message.
            string tresc = "<p>To jest wiadomość testowa wysłana z programu <b>" + dane.Nazwa + "</b>.</p>" +
                "<p>Jeśli ją widzisz, ustawienia serwera poczty są poprawne.</p>" +
                "<p style=\"color:gray;font-size:11px\">Serwer: " + ust.Email_SmtpHost + ":" + ust.Email_SmtpPort +
                ", SSL: " + (ust.Email_Ssl ? "tak" : "nie") + ", " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "</p>";

            // The button stays disabled for the whole send and is re-enabled in finally, whatever
            // the outcome.
            btnTestSmtp.IsEnabled = false;
            PokazWynikTestu("Wysyłanie…", true);
            try
            {
                // Wiadomość diagnostyczna, bez załączników.
                await System.Threading.Tasks.Task.Run(() =>
                    modul_nexo.Klasy.EmailHelper.WyslijWiadomoscZZalacznikiem(ust, adres, temat, tresc, null, false, false));
                // Reached only when the send call returned without throwing; the text reminds that
                // the tested fields are still unsaved.
                PokazWynikTestu("Wiadomość testowa została wysłana na: " + adres + ". Sprawdź skrzynkę (także folder Spam).\n" +
                    "Pamiętaj, aby kliknąć „Zapisz ustawienia”.", true);
            }
            catch (System.Exception ex)
            {
                // Any exception from the send is shown inline in red through the ok=false path
                // instead of a message box.
                PokazWynikTestu("Wysyłka nie powiodła się:\n" + ERPnexo.OpisWyjatku.Pelny(ex), false);
            }
            finally
            {
                btnTestSmtp.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the status line under the test button: dark green when ok is true, firebrick
        /// otherwise; the in-progress "Wysyłanie…" state uses green.
        /// </summary>
        private void PokazWynikTestu(string tekst, bool ok)
        {
            txtTestSmtpInfo.Text = tekst;
            txtTestSmtpInfo.Foreground = ok ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.Firebrick;
            txtTestSmtpInfo.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the shortcut wizard modally over the hosting window with the profile collection
        /// from UIManager.Ustawienia.Profile; a failure to open is reported in a message box.
        /// </summary>
        private void BtnKreatorSkrotu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var kreator = new KreatorSkrotuWindow(UIManager.Ustawienia.Profile)
                {
                    Owner = Window.GetWindow(this)
                };
                kreator.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć kreatora: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on each Loaded event and overwrites the fields from the active profile, so edits
        /// not saved are replaced whenever the view loads again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var ust = UIManager.Ustawienia.Aktywny;

            // Ładowanie wartości z profilu do kontrolek poczty
            cbWlaczWysylke.IsChecked = ust.Email_WlaczWysylke;
            tbSmtpHost.Text = ust.Email_SmtpHost;
            tbSmtpPort.Text = ust.Email_SmtpPort.ToString();
            tbSmtpUser.Text = ust.Email_User;
            pbSmtpPass.Password = ust.Email_Pass;
            cbSsl.IsChecked = ust.Email_Ssl;
            tbEmailBcc.Text = ust.Email_KopiaUkryta;

            // adres testowy — domyślnie sam siebie
            if (string.IsNullOrWhiteSpace(tbEmailTest.Text)) tbEmailTest.Text = ust.Email_User;
            // Hides any earlier test result so a stale message does not stay after reloading.
            txtTestSmtpInfo.Visibility = Visibility.Collapsed;

            tbKatalogPdfMonity.Text = ust.Email_KatalogPdfMonity;

            // Odwrotna logika — pole checkboksa mówi "dołączaj", flaga "wyłącz".
            cbDolaczajStopke.IsChecked = !ust.WylaczStopke;
            txtStopkaInfo.Visibility = Visibility.Collapsed;

            // Raport logów.
            cbWysylajRaport.IsChecked = ust.Logi_WysylajRaport;
            tbAdresAdmina.Text        = ust.Logi_AdresAdmina;
            // The two enum values each check one radio; a value outside them would leave both
            // unchecked.
            rbRaportWszystkie.IsChecked = ust.Logi_Tryb == ETrybRaportu.Wszystkie;
            rbRaportBledy.IsChecked     = ust.Logi_Tryb == ETrybRaportu.TylkoBledy;

            // Template lists are filled last; WypelnijWzorce may call into nexo and reports
            // problems in txtWzorceInfo.
            WypelnijWzorce(ust);
        }

        /// <summary>
        /// Wypełnia listy wyboru wzorca wydruku na podstawie wzorców dostępnych w nexo,
        /// zamiast wymagać ręcznego wpisywania.
        ///
        /// Zapisana wartość może nie istnieć w bieżącej nexo — wtedy dopisujemy ją
        /// do listy, żeby ustawienie nie zginęło.
        /// </summary>
        private void WypelnijWzorce(Profil ust)
        {
            // Starts with only the default template, so the combos still get an entry when nexo is
            // not running or the fetch fails.
            var wzorce = new System.Collections.Generic.List<string> { ERPnexo.DokHelper.WzorzecDomyslny };
            string uwaga = null;

            if (UstawieniaGlobalne.NexoUruchomione && UstawieniaGlobalne.NexoHelper != null)
            {
                // On success the fetched list replaces the default-only list; on exception that
                // list stays and uwaga carries the error text.
                try { wzorce = UstawieniaGlobalne.NexoHelper.Dokumenty.DostepneWzorceWydrukuDS(); }
                catch (Exception ex) { uwaga = "Nie udało się pobrać listy wzorców z nexo: " + ex.Message; }
            }
            else
            {
                uwaga = "Lista wzorców pochodzi z nexo — uruchom sferę w module URUCHOM i wejdź tu ponownie, " +
                        "aby ją pobrać. Do tego czasu widać tylko ustawienie zapisane w profilu.";
            }

            UstawWzorzec(cmbWzorzec, wzorce, ust.WzorzecWydruku);
            UstawWzorzec(cmbWzorzecRabat, wzorce, ust.WzorzecWydrukuZRabatem);

            // A null uwaga hides the notice; any message set above makes it visible.
            txtWzorceInfo.Text = uwaga;
            txtWzorceInfo.Visibility = uwaga == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Binds a combo to a copy of the list plus the saved value if absent, then selects it.
        /// Example: wzorce {A, B} and saved C give items {A, B, C} with C selected; an empty saved
        /// value becomes WzorzecDomyslny.
        /// </summary>
        private static void UstawWzorzec(ComboBox combo, System.Collections.Generic.List<string> wzorce, string zapisany)
        {
            if (string.IsNullOrWhiteSpace(zapisany)) zapisany = ERPnexo.DokHelper.WzorzecDomyslny;

            // Copying leaves the shared wzorce list unchanged, so a value appended for one combo
            // does not show up in the other.
            var lista = new System.Collections.Generic.List<string>(wzorce);
            if (!lista.Contains(zapisany)) lista.Add(zapisany);

            combo.ItemsSource = lista;
            combo.SelectedItem = zapisany;
        }

        /// <summary>
        /// Uses the WinForms folder picker; the text box changes only on OK, so cancelling keeps
        /// the previous path.
        /// </summary>
        private void BtnWybierzKatalogMonity_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    tbKatalogPdfMonity.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Writes the controls back into the active profile object and persists with
        /// UIManager.Zapisz; any exception, including one from saving, is shown in an error box.
        /// </summary>
        private void BtnZapisz_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ust = UIManager.Ustawienia.Aktywny;

                ust.Email_WlaczWysylke = cbWlaczWysylke.IsChecked == true;
                ust.Email_SmtpHost = tbSmtpHost.Text;
                // A port that does not parse is ignored and the previous port is kept, whereas the
                // test button refuses to continue.
                if (int.TryParse(tbSmtpPort.Text, out int p)) ust.Email_SmtpPort = p;
                ust.Email_User = tbSmtpUser.Text;
                ust.Email_Pass = pbSmtpPass.Password;
                ust.Email_Ssl = cbSsl.IsChecked == true;
                ust.Email_KopiaUkryta = tbEmailBcc.Text.Trim();
                ust.Email_KatalogPdfMonity = tbKatalogPdfMonity.Text;
                // Inverse of loading: an unchecked or indeterminate footer checkbox sets
                // WylaczStopke to true.
                ust.WylaczStopke = cbDolaczajStopke.IsChecked != true;

                // Wartości z listy. Gdy niczego nie ma do wyboru (nexo nieuruchomione,
                // lista pusta), zostawiamy to, co było — nie kasujemy ustawienia.
                ust.WzorzecWydruku          = cmbWzorzec.SelectedItem as string ?? ust.WzorzecWydruku;
                ust.WzorzecWydrukuZRabatem  = cmbWzorzecRabat.SelectedItem as string ?? ust.WzorzecWydrukuZRabatem;

                ust.Logi_WysylajRaport = cbWysylajRaport.IsChecked == true;
                ust.Logi_AdresAdmina   = tbAdresAdmina.Text.Trim();
                // Unless Wszystkie is checked, including when neither radio is, TylkoBledy is
                // saved.
                ust.Logi_Tryb          = rbRaportWszystkie.IsChecked == true ? ETrybRaportu.Wszystkie : ETrybRaportu.TylkoBledy;

                // Saving comes after every assignment, so if Zapisz throws, the in-memory profile
                // already holds the new values.
                UIManager.Zapisz();
                MessageBox.Show("Ustawienia zostały zapisane pomyślnie.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd zapisu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
