using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using modul_nexo.Serwis;

namespace modul_nexo
{
    /// <summary>
    /// Logika interakcji dla klasy App.xaml
    /// </summary>
    public partial class App : Application
    {
        //Otwiera okno wczytywania
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            List<string> parametry = e.Args.ToList();

            bool czyDostosuj = parametry.Any(x => x.ToLower() == "dostosuj");

            if (czyDostosuj)
            {
                int indeks = parametry.FindIndex(x => x.ToLower() == "dostosuj");
                if (indeks >= 0 && indeks + 1 < parametry.Count && int.TryParse(parametry[indeks + 1], out int idProcesu))
                {
                    try
                    {
                        System.Diagnostics.Process proces = System.Diagnostics.Process.GetProcessById(idProcesu);
                        // Gives the process passed after "dostosuj" up to 5 seconds to exit, then
                        // kills it. Any failure, such as an id of a process that is already gone,
                        // is ignored and startup continues.
                        if (!proces.WaitForExit(5000)) { proces.Kill(); proces.WaitForExit(); }
                    }
                    catch (Exception) { }
                }
            }

            // Tryb wsadowy: gdy pojawi sie dowolny przelacznik (-... lub /...),
            // uruchamiamy program bez interfejsu.
            var argsDict = ParsujArgumenty(e.Args);
            // Any argument starting with "-" or "/" switches to batch mode. "dostosuj" and its id
            // alone still open the window.
            if (e.Args.Any(a => a.StartsWith("-") || a.StartsWith("/")))
            {
                await UruchomTrybWsadowy(argsDict);
                return;
            }

            //otwiera loading
            var okno = new LoadingWindow()
            {
                textBlockWersja = { Text = "Wersja: 1.2.0" }
            };
            okno.Show();
            FunkcjeUI.Refresh(okno);

            // The loading window stays up only while MainWindow is constructed.
            MainWindow window = new MainWindow(czyDostosuj);
            okno.Close();
            window.ShowDialog();
            // The process exits with 0 whenever the main window closes.
            Environment.Exit(0);
        }

        /// <summary>
        /// Parsuje args do slownika <c>nazwa → wartosc</c>. Przelacznik zaczynajacy sie
        /// od "-" lub "/" jest zapisywany pod kluczem z "-"; argumenty pozycyjne sa pomijane.
        /// </summary>
        private static Dictionary<string, string> ParsujArgumenty(string[] args)
        {
            var wynik = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg.StartsWith("-") || arg.StartsWith("/"))
                {
                    // za przelacznikiem mogla pojsc wartosc — ale dla przelacznikow
                    // bez wartosci kolejny element to kolejny przelacznik
                    string wartosc = string.Empty;
                    // A "/" element counts as a switch only if it is a known batch switch. So
                    // "-profil /x" stores "/x" as the value, while a following "-" element never
                    // becomes a value.
                    if (i + 1 < args.Length && !JestKolejnymPrzelacznikiem(args[i + 1]))
                    {
                        wartosc = args[i + 1];
                        i++;
                    }
                    // "/profil A" and "-profil A" both land under "-profil", matched
                    // case-insensitively. A repeated switch overwrites the earlier value.
                    wynik[$"-{arg.Substring(1)}"] = wartosc;
                }
            }
            return wynik;
        }

        private static bool JestKolejnymPrzelacznikiem(string element)
        {
            // Znane prawdziwe przelaczniki trybu wsadowego – nie mylimy ich z wartoscia.
            return element.StartsWith("-") ||
                   (element.StartsWith("/") && Serwis.TrybWsadowy.ZnanePrzelaczniki.Contains("-" + element.Substring(1), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Punkt wejscia trybu wsadowego. Kod wyjscia procesu odzwierciedla wynik przebiegu;
        /// nieobsluzony blad konczy proces kodem 2.
        /// </summary>
        private async Task UruchomTrybWsadowy(Dictionary<string, string> argsDict)
        {
            // A missing or empty switch value gives an empty name for the log path.
            string nazwaProfilu = argsDict.TryGetValue("-profil", out var p) ? (p ?? "") : "";
            string akcja = argsDict.TryGetValue("-akcja", out var a) ? (a ?? "") : "";

            // Tryb wsadowy nie pokazuje okna — proces konczy sie jawnie
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Stays 2 if the constructor or the run throws, so the process still exits with 2.
            int kod = TrybWsadowy.KOD_BLAD_KRYTYCZNY;
            try
            {
                var wsad = new TrybWsadowy(argsDict);
                PodepnijNieobsluzoneWyjatki(wsad);
                kod = await wsad.UruchomAsync();
            }
            catch (Exception ex)
            {
                // Ostatnia siatka bezpieczenstwa
                ZalogujWsad(nazwaProfilu, akcja, $"Nieobsłużony błąd trybu wsadowego: {ex}", ERPnexo.ERodzajInfo.Blad);
            }

            Environment.Exit(kod);
        }

        /// <summary>
        /// Skrajne siatki bezpieczenstwa: nieobsluzony wyjatek (z dowolnego watku) konczy
        /// tryb wsadowy kodem zwroconym przez <c>ZakonczPoNieobsluzonymWyjatku</c>,
        /// a wyjatek niezaobserwowanego zadania jest tylko logowany.
        /// </summary>
        private void PodepnijNieobsluzoneWyjatki(TrybWsadowy wsad)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
                Environment.Exit(wsad.ZakonczPoNieobsluzonymWyjatku(ex.ExceptionObject as Exception ?? new Exception(Convert.ToString(ex.ExceptionObject))));

            DispatcherUnhandledException += (s, ex) =>
            {
                // Marked handled so the dispatcher does not rethrow before the process exits with
                // the batch result code.
                ex.Handled = true;
                Environment.Exit(wsad.ZakonczPoNieobsluzonymWyjatku(ex.Exception));
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) =>
            {
                // The task exception is marked observed and only logged; the run continues.
                ex.SetObserved();
                wsad.ZalogujBladZadaniaWTle(ex.Exception);
            };
        }

        private static void ZalogujWsad(string nazwaProfilu, string akcja, string wiadomosc, ERPnexo.ERodzajInfo rodzaj)
        {
            // A logging failure is swallowed so the exit code is still returned.
            try { PlikLog.DoPliku(TrybWsadowy.SciezkaLoguPrzebiegu(nazwaProfilu, akcja)).Loguj(wiadomosc, rodzaj); }
            catch { }
        }
    }
}
