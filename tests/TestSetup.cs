using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The plug-in keeps its files in one %AppData% folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LuchRenderPlugin.Tests
{
    internal static class TestSetup
    {
        /// <summary>%AppData%\LuchRender of this test run.</summary>
        public static string DataFolder => Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LuchRender")).FullName;

        // %AppData% is $XDG_CONFIG_HOME here: point it at a folder of this run.
        [ModuleInitializer]
        internal static void PointAppDataAtTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "luchrender-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(folder, true);
        }
    }
}
