/*
 * Stand-in for the catalogue service that catalog.html and ModelImporter call; the maker's service
 * can't be had here. An HttpListener on a loopback address works on the files of its models/
 * folder: GET /models lists the catalogue (models/catalog.json, with sizes and urls added),
 * GET /files/NAME serves a file of the folder, POST /obj answers with a zip holding the model's
 * OBJ in the asked quality and an MTL in the asked colour. Every answer allows any origin, so the
 * page can read it from a file:// address.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace CatalogService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = (args.Length > 0 ? args[0] : "http://127.0.0.1:5080/").TrimEnd('/') + "/";
            using var server = new CatalogServer(prefix, Path.Combine(AppContext.BaseDirectory, "models"));
            Console.WriteLine("Каталог: " + prefix + "models (остановка: Ctrl+C)");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class CatalogServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _models;

        public CatalogServer(string prefix, string modelsFolder)
        {
            _models = modelsFolder;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Loop);
        }

        public void Dispose() => _listener.Close();

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; } // остановлен
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            response.AddHeader("Access-Control-Allow-Origin", "*");
            try
            {
                string path = request.Url.AbsolutePath;
                if (request.HttpMethod == "GET" && path == "/models")
                    Send(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Catalog(request.Url)));
                else if (request.HttpMethod == "GET" && path.StartsWith("/files/"))
                    ServeFile(response, Uri.UnescapeDataString(path.Substring("/files/".Length)));
                else if (request.HttpMethod == "POST" && path == "/obj")
                    BuildObj(request, response);
                else
                    SendText(response, 404, "Не найдено: " + path);
            }
            catch (Exception ex)
            {
                try { SendText(response, 500, ex.Message); } catch { }
            }
        }

        private JsonObject[] Models() =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(_models, "catalog.json"))).AsArray().Cast<JsonObject>().ToArray();

        /// <summary>
        /// The catalogue as the page reads it: each entry with its extension and size taken from
        /// its main file, a file url, the qualities the service builds, and the bundle's urls.
        /// </summary>
        private string Catalog(Uri requestUrl)
        {
            string files = requestUrl.GetLeftPart(UriPartial.Authority) + "/files/";
            var list = new JsonArray();
            foreach (var model in Models())
            {
                var qualities = model["qualities"] as JsonObject;
                var bundle = model["bundle"] as JsonObject;
                string main = (string)model["file"] ?? (string)bundle?["obj"] ?? (string)qualities.First().Value;
                var entry = new JsonObject();
                foreach (var key in new[] { "id", "title", "cat", "sub", "brand", "heightMm" })
                    entry[key] = (string)model[key];
                entry["ext"] = Path.GetExtension(main).TrimStart('.');
                entry["sizeMb"] = (new FileInfo(Path.Combine(_models, main)).Length / 1048576.0).ToString("0.####", CultureInfo.InvariantCulture);
                if (model["file"] != null)
                    entry["url"] = files + Uri.EscapeDataString((string)model["file"]);
                if (qualities != null)
                    entry["qualities"] = new JsonArray(qualities.Select(q => (JsonNode)q.Key).ToArray());
                if (bundle != null)
                {
                    var urls = new JsonObject();
                    foreach (var part in bundle)
                        urls[part.Key] = files + Uri.EscapeDataString((string)part.Value);
                    entry["bundle"] = urls;
                }
                list.Add(entry);
            }
            return list.ToJsonString();
        }

        private void ServeFile(HttpListenerResponse response, string name)
        {
            string path = Path.Combine(_models, name);
            if (name.Length == 0 || Path.GetFileName(name) != name || !File.Exists(path))
                SendText(response, 404, "Нет файла: " + name);
            else
                Send(response, 200, "application/octet-stream", File.ReadAllBytes(path));
        }

        /// <summary>
        /// Form fields key, modelId, quality, colorCode, hue, saturation, brightness; the zip holds
        /// ID_QUALITY.obj, pointed at ID_QUALITY.mtl, whose one material has the turned colour.
        /// </summary>
        private void BuildObj(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            string id = form["modelId"], quality = form["quality"] ?? "";
            if (string.IsNullOrEmpty(form["key"]))
            {
                SendText(response, 401, "Нет API ключа");
                return;
            }
            var model = Models().FirstOrDefault(m => (string)m["id"] == id);
            if (model == null)
            {
                SendText(response, 404, "Модель не найдена: " + id);
                return;
            }
            string source = (string)(model["qualities"] as JsonObject)?[quality];
            string kd = Kd(form["colorCode"], Int(form["hue"], 0), Int(form["saturation"], 100), Int(form["brightness"], 100));
            if (source == null || kd == null)
            {
                SendText(response, 400, source == null ? "Нет качества «" + quality + "» для модели " + id : "Неверный цвет: " + form["colorCode"]);
                return;
            }

            string name = id + "_" + quality;
            var lines = File.ReadAllLines(Path.Combine(_models, source))
                .Where(l => !l.StartsWith("mtllib") && !l.StartsWith("usemtl"));
            using var zipStream = new MemoryStream();
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                AddEntry(zip, name + ".obj", "mtllib " + name + ".mtl\nusemtl " + name + "\n" + string.Join("\n", lines) + "\n");
                AddEntry(zip, name + ".mtl", "newmtl " + name + "\nKd " + kd + "\n");
            }
            Send(response, 200, "application/zip", zipStream.ToArray());
        }

        /// <summary>
        /// "#rrggbb" (empty: white) turned by hue degrees, with saturation and brightness scaled
        /// in percent, as an MTL "r g b"; null when the colour can't be read.
        /// </summary>
        private static string Kd(string colorCode, int hue, int saturation, int brightness)
        {
            string hex = string.IsNullOrEmpty(colorCode) ? "ffffff" : colorCode.TrimStart('#');
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                return null;
            double r = (rgb >> 16) / 255.0, g = ((rgb >> 8) & 0xFF) / 255.0, b = (rgb & 0xFF) / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), d = max - Math.Min(r, Math.Min(g, b));
            double h = d == 0 ? 0 : max == r ? 60 * ((g - b) / d) : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
            h = ((h + hue) % 360 + 360) % 360;
            double s = Math.Clamp((max == 0 ? 0 : d / max) * saturation / 100.0, 0, 1);
            double v = Math.Clamp(max * brightness / 100.0, 0, 1);

            double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
            double[] rgbOut = h < 60 ? new[] { c, x, 0 } : h < 120 ? new[] { x, c, 0 } : h < 180 ? new[] { 0, c, x }
                : h < 240 ? new[] { 0, x, c } : h < 300 ? new[] { x, 0, c } : new[] { c, 0, x };
            return string.Join(" ", rgbOut.Select(k => (k + m).ToString("0.###", CultureInfo.InvariantCulture)));
        }

        private static int Int(string value, int fallback) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : fallback;

        private static void AddEntry(ZipArchive zip, string name, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }

        private static void SendText(HttpListenerResponse response, int status, string text) =>
            Send(response, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

        private static void Send(HttpListenerResponse response, int status, string type, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
