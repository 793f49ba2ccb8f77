using System.Windows;

namespace modul_nexo
{
    /// <summary>Okno z pytaniem i jednym polem odpowiedzi (OK / Anuluj).</summary>
    public partial class InputDialogWindow : Window
    {
        public InputDialogWindow(string pytanie, string domyslna = "")
        {
            InitializeComponent();
            txtPytanie.Text = pytanie;
            tbOdpowiedz.Text = domyslna ?? "";
            tbOdpowiedz.SelectAll();
        }

        /// <summary>Tekst wpisany w pole odpowiedzi.</summary>
        public string Answer => tbOdpowiedz.Text;

        // Anuluj (IsCancel) zamyka okno z DialogResult = false bez obsługi w kodzie.
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
