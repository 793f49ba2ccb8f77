namespace modul_nexo.Klasy;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>
/// Dziennik zdarzeń wyświetlany w oknie. Wpisy dodawane przez Dodaj() z dowolnego wątku trafiają
/// do kolejki, a timer dispatchera co 250 ms przenosi je paczką do listy.
/// </summary>
public sealed class DziennikOkna
{
    /// <summary>Maksymalna liczba pozycji na liście; po jej przekroczeniu lista jest czyszczona.</summary>
    public const int LimitPozycji = 2000;

    private static readonly TimeSpan OkresOdswiezania = TimeSpan.FromMilliseconds(250);

    private readonly ListBox _lista;
    private readonly ConcurrentQueue<(string Wiadomosc,bool Blad)> _kolejka = new();

    public DziennikOkna(ListBox lista)
    {
        _lista = lista;

        // The timer is bound to the list's dispatcher, so Tick runs on the UI thread. Background
        // priority lets input and rendering go first.
        DispatcherTimer taktowanie = new DispatcherTimer(DispatcherPriority.Background, lista.Dispatcher)
        {
            Interval = OkresOdswiezania,
        };
        taktowanie.Tick += (s, e) => PokazPaczke();
        taktowanie.Start();
    }

    public void Dodaj(string wiadomosc, bool blad)
    {
        // Czas wpisu to moment dodania, nie moment wyświetlenia.
        string wstawka = $"[{DateTime.Now:HH:mm:ss}] {wiadomosc}";
        // This only enqueues, so any thread may call it without touching the list.
        _kolejka.Enqueue((wstawka,blad));
    }

    private void PokazPaczke()
    {
        if (_kolejka.IsEmpty) { return; }

        List<(string Wiadomosc,bool Blad)> paczka=new List<(string,bool)>();
        while (_kolejka.TryDequeue(out (string Wiadomosc,bool Blad) pozycja)){ paczka.Add(pozycja); }
        // The whole list is cleared when the batch would pass the limit. For example, 1990 shown
        // plus 20 queued gives 2010, so only those 20 remain.
        if (_lista.Items.Count+paczka.Count>LimitPozycji) { _lista.Items.Clear(); }

        ListBoxItem? ostatni=null;
        foreach ((string wstawka,bool blad) in paczka)
        {
            // Błędy pogrubione na czerwono.
            ListBoxItem element=new ListBoxItem
            {
                Content = wstawka,
                Foreground = blad ? Brushes.Red : Brushes.Black,
                FontWeight = blad ? FontWeights.Bold : FontWeights.Normal,
            };
            ostatni = element;
            _lista.Items.Add(element);
        }
        // The batch is never empty here, so ostatni is always set.
        _lista.ScrollIntoView(ostatni!);
    }
}
