namespace modul_nexo.Klasy;

using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// ScrollViewer bez obsługi klawiatury przewijania — strzałki, Spacja, PgUp/PgDn nic nie przewijają.
/// </summary>
public class ScrollViewerBezKlawiatury : ScrollViewer
{
    /// <summary>
    /// Base key scrolling is skipped. Keys stay unhandled and bubble up to parent elements.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { }
}
