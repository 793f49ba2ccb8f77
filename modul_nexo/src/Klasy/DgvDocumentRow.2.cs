/*
 * Wraps one DokumentInfo as a data-grid row. Status and Zaznaczone raise PropertyChanged on every
 * set, so a bound view refreshes them; Dokument and Wyslano do not notify. DniPoTerminie is
 * recomputed from today's date on each read.
 */
using Dokumenty;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace modul_nexo.Klasy
{
    public class DgvDocumentRow : INotifyPropertyChanged
    {
        public DokumentInfo Dokument { get; set; }

        private string _status;
        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        private bool _zaznaczone;
        public bool Zaznaczone
        {
            get => _zaznaczone;
            set { _zaznaczone = value; OnPropertyChanged(nameof(Zaznaczone)); }
        }

        public bool Wyslano { get; set; }

        public DgvDocumentRow(DokumentInfo doc)
        {
            Dokument = doc;
            // Sets Status to an empty string rather than leaving it null. This goes through the
            // setter, which raises PropertyChanged while nothing is subscribed yet.
            Status = ""; // Inicjalizacja
        }

        // Pobiera bieżącą liczbę dni po terminie
        public int DniPoTerminie
        {
            get
            {
                if (Dokument != null)
                {
                    // Compares calendar dates only, ignoring time of day. A due date three days
                    // ago gives 3. A due date today or in the future gives 0 or a negative number,
                    // and the line below turns that into 0.
                    var dni = (DateTime.Today - Dokument.TerminPlatnosci.Date).Days;
                    return dni > 0 ? dni : 0;
                }
                return 0;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
