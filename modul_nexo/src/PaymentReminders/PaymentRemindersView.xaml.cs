/*
 * Payment reminders screen. It loads the subject, body, days before due and the list of excluded
 * addresses from the active settings. It fetches documents from nexo through WysylkaSerwis on a
 * background task into ListaDokumentow, which feeds the grid, and sends reminders for the ticked
 * rows that are not yet sent. Fetching and sending both take the shared PracaModulow lock and
 * create _anulowanie, whose non-null value means work is running; their finally blocks reset the
 * buttons, dispose and clear the source, then release the lock. Worker progress comes back through
 * a Progress<Postep> created on the UI thread, and sent rows are dropped from the list after each
 * send.
 */
using Dokumenty;
using ERPnexo;
using ICSharpCode.AvalonEdit;
using modul_nexo.Klasy;
using modul_nexo.PaymentReminders;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using modul_nexo.Serwis;

namespace modul_nexo.PaymentReminders
{
    public partial class PaymentRemindersView : UserControl
    {
        /// <summary>
        /// The lock is taken and released under this name, so SprobujZajac and Zwolnij must both
        /// get the same string; other modules see it through KtoPracuje.
        /// </summary>
        private const string NAZWA_MODULU = "Przypomnienia";
        /// <summary>
        /// The grid layout is loaded, saved and edited through KolumnyDatagrida under this key.
        /// </summary>
        private const string NAZWA_SIATKI = "Przypomnienia"; // Unikalny klucz dla settings.json

        // --- Anulowanie pracy modułu (np. długiego pobierania dokumentów z nexo) ---
        private CancellationTokenSource _anulowanie;

        // Watchdog: okno może zapytać, czy którykolwiek moduł naprawdę pracuje
        // (nie wierzy samej flagi, którą okno mogło zostawić przez wyjątek).
        public bool TrwaPraca => _anulowanie != null;

        /// <summary>
        /// Exceptions are swallowed because Cancel on a source that finally has already disposed,
        /// but not yet set to null, throws ObjectDisposedException.
        /// </summary>
        public void AnulujPrace()
        {
            try { _anulowanie?.Cancel(); } catch { }
        }

        // Wspólny zamek pracy: w tym samym momencie działa tylko jeden moduł.
        // Wszystkie moduły korzystają z jednego połączenia ze sferą nexo
        // (statyczny HelperNexo), które nie znosi dwóch operacji naraz.
        private bool ZajmijPraceAlboOstrzez()
        {
            // A true result means this module now holds the lock and must release it with Zwolnij.
            if (PracaModulow.SprobujZajac(NAZWA_MODULU)) return true;
            _powiadomienia.Ostrzezenie(
                $"Trwa już praca w module „{PracaModulow.KtoPracuje}”.\n\n" +
                "Wszystkie moduły korzystają z jednego połączenia ze sferą nexo, więc mogą " +
                "pracować tylko po kolei. Poczekaj na zakończenie albo przerwij tamtą operację przyciskiem „Anuluj”.",
                "Ostrzeżenie");
            // False tells the caller to return before creating the cancellation source or touching
            // the buttons.
            return false;
        }

        // Powiadomienia modułu — za jednym miejscem decyduje się, czym to się wyświetla.
        private readonly IPowiadomienia _powiadomienia = new OknoPowiadomienia();

        /// <summary>
        /// The grid is bound to this instance once in the constructor, so the code clears and
        /// refills it instead of assigning a new collection.
        /// </summary>
        public ObservableCollection<DgvDocumentRow> ListaDokumentow { get; set; } = new ObservableCollection<DgvDocumentRow>();
        /// <summary>
        /// Mirrored into Reminders_Exceptions by ZapiszWyjatki after every add or remove.
        /// </summary>
        public ObservableCollection<string> ListaWyjatkow { get; set; } = new ObservableCollection<string>();

