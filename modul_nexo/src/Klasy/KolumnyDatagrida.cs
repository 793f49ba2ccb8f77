namespace modul_nexo.Klasy;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>Zapisany układ jednej kolumny siatki.</summary>
public class UkladKolumny
{
    public string Naglowek { get; set; }
    public int Kolejnosc { get; set; }
    public bool Widoczna { get; set; } = true;
    /// <summary>Szerokość ustawiona przez użytkownika; 0 = automatyczna.</summary>
    public double Szerokosc { get; set; }
}

/// <summary>
/// Układ kolumn siatki (kolejność, widoczność, szerokość) zapisywany w ustawieniach programu pod kluczem siatki.
/// Kolumny rozpoznawane są po nagłówku.
/// </summary>
public static class KolumnyDatagrida
{
    public static void Wczytaj(DataGrid siatka, string klucz)
    {
        if (UIManager.Ustawienia?.Kolumny == null || !UIManager.Ustawienia.Kolumny.TryGetValue(klucz, out List<UkladKolumny> uklad)) { return; }

        // Od najmniejszej kolejności: przestawienie kolumny nie przesuwa już ustawionych przed nią.
        foreach (UkladKolumny u in uklad.OrderBy(x => x.Kolejnosc))
        {
            DataGridColumn kolumna = siatka.Columns.FirstOrDefault(k => Naglowek(k) == u.Naglowek);
            if (kolumna == null) { continue; } // kolumny już nie ma w siatce
            kolumna.DisplayIndex = Math.Min(Math.Max(u.Kolejnosc, 0), siatka.Columns.Count - 1);
            kolumna.Visibility = u.Widoczna ? Visibility.Visible : Visibility.Collapsed;
            if (u.Szerokosc > 0) { kolumna.Width = new DataGridLength(u.Szerokosc); }
        }
    }

    public static void Zapisz(DataGrid siatka, string klucz)
    {
        UIManager.Ustawienia.Kolumny ??= new Dictionary<string, List<UkladKolumny>>();
        UIManager.Ustawienia.Kolumny[klucz] = siatka.Columns.Select(k => new UkladKolumny
        {
            Naglowek = Naglowek(k),
            Kolejnosc = k.DisplayIndex,
            Widoczna = k.Visibility == Visibility.Visible,
            // Tylko szerokość przeciągnięta przez użytkownika; automatyczna zostaje automatyczna.
            Szerokosc = k.Width.IsAbsolute ? k.Width.Value : 0,
        }).ToList();
        // Układ kolumn nie jest wart komunikatu o błędzie zapisu.
        try { UIManager.Zapisz(); } catch { }
    }

    /// <summary>Menu pod wskazanym elementem: kolumny w kolejności wyświetlania, zaznaczona = widoczna.</summary>
    public static void PokazMenu(DataGrid siatka, string klucz, FrameworkElement zakotwiczenie)
    {
        ContextMenu menu = new ContextMenu
        {
            PlacementTarget = zakotwiczenie,
            Placement = PlacementMode.Bottom,
        };

        foreach (DataGridColumn kolumna in siatka.Columns.OrderBy(k => k.DisplayIndex))
        {
            DataGridColumn wkolumna = kolumna;
            MenuItem pozycja = new MenuItem
            {
                Header = Naglowek(kolumna),
                IsCheckable = true,
                IsChecked = kolumna.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
            };
            pozycja.Click += (nadawca, arg) =>
            {
                wkolumna.Visibility = pozycja.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                Zapisz(siatka, klucz);
            };
            menu.Items.Add(pozycja);
        }

        menu.IsOpen = true;
    }

    private static string Naglowek(DataGridColumn kolumna) => kolumna.Header?.ToString() ?? "";
}
