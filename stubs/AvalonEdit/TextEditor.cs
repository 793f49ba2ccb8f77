// Zastępstwo edytora AvalonEdit (ICSharpCode.AvalonEdit.TextEditor), którego nie ma w dostępnych tu pakietach.
// Tylko to, czego używają widoki: Text, TextChanged, ShowLineNumbers, WordWrap, SyntaxHighlighting.
// Edycja idzie zwykłym polem tekstowym WPF; numery wierszy są rysowane obok; składnia nie jest kolorowana
// (SyntaxHighlighting tylko przechowuje nazwę, np. "HTML").
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : UserControl
    {
        private readonly TextBox _pole = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        private readonly TextBlock _numery = new TextBlock { Foreground = Brushes.Gray, TextAlignment = TextAlignment.Right, Margin = new Thickness(4, 0, 6, 0) };
        private readonly TranslateTransform _przesuniecie = new TranslateTransform();
        private readonly Canvas _margines = new Canvas { ClipToBounds = true, Visibility = Visibility.Collapsed };

        public TextEditor()
        {
            _numery.RenderTransform = _przesuniecie;
            _margines.Children.Add(_numery);
            DockPanel.SetDock(_margines, Dock.Left);
            DockPanel panel = new DockPanel();
            panel.Children.Add(_margines);
            panel.Children.Add(_pole);
            Content = panel;

            _pole.TextChanged += (s, e) =>
            {
                TextChanged?.Invoke(this, EventArgs.Empty);
                // Numery po ułożeniu tekstu — dopiero wtedy pole zna swoje wiersze.
                Dispatcher.BeginInvoke(new Action(PokazNumery), DispatcherPriority.Background);
            };
            // Margines przewija się razem z tekstem; zmiana wysokości treści (zawijanie) przelicza numery.
            _pole.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) =>
            {
                _przesuniecie.Y = -e.VerticalOffset;
                if (e.ExtentHeightChange != 0 || e.ViewportWidthChange != 0) PokazNumery();
            }));
        }

        public event EventHandler TextChanged;

        public string Text
        {
            get => _pole.Text;
            set => _pole.Text = value ?? "";
        }

        private bool _numeryWierszy;
        public bool ShowLineNumbers
        {
            get => _numeryWierszy;
            set { _numeryWierszy = value; _margines.Visibility = value ? Visibility.Visible : Visibility.Collapsed; PokazNumery(); }
        }

        public bool WordWrap
        {
            get => _pole.TextWrapping == TextWrapping.Wrap;
            set
            {
                _pole.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
                _pole.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            }
        }

        /// <summary>Nazwa podświetlania składni z XAML (np. "HTML"); zastępstwo jej nie stosuje.</summary>
        public string SyntaxHighlighting { get; set; }

        /// <summary>
        /// Numer przy każdym wierszu tekstu; wiersz zawinięty (nie zaczyna się po znaku nowej linii) ma pusty margines.
        /// </summary>
        private void PokazNumery()
        {
            if (!_numeryWierszy) return;
            string tekst = _pole.Text;
            // Przed pierwszym ułożeniem pole nie zna wierszy ekranowych — liczone są wtedy wiersze tekstu.
            int wiersze = _pole.LineCount;
            StringBuilder numery = new StringBuilder();
            int numer = 0;
            if (wiersze < 0)
            {
                foreach (string _ in tekst.Split('\n')) numery.Append(++numer).Append('\n');
            }
            else
            {
                for (int i = 0; i < wiersze; i++)
                {
                    int poczatek = _pole.GetCharacterIndexFromLineIndex(i);
                    numery.Append(poczatek <= 0 || tekst[poczatek - 1] == '\n' ? (++numer).ToString() : "").Append('\n');
                }
            }
            _numery.Text = numery.ToString().TrimEnd('\n');
            _numery.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _margines.Width = _numery.DesiredSize.Width;
        }
    }
}
