/*
 * Lets WPF code pass a window to Windows Forms APIs that expect an IWin32Window. GetIWin32Window
 * takes the HwndSource behind the visual and wraps its native handle in a small adapter class.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace modul_nexo.eLinkerClasses
{
    public static class WpfExtensions
    {

        public static System.Windows.Forms.IWin32Window GetIWin32Window(this Visual visual)
        {
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            // The handle is read once, here, and the adapter keeps that value.
            System.Windows.Forms.IWin32Window win = new OldWindow(source.Handle);
            return win;
        }
        private class OldWindow : System.Windows.Forms.IWin32Window
        {
            private readonly System.IntPtr _handle;
            public OldWindow(System.IntPtr handle)
            {
                _handle = handle;
            }
            System.IntPtr System.Windows.Forms.IWin32Window.Handle
            {
                get { return _handle; }
            }
        }

    }
}
