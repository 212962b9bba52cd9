/*
 * Saves the models that the catalogue page sends and inserts them into the open Renga project as
 * linked 3D models. A model arrives by url, as base64 from the page (an OBJ may bring a colour and
 * a texture, written into an MTL beside it), as the page's ready OBJ with its MTL, or as a zip that
 * the catalogue service builds. Every import gets a new folder under %AppData%\LuchRender\Models,
 * so a linked object never loses its file to a later import and an OBJ keeps its MTL and texture
 * beside it. WebCatalogWindow runs the saving off the UI thread and InsertIntoRenga on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace LuchRenderPlugin
{
    internal static class ModelImporter
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>Material name that SaveBase64 writes into the MTL and the OBJ.</summary>
        private const string MaterialName = "luch_material";

        /// <summary>Скачивает модель по ссылке и возвращает путь к файлу.</summary>
        public static string Download(string url, string title, string ext)
        {
            PluginLog.Write("download: " + url);
            using (var response = Http.GetAsync(url).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Не удалось скачать модель: " + (int)response.StatusCode + " " + response.ReasonPhrase);
                string path = Path.Combine(NewImportFolder(title), SafeName(title) + "." + ExtOrObj(ext));
                File.WriteAllBytes(path, response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                return path;
            }
        }

        /// <summary>
        /// Saves the decoded model. An OBJ with a colour ("#rrggbb") or a texture gets an MTL
        /// whose material takes both, and the OBJ is pointed at that material.
        /// </summary>
        public static string SaveBase64(string base64, string title, string ext, string color = null, string textureBase64 = null)
        {
            ext = ExtOrObj(ext);
            string folder = NewImportFolder(title);
            string name = SafeName(title);
            string path = Path.Combine(folder, name + "." + ext);
            byte[] data = Convert.FromBase64String(base64);
            bool hasColor = !string.IsNullOrEmpty(color);
            bool hasTexture = !string.IsNullOrEmpty(textureBase64);
            if (ext != "obj" || (!hasColor && !hasTexture))
            {
                File.WriteAllBytes(path, data);
                return path;
            }

            // Без цвета текстура идёт как есть (Kd 1 1 1).
            var mtl = new StringBuilder("newmtl " + MaterialName + "\n");
            mtl.Append("Kd ").Append(hasColor ? KdFromHex(color) : "1 1 1").Append('\n');
            if (hasTexture)
            {
                byte[] texture = Convert.FromBase64String(textureBase64);
                string textureName = name + "_texture" + ImageExt(texture);
                File.WriteAllBytes(Path.Combine(folder, textureName), texture);
                mtl.Append("map_Kd ").Append(textureName).Append('\n');
            }
            File.WriteAllText(Path.Combine(folder, name + ".mtl"), mtl.ToString());

            // Прежние ссылки на материалы убираем, чтобы вся модель взяла новый.
            var lines = Encoding.UTF8.GetString(data).Replace("\r\n", "\n").Split('\n')
                .Where(l => !l.TrimStart().StartsWith("mtllib") && !l.TrimStart().StartsWith("usemtl"));
            File.WriteAllText(path, "mtllib " + name + ".mtl\nusemtl " + MaterialName + "\n" + string.Join("\n", lines));
            return path;
        }

        /// <summary>
        /// Saves the page's OBJ and MTL under the page's own names, so the OBJ's mtllib line still
        /// finds its MTL; empty names are taken from the title.
        /// </summary>
        public static string SaveObjWithMtl(string objBase64, string mtlText, string title, string objName, string mtlName)
        {
            string folder = NewImportFolder(title);
            string objFile = SafeName(string.IsNullOrEmpty(objName) ? title + ".obj" : objName);
            string mtlFile = SafeName(string.IsNullOrEmpty(mtlName) ? title + ".mtl" : mtlName);
            File.WriteAllText(Path.Combine(folder, mtlFile), mtlText);
            string path = Path.Combine(folder, objFile);
            File.WriteAllBytes(path, Convert.FromBase64String(objBase64));
            return path;
        }

        /// <summary>
        /// Asks the catalogue service to build the OBJ for the model, quality and colour, unpacks
        /// the zip it answers with (OBJ and MTL beside each other) and returns the OBJ's path. A
        /// refusal throws with the service's own text.
        /// </summary>
        public static string BuildObjOnServer(string apiBase, string userKey, string modelId, string quality,
            string colorCode, int hue, int saturation, int brightness, string title)
        {
            string url = (apiBase ?? "").TrimEnd('/') + "/obj";
            PluginLog.Write("obj: запрос " + url + ", модель " + modelId + ", качество " + quality);
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "key", userKey ?? "" },
                { "modelId", modelId ?? "" },
                { "quality", quality ?? "" },
                { "colorCode", colorCode ?? "" },
                { "hue", hue.ToString(CultureInfo.InvariantCulture) },
                { "saturation", saturation.ToString(CultureInfo.InvariantCulture) },
                { "brightness", brightness.ToString(CultureInfo.InvariantCulture) }
            });
            using (var response = Http.PostAsync(url, form).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                {
                    string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
                    throw new Exception(text.Length > 0 ? text : "Сервер ответил " + (int)response.StatusCode);
                }
                string folder = NewImportFolder(title);
                string objPath = null;
                using (var archive = new ZipArchive(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()))
                {
                    foreach (var entry in archive.Entries.Where(en => en.Name.Length > 0))
                    {
                        string target = Path.Combine(folder, SafeName(entry.Name));
                        using (var source = entry.Open())
                        using (var file = File.Create(target))
                            source.CopyTo(file);
                        if (objPath == null && target.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
                            objPath = target;
                    }
                }
                if (objPath == null)
                    throw new Exception("В ответе сервера нет OBJ");
                return objPath;
            }
        }

        /// <summary>
        /// Creates the file in the open project as a linked 3D model inside one operation, which
        /// is rolled back when Renga does not create the object.
        /// </summary>
        public static void InsertIntoRenga(Renga.Application app, string path, string title, string category,
            string subcategory, string brand, string sizeMb, string heightMm)
        {
            var project = app?.Project;
            if (project == null)
                throw new InvalidOperationException("Нет открытого проекта Renga: откройте или создайте проект.");
            var model = project.Model;
            var args = model.CreateNewEntityArgs();
            args.TypeId = Renga.EntityTypes.LinkedModel3D;
            args.FilePath = Path.GetFullPath(path);

            var operation = project.CreateOperation();
            operation.Start();
            Renga.IModelObject created = null;
            try
            {
                created = model.CreateObject(args);
            }
            finally
            {
                if (created == null)
                    operation.Rollback();
            }
            if (created == null)
                throw new InvalidOperationException("Renga не создала объект из файла " + Path.GetFileName(path));
            operation.Apply();
            PluginLog.Write("renga: «" + title + "» (" + category + " / " + subcategory + ", " + brand
                + ", " + sizeMb + " МБ, высота " + heightMm + " мм) — объект " + created.Id);
        }

        // Новая папка на каждый импорт: имя модели и время.
        private static string NewImportFolder(string title)
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LuchRender", "Models");
            string name = SafeName(title);
            if (name.Length > 40)
                name = name.Substring(0, 40);
            string folder = Path.Combine(root, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            string candidate = folder;
            for (int i = 2; Directory.Exists(candidate); i++)
                candidate = folder + "_" + i;
            Directory.CreateDirectory(candidate);
            return candidate;
        }

        /// <summary>
        /// Characters Windows forbids in file names, and control characters, become '_'; leading
        /// and trailing dots and spaces go, so no name leaves its folder. Empty gives "model".
        /// </summary>
        private static string SafeName(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? "")
                sb.Append(c < 0x20 || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
            string safe = sb.ToString().Trim(' ', '.');
            return safe.Length == 0 ? "model" : safe;
        }

        private static string ExtOrObj(string ext)
        {
            string clean = (ext ?? "").Trim().TrimStart('.');
            return clean.Length == 0 ? "obj" : SafeName(clean).ToLowerInvariant();
        }

        // "#rrggbb" → "r g b" в долях единицы для строки Kd.
        private static string KdFromHex(string color)
        {
            int rgb = Convert.ToInt32(color.TrimStart('#'), 16);
            return string.Join(" ", new[] { rgb >> 16, (rgb >> 8) & 0xFF, rgb & 0xFF }
                .Select(v => (v / 255.0).ToString("0.###", CultureInfo.InvariantCulture)));
        }

        private static string ImageExt(byte[] data)
        {
            return data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8 ? ".jpg" : ".png";
        }
    }
}
