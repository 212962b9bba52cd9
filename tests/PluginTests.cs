/*
 * Exercises the plug-in's startup, API-key reading and daily log through its public entry points,
 * checking the files they leave in the test run's data folder. Initialize is checked on the host
 * toolbar it builds and on the InitError.txt file it writes when it fails. The log tests read back
 * the last lines of the shared log file, and one test resets a private static field by reflection
 * to force the first-write-of-the-day path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Renga;
using Xunit;

namespace LuchRenderPlugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Initialize_BuildsToolbarOnPrimaryPanel()
        {
            string pluginFolder = Directory.CreateDirectory(Path.Combine(TestSetup.DataFolder, "plugin")).FullName;
            // A one-byte file is enough, as the test only compares the API-key icon's path with
            // this file.
            File.WriteAllBytes(Path.Combine(pluginFolder, "key.png"), new byte[] { 1 });

            Assert.True(new LuchRenderInit().Initialize(pluginFolder));

            // Takes the last panel item, where Initialize is expected to have appended the
            // toolbar.
            var panel = new ApplicationClass().HostUI.PrimaryPanel.Last();
            var buttons = panel.Items.OfType<HostAction>().Select(a => a.DisplayName);
            Assert.Equal(new[] { "Рендер", "Каталог 3D", "Маска", "Ориентация" }, buttons);
            var dropDown = Assert.IsType<HostDropDown>(panel.Items.Last());
            Assert.Equal(new[]
            {
                "Ландшафтная ориентация", "4:3", "16:9", "2:1", "3:2", "1:1", "21:9", null,
                "Портретная ориентация", "3:4", "9:16", "1:2", "2:3", "1:1", null,
                "Настройки", "API ключ"
            }, dropDown.Entries.Select(e => e?.DisplayName));
            Assert.Equal(new[] { "Ландшафтная ориентация", "Портретная ориентация", "Настройки" },
                dropDown.Entries.Where(e => e != null && !e.Enabled).Select(e => e.DisplayName));
            // Only index 2, the "16:9" entry after the landscape header and "4:3", may be checked.
            Assert.Equal(new[] { 2 }, dropDown.Entries.Select((e, i) => e != null && e.Checked ? i : -1).Where(i => i >= 0));
            var apiKey = dropDown.Entries.Last();
            Assert.Equal(Path.Combine(pluginFolder, "key.png"), ((HostImage)apiKey.Icon).FilePath);
        }

        [Fact]
        public void Initialize_Failure_WritesInitErrorAndReturnsFalse()
        {
            string errorFile = Path.Combine(TestSetup.DataFolder, "InitError.txt");
            // Deleting first means the read below can only see text written by this Initialize
            // call.
            File.Delete(errorFile);

            // A null plug-in folder is what makes Initialize fail here.
            Assert.False(new LuchRenderInit().Initialize(null));

            string text = File.ReadAllText(errorFile);
            Assert.StartsWith("Ошибка при запуске плагина:", text);
            Assert.Contains(nameof(ArgumentNullException), text);
        }

        [Fact]
        public void GetKey_ReadsTrimmedKey_EmptyWithoutFile()
        {
            string keyFile = Path.Combine(TestSetup.DataFolder, "apikey.txt");
            File.Delete(keyFile);
            // A missing key file must give an empty string, not null.
            Assert.Equal("", ApiKeyManager.GetKey());

            // Leading spaces and the trailing CRLF must be trimmed away.
            File.WriteAllText(keyFile, "  key-123\r\n");
            Assert.Equal("key-123", ApiKeyManager.GetKey());
        }

        [Fact]
        public void PluginLog_AppendsTimestampedLines()
        {
            PluginLog.Write("первая");
            PluginLog.Write("вторая");

            // The log file builds up across tests, so only the last two lines belong to this one.
            var lines = File.ReadAllLines(PluginLog.FilePath).TakeLast(2).ToArray();
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}  первая$", lines[0]);
            Assert.EndsWith("  вторая", lines[1]);
        }

        [Fact]
        public void PluginLog_FirstWriteOfTheDay_RemovesOnlyAnOlderLog()
        {
            // Resetting _logDay to MinValue makes the next Write act as the day's first write.
            var logDay = typeof(PluginLog).GetField("_logDay", BindingFlags.NonPublic | BindingFlags.Static);
            string path = PluginLog.FilePath;

            File.WriteAllText(path, "сегодня\n");
            logDay.SetValue(null, DateTime.MinValue);
            PluginLog.Write("новая");
            Assert.StartsWith("сегодня", File.ReadAllText(path));

            File.WriteAllText(path, "вчера\n");
            // A write time one hour before today's midnight makes the file yesterday's, so it is
            // replaced and only the new line remains.
            File.SetLastWriteTime(path, DateTime.Today.AddHours(-1));
            logDay.SetValue(null, DateTime.MinValue);
            PluginLog.Write("новая");
            Assert.EndsWith("  новая", Assert.Single(File.ReadAllLines(path)));
        }

        [Fact]
        public void PluginLog_Mirror_GetsEachLine_AndCannotStopTheFileWrite()
        {
            var mirrored = new List<string>();
            try
            {
                PluginLog.Mirror = mirrored.Add;
                PluginLog.Write("в панель");
                // Mirror receives the bare message, without the timestamp.
                Assert.Equal(new[] { "в панель" }, mirrored);

                PluginLog.Mirror = _ => throw new InvalidOperationException();
                PluginLog.Write("после ошибки панели");
                Assert.EndsWith("  после ошибки панели", File.ReadAllLines(PluginLog.FilePath).Last());
            }
            finally
            {
                // Clearing Mirror keeps later tests from calling this test's delegates.
                PluginLog.Mirror = null;
            }
        }
    }
}
