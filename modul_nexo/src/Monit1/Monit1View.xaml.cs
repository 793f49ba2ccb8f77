/*
 * Lets the user fetch documents that are a chosen number of days past due from the shared nexo
 * session, tick rows and e-mail them through WysylkaSerwis, and also edit the message template, an
 * exclusion list of addresses and the grid's column layout, all saved through UIManager settings.
 * Fetching and sending run on a pool thread via Task.Run, and progress comes back through a
 * Progress<Postep> that updates grid rows and the status bar on the UI thread. Log lines go both
 * to a file and to the on-screen list. Each operation claims the cross-module PracaModulow lock,
 * creates _anulowanie and disables the buttons; its finally block re-enables them, disposes and
 * clears the token source and releases the lock.
 */
using Dokumenty;
using ERPnexo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using modul_nexo.Klasy;
using modul_nexo.Serwis;

namespace modul_nexo.Monit1
{
    public partial class Monit1View : UserControl
    {
        // Nazwa widoczna przy blokadzie "inny moduł pracuje"
        private const string NAZWA_MODULU = "Monit 1";
        // Nazwa siatki w ustawieniach widoku (patrz KolumnyDatagrida)
        private const string NAZWA_SIATKI = "Monit1";

        // Token anulowania bieżącej operacji (null = nic nie trwa)
        private CancellationTokenSource? _anulowanie;
        /// <summary>
        /// True from the moment a handler creates the token source until its finally block clears
        /// it; both work handlers return at once while it is set, so repeated clicks start nothing.
        /// </summary>
        public bool TrwaPraca => _anulowanie != null;

        /// <summary>
        /// Same cancellation request as the Anuluj button but without touching the UI; any
        /// exception from Cancel, such as one from a source already disposed, is swallowed so
        /// callers never see it.
        /// </summary>
        public void AnulujPrace() { try { _anulowanie?.Cancel(); } catch { } }

        // Jedna praca na raz — wszystkie moduły korzystają z jednej sesji
        private bool ZajmijPraceAlboOstrzez()
        {
            // On success this view owns the shared lock and must hand it back with
            // PracaModulow.Zwolnij(NAZWA_MODULU), which both work handlers do in their finally
            // blocks.
            if (PracaModulow.SprobujZajac(NAZWA_MODULU)) return true;
            _powiadomienia.Ostrzezenie(
                "Trwa już praca w module „" + PracaModulow.KtoPracuje + "”.\n\n" +
                "Wszystkie moduły korzystają z jednego połączenia ze sferą nexo, więc mogą " +
                "pracować tylko po kolei. Poczekaj na zakończenie albo przerwij tamtą operację " +
                "przyciskiem „Anuluj”.",
                "Ostrzeżenie");
            // Nothing was claimed, so callers must return before creating the token source or
            // touching the buttons.
            return false;
        }

        /// <summary>
        /// Grid source; progress reports find their row by the reference of its Dokument, so rows
        /// must wrap the same objects that are passed to the service.
        /// </summary>
        public ObservableCollection<DgvDocumentRow> ListaDokumentow { get; set; } = new();
        /// <summary>
        /// Addresses added here are stored lowercased, and the whole list is written back to
        /// Monit1_Exceptions after every change.
        /// </summary>
        public ObservableCollection<string> ListaWyjatkow { get; set; } = new();

        private readonly IPowiadomienia _powiadomienia = new OknoPowiadomienia();

        public Monit1View()
        {
            InitializeComponent();
            // Bound once here, so later Clear and Add calls on the collections show up in the
            // controls without rebinding.
            dgvDokumenty.ItemsSource = ListaDokumentow;
            lbWyjatki.ItemsSource = ListaWyjatkow;
        }

