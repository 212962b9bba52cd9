/*
 * Draws a borderless, transparent, always-on-top window over the viewport that outlines a frame
 * rectangle and marks rule-of-thirds lines and a small red centre cross. The window never takes
 * input: WPF hit testing is off, and once the native handle exists the SourceInitialized handler
 * adds extended styles so Windows routes clicks to the window beneath. Place moves and resizes the
 * native window and rebuilds all the shapes in window coordinates, so it must be called again
 * whenever the viewport or frame changes. HideNow and ShowNow toggle visibility directly through
 * Win32 without activating the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace LuchRenderPlugin
{
    public class CropOverlayWindow : Window
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SWP_NOACTIVATE = 0x0010;
        private const int SWP_SHOWWINDOW = 0x0040;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// The Win32 sentinel that tells SetWindowPos to put the window in the topmost z-order
        /// band.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

        private Canvas _root;
        private Path _dim;
        private Rectangle _frame;
        /// <summary>
        /// Indices 0 and 1 are vertical lines at one and two thirds of the frame width; indices 2
        /// and 3 are horizontal lines at the same fractions of the height.
        /// </summary>
        private Line[] _thirds = new Line[4];
        private Line _crossH, _crossV;

        public CropOverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            IsHitTestVisible = false;         // всегда сквозное, клики идут в Renga
            WindowStartupLocation = WindowStartupLocation.Manual;

            _root = new Canvas();
            _dim = new Path { Fill = Brushes.Transparent };
            _frame = new Rectangle { Stroke = Brushes.Black, StrokeThickness = 3, Fill = Brushes.Transparent };
            // _dim is added first so it sits beneath the frame and guide lines; its shape is
            // filled in by Place.
            _root.Children.Add(_dim);
            _root.Children.Add(_frame);
            for (int i = 0; i < 4; i++)
            {
                _thirds[i] = new Line { Stroke = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), StrokeThickness = 1, IsHitTestVisible = false };
                _root.Children.Add(_thirds[i]);
            }
            var cross = new SolidColorBrush(Color.FromRgb(229, 26, 26));
            _crossH = new Line { Stroke = cross, StrokeThickness = 1, IsHitTestVisible = false };
            _crossV = new Line { Stroke = cross, StrokeThickness = 1, IsHitTestVisible = false };
            _root.Children.Add(_crossH); _root.Children.Add(_crossV);
            Content = _root;

            // Extended window styles need a native handle, which first exists at
            // SourceInitialized, so this cannot run directly in the constructor.
            SourceInitialized += (s, e) => MakeClickThrough(this);
        }

        /// <summary>
        /// Позиционирует оверлей в окружении вьюпорта; frameRect — прямоугольник кадра в
        /// координатах этого же окна (пиксели).
        /// </summary>
        public void Place(int x, int y, int w, int h, double frameLeft, double frameTop, double frameW, double frameH)
        {
            // A zero or negative area leaves the window where it was and keeps the previous
            // shapes.
            if (w <= 0 || h <= 0) return;
            // SWP_NOACTIVATE leaves focus with the host application, and SWP_SHOWWINDOW makes the
            // window visible if it was hidden.
            SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                HWND_TOPMOST, x, y, w, h, (uint)(SWP_NOACTIVATE | SWP_SHOWWINDOW));
            _root.Width = w; _root.Height = h;
            var full = new RectangleGeometry(new Rect(0, 0, w, h));
            // Sizes are clamped to at least 1 so a degenerate frame still yields a valid
            // rectangle; for example, frameW 0 gives a 1-pixel-wide hole.
            var hole = new RectangleGeometry(new Rect(frameLeft, frameTop,
                Math.Max(1, frameW), Math.Max(1, frameH)));
            // Exclude subtracts the frame from the whole window, leaving a ring-shaped region
            // around the frame.
            _dim.Data = Geometry.Combine(full, hole, GeometryCombineMode.Exclude, null);

            Canvas.SetLeft(_frame, frameLeft); Canvas.SetTop(_frame, frameTop);
            _frame.Width = Math.Max(1, frameW); _frame.Height = Math.Max(1, frameH);

            // These edges use the unclamped sizes, unlike the hole and _frame above.
            double right = frameLeft + frameW, bottom = frameTop + frameH;
            // Example: frameLeft 100 and frameW 300 put the vertical thirds at x = 200 and x =
            // 300.
            double t1x = frameLeft + frameW / 3.0, t2x = frameLeft + frameW * 2.0 / 3.0;
            double t1y = frameTop + frameH / 3.0, t2y = frameTop + frameH * 2.0 / 3.0;
            _thirds[0].X1 = t1x; _thirds[0].Y1 = frameTop; _thirds[0].X2 = t1x; _thirds[0].Y2 = bottom;
            _thirds[1].X1 = t2x; _thirds[1].Y1 = frameTop; _thirds[1].X2 = t2x; _thirds[1].Y2 = bottom;
            _thirds[2].X1 = frameLeft; _thirds[2].Y1 = t1y; _thirds[2].X2 = right; _thirds[2].Y2 = t1y;
            _thirds[3].X1 = frameLeft; _thirds[3].Y1 = t2y; _thirds[3].X2 = right; _thirds[3].Y2 = t2y;

            double cx = frameLeft + frameW / 2, cy = frameTop + frameH / 2;
            // Half-length of each cross arm is 3% of the shorter frame side, at least 4 px. A
            // 600×400 frame gives 12; a 100×80 frame gives 2.4, which is raised to 4.
            double s = Math.Max(4, Math.Min(frameW, frameH) * 0.03);
            _crossH.X1 = cx - s; _crossH.Y1 = cy; _crossH.X2 = cx + s; _crossH.Y2 = cy;
            _crossV.X1 = cx; _crossV.Y1 = cy - s; _crossV.X2 = cx; _crossV.Y2 = cy + s;
        }

        /// <summary>Синхронно спрятать окно до следующего кадра WPF (сброс стейла DWM).</summary>
        public void HideNow()
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // The handle is zero until the window has been initialised, and the call is then
                // skipped.
                if (h != IntPtr.Zero) ShowWindow(h, SW_HIDE);
            }
            catch { }
        }
        public void ShowNow()
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // SW_SHOWNOACTIVATE shows the window without taking focus from the host.
                if (h != IntPtr.Zero) ShowWindow(h, SW_SHOWNOACTIVATE);
            }
            catch { }
        }

        private static void MakeClickThrough(Window w)
        {
            var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            int ex = GetWindowLong(h, GWL_EXSTYLE);
            // The existing style bits are kept and these are ORed in. TRANSPARENT with LAYERED
            // lets mouse input fall through, NOACTIVATE stops clicks from focusing it, and
            // TOOLWINDOW keeps it out of the task switcher.
            SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        }
    }
}
