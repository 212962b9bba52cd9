/*
 * Appends timestamped lines to one log file shared by both windows, keeps only the current day's
 * entries and can forward each line to a Mirror callback. Write holds a lock for the file step and
 * calls Mirror afterwards.
 */
using System;
using System.IO;

namespace LuchRenderPlugin
{
    // Общий лог плагина: окно каталога и окно рендера пишут в один файл
    // %AppData%\LuchRender\plugin.log.
    internal static class PluginLog
    {
        private static readonly object Sync = new object();
        private static DateTime _logDay = DateTime.MinValue;

        public static string FilePath
        {
            get
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LuchRender");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "plugin.log");
            }
        }

        // Раз в день, при первой записи, файл с записями прошлых дней удаляется.
        private static void RotateDaily()
        {
            try
            {
                // Checked once per day per process: the first write of a day deletes the file if
                // it was last written before today, so a file from 23:59 is removed by the first
                // write after midnight.
                if (_logDay == DateTime.Today)
                    return;
                _logDay = DateTime.Today;
                string path = FilePath;
                if (File.Exists(path)
                    && File.GetLastWriteTime(path).Date < DateTime.Today)
                    File.Delete(path);
            }
            catch { }
        }

        public static void Write(string message)
        {
            try
            {
                lock (Sync)
                {
                    RotateDaily();
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                }
            }
            catch { }

            // Mirror runs after the lock is released, and its exceptions are swallowed so they
            // cannot break file logging.
            var mirror = Mirror;
            if (mirror != null)
            {
                try
                {
                    mirror(message);
                }
                catch { }
            }
        }

        // Окно каталога вешает сюда отправку строки в панель лога страницы.
        public static Action<string> Mirror;

        public static void Error(string where, Exception ex)
        {
            Write("ERROR " + where + ": " + (ex == null ? "(null)" : ex.ToString()));
        }
    }
}
