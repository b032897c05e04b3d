/*
 * Reports display scale factors, where 1.0 means 96 DPI, for the whole system, for the monitor
 * under a point or rectangle, and for a WPF visual. The static constructor reads the system scale
 * once, falling back to a temporary HwndSource transform, and stores it with the per-monitor
 * awareness flag. Every lookup returns that system scale when per-monitor awareness is off, no
 * monitor or presentation source is found, or the native call fails or is absent.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Tao
{
    /// <summary>
    /// DPI scale helpers for the system, single monitors and WPF visuals.
    /// </summary>
    public class Dpi
    {
        /// <summary>
        /// Native constants passed to GetDeviceCaps, MonitorFromPoint, MonitorFromRect and
        /// GetDpiForMonitor, or compared with the GetProcessDpiAwareness result.
        /// </summary>
        private const int LogPixelsX = 88;
        private const int LogPixelsY = 90;
        private const int MonitorDefaultToNearest = 2;
        private const int MdtEffectiveDpi = 0;
        private const int ProcessPerMonitorDpiAware = 2;

        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr Hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr Hwnd, IntPtr Hdc);
        [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr Hdc, int Index);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT Point, int Flags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect(ref RECT Rect, int Flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string ModuleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
        private static extern IntPtr GetProcAddress(IntPtr Module, string ProcName);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(
            IntPtr Monitor, int DpiType, out uint DpiX, out uint DpiY);

        [DllImport("shcore.dll")]
        private static extern int GetProcessDpiAwareness(IntPtr Process, out int Awareness);

        /// <summary>
        /// Runs once before any member is used, so X, Y and PerMonitor stay fixed for the process
        /// lifetime and a later system DPI change is not seen here.
        /// </summary>
        static Dpi()
        {
            var (x, y) = GetSystemDpi();

            // GetSystemDpi returns (0, 0) when the screen device context or its capabilities are
            // unavailable, which selects this fallback.
            if (x <= 0 || y <= 0)
            {
                // The throwaway window source is created only to read its device transform, whose
                // diagonal already holds the scale, e.g. 1.25 at 120 DPI; it is disposed right
                // after.
                using (var source = new HwndSource(new HwndSourceParameters()))
                {
                    if (source.CompositionTarget != null)
                    {
                        Matrix matrix = source.CompositionTarget.TransformToDevice;
                        x = (float)matrix.M11;
                        y = (float)matrix.M22;
                    }
                }
            }

            X = x;
            Y = y;
            PerMonitor = DetectPerMonitor();
        }

        public static float X { get; }
        public static float Y { get; }

        /// <summary>
        /// True when this process is Per-Monitor DPI-aware
        /// (a DpiChanged event is delivered when a window moves between monitors).
        /// </summary>
        public static bool PerMonitor { get; }

        /// <summary>
        /// The DPI scale (1.0 = 96 DPI) of the monitor showing this WPF visual.
        /// </summary>
        public static (float X, float Y) For(Visual Visual)
        {
            if (Visual != null)
            {
                PresentationSource presentation;
                // For a Window the source comes from its native handle, which is zero until the
                // handle has been created, in which case the system scale is returned.
                if (Visual is Window window)
                {
                    IntPtr handle = new WindowInteropHelper(window).Handle;
                    presentation = handle == IntPtr.Zero ? null : HwndSource.FromHwnd(handle);
                }
                else
                {
                    presentation = PresentationSource.FromVisual(Visual);
                }

                Matrix? matrix = presentation?.CompositionTarget?.TransformToDevice;
                // Only positive diagonal scales are accepted; a missing source, a missing target
                // or a degenerate transform yields the system scale.
                if (matrix is Matrix m && m.M11 > 0 && m.M22 > 0)
                {
                    return ((float)m.M11, (float)m.M22);
                }
            }

            return (X, Y);
        }

        /// <summary>
        /// The DPI scale of the monitor containing a screen point.
        /// </summary>
        public static (float X, float Y) ForPoint(System.Drawing.Point Point)
        {
            // The nearest monitor is requested, so a point lying off every screen still resolves
            // to a real monitor.
            return PerMonitor
                ? ForMonitor(MonitorFromPoint(new POINT { X = Point.X, Y = Point.Y }, MonitorDefaultToNearest))
                : (X, Y);
        }

        /// <summary>
        /// The DPI scale of the monitor with the greatest visible area for a screen rectangle.
        /// </summary>
        public static (float X, float Y) ForRect(System.Drawing.Rectangle Rectangle)
        {
            if (!PerMonitor)
            {
                return (X, Y);
            }

            // System.Drawing.Rectangle gives Right as Left plus Width and Bottom as Top plus
            // Height, matching the Win32 edge convention.
            RECT rect = new RECT
            {
                Left = Rectangle.Left,
                Top = Rectangle.Top,
                Right = Rectangle.Right,
                Bottom = Rectangle.Bottom
            };

            return ForMonitor(MonitorFromRect(ref rect, MonitorDefaultToNearest));
        }

        /// <summary>
        /// Divides the monitor's effective DPI by 96, e.g. 144 gives 1.5; a zero handle, a failing
        /// HRESULT, a zero DPI or a missing shcore export returns the system scale instead.
        /// </summary>
        private static (float X, float Y) ForMonitor(IntPtr Monitor)
        {
            if (Monitor == IntPtr.Zero)
            {
                return (X, Y);
            }

            try
            {
                if (GetDpiForMonitor(Monitor, MdtEffectiveDpi, out uint dpiX, out uint dpiY) == 0 &&
                    dpiX > 0 && dpiY > 0)
                {
                    return ((float)(dpiX / 96.0), (float)(dpiY / 96.0));
                }
            }
            catch (DllNotFoundException)
            {
                // Windows 7.
            }
            catch (EntryPointNotFoundException)
            {
            }

            return (X, Y);
        }

        /// <summary>
        /// Reads logical pixels per inch from the whole-screen device context; the finally block
        /// releases it on every path once obtained, and failure returns zeros rather than a default
        /// so the caller can detect it.
        /// </summary>
        private static (float X, float Y) GetSystemDpi()
        {
            IntPtr desktop = GetDC(IntPtr.Zero);
            if (desktop == IntPtr.Zero)
            {
                return (0, 0);
            }

            try
            {
                int dpiX = GetDeviceCaps(desktop, LogPixelsX);
                int dpiY = GetDeviceCaps(desktop, LogPixelsY);
                return dpiX > 0 && dpiY > 0 ? ((float)(dpiX / 96.0), (float)(dpiY / 96.0)) : (0, 0);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, desktop);
            }
        }

        /// <summary>
        /// Reports true only when user32 exports GetDpiForWindow, the process reports per-monitor
        /// awareness, and the WPF switch disabling DPI-change scaling is unset or false; a missing
        /// library or export reports false.
        /// </summary>
        private static bool DetectPerMonitor()
        {
            try
            {
                IntPtr user32 = GetModuleHandle("user32.dll");
                if (user32 == IntPtr.Zero || GetProcAddress(user32, "GetDpiForWindow") == IntPtr.Zero)
                {
                    return false;
                }

                return GetProcessDpiAwareness(IntPtr.Zero, out int awareness) == 0 &&
                       awareness == ProcessPerMonitorDpiAware &&
                       !(AppContext.TryGetSwitch(
                             "Switch.System.Windows.DoNotScaleForDpiChanges", out bool disabled) && disabled);
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sequential layout keeps X then Y in the order MonitorFromPoint expects when the struct
        /// is passed by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Sequential layout keeps the four edges in the order MonitorFromRect expects when the
        /// struct is passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
