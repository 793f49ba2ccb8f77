/*
 * Plain WPF window code-behind whose constructor only builds its XAML-declared layout.
 */
using System.Windows;

namespace modul_nexo
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }
    }
}