        /// <summary>
        /// Jedno miejsce tłumaczące postęp serwisu na to, co widzi użytkownik.
        /// Wykonywane w wątku interfejsu (Progress dba o synchronizację).
        /// </summary>
        private Progress<Postep> BudujRaportPostepu()
        {
            // Progress<T> captures the synchronization context current when it is constructed, so
            // this must be built on the UI thread (both handlers call it from a click) for the
            // lambda to be allowed to touch controls.
            return new Progress<Postep>(p =>
            {
                if (p.Dokument != null && p.StatusDokumentu != null)
                {
                    // Rows are matched by object identity, not by number: a report for a document
                    // that is no longer in the list, for example after a new fetch, simply finds
                    // no row and only the status bar changes.
                    var w = ListaDokumentow.FirstOrDefault(r => ReferenceEquals(r.Dokument, p.Dokument));
                    if (w != null)
                    {
                        w.Status = p.StatusDokumentu;
                        // A sent row is also unticked, so it cannot be picked again before
                        // UsunWyslaneWiersze removes it at the end of the run.
                        if (p.Wyslano)
                        {
                            w.Wyslano = true;
                            w.Zaznaczone = false;
                        }
                    }
                }

                // With Etap "Wysyłanie", Aktualny 3 and Suma 40 the bar reads "Wysyłanie... 3/40";
                // with Suma 0 it reads just "Wysyłanie...".
                txtStatus.Text = p.Suma > 0 ? $"{p.Etap}... {p.Aktualny}/{p.Suma}" : p.Etap + "...";
                pbPostep.IsIndeterminate = p.Nieokreslony;
                // Value is set only in determinate mode; an indeterminate report leaves the last
                // percentage in place underneath.
                if (!p.Nieokreslony) pbPostep.Value = p.Procent;
            });
        }

        /// <summary>Jedno miejsce składania loggera: plik + okno modułu.</summary>
        private ILog BudujLogger()
        {
            // File log in the global log folder under the name "monit1"; a fresh composite logger
            // is built for each operation.
            var plik = new modul_nexo.Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "monit1");
            // Only the Blad kind is shown in red and bold; every other kind, Zwykly included, is
            // shown as a plain line.
            var loggerWindow = new AkcjaLog((msg, rodzaj) => DodajLog(msg, rodzaj == ERPnexo.ERodzajInfo.Blad));
            return new ZlozonyLog(new ILog[] { plik, loggerWindow });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Column layout is restored before anything else, every time the control is loaded.
            WczytajUkladKolumn();

            runPoleAdv.Text = $" {DokHelper.NazwaPolaAdvMonit1} ";
            // The info border is shown when the session is not running, the helper is missing, the
            // check returns false or the check throws; it is hidden only on a positive answer.
            if (UstawieniaGlobalne.NexoUruchomione && UstawieniaGlobalne.NexoHelper != null)
            {
                try
                {
                    bool isValid = UstawieniaGlobalne.NexoHelper.CzyFSMaPwAdv(DokHelper.NazwaPolaAdvMonit1);
                    borderPwAdvInfo.Visibility = isValid ? Visibility.Collapsed : Visibility.Visible;
                }
                catch { borderPwAdvInfo.Visibility = Visibility.Visible; }
            }
            else
            {
                borderPwAdvInfo.Visibility = Visibility.Visible;
            }

            // Fields are refilled from the active settings each time Loaded fires, so unsaved
            // edits in the template boxes are replaced by the stored values.
            tbTemat.Text = UIManager.Ustawienia.Aktywny.Monit1_Subject;
            tbTresc.Text = UIManager.Ustawienia.Aktywny.Monit1_Body;
            tbDaysPastDue.Text = UIManager.Ustawienia.Aktywny.Monit1_DaysPastDue.ToString();
            // Cleared before refilling, so a second Loaded does not duplicate the entries.
            ListaWyjatkow.Clear();
            if (UIManager.Ustawienia.Aktywny.Monit1_Exceptions != null)
            {
                foreach (var wyj in UIManager.Ustawienia.Aktywny.Monit1_Exceptions)
                    ListaWyjatkow.Add(wyj);
            }
        }

        /// <summary>
        /// Przy zmianie ilości dni po terminie — natychmiast zapisuje ustawienia.
        /// </summary>
        private void tbDaysPastDue_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text that does not parse is ignored silently here; the invalid text stays in the box
            // until Pobierz rejects it with a warning. Negative numbers are accepted.
            if (!int.TryParse(tbDaysPastDue.Text, out var v)) return;
            // Skips the disk write when the value has not changed.
            if (v == UIManager.Ustawienia.Aktywny.Monit1_DaysPastDue) return;

