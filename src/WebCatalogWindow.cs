/*
 * Hosts a web catalogue page in a WPF window and turns the page's messages into models placed in
 * the open Renga project. OnLoaded prepares WebView2, injects the key before any page script runs,
 * routes plugin log lines to the page and navigates; after that OnWebMessage drives everything.
 * Each message is parsed with JsonValue and dispatched by its type. Direct imports go straight to
 * ImportAsync, while chunked imports collect text in _chunks between import_begin and import_end.
 * ImportAsync saves the file off the UI thread, inserts it through ModelImporter, reports back
 * through PostStatus and closes the window unless the log panel is open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Renga; // Renga API для работы с проектом
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Text;

namespace LuchRenderPlugin
{
    public class WebCatalogWindow : Window
    {
        private readonly WebView2 _webView;
        private readonly string _htmlFilePath;
        private readonly string _apiKey;
        private readonly string _pluginFolder;
        private readonly Renga.Application _rengaApp;

        /// <summary>
        /// Set only by log_visible messages; while true, ImportAsync keeps the window open after a
        /// successful import so the whole run can be followed in the panel.
        /// </summary>
        private bool _logVisible;

        public WebCatalogWindow(Renga.Application rengaApp, string pluginFolder, string apiKey)
        {
            _rengaApp = rengaApp;
            _pluginFolder = pluginFolder;
            // A null key becomes empty, so JsString and the query-string check always see a
            // string; an empty key adds no key parameter to the URL.
            _apiKey = apiKey ?? string.Empty;

            _htmlFilePath = System.IO.Path.Combine(pluginFolder, "catalog.html");

            Title = "Luch Render — Каталог 3D";
            Width = 1280;
            Height = 880;
            MinWidth = 800;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            _webView = new WebView2();
            Content = _webView;
            Loaded += OnLoaded;
            Closed += (s, e) => PluginLog.Mirror = null;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                PluginLog.Write("catalog/win: OnLoaded");

                // Both windows use this same profile folder, so page storage and cookies are
                // shared between the catalogue and the render page.
                string userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LuchRender", "BrowserCache");
                Directory.CreateDirectory(userDataFolder);

                PluginLog.Write("catalog/win: EnsureLoader");
                // EnsureLoader acts only on its first call in the process, so whichever window
                // opens first sets the loader folder.
                WebViewBootstrap.EnsureLoader(_pluginFolder);

                PluginLog.Write("catalog/win: CreateAsync");
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                PluginLog.Write("catalog/win: EnsureCoreWebView2Async");
                await _webView.EnsureCoreWebView2Async(env);
                PluginLog.Write("catalog/win: WebView2 готов");

                // Ключ отдаём до загрузки страницы.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.REVIT_API_KEY = " + JsString(_apiKey) + ";" +
                    "window.TEST_USER = " + JsString(_apiKey) + ";" +
                    "window.LUCH_PLUGIN = 'renga';");

                // From here until the window closes every PluginLog.Write is also pushed into the
                // page's log panel.
                // Write can be called from any thread, so the script is queued on the dispatcher,
                // and every failure is swallowed so logging never throws back into its caller.
                PluginLog.Mirror = text => {
                    try
                    {
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                var core = _webView?.CoreWebView2;
                                if (core != null)
                                    core.ExecuteScriptAsync("window.luchLogFromPlugin && window.luchLogFromPlugin(" + JsString(text) + ");");
                            }
                            catch { }
                        }));
                    }
                    catch { }
                };

                // Subscribed before Navigate so the page's first ready message is not missed.
                _webView.CoreWebView2.WebMessageReceived += OnWebMessage;

                // The ticks value differs on every open, so catalog.html is loaded fresh instead
                // of from the shared cache; for key "abc d" the URL ends in
                // ?v=<ticks>&key=abc%20d.
                var uri = new Uri(_htmlFilePath).AbsoluteUri + "?v=" + DateTime.Now.Ticks
                    + (string.IsNullOrEmpty(_apiKey) ? "" : "&key=" + Uri.EscapeDataString(_apiKey));
                PluginLog.Write("catalog/win: Navigate");
                _webView.CoreWebView2.Navigate(uri);

                // Runs after every successful navigation, including reloads inside the page, and
                // hands the key to setApiKey if the page defines it; failed navigations are
                // ignored.
                _webView.CoreWebView2.NavigationCompleted += async (s, args) =>
                {
                    if (!args.IsSuccess)
                        return;
                    await _webView.CoreWebView2.ExecuteScriptAsync(
                        "window.setApiKey && window.setApiKey(" + JsString(_apiKey) + ");");
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка запуска окна каталога:\n" + ex.Message, "Luch Render");
            }
        }

        /// <summary>
        /// Entry point for every message from the page. The string form is tried first;
        /// TryGetWebMessageAsString throws when the page posted a non-string value, and the JSON
        /// text of that value is used instead, which JsonValue reads the same way. An unknown or
        /// missing type falls through every branch and only the log line is written. Exceptions
        /// raised outside ImportAsync are logged, echoed to the page log and reported as an error
        /// status.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            try { msg = e.TryGetWebMessageAsString(); }
            catch { msg = e.WebMessageAsJson; }

            if (string.IsNullOrEmpty(msg))
            {
                Trace("msg: пустое сообщение");
                return;
            }

            // Read first so the type can be logged here and named in the catch below.
            string type = JsonValue(msg, "type");
            PluginLog.Write("msg: type=" + type + ", len=" + msg.Length);

            try
            {
                // Модель по ссылке.
                if (type == "import")
                {
                    string url = JsonValue(msg, "url");
                    string title = JsonValue(msg, "title");
                    string ext = JsonValue(msg, "ext");
                    // Download runs inside ImportAsync's Task.Run, so the network wait does not
                    // block the window.
                    await ImportAsync(() => ModelImporter.Download(url, title, ext), title);
                    return;
                }

                if (type == "import_base64")
                {
                    string b64 = JsonValue(msg, "data");
                    string title = JsonValue(msg, "title");
                    string ext = JsonValue(msg, "ext");
                    await ImportAsync(() => ModelImporter.SaveBase64(b64, title, ext), title);
                    return;
                }

                // OBJ собирает сервер по модели, качеству и цвету.
                if (type == "obj_import")
                {
                    string modelId = JsonValue(msg, "modelId");
                    string quality = JsonValue(msg, "quality");
                    string color = JsonValue(msg, "colorCode");
                    // Numbers must arrive as JSON strings: JsonValue returns empty for a bare
                    // number such as "hue":30, and ParseInt then falls back to 0 for hue and 100
                    // for saturation and brightness.
                    int hue = ParseInt(JsonValue(msg, "hue"), 0);
                    int saturation = ParseInt(JsonValue(msg, "saturation"), 100);
                    int brightness = ParseInt(JsonValue(msg, "brightness"), 100);
                    string apiBase = JsonValue(msg, "apiBase");
                    string userKey = JsonValue(msg, "userKey");
                    string title = JsonValue(msg, "title");
                    string cat = JsonValue(msg, "cat");
                    string sub = JsonValue(msg, "sub");
                    string brand = JsonValue(msg, "brand");
                    string sizeMb = JsonValue(msg, "sizeMb");
                    string heightMm = JsonValue(msg, "heightMm");
                    PluginLog.Write("obj_import: модель " + modelId + ", tier " + quality + ", цвет " + color);
                    try
                    {
                        // The server builds the OBJ from model id, quality tier, colour and HSB
                        // values; the catalogue metadata goes on to the Renga insert.
                        await ImportAsync(
                            () => ModelImporter.BuildObjOnServer(apiBase, userKey, modelId, quality, color, hue, saturation, brightness, title),
                            title, cat, sub, brand, sizeMb, heightMm, rethrow: true);
                    }
                    catch (Exception objEx)
                    {
                        PluginLog.Write("obj_import error: " + objEx.Message);
                        try
                        {
                            // Reports the failure text to the page through luchObjImportFailed
                            // when the page defines it.
                            var core = _webView?.CoreWebView2;
                            if (core != null)
                                core.ExecuteScriptAsync("window.luchObjImportFailed && " +
                                    "window.luchObjImportFailed(" + JsString(objEx.Message) + ")");
                        }
                        catch { }
                    }
                    return;
                }

                // "Импорт как есть": OBJ + MTL + текстура собираются из чанков (длинная строка
                // не пролезает через PostWebMessageAsString единым сообщением).
                if (type == "import_begin")
                {
                    // Buffers are keyed by id: model text uses the id itself, MTL and texture use
                    // id + ":mtl" and id + ":tex". import_begin resets only the model buffer; the
                    // other two are created by their first chunk.
                    StartChunks(JsonValue(msg, "id"));
                    return;
                }

                if (type == "import_chunk")
                {
                    // Chunks carry no index and are appended in arrival order, so the page must
                    // send them in sequence.
                    AddChunk(JsonValue(msg, "id"), JsonValue(msg, "data"));
                    return;
                }

                if (type == "mtl_chunk")
                {
                    AddChunk(JsonValue(msg, "id") + ":mtl", JsonValue(msg, "data"));
                    return;
                }

                if (type == "texture_chunk")
                {
                    AddChunk(JsonValue(msg, "id") + ":tex", JsonValue(msg, "data"));
                    return;
                }

                if (type == "import_end")
                {
                    string id = JsonValue(msg, "id");
                    string title = JsonValue(msg, "title");
                    string ext = JsonValue(msg, "ext");
                    string color = JsonValue(msg, "color");
                    string cat = JsonValue(msg, "cat");
                    string sub = JsonValue(msg, "sub");
                    string brand = JsonValue(msg, "brand");
                    string sizeMb = JsonValue(msg, "sizeMb");
                    string heightMm = JsonValue(msg, "heightMm");

                    // Each FinishChunks removes its buffer, so a repeated import_end for the same
                    // id gets null for all three parts; a part that never received a chunk is null
                    // too.
                    string objBase64 = FinishChunks(id);
                    string textureB64 = FinishChunks(id + ":tex");
                    string baked = JsonValue(msg, "baked");
                    string mtlText = FinishChunks(id + ":mtl");
                    Trace("chunks: модель " + (objBase64?.Length ?? 0) + " симв., mtl " + (mtlText?.Length ?? 0)
                        + " симв., текстура " + (textureB64?.Length ?? 0) + " симв.");

                    // Готовый OBJ с MTL от страницы сохраняем как есть.
                    if (baked == "true" && !string.IsNullOrEmpty(mtlText))
                    {
                        // Taken only when baked is the string "true" and MTL text arrived; the
                        // page's own OBJ and MTL file names are kept. SaveObjWithMtl runs here on
                        // the UI thread, and ImportAsync gets a lambda that just returns the saved
                        // path.
                        string objName = JsonValue(msg, "objName");
                        string mtlName = JsonValue(msg, "mtlName");
                        string bakedPath = ModelImporter.SaveObjWithMtl(objBase64, mtlText, title, objName, mtlName);
                        await ImportAsync(() => bakedPath, title, cat, sub, brand, sizeMb, heightMm);
                        return;
                    }

                    // Otherwise the OBJ is saved with the colour and the texture, which reaches
                    // SaveBase64 as null when no texture chunks came.
                    await ImportAsync(
                        () => ModelImporter.SaveBase64(objBase64, title, ext, color, textureB64),
                        title, cat, sub, brand, sizeMb, heightMm);
                    return;
                }

                if (type == "log_visible")
                {
                    // Only the exact string "1" opens the panel; anything else, including a JSON
                    // true, counts as closed.
                    _logVisible = JsonValue(msg, "visible") == "1";
                    PluginLog.Write("log: панель логов " + (_logVisible ? "открыта" : "закрыта"));
                    return;
                }

                if (type == "ready")
                {
                    Trace("msg: страница готова, мост работает");
                    return;
                }

                if (type == "log")
                    PluginLog.Write("page: " + JsonValue(msg, "text"));
            }
            catch (Exception ex)
            {
                // The file gets the full exception text through PluginLog.Error, while the page
                // gets only the message through Trace and PostStatus.
                PluginLog.Error("обработка " + type, ex);
                Trace("ERROR " + type + ": " + ex.Message);
                PostStatus("error", ex.Message);
            }
        }

        /// <summary>
        /// Open chunk buffers keyed by id or id with a :mtl or :tex suffix; an entry lives until
        /// FinishChunks removes it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, StringBuilder> _chunks
            = new System.Collections.Generic.Dictionary<string, StringBuilder>();

        private void StartChunks(string id)
        {
            // An empty id maps to "default" here, in AddChunk and in FinishChunks, so messages
            // without an id still pair up.
            if (string.IsNullOrEmpty(id))
                id = "default";
            // Replacing the buffer drops any text left from an earlier transfer with the same id.
            _chunks[id] = new StringBuilder();
        }

        private void AddChunk(string id, string data)
        {
            if (string.IsNullOrEmpty(id))
                id = "default";
            StringBuilder sb;
            // A chunk with no prior import_begin still starts a buffer, which is how the :mtl and
            // :tex buffers come into being.
            if (!_chunks.TryGetValue(id, out sb))
            {
                sb = new StringBuilder();
                _chunks[id] = sb;
            }
            if (!string.IsNullOrEmpty(data))
                sb.Append(data);
        }

        private string FinishChunks(string id)
        {
            if (string.IsNullOrEmpty(id))
                id = "default";
            StringBuilder sb;
            // Null, not empty, means nothing was ever started for this id; callers pass it on and
            // log its length as 0.
            if (!_chunks.TryGetValue(id, out sb))
                return null;
            _chunks.Remove(id);
            return sb.ToString();
        }

        /// <summary>
        /// Shared tail of every import. saveFile runs on the thread pool, and the await resumes on
        /// the window's dispatcher, so InsertIntoRenga and PostStatus run on the UI thread. Every
        /// exception from saving or inserting is caught here; the page gets an error status and
        /// the window stays open, and only with rethrow does the caller see the exception too.
        /// </summary>
        private async System.Threading.Tasks.Task ImportAsync(System.Func<string> saveFile, string title,
            string category = null, string subcategory = null, string brand = null,
            string sizeMb = null, string heightMm = null, bool rethrow = false)
        {
            try
            {
                Trace("import: старт, «" + title + "»");
                string path = await System.Threading.Tasks.Task.Run(saveFile);
                Trace("import: файл " + Path.GetFileName(path));
                Trace("import: создаём объект в Renga…");
                ModelImporter.InsertIntoRenga(_rengaApp, path, title, category, subcategory, brand, sizeMb, heightMm);
                Trace("import: объект создан");
                PostStatus("ok", "«" + (string.IsNullOrEmpty(title) ? "Модель" : title) + "» добавлена в проект");

                // Лог включён — окно не закрываем, чтобы проследить весь ход выполнения.
                if (_logVisible)
                {
                    PluginLog.Write("close: окно оставлено открытым — включён лог");
                    return;
                }

                // Waits 400 ms after the ok status before closing, giving the page time to show
                // it.
                await System.Threading.Tasks.Task.Delay(400);
                CloseAfterImport();
            }
            catch (Exception ex)
            {
                PluginLog.Error("import", ex);
                Trace("ERROR import: " + ex.Message);
                PostStatus("error", ex.Message);
                if (rethrow) throw;
            }
        }

        // Закрывает окно через диспетчер; если Close не сработал — прячет его.
        private void CloseAfterImport()
        {
            try
            {
                // Close is queued rather than called directly, so it runs after the current
                // handler has returned.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        Close();
                        PluginLog.Write("close: окно каталога закрыто");
                    }
                    catch (Exception ex)
                    {
                        PluginLog.Error("close", ex);
                        try
                        {
                            Hide();
                            PluginLog.Write("close: окно спрятано (Close не сработал)");
                        }
                        catch (Exception ex2)
                        {
                            PluginLog.Error("hide", ex2);
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                PluginLog.Error("close-dispatch", ex);
            }
        }

        /// <summary>
        /// Sends kind ("ok" or "error" in this window) and text to luchImportStatus; does nothing
        /// before WebView2 is ready, and the script result is not awaited.
        /// </summary>
        private void PostStatus(string kind, string text)
        {
            try
            {
                var core = _webView?.CoreWebView2;
                if (core == null)
                    return;
                string script = "window.luchImportStatus && window.luchImportStatus(" + JsString(kind) + "," + JsString(text) + ");";
                core.ExecuteScriptAsync(script);
            }
            catch { }
        }

        /// <summary>
        /// Step-by-step import messages go to the log file and to the page panel; the script call
        /// is skipped before WebView2 is ready.
        /// </summary>
        private void Trace(string text)
        {
            PluginLog.Write(text); // лог первым — даже если страница не откликается
            try
            {
                var core = _webView?.CoreWebView2;
                if (core == null)
                    return;
                string script = "window.luchLogFromPlugin && window.luchLogFromPlugin(" + JsString(text) + ");";
                core.ExecuteScriptAsync(script);
            }
            catch { }
        }

        private static string JsString(string value)
        {
            if (value == null) return "null";
            var sb = new StringBuilder(value.Length + 8);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Any text int.TryParse rejects, including empty, yields the fallback; parsing follows the
        /// current culture's integer rules.
        /// </summary>
        private static int ParseInt(string value, int fallback = 0)
        {
            int result;
            if (!int.TryParse(value, out result))
                return fallback;
            return result;
        }

        // Очень простой парсер JSON для наших сообщений (type, url, title, ext).
        private static string JsonValue(string json, string key)
        {
            // Finds the first occurrence of the quoted key anywhere in the text, nested or not,
            // and reads the string after the colon. Returns empty when the key is missing or its
            // value is not a string, as with "hue":30 or "baked":true.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
                return string.Empty;

            string token = "\"" + key + "\"";
            int idx = json.IndexOf(token, StringComparison.Ordinal);
            if (idx < 0)
                return string.Empty;

            int pos = idx + token.Length;
            while (pos < json.Length && char.IsWhiteSpace(json[pos])) pos++;
            if (pos >= json.Length || json[pos] != ':')
                return string.Empty;
            pos++;
            while (pos < json.Length && char.IsWhiteSpace(json[pos])) pos++;
            if (pos >= json.Length || json[pos] != '"')
                return string.Empty;

            pos++;

            var sb = new StringBuilder();
            // Reads up to the first unescaped quote; a value cut off by the end of the text
            // returns what was read so far.
            while (pos < json.Length)
            {
                char ch = json[pos++];
                if (ch == '\\')
                {
                    if (pos >= json.Length)
                        break;
                    char esc = json[pos++];
                    switch (esc)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (pos + 3 < json.Length)
                            {
                                int code;
                                if (int.TryParse(json.Substring(pos, 4), System.Globalization.NumberStyles.HexNumber,
                                    System.Globalization.CultureInfo.InvariantCulture, out code))
                                {
                                    sb.Append((char)code);
                                    pos += 4;
                                }
                            }
                            break;
                        // Other escapes such as \", \\ and \/ append the character after the
                        // backslash.
                        default:
                            sb.Append(esc);
                            break;
                    }
                    continue;
                }
                if (ch == '"')
                    break;
                sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
