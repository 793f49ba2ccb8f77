using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Desktopowe powiadomienie Windows (balon z zasobnika systemowego, WinForms NotifyIcon)
    /// pokazywane na osobnym wątku STA. Nie zależy od okna nadrzędnego.
    /// Nieudany balon nie ma wpływu na resztę pracy (best-effort).
    /// </summary>
    public static class NotyfikacjaWindows
    {
        private const int CZAS_WIDOCZNOSCI_MS = 8000;

        public static void Pokaz(string tytul, string tresc)
        {
            try
            {
                // The icon lives on its own thread, so no WPF window is needed to show the
                // balloon.
                Thread watek = new Thread(() =>
                {
                    try
                    {
                        using (NotifyIcon ikona = new NotifyIcon
                        {
                            Icon = SystemIcons.Warning,
                            Visible = true
                        })
                        {
                            ikona.ShowBalloonTip(CZAS_WIDOCZNOSCI_MS, tytul, tresc, ToolTipIcon.Warning);
                            // Keeps the icon alive while the balloon shows, because disposing it
                            // removes the balloon.
                            Thread.Sleep(CZAS_WIDOCZNOSCI_MS);
                            ikona.Visible = false;
                        }
                    }
                    catch
                    {
                        // powiadomienie nie jest krytyczne
                    }
                });
                // NotifyIcon is a WinForms component and needs an STA thread.
                watek.SetApartmentState(ApartmentState.STA);
                // Background, so the thread does not keep the process alive.
                watek.IsBackground = true;
                watek.Start();
                // Blocks the caller for up to 12 s, longer than the 8 s display, so Pokaz normally
                // returns after the balloon has gone.
                watek.Join(12000); // czeka na balon najwyżej 12 s
            }
            catch
            {
            }
        }
    }
}
