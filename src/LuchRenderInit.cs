/*
 * Adds the plugin's toolbar commands to the Renga primary panel and drives their windows. Each
 * command is an action wired through an ActionEventSource: render, catalog, mask, orientation, the
 * ratio menu and the API key. The render path hides the mask, captures the largest visible Renga
 * child window inside fixed margins, scales it to 2400 px on the long side, and hands it to
 * WebRenderWindow as base64 PNG. The selected ratio and orientation live in shared fields, so the
 * render window and the frame overlay follow the same choice. While the mask is on, a 250 ms
 * DispatcherTimer repositions or hides the overlay as Renga moves, loses focus or is minimized.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using Renga;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace LuchRenderPlugin
{
    /// <summary>
    /// Renga creates and holds this class; Initialize builds the UI once and Stop tears it down,
    /// and all handlers run on the host's UI thread through the event sources.
    /// </summary>
    public class LuchRenderInit : IPlugin
    {
        private Renga.Application _rengaApp;
        private WebRenderWindow _currentWebWindow;
        private WebCatalogWindow _catalogWindow;
        /// <summary>
        /// Static so the last measured client size outlives one render window; it is passed to each
        /// new WebRenderWindow through SetCropInfo and stays 0×0 until the first capture.
        /// </summary>
        private static int _lastClientW;
        private static int _lastClientH;
        private bool _cropEnabled;
        /// <summary>
        /// True only while CaptureAndResizeRengaWindow runs; UpdateCropUi treats it as "Renga not
        /// in front" so the mask stays hidden.
        /// </summary>
        private bool _capturing;
        private CropOverlayWindow _cropOverlay;
        private CropControlWindow _cropControl;
        private DispatcherTimer _cropTimer;
        /// <summary>
        /// Remembers the last front/back state seen by UpdateCropUi, only to log changes; starting
        /// at true means the first tick logs only when Renga is not in front.
        /// </summary>
        private bool _lastShownState = true;

        /// <summary>
        /// Menu entries and parse input for AspectFor; every value must be "A:B" with positive
        /// numbers, or AspectFor falls back to 16:9.
        /// </summary>
        private static readonly string[] RatiosLandscape = new[] { "4:3", "16:9", "2:1", "3:2", "1:1", "21:9" };
        private static readonly string[] RatiosPortrait = new[] { "3:4", "9:16", "1:2", "2:3", "1:1" };

        // The `Initialize` method is the entry point called by Renga host when plugin is loaded.
        public bool Initialize(string pluginFolder)
        {
            // Any exception from building the UI is written to InitError.txt and reported to the
            // host as a failed load (false) instead of propagating.
            try
            {
                return DoInitialize(pluginFolder);
            }
            catch (Exception ex)
            {
                // If creating this folder or writing the file throws, that exception leaves
                // Initialize unhandled.
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LuchRender");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "InitError.txt"),
                    "Ошибка при запуске плагина:\n" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Creates every toolbar action, wires its handler and adds the panel last, so the panel
        /// reaches Renga only after all buttons and menu items exist.
        /// </summary>
        private bool DoInitialize(string pluginFolder)
        {
            // The Renga application object is kept for the main window handle (owner of the render
            // window, minimize check) and is passed to the catalog window.
            _rengaApp = new ApplicationClass();
            var ui = _rengaApp.UI;

            // -------------------------------------------------------------
            // Toolbar panel
            // -------------------------------------------------------------
            var panel = ui.CreateUIPanelExtension();

            // Render button (opens the interactive render window)
            var renderAction = ui.CreateAction();
            renderAction.DisplayName = "Рендер";
            string renderIconPath = Path.Combine(pluginFolder, "render.png");
            if (File.Exists(renderIconPath))
            {
                var renderIcon = ui.CreateImage();
                renderIcon.LoadFromFile(renderIconPath);
                renderAction.Icon = renderIcon;
            }
            var renderSource = new ActionEventSource(renderAction);
            // An empty key stops the render before any capture and opens the key window instead.
            renderSource.Triggered += (s, e) =>
            {
                string currentApiKey = ApiKeyManager.GetKey();
                if (string.IsNullOrEmpty(currentApiKey))
                {
                    ui.ShowMessageBox(MessageIcon.MessageIcon_Warning, "Luch Render", "Сначала введите API ключ!");
                    ApiKeyManager.ShowWindow();
                    return;
                }

                // Turns the mask off (not just hides it), so the capture below does not bring it
                // back and the frame stays off after the render window opens.
                HideCropFrame();

                string captureFile = "";
                // A second click with the window already open resends the current ratio and
                // recaptures into the same window instead of opening another.
                if (_currentWebWindow != null)
                {
                    _currentWebWindow.SetCropSelection(_lastOrientation, _lastRatio);
                    RefreshRender(pluginFolder);
                    return;
                }
                else
                {
                    // The capture runs before the HTML check, so a missing renga3d.html still
                    // leaves the JPEG written in the app data folder.
                    captureFile = CaptureAndResizeRengaWindow(pluginFolder);
                    if (string.IsNullOrEmpty(captureFile))
                    {
                        ui.ShowMessageBox(MessageIcon.MessageIcon_Warning, "Luch Render", "Не удалось сделать снимок. Откройте 3D или 2D вид!");
                        return;
                    }
                }

                string htmlPath = Path.Combine(pluginFolder, "renga3d.html");
                if (!File.Exists(htmlPath))
                {
                    ui.ShowMessageBox(MessageIcon.MessageIcon_Error, "Ошибка", "Файл веб-интерфейса renga3d.html не найден!");
                    return;
                }

                // The callback lets the window ask for a fresh capture itself; the saved
                // orientation and ratio start it on the same frame as the mask.
                _currentWebWindow = new WebRenderWindow(htmlPath, captureFile, currentApiKey, pluginFolder, () => RefreshRender(pluginFolder), _lastOrientation, _lastRatio);
                // Owning the window by Renga's main HWND keeps it above Renga and tied to it when
                // Renga is minimized.
                new WindowInteropHelper(_currentWebWindow).Owner = new System.IntPtr(_rengaApp.GetMainWindowHandle());
                // Clearing the field on close is what lets the next render click create a new
                // window instead of refreshing a closed one.
                _currentWebWindow.Closed += (senderArgs, evArgs) =>
                {
                    _currentWebWindow = null;
                };

                // Размер клиентской области Renga для окна рендера.
                _currentWebWindow.SetCropInfo(_lastClientW, _lastClientH);
                _currentWebWindow.Show();
            };
            // Every ActionEventSource is kept in _eventSources so it stays referenced while the
            // plugin lives; a source dropped here would no longer be held by the plugin.
            _eventSources.Add(renderSource);
            panel.AddToolButton(renderAction);

            // API Key button
            var apiAction = ui.CreateAction();
            apiAction.DisplayName = "API ключ";
            string keyIconPath = Path.Combine(pluginFolder, "key.png");
            if (File.Exists(keyIconPath))
            {
                var keyIcon = ui.CreateImage();
                keyIcon.LoadFromFile(keyIconPath);
                apiAction.Icon = keyIcon;
            }
            // This action is never added as its own tool button; it appears only as the last item
            // of the format dropdown.
            var apiSource = new ActionEventSource(apiAction);
            apiSource.Triggered += (s, e) => ApiKeyManager.ShowWindow();
            _eventSources.Add(apiSource);

            // Catalog 3D button
            var catalogAction = ui.CreateAction();
            catalogAction.DisplayName = "Каталог 3D";
            string catalogIconPath = Path.Combine(pluginFolder, "catalog.png");
            if (File.Exists(catalogIconPath))
            {
                var catIcon = ui.CreateImage();
                catIcon.LoadFromFile(catalogIconPath);
                catalogAction.Icon = catIcon;
            }
            var catalogSource = new ActionEventSource(catalogAction);
            catalogSource.Triggered += (s, e) =>
            {
                HideCropFrame();
                string currentApiKey = ApiKeyManager.GetKey();
                if (string.IsNullOrEmpty(currentApiKey))
                {
                    ui.ShowMessageBox(MessageIcon.MessageIcon_Warning, "Luch Render", "Сначала введите API ключ!");
                    ApiKeyManager.ShowWindow();
                    return;
                }
                if (!File.Exists(Path.Combine(pluginFolder, "catalog.html")))
                {
                    ui.ShowMessageBox(MessageIcon.MessageIcon_Error, "Luch Render", "Файл каталога catalog.html не найден!");
                    return;
                }
                // IsLoaded is false after the window closes, so a stale reference also leads to a
                // new window rather than Activate on a closed one.
                if (_catalogWindow != null && _catalogWindow.IsLoaded)
                {
                    _catalogWindow.Activate();
                    return;
                }
                PluginLog.Write("catalog: создаю окно");
                // Unlike the render window, no owner is set here.
                _catalogWindow = new WebCatalogWindow(_rengaApp, pluginFolder, currentApiKey);
                _catalogWindow.Closed += (cs, ce) =>
                {
                    _catalogWindow = null;
                    PluginLog.Write("catalog: окно закрыто");
                };
                PluginLog.Write("catalog: показываю окно");
                _catalogWindow.Show();
                PluginLog.Write("catalog: окно показано");
            };
            _eventSources.Add(catalogSource);
            panel.AddToolButton(catalogAction);

            // Mask toggle button
            var toggleAction = ui.CreateAction();
            toggleAction.DisplayName = "Маска";
            toggleAction.ToolTip = "Показать или скрыть рамку кадра";
            string toggleIconPath = Path.Combine(pluginFolder, "toggle.png");
            if (File.Exists(toggleIconPath))
            {
                var toggleIcon = ui.CreateImage();
                toggleIcon.LoadFromFile(toggleIconPath);
                toggleAction.Icon = toggleIcon;
            }
            var toggleSource = new ActionEventSource(toggleAction);
            toggleSource.Triggered += (s2, e2) => ToggleCropFrame();
            _eventSources.Add(toggleSource);
            panel.AddToolButton(toggleAction);

            // Orientation toggle button
            var orientAction = ui.CreateAction();
            orientAction.DisplayName = "Ориентация";
            orientAction.ToolTip = "Ландшафт / портрет";
            string orientIconPath = Path.Combine(pluginFolder, "orientation.png");
            if (File.Exists(orientIconPath))
            {
                var orientIcon = ui.CreateImage();
                orientIcon.LoadFromFile(orientIconPath);
                orientAction.Icon = orientIcon;
            }
            var orientSource = new ActionEventSource(orientAction);
            // Orientation is derived from the swapped ratio, so "1:1" stays "1:1" and always ends
            // up landscape, even if the portrait 1:1 item was picked.
            orientSource.Triggered += (s2, e2) =>
            {
                // Переключаем текущее соотношение между его портретной и
                // ландшафтной записью (16:9 ⇄ 9:16), не меняя сами списки.
                _lastRatio = SwapRatio(_lastRatio);
                // Called before the orientation changes because the menu checks depend only on the
                // ratio string.
                UpdateRatioChecks();
                _lastOrientation = OrientationFor(_lastRatio);
                PluginLog.Write($"frame: ориентация {_lastOrientation}, соотношение {_lastRatio}");
                UpdateCropGeometry();
                if (_currentWebWindow != null)
                    _currentWebWindow.SetCropSelection(_lastOrientation, _lastRatio);
            };
            _eventSources.Add(orientSource);
            panel.AddToolButton(orientAction);

            // Format dropdown
            Renga.IDropDownButton AddFormatItems(System.Guid id, string[] list, string title)
            {
                var formatDd = ui.CreateDropDownButton();
                formatDd.ToolTip = "Соотношение сторон кадра";
                string ratioIconPath = Path.Combine(pluginFolder, "ratio.png");
                if (File.Exists(ratioIconPath))
                {
                    var fdIcon = ui.CreateImage();
                    fdIcon.LoadFromFile(ratioIconPath);
                    formatDd.Icon = fdIcon;
                }

                // A disabled action used as a group title in the dropdown.
                var header = ui.CreateAction();
                header.DisplayName = title;
                header.Enabled = false;
                formatDd.AddAction(header);

                foreach (var r in list)
                {
                    string captured = r;
                    var fa = ui.CreateAction();
                    fa.DisplayName = captured;
                    fa.Checkable = true;
                    // Registered by ratio text, so a ratio present in both lists ("1:1") has two
                    // entries, and UpdateRatioChecks ticks both.
                    _ratioItems.Add(Tuple.Create(captured, fa));
                    var src = new ActionEventSource(fa);
                    src.Triggered += (_, _2) => 
                    {
                        _lastRatio = captured;
                        UpdateRatioChecks();
                        // Landscape items derive orientation from the ratio; with this list all
                        // give landscape (1:1 has aspect 1.0, which is not below 1).
                        _lastOrientation = OrientationFor(captured);
                        PluginLog.Write($"frame: соотношение {captured} ({_lastOrientation})");
                        UpdateCropGeometry();
                        if (_currentWebWindow != null)
                            _currentWebWindow.SetCropSelection(_lastOrientation, _lastRatio);
                    };
                    _eventSources.Add(src);
                    formatDd.AddAction(fa);
                }
                return formatDd;
            }

            // Ландшафтная группа
            var formatDropDown = AddFormatItems(System.Guid.Empty, RatiosLandscape, "Ландшафтная ориентация");
            formatDropDown.AddSeparator();

            // Портретная группа
            var headerPortrait = ui.CreateAction();
            headerPortrait.DisplayName = "Портретная ориентация";
            headerPortrait.Enabled = false;
            formatDropDown.AddAction(headerPortrait);

            // Same construction as AddFormatItems, repeated here so these items can force
            // "portrait".
            foreach (var r in RatiosPortrait)
            {
                string captured = r;
                var fa = ui.CreateAction();
                fa.DisplayName = captured;
                fa.Checkable = true;
                _ratioItems.Add(Tuple.Create(captured, fa));
                var src = new ActionEventSource(fa);
                src.Triggered += (_, _2) => 
                {
                    _lastRatio = captured;
                    UpdateRatioChecks();
                    // Forced instead of derived, so portrait "1:1" yields portrait while landscape
                    // "1:1" yields landscape for the same ratio string.
                    _lastOrientation = "portrait";
                    PluginLog.Write($"frame: соотношение {captured} (portrait)");
                    UpdateCropGeometry();
                    if (_currentWebWindow != null)
                        _currentWebWindow.SetCropSelection(_lastOrientation, _lastRatio);
                };
                _eventSources.Add(src);
                formatDropDown.AddAction(fa);
            }

            formatDropDown.AddSeparator();
            var settingsHeader = ui.CreateAction();
            settingsHeader.DisplayName = "Настройки";
            settingsHeader.Enabled = false;
            formatDropDown.AddAction(settingsHeader);

            apiAction.ToolTip = "Luch Render: API ключ";
            // Reuses the API key action and its event source from above, so the settings item
            // opens the same key window.
            formatDropDown.AddAction(apiAction);

            panel.AddDropDownButton(formatDropDown);
            // Runs once all items exist so the default "16:9" shows as checked from the start.
            UpdateRatioChecks();

            _rengaApp.UI.AddExtensionToPrimaryPanel(panel);

            return true;
        }

        /// <summary>
        /// Сворачивает окно рендера, делает новый снимок Renga и передаёт его в окно.
        /// </summary>
        private void RefreshRender(string pluginFolder)
        {
            // Does nothing without an open render window; the window's own refresh callback
            // reaches this only while it is open.
            if (_currentWebWindow == null) return;

            // The window is minimized first so it is off the screen area that CopyFromScreen
            // reads; the 300 ms one-shot timer gives it time to go before capturing.
            _currentWebWindow.WindowState = WindowState.Minimized;
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(300);
            // Stopping on the first tick makes the timer fire once; each refresh creates its own
            // timer.
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                string image = CaptureAndResizeRengaWindow(pluginFolder);
                if (!string.IsNullOrEmpty(image) && _currentWebWindow != null)
                    _currentWebWindow.UpdateImage(image);
                if (_currentWebWindow != null)
                {
                    _currentWebWindow.WindowState = WindowState.Normal;
                    _currentWebWindow.Activate();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Owns the event sources for the plugin's lifetime; Stop clears it.
        /// </summary>
        private readonly List<ActionEventSource> _eventSources = new List<ActionEventSource>();
        /// <summary>
        /// Shared by the mask, the menu checks and the render window; changed only by the ratio
        /// items, the orientation button and the frame panel.
        /// </summary>
        private string _lastOrientation = "landscape";
        private string _lastRatio = "16:9";

        /// <summary>Пункты меню с форматами кадра.</summary>
        private readonly List<Tuple<string, Renga.IAction>> _ratioItems = new List<Tuple<string, Renga.IAction>>();

        /// <summary>
        /// Обновляет галочку Checked у каждого item меню в соответствии с текущим
        /// выбранным соотношением.
        /// </summary>
        private void UpdateRatioChecks()
        {
            // Checks by string equality, so any entry whose text equals _lastRatio is ticked and
            // all others are cleared.
            foreach (var item in _ratioItems)
            {
                // Each item has its own try, so one failing Checked setter does not stop the rest.
                try { item.Item2.Checked = (item.Item1 == _lastRatio); }
                catch { }
            }
        }

        /// <summary>Меняет местами части соотношения сторон (16:9 → 9:16).</summary>
        private static string SwapRatio(string ratio)
        {
            // Returns the halves swapped when both are non-empty: "16:9" gives "9:16", "1:1" gives
            // "1:1"; null, "" or "4" come back unchanged.
            try
            {
                string[] p = (ratio ?? "").Split(':');
                if (p.Length == 2 && p[0].Length > 0 && p[1].Length > 0)
                    return p[1] + ":" + p[0];
            }
            catch { }
            return ratio;
        }

        /// <summary>Ориентация по соотношению сторон: шире 1:1 — ландшафт, иначе портрет.</summary>
        private static string OrientationFor(string ratio)
        {
            // Aspect exactly 1.0 counts as landscape, e.g. "1:1" gives 1.0, which is not below 1.
            return AspectFor(ratio) < 1.0 ? "portrait" : "landscape";
        }

        /// <summary>Пропорция сторон из строки 'A:B' (16:9 → 1.777…).</summary>
        private static double AspectFor(string ratio)
        {
            try
            {
                // A null ratio parses as "16:9"; a bad number throws and reaches the 16:9
                // fallback.
                string[] p = (ratio ?? "16:9").Split(':');
                double w = double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture);
                // A single number uses 9 as the height, so "4" gives 4/9 ≈ 0.444, which is
                // portrait.
                double h = p.Length > 1
                    ? double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture)
                    : 9;
                // Zero or negative parts skip this return, so "0:5" also falls back to 16/9 ≈
                // 1.778.
                if (w > 0 && h > 0) return w / h;
            }
            catch { }
            return 16.0 / 9.0;
        }

        // =============================================================
        // Маска кадра
        // =============================================================

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hwndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        /// <summary>
        /// Callback type for EnumChildWindows; returning true continues the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        /// <summary>
        /// Field layouts match the Win32 POINT and RECT, which is what the P/Invoke signatures
        /// above marshal.
        /// </summary>
        public struct POINT { public int x, y; }

        public struct RECT { public int Left, Top, Right, Bottom; }

        // Отступы рамки от краёв клиентской области Renga (в экранных пикселях).
        private const int CropTop = 90;
        /// <summary>
        /// These margins shape both the mask frame and the capture area.
        /// </summary>
        private const int CropRight = 250;
        private const int CropLeft = 96;
        private const int CropBottom = 2;

        /// <summary>
        /// Creates the 250 ms timer only once and reuses it; HideCropFrame stops it, and each show
        /// restarts it and updates at once.
        /// </summary>
        private void StartCropUi()
        {
            try
            {
                if (_cropTimer == null)
                {
                    _cropTimer = new DispatcherTimer();
                    _cropTimer.Interval = TimeSpan.FromMilliseconds(250);
                    _cropTimer.Tick += (s, e) => UpdateCropUi();
                }
                _cropTimer.Start();
                UpdateCropUi();
            }
            catch (Exception ex)
            {
                PluginLog.Error("crop/start", ex);
            }
        }

        /// <summary>
        /// Показывает или скрывает окна маски в зависимости от состояния Renga
        /// и перемещает их вместе с окном Renga.
        /// </summary>
        private void UpdateCropUi()
        {
            try
            {
                // The mask is shown only when the foreground window belongs to this process, no
                // capture is running and the main window is neither minimized nor hidden.
                bool rengaFront = RengaIsForeground() && !_capturing && !IsRengaMinimized();
                // Only the log depends on this comparison; visibility is applied on every tick.
                if (rengaFront != _lastShownState)
                {
                    _lastShownState = rengaFront;
                    PluginLog.Write("mask: " + (rengaFront ? "показана (Renga в фокусе)"
                        : "скрыта (" + (_capturing ? "съёмка" : IsRengaMinimized() ? "Renga свёрнута" : "нет фокуса") + ")"));
                }
                if (!rengaFront)
                {
                    SetCropWindowsVisible(false);
                    return;
                }

                int cx, cy, cw, ch;
                // If no usable view area is found, the windows keep their current state until a
                // later tick succeeds.
                if (!GetRengaClientRect(out cx, out cy, out cw, out ch)) return;

                // Reached when the timer ticks after the mask is turned off; both windows are
                // hidden, not closed, so they can be shown again.
                if (!_cropEnabled)
                {
                    // Маска выключена: скрываем оба окна.
                    if (_cropOverlay != null && _cropOverlay.Visibility == Visibility.Visible)
                    {
                        _cropOverlay.Visibility = Visibility.Hidden;
                    }
                    if (_cropControl != null && _cropControl.Visibility == Visibility.Visible)
                    {
                        _cropControl.Visibility = Visibility.Hidden;
                    }
                    return;
                }

                // Оба окна видны и перемещаются вместе с окном Renga.
                if (_cropControl != null)
                {
                    // The control window is placed before the geometry update, and
                    // UpdateCropGeometry places it again, so it follows the view's bottom-left
                    // corner either way.
                    if (_cropControl.Visibility != Visibility.Visible)
                        _cropControl.Visibility = Visibility.Visible;
                    _cropControl.PlaceBottomLeft(cx, cy, ch);
                }

                if (_cropOverlay != null && _cropOverlay.Visibility != Visibility.Visible)
                    _cropOverlay.Visibility = Visibility.Visible;

                UpdateCropGeometry();
            }
            catch (Exception ex)
            {
                PluginLog.Error("crop/ui", ex);
            }
        }

        /// <summary>Включает или выключает рамку (кнопка «Маска»).</summary>
        private void ToggleCropFrame()
        {
            // _cropEnabled is the single on/off state; the render and catalog buttons clear it
            // through HideCropFrame as well.
            if (_cropEnabled)
                HideCropFrame();
            else
                ShowCropFrame();
        }

        /// <summary>Показывает окна маски кадра.</summary>
        private void ShowCropFrame()
        {
            try
            {
                _cropEnabled = true;
                // The overlay is created once and then only shown or hidden; it is never recreated
                // while this object lives.
                if (_cropOverlay == null)
                {
                    _cropOverlay = new CropOverlayWindow();
                    _cropOverlay.Show();
                }
                // Панель рамки создаётся один раз, как и сама маска.
                if (_cropControl == null)
                {
                    _cropControl = new CropControlWindow();
                    _cropControl.Changed += () =>
                    {
                        _lastOrientation = _cropControl.Orientation;
                        _lastRatio = _cropControl.Ratio;
                        UpdateRatioChecks();
                        PluginLog.Write($"frame: соотношение {_lastRatio} ({_lastOrientation})");
                        UpdateCropGeometry();
                        if (_currentWebWindow != null)
                            _currentWebWindow.SetCropSelection(_lastOrientation, _lastRatio);
                    };
                    _cropControl.OffClicked += HideCropFrame;
                    _cropControl.Show();
                }
                StartCropUi();
                UpdateCropUi();
                PluginLog.Write("crop: маска включена");
            }
            catch (Exception ex)
            {
                PluginLog.Error("crop/show", ex);
            }
        }

        /// <summary>Скрывает окна маски кадра (кнопка «Маска» — вкл./выкл.).</summary>
        private void HideCropFrame()
        {
            try
            {
                _cropEnabled = false;
                // Stopping the timer keeps UpdateCropUi from showing the windows again on its next
                // tick.
                if (_cropTimer != null) _cropTimer.Stop();
                SetCropWindowsVisible(false);
                PluginLog.Write("crop: маска выключена");
            }
            catch (Exception ex)
            {
                PluginLog.Error("crop/hide", ex);
            }
        }

        /// <summary>
        /// Показывает или скрывает оба окна маски.
        /// </summary>
        private void SetCropWindowsVisible(bool visible)
        {
            try
            {
                // Each window is set only when its visibility differs, so repeated calls with the
                // same value do nothing.
                Visibility target = visible ? Visibility.Visible : Visibility.Hidden;
                if (_cropOverlay != null && _cropOverlay.Visibility != target)
                    _cropOverlay.Visibility = target;
                if (_cropControl != null && _cropControl.Visibility != target)
                    _cropControl.Visibility = target;
            }
            catch { }
        }

        // Свёрнуто или скрыто ли главное окно Renga.
        private bool IsRengaMinimized()
        {
            try
            {
                // The process main window is tried first, then the handle from the Renga API; with
                // neither, the answer is "not minimized".
                IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
                if (hwnd == IntPtr.Zero)
                    hwnd = new System.IntPtr(_rengaApp.GetMainWindowHandle());
                if (hwnd == IntPtr.Zero) return false;
                // A hidden main window counts as minimized too, so the mask also hides when
                // Renga's window is not visible.
                return IsIconic(hwnd) || !IsWindowVisible(hwnd);
            }
            catch { return false; }
        }

        // Принадлежит ли активное окно процессу Renga.
        private bool RengaIsForeground()
        {
            try
            {
                // Foreground is judged by process ID, so any window of this process counts as
                // Renga, including the render, catalog and mask windows.
                IntPtr fg = GetForegroundWindow();
                if (fg == IntPtr.Zero) return false;
                uint pid;
                GetWindowThreadProcessId(fg, out pid);
                // If the check throws, Renga counts as in front (catch returns true), so an error
                // leaves the mask shown, not hidden.
                return pid == Process.GetCurrentProcess().Id;
            }
            catch { return true; }
        }

        /// <summary>
        /// Пересчитывает размер и положение рамки по текущей клиентской области
        /// Renga за вычетом отступов и выбранному соотношению сторон.
        /// </summary>
        private void UpdateCropGeometry()
        {
            try
            {
                // Placement is skipped while the overlay is null or hidden, so ratio changes with
                // the mask off only update the saved fields.
                if (_cropOverlay == null || !_cropOverlay.IsVisible) return;

                int cx, cy, cw, ch;
                if (!GetRengaClientRect(out cx, out cy, out cw, out ch)) return;

                // Fits the largest rectangle of this aspect into the client area minus the
                // margins, centred in it.
                double aspect = AspectFor(_lastRatio);
                
                // Example: a 1920×1080 client gives availW = 1920−96−250 = 1574 and availH =
                // 1080−90−2 = 988.
                double availW = cw - CropLeft - CropRight;
                double availH = ch - CropTop - CropBottom;
                if (availW <= 4 || availH <= 4) return;

                // Width-first fit: for 16:9, frameH = 1574/1.778 ≈ 885.4 fits 988; for 1:1,
                // frameH = 1574 > 988, so frameH = 988 and frameW = 988.
                double frameW = availW;
                double frameH = frameW / aspect;
                if (frameH > availH)
                {
                    frameH = availH;
                    frameW = frameH * aspect;
                }
                // Centres the frame in the free space: for 1:1 above, frameLeft = 96 +
                // (1574−988)/2 = 389 and frameTop = 90; for 16:9, frameLeft = 96 and frameTop ≈
                // 141.3.
                double frameLeft = CropLeft + (availW - frameW) / 2.0;
                double frameTop = CropTop + (availH - frameH) / 2.0;

                // Offsets are relative to the client area's top-left corner, which is passed
                // separately in screen pixels.
                _cropOverlay.Place(cx, cy, cw, ch, frameLeft, frameTop, frameW, frameH);

                if (_cropControl != null)
                    _cropControl.PlaceBottomLeft(cx, cy, ch);
            }
            catch (Exception ex)
            {
                PluginLog.Error("crop/update", ex);
            }
        }

        /// <summary>
        /// Определяет клиентскую область окна вида Renga в экранных координатах:
        /// перебирает видимые дочерние окна Renga и выбирает самое крупное по площади.
        /// </summary>
        private bool GetRengaClientRect(out int x, out int y, out int w, out int h)
        {
            // The out values are zeroed first so every failure path returns 0×0 along with false.
            x = y = w = h = 0;
            try
            {
                // Search must keep the same logic as the copy in CaptureAndResizeRengaWindow, or
                // the mask and the captured area drift apart.
                IntPtr mainHwnd = Process.GetCurrentProcess().MainWindowHandle;
                IntPtr targetHwnd = mainHwnd;
                long maxArea = 0;

                // EnumChildWindows visits all descendants; the largest visible client area wins,
                // which assumes the model view is the biggest child window.
                EnumChildWindows(mainHwnd, (hwnd, lParam) =>
                {
                    if (IsWindowVisible(hwnd))
                    {
                        RECT clientRc;
                        GetClientRect(hwnd, out clientRc);
                        // The cast to long is applied before multiplying, so large windows cannot
                        // overflow int.
                        long area = (long)(clientRc.Right - clientRc.Left) * (clientRc.Bottom - clientRc.Top);
                        if (area > maxArea)
                        {
                            maxArea = area;
                            targetHwnd = hwnd;
                        }
                    }
                    return true;
                }, IntPtr.Zero);

                RECT rect;
                // When no visible child exists, targetHwnd is still the main window, so its own
                // client area is used.
                GetClientRect(targetHwnd, out rect);

                POINT topLeft = new POINT { x = rect.Left, y = rect.Top };
                POINT bottomRight = new POINT { x = rect.Right, y = rect.Bottom };

                // GetClientRect always reports a 0,0 origin, so the two corners must be converted
                // to screen coordinates separately.
                ClientToScreen(targetHwnd, ref topLeft);
                ClientToScreen(targetHwnd, ref bottomRight);

                x = topLeft.x;
                y = topLeft.y;
                w = bottomRight.x - topLeft.x;
                h = bottomRight.y - topLeft.y;

                // Areas of 100 px or less on either side count as no view, which makes callers
                // skip placing the mask.
                return w > 100 && h > 100;
            }
            catch (Exception ex)
            {
                PluginLog.Error("crop/rect", ex);
                return false;
            }
        }

        /// <summary>
        /// Делает снимок области вида Renga за вычетом отступов рамки, сохраняет его в JPEG
        /// и возвращает уменьшенное до 2400 px изображение в виде base64 PNG.
        /// </summary>
        private string CaptureAndResizeRengaWindow(string pluginFolder)
        {
            // На время съёмки окна маски скрываются.
            bool wasCrop = _cropEnabled;
            // The flag and hides come before the pause so no mask window appears in the pixels
            // CopyFromScreen reads; this also blocks the UI thread for 260 ms.
            _capturing = true;
            if (_cropOverlay != null) _cropOverlay.HideNow();
            if (_cropControl != null) _cropControl.HideNow();
            SetCropWindowsVisible(false);
            try { System.Threading.Thread.Sleep(260); } catch { } // даём окнам маски скрыться

            try
            {
                string appFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LuchRender");
                Directory.CreateDirectory(appFolder);

                try
                {
                    // Находим дочернюю область отображения
                    IntPtr mainHwnd = Process.GetCurrentProcess().MainWindowHandle;
                    // Same largest-visible-child search as GetRengaClientRect.
                    IntPtr targetHwnd = mainHwnd;
                    long maxArea = 0;

                    EnumChildWindows(mainHwnd, (hwnd, lParam) =>
                    {
                        if (IsWindowVisible(hwnd))
                        {
                            RECT clientRc;
                            GetClientRect(hwnd, out clientRc);
                            long area = (long)(clientRc.Right - clientRc.Left) * (clientRc.Bottom - clientRc.Top);
                            if (area > maxArea)
                            {
                                maxArea = area;
                                targetHwnd = hwnd;
                            }
                        }
                        return true;
                    }, IntPtr.Zero);

                    RECT rect;
                    GetClientRect(targetHwnd, out rect);

                    POINT topLeft = new POINT { x = rect.Left, y = rect.Top };
                    POINT bottomRight = new POINT { x = rect.Right, y = rect.Bottom };

                    ClientToScreen(targetHwnd, ref topLeft);
                    ClientToScreen(targetHwnd, ref bottomRight);

                    // Снимаем только область внутри отступов рамки.
                    // The capture origin moves inside the left and top margins, the same offsets
                    // the mask frame starts from.
                    int x = topLeft.x + CropLeft;
                    int y = topLeft.y + CropTop;
                    int origW = bottomRight.x - topLeft.x - CropLeft - CropRight;
                    int origH = bottomRight.y - topLeft.y - CropTop - CropBottom;

                    // Adding the margins back yields the full client size; it is stored before the
                    // size check below, so a too-small view still updates it.
                    _lastClientW = origW + CropLeft + CropRight;
                    _lastClientH = origH + CropTop + CropBottom;

                    // An empty string tells both callers that the capture failed, and they show a
                    // warning or keep the old image.
                    if (origW <= 0 || origH <= 0) return "";

                    // The long side is always scaled to exactly 2400 px, so smaller captures are
                    // enlarged, not just larger ones reduced.
                    int maxWH = 2400;

                    using (Bitmap src = new Bitmap(origW, origH))
                    {
                        using (Graphics g = Graphics.FromImage(src))
                        {
                            // Reads the screen pixels, not the window's contents, so anything on
                            // top of the view at that moment is captured too.
                            g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(origW, origH));
                        }

                        int scaledW = maxWH;
                        int scaledH = maxWH;

                        // Example: a 1574×988 capture gives scaledW = 2400 and scaledH =
                        // (int)(988/1574×2400) = 1506; a square capture takes the else branch and
                        // becomes 2400×2400.
                        if (origW > origH)
                        {
                            scaledW = maxWH;
                            scaledH = (int)((double)origH / origW * maxWH);
                        }
                        else
                        {
                            scaledH = maxWH;
                            scaledW = (int)((double)origW / origH * maxWH);
                        }

                        using (Bitmap scaled = new Bitmap(scaledW, scaledH))
                        {
                            string capturePath = Path.Combine(appFolder, "debug_render.jpg");
                            using (Graphics g = Graphics.FromImage(scaled))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.DrawImage(src, 0, 0, scaledW, scaledH);
                            }
                            // The JPEG is overwritten with the same name on every capture; only
                            // the PNG string below is returned.
                            scaled.Save(capturePath, ImageFormat.Jpeg);

                            // Также генерируем base64 для HTML-окна
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // PNG bytes are base64-encoded here because both the render
                                // window's constructor and UpdateImage take the image as a string.
                                scaled.Save(ms, ImageFormat.Png);
                                return Convert.ToBase64String(ms.ToArray());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged to a file instead of thrown, so callers see only an
                    // empty string.
                    File.WriteAllText(Path.Combine(appFolder, "CaptureError.txt"), ex.ToString());
                    return "";
                }
            }
            finally
            {
                // Runs on every exit, including the early empty return, so the mask never stays
                // hidden by the flag; it reappears only if it was on before the capture.
                _capturing = false;
                // Возвращаем маску на экран после съёмки — если она была включена.
                if (wasCrop) SetCropWindowsVisible(true);
            }
        }

        /// <summary>
        /// Closes the render and catalog windows and the mask windows, stops the mask timer and
        /// drops the event sources and the Renga object, so no button handler stays referenced
        /// afterwards.
        /// </summary>
        public void Stop()
        {
            if (_cropTimer != null) _cropTimer.Stop();
            if (_cropOverlay != null) { _cropOverlay.Close(); _cropOverlay = null; }
            if (_cropControl != null) { _cropControl.Close(); _cropControl = null; }
            if (_catalogWindow != null)
            {
                _catalogWindow.Close();
                _catalogWindow = null;
            }
            if (_currentWebWindow != null)
            {
                _currentWebWindow.Close();
                _currentWebWindow = null;
            }
            // After clearing, the plugin no longer holds the event sources, so their handlers lose
            // the references that kept them alive here.
            _eventSources.Clear();
            _rengaApp = null;
        }
    }
}