        public PaymentRemindersView()
        {
            InitializeComponent();

            // Ustawiamy źródło danych dla DataGrida - tylko RAZ
            dgvDokumenty.ItemsSource = ListaDokumentow;
            // Because these are the same instances as the properties, later Clear and Add calls
            // show up in the controls without rebinding.
            lbWyjatki.ItemsSource = ListaWyjatkow;
        }

        /// <summary>
        /// Przelicznik postępu dla WysylkaSerwis: maluje pasek w oknie
        /// (i od razu status dokumentu w siatce) z wątku roboczego.
        /// IProgress rzuca wywołaniami na wątek UI przez kontekst synchronizacji.
        /// </summary>
        private IProgress<Postep> BudujRaportPostepu() =>
            new Progress<Postep>(p =>
            {
                // A report that has no document or no status only moves the bar. Rows are matched
                // by object identity, so only a row that wraps the exact DokumentInfo the service
                // reports on gets updated.
                if (p.Dokument != null && p.StatusDokumentu != null)
                {
                    var wiersz = ListaDokumentow.FirstOrDefault(r => ReferenceEquals(r.Dokument, p.Dokument));
                    if (wiersz != null)
                    {
                        // The status is written even when the document was not sent, so skipped
                        // and failed rows show why they stayed.
                        wiersz.Status = p.StatusDokumentu;
                        // Wysłany dokument schodzi z listy — robią to zbiorczo UsunWyslaneWiersze.
                        if (p.Wyslano) { wiersz.Wyslano = true; wiersz.Zaznaczone = false; }
                    }
                }
                // For example, Etap "Wysyłanie", Aktualny 3 and Suma 10 give "Wysyłanie... 3/10",
                // while Suma 0 gives just "Wysyłanie...".
                txtStatus.Text = p.Suma > 0 ? $"{p.Etap}... {p.Aktualny}/{p.Suma}" : p.Etap + "...";
                pbPostep.IsIndeterminate = p.Nieokreslony;
                // The value is left as it is while the bar is indeterminate.
                if (!p.Nieokreslony) pbPostep.Value = p.Procent;
            });

        /// <summary>
        /// Zwykły (cichy) log dla WysylkaSerwis: dzienny plik + okno logów.
        /// </summary>
        private ILog BudujLogger()
        {
            // A new logger is built for each fetch and each send.
            var plik = new PlikLog(UstawieniaGlobalne.SciezkaLogow, "przypomnienia");
            var okno = new AkcjaLog((msg, rodzaj) => DodajLog(msg, rodzaj == ERodzajInfo.Blad)); // błędy (ERodzajInfo.Blad) pokażą się czerwono
            // Each Loguj call goes to both the file and the log list.
            return new ZlozonyLog(plik, okno);
        }

        /// <summary>
        /// Runs every time the control loads, so the steps below reload the settings instead of
        /// adding to earlier state.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            WczytajUkladKolumn();
            runPoleAdv.Text = $" {NAZWA_POLA_ADV} ";
            // Sprawdzamy status pól Advance
            if (UstawieniaGlobalne.NexoUruchomione && UstawieniaGlobalne.NexoHelper != null)
            {
                try
                {
                    // The info banner stays visible when the Advance field is missing, when the
                    // check throws, or when nexo is not running.
                    bool istnieje = UstawieniaGlobalne.NexoHelper.CzyFSMaPwAdv(NAZWA_POLA_ADV);
                    borderPwAdvInfo.Visibility = istnieje ? Visibility.Collapsed : Visibility.Visible;
                }
                catch
                {
                    borderPwAdvInfo.Visibility = Visibility.Visible;
                }
            }
            else
            {
                borderPwAdvInfo.Visibility = Visibility.Visible;
            }

            // Załaduj szablon przypomnień
            tbTemat.Text = UIManager.Ustawienia.Aktywny.Reminders_Subject;
            tbTresc.Text = UIManager.Ustawienia.Aktywny.Reminders_Body;
            // Only the text is loaded here. It is checked as a number in the LostFocus handler and
            // again before fetching.
            tbDaysBeforeDue.Text = UIManager.Ustawienia.Aktywny.Reminders_DaysBeforeDue.ToString();

