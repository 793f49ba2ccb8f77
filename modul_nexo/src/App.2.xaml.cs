/*
 * Starts the WPF application from its command-line arguments and picks batch or GUI mode. A
 * "dostosuj" argument turns on customization mode, and a process id right after it gets five
 * seconds to exit before it is killed. Arguments starting with "-" or "/" go into a
 * case-insensitive dictionary. If any such flag exists, the batch run takes over and its code
 * becomes the process exit code. Otherwise a loading window stays up while the main window is
 * built, then the main window runs modally.
 */
using ERPnexo;
using modul_nexo.Serwis;
using System.Linq;
using System.Windows;

namespace modul_nexo
{
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        { // odczytywanie parametrów z Programu Nexo
            var args = e.Args.ToList();


            // Tryb dostosowania, gdy wśród argumentów jest "dostosuj"
            bool customizationMode = args.Any(x => x.ToLower() == "dostosuj");


            if (customizationMode) // Kod pobierania ID procesu z argumentu i zamykania go
            {

                int idx = args.FindIndex(x => x.ToLower() == "dostosuj");
                // The id must be the argument right after "dostosuj" and parse as an int. A
                // missing process, or a failure to wait or kill, is swallowed by the empty catch.
                if (idx >= 0 && idx + 1 < args.Count && int.TryParse(args[idx + 1], out int pid))
                {
                    try
                    {
                        var process = System.Diagnostics.Process.GetProcessById(pid);
                        if (!process.WaitForExit(5000))
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }

            // ---- Tryb wsadowy: jeśli CLI zawiera jakąkolwiek flagę (-xxx / /xxx),
            //      uruchamiamy logikę nonGUI i kończymy.
            //      Brak flag = standardowy tryb GUI.
            var argsDict = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < e.Args.Length; i++)
            {
                string arg = e.Args[i];
                if (arg.StartsWith("-") || arg.StartsWith("/"))
                {
                    string? next = null;
                    // The next argument counts as this flag's value unless it starts with "-". So
                    // in "-profil /akcja", "/akcja" becomes the value of "-profil" and is not read
                    // as a flag.
                    if (i + 1 < e.Args.Length && !e.Args[i + 1].StartsWith("-")) { next = e.Args[i + 1]; i++; }
                    // "/profil" is stored as "-profil", so both forms reach the batch run.
                    argsDict["-" + arg.Substring(1)] = next ?? string.Empty;
                }
            }

            // "dostosuj" alone is not a flag, so customization still opens the GUI.
            bool maFlaga = e.Args.Any(a => a.StartsWith("-") || a.StartsWith("/"));
            if (maFlaga)
            {
                await UruchomTrybWsadowy(argsDict);
                return;
            }


            LoadingWindow window = new LoadingWindow();


            // Ustawienie numeru wersji
            window.textBlockWersja.Text = "Wersja: 1.0.0";
            window.Show();
            FunkcjeUI.Refresh(window);

            // The loading window stays visible while this constructor runs and closes only after
            // it returns.
            MainWindow mainWindow = new MainWindow(customizationMode);

            window.Close();

            mainWindow.ShowDialog();
            // Ends the process with code 0 once the modal main window closes.
            System.Environment.Exit(0);
        }


        /// <summary>Tryb bez GUI: uruchamia tryb wsadowy i kończy proces jego kodem.</summary>
        private async System.Threading.Tasks.Task UruchomTrybWsadowy(System.Collections.Generic.Dictionary<string, string> argsDict)
        {
            string nazwaProfilu = argsDict.TryGetValue("-profil", out var p) ? (p ?? "") : "";
            string akcja = argsDict.TryGetValue("-akcja", out var ak) ? (ak ?? "") : "";

            // WPF then ends the application only on an explicit shutdown, so the batch run is not
            // cut short for lack of windows.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Code 2 is kept when the batch run throws.
            int kod = 2;
            try
            {
                kod = await new TrybWsadowy(argsDict).UruchomAsync();
            }
            catch (System.Exception ex)
            {
                ZalogujWsad(nazwaProfilu, akcja, "Nieobsłużony błąd trybu wsadowego: " + ex.Message, ERPnexo.ERodzajInfo.blad);
            }

            System.Environment.Exit(kod);
        }

        private static void ZalogujWsad(string nazwaProfilu, string akcja, string wiadomosc, ERPnexo.ERodzajInfo rodzaj)
        {
            try
            {
                // The log prefix comes from the profile and action, which are empty strings when
                // their flags are absent.
                new PlikLog(UstawieniaGlobalne.SciezkaLogow, TrybWsadowy.PrefiksLogu(nazwaProfilu, akcja))
                    .Loguj(wiadomosc, rodzaj);
            }
            catch { } // logowanie nie może zatrzymać trybu wsadowego
        }

    }
}
