using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using modul_nexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Systemowa notyfikacja (dymek przy zegarku Windows) wyświetlana przez kilka sekund
    /// na osobnym wątku STA; wywołujący czeka najwyżej kilkanaście sekund.
    /// </summary>
    public static class NotyfikacjaWindows
    {
        const int CZAS_WIDOCZNOSCI_MS = 8000;

        public static void Pokaz(string tytul, string tresc)
        {
            // Tylko gdy jest interaktywny użytkownik w tej sesji — nie w sesji 0 / bez GUI.
            if (!Environment.UserInteractive || Process.GetCurrentProcess().SessionId == 0) return;

            try
            {
                // NotifyIcon needs an STA thread. The thread stays alive for the display time and
                // then hides the icon so it does not linger in the tray.
                var watek = new System.Threading.Thread(() =>
                {
                    try
                    {
                        using var ikona = new NotifyIcon { Icon = SystemIcons.Warning, Visible = true };
                        ikona.ShowBalloonTip(CZAS_WIDOCZNOSCI_MS, tytul, tresc, ToolTipIcon.Warning);
                        Thread.Sleep(CZAS_WIDOCZNOSCI_MS);
                        ikona.Visible = false;
                    }
                    catch { }
                });
                watek.SetApartmentState(System.Threading.ApartmentState.STA);
                watek.IsBackground = true;
                watek.Start();
                // The caller waits at most 12 s (8000 + 4000 ms). The background thread cannot
                // keep the process alive.
                watek.Join(CZAS_WIDOCZNOSCI_MS + 4000);
            }
            catch { }
        }
    }
}
