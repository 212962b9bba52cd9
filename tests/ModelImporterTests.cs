using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CatalogService;
using Renga;
using Xunit;

namespace LuchRenderPlugin.Tests
{
    public class ModelImporterTests : IClassFixture<ModelImporterTests.Service>
    {
        /// <summary>The catalogue service stand-in on a free loopback port.</summary>
        public class Service : IDisposable
        {
            private readonly CatalogServer _server;
            public string BaseUrl { get; }

            public Service()
            {
                // Binding to port 0 lets the system pick a free port; the probe is stopped so that
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _server = new CatalogServer(BaseUrl + "/", ModelsFolder);
            }

            public void Dispose() => _server.Dispose();
        }

        private static readonly string ModelsFolder = Path.Combine(AppContext.BaseDirectory, "models");
        /// <summary>
        /// The PNG signature followed by three bytes; it does not start with 0xFF 0xD8, so ImageExt
        /// names the texture ".png".
        /// </summary>
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        private readonly string _service;

        /// <summary>
        /// Every test gets the shared server's base url, which has no trailing slash.
        /// </summary>
        public ModelImporterTests(Service service) => _service = service.BaseUrl;

        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void SaveBase64_WithoutMaterial_SavesAsIsInANewFolderEachTime()
        {
            // SafeName turns ':' and '/' into '_', giving "Стул_ 1_2", and the empty extension
            // becomes "obj"; a second call within the same second still gets its own folder,
            // because NewImportFolder adds "_2".
            string first = ModelImporter.SaveBase64(Base64("v 0 0 0\n"), "Стул: 1/2", "");
            string second = ModelImporter.SaveBase64(Base64("v 0 0 0\n"), "Стул: 1/2", "");
            // "STL" becomes "stl", and the colour and texture are ignored because the file is not
            // an OBJ, so the folder holds only the model.
            string other = ModelImporter.SaveBase64(Base64("solid"), "Стул", "STL", "#ff0000", Convert.ToBase64String(Png));

            Assert.NotEqual(Path.GetDirectoryName(first), Path.GetDirectoryName(second));
            // Import folders must sit directly under Models in the test data folder.
            Assert.Equal(Path.Combine(TestSetup.DataFolder, "Models"), Path.GetDirectoryName(Path.GetDirectoryName(first)));
            Assert.Equal("Стул_ 1_2.obj", Path.GetFileName(first));
            Assert.Equal("v 0 0 0\n", File.ReadAllText(second));
            Assert.Equal("solid", File.ReadAllText(other));
            Assert.Equal(new[] { "Стул.stl" }, Directory.GetFiles(Path.GetDirectoryName(other)).Select(Path.GetFileName));
        }

        [Fact]
        public void SaveBase64_ObjWithColourAndTexture_WritesMtlThatTheObjUses()
        {
            string obj = "mtllib old.mtl\nusemtl old\nv 0 0 0\nf 1 1 1\n";

            string path = ModelImporter.SaveBase64(Base64(obj), "Панель", "obj", "#ff8000", Convert.ToBase64String(Png));

            string folder = Path.GetDirectoryName(path);
            // The old mtllib and usemtl lines are dropped, and the two new ones lead the file.
            Assert.Equal("mtllib Панель.mtl\nusemtl luch_material\nv 0 0 0\nf 1 1 1\n", File.ReadAllText(path));
            // #ff8000 gives 255/255 = 1, 128/255 ≈ 0.50196, written as "0.502", and 0.
            Assert.Equal("newmtl luch_material\nKd 1 0.502 0\nmap_Kd Панель_texture.png\n", File.ReadAllText(Path.Combine(folder, "Панель.mtl")));
            Assert.Equal(Png, File.ReadAllBytes(Path.Combine(folder, "Панель_texture.png")));
        }

