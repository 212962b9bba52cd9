using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace LuchRenderPlugin
{
    public class LuchRenderInit : Renga.IPlugin
    {
        private Renga.Application _rengaApp;
        private readonly List<Renga.ActionEventSource> _eventSources = new List<Renga.ActionEventSource>();
        
        private WebRenderWindow _currentWebWindow = null;

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hwndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        public bool Initialize(string pluginFolder)
        {
            try { return DoInitialize(pluginFolder); }
            catch(Exception ex) {
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LuchRender");
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(Path.Combine(dataDir, "InitError.txt"), "Ошибка при запуске плагина:\n" + ex.ToString());
                return false;
            }
        }

        private bool DoInitialize(string pluginFolder)
        {
            _rengaApp = new Renga.Application();
            Renga.IUI ui = _rengaApp.UI;
            Renga.IUIPanelExtension uiPanelExtension = ui.CreateUIPanelExtension();

            Renga.IAction render_action = ui.CreateAction();
            render_action.DisplayName = "Рендер";
            string renderIconPath = Path.Combine(pluginFolder, "render.png");
            if (File.Exists(renderIconPath))
            {
                Renga.IImage render_image = ui.CreateImage();
                render_image.LoadFromFile(renderIconPath);
                render_action.Icon = render_image;
            }
            Renga.ActionEventSource render_action_event_source = new Renga.ActionEventSource(render_action);
            render_action_event_source.Triggered += (s, e) =>
            {
                string currentKey = ApiKeyManager.GetKey();
                if (string.IsNullOrEmpty(currentKey))
                {
                    ui.ShowMessageBox(Renga.MessageIcon.MessageIcon_Warning, "Luch Render", "Сначала введите API ключ!");
                    ApiKeyManager.ShowWindow();
                    return;
                }

                if (_currentWebWindow != null)
                {
                    RefreshRender(pluginFolder);
                    return;
                }

                string base64Image = CaptureAndResizeRengaWindow(pluginFolder);
                if (string.IsNullOrEmpty(base64Image))
                {
                    ui.ShowMessageBox(Renga.MessageIcon.MessageIcon_Warning, "Luch Render", "Не удалось сделать снимок. Откройте 3D или 2D вид!");
                    return;
                }

                string htmlPath = Path.Combine(pluginFolder, "renga.html");
                if (!File.Exists(htmlPath))
                {
                    ui.ShowMessageBox(Renga.MessageIcon.MessageIcon_Error, "Ошибка", "Файл веб-интерфейса renga.html не найден!");
                    return;
                }

                _currentWebWindow = new WebRenderWindow(htmlPath, base64Image, currentKey, pluginFolder, () => RefreshRender(pluginFolder));
                WindowInteropHelper interopHelper = new WindowInteropHelper(_currentWebWindow);
                interopHelper.Owner = new IntPtr(_rengaApp.GetMainWindowHandle());
                _currentWebWindow.Closed += (senderArgs, evArgs) => _currentWebWindow = null;
                _currentWebWindow.Show();
            };
            _eventSources.Add(render_action_event_source);
            uiPanelExtension.AddToolButton(render_action);

            Renga.IAction api_action = ui.CreateAction();
            api_action.DisplayName = "API ключ";
            string keyIconPath = Path.Combine(pluginFolder, "key.png");
            if (File.Exists(keyIconPath))
            {
                Renga.IImage api_image = ui.CreateImage();
                api_image.LoadFromFile(keyIconPath);
                api_action.Icon = api_image;
            }
            Renga.ActionEventSource api_action_event_source = new Renga.ActionEventSource(api_action);
            api_action_event_source.Triggered += (s, e) => 
            {
                ApiKeyManager.ShowWindow();
            };
            _eventSources.Add(api_action_event_source);
            uiPanelExtension.AddToolButton(api_action);

            ui.AddExtensionToPrimaryPanel(uiPanelExtension);
            return true;
        }

        private void RefreshRender(string pluginFolder)
        {
            if (_currentWebWindow == null) return;

            _currentWebWindow.WindowState = WindowState.Minimized;

            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(300);
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                
                string newBase64 = CaptureAndResizeRengaWindow(pluginFolder);
                if (!string.IsNullOrEmpty(newBase64) && _currentWebWindow != null)
                {
                    _currentWebWindow.UpdateImage(newBase64);
                }

                if (_currentWebWindow != null)
                {
                    _currentWebWindow.WindowState = WindowState.Normal;
                    _currentWebWindow.Activate();
                }
            };
            timer.Start();
        }

        private string CaptureAndResizeRengaWindow(string pluginFolder)
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LuchRender");
            Directory.CreateDirectory(dataDir);

            try
            {
                IntPtr mainHwnd = Process.GetCurrentProcess().MainWindowHandle;
                IntPtr targetHwnd = mainHwnd;
                
                long maxArea = 0;
                EnumChildWindows(mainHwnd, (hwnd, lParam) =>
                {
                    if (IsWindowVisible(hwnd))
                    {
                        GetClientRect(hwnd, out RECT r);
                        long area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
                        if (area > maxArea)
                        {
                            maxArea = area;
                            targetHwnd = hwnd;
                        }
                    }
                    return true;
                }, IntPtr.Zero);

                GetClientRect(targetHwnd, out RECT rect);
                POINT topLeft = new POINT { x = rect.Left, y = rect.Top };
                POINT bottomRight = new POINT { x = rect.Right, y = rect.Bottom };
                ClientToScreen(targetHwnd, ref topLeft);
                ClientToScreen(targetHwnd, ref bottomRight);

                int toolbarTopOffset = 90;    // ТОЛЬКО верхняя панель иконок
                int bottomSafeZone = 2;
                int rightOffset = 2;
                int rightPropertiesWidth = 250; // ШИРИНА панели свойств справа

                int startX = topLeft.x + rightOffset;
                int startY = topLeft.y + toolbarTopOffset;
                
                // Отнимаем только ширину панели свойств, оставляя ViewCube целым:
                int cropWidth = (bottomRight.x - topLeft.x) - rightOffset - rightPropertiesWidth;
                int cropHeight = (bottomRight.y - topLeft.y) - toolbarTopOffset - bottomSafeZone;

                if (cropWidth <= 0 || cropHeight <= 0) return "";

                using (Bitmap fullBitmap = new Bitmap(cropWidth, cropHeight))
                {
                    using (Graphics g = Graphics.FromImage(fullBitmap))
                    {
                        g.CopyFromScreen(startX, startY, 0, 0, new System.Drawing.Size(cropWidth, cropHeight));
                    }

                    int maxDimension = 2400;
                    int newWidth = (cropWidth > cropHeight) ? maxDimension : (int)((double)cropWidth / cropHeight * maxDimension);
                    int newHeight = (cropWidth > cropHeight) ? (int)((double)cropHeight / cropWidth * maxDimension) : maxDimension;

                    using (Bitmap resizedBitmap = new Bitmap(newWidth, newHeight))
                    {
                        using (Graphics g = Graphics.FromImage(resizedBitmap))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(fullBitmap, 0, 0, newWidth, newHeight);
                        }

                        string debugPath = Path.Combine(dataDir, "debug_render.jpg");
                        resizedBitmap.Save(debugPath, System.Drawing.Imaging.ImageFormat.Jpeg);

                        using (MemoryStream ms = new MemoryStream())
                        {
                            resizedBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(dataDir, "CaptureError.txt"), ex.ToString());
                return "";
            }
        }

        public void Stop()
        {
            if (_currentWebWindow != null)
            {
                _currentWebWindow.Close();
                _currentWebWindow = null;
            }
            _eventSources.Clear();
            _rengaApp = null;
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int x; public int y; }
    }
}
