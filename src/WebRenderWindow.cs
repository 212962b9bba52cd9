/*
 * Shows a render page in a WebView2 window and feeds it the captured image, the API key and frame
 * settings. Loading sets up WebView2 through WebViewBootstrap, listens for the page's refresh
 * request, then navigates with orientation and ratio in the query string. Once navigation
 * succeeds, the key, crop data and image are pushed by script. SetCropSelection and UpdateImage
 * store their values and push them at once when the page is ready, while SetCropInfo only stores
 * values for the send after navigation. WebViewBootstrap keeps one process-wide flag shared with
 * the catalogue window.
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core; // Убедитесь, что у вас установлен этот NuGet пакет

namespace LuchRenderPlugin
{
    public class WebRenderWindow : Window
    {
        private WebView2 _webView;
        private string _htmlFilePath;
        private string _base64Image;
        private string _apiKey;
        private string _pluginFolder;
        private Action _refreshCallback; // Коллбэк для обратного вызова в C#
        // Область кадра в пикселях клиентской области — для подгонки формата в размер кадра.
        private int _clientW, _clientH;

        /// <summary>
        /// Takes effect only if called before navigation completes, since SendCropInfoJs runs once
        /// then; a zero or negative size suppresses that send.
        /// </summary>
        public void SetCropInfo(int clientW, int clientH)
        {
            _clientW = clientW;
            _clientH = clientH;
        }

        /// <summary>
        /// Starts four one-shot timers at 300, 1200, 2600 and 4000 ms, each resending the crop
        /// choice, so a page whose luchSetCropSelection appears late still receives it. Each timer
        /// reads _orientation and _ratio when it fires, so a later SetCropSelection is what gets
        /// sent.
        /// </summary>
        private void SendCropSelectionLater()
        {
            foreach (var delay in new[] { 300, 1200, 2600, 4000 })
            {
                var timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(delay);
                // Each loop pass has its own timer variable, so Stop halts exactly the timer that
                // fired.
                timer.Tick += (s, e) => { timer.Stop(); SetCropSelection(_orientation, _ratio); };
                timer.Start();
            }
        }
        private void SendCropInfoJs()
        {
            try
            {
                var core = _webView?.CoreWebView2;
                if (core == null || _clientW <= 0 || _clientH <= 0) return;
                core.ExecuteScriptAsync(
                    "window.luchCropInfo && window.luchCropInfo({"
                    + "top:" + _cropTop + ",right:" + _cropRight + ",left:" + _cropLeft + ",bottom:" + _cropBottom + ","
                    + "clientW:" + _clientW + ",clientH:" + _clientH + "});");
            }
            catch { }
        }

        private string _orientation = "landscape";
        private string _ratio = "16:9";

        // Отступы кадра, которые отправляются в JS.
        private int _cropTop = 90, _cropRight = 250, _cropLeft = 2, _cropBottom = 2;

        /// <summary>
        /// With no frame choice passed, the defaults give landscape 16:9; only the control is built
        /// here, and the browser starts in Loaded.
        /// </summary>
        public WebRenderWindow(string htmlFilePath, string base64Image, string apiKey, string pluginFolder, Action refreshCallback, string orientation = "landscape", string ratio = "16:9")
        {
            _htmlFilePath = htmlFilePath;
            _base64Image = base64Image;
            _apiKey = apiKey;
            _pluginFolder = pluginFolder; // Сохраняем путь
            _refreshCallback = refreshCallback; // Сохраняем обратный вызов
            _orientation = orientation;
            _ratio = ratio;
            PluginLog.Write("frame->render: " + orientation + " / " + ratio);

            this.Title = "Luch Render";
            this.Width = 1200;
            this.Height = 800;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            _webView = new WebView2();
            this.Content = _webView;

            Loaded += WebRenderWindow_Loaded;
        }

        // Передаёт ориентацию и формат кадра на страницу.
        public void SetCropSelection(string orientation, string ratio)
        {
            // The fields are stored before the readiness check, so the timers and later sends use
            // the new choice even when the page is not up yet; a null value is sent as landscape
            // or 16:9.
            _orientation = orientation;
            _ratio = ratio;
            try
            {
                var core = _webView?.CoreWebView2;
                if (core == null) return;
                PluginLog.Write("frame->render: отправляю скрипт");
                core.ExecuteScriptAsync("window.luchSetCropSelection && window.luchSetCropSelection('" + (orientation ?? "landscape") + "','" + (ratio ?? "16:9") + "');");
            }
            catch { }
        }

        public void UpdateImage(string newBase64)
        {
            // Stored first, so the image injected after a later navigation is the newest one.
            _base64Image = newBase64;
            if (_webView != null && _webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.ExecuteScriptAsync($"window.receiveRevitImage && window.receiveRevitImage('{_base64Image}');");
            }
        }

        private async void WebRenderWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Путь к кэшу WebView2
                string userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LuchRender", "BrowserCache");
                System.IO.Directory.CreateDirectory(userDataFolder);

                // Создаём WebView2 только после того, как загрузчик может подхватить через
                // SetLoaderDllFolderPath, иначе путь подставляется слишком поздно.
                WebViewBootstrap.EnsureLoader(_pluginFolder);
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                await _webView.EnsureCoreWebView2Async(env);

                // Слушатель сообщений из JS (кнопка "Перерисовать")
                _webView.CoreWebView2.WebMessageReceived += (s, args) =>
                {
                    // Only the exact string refresh_render triggers the host callback; other
                    // messages are ignored.
                    var message = args.TryGetWebMessageAsString();
                    if (message == "refresh_render")
                    {
                        _refreshCallback?.Invoke();
                    }
                };

                // Подготовка и загрузка страницы.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    $"window.REVIT_API_KEY = '{_apiKey}'; window.TEST_USER = '{_apiKey}';");

                // Orientation and ratio are escaped into the query, so ratio 16:9 becomes
                // ratio=16%3A9.
                string uri = new Uri(_htmlFilePath).AbsoluteUri;
                if (!string.IsNullOrEmpty(_apiKey))
                    uri += (uri.Contains("?") ? "&" : "?") + "&key=" + Uri.EscapeDataString(_apiKey);
                uri += (uri.Contains("?") ? "&" : "?") + "orientation=" + Uri.EscapeDataString(_orientation) + "&ratio=" + Uri.EscapeDataString(_ratio);
                _webView.CoreWebView2.Navigate(uri);

                _webView.CoreWebView2.NavigationCompleted += (s, args) =>
                {
                    if (!args.IsSuccess)
                        return;

                    // After each successful navigation the key, crop choice and crop info go out
                    // first; the image follows 500 ms later inside the page, and only if
                    // receiveRevitImage exists by then.
                    _webView.CoreWebView2.ExecuteScriptAsync($"window.setApiKey && window.setApiKey('{_apiKey}');");
                    SendCropSelectionLater();
                    SendCropInfoJs();

                    string jsInjection = @"
                        setTimeout(() => {
                            if (typeof window.receiveRevitImage === 'function') {
                                window.receiveRevitImage('" + _base64Image + @"');
                            }
                        }, 500);
                    ";

                    _webView.CoreWebView2.ExecuteScriptAsync(jsInjection);
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка запуска браузера:\n" + ex.Message, "Luch Render Error");
            }
        }
    }

    // Путь к загрузчику WebView2 ставим один раз за время жизни плагина. Флаг статический,
    // чтобы окна каталога и рендера не дублировали вызов друг за другом.
    internal static class WebViewBootstrap
    {
        /// <summary>
        /// Set before the attempt, so a missing folder or a failed call is not retried later in the
        /// process.
        /// </summary>
        private static bool _loaderPathSet;

        public static void EnsureLoader(string pluginFolder)
        {
            if (_loaderPathSet)
                return;
            _loaderPathSet = true;
            try
            {
                if (string.IsNullOrEmpty(pluginFolder))
                    return;
                string loaderFolder = System.IO.Path.Combine(pluginFolder, "runtimes", "win-x64", "native");
                // The loader folder is applied only when it exists; otherwise the loader path is
                // left as it was.
                if (System.IO.Directory.Exists(loaderFolder))
                    CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);
            }
            catch (Exception ex)
            {
                Console.WriteLine("LuchRender: SetLoaderDllFolderPath: " + ex.Message);
            }
        }
    }
}
