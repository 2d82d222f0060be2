/*
 * Writes per-user registry entries and asks the Windows shell for thumbnails. Installer adds or
 * removes a Run value that starts the executable with the "tray" argument. FileAssoc registers a
 * ProgId whose open command passes the clicked file as one argument, lists the extensions under an
 * application Capabilities key, and adds the ProgId to each extension's "Open with" list.
 * IsDefault reads the choice Explorer stores per extension. ShellThumb gets an HBITMAP from
 * IShellItemImageFactory and returns it as a managed Bitmap. Failures are logged or turned into
 * false or null instead of being thrown.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolleTor
{
    /// <summary>Автозапуск: значение в ключе Run текущего пользователя, с командой «tray».</summary>
    internal static class Installer
    {
        /// <summary>
        /// Per-user autostart key: at logon Windows runs the command stored in each of its values.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void ApplyAutostart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so that spaces in it cannot split the command. The value
                    // is deleted only when present, because RegistryKey.DeleteValue(name) throws
                    // if the value is missing.
                    if (on) k.SetValue("SolleTor", "\"" + Application.ExecutablePath + "\" tray");
                    else if (k.GetValue("SolleTor") != null) k.DeleteValue("SolleTor");
                }
            }
            catch (Exception ex) { Log.Error("автозапуск", ex); }
        }
    }

    /// <summary>
    /// Открытие фото двойным щелчком: программа записывает себя как обработчик картинок
    /// (путь к файлу передаётся одним аргументом — Program.Main читает его как «open|путь»).
    /// Выбрать её по умолчанию может только сам пользователь — в настройках Windows.
    /// </summary>
    internal static class FileAssoc
    {
        /// <summary>
        /// Key name under Software\Classes that the extensions point to; IsDefault compares against
        /// the same string.
        /// </summary>
        private const string ProgId = "SolleTor.Photo";
        /// <summary>
        /// Register writes each extension both to FileAssociations and to OpenWithProgids.
        /// </summary>
        private static readonly string[] Exts = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic" };

        public static void Register()
        {
            try
            {
                string exe = Application.ExecutablePath;
                // An empty value name sets the key's default value, which is the type name
                // Explorer displays.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
                {
                    k.SetValue("", "Фото — SolleTor");
                    // Windows replaces %1 with the file path, and the quotes keep it a single
                    // argument.
                    using (RegistryKey c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + exe + "\" \"%1\"");
                    // ",0" selects the first icon resource in the executable.
                    using (RegistryKey i = k.CreateSubKey("DefaultIcon")) i.SetValue("", "\"" + exe + "\",0");
                }
                // The Capabilities key together with the RegisteredApplications entry lets the
                // program appear as a choice in the default-apps settings.
                using (RegistryKey cap = Registry.CurrentUser.CreateSubKey(@"Software\SolleTor\Capabilities"))
                {
                    cap.SetValue("ApplicationName", "SolleTor");
                    cap.SetValue("ApplicationDescription", "Скриншоты и фотоальбом");
                    using (RegistryKey fa = cap.CreateSubKey("FileAssociations"))
                        foreach (string e in Exts) fa.SetValue(e, ProgId);
                }
                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                    reg.SetValue("SolleTor", @"Software\SolleTor\Capabilities");
                // Only the value name matters here, so the data is empty with kind None. This adds
                // an "Open with" entry without changing the default handler.
                foreach (string e in Exts)
                    using (RegistryKey ow = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + e + @"\OpenWithProgids"))
                        ow.SetValue(ProgId, new byte[0], RegistryValueKind.None);
            }
            catch (Exception ex) { Log.Error("ассоциации файлов", ex); }
        }

        public static bool IsDefault(string ext)
        {
            try
            {
                // Windows writes UserChoice when the user picks a default app. A missing key or
                // another ProgId gives false, and letter case is ignored.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\UserChoice"))
                    return k != null && ProgId.Equals(k.GetValue("ProgId") as string, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static void OpenDefaultsUi() { Util.Open("ms-settings:defaultapps"); }
    }

    /// <summary>Миниатюра от оболочки Windows (кадр видео и т.п.); null — её нет.</summary>
    internal static class ShellThumb
    {
        public static Bitmap Get(string path, int size)
        {
            IntPtr hbmp = IntPtr.Zero;
            try
            {
                Guid iid = typeof(IShellItemImageFactory).GUID;
                // A nonzero HRESULT, for example from a path the shell cannot parse, ends with
                // null.
                if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out IShellItemImageFactory f) != 0 || f == null) return null;
                if (f.GetImage(new NativeSize { cx = size, cy = size }, 0, out hbmp) != 0 || hbmp == IntPtr.Zero) return null;
                // The copy is returned and the temporary bitmap is disposed. The HBITMAP is freed
                // in finally on every exit after GetImage has set it.
                using (Bitmap b = Image.FromHbitmap(hbmp)) return new Bitmap(b);
            }
            catch { return null; }
            finally { if (hbmp != IntPtr.Zero) DeleteObject(hbmp); }
        }

        /// <summary>
        /// Passed by value, matching the native SIZE of two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize { public int cx, cy; }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig makes the call return the HRESULT instead of throwing.
            /// </summary>
            [PreserveSig] int GetImage(NativeSize size, int flags, out IntPtr phbm);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

        /// <summary>
        /// Frees the HBITMAP that GetImage hands to the caller.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr h);
    }
}
