using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace LuchRenderPlugin
{
    public class WebRenderWindow : Window
    {
        private static bool _isInitialized = false;

        private Microsoft.Web.WebView2.Wpf.WebView2 _webView;
        private string _htmlFilePath;
        private string _base64Image;
        private string _apiKey;
        private string _pluginFolder;
        private Action _refreshCallback;

        public WebRenderWindow(string htmlFilePath, string base64Image, string apiKey, string pluginFolder, Action refreshCallback)
        {
            _htmlFilePath = htmlFilePath;
            _base64Image = base64Image;
            _apiKey = apiKey;
            _pluginFolder = pluginFolder;
            _refreshCallback = refreshCallback;

            Title = "Luch Render";
            Width = 1200;
            Height = 800;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            
            _webView = new Microsoft.Web.WebView2.Wpf.WebView2();
            Content = _webView;
            Loaded += WebRenderWindow_Loaded;
        }

        public void UpdateImage(string newBase64)
        {
            _base64Image = newBase64;
            if (_webView != null && _webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.ExecuteScriptAsync($"window.receiveRevitImage && window.receiveRevitImage('{_base64Image}');");
            }
        }

        private async void WebRenderWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LuchRender", "BrowserCache");
                Directory.CreateDirectory(userDataFolder);

                if (!_isInitialized)
                {
                    string loaderPath = Path.Combine(_pluginFolder, "runtimes", "win-x64", "native");
                    if (Directory.Exists(loaderPath))
                    {
                        CoreWebView2Environment.SetLoaderDllFolderPath(loaderPath);
                        _isInitialized = true;
                    }
                }

                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await _webView.EnsureCoreWebView2Async(environment);

                _webView.CoreWebView2.WebMessageReceived += (s, args) =>
                {
                    string message = args.TryGetWebMessageAsString();
                    if (message == "refresh_render")
                    {
                        _refreshCallback?.Invoke();
                    }
                };

                string apiKeyLiteral = JsonSerializer.Serialize(_apiKey ?? string.Empty);

                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    $"window.REVIT_API_KEY = {apiKeyLiteral}; window.TEST_USER = {apiKeyLiteral};"
                );

                _webView.CoreWebView2.Navigate(new Uri(_htmlFilePath).AbsoluteUri);

                _webView.CoreWebView2.NavigationCompleted += (s, args) =>
                {
                    if (!args.IsSuccess) return;

                    _webView.CoreWebView2.ExecuteScriptAsync($"window.setApiKey && window.setApiKey({apiKeyLiteral});");

                    string script = $@"
                        setTimeout(() => {{
                            if (typeof window.receiveRevitImage === 'function') {{
                                window.receiveRevitImage('{_base64Image}');
                            }}
                        }}, 500);
                    ";
                    _webView.CoreWebView2.ExecuteScriptAsync(script);
                };
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ошибка запуска браузера:\n" + ex.Message, "Luch Render Error");
            }
        }
    }
}
