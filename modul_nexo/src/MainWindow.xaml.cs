/*
 * Loads program settings and edits the connection and licence fields of the active profile. It
 * also starts or ends the nexo session and adapts the program to the nexo version of a company
 * database. PokazProfil copies the profile into the fields and ZapiszPola copies them back and
 * saves, so each action that changes the profile or session saves the fields first. Profile
 * switches, session restarts and adaptation are refused while TrwaPraca is true, and session start
 * holds the shared work lock itself. Licence state is refreshed asynchronously after loading,
 * after a profile switch and after a session start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ERPnexo;
using modul_nexo.Klasy;
using modul_nexo.Serwis;

namespace modul_nexo
{
    /// <summary>
    /// Okno główne: moduł URUCHOM (profil, połączenie z nexo, licencja, start sesji, dostosowanie do podmiotu)
    /// i zakładki modułów.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Name under which BtnUruchom_Click takes and releases the shared lock through
        /// PracaModulow.
        /// </summary>
        private const string NAZWA_MODULU = "URUCHOM";

        /// <summary>
        /// When true, Window_Loaded runs DostosujAsync before the first licence check.
        /// </summary>
        private readonly bool _czyDostosuj;
        private readonly DziennikOkna _dziennik;
        private readonly ILog _log;
        // Lista i zaznaczenie profilu ustawiane z kodu — to nie jest wybór użytkownika.
        private bool _wczytywanie;

        public MainWindow(bool czyDostosuj)
        {
            InitializeComponent();
            _czyDostosuj = czyDostosuj;
            // Entries written through _log reach the window list via DodajLog and this journal.
            _dziennik = new DziennikOkna(lbLog);
            // Log modułu URUCHOM: dzienny plik + lista w oknie.
            _log = new ZlozonyLog(new PlikLog(UstawieniaGlobalne.SciezkaLogow, "uruchom"), new AkcjaLog(DodajLog));

            // Settings must load before anything reads UIManager.Ustawienia; any failure ends the
            // process with exit code 1.
            try { UIManager.Wczytaj(); }
            catch (Exception ex)
            {
                // Z uszkodzonymi lub niedostępnymi ustawieniami program nie startuje — zapis nadpisałby profile.
                MessageBox.Show("Nie udało się wczytać ustawień programu:\n\n" + ex.Message + "\n\nProgram zostanie zamknięty.",
                    "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
            }
            // Moduły czytają wszystko z profilu aktywnego — bez żadnego profilu zakładamy domyślny.
            if (UIManager.Ustawienia.Profile.Count == 0) UIManager.Ustawienia.Profile.Add(new Profil());
            // The preceding Add guarantees that index 0 exists, so a missing active profile falls
            // back to the first one.
            UIManager.Ustawienia.Aktywny ??= UIManager.Ustawienia.Profile[0];

            PokazProfil();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _log.Loguj($"Aktywny profil: „{UIManager.Ustawienia.Aktywny.NazwaProfilu}”. Sesję nexo uruchamia przycisk „Zapisz i uruchom”.", ERodzajInfo.Naglowek);
            // Adaptation finishes before the licence check starts, so its log entries come first.
            if (_czyDostosuj) await DostosujAsync();
            await OdswiezLicencjeAsync(null);
        }

        private void DodajLog(string wiadomosc, ERodzajInfo rodzaj)
        {
            // Only error entries are flagged for the window list; header, warning and success
            // entries are added unflagged.
            _dziennik.Dodaj(wiadomosc, rodzaj == ERodzajInfo.Blad);
        }

        /// <summary>Któryś moduł (także URUCHOM przy starcie sesji) korzysta z sesji nexo.</summary>
        private bool TrwaPraca => widokPrzypomnien.TrwaPraca || widokMonit1.TrwaPraca || PracaModulow.KtoPracuje != null;

        private void OstrzezOPracy(string czego)
        {
            // czego opens the second sentence; for example, "Profil można zmienić" yields "…Profil
            // można zmienić po jej zakończeniu…".
            MessageBox.Show($"Trwa praca w module „{PracaModulow.KtoPracuje}”. {czego} po jej zakończeniu albo po przerwaniu jej przyciskiem „Anuluj”.",
                "Ostrzeżenie", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #region Profil

        private void PokazProfil()
        {
            Profil p = UIManager.Ustawienia.Aktywny;
            _wczytywanie = true;
            // Clearing ItemsSource first makes the combo rebuild from the list, so added profiles
            // appear.
            comboProfil.ItemsSource = null;
            comboProfil.ItemsSource = UIManager.Ustawienia.Profile;
            comboProfil.SelectedItem = p;
            _wczytywanie = false;

            tbSerwer.Text = p.SQL_Server;
            tbBaza.Text = p.SQL_Database;
            // The checkbox means SQL login with user and password, so it is the inverse of
            // SQL_Authentication, which selects the Windows account.
            cbUzytkownikSql.IsChecked = !p.SQL_Authentication;
            tbUzytkownikSql.Text = p.SQL_User;
            pbHasloSql.Password = p.SQL_Pass;
            tbOperator.Text = p.ERP_Operator;
            pbHasloOperatora.Password = p.ERP_OperatorPass;
            tbNip.Text = p.Licencja_NIP;
            tbKlucz.Text = p.Licencja_Klucz;
        }

        /// <summary>Pola modułu URUCHOM do profilu aktywnego i zapis ustawień.</summary>
        private void ZapiszPola()
        {
            Profil p = UIManager.Ustawienia.Aktywny;
            p.SQL_Server = tbSerwer.Text.Trim();
            p.SQL_Database = tbBaza.Text.Trim();
            // Comparing with != true maps an unchecked or indeterminate box to Windows
            // authentication.
            p.SQL_Authentication = cbUzytkownikSql.IsChecked != true;
            p.SQL_User = tbUzytkownikSql.Text.Trim();
            p.SQL_Pass = pbHasloSql.Password;
            p.ERP_Operator = tbOperator.Text.Trim();
            p.ERP_OperatorPass = pbHasloOperatora.Password;
            p.Licencja_NIP = tbNip.Text.Trim();
            p.Licencja_Klucz = tbKlucz.Text.Trim();
            // Throws when saving fails; every caller wraps it and shows or logs the message.
            UIManager.Zapisz();
        }

        private void ComboProfil_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores code-driven selection, items that are not profiles, and reselecting the
            // active profile.
            if (_wczytywanie || comboProfil.SelectedItem is not Profil profil || profil == UIManager.Ustawienia.Aktywny) return;
            if (TrwaPraca)
            {
                OstrzezOPracy("Profil można zmienić");
                // Modules in progress stay on the current profile, so the switch is refused and
                // the old selection is restored.
                PokazProfil();
                return;
            }

            try
            {
                // Wpisane pola należą do profilu, z którego wychodzimy.
                ZapiszPola();
                // Sesja i pobrane listy dokumentów należą do poprzedniego profilu.
                ZakonczSesje();
                txtStan.Text = "Sesja nexo nie jest uruchomiona.";
                widokPrzypomnien.WyczyscListe();
                widokMonit1.WyczyscListe();
                // If ZapiszPola throws, this line is never reached, and PokazProfil below
                // reselects the previous profile.
                UIManager.Ustawienia.Aktywny = profil;
                UIManager.Zapisz();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd zapisu ustawień: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            PokazProfil();
            _log.Loguj($"Aktywny profil: „{UIManager.Ustawienia.Aktywny.NazwaProfilu}”. Sesję nexo uruchamia przycisk „Zapisz i uruchom”.", ERodzajInfo.Naglowek);
            // The result is not awaited; OdswiezLicencjeAsync drops its result if the profile
            // changes again before it finishes.
            _ = OdswiezLicencjeAsync(null);
        }

        private void BtnDodajProfil_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new InputDialogWindow("Nazwa nowego profilu:", "") { Owner = this };
            if (dialog.ShowDialog() != true) return;
            string nazwa = (dialog.Answer ?? "").Trim();
            // An empty name is dropped without a message.
            if (nazwa == "") return;
            // Tryb wsadowy szuka profilu po nazwie bez względu na wielkość liter.
            if (UIManager.Ustawienia.Profile.Any(x => string.Equals(x.NazwaProfilu, nazwa, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Profil „" + nazwa + "” już istnieje.", "Ostrzeżenie", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Profil nowy = new Profil { NazwaProfilu = nazwa };
            UIManager.Ustawienia.Profile.Add(nowy);
            // The new profile stays in the list even if saving fails.
            try { UIManager.Zapisz(); }
            catch (Exception ex) { MessageBox.Show("Błąd zapisu ustawień: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error); }
            // Refresh makes the combo show the added item before it is selected.
            comboProfil.Items.Refresh();
            // Przełączenie jak wybór z listy (w trakcie pracy modułu profil zostaje tylko dodany).
            comboProfil.SelectedItem = nowy;
        }

        #endregion

        #region Sesja nexo i licencja

        /// <summary>
        /// Runs the version query on a worker thread so the window stays responsive; both callers
        /// treat null as an unreadable version.
        /// </summary>
        private static Task<string> WersjaPodmiotuAsync(Profil p) =>
            Task.Run(() => PolaczenieNexo.WersjaPodmiotu(PolaczenieNexo.PolaczenieSql(p.SQL_Server, p.SQL_Authentication, p.SQL_User, p.SQL_Pass), p.SQL_Database));

        /// <summary>Zapisuje pola i uruchamia sesję nexo tak jak tryb wsadowy: wersja podmiotu, sfera, NIP, licencja.</summary>
        private async void BtnUruchom_Click(object sender, RoutedEventArgs e)
        {
            // Nowa sesja zamyka bieżącą, więc nie w trakcie pracy innego modułu.
            if (!PracaModulow.SprobujZajac(NAZWA_MODULU))
            {
                OstrzezOPracy("Sesję można uruchomić ponownie");
                return;
            }
            // Both buttons stay disabled until finally re-enables them, so neither a second start
            // nor an adaptation can begin meanwhile.
            btnUruchom.IsEnabled = btnDostosuj.IsEnabled = false;
            // The previous session is closed before the attempt, so a failed start leaves no
            // earlier session marked as running.
            ZakonczSesje();
            txtStan.Text = "Uruchamianie sesji nexo…";
            try
            {
                ZapiszPola();
                Profil p = UIManager.Ustawienia.Aktywny;
                _log.Loguj($"Uruchamianie sfery nexo (serwer: {p.SQL_Server}, podmiot: {p.SQL_Database}, operator: {p.ERP_Operator}) — to może chwilę potrwać...", ERodzajInfo.Naglowek);

                // A null version only logs a warning and the start continues; a version below the
                // minimum throws into the catch below.
                string wersja = await WersjaPodmiotuAsync(p);
                if (wersja == null)
                    _log.Loguj($"Nie udało się odczytać wersji nexo podmiotu „{p.SQL_Database}”. Próbuję dalej; jeśli sfera nie wstanie, przyczyna będzie w kolejnym wpisie.", ERodzajInfo.Ostrzezenie);
                else if (PolaczenieNexo.WersjaPonizejMinimalnej(wersja))
                    throw new Exception($"Podmiot „{p.SQL_Database}” ma nexo w wersji {wersja}. " + PolaczenieNexo.PowodWersjaPonizejMinimalnej);

                // PolaczenieNexo.Uruchom takes its connection data from DanePolaczeniaZeStartu, so
                // these values must be set before that call.
                DanePolaczeniaZeStartu.Ustaw(p.SQL_Server, p.SQL_Database, p.ERP_Operator, p.ERP_OperatorPass,
                                             p.SQL_Authentication, p.SQL_User, p.SQL_Pass);
                NexoHelper nexo = await Task.Run(() => PolaczenieNexo.Uruchom());
                _log.Loguj("Sfera uruchomiona, operator „" + p.ERP_Operator + "” zalogowany.", ERodzajInfo.Sukces);

                string nipLicencji = (p.Licencja_NIP ?? "").Trim();
                string nipPodmiotu = "";
                // If reading fails, the NIP stays empty and the mismatch message shows it as not
                // read.
                try { nipPodmiotu = nexo.Podmioty.Podmiot_PodajNIP() ?? ""; } catch { /* brak dostępu do bieżącego podmiotu */ }
                // Bez NIP-u licencji (albo z "demo") program działa w trybie demo; podany NIP musi zgadzać się z podmiotem.
                bool demoBezNipu = nipLicencji == "" || nipLicencji.Equals("demo", StringComparison.OrdinalIgnoreCase);
                // A licence NIP of "" or "Demo" skips the check. Any other value must agree with
                // the company NIP according to UstawieniaGlobalne.NipZgodny, otherwise the start
                // is blocked.
                if (!demoBezNipu && !UstawieniaGlobalne.NipZgodny(nipLicencji, nipPodmiotu))
                {
                    // The sphere is already up at this point, so it is closed here; the catch only
                    // resets the status text.
                    ZakonczSesje();
                    throw new Exception("Niezgodność numerów NIP — uruchomienie zablokowane. Licencja przypisana jest do NIP: " + nipLicencji +
                        ", a wybrany podmiot nexo ma NIP: " + (nipPodmiotu == "" ? "(nie odczytano)" : nipPodmiotu) + ". Popraw profil tak, by podmiot zgadzał się z zakupioną licencją.");
                }

                // The licence refresh receives the live session, and NexoUruchomione is set only
                // after it completes.
                await OdswiezLicencjeAsync(nexo);
                // Only starts that pass the version, NIP and licence steps reach this flag.
                UstawieniaGlobalne.NexoUruchomione = true;
                txtStan.Text = $"Sesja nexo uruchomiona: podmiot „{p.SQL_Database}”" + (nipPodmiotu == "" ? "." : $", NIP {nipPodmiotu}.");
                _log.Loguj(txtStan.Text, ERodzajInfo.Sukces);

                // Sent on a worker thread once the session is marked as running, with both NIPs
                // and the database name.
                await Task.Run(() => LogSerwera.WyslijLogUruchomienia(nipLicencji, nipPodmiotu, p.SQL_Database));
            }
            catch (Exception ex)
            {
                txtStan.Text = "Sesja nexo nie jest uruchomiona.";
                _log.Loguj(OpisWyjatku.WJednejLinii(ex), ERodzajInfo.Blad);
                MessageBox.Show(ex.Message, "Błąd uruchamiania", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnUruchom.IsEnabled = btnDostosuj.IsEnabled = true;
                // finally restores the buttons and releases the lock on every path, including
                // version and NIP errors.
                PracaModulow.Zwolnij(NAZWA_MODULU);
            }
        }

        /// <summary>Stan licencji profilu aktywnego (licencja albo tryb demo z powodem) do pola i logu.</summary>
        private async Task OdswiezLicencjeAsync(NexoHelper nexo)
        {
            Profil p = UIManager.Ustawienia.Aktywny;
            txtLicencja.Text = "Sprawdzanie licencji…";
            txtLicencja.Foreground = Brushes.Gray;
            // nexo is null after window load and after a profile switch; after a session start it
            // is the helper just started.
            StatusLicencji status = await Task.Run(() => WysylkaSerwis.OdswiezStanLicencji(p, nexo));
            // Wynik dla profilu, który w międzyczasie przestał być aktywny, nie jest pokazywany.
            if (p != UIManager.Ustawienia.Aktywny) return;

            // Text and colour follow the global Demo flag; status only supplies the expiry and
            // source wording for the licensed case.
            bool demo = UstawieniaGlobalne.Demo;
            txtLicencja.Text = demo ? "Tryb demo: " + UstawieniaGlobalne.OpisPowoduDemo()
                                    : "Licencja aktywna: " + status.OpisTerminuIZrodla() + ".";
            txtLicencja.Foreground = demo ? Brushes.Firebrick : Brushes.DarkGreen;
            _log.Loguj(txtLicencja.Text, demo ? ERodzajInfo.Ostrzezenie : ERodzajInfo.Sukces);
        }

        /// <summary>
        /// Clears the running flag before ending the sphere, so modules stop seeing a session even
        /// if ending it throws.
        /// </summary>
        private static void ZakonczSesje()
        {
            UstawieniaGlobalne.NexoUruchomione = false;
            // With no helper there is nothing to end; errors from closing are swallowed.
            try { UstawieniaGlobalne.NexoHelper?.ZakonczSfere(); } catch { /* zamykanie nie może zatrzymać programu */ }
        }

        #endregion

        #region Dostosowanie do podmiotu

        /// <summary>Zapisuje pola i uruchamia program ponownie z „dostosuj &lt;id tego procesu&gt;” (nowy proces czeka na koniec tego).</summary>
        private void BtnDostosuj_Click(object sender, RoutedEventArgs e)
        {
            // Adaptation restarts the program, which would cut off a module that is still working.
            if (TrwaPraca)
            {
                OstrzezOPracy("Program można dostosować");
                return;
            }
            if (MessageBox.Show("Program zapisze dane połączenia, uruchomi się ponownie i zapisze dostosowanie do wersji nexo podmiotu „" +
                    tbBaza.Text.Trim() + "”. Kontynuować?", "Dostosuj do tego podmiotu", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                ZapiszPola();
                // Restarts the same executable with "dostosuj" followed by the id of this process.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath, "dostosuj " + Environment.ProcessId) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się uruchomić programu ponownie: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                // On failure the window stays open; only the saved fields have changed.
                return;
            }
            // Closing goes through Window_Closing, which ends the nexo session before the new
            // process proceeds.
            Close();
        }

        /// <summary>Start z „dostosuj”: zapis wersji nexo podmiotu jako tej, do której program jest dostosowany.</summary>
        private async Task DostosujAsync()
        {
            Profil p = UIManager.Ustawienia.Aktywny;
            _log.Loguj($"Dostosowanie programu do podmiotu „{p.SQL_Database}”...", ERodzajInfo.Naglowek);
            try
            {
                // Unlike session start, an unreadable version is an error here, because there
                // would be no version to save.
                string wersja = await WersjaPodmiotuAsync(p);
                if (wersja == null)
                    throw new Exception($"Nie udało się odczytać wersji nexo podmiotu „{p.SQL_Database}” (brak dostępu do bazy albo inna struktura bazy). Sprawdź dane połączenia.");
                if (PolaczenieNexo.WersjaPonizejMinimalnej(wersja))
                    throw new Exception($"Podmiot „{p.SQL_Database}” ma nexo w wersji {wersja}. " + PolaczenieNexo.PowodWersjaPonizejMinimalnej);

                // Both values are written and saved only after the version checks pass.
                UIManager.Ustawienia.Dostosowano = true;
                UIManager.Ustawienia.Dostosowano_DoWersji = wersja;
                UIManager.Zapisz();
                _log.Loguj($"Program dostosowany do wersji nexo {wersja} (podmiot „{p.SQL_Database}”).", ERodzajInfo.Sukces);
            }
            catch (Exception ex)
            {
                _log.Loguj("Nie udało się dostosować programu: " + OpisWyjatku.WJednejLinii(ex), ERodzajInfo.Blad);
                // The error is reported with the licence NIP of the profile on a worker thread,
                // before the message box appears.
                await Task.Run(() => LogSerwera.WyslijLogBleduDostosowania(p.Licencja_NIP, ex.Message));
                MessageBox.Show("Nie udało się dostosować programu do tego podmiotu:\n\n" + ex.Message, "Dostosuj do tego podmiotu",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Modules are asked to cancel only after the user confirms; No is the default, and any
            // answer other than Yes keeps the window open.
            if (TrwaPraca)
            {
                if (MessageBox.Show($"Trwa praca w module „{PracaModulow.KtoPracuje}”. Przerwać ją i zamknąć program?", "Zamykanie programu",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                widokPrzypomnien.AnulujPrace();
                widokMonit1.AnulujPrace();
            }
            // Runs on every close that goes ahead, including the close before an adaptation
            // restart.
            ZakonczSesje();
        }
    }
}