            // A failed save is swallowed, but the in-memory setting already holds the new value.
            try { UIManager.Ustawienia.Aktywny.Monit1_DaysPastDue = v; UIManager.Zapisz(); }
            catch { }
        }

        private void DodajLog(string wiadomosc, bool blad = false)
        {
            // Invoke marshals to the UI thread, because the logger calls this from the pool thread
            // during Task.Run; it is synchronous, so the worker waits until the line has been
            // added.
            Dispatcher.Invoke(() =>
            {
                var czas = DateTime.Now.ToString("HH:mm:ss");
                var item = new ListBoxItem
                {
                    Content = $"[{czas}] {wiadomosc}",
                    Foreground = blad ? Brushes.Red : Brushes.Black,
                    FontWeight = blad ? FontWeights.Bold : FontWeights.Normal
                };
                lbLogi.Items.Add(item);
                // Keeps the newest line in view.
                lbLogi.ScrollIntoView(item);
            });
        }

        private void MenuKopiujZaznaczone_Click(object sender, RoutedEventArgs e)
        {
            KopiujDoSchowka(lbLogi.SelectedItems);
        }

        private void MenuKopiujWszystko_Click(object sender, RoutedEventArgs e)
        {
            KopiujDoSchowka(lbLogi.Items);
        }

        private void MenuWyczysc_Click(object sender, RoutedEventArgs e)
        {
            lbLogi.Items.Clear();
        }

        private void LinkKatalogLogow_Click(object sender, RoutedEventArgs e)
        {
            UstawieniaGlobalne.OtworzKatalogLogow();
        }

        private void LinkKopiujPoleAdv_Click(object sender, RoutedEventArgs e)
        {
            FunkcjeUI.KopiujNazwePola(DokHelper.NazwaPolaAdvMonit1, linkKopiujPoleAdv);
        }

        private void lbLogi_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C is taken over so the copied text is the lines' visible content; Handled stops
            // the list box's own handling of the key.
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                KopiujDoSchowka(lbLogi.SelectedItems);
            }
        }

        private void KopiujDoSchowka(System.Collections.IList items)
        {
            // Nothing selected or an empty log leaves the clipboard untouched.
            if (items == null || items.Count == 0) return;
            var sb = new System.Text.StringBuilder();
            foreach (var item in items)
            {
                // Log lines are ListBoxItems, so their Content (for example "[12:03:44] message")
                // is copied rather than the item's type name.
                if (item is ListBoxItem lbi)
                    sb.AppendLine(lbi.Content?.ToString());
                else
                    sb.AppendLine(item.ToString());
            }
            if (sb.Length > 0)
            {
                // A clipboard failure is shown in a message box instead of propagating out of the
                // handler.
                try { Clipboard.SetText(sb.ToString()); }
                catch (Exception ex) { MessageBox.Show("Błąd schowka: " + ex.Message); }
            }
        }

        // ============================================================
        // ZARZĄDZANIE WYJĄTKAMI E-MAIL
        // ============================================================

        private void BtnDodajWyjatek_Click(object sender, RoutedEventArgs e)
        {
            // Input is trimmed and later lowercased, so entries that differ only in surrounding
            // spaces or letter case count as one.
            var mail = tbNowyWyjatek.Text.Trim();
            if (string.IsNullOrWhiteSpace(mail)) return; // nic nie wpisano = nic do roboty, bez okienka

            // The only check on the address is the presence of "@".
            if (!mail.Contains("@"))
            {
                MessageBox.Show("Podaj poprawny adres e-mail.");
                return;
            }

            mail = mail.ToLower();
            if (!ListaWyjatkow.Contains(mail))
            {
                ListaWyjatkow.Add(mail);
                ZapiszWyjatki();
                tbNowyWyjatek.Text = "";
                // Milczy — pojawienie się wpisu na widocznej liście jest tym komunikatem.
            }
            else
            {
                MessageBox.Show("Ten adres jest już na liście.");
            }
        }

        private void BtnUsunWyjatek_Click(object sender, RoutedEventArgs e)
        {
            if (lbWyjatki.SelectedItem != null)
            {
                // Removes the first entry equal to the selected string and saves the whole list.
                var mail = lbWyjatki.SelectedItem.ToString()!;
                ListaWyjatkow.Remove(mail);
                ZapiszWyjatki();
                // Milczy — zniknięcie wpisu z listy jest potwierdzeniem.
            }
        }

        private void ZapiszWyjatki()
        {
            // ToList stores a separate list in the settings, so later edits to ListaWyjatkow reach
            // the settings only through the next call here.
            UIManager.Ustawienia.Aktywny.Monit1_Exceptions = ListaWyjatkow.ToList();
            UIManager.Zapisz();
        }

        // ============================================================
        // SZABLONY WIADOMOŚCI
        // ============================================================

        private void BtnZapiszSzablon_Click(object sender, RoutedEventArgs e)
        {
            // The template is saved only by this button; loading a template or typing into the
            // boxes does not persist anything.
            try
            {
                UIManager.Ustawienia.Aktywny.Monit1_Subject = tbTemat.Text;
                UIManager.Ustawienia.Aktywny.Monit1_Body = tbTresc.Text;
                UIManager.Zapisz();
                MessageBox.Show("Szablon Monitu 1 został zapisany.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd zapisu szablonu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnWczytajSzablon_Click(object sender, RoutedEventArgs e)
        {
            // The callback only fills the two boxes; the user still has to save to keep the chosen
            // template.
            SzablonyDomyslne.PokazMenuWyboru(
                SzablonyDomyslne.Monit1, btnWczytajSzablon, NAZWA_MODULU,
                szablon => { tbTemat.Text = szablon.Temat; tbTresc.Text = szablon.Tresc; });
        }

        private void BtnTestuj_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is prefilled with the configured sender account.
            var dialog = new InputDialogWindow("Podaj adres e-mail do wysyłki testowej:", UIManager.Ustawienia.Aktywny.Email_User);

            if (dialog.ShowDialog() == true)
            {
                string testowyAdres = dialog.Answer;
                // An empty answer sends nothing.
                if (string.IsNullOrWhiteSpace(testowyAdres)) return;

                try
                {
                    // Sample document used only to fill the placeholders: issued 14 days ago, due
                    // yesterday, 500.00 gross.
                    var di = new DokumentInfo
                    {
                        Numer = "TEST/FV/2023",
                        DataWystawienia = DateTime.Now.AddDays(-14),
                        TerminPlatnosci = DateTime.Now.AddDays(-1),
                        KwotaBrutto = 500.00m,
                        KontrahentNazwa = "Firma Dłużnik Sp. z o.o."
                    };
                    // Znaczniki podstawia TEN SAM serwis co przy wysyłce do dłużnika — inaczej test
                    // pokazywałby podgląd inny niż wysyłka (numer i kwota przydają się właśnie tam).
                    string testTemat = WysylkaSerwis.PodstawZnaczniki(tbTemat.Text, di);
                    string testTresc = WysylkaSerwis.PodstawZnaczniki(tbTresc.Text, di);
                    // No attachment is passed, so the test message has no PDF, which the message
                    // box afterwards tells the user.
                    EmailHelper.WyslijWiadomoscZZalacznikiem(
                        UIManager.Ustawienia.Aktywny,
                        testowyAdres,
                        testTemat,
                        testTresc,
                        null,
                        true,
                        true
                    );

                    MessageBox.Show(
                        "Testowy Monit 1 wysłany na: " + testowyAdres + "\n\n" +
                        "Treść, temat i stopka są takie same jak w wysyłce do kontrahenta.\n" +
                        "Różnica: realna wysyłka dokłada załącznik PDF z dokumentem.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Błąd wysyłki testowej: " + ex.Message);
                }
            }
        }

        private async void btnPobierz_Click(object sender, RoutedEventArgs e)
        {
            // Any running operation, this one or a send, blocks a new fetch.
            if (TrwaPraca) return;
            if (!UstawieniaGlobalne.NexoUruchomione || UstawieniaGlobalne.NexoHelper == null)
            {
                _powiadomienia.Ostrzezenie("Sfera nexo nie jest uruchomiona!", "Ostrzeżenie");
                return;
            }

            int days;
            if (!int.TryParse(tbDaysPastDue.Text, out days))
            {
                _powiadomienia.Ostrzezenie("Podaj poprawną wartość dla ilości dni po terminie.", "Ostrzeżenie");
                return;
            }

            // The day count is saved before the shared lock is tried, so it is kept even when
            // another module is busy and the fetch never starts.
            UIManager.Ustawienia.Aktywny.Monit1_DaysPastDue = days;
            UIManager.Zapisz();

            // Built here on the UI thread so its reports marshal back to the controls.
            var postep = BudujRaportPostepu();
            if (!ZajmijPraceAlboOstrzez()) return;
            var log = BudujLogger();
            var serwis = new WysylkaSerwis(UstawieniaGlobalne.NexoHelper, UIManager.Ustawienia.Aktywny, log);
            // From here on the finally block must run: it releases the lock and clears the token
            // source.
            _anulowanie = new CancellationTokenSource();
            var ct = _anulowanie.Token;
            UstawStanPracy(true);

            try
            {
                txtStatus.Text = "Pobieranie kandydatów do Monitu 1...";
                log.Loguj("Pobieranie listy dokumentów (Monit 1)...");

                // Passing ct to Task.Run as well means a cancel before the task starts also ends
                // in OperationCanceledException, handled like a cancel inside the service.
                var docsInfo = await System.Threading.Tasks.Task.Run(() => serwis.PobierzMonity1(days, postep, ct), ct);

                // The list is replaced only after a successful fetch; on cancel or error the
                // previous rows stay visible.
                ListaDokumentow.Clear();
                foreach (var di in docsInfo)
                    ListaDokumentow.Add(new DgvDocumentRow(di));

                txtStatus.Text = $"Pobrano {ListaDokumentow.Count} dokumentów do Monitu 1.";
                log.Loguj($"Pobrano {ListaDokumentow.Count} dokumentów.");
            }
            catch (OperationCanceledException)
            {
                txtStatus.Text = "Pobieranie anulowane.";
                // A cancel is logged as a normal entry, so it is not shown in red.
                log.Loguj("Pobieranie anulowane przez użytkownika.", ERPnexo.ERodzajInfo.Zwykly);
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Błąd pobierania.";
                log.Loguj("Błąd pobierania: " + ex.Message, ERPnexo.ERodzajInfo.Blad);
            }
            finally
            {
                // Buttons come back before the lock is released.
                UstawStanPracy(false);
                _anulowanie?.Dispose();
                _anulowanie = null;
                PracaModulow.Zwolnij(NAZWA_MODULU);
            }
        }

        // ============================================================
        // TABELA DOKUMENTÓW — układ kolumn i odznaczanie wysłanych
        // ============================================================

        private void WczytajUkladKolumn()
        {
            // Layout is stored under NAZWA_SIATKI, the same key used for saving and for the column
            // menu.
            KolumnyDatagrida.Wczytaj(dgvDokumenty, NAZWA_SIATKI);
        }

        private void dgvDokumenty_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            // Every column drag saves the layout immediately.
            KolumnyDatagrida.Zapisz(dgvDokumenty, NAZWA_SIATKI);
        }

        private void LinkKolumny_Click(object sender, RoutedEventArgs e)
        {
            KolumnyDatagrida.PokazMenu(dgvDokumenty, NAZWA_SIATKI, linkKolumny);
        }

        /// <summary>
        /// Czyści listę dokumentów i pasek statusu.
        /// </summary>
        public void WyczyscListe()
        {
            // Public so the hosting window can reset the view; the status write is guarded
            // separately.
            ListaDokumentow.Clear();
            try { txtStatus.Text = ""; } catch { }
        }

        /// <summary>
        /// Usuwa z listy wiersze odhaczone jako wysłane.
        /// Dzięki temu kolejne kliknięcie „Wyślij” dotyczy już tylko tego,
        /// co jeszcze nie wyszło.
        /// </summary>
        private void UsunWyslaneWiersze()
        {
            // ToList takes a snapshot so rows can be removed from the collection while the
            // snapshot is iterated.
            var wyslane = ListaDokumentow.Where(r => r.Wyslano).ToList();
            if (wyslane.Count == 0) return;
            // A pending cell edit, such as a checkbox click, is committed first, because WPF
            // refuses to remove items from a grid's source while a row is being edited; a failed
            // commit is ignored.
            try { dgvDokumenty.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
            foreach (var r in wyslane) ListaDokumentow.Remove(r);
        }

        private async void btnWyslij_Click(object sender, RoutedEventArgs e)
        {
            if (TrwaPraca) return;
            if (!UstawieniaGlobalne.NexoUruchomione || UstawieniaGlobalne.NexoHelper == null)
            {
                _powiadomienia.Ostrzezenie("Sfera nexo nie jest uruchomiona!", "Ostrzeżenie");
                return;
            }

            // Only ticked rows not yet sent: with five rows, three ticked and one of those already
            // sent, two documents go out.
            var zaznaczone = ListaDokumentow.Where(x => x.Zaznaczone && !x.Wyslano).ToList();
            if (!zaznaczone.Any())
            {
                _powiadomienia.Ostrzezenie("Zaznacz wiersze do wysyłki.", "Ostrzeżenie");
                return;
            }
            // Checked before the lock is claimed, so a disabled setting costs nothing to release.
            if (!UIManager.Ustawienia.Aktywny.Email_WlaczWysylke)
            {
                _powiadomienia.Ostrzezenie("Wysyłka e-mail jest wyłączona w ustawieniach głównych.", "Ostrzeżenie");
                return;
            }

            if (!ZajmijPraceAlboOstrzez()) return;
            var log = BudujLogger();
            var serwis = new WysylkaSerwis(UstawieniaGlobalne.NexoHelper, UIManager.Ustawienia.Aktywny, log);
            // Documents and parameters are gathered on the UI thread; the worker never reads the
            // ObservableCollection and updates rows only through progress reports.
            var dokumenty = zaznaczone.Select(r => r.Dokument).ToList();
            var parametry = serwis.ParametryMonit1();
            var postep = BudujRaportPostepu();
            _anulowanie = new CancellationTokenSource();
            var ct = _anulowanie.Token;
            UstawStanPracy(true);

            try
            {
                // No token is given to Task.Run here; cancellation is reported through
                // wynik.Anulowano instead of an exception.
                var wynik = await System.Threading.Tasks.Task.Run(
                    () => serwis.Wyslij(dokumenty, parametry, postep, ct));

                // Another run of the same action for this profile was active, so nothing was sent;
                // the early return still goes through finally.
                if (wynik.PominietoJuzDziala)
                {
                    txtStatus.Text = "Pominięto — ta akcja dla tego profilu już trwa.";
                    log.Loguj("Nie wysłano nic — ta sama akcja dla tego profilu już trwa " +
                              "(inne okno programu albo zadanie z Harmonogramu Windows).",
                              ERPnexo.ERodzajInfo.Zwykly);
                    log.Loguj("Poczekaj, aż tamten przebieg się zakończy, i spróbuj ponownie.",
                              ERPnexo.ERodzajInfo.Zwykly);
                    return;
                }

                // The service gave up after LIMIT_TIMEOUTOW_SMTP consecutive server timeouts; rows
                // sent before that are still removed in finally.
                if (wynik.PrzerwanoWatchdogSmtp)
                {
                    txtStatus.Text = $"Przerwano — serwer SMTP nie odpowiada. Wysłano: {wynik.Sukcesy}, Błędy: {wynik.Bledy}";
                    log.Loguj($"Przerwano wysyłkę — serwer poczty nie odpowiedział {WysylkaSerwis.LIMIT_TIMEOUTOW_SMTP} razy pod rząd. " +
                              $"Zdążyło wyjść: {wynik.Sukcesy}.", ERPnexo.ERodzajInfo.Blad);
                    log.Loguj("Pozostałe dokumenty NIE zostały oznaczone w nexo, więc pójdą przy następnym uruchomieniu — nic nie przepadło.",
                              ERPnexo.ERodzajInfo.Blad);
                    log.Loguj("Sprawdź dostępność serwera poczty i ustawienia SMTP (moduł Ustawienia).",
                              ERPnexo.ERodzajInfo.Blad);
                    return;
                }

                // With Sukcesy 8, Pominiete 1, Bledy 2 and BledyZnacznika 0 the bar reads
                // "Zakończono. Wysłano: 8, Pominięto: 1, Błędy: 2"; the marker count is appended
                // only when above zero.
                txtStatus.Text = (wynik.Anulowano ? "Anulowano. " : "Zakończono. ")
                    + $"Wysłano: {wynik.Sukcesy}, Pominięto: {wynik.Pominiete}, Błędy: {wynik.Bledy}"
                    + (wynik.BledyZnacznika > 0 ? $", bez znacznika w nexo: {wynik.BledyZnacznika}" : "");
                log.Loguj((wynik.Anulowano ? $"Wysyłka anulowana. Zdążyło wyjść {wynik.Sukcesy} monitów (Monit 1)."
                                           : $"Zakończono. Wysłano {wynik.Sukcesy} monitów (Monit 1).")
                    + $" Pominięto: {wynik.Pominiete}, Błędy: {wynik.Bledy}" +
                      (wynik.BledyZnacznika > 0 ? $", bez znacznika w nexo: {wynik.BledyZnacznika}" : "") + ".");
                log.Loguj("Wysłane pozycje znikną z listy — zostaną na niej tylko te, do których nic nie poszło (pominięte i błędne). Możesz je poprawić i dosłać.");
            }
            catch (Exception ex)
            {
                // Unexpected errors go only to the log; the status bar keeps the last progress
                // text.
                log.Loguj("Nieoczekiwany błąd wysyłki: " + ex.Message, ERPnexo.ERodzajInfo.Blad);
            }
            finally
            {
                // Runs on every path, including the early returns and a failure, so every row the
                // progress marked as sent leaves the list before the buttons come back.
                UsunWyslaneWiersze();
                UstawStanPracy(false);
                _anulowanie?.Dispose();
                _anulowanie = null;
                PracaModulow.Zwolnij(NAZWA_MODULU);
            }
        }

        private void btnAnuluj_Click(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation; the running handler finishes its current step, then its
            // finally block resets the buttons and overwrites this status text.
            _anulowanie?.Cancel();
            btnAnuluj.IsEnabled = false;
            txtStatus.Text = "Anulowanie — kończę bieżący etap...";
        }

        /// <summary>
        /// Called with true when an operation starts and with false in every finally; Anuluj is
        /// enabled exactly while work runs.
        /// </summary>
        private void UstawStanPracy(bool trwa)
        {
            btnWyslij.IsEnabled = !trwa;
            btnPobierz.IsEnabled = !trwa;
            btnAnuluj.IsEnabled = trwa;
            // The bar is reset on both calls, so each run starts at zero and the bar is hidden
            // again afterwards.
            pbPostep.Value = 0;
            pbPostep.IsIndeterminate = false;
            pbPostep.Visibility = trwa ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnZaznaczWszystko_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in ListaDokumentow) row.Zaznaczone = true;
        }

        private void BtnOdznaczWszystko_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in ListaDokumentow) row.Zaznaczone = false;
        }

        private void MenuZaznaczWybrane_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the rows highlighted in the grid, which can differ from the ticked ones;
            // ToList takes a snapshot first.
            foreach (var r in dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList()) r.Zaznaczone = true;
        }

        private void MenuOdznaczWybrane_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList()) r.Zaznaczone = false;
        }

        private void dgvDokumenty_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                var sel = dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList();
                if (sel.Any())
                {
                    // Space ticks every highlighted row unless all are already ticked, in which
                    // case it unticks them: with three rows highlighted and two ticked, all three
                    // become ticked.
                    bool val = !sel.All(x => x.Zaznaczone);
                    foreach (var r in sel) r.Zaznaczone = val;
                }
                // Handled even with nothing highlighted, so Space never reaches the grid's own
                // handling.
                e.Handled = true;
            }
        }

        private void tbTresc_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // An empty or blank body leaves the previous preview in place.
                if (wbEmailPreview != null && !string.IsNullOrWhiteSpace(tbTresc.Text))
                {
                    string html = tbTresc.Text;
                    // The charset and compatibility meta tags are added only to the preview
                    // string, never to tbTresc; they go right after each "<head>" or, without one,
                    // in front of the text.
                    if (!html.Contains("X-UA-Compatible"))
                    {
                        string metaTag = "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />\n<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />";
                        if (html.Contains("<head>"))
                            html = html.Replace("<head>", "<head>\n" + metaTag + "\n");
                        else
                            html = metaTag + "\n" + html;
                    }
                    // Any preview failure is swallowed so typing in the body is never interrupted.
                    wbEmailPreview.NavigateToString(html);
                }
            }
            catch { }
        }
    }
}
