using Dokumenty;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace modul_nexo.Klasy
{
    public class DgvDocumentRow : INotifyPropertyChanged
    {
        private string _status;
        private bool _zaznaczone;

        public DokumentInfo Dokument { get; set; }

        /// <summary>Status wiersza (powiadomienia o postępie wysyłki, np. "Oczekuje", "Wysłano").</summary>
        public string Status
        {
            get => _status;
            // Change notification fires on every set, even when the value is unchanged.
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        /// <summary>Czy dokument jest zaznaczony do wysyłki (checkbox w kolumnie "Zaznacz").</summary>
        public bool Zaznaczone
        {
            get => _zaznaczone;
            set { _zaznaczone = value; OnPropertyChanged(nameof(Zaznaczone)); }
        }

        /// <summary>Czy wiadomość dla tego dokumentu została już wysłana w bieżącej sesji (wiersz wysłany — bez checkboxa).</summary>
        public bool Wyslano { get; set; }

        /// <summary>
        /// Status starts as an empty string, so the status column shows nothing until progress
        /// reports arrive.
        /// </summary>
        public DgvDocumentRow(DokumentInfo doc)
        {
            Dokument = doc;
            Status = "";
        }

        /// <summary>Liczba dni po terminie płatności (0, gdy termin jeszcze nie minął).</summary>
        public int DniPoTerminie
        {
            get
            {
                // A row without a document reports 0 days overdue rather than failing.
                if (Dokument == null) return 0;
                // Uses calendar dates only, ignoring time. Example: due on the 10th and today the
                // 13th gives 3. Before or on the due date, the result is 0.
                var dni = (DateTime.Today - Dokument.TerminPlatnosci.Date).Days;
                return dni > 0 ? dni : 0;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
