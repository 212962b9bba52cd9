/*
 * Floating dark panel with an orientation list, an aspect-ratio list and an off button, reporting
 * through the Changed and OffClicked events. Listeners respond by reading Orientation, Ratio and
 * Aspect. Switching orientation swaps the ratio preset list and reselects its second entry, so
 * Changed can fire several times for one user action. Placement goes through Win32 SetWindowPos
 * once the native handle exists, and falls back to WPF Left and Top before that.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace LuchRenderPlugin
{
    /// <summary>
    /// Маленькая плавающая панель рядом с кадром: форм-фактор (альбом/портрет) + вкл/выкл.
    /// </summary>
    public class CropControlWindow : Window
    {
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_HIDE = 0;
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOACTIVATE = 0x0010;
        private const int SWP_SHOWWINDOW = 0x0040;
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        private ComboBox _orientation, _ratio;
        /// <summary>
        /// Raised after any orientation or ratio selection change; listeners re-read the properties
        /// rather than receiving values.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Raised only by the off button; the panel does not hide itself.
        /// </summary>
        public event Action OffClicked;

        /// <summary>
        /// Any index other than 1, including -1 for no selection, counts as landscape.
        /// </summary>
        public string Orientation => _orientation.SelectedIndex == 1 ? "portrait" : "landscape";
        /// <summary>Список пресетов зависит от ориентации окна: альбом 16/9 (↔ портрет 9/16).</summary>
        public string Ratio => (_ratio.SelectedItem as string) ?? "16:9";
        /// <summary>
        /// Examples: "21:9" gives 2.333 and "9:16" gives 0.5625. An unparsable first part falls
        /// back to 16, and a missing, unparsable or zero second part falls back to 9, so the
        /// division never has a zero divisor.
        /// </summary>
        public double Aspect { get { var p = Ratio.Split(':'); double a = double.TryParse(p[0], out var x) ? x : 16, b = p.Length > 1 && double.TryParse(p[1], out var y) && y != 0 ? y : 9; return a / b; } }
        /// <summary>
        /// Index 1 of each list (16:9 and 9:16) is the default that the constructor and the
        /// orientation handler select.
        /// </summary>
        private static readonly string[] Landscape = { "4:3", "16:9", "2:1", "3:2", "1:1", "21:9" };
        private static readonly string[] Portrait = { "3:4", "9:16", "1:2", "2:3", "1:1" };

        public CropControlWindow()
        {
            Title = "Кадр";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Background = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22));

            var grid = new Grid { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _orientation = new ComboBox { Width = 96, Margin = new Thickness(0, 0, 6, 0), ItemsSource = new[] { "Альбом", "Портрет" }, SelectedIndex = 0 };
            _ratio = new ComboBox { Width = 78, Margin = new Thickness(0, 0, 6, 0), ItemsSource = Landscape, SelectedIndex = 1 };
            var off = new Button { Content = "Выключить", Padding = new Thickness(10, 2, 10, 2), ToolTip = "Выключить кадр" };

            _orientation.SelectionChanged += delegate {
                bool p = _orientation.SelectedIndex == 1;
                _ratio.ItemsSource = p ? Portrait : Landscape;
                // Min keeps the index valid even if a list ever held a single item.
                _ratio.SelectedIndex = Math.Min(1, _ratio.Items.Count - 1);
                Raise();
            };
            _ratio.SelectionChanged += delegate { Raise(); };
            // The handler is copied to a local before the null check, so an unsubscribe between
            // check and call cannot leave a null to invoke. Raise uses the same pattern.
            off.Click += delegate { var h = OffClicked; if (h != null) h(); };

            Grid.SetColumn(_orientation, 0); grid.Children.Add(_orientation);
            Grid.SetColumn(_ratio, 1); grid.Children.Add(_ratio);
            Grid.SetColumn(off, 2); grid.Children.Add(off);
            Content = grid;
        }

        private void Raise() { var h = Changed; if (h != null) h(); }

        public void HideNow()
        {
            try { var h = new System.Windows.Interop.WindowInteropHelper(this).Handle; if (h != IntPtr.Zero) ShowWindow(h, SW_HIDE); }
            catch { }
        }
        public void ShowNow()
        {
            try { var h = new System.Windows.Interop.WindowInteropHelper(this).Handle; if (h != IntPtr.Zero) ShowWindow(h, SW_SHOWNOACTIVATE); }
            catch { }
        }

        /// <summary>Прибить панельку к нижне-левому углу окружения вьюпорта.</summary>
        public void PlaceBottomLeft(int areaX, int areaY, int areaH)
        {
            // ActualHeight is 0 before the first layout pass, so 34 px stands in as the panel's
            // height.
            double own = ActualHeight > 0 ? ActualHeight : 34;
            // Example: areaY 100, areaH 600 and height 34 give y = 656, putting the panel's bottom
            // 10 px above the area's bottom and 8 px in from its left edge.
            int y = (int)(areaY + areaH - own - 10);
            MoveTo(areaX + 8, y);
        }

        public void MoveTo(int x, int y)
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // SWP_NOSIZE keeps the size chosen by SizeToContent, so the zero width and height are
            // ignored. Without a handle the position is stored in Left and Top instead.
            if (h != IntPtr.Zero) SetWindowPos(h, HWND_TOPMOST, x, y, 0, 0, (uint)(SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW));
            else { Left = x; Top = y; }
        }
    }
}
