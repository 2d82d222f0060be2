/*
 * Provides shared program facts: a version string taken from the running assembly, the folders and
 * files the program uses, and a timestamped log. Paths choose between the standard application
 * data folders and a separate home named by the SOLLETOR_HOME environment variable. The Home and
 * Cache getters create their folder on every read, so callers can write into it at once. Log
 * resolves Paths.LogFile on each write, so the home is looked up and created again for every line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace SolleTor
{
    internal static class App
    {
        public static string Version
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }
    }

    /// <summary>
    /// Где живут файлы программы. Обычно — %APPDATA%\SolleTor. Переменная окружения
    /// SOLLETOR_HOME задаёт отдельный дом: тогда это отдельная копия программы со своим
    /// именем экземпляра, без автозапуска и без ассоциаций файлов.
    /// </summary>
    internal static class Paths
    {
        public const string HomeVariable = "SOLLETOR_HOME";

        /// <summary>
        /// The variable is read on every access and not cached, so Custom, Home and InstanceName
        /// follow the environment at the moment of the call.
        /// </summary>
        private static string CustomHome { get { return Environment.GetEnvironmentVariable(HomeVariable); } }

        public static bool Custom { get { return !string.IsNullOrWhiteSpace(CustomHome); } }

        public static string Home
        {
            get
            {
                // A custom home is trimmed and made absolute against the current directory.
                // Otherwise the home is the roaming application data folder plus SolleTor.
                string h = Custom ? Path.GetFullPath(CustomHome.Trim())
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolleTor");
                Directory.CreateDirectory(h);
                return h;
            }
        }

        public static string Cache
        {
            get
            {
                // By default the cache lives under local application data, apart from the roaming
                // home. A custom home keeps its cache inside itself.
                string c = Custom ? Path.Combine(Home, "cache")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolleTor", "cache");
                Directory.CreateDirectory(c);
                return c;
            }
        }

        public static string SettingsFile { get { return Path.Combine(Home, "settings.ini"); } }
        public static string HistoryFile { get { return Path.Combine(Home, "history.tsv"); } }
        public static string LogFile { get { return Path.Combine(Home, "solletor.log"); } }

        /// <summary>имя мьютекса и окна команд; у отдельного дома — своё, по его пути</summary>
        public static string InstanceName
        {
            get
            {
                if (!Custom) return "SolleTor";
                // Lowercasing makes two spellings of one path that differ only in letter case give
                // the same name.
                return "SolleTor-" + ((uint)Home.ToLowerInvariant().GetHashCode()).ToString("x8", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>Журнал: строки с отметкой времени в solletor.log в доме программы.</summary>
    internal static class Log
    {
        private static readonly object Lock = new object();

        public static void Write(string text)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + Environment.NewLine;
                // The lock only keeps threads of this process from appending at the same moment.
                lock (Lock) File.AppendAllText(Paths.LogFile, line, Encoding.UTF8);
            }
            catch { }   // журнал не должен ронять программу
        }

        public static void Error(string where, Exception ex)
        {
            // Exception.ToString adds the exception type, the message and the stack trace to the
            // line.
            Write("ошибка: " + where + ": " + ex);
        }
    }
}