        [Fact]
        public void SaveObjWithMtl_KeepsThePagesNames_OrTakesTheTitle()
        {
            // Spaces are not forbidden characters, so the page's names survive, and the OBJ bytes
            // are written unchanged, so their mtllib line still names the saved MTL.
            string path = ModelImporter.SaveObjWithMtl(Base64("mtllib lamp v2.mtl\n"), "newmtl a\n", "Лампа", "lamp v2.obj", "lamp v2.mtl");
            // Empty names fall back to the title with ".obj" and ".mtl".
            string untitled = ModelImporter.SaveObjWithMtl(Base64("v 0 0 0\n"), "newmtl b\n", "Лампа", "", "");

            Assert.Equal("lamp v2.obj", Path.GetFileName(path));
            Assert.Equal("mtllib lamp v2.mtl\n", File.ReadAllText(path));
            Assert.Equal("newmtl a\n", File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "lamp v2.mtl")));
            Assert.Equal("Лампа.obj", Path.GetFileName(untitled));
            Assert.Equal("newmtl b\n", File.ReadAllText(Path.Combine(Path.GetDirectoryName(untitled), "Лампа.mtl")));
        }

        [Fact]
        public void Download_SavesTheServedFile_AndFailsOnAMissingOne()
        {
            string path = ModelImporter.Download(_service + "/files/cabinet.obj", "Тумба", "obj");

            Assert.Equal(File.ReadAllBytes(Path.Combine(ModelsFolder, "cabinet.obj")), File.ReadAllBytes(path));
            // The server answers 404 for an unknown file, and Download puts the status code into
            // its exception text.
            var error = Assert.ThrowsAny<Exception>(() => ModelImporter.Download(_service + "/files/none.obj", "Нет", "obj"));
            Assert.Contains("404", error.Message);
        }

        [Fact]
        public void BuildObjOnServer_UnpacksObjWithItsColouredMtl_OrShowsTheRefusal()
        {
            // For #ff0000 the hue is 0 and is turned to 120, saturation stays 1, and brightness 50
            // gives v = 0.5; then c = 0.5, x = 0 and m = 0, and the 120–180 band yields "0 0.5 0".
            string path = ModelImporter.BuildObjOnServer(_service + "/", "key", "cabinet", "low", "#ff0000", 120, 100, 50, "Тумба");

            Assert.Equal("cabinet_low.obj", Path.GetFileName(path));
            Assert.StartsWith("mtllib cabinet_low.mtl\n", File.ReadAllText(path));
            Assert.Contains("Kd 0 0.5 0", File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "cabinet_low.mtl")));
            // Without a trailing slash the url still ends in "/obj"; the empty key draws a 401,
            // and its body text becomes the exception message.
            var refusal = Assert.ThrowsAny<Exception>(() =>
                ModelImporter.BuildObjOnServer(_service, "", "cabinet", "low", "#ff0000", 0, 100, 100, "Тумба"));
            Assert.Equal("Нет API ключа", refusal.Message);
        }

        [Fact]
        public void InsertIntoRenga_CreatesLinkedModelFromTheFile()
        {
            // Every ApplicationClass shares one static project, so CreateProject replaces whatever
            // project was open.
            var app = new ApplicationClass();
            app.CreateProject();
            string path = ModelImporter.Download(_service + "/files/cabinet.obj", "Тумба", "obj");

            ModelImporter.InsertIntoRenga(app, path, "Тумба", "Мебель", "Тумбы", "Луч", "0.0004", "800");

            var created = Assert.IsType<HostModelObject>(Assert.Single(app.Project.Model.GetObjects()));
            // The model keeps Path.GetFullPath(path), which equals path when the saved path is
            // already absolute.
            Assert.Equal(path, created.FilePath);
        }

        [Fact]
        public void InsertIntoRenga_WithoutProjectOrFile_ThrowsAndCreatesNothing()
        {
            var app = new ApplicationClass();
            string path = ModelImporter.SaveBase64(Base64("v 0 0 0\n"), "Куб", "obj");
            // The model is kept so that it can still be inspected after CloseProject.
            var model = app.CreateProject().Model;

            // The host refuses a file that does not exist; created stays null, so the finally
            // block rolls the operation back before the exception propagates.
            Assert.ThrowsAny<Exception>(() => ModelImporter.InsertIntoRenga(app, path + ".missing", "Куб", null, null, null, null, null));
            app.CloseProject();
            // With no project open, the method throws before it starts any operation.
            var error = Assert.Throws<InvalidOperationException>(() => ModelImporter.InsertIntoRenga(app, path, "Куб", null, null, null, null, null));

            Assert.Contains("Нет открытого проекта", error.Message);
            // Neither attempt applied an operation, so the model holds no objects.
            Assert.Empty(model.GetObjects());
        }
    }
}
