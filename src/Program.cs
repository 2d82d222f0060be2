using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SolleTor
{
    internal static class Program
    {
        /// <summary>
        /// Команды запуска: без аргументов — фотоальбом; tray (автозапуск), library, capture,
        /// fullscreen, settings, show, exit, upload|файл, open|файл; путь к фото сам по себе
        /// (так его передаёт ассоциация файлов) — open|путь.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            string cmd = Command(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var mutex = new Mutex(true, Paths.InstanceName, out bool first))
            {
                if (!first)
                {
                    // Копия уже работает — команда уходит ей; автозапуск второй раз не нужен.
                    if (cmd != "tray") MsgWindow.Send(Paths.InstanceName + ".ipc", cmd.Length == 0 ? "library" : cmd);
                    return;
                }
                Application.Run(new TrayApp(cmd));
            }
        }

        internal static string Command(string[] args)
        {
            if (args.Length == 0) return "";
            string a = string.Join(" ", args).Trim();
            if (a.StartsWith("upload|") || a.StartsWith("open|")) return a;
            switch (a.ToLowerInvariant())
            {
                case "": case "tray": case "library": case "capture": case "fullscreen":
                case "settings": case "show": case "exit":
                    return a.ToLowerInvariant();
            }
            return File.Exists(a) ? "open|" + Path.GetFullPath(a) : "";
        }
    }
}
