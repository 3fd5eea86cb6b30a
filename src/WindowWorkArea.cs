using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace SuiteApp
{
    /// <summary>Keeps a maximized borderless window inside the work area of the monitor it is on.</summary>
    public sealed class WindowWorkArea
    {
        const int GetMinMaxInfo = 0x0024;

        public WindowWorkArea(Window window)
        {
            window.SourceInitialized += (_, __) => HwndSource.FromHwnd(new WindowInteropHelper(window).Handle).AddHook(Hook);
        }

        static IntPtr Hook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message != GetMinMaxInfo) return IntPtr.Zero;
            var screen = WinForms.Screen.FromHandle(hwnd);
            var info = (MinMaxInfo)Marshal.PtrToStructure(lParam, typeof(MinMaxInfo));
            // Position is relative to the monitor; sizes are in device pixels like the screen's.
            info.MaxPosition = new Point32 { X = screen.WorkingArea.Left - screen.Bounds.Left, Y = screen.WorkingArea.Top - screen.Bounds.Top };
            info.MaxSize = new Point32 { X = screen.WorkingArea.Width, Y = screen.WorkingArea.Height };
            Marshal.StructureToPtr(info, lParam, false);
            return IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Point32 { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct MinMaxInfo { public Point32 Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
    }
}
