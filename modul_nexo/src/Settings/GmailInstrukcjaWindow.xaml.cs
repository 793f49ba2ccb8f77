/*
 * Code-behind for a dialog with Gmail app-password instructions. Hyperlink navigation is handed to
 * the system's default URL handler, and a button closes the window.
 */
using System;
using System.Windows;
using System.Windows.Navigation;

namespace modul_nexo.Settings
{
    // Okno z instrukcją włączenia "hasła aplikacji" w Gmailu — otwierane z
    // zakładki Ustawienia. Linki zewnętrzne (Google/Gmail) otwieramy w systemie.
    public partial class GmailInstrukcjaWindow : Window
    {
        public GmailInstrukcjaWindow()
        {
            InitializeComponent();
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell pick the registered handler for the URL; without
                // it Process.Start would try to run the address as an executable.
                var psi = new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nie udało się otworzyć przeglądarki. Adres: " + e.Uri.AbsoluteUri + "\n\n" + ex.Message,
                    "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Marking the event handled on both paths keeps the window itself from navigating to
            // the link.
            e.Handled = true;
        }

        private void BtnZamknij_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
