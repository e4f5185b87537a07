/*
 * Reads the screen's horizontal and vertical DPI by querying the whole-screen device context
 * through Win32 GDI calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace xyss_lanucher_54
{
    public class WindowUtil
    {
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        //读取屏幕DPI
        public static Point GetDpiByWin32()
        {
            // A zero window handle gives the entire screen's device context, which has to be
            // released afterwards with the same zero handle.
            IntPtr hdc = GetDC(IntPtr.Zero);
            var dpi = new Point(GetDeviceCaps(hdc, LOGPIXELSX), GetDeviceCaps(hdc, LOGPIXELSY));
            ReleaseDC(IntPtr.Zero, hdc);
            return dpi;
        }
    }
}