            // Załaduj wyjątki
            ListaWyjatkow.Clear();
            // The Clear above keeps repeated Loaded events from duplicating entries, and a null
            // list leaves the box empty.
            if (UIManager.Ustawienia.Aktywny.Reminders_Exceptions != null)
            {
                foreach (var e_item in UIManager.Ustawienia.Aktywny.Reminders_Exceptions)
                {
                    ListaWyjatkow.Add(e_item);
                }
            }
        }

        /// <summary>
        /// Text that is not a number is ignored and stays in the box. Any int, including a negative
        /// one, is saved, but only when it differs from the stored value, and save errors are
        /// swallowed.
        /// </summary>
        private void tbDaysBeforeDue_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(tbDaysBeforeDue.Text, out int val)) return;
            if (val == UIManager.Ustawienia.Aktywny.Reminders_DaysBeforeDue) return;
            try
            {
                UIManager.Ustawienia.Aktywny.Reminders_DaysBeforeDue = val;
                UIManager.Zapisz();
            }
            catch { }
        }

        /// <summary>
        /// Goes through Dispatcher.Invoke because the window log sink can be called from the worker
        /// thread. Invoke blocks that thread until the item is added and scrolled into view.
        /// </summary>
        private void DodajLog(string wiadomosc, bool blad = false)
        {
            Dispatcher.Invoke(() => {
                string time = DateTime.Now.ToString("HH:mm:ss");
                var item = new ListBoxItem
                {
                    Content = $"[{time}] {wiadomosc}",
                    Foreground = blad ? Brushes.Red : Brushes.Black,
                    FontWeight = blad ? FontWeights.Bold : FontWeights.Normal
                };
                lbLogi.Items.Add(item);
                lbLogi.ScrollIntoView(item);
            });
        }

        /// <summary>
        /// Copies the selected lines.
        /// </summary>
        private void MenuKopiujZaznaczone_Click(object sender, RoutedEventArgs e) { KopiujDoSchowka(lbLogi.SelectedItems); }
        /// <summary>
        /// Copies every line.
        /// </summary>
        private void MenuKopiujWszystko_Click(object sender, RoutedEventArgs e) { KopiujDoSchowka(lbLogi.Items); }
        /// <summary>
        /// Clears only the window list, not the log file.
        /// </summary>
        private void MenuWyczysc_Click(object sender, RoutedEventArgs e) { lbLogi.Items.Clear(); }
        private void LinkKatalogLogow_Click(object sender, RoutedEventArgs e) { UstawieniaGlobalne.OtworzKatalogLogow(); }

        /// <summary>
        /// The same name is shown in the banner, checked in nexo on load, and copied by the link
        /// below.
        /// </summary>
        private const string NAZWA_POLA_ADV = DokHelper.NazwaPolaAdvPrzypomnien1;

        private void LinkKopiujPoleAdv_Click(object sender, RoutedEventArgs e)
        {
            FunkcjeUI.KopiujNazwePola(NAZWA_POLA_ADV, linkKopiujPoleAdv);
        }

        private void lbLogi_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled is set so the default copy does not run as well. Only the selected lines are
            // copied.
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                KopiujDoSchowka(lbLogi.SelectedItems);
            }
        }
        /// <summary>
        /// Writes each item on its own line: the Content of a ListBoxItem, otherwise ToString. A
        /// null or empty list does nothing, and a clipboard failure is shown in a message box.
        /// </summary>
        private void KopiujDoSchowka(System.Collections.IList items)
        {
            if (items == null || items.Count == 0) return;
            var sb = new StringBuilder();
            foreach (var item in items)
            {
                if (item is ListBoxItem lbi) sb.AppendLine(lbi.Content?.ToString());
                else sb.AppendLine(item.ToString());
            }
            if (sb.Length > 0) { try { Clipboard.SetText(sb.ToString()); } catch (Exception ex) { MessageBox.Show("Błąd schowka: " + ex.Message); } }
        }

        private void BtnDodajWyjatek_Click(object sender, RoutedEventArgs e)
        {
            string email = tbNowyWyjatek.Text.Trim();
            if (string.IsNullOrWhiteSpace(email)) return;

            if (!email.Contains("@")) 
            {
                MessageBox.Show("Podaj poprawny adres e-mail.");
                return;
            }

            email = email.ToLower();
            if (!ListaWyjatkow.Contains(email))
            {
                ListaWyjatkow.Add(email);
                ZapiszWyjatki();
                tbNowyWyjatek.Text = "";
            }
            else
            {
                MessageBox.Show("Ten adres jest już na liście.");
            }
        }

        /// <summary>
        /// Removes by string value, which is the entry selected in the list.
        /// </summary>
        private void BtnUsunWyjatek_Click(object sender, RoutedEventArgs e)
        {
            if (lbWyjatki.SelectedItem != null)
            {
                var selected = lbWyjatki.SelectedItem.ToString();
                ListaWyjatkow.Remove(selected);
                ZapiszWyjatki();
            }
        }

        /// <summary>
        /// Copies the list into the settings and saves the whole settings object. Errors from
        /// Zapisz are not caught here.
        /// </summary>
        private void ZapiszWyjatki()
        {
            UIManager.Ustawienia.Aktywny.Reminders_Exceptions = ListaWyjatkow.ToList();
            UIManager.Zapisz();
        }

        /// <summary>
        /// The subject and body reach the settings only through this button, not while they are
        /// being edited.
        /// </summary>
        private void BtnZapiszSzablon_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UIManager.Ustawienia.Aktywny.Reminders_Subject = tbTemat.Text;
                UIManager.Ustawienia.Aktywny.Reminders_Body = tbTresc.Text;
                UIManager.Zapisz();
                MessageBox.Show("Szablon przypomnień został zapisany.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd zapisu szablonu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only fills the two boxes with the chosen default template; it is stored only when the
        /// user clicks Save.
        /// </summary>
        private void BtnWczytajSzablon_Click(object sender, RoutedEventArgs e)
        {
            SzablonyDomyslne.PokazMenuWyboru(SzablonyDomyslne.Przypomnienia, btnWczytajSzablon, "Przypomnienia", szablon => {
                tbTemat.Text = szablon.Temat;
                tbTresc.Text = szablon.Tresc;
            });
        }

        /// <summary>
        /// Sends one message with the current subject and body, filled from a made-up document, so
        /// placeholders can be checked without nexo.
        /// </summary>
        private void BtnTestuj_Click(object sender, RoutedEventArgs e)
        {
            // Domyślnie proponuj login (email) użytkownika SMTP
            string defaultEmail = UIManager.Ustawienia.Aktywny.Email_User;

            var dialog = new InputDialogWindow("Podaj adres e-mail do wysyłki testowej:", defaultEmail);
            if (dialog.ShowDialog() == true)
            {
                // A blank answer or a cancelled dialog sends nothing.
                string email = dialog.Answer;
                if (string.IsNullOrWhiteSpace(email)) return;

                try
                {
                    // Fikcyjny dokument
                    var doc = new DokumentInfo
                    {
                        Numer = "TEST/1/2023",
                        DataWystawienia = DateTime.Now,
                        TerminPlatnosci = DateTime.Now.AddDays(1),
                        KwotaBrutto = 123.45m,
                        KontrahentNazwa = "Firma Testowa S.A."
                    };

                    // Podstawiamy znaczniki (żeby działały też #kontrahent# itp.)
                    string temat = WysylkaSerwis.PodstawZnaczniki(tbTemat.Text, doc);
                    // Uses the same placeholder substitution as a real send, so the test shows the
                    // final text.
                    string tresc = WysylkaSerwis.PodstawZnaczniki(tbTresc.Text, doc);

                    // Testujemy wysyłkę z tytułem i treścią,
                    // ale BEZ załącznika (brak prawdziwego dokumentu do wygenerowania).
                    EmailHelper.WyslijWiadomoscZZalacznikiem(
                        UIManager.Ustawienia.Aktywny,
                        email,
                        temat,
                        tresc,
                        null,           // brak załącznika
                        true,
                        true);

                    // Reached only if the send call did not throw.
                    MessageBox.Show("Wiadomość testowa została wysłana na: " + email +
                        "\n\nTreść, temat i stopka są takie same jak w wysyłce do kontrahenta." +
                        "\nRóżnica: realna wysyłka dokłada załącznik PDF z dokumentem.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Błąd wysyłki testowej: " + ex.Message);
                }
            }
        }

        // --- PRZYCISK POBIERZ ---
        private async void btnPobierz_Click(object sender, RoutedEventArgs e)
        {
            // Stops a second click inside this control. The lock taken further down stops work in
            // other modules.
            if (TrwaPraca) return;
            if (!UstawieniaGlobalne.NexoUruchomione || UstawieniaGlobalne.NexoHelper == null)
            {
                _powiadomienia.Ostrzezenie("Sfera nexo nie jest uruchomiona!", "Ostrzeżenie");
                return;
            }

            int days;
            // On invalid input nothing is saved and no lock is taken.
            if (!int.TryParse(tbDaysBeforeDue.Text, out days))
            {
                _powiadomienia.Ostrzezenie("Podaj poprawną wartość dla ilości dni przed zapłatą.", "Ostrzeżenie");
                return;
            }

            // Zapisz opcję
            UIManager.Ustawienia.Aktywny.Reminders_DaysBeforeDue = days;
            // The value that is used gets stored before fetching, so it survives even if the fetch
            // fails.
            UIManager.Zapisz();

            // Rejestr postępu bierzemy tu, w wątku UI: Progress łapie wtedy swój kontekst
            // synchronizacji i raporty z wątku roboczego wracają tu samo, bez Dispatchera.
            var postep = BudujRaportPostepu();

            // Zamek pracy: pobieranie jest po to, by wysłać — oba nie mogą lecieć naraz,
            // tym bardziej w jednym module.
            if (!ZajmijPraceAlboOstrzez()) return;

            // Built only after the lock is held, so a refused start writes no log.
            var log = BudujLogger();

            // Zwykły log wyląduje w logach dnia + w oknie logów.
            var serwis = new WysylkaSerwis(UstawieniaGlobalne.NexoHelper, UIManager.Ustawienia.Aktywny, log);

            // From here TrwaPraca is true until finally sets the field back to null.
            _anulowanie = new CancellationTokenSource();
            var ct = _anulowanie.Token;
            UstawStanPracy(true);
            try
            {
                txtStatus.Text = "Pobieranie danych z nexo...";
                log.Loguj("Pobieranie listy dokumentów z nexo...", ERodzajInfo.Zwykly);

                // The token is also passed to Task.Run, so a cancel before the task starts ends in
                // OperationCanceledException as well. The await resumes on the UI thread, which
                // allows the list updates below.
                var przefiltrowane = await Task.Run(() => serwis.PobierzPrzypomnienia(days, UIManager.Ustawienia.Aktywny.Reminders_Zalegle, true, postep, ct), ct);

                // The list is replaced only on success; after a cancel or an error the previous
                // rows stay.
                ListaDokumentow.Clear();
                foreach (var doc in przefiltrowane) ListaDokumentow.Add(new DgvDocumentRow(doc));

                txtStatus.Text = $"Pobrano {ListaDokumentow.Count} dokumentów do przypomnienia.";
                log.Loguj($"Pobrano łącznie {ListaDokumentow.Count} dokumentów.", ERodzajInfo.Zwykly);
            }
            catch (OperationCanceledException)
            {
                txtStatus.Text = "Pobieranie anulowane.";
                log.Loguj("Pobieranie anulowane przez użytkownika.", ERodzajInfo.Ostrzezenie);
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Błąd pobierania.";
                log.Loguj("Błąd pobierania: " + ex.Message, ERodzajInfo.Blad);
            }
            finally
            {
                // The UI is reset and the source is disposed before the lock is released, so
                // another module can only start after this one has fully stopped.
                UstawStanPracy(false);
                _anulowanie?.Dispose();
                _anulowanie = null;
                PracaModulow.Zwolnij(NAZWA_MODULU);
            }
        }

        /// <summary>
        /// Called from outside the control; a failure to clear the status text is ignored.
        /// </summary>
        public void WyczyscListe()
        {
            ListaDokumentow.Clear();
            try { txtStatus.Text = ""; } catch { }
        }

        #region Układ kolumn DGV (widoczność + kolejność + szerokość)

        private void WczytajUkladKolumn()
        {
            KolumnyDatagrida.Wczytaj(dgvDokumenty, NAZWA_SIATKI);
        }

        /// <summary>
        /// Each reorder saves the layout straight away.
        /// </summary>
        private void dgvDokumenty_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            KolumnyDatagrida.Zapisz(dgvDokumenty, NAZWA_SIATKI);
        }

        private void LinkKolumny_Click(object sender, RoutedEventArgs e)
        {
            KolumnyDatagrida.PokazMenu(dgvDokumenty, NAZWA_SIATKI, linkKolumny);
        }
        #endregion

        // --- ZAZNACZANIE ---
        private void BtnZaznaczWszystko_Click(object sender, RoutedEventArgs e)
        {
            // Ticks every row in the list, not just the visible or selected ones.
            foreach (DgvDocumentRow row in ListaDokumentow) row.Zaznaczone = true;
        }

        private void BtnOdznaczWszystko_Click(object sender, RoutedEventArgs e)
        {
            foreach (DgvDocumentRow row in ListaDokumentow) row.Zaznaczone = false;
        }

        private void MenuZaznaczWybrane_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied with ToList before the rows are changed.
            foreach (DgvDocumentRow row in dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList())
                row.Zaznaczone = true;
        }

        private void MenuOdznaczWybrane_Click(object sender, RoutedEventArgs e)
        {
            foreach (DgvDocumentRow row in dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList())
                row.Zaznaczone = false;
        }

        private void dgvDokumenty_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                var selectedRows = dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList();
                if (selectedRows.Any())
                {
                    // If every selected row is ticked, all are unticked; otherwise all are ticked.
                    // For example, 3 selected rows with 2 ticked end with all 3 ticked.
                    bool newState = !selectedRows.All(x => x.Zaznaczone);
                    foreach (var row in selectedRows)
                        row.Zaznaczone = newState;
                }
                // Handled stops the grid from also acting on the Space key.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sends reminders for the ticked rows, taking the same lock and using the same
        /// cancellation state as fetching.
        /// </summary>
        private async void btnWyslij_Click(object sender, RoutedEventArgs e)
        {
            if (TrwaPraca) return;
            if (!UstawieniaGlobalne.NexoUruchomione || UstawieniaGlobalne.NexoHelper == null)
            {
                _powiadomienia.Ostrzezenie("Sfera nexo nie jest uruchomiona!", "Ostrzeżenie");
                return;
            }

            // Rows flagged as sent are left out even if they are still ticked.
            var dokumentyDoWyslania = ListaDokumentow
                .Where(x => x.Zaznaczone && !x.Wyslano)
                .ToList();

            if (!dokumentyDoWyslania.Any())
            {
                _powiadomienia.Ostrzezenie("Zaznacz wiersze do wysyłki.", "Ostrzeżenie");
                return;
            }

            // This check runs before the lock, so nothing is held when sending is switched off.
            if (!UIManager.Ustawienia.Aktywny.Email_WlaczWysylke)
            {
                _powiadomienia.Ostrzezenie("Wysyłka e-mail jest wyłączona w ustawieniach głównych.", "Ostrzeżenie");
                return;
            }

            // Zamek pracy PRZED zdjęciem parametrów — konto pocztowe nie służy dwóm wysyłkom naraz.
            if (!ZajmijPraceAlboOstrzez()) return;

            var log = BudujLogger();

            var serwis = new WysylkaSerwis(
                UstawieniaGlobalne.NexoHelper, UIManager.Ustawienia.Aktywny, log);

            // Documents and parameters are taken on the UI thread, so the worker gets a plain list
            // rather than the bound collection.
            var dokumenty = dokumentyDoWyslania.Select(r => r.Dokument).ToList();
            var parametry = serwis.ParametryPrzypomnien();
            var postep = BudujRaportPostepu();
            _anulowanie = new CancellationTokenSource();
            var ct = _anulowanie.Token;
            UstawStanPracy(true);
            try
            {
                // No token is passed to Task.Run. Cancellation is read afterwards from
                // wynik.Anulowano.
                var wynik = await Task.Run(() => serwis.Wyslij(dokumenty, parametry, postep, ct));

                // Three outcomes: another run of the same action for this profile was already in
                // progress, the SMTP watchdog stopped the run, or a normal finish or cancel.
                if (wynik.PominietoJuzDziala)
                {
                    txtStatus.Text = "Pominięto — ta akcja dla tego profilu już trwa.";
                    log.Loguj(
                        "Nie wysłano nic — ta sama akcja dla tego profilu już trwa " +
                        "(inne okno programu albo zadanie z Harmonogramu Windows).",
                        ERodzajInfo.Ostrzezenie);
                    log.Loguj("Poczekaj, aż tamten przebieg się zakończy, i spróbuj ponownie.",
                        ERodzajInfo.Ostrzezenie);
                }
                else if (wynik.PrzerwanoWatchdogSmtp)
                {
                    // The message quotes WysylkaSerwis.LIMIT_TIMEOUTOW_SMTP as the count of
                    // consecutive timeouts.
                    txtStatus.Text = $"Przerwano — serwer SMTP nie odpowiada. Wysłano: {wynik.Sukcesy}, Błędy: {wynik.Bledy}";
                    log.Loguj(
                        $"Przerwano wysyłkę — serwer poczty nie odpowiedział {WysylkaSerwis.LIMIT_TIMEOUTOW_SMTP} razy pod rząd. " +
                        $"Zdążyło wyjść: {wynik.Sukcesy}.",
                        ERodzajInfo.Blad);
                    log.Loguj(
                        "Pozostałe dokumenty NIE zostały oznaczone w nexo, więc pójdą przy następnym uruchomieniu — nic nie przepadło.",
                        ERodzajInfo.Blad);
                    log.Loguj("Sprawdź dostępność serwera poczty i ustawienia SMTP (moduł Ustawienia).",
                        ERodzajInfo.Blad);
                }
                else
                {
                    // For example, Anulowano false, Sukcesy 8, Pominiete 1, Bledy 1 and
                    // BledyZnacznika 0 give "Zakończono. Wysłano: 8, Pominięto: 1, Błędy: 1". The
                    // marker part appears only when BledyZnacznika is above zero.
                    txtStatus.Text = (wynik.Anulowano ? "Anulowano. " : "Zakończono. ") +
                                     $"Wysłano: {wynik.Sukcesy}, Pominięto: {wynik.Pominiete}, Błędy: {wynik.Bledy}" +
                                     (wynik.BledyZnacznika > 0 ? $", bez znacznika w nexo: {wynik.BledyZnacznika}" : "");
                    log.Loguj(
                        (wynik.Anulowano ? $"Wysyłka anulowana. Zdążyło wyjść {wynik.Sukcesy} przypomnień."
                                         : $"Zakończono. Wysłano {wynik.Sukcesy} przypomnień.") +
                        $" Pominięto: {wynik.Pominiete}, Błędy: {wynik.Bledy}" +
                        (wynik.BledyZnacznika > 0 ? $", bez znacznika w nexo: {wynik.BledyZnacznika}" : "") + ".",
                        ERodzajInfo.Zwykly);
                    log.Loguj("Wysłane pozycje znikną z listy — zostaną na niej tylko te, do których nic nie poszło (pominięte i błędne). Możesz je poprawić i dosłać.", ERodzajInfo.Zwykly);
                }
            }
            catch (Exception ex)
            {
                // On an unexpected error only the log is written; the status text keeps its last
                // progress value.
                log.Loguj("Nieoczekiwany błąd wysyłki: " + ex.Message, ERodzajInfo.Blad);
            }
            finally
            {
                // Wysłane (w tym dosłane) wiersze znikają z listy — zostają te pominięte i błędne.
                UsunWyslaneWiersze();
                // Runs after any outcome, including an exception, so rows that progress reports
                // marked as sent are removed before the buttons come back.
                UstawStanPracy(false);
                _anulowanie?.Dispose();
                _anulowanie = null;
                PracaModulow.Zwolnij(NAZWA_MODULU);
            }
        }

        /// <summary>
        /// Anulowanie jest kooperacyjne: bieżący etap kończy się przed przerwaniem.
        /// Na czas anulowania blokujemy przycisk Anuluj, żeby nie ponawiać żądania.
        /// </summary>
        private void btnAnuluj_Click(object sender, RoutedEventArgs e)
        {
            // When nothing is running the field is null and only the button and status text
            // change.
            _anulowanie?.Cancel();
            btnAnuluj.IsEnabled = false;
            txtStatus.Text = "Anulowanie — kończę bieżący etap...";
        }

        /// <summary>
        /// While working, only Cancel is enabled. The bar restarts at 0 and is visible only during
        /// work.
        /// </summary>
        private void UstawStanPracy(bool trwa)
        {
            btnWyslij.IsEnabled = !trwa;
            btnPobierz.IsEnabled = !trwa;
            btnAnuluj.IsEnabled = trwa;
            pbPostep.Value = 0;
            pbPostep.IsIndeterminate = false;
            pbPostep.Visibility = trwa ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A blank body leaves the previous preview in place, and any error while building or
        /// showing the preview is swallowed.
        /// </summary>
        private void tbTresc_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (wbEmailPreview != null && !string.IsNullOrWhiteSpace(tbTresc.Text))
                {
                    var html = tbTresc.Text;
                    // Meta tags are added only when the text has no X-UA-Compatible entry yet, so
                    // a body that already sets it is shown unchanged.
                    if (!html.Contains("X-UA-Compatible"))
                    {
                        string meta = "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />\n" +
                                      "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />";
                        
                        // Only the literal "<head>" matches, and the tags are inserted after every
                        // occurrence. A head tag with attributes does not match, so the tags are
                        // put at the top instead.
                        if (html.Contains("<head>"))
                        {
                            html = html.Replace("<head>", "<head>\n" + meta + "\n");
                        }
                        else
                        {
                            html = meta + "\n" + html;
                        }
                    }

                    // Shows the body as it is, without substituting placeholders.
                    wbEmailPreview.NavigateToString(html);
                }
            }
            catch { }
        }

        /// <summary>
        /// Wysłane wiersze (w tym dosłane) schodzą z listy — zostają te niewysłane
        /// (pominięte i błędne), które można poprawić i dosłać kolejnym przebiegiem.
        /// </summary>
        private void UsunWyslaneWiersze()
        {
            // Rows are collected with ToList first, so the collection is not changed while it is
            // being enumerated.
            var wyslane = ListaDokumentow.Where(r => r.Wyslano).ToList();
            if (wyslane.Count == 0) return;

            // Pending row edits are committed first, because a collection view refuses removal
            // while an item is being edited; a failed commit is ignored.
            try { dgvDokumenty.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            foreach (var r in wyslane)
                ListaDokumentow.Remove(r);
        }
    }
}
