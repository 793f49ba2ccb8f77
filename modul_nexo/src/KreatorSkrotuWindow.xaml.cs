/*
 * Runs a wizard window that turns a chosen profile and action into a command line for this
 * program, then saves it as a .lnk shortcut or .bat file, copies it, or registers a daily Windows
 * Task Scheduler task through late-bound COM. Changes of profile or action go through
 * UpdateCommand, which rebuilds the command, the suggested file and task names, and the note about
 * an existing task. The task list at the bottom is read from the Scheduler's root folder into
 * _zadania, which ZnajdzZadanie searches to warn about duplicates. Run-now and delete act on the
 * selected row and then reload the list. All creating buttons are gated on _maAllInclusive, which
 * is refreshed on load and whenever the profile changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace modul_nexo
{
    public partial class KreatorSkrotuWindow : Window
    {
        /// <summary>
        /// Profiles bound to comboProfil. It is assigned once in the constructor and is never null
        /// afterwards: it becomes an empty list when the caller passes null.
        /// </summary>
        private readonly List<Profil> _profile;
        /// <summary>
        /// Set as the last step of the constructor. Selection, checkbox and text handlers return
        /// early while it is false, so the constructor's own initial selections and default account
        /// text do not trigger regeneration or hide the account status.
        /// </summary>
        private bool _oknoZainicjowane;
        /// <summary>
        /// Result of the most recent licence check. Besides gating the buttons, it is used to
        /// restore btnUtworzZadanie after the account lookup, so that button cannot end up enabled
        /// without a valid licence.
        /// </summary>
        private bool _maAllInclusive;
        /// <summary>
        /// Scheduler tasks recognised as this program's, sorted by profile and then by action
        /// label. OdswiezListeZadan replaces it as a whole, and ZnajdzZadanie searches it for the
        /// selected profile and action.
        /// </summary>
        private List<ZadanieKreatora> _zadania = new List<ZadanieKreatora>();

        /// <summary>
        /// Written as RegistrationInfo.Author on every task this window creates. OpiszZadanie
        /// compares it case-insensitively, so such tasks are recognised no matter what path their
        /// action points to.
        /// </summary>
        private const string AUTOR_ZADANIA = "ZENRILOR — Monitor płatności";
        /// <summary>
        /// Numeric values of Task Scheduler COM enumerations, written out as constants because the
        /// dynamic late-bound calls have no typed enums to refer to.
        /// </summary>
        private const int TASK_TRIGGER_DAILY = 2;
        private const int TASK_ACTION_EXEC = 0;
        private const int TASK_CREATE_OR_UPDATE = 6;
        private const int TASK_LOGON_PASSWORD = 1;
        private const int TASK_LOGON_INTERACTIVE = 3;
        private const int TASK_RUNLEVEL_LUA = 0;
        /// <summary>
        /// Compared with Exception.HResult in btnUruchomTeraz_Click so that a disabled task gets
        /// its own explanation instead of the generic error.
        /// </summary>
        private const int HR_ZADANIE_WYLACZONE = unchecked((int)0x80041326); // SCHED_E_TASK_DISABLED

        /// <summary>
        /// Characters refused in a task name. The same array is used to replace them with '-' in
        /// the suggested name and to reject a typed name before registration.
        /// </summary>
        private static readonly char[] ZNAKI_ZABRONIONE_W_NAZWIE = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// The profile, action and time combos are filled and selected before _oknoZainicjowane is
        /// set. Only after that does UpdateCommand build the first command from those selections.
        /// </summary>
        public KreatorSkrotuWindow(List<Profil> profile)
        {
            InitializeComponent();

            _profile = profile ?? new List<Profil>();
            comboProfil.ItemsSource = _profile;
            // With no profiles nothing is selected, and UpdateCommand then shows the prompt text
            // instead of a command.
            if (_profile.Count > 0)
                comboProfil.SelectedIndex = 0;

            comboAkcja.SelectedIndex = 0; // Przypomnienia

            // Items are two-digit strings, "00" to "23" and "00" to "59", which PobierzGodzine
            // parses back to integers. Index and value therefore coincide, e.g. SelectedIndex 8 is
            // "08".
            for (int h = 0; h <= 23; h++)
                comboGodzina.Items.Add(h.ToString("00"));
            for (int m = 0; m <= 59; m++)
                comboMinuta.Items.Add(m.ToString("00"));
            comboGodzina.SelectedIndex = 8; // 08:00
            comboMinuta.SelectedIndex = 0;

            // konto, na którym działa program — zwykle właściwe pole uzupełnia się samo
            txtKontoWindows.Text = Environment.UserDomainName + "\\" + Environment.UserName;

            _oknoZainicjowane = true;
            UpdateCommand();
        }

        /// <summary>
        /// The task list is read synchronously first. The licence check is then awaited, so
        /// _maAllInclusive stays false on first load until that check finishes.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            OdswiezListeZadan();
            await OdswiezBramkeAllInclusiveAsync();
        }

        /// <summary>
        /// Bramka: bez ważnej licencji All Inclusive uruchamianie z Harmonogramu Windows nie działa,
        /// więc przyciski kreatora są wyłączone, a panel pokazuje przyczynę. Gdy licencji nie udało się
        /// sprawdzić, przyciski również pozostają wyłączone.
        /// </summary>
        private async Task OdswiezBramkeAllInclusiveAsync()
        {
            // The licence is looked up by the selected profile's trimmed Licencja_NIP. With no
            // profile or no value, an empty string is passed.
            string nip = (comboProfil.SelectedItem as Profil)?.Licencja_NIP?.Trim() ?? "";
            StatusLicencji status = null;
            try
            {
                // Runs on a thread-pool thread so the window stays responsive while the check
                // waits for an answer.
                status = await Task.Run(() => UstawieniaGlobalne.SprawdzAllIn(nip, 1, 3000, false));
            }
            catch
            {
                // Any exception is handled like a missing status: OpisBrakuAllInclusive reports it
                // as a failed check, and the buttons stay disabled.
                status = null;
            }

            // A status that exists but is not Wazna disables the features in the same way as a
            // failed check.
            _maAllInclusive = status != null && status.Wazna;

            btnUtworzSkrot.IsEnabled = _maAllInclusive;
            btnUtworzBat.IsEnabled = _maAllInclusive;
            btnKopiuj.IsEnabled = _maAllInclusive;
            btnUtworzZadanie.IsEnabled = _maAllInclusive;
            // The explanation panel is visible exactly when the four gated buttons are disabled.
            panelAllInclusive.Visibility = _maAllInclusive ? Visibility.Collapsed : Visibility.Visible;

            if (!_maAllInclusive)
                txtAllInclusivePowod.Text = OpisBrakuAllInclusive(status);
        }

        /// <summary>
        /// Picks the first reason that applies, in this order: fetch failure or null, blocked,
        /// expired, otherwise no licence. For example, a status with both Zablokowana and Wygasla
        /// set is reported as blocked.
        /// </summary>
        private static string OpisBrakuAllInclusive(StatusLicencji status)
        {
            // The null-conditional access is needed because this branch is also taken when status
            // is null. The branches below run only with a non-null status.
            if (status == null || status.BladPobrania)
                return "Nie udało się sprawdzić licencji All Inclusive (brak połączenia, firewall/proxy " +
                       "lub serwer licencji chwilowo niedostępny). Jeśli posiadasz aktywny pakiet, sprawdź status " +
                       "licencji w module URUCHOM i otwórz kreator ponownie." +
                       (string.IsNullOrEmpty(status?.BladPobraniaOpis) ? "" : " Szczegóły: " + status.BladPobraniaOpis);

            if (status.Zablokowana)
                return "Licencja All Inclusive dla wybranego profilu jest zablokowana" +
                       (string.IsNullOrEmpty(status.Powod) ? "." : " — " + status.Powod + ".");

            // When WaznaDo is present, its date is added as yyyy-MM-dd in parentheses; without it
            // the sentence simply ends with a period.
            if (status.Wygasla)
                return "Licencja All Inclusive dla wybranego profilu wygasła" +
                       (status.WaznaDo.HasValue ? " (ważna do " + status.WaznaDo.Value.ToString("yyyy-MM-dd") + ")." : ".");

            return "Wybrany profil nie ma licencji All Inclusive. Uruchamianie z Harmonogramu Windows " +
                   "(a więc i ten kreator) wymaga tego pakietu. Wysyłka z okna programu działa bez niego.";
        }

        private void LinkAllInclusive_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute = true makes the shell open the link with its default handler
            // instead of treating the value as an executable to start.
            try { Process.Start(new ProcessStartInfo { FileName = UstawieniaGlobalne.LinkAllInclusive, UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Nie udało się otworzyć strony: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Every control wired to this handler regenerates the command. Only comboProfil also
        /// re-runs the licence check, because the checked value comes from the selected profile's
        /// Licencja_NIP.
        /// </summary>
        private async void Kontrolka_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_oknoZainicjowane)
                return;
            UpdateCommand();
            if (sender == comboProfil)
                await OdswiezBramkeAllInclusiveAsync();
        }

        /// <summary>
        /// The action code is the Tag of the selected ComboBoxItem. With no selection or no Tag, it
        /// falls back to the reminders action constant.
        /// </summary>
        private string WybranaAkcja()
        {
            var item = comboAkcja.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() ?? Serwis.TrybWsadowy.AKCJA_PRZYPOMNIENIA;
        }

        /// <summary>
        /// Recomputes everything derived from the profile and action: the full command, the
        /// name-character warning, the base file name, the suggested task name and the
        /// existing-task notice. Names the user typed into those fields are overwritten on each
        /// call.
        /// </summary>
        private void UpdateCommand()
        {
            if (!_oknoZainicjowane)
                return;

            var profil = comboProfil.SelectedItem as Profil;
            if (profil == null)
            {
                txtPolecenie.Text = "Wybierz profil oraz akcję, aby wygenerować polecenie.";
                return;
            }

            string akcja = WybranaAkcja();
            // The executable path and the profile name are both wrapped in double quotes so values
            // containing spaces stay single arguments. The text is reused verbatim for the
            // clipboard and the .bat file.
            txtPolecenie.Text = $"\"{SciezkaExe()}\" -profil \"{profil.NazwaProfilu}\" -akcja \"{akcja}\"";
            OstrzezOZnakachWNazwieProfilu(profil.NazwaProfilu);

            // The base name joins the profile name (passed through TrybWsadowy.BezpiecznaNazwa
            // with 40) and the raw action code. BezpiecznaNazwaPliku still filters invalid
            // characters when the file is saved.
            txtNazwaPliku.Text = "MonitorPlatnosci_" + Serwis.TrybWsadowy.BezpiecznaNazwa(profil.NazwaProfilu, 40) + "_" + akcja;
            // Forbidden characters in the profile name become '-'. For example, profile "A/B"
            // gives "Monitor platnosci - A-B - " followed by the action label.
            txtNazwaZadania.Text = NazwaZadaniaBezZabronionychZnakow("Monitor platnosci - " + profil.NazwaProfilu + " - " + OpisAkcji());
            PokazCzyZadanieIstnieje();
        }

        /// <summary>
        /// Environment.ProcessPath can be null; the empty string returned instead is rejected in
        /// btnUtworzSkrot_Click and makes TenSamPlikExe return false.
        /// </summary>
        private static string SciezkaExe()
        {
            return Environment.ProcessPath ?? "";
        }

        /// <summary>
        /// Ostrzeżenie o znakach w nazwie profilu, które psują polecenie: cudzysłów rozbija parę cudzysłowów,
        /// procent plik .bat traktuje jak zmienną, a ukośnik odwrotny na końcu łamie cudzysłów zamykający.
        /// </summary>
        private void OstrzezOZnakachWNazwieProfilu(string nazwaProfilu)
        {
            // All problems found are collected so the warning names every one of them, joined with
            // " oraz ".
            var problemy = new List<string>();
            if ((nazwaProfilu ?? "").Contains('"'))
                problemy.Add("cudzysłów (\")");
            if ((nazwaProfilu ?? "").Contains('%'))
                problemy.Add("znak procenta (%) — w pliku .bat zostanie potraktowany jak zmienna");
            if ((nazwaProfilu ?? "").TrimEnd().EndsWith("\\"))
                problemy.Add("ukośnik odwrotny (\\) na końcu — rozbija cudzysłów w poleceniu");

            if (problemy.Count == 0)
            {
                txtOstrzezenieNazwa.Visibility = Visibility.Collapsed;
                return;
            }

            txtOstrzezenieNazwa.Visibility = Visibility.Visible;
            txtOstrzezenieNazwa.Text = "Uwaga: nazwa profilu zawiera " + string.Join(" oraz ", problemy) +
                                       ". Uruchomienie może się nie powieść — rozważ zmianę nazwy profilu " +
                                       "(moduł URUCHOM → Profil).";
        }

        /// <summary>
        /// Ostrzega, gdy profil nie wyśle raportu z uruchomienia w tle; false, gdy użytkownik zrezygnuje.
        /// </summary>
        private bool PotwierdzBrakRaportu()
        {
            // With no profile selected there is nothing to warn about, so the caller continues.
            var profil = comboProfil.SelectedItem as Profil;
            if (profil == null)
                return true;

            bool adresPusty = string.IsNullOrWhiteSpace(profil.Logi_AdresAdmina);
            // Only an enabled report together with a non-blank admin address passes silently.
            // Every other combination shows the warning.
            if (profil.Logi_WysylajRaport && !adresPusty)
                return true;

            // The two cases that reach this point are distinguished only by the report flag: flag
            // off, or flag on with a blank address.
            string przyczyna = !profil.Logi_WysylajRaport
                ? "w profilu wyłączono wysyłkę raportu z uruchomień w tle"
                : "w profilu włączono raport, ale nie podano adresu administratora";

            // No is the default button, so pressing Enter cancels; only an explicit Yes lets the
            // caller continue.
            return MessageBox.Show(
                    "Uwaga: " + przyczyna + " (moduł USTAWIENIA → zakładka „Praca w tle” → " +
                    "„Raport z uruchomienia”).\n\n" +
                    "Uruchomienie z Harmonogramu działa bez okna, więc jeśli monity nie pójdą — " +
                    "bo wygasła licencja, serwer SQL nie odpowiada albo zmieniono hasło operatora nexo — " +
                    "nikt nie dostanie o tym wiadomości. Zostanie tylko kod wyjścia w Harmonogramie " +
                    "i plik logu na dysku.\n\n" +
                    "Zalecane: włącz raport i podaj adres administratora przed utworzeniem zadania.\n\n" +
                    "Kontynuować mimo to?",
                    "Brak powiadomień o błędach",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private void btnKopiuj_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the command exactly as displayed, quotes included. With no profile
                // selected, this is the prompt text.
                Clipboard.SetText(txtPolecenie.Text);
                MessageBox.Show("Polecenie skopiowano do schowka.", "Skopiowano", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd schowka: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Splitting on the invalid file-name characters and joining with "_" replaces each such
        /// character, so "a:b" becomes "a_b". A blank field falls back to "MonitorPlatnosci".
        /// </summary>
        private string BezpiecznaNazwaPliku()
        {
            string baza = string.IsNullOrWhiteSpace(txtNazwaPliku.Text) ? "MonitorPlatnosci" : txtNazwaPliku.Text;
            return string.Join("_", baza.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Order of steps: the report warning, then the executable path, then the save dialog, then
        /// the shortcut built through the WScript.Shell COM object. Any exception along the way
        /// ends in one error box.
        /// </summary>
        private void btnUtworzSkrot_Click(object sender, RoutedEventArgs e)
        {
            if (!PotwierdzBrakRaportu())
                return;

            try
            {
                string exePath = SciezkaExe();
                if (string.IsNullOrEmpty(exePath))
                {
                    MessageBox.Show("Nie udało się ustalić ścieżki programu.", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Skrót (*.lnk)|*.lnk",
                    FileName = BezpiecznaNazwaPliku() + ".lnk",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                // ShowDialog returns bool?; a null or false result means the dialog was cancelled,
                // and nothing is created.
                if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                    return;

                string filePath = saveFileDialog.FileName;

                // WScript.Shell is resolved by ProgID at run time. A null type means the COM class
                // is not registered on this machine.
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    MessageBox.Show("Nie można utworzyć skrótu: brak dostępu do WScript.Shell w systemie.", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                dynamic shell = Activator.CreateInstance(shellType)!;
                // CreateShortcut with a .lnk path returns a shortcut object in memory; the file is
                // written only by Save below.
                dynamic shortcut = shell.CreateShortcut(filePath);

                var profil = comboProfil.SelectedItem as Profil;
                shortcut.Description = "Monitor płatności — " + OpisAkcji() + " dla profilu: " + (profil?.NazwaProfilu ?? "(brak)");
                shortcut.TargetPath = exePath;
                // The ",0" suffix selects the first icon resource inside the executable.
                shortcut.IconLocation = exePath + ",0";
                // A shortcut stores target and arguments separately, so only the switches go into
                // Arguments; TargetPath already holds the executable.
                shortcut.Arguments = ArgumentyBezSciezki(exePath);
                shortcut.Save();

                MessageBox.Show("Skrót został pomyślnie utworzony.\n\nZapisano w: " + filePath,
                                "Utworzono skrót", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się utworzyć skrótu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Wraps the current command text in a small batch script that hands the program's exit
        /// code back to whatever started the batch, for example the Scheduler.
        /// </summary>
        private void btnUtworzBat_Click(object sender, RoutedEventArgs e)
        {
            if (!PotwierdzBrakRaportu())
                return;

            try
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Plik wsadowy (*.bat)|*.bat",
                    FileName = BezpiecznaNazwaPliku() + ".bat",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                if (!saveFileDialog.ShowDialog().GetValueOrDefault())
                    return;

                string filePath = saveFileDialog.FileName;

                // chcp 65001 i UTF-8 bez BOM: cmd.exe nie rozpoznaje BOM w pierwszej linii,
                // a nazwa profilu w poleceniu może zawierać polskie znaki.
                var sb = new StringBuilder();
                // @echo off hides the command echo, so the console shows only the messages below
                // and the program's own output.
                sb.AppendLine("@echo off");
                sb.AppendLine("chcp 65001 >nul");
                // AkcjaBezPolskichZnakow keeps this console message to plain ASCII labels.
                sb.AppendLine("echo Uruchamiam wysylke: " + AkcjaBezPolskichZnakow() + "...");
                // The command is inserted exactly as shown in txtPolecenie. A percent sign in the
                // profile name is therefore read by cmd as a variable, which is why UpdateCommand
                // warns about it.
                sb.AppendLine(txtPolecenie.Text);
                // ERRORLEVEL is saved right after the program runs, so exit /b returns the
                // program's code rather than that of a later command.
                sb.AppendLine("set KOD=%ERRORLEVEL%");
                sb.AppendLine("echo.");
                sb.AppendLine("echo Operacja zakonczona (kod wyjscia: %KOD%).");
                sb.AppendLine("exit /b %KOD%");

                // The false argument to UTF8Encoding is what leaves out the byte order mark
                // mentioned above.
                File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));

                MessageBox.Show("Plik wsadowy .bat został pomyślnie utworzony.\n\nZapisano w: " + filePath +
                                "\n\nTen plik jest zalecany do użycia w Harmonogramie Zadań Windows — " +
                                "poprawnie przekazuje argumenty. Pamiętaj o ustawieniach zadania opisanych na dole kreatora.",
                                "Utworzono plik wsadowy", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się utworzyć pliku .bat: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Argumenty polecenia bez ścieżki programu — dla skrótu i dla akcji zadania Harmonogramu.
        /// </summary>
        private string ArgumentyBezSciezki(string exePath)
        {
            // Shared by the shortcut and the scheduled task. It repeats the switch part of
            // txtPolecenie, but with an empty name when no profile is selected.
            var profil = comboProfil.SelectedItem as Profil;
            return $"-profil \"{profil?.NazwaProfilu ?? ""}\" -akcja \"{WybranaAkcja()}\"";
        }

        private string OpisAkcji()
        {
            return OpisAkcji(WybranaAkcja());
        }

        /// <summary>
        /// Maps an action code to its display label. Unknown or empty codes, e.g. from a task whose
        /// arguments lack -akcja, show "(nie rozpoznano)".
        /// </summary>
        private static string OpisAkcji(string akcja)
        {
            switch (akcja)
            {
                case Serwis.TrybWsadowy.AKCJA_MONIT1:
                    return "Monit 1";
                case Serwis.TrybWsadowy.AKCJA_MONIT2:
                    return "Monit 2";
                case Serwis.TrybWsadowy.AKCJA_PRZYPOMNIENIA:
                    return "Przypomnienia";
                default:
                    return "(nie rozpoznano)";
            }
        }

        /// <summary>
        /// Unlike OpisAkcji, any code other than the two reminder-letter actions falls into the
        /// reminders label rather than a marker.
        /// </summary>
        private string AkcjaBezPolskichZnakow()
        {
            switch (WybranaAkcja())
            {
                case Serwis.TrybWsadowy.AKCJA_MONIT1:
                    return "Monit 1";
                case Serwis.TrybWsadowy.AKCJA_MONIT2:
                    return "Monit 2";
                default:
                    return "Przypomnienia";
            }
        }

        /// <summary>
        /// Enables the password box only for the run-whether-logged-on mode, which is the only mode
        /// that passes a password to RegisterTaskDefinition.
        /// </summary>
        private void cbNiezaleznieOdZalogowania_Changed(object sender, RoutedEventArgs e)
        {
            if (!_oknoZainicjowane)
                return;
            bool niezaleznie = cbNiezaleznieOdZalogowania.IsChecked == true;
            passKontoWindows.IsEnabled = niezaleznie;
            txtInfoSesja.Text = niezaleznie
                ? "Zadanie zadziała bez zalogowanego użytkownika, ale powiadomienia Windows nie będą widoczne " +
                  "(proces działa w sesji 0). Log na dysku i kod wyjścia działają zawsze."
                : "Zadanie uruchomi się TYLKO wtedy, gdy to konto jest zalogowane — na serwerze bez zalogowanego " +
                  "użytkownika monity nie pójdą. Za to powiadomienia Windows będą widoczne.";
        }

        /// <summary>
        /// Checks run in a fixed order: profile, time, task name, account text, password, account
        /// lookup, duplicate task, different account and missing report. A No at any question ends
        /// the method without touching the Scheduler.
        /// </summary>
        private async void btnUtworzZadanie_Click(object sender, RoutedEventArgs e)
        {
            var profil = comboProfil.SelectedItem as Profil;
            if (profil == null)
            {
                MessageBox.Show("Wybierz profil.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // This can fail only when a combo has no selection, since every item is a parsable
            // two-digit string.
            if (!PobierzGodzine(out int godz, out int min))
            {
                MessageBox.Show("Wybierz godzinę i minutę uruchomienia.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The typed name is trimmed before validation, and the trimmed form is the name that
            // gets registered.
            string nazwaZadania = (txtNazwaZadania.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nazwaZadania))
            {
                MessageBox.Show("Podaj nazwę zadania.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Harmonogram nie zaakceptuje zadania z ukośnikiem, dwukropkiem itp. w nazwie
            if (nazwaZadania.IndexOfAny(ZNAKI_ZABRONIONE_W_NAZWIE) >= 0)
            {
                MessageBox.Show("Nazwa zadania nie może zawierać znaków:  \\  /  :  *  ?  \"  <  >  |" +
                                "\n\nPopraw nazwę (najczęściej biorą się z nazwy profilu, np. „Firma A/B”).",
                                "Niedozwolone znaki w nazwie", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Names longer than 200 characters are refused here, before any COM call.
            if (nazwaZadania.Length > 200)
            {
                MessageBox.Show("Nazwa zadania jest za długa (maksymalnie 200 znaków). Skróć ją.",
                                "Za długa nazwa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The account text is only trimmed. SprawdzKonto expands a ".\" prefix for its own
            // lookup, but RegisterTaskDefinition receives the text as typed.
            string konto = (txtKontoWindows.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(konto))
            {
                MessageBox.Show("Podaj konto Windows, na którym ma działać zadanie.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool niezaleznie = cbNiezaleznieOdZalogowania.IsChecked == true;
            // The password is read only in the run-whether-logged-on mode; otherwise null keeps it
            // out of the registration.
            string? haslo = niezaleznie ? passKontoWindows.Password : null;
            if (niezaleznie && string.IsNullOrEmpty(haslo))
            {
                MessageBox.Show("Aby zadanie działało bez zalogowanego użytkownika, Windows wymaga hasła tego konta.\n\n" +
                                "Hasło trafi prosto do Harmonogramu — program go nie zapisuje.",
                                "Potrzebne hasło", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // sprawdzenie konta przed rejestracją: zła nazwa wyszłaby dopiero w RegisterTaskDefinition,
            // z mało czytelnym komunikatem
            btnUtworzZadanie.IsEnabled = false;
            SprawdzenieKonta sprawdzenie;
            try
            {
                sprawdzenie = await SprawdzKontoAsync(konto);
            }
            finally
            {
                // Restoring from _maAllInclusive rather than true keeps the button off if the
                // licence check has failed in the meantime.
                btnUtworzZadanie.IsEnabled = _maAllInclusive;
            }
            PokazStatusKonta(sprawdzenie);
            // Only a found account passes without a question. Not found and not checked both ask
            // first, with No as the default.
            if (sprawdzenie.Wynik != WynikKonta.Znalezione &&
                MessageBox.Show(sprawdzenie.Opis + "\n\nUtworzyć zadanie mimo to? " +
                                "Jeśli konto jest błędne, Harmonogram odrzuci zadanie.",
                                "Wątpliwe konto Windows", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                                MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // ta sama akcja dla tego profilu — bez cichego nadpisywania ani duplikatu
            if (!OstrzezOIstniejacymZadaniu(profil, nazwaZadania))
                return;

            // hasła w profilu są szyfrowane na konto Windows, które je zapisało — inne konto ich nie odczyta
            if (!sprawdzenie.ToBiezace && !KontoZgodneZBiezacym(konto))
            {
                // Reached only when the lookup did not mark the account as current and the text is
                // none of the current user's three spellings. For example, a not-checked lookup
                // for the exact current DOMAIN\login text skips this question.
                if (MessageBox.Show("Profil skonfigurowano na koncie „" + Environment.UserDomainName + "\\" + Environment.UserName +
                                    "”, a zadanie ma działać na „" + konto + "”.\n\n" +
                                    "Hasła w profilu (SQL, operator nexo, SMTP) są szyfrowane na konto Windows, które je zapisało — z " +
                                    "innego konta program ich nie odczyta i wysyłka zakończy się błędem.\n\nUtworzyć zadanie mimo to?",
                                    "Inne konto niż bieżące", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            // The report warning comes last, so it appears only when everything else is ready for
            // registration.
            if (!PotwierdzBrakRaportu())
                return;

            try
            {
                UtworzZadanie(nazwaZadania, profil, godz, min, konto, haslo, niezaleznie);
                // The password box is cleared only after a successful registration. On failure it
                // keeps its value so the user can retry.
                passKontoWindows.Clear();
                // Reloading puts the new task in the list and, through PokazCzyZadanieIstnieje,
                // updates the existing-task notice.
                OdswiezListeZadan();
                MessageBox.Show("Zadanie „" + nazwaZadania + "” zostało utworzone w Harmonogramie Zadań Windows." +
                                "\n\nUruchamianie: codziennie o " + godz.ToString("00") + ":" + min.ToString("00") +
                                "\nKonto: " + konto + "\nAkcja: " + OpisAkcji() + " dla profilu „" + profil.NazwaProfilu + "”" +
                                "\n\nWidać je na liście na dole okna. Pierwsze uruchomienie warto wywołać ręcznie " +
                                "w Harmonogramie Zadań (przycisk „Uruchom”), żeby potwierdzić, że wszystko działa.",
                                "Zadanie utworzone", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException)
            {
                // UnauthorizedAccessException is caught before the general handler so missing
                // rights get their own advice.
                MessageBox.Show("Brak uprawnień do utworzenia zadania w Harmonogramie. Uruchom program jako " +
                                "administrator albo poproś administratora o założenie zadania na podstawie pliku .bat " +
                                "z tego kreatora.",
                                "Brak uprawnień", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się utworzyć zadania: " + ex.Message +
                                "\n\nNajczęstsza przyczyna to nieprawidłowe hasło konta Windows albo konto bez prawa " +
                                "„Logowanie w trybie wsadowym”. Alternatywa: zapisz plik .bat i dodaj zadanie ręcznie.",
                                "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Zadanie przez COM "Schedule.Service" z późnym wiązaniem — bez zależności od bibliotek Interop Harmonogramu.
        /// </summary>
        private void UtworzZadanie(string nazwaZadania, Profil profil, int godz, int min, string konto, string? haslo, bool niezaleznieOdZalogowania)
        {
            // Builds the definition step by step (registration info, principal, settings, one
            // daily trigger, one exec action) and registers it in the root folder. Because
            // registration uses create-or-update, an existing task with the same name is replaced.
            Type? schedType = Type.GetTypeFromProgID("Schedule.Service");
            if (schedType == null)
                throw new InvalidOperationException("Brak dostępu do usługi Harmonogramu Zadań (Schedule.Service) w tym systemie.");

            dynamic svc = Activator.CreateInstance(schedType)!;
            // Connect with no arguments targets the local machine as the current user.
            svc.Connect();
            dynamic folder = svc.GetFolder("\\");

            // NewTask takes a reserved flags argument, which must be 0.
            dynamic definicja = svc.NewTask(0);
            definicja.RegistrationInfo.Description =
                "Monitor płatności (ZENRILOR) — " + OpisAkcji() + " dla profilu „" + profil.NazwaProfilu +
                "”. Zadanie utworzone przez kreator w programie.";
            // Author → kolumna „Autor” w Harmonogramie; po nim lista rozpoznaje zadania tego programu
            definicja.RegistrationInfo.Author = AUTOR_ZADANIA;
            definicja.Principal.RunLevel = TASK_RUNLEVEL_LUA; // bez podwyższenia

            dynamic ustawienia = definicja.Settings;
            ustawienia.Enabled = true;
            // MultipleInstances below matters together with this setting, because a late start can
            // overlap the next scheduled one.
            ustawienia.StartWhenAvailable = true;             // dobij uruchomienie po restarcie (pominięta pora)
            ustawienia.DisallowStartIfOnBatteries = false;    // laptop na baterii też ma wysłać
            ustawienia.StopIfGoingOnBatteries = false;
            ustawienia.ExecutionTimeLimit = "PT4H";           // limit czasu jednego uruchomienia
            ustawienia.MultipleInstances = 2;                 // IgnoreNew: nie odpalaj równolegle drugiej wysyłki

            dynamic wyzwalacze = definicja.Triggers;
            dynamic trigger = wyzwalacze.Create(TASK_TRIGGER_DAILY);
            // The trigger starts today at the chosen hour and minute. For example, hour 8 and
            // minute 5 give today's date followed by T08:05:00, with no offset, so the value is
            // written as local clock time.
            var start = DateTime.Today.AddHours(godz).AddMinutes(min);
            trigger.StartBoundary = start.ToString("yyyy-MM-ddTHH:mm:ss");
            // DaysInterval 1 repeats the trigger every day from StartBoundary onwards.
            trigger.DaysInterval = 1;
            trigger.Enabled = true;

            dynamic akcje = definicja.Actions;
            // An exec action starts the program directly, with no cmd.exe in between, so the
            // arguments are not subject to batch variable expansion.
            dynamic akcja = akcje.Create(TASK_ACTION_EXEC);
            string exePath = SciezkaExe();
            akcja.Path = exePath;
            akcja.Arguments = ArgumentyBezSciezki(exePath);
            // The task starts in the executable's folder rather than in the Scheduler's default
            // directory.
            akcja.WorkingDirectory = Path.GetDirectoryName(exePath) ?? "";

            // The mode decides both the password and the logon type. Password logon runs the task
            // without a logged-on user; interactive logon passes a null password and runs only
            // inside that user's session. The final null is the security descriptor argument.
            folder.RegisterTaskDefinition(
                nazwaZadania,
                definicja,
                TASK_CREATE_OR_UPDATE,
                konto,
                niezaleznieOdZalogowania ? haslo : null,
                niezaleznieOdZalogowania ? TASK_LOGON_PASSWORD : TASK_LOGON_INTERACTIVE,
                null);
        }

        /// <summary>
        /// min must be assigned before the return, because &amp;&amp; may skip the second TryParse
        /// and out parameters need a value on every path.
        /// </summary>
        private bool PobierzGodzine(out int godz, out int min)
        {
            godz = 0;
            min = 0;
            return int.TryParse(comboGodzina.SelectedItem as string, out godz) &&
                   int.TryParse(comboMinuta.SelectedItem as string, out min);
        }

        /// <summary>
        /// Zastępuje znaki niedozwolone w nazwie zadania znakiem '-' (podpowiedź nazwy w kreatorze).
        /// </summary>
        private static string NazwaZadaniaBezZabronionychZnakow(string nazwa)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(nazwa))
                return nazwa;

            var sb = new StringBuilder(nazwa.Length);
            foreach (char c in nazwa)
                sb.Append(Array.IndexOf(ZNAKI_ZABRONIONE_W_NAZWIE, c) >= 0 ? '-' : c);
            // Trimming after the replacement drops leading or trailing spaces, e.g. from a profile
            // name that ends in a space.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Porównanie wpisanej nazwy konta z bieżącym użytkownikiem (login, DOMENA\login, .\login).
        /// </summary>
        private static bool KontoZgodneZBiezacym(string konto)
        {
            // Compares case-insensitively against exactly three spellings: bare login,
            // UserDomainName\login and .\login. Any other way of writing the same account does not
            // match here.
            string sam = Environment.UserName;
            string fullName = Environment.UserDomainName + "\\" + Environment.UserName;
            return konto.Equals(sam, StringComparison.OrdinalIgnoreCase) ||
                   konto.Equals(fullName, StringComparison.OrdinalIgnoreCase) ||
                   konto.Equals(".\\" + sam, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sprawdzenie konta Windows wyłącznie przez rozpoznanie nazwy (NTAccount.Translate),
        /// bez logowania i bez sprawdzania hasła.
        /// </summary>
        private static SprawdzenieKonta SprawdzKonto(string konto)
        {
            // Runs on a worker thread through SprawdzKontoAsync, so it touches no controls and
            // reads only Environment and identity APIs.
            var wynik = new SprawdzenieKonta();
            konto = (konto ?? "").Trim();
            if (konto.Length == 0)
            {
                wynik.Wynik = WynikKonta.NieZnalezione;
                wynik.Opis = "Nie podano konta Windows.";
                return wynik;
            }

            // „.\uzytkownik” → nazwa komputera zamiast kropki
            string doRozpoznania = konto.StartsWith(@".\") ? Environment.MachineName + konto.Substring(1) : konto;
            try
            {
                var ntAccount = new NTAccount(doRozpoznania);
                // Translating the name to a SID is the existence check. An unknown name throws
                // IdentityNotMappedException, which is handled below.
                var sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                string pelnaNazwa = doRozpoznania;
                // Translating the SID back gives the full DOMAIN\name for the message. If that
                // fails, the name as typed is kept.
                try { pelnaNazwa = ((NTAccount)sid.Translate(typeof(NTAccount))).Value; } catch { }

                // Comparing SIDs rather than names recognises the current user under any spelling
                // the lookup accepts.
                using (var biezace = WindowsIdentity.GetCurrent())
                    wynik.ToBiezace = biezace?.User != null && biezace.User.Equals(sid);

                wynik.Wynik = WynikKonta.Znalezione;
                wynik.Opis = wynik.ToBiezace
                    ? "Konto " + pelnaNazwa + " istnieje i jest kontem bieżącym — hasła zapisane w profilu będą odczytane poprawnie."
                    : "Konto " + pelnaNazwa + " istnieje, ale NIE jest kontem bieżącym (" + Environment.UserDomainName +
                      "\\" + Environment.UserName + "). Hasła w profilu są szyfrowane na konto, które je zapisało — " +
                      "z innego konta wysyłka się nie uda.";
            }
            catch (IdentityNotMappedException)
            {
                wynik.Wynik = WynikKonta.NieZnalezione;
                wynik.Opis = "Nie znaleziono konta „" + konto + "”. Sprawdź pisownię — poprawny zapis to „login” albo " +
                             "„DOMENA\\login” (nazwą domeny na tym komputerze jest " + Environment.UserDomainName + ").";
            }
            catch (Exception ex)
            {
                // Any other exception gives NieSprawdzone, which the caller treats as doubtful but
                // still allows after a Yes.
                wynik.Wynik = WynikKonta.NieSprawdzone;
                wynik.Opis = "Nie udało się sprawdzić konta „" + konto + "”: " + ex.Message +
                             " Przy koncie domenowym może to oznaczać brak kontaktu z kontrolerem domeny, a nie błędny login.";
            }
            return wynik;
        }

        /// <summary>Sprawdzenie konta poza wątkiem GUI — rozpoznanie konta domenowego potrafi trwać.</summary>
        private async Task<SprawdzenieKonta> SprawdzKontoAsync(string konto)
        {
            // The button's earlier state is remembered and restored, so a call made while it was
            // already disabled does not enable it.
            bool bylAktywny = btnSprawdzKonto.IsEnabled;
            btnSprawdzKonto.IsEnabled = false;
            try
            {
                return await Task.Run(() => SprawdzKonto(konto));
            }
            finally
            {
                btnSprawdzKonto.IsEnabled = bylAktywny;
            }
        }

        /// <summary>
        /// Shows the lookup result for the text currently typed, without creating anything.
        /// </summary>
        private async void btnSprawdzKonto_Click(object sender, RoutedEventArgs e)
        {
            PokazStatusKonta(await SprawdzKontoAsync(txtKontoWindows.Text));
        }

        /// <summary>
        /// Found gets one colour; not found and not checked share the other.
        /// </summary>
        private void PokazStatusKonta(SprawdzenieKonta wynik)
        {
            txtStatusKonta.Visibility = Visibility.Visible;
            txtStatusKonta.Text = wynik.Opis;
            txtStatusKonta.Foreground = wynik.Wynik == WynikKonta.Znalezione
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x08, 0x8B, 0x20))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA6, 0x12, 0x12));
        }

        /// <summary>
        /// Hides the last result as soon as the account text changes, because it no longer
        /// describes the typed name.
        /// </summary>
        private void txtKontoWindows_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_oknoZainicjowane)
                return;
            txtStatusKonta.Visibility = Visibility.Collapsed;
        }

        private void btnOdswiezListe_Click(object sender, RoutedEventArgs e)
        {
            OdswiezListeZadan();
        }

        /// <summary>
        /// Lista zadań tego programu z głównego folderu Harmonogramu ("\"), rozpoznawanych po autorze
        /// zadania albo po nazwie pliku programu w akcji.
        /// </summary>
        private void OdswiezListeZadan()
        {
            // Failures are kept in blad instead of propagating, so the list is replaced and the
            // status line is set even when the Scheduler cannot be read.
            var znalezione = new List<ZadanieKreatora>();
            string? blad = null;

            try
            {
                Type? schedType = Type.GetTypeFromProgID("Schedule.Service");
                if (schedType == null)
                    throw new InvalidOperationException("Brak dostępu do usługi Harmonogramu Zadań (Schedule.Service) w tym systemie.");

                dynamic svc = Activator.CreateInstance(schedType)!;
                svc.Connect();
                dynamic folder = svc.GetFolder("\\");
                // The flag makes GetTasks include hidden tasks, so those in the root folder are
                // checked as well.
                dynamic kolekcja = folder.GetTasks(1); // TASK_ENUM_HIDDEN

                int ile = (int)kolekcja.Count;
                // The COM collections here are 1-based, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= ile; i++)
                {
                    try
                    {
                        dynamic zadanie = kolekcja.Item(i);

                        // OpiszZadanie returns null for tasks that do not belong to this program,
                        // and those are left out.
                        var opis = OpiszZadanie(zadanie);
                        if (opis != null)
                            znalezione.Add(opis);
                    }
                    catch
                    {
                        // zadanie, którego nie da się odczytać, pomijamy — listujemy dalej
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-task try happen before or during enumeration; the list
                // then shows what was collected and the status line shows the message.
                blad = ex.Message;
            }

            // Sorted by profile and then by action label, both culture-aware and case-insensitive.
            _zadania = znalezione
                .OrderBy(z => z.Profil, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(z => z.AkcjaOpis, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            listaZadan.ItemsSource = null;
            listaZadan.ItemsSource = _zadania;
            // Rebinding drops the selection, so the row-dependent buttons stay disabled until a
            // row is chosen again.
            btnUsunZadanie.IsEnabled = false;
            btnUruchomTeraz.IsEnabled = false;

            if (blad != null)
                txtStatusListy.Text = "Nie udało się odczytać listy zadań z Harmonogramu: " + blad;
            else if (_zadania.Count == 0)
                txtStatusListy.Text = "Nie ma jeszcze żadnego zadania tego programu. Wypełnij sekcję 3 i kliknij „Utwórz zadanie”.";
            else
                txtStatusListy.Text = "Zadań tego programu: " + _zadania.Count + " (główny folder Harmonogramu). " +
                                      "Najedź na wiersz, aby zobaczyć nazwę zadania oraz daty uruchomień.";

            // Must run after _zadania is replaced, because the existing-task notice searches it.
            PokazCzyZadanieIstnieje();
        }

        /// <summary>
        /// Zadanie tego programu: autor AUTOR_ZADANIA albo akcja uruchamiająca plik o tej samej nazwie
        /// co program. Dla innych zadań — null.
        /// </summary>
        private ZadanieKreatora? OpiszZadanie(dynamic zadanie)
        {
            dynamic definicja = zadanie.Definition;
            // A missing author is treated as an empty string, which never equals AUTOR_ZADANIA.
            string autor = (string?)definicja.RegistrationInfo.Author ?? "";

            string exePath = "";
            string argumenty = "";
            dynamic akcje = definicja.Actions;
            int iloscAkcji = (int)akcje.Count;
            // Only the first exec action provides path and arguments; any later actions are
            // ignored.
            for (int i = 1; i <= iloscAkcji; i++)
            {
                dynamic wpis = akcje.Item(i);
                if ((int)wpis.Type == TASK_ACTION_EXEC)
                {
                    // Surrounding spaces and double quotes are stripped from the path, because an
                    // action path may be stored in quoted form.
                    exePath = ((string?)wpis.Path ?? "").Trim().Trim('"');
                    argumenty = (string?)wpis.Arguments ?? "";
                    break;
                }
            }

            // A task counts as this program's when its author matches or its action's file name
            // equals this executable's file name. Folders are not compared, so hand-made tasks for
            // the same file name are listed too.
            if (!autor.Equals(AUTOR_ZADANIA, StringComparison.OrdinalIgnoreCase) &&
                !TenSamPlikExe(exePath, SciezkaExe()))
            {
                return null;
            }

            // Profile and action are recovered by parsing the stored arguments rather than the
            // task name, so renamed tasks still map to their profile.
            string profil = WartoscArgumentu(argumenty, "-profil");
            string akcja = WartoscArgumentu(argumenty, "-akcja");

            return new ZadanieKreatora
            {
                Nazwa = (string)zadanie.Name,
                Profil = string.IsNullOrWhiteSpace(profil) ? "(nie rozpoznano)" : profil,
                Akcja = akcja,
                AkcjaOpis = OpisAkcji(akcja),
                Godzina = GodzinaWyzwalacza(definicja),
                Stan = OpisStanu(zadanie),
                OstatniWynik = OpisWyniku((int)zadanie.LastTaskResult),
                Podpowiedz = "Nazwa zadania: " + zadanie.Name +
                             "\nOstatnie uruchomienie: " + OpisDaty(zadanie, nastepne: false) +
                             "\nNastępne uruchomienie: " + OpisDaty(zadanie, nastepne: true)
            };
        }

        /// <summary>
        /// Compares file names only, case-insensitively. Blank input on either side, or any
        /// exception from path handling, counts as no match.
        /// </summary>
        private static bool TenSamPlikExe(string sciezkaZadania, string sciezkaProgramu)
        {
            if (string.IsNullOrWhiteSpace(sciezkaZadania) || string.IsNullOrWhiteSpace(sciezkaProgramu))
                return false;
            try
            {
                return string.Equals(Path.GetFileName(sciezkaZadania), Path.GetFileName(sciezkaProgramu), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns HH:mm from the first daily trigger whose StartBoundary parses. It returns
        /// "(inny)" when triggers exist but none qualifies, and "—" when there are none or reading
        /// fails. For example, StartBoundary ending in T07:30:00 shows 07:30.
        /// </summary>
        private static string GodzinaWyzwalacza(dynamic definicja)
        {
            try
            {
                dynamic wyzwalacze = definicja.Triggers;
                int ile = (int)wyzwalacze.Count;
                bool sa = ile > 0;
                for (int i = 1; i <= ile; i++)
                {
                    dynamic w = wyzwalacze.Item(i);
                    if ((int)w.Type == TASK_TRIGGER_DAILY)
                    {
                        // A StartBoundary written without an offset is parsed as-is, so the
                        // displayed time equals the hour and minute chosen when the task was
                        // created.
                        if (DateTime.TryParse((string?)w.StartBoundary ?? "", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime kiedy))
                            return kiedy.ToString("HH:mm");
                    }
                }
                return sa ? "(inny)" : "—";
            }
            catch
            {
                return "—";
            }
        }

        private static string OpisStanu(dynamic zadanie)
        {
            try
            {
                // A disabled task is reported as "Wyłączone" whatever its State; only enabled
                // tasks go on to the State mapping.
                if (!(bool)zadanie.Enabled)
                    return "Wyłączone";
                switch ((int)zadanie.State)
                {
                    case 1: return "Wyłączone";
                    case 2: return "W kolejce";
                    case 3: return "Gotowe";
                    case 4: return "Działa";
                    default: return "—";
                }
            }
            catch
            {
                return "—";
            }
        }

        /// <summary>
        /// Codes 0 to 3 get the labels below, and the three listed Scheduler status codes get their
        /// own text. Anything else, negative HRESULTs included, is shown as eight hex digits, so -1
        /// becomes "Kod 0xFFFFFFFF".
        /// </summary>
        private static string OpisWyniku(int kod)
        {
            switch (kod)
            {
                case 0: return "OK";
                case 1: return "Błędy wysyłki (1)";
                case 2: return "Błąd krytyczny (2)";
                case 3: return "Pominięto — już działa (3)";
                case 0x00041301: return "Trwa uruchomienie"; // SCHED_S_TASK_RUNNING
                case 0x00041303: return "Jeszcze nie uruchamiano"; // SCHED_S_TASK_HAS_NOT_RUN
                case 0x00041306: return "Przerwane przez użytkownika"; // SCHED_S_TASK_TERMINATED
                default: return "Kod 0x" + kod.ToString("X8");
            }
        }

        /// <summary>
        /// A date before the year 2000, or any failure reading the property, is shown as "brak" for
        /// the next run and "nigdy" for the last run.
        /// </summary>
        private static string OpisDaty(dynamic zadanie, bool nastepne)
        {
            try
            {
                DateTime data = nastepne ? (DateTime)zadanie.NextRunTime : (DateTime)zadanie.LastRunTime;
                return data.Year < 2000 ? (nastepne ? "brak" : "nigdy") : data.ToString("yyyy-MM-dd HH:mm");
            }
            catch
            {
                return nastepne ? "brak" : "nigdy";
            }
        }

        /// <summary>
        /// Run and delete both act on the selected row, so they are enabled only while a row is
        /// selected.
        /// </summary>
        private void listaZadan_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool cosZaznaczone = listaZadan.SelectedItem != null;
            btnUsunZadanie.IsEnabled = cosZaznaczone;
            btnUruchomTeraz.IsEnabled = cosZaznaczone;
        }

        /// <summary>
        /// Uruchomienie zaznaczonego zadania od razu przez COM IRegisteredTask.Run — wynik pierwszego
        /// uruchomienia widać bez czekania do wyznaczonej godziny.
        /// </summary>
        private void btnUruchomTeraz_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when nothing is selected, then asks for confirmation with No as the
            // default before any COM call.
            var zadanie = listaZadan.SelectedItem as ZadanieKreatora;
            if (zadanie == null)
                return;

            // to wysyłka na żywo — zalecany jest wcześniejszy test z okna programu
            if (MessageBox.Show("TO NIE JEST TEST NA SUCHO.\n\nZadanie „" + zadanie.Nazwa +
                                "” wystartuje TERAZ i zrobi dokładnie to, co robi o wyznaczonej porze: " +
                                zadanie.AkcjaOpis + " dla profilu „" + zadanie.Profil + "”. Wiadomości pójdą " +
                                "NAPRAWDĘ do kontrahentów, a dokumenty zostaną oznaczone jako wysłane.\n\n" +
                                "Takiego uruchomienia NIE DA SIĘ przerwać — działa bez okna, więc nie ma " +
                                "przycisku „Anuluj”. Zatrzymasz je tylko poleceniem „Zakończ” w Harmonogramie " +
                                "Zadań, a to ubija program w trakcie wysyłania wiadomości.\n\n" +
                                "Czy tę akcję przetestowałeś wcześniej z okna programu (moduł " + zadanie.AkcjaOpis +
                                ")? Tam przed wysyłką widzisz listę dokumentów i możesz ją w każdej chwili przerwać " +
                                "przyciskiem „Anuluj”.\n\nHarmonogram się nie zmieni — zadanie i tak wystartuje " +
                                "codziennie o " + zadanie.Godzina + ".\n\nUruchomić je teraz?",
                                "Uruchomić zadanie na żywo?", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                                MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            try
            {
                Type? schedType = Type.GetTypeFromProgID("Schedule.Service");
                if (schedType == null)
                    throw new InvalidOperationException("Brak dostępu do usługi Harmonogramu Zadań (Schedule.Service) w tym systemie.");

                dynamic svc = Activator.CreateInstance(schedType)!;
                svc.Connect();
                // The task is looked up by the name stored when the list was read; if it is gone
                // by now, the FileNotFoundException branch handles it.
                dynamic rejestracja = svc.GetFolder("\\").GetTask(zadanie.Nazwa);
                // Starts the registered task as it is defined; the run happens under the task's
                // own account and logon settings, not inside this window.
                rejestracja.Run(null); // bez parametrów — argumenty są w akcji zadania

                MessageBox.Show("Zadanie „" + zadanie.Nazwa + "” zostało uruchomione i pracuje w tle, bez okna.\n\n" +
                                "Wynik pojawi się na liście w kolumnie „Ostatni wynik” — kliknij „Odśwież” za jakiś czas. " +
                                "Szczegóły przebiegu zapisują się w logu na dysku.",
                                "Zadanie uruchomione", MessageBoxButton.OK, MessageBoxImage.Information);
                // Every branch returns, and the finally block reloads the list in each outcome, so
                // state and last result are read again.
                return;
            }
            catch (Exception ex) when (ex.HResult == HR_ZADANIE_WYLACZONE)
            {
                // wyłączonego zadania nie da się uruchomić ręcznie
                MessageBox.Show("To zadanie jest wyłączone w Harmonogramie, a wyłączonego nie da się uruchomić " +
                                "ręcznie.\n\nWłącz je w Harmonogramie Zadań (prawy przycisk myszy na zadaniu → " +
                                "„Włącz”) i spróbuj ponownie.",
                                "Zadanie wyłączone", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (FileNotFoundException)
            {
                // A task missing by name surfaces from the COM call as FileNotFoundException; the
                // reload in finally then drops it from the list.
                MessageBox.Show("Tego zadania już nie ma w Harmonogramie — ktoś usunął je w międzyczasie. " +
                                "Odświeżam listę.", "Zadania już nie ma", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("Brak uprawnień do uruchomienia tego zadania. Zadanie założone przez innego " +
                                "użytkownika uruchomisz w Harmonogramie Zadań Windows.",
                                "Brak uprawnień", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się uruchomić zadania: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                OdswiezListeZadan();
            }
        }

        private void btnUsunZadanie_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation below names the profile, action and time read from the list row,
            // not from the Scheduler's current data.
            var zadanie = listaZadan.SelectedItem as ZadanieKreatora;
            if (zadanie == null)
                return;

            if (MessageBox.Show("Usunąć z Harmonogramu Windows zadanie „" + zadanie.Nazwa + "”?\n\n" +
                                "Profil: " + zadanie.Profil + "\nAkcja: " + zadanie.AkcjaOpis +
                                "\nUruchamianie: codziennie o " + zadanie.Godzina +
                                "\n\nZnika tylko automatyczne uruchamianie — ustawienia profilu, szablony i " +
                                "wysłane już wiadomości zostają nietknięte. Tę akcję będzie trzeba wywoływać ręcznie z okna programu.",
                                "Usunąć zadanie?", MessageBoxButton.YesNo, MessageBoxImage.Question,
                                MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            try
            {
                Type? schedType = Type.GetTypeFromProgID("Schedule.Service");
                if (schedType == null)
                    throw new InvalidOperationException("Brak dostępu do usługi Harmonogramu Zadań (Schedule.Service) w tym systemie.");

                dynamic svc = Activator.CreateInstance(schedType)!;
                svc.Connect();
                dynamic folder = svc.GetFolder("\\");
                // DeleteTask's second argument is reserved and passed as 0.
                folder.DeleteTask(zadanie.Nazwa, 0);

                MessageBox.Show("Zadanie „" + zadanie.Nazwa + "” zostało usunięte.",
                                "Zadanie usunięte", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            catch (FileNotFoundException)
            {
                MessageBox.Show("Tego zadania już nie ma w Harmonogramie — ktoś usunął je w międzyczasie. " +
                                "Odświeżam listę.", "Zadania już nie ma", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("Brak uprawnień do usunięcia tego zadania. Zadanie założone przez innego " +
                                "użytkownika albo z uprawnieniami administratora usuniesz w Harmonogramie Zadań Windows.",
                                "Brak uprawnień", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się usunąć zadania: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                OdswiezListeZadan();
            }
        }

        private void btnOtworzHarmonogram_Click(object sender, RoutedEventArgs e)
        {
            // The .msc console file is opened through the shell, which hands it to its registered
            // handler.
            try { Process.Start(new ProcessStartInfo { FileName = "taskschd.msc", UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Nie udało się otworzyć Harmonogramu Zadań: " + ex.Message +
                                                   "\n\nMożesz go uruchomić ręcznie: klawisz Windows → wpisz „Harmonogram zadań”.", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>Zadanie dla tego samego profilu (po nazwie, bez rozróżniania wielkości liter) i wybranej akcji.</summary>
        private ZadanieKreatora? ZnajdzZadanie(Profil? profil)
        {
            // With no profile selected there is nothing to match, so no notice or duplicate
            // warning appears.
            if (profil == null)
                return null;
            string akcja = WybranaAkcja();
            // The profile text from the parsed arguments is compared culture-aware and
            // case-insensitive, the action code ordinally and case-insensitive. When several tasks
            // match, the first one in _zadania's sort order is returned.
            return _zadania.FirstOrDefault(z =>
                string.Equals(z.Profil, profil.NazwaProfilu, StringComparison.CurrentCultureIgnoreCase) &&
                string.Equals(z.Akcja, akcja, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Called from UpdateCommand and after each list reload, so the notice follows both the
        /// current selection and the last-read Scheduler contents.
        /// </summary>
        private void PokazCzyZadanieIstnieje()
        {
            var istniejace = ZnajdzZadanie(comboProfil.SelectedItem as Profil);
            if (istniejace == null)
            {
                txtZadanieIstnieje.Visibility = Visibility.Collapsed;
                return;
            }

            txtZadanieIstnieje.Visibility = Visibility.Visible;
            txtZadanieIstnieje.Text = "W Harmonogramie jest już zadanie dla tego profilu i tej akcji: „" +
                                      istniejace.Nazwa + "” — codziennie o " + istniejace.Godzina + " (stan: " +
                                      istniejace.Stan + "). Utworzenie zadania o tej samej nazwie " +
                                      "nadpisze je, a o innej — powstanie drugie, robiące to samo. Zbędne usuniesz " +
                                      "na liście na dole okna.";
        }

        /// <returns>false, gdy użytkownik wybrał „Nie” i utworzenie należy przerwać.</returns>
        private bool OstrzezOIstniejacymZadaniu(Profil profil, string nazwaZadania)
        {
            // Searches _zadania as last loaded, not the Scheduler itself.
            var istniejace = ZnajdzZadanie(profil);
            if (istniejace == null)
                return true;

            // With the same name, create-or-update registration replaces that task; with a
            // different name, a second task is created. Each case therefore gets its own message.
            bool ta_sama_nazwa = string.Equals(istniejace.Nazwa, nazwaZadania, StringComparison.CurrentCultureIgnoreCase);
            string opis = ta_sama_nazwa
                ? "W Harmonogramie jest już zadanie „" + istniejace.Nazwa + "” (codziennie o " + istniejace.Godzina +
                  ").\n\nZostanie ono nadpisane bieżącymi ustawieniami (godzina, konto, sposób uruchamiania).\n\nKontynuować?"
                : "W Harmonogramie jest już zadanie „" + istniejace.Nazwa + "” dla tego samego profilu i tej samej akcji " +
                  "(codziennie o " + istniejace.Godzina + ").\n\n" +
                  "Utworzysz DRUGIE zadanie („" + nazwaZadania + "”) robiące to samo. Zwykle wystarczy usunąć stare " +
                  "albo zmienić godzinę w istniejącym.\n\nUtworzyć mimo to?";

            // No is the default; only Yes lets task creation continue.
            return MessageBox.Show(opis, "Zadanie dla tej akcji już istnieje",
                                   MessageBoxButton.YesNo, MessageBoxImage.Warning,
                                   MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Wartość po przełączniku, np. -profil "Nazwa", z argumentów akcji zadania.
        /// </summary>
        private static string WartoscArgumentu(string argumenty, string przelacznik)
        {
            // Searches every token except the last, since a switch needs a value after it. For
            // example, tokens -profil, A B, -akcja, T give "A B" for -profil. A missing switch
            // returns an empty string.
            var tokeny = PodzielArgumenty(argumenty);
            for (int i = 0; i < tokeny.Count - 1; i++)
            {
                if (string.Equals(tokeny[i], przelacznik, StringComparison.OrdinalIgnoreCase))
                    return tokeny[i + 1];
            }
            return "";
        }

        /// <summary>
        /// Splits on whitespace outside double quotes and drops the quote characters. For example,
        /// -profil "A B" -akcja "T" yields -profil, A B, -akcja and T. Backslash escapes are not
        /// interpreted.
        /// </summary>
        private static List<string> PodzielArgumenty(string tekst)
        {
            var tokeny = new List<string>();
            if (string.IsNullOrWhiteSpace(tekst))
                return tokeny;

            var biezacy = new StringBuilder();
            bool wCudzyslowie = false;
            foreach (char znak in tekst)
            {
                // A quote only toggles the in-quotes state and is never added to a token, so
                // quotes in the middle of a word disappear as well.
                if (znak == '"')
                {
                    wCudzyslowie = !wCudzyslowie;
                }
                else if (char.IsWhiteSpace(znak) && !wCudzyslowie)
                {
                    // Runs of whitespace produce no empty tokens, because a token is added only
                    // when something has been collected.
                    if (biezacy.Length > 0)
                    {
                        tokeny.Add(biezacy.ToString());
                        biezacy.Clear();
                    }
                }
                else
                {
                    biezacy.Append(znak);
                }
            }
            // The last token has no trailing whitespace to end it, so it is added after the loop.
            if (biezacy.Length > 0)
                tokeny.Add(biezacy.ToString());

            return tokeny;
        }

        /// <summary>
        /// Result of one account lookup: the outcome, whether the SID equals the current user's,
        /// and the message shown to the user. ToBiezace stays false unless the account was found.
        /// </summary>
        private class SprawdzenieKonta
        {
            public WynikKonta Wynik;
            public bool ToBiezace;
            public string Opis = "";
        }

        /// <summary>
        /// Only Znalezione lets task creation go on without a question. NieZnalezione covers empty
        /// or unknown names, and NieSprawdzone covers any other lookup error.
        /// </summary>
        private enum WynikKonta
        {
            Znalezione = 0,
            NieZnalezione = 1,
            NieSprawdzone = 2,
        }
    }
}
