using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    // net48 has no such attribute; the compiler only needs its name.
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace SolleTor.Tests
{
    /// <summary>Every test run gets a home of its own before anything touches Paths.</summary>
    internal static class TestHome
    {
        public static string Dir;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Dir = Path.Combine(Path.GetTempPath(), "solletor-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("SOLLETOR_HOME", Dir);
        }

        /// <summary>a fresh empty folder inside the test home</summary>
        public static string NewDir(string name)
        {
            string d = Path.Combine(Dir, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>runs this thread's messages until done or the time is up</summary>
        public static void Pump(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        }
    }
}
