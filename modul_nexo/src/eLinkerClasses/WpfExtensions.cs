/*
 * Wraps the native window handle of a WPF visual as a Windows Forms IWin32Window, so WinForms
 * calls that take an owner window can use a WPF element's host window.
 */
using System;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows;
using System.Windows.Interop;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace modul_nexo.eLinkerClasses
{
    public static class WpfExtensions
    {
        public static IWin32Window GetIWin32Window(this Visual visual)
        {
            // The visual must already sit in an HWND-hosted window; otherwise source is null and
            // reading Handle throws.
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            return new OldWindow(source.Handle);
        }

        private class OldWindow : IWin32Window
        {
            private readonly IntPtr _handle;
            public OldWindow(IntPtr handle)
            {
                _handle = handle;
            }

            #region IWin32Window Members

            IntPtr IWin32Window.Handle => _handle;

            #endregion
        }
    }
}
