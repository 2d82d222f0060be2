/*
 * Constants, structs and P/Invoke declarations for user32, kernel32, gdi32 and dwmapi, grouped
 * into windows and inter-process messaging, hotkeys and the low-level keyboard hook, and GDI
 * screen copying. The structs use sequential layout so that their fields line up with the native
 * structures. Three small helpers wrap raw calls: ClassName, KeyDown and WinDown. HWND_MESSAGE is
 * chosen once, when the type is first initialized, depending on whether the Mono runtime is
 * present.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace SolleTor
{
    // Вызовы Win32: окна, горячие клавиши, хук клавиатуры, GDI-захват экрана, DWM.
    internal static class Native
    {
        // Родитель окна «только для сообщений». Mono не умеет такого родителя — там обычное скрытое окно.
        public static readonly IntPtr HWND_MESSAGE =
            Type.GetType("Mono.Runtime") != null ? IntPtr.Zero : (IntPtr)(-3);

        /// <summary>
        /// Keyboard message ids as seen by the hook in wParam. The SYS variants arrive while Alt is
        /// held or for F10.
        /// </summary>
        public const int WM_KEYDOWN = 0x0100;
        public const int WM_KEYUP = 0x0101;
        public const int WM_SYSKEYDOWN = 0x0104;
        public const int WM_SYSKEYUP = 0x0105;
        /// <summary>
        /// The system copies the COPYDATASTRUCT data into the receiving process.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;
        public const int WM_HOTKEY = 0x0312;

        /// <summary>
        /// MOD_NOREPEAT stops a held key from sending repeated WM_HOTKEY messages. With
        /// SMTO_ABORTIFHUNG, SendMessageTimeout returns at once if the target window is hung.
        /// </summary>
        public const int MOD_NOREPEAT = 0x4000;
        public const int WH_KEYBOARD_LL = 13;
        public const int SMTO_ABORTIFHUNG = 0x0002;

        /// <summary>
        /// Virtual-key codes; VK_MENU is the Alt key.
        /// </summary>
        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        public const int VK_LWIN = 0x5B;
        public const int VK_RWIN = 0x5C;

        /// <summary>
        /// CAPTUREBLT makes BitBlt include layered windows in the copied pixels.
        /// </summary>
        public const int SRCCOPY = 0x00CC0020;
        public const int CAPTUREBLT = 0x40000000;

        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_LAYERED = 0x00080000;
        public const uint LWA_ALPHA = 0x2;
        /// <summary>
        /// Extended frame bounds give the window rectangle without the invisible resize border. A
        /// nonzero CLOAKED value means the window is hidden by DWM even if it reports itself as
        /// visible.
        /// </summary>
        public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        public const int DWMWA_CLOAKED = 14;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            /// <summary>
            /// Win32 field order. Right and Bottom are exclusive, so Left 10 and Right 110 give a
            /// width of 100.
            /// </summary>
            public int Left, Top, Right, Bottom;
            public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// dwData is a free tag, and cbData counts the bytes at lpData.
            /// </summary>
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            /// <summary>
            /// flags carry bits such as key-up and injected input, and time is in milliseconds.
            /// </summary>
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// The delegate passed to SetWindowsHookEx must stay referenced while the hook is
        /// installed, or the garbage collector frees the callback the system still calls.
        /// </summary>
        public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returning false stops the enumeration.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        // ----- окна и IPC -----
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string title);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(uint processId);

        /// <summary>
        /// The timeout is in milliseconds; a zero return means failure or timeout.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam,
            int flags, int timeout, out IntPtr result);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        public static extern bool GetLayeredWindowAttributes(IntPtr hWnd, out uint key, out byte alpha, out uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);

        /// <summary>
        /// A return of 0 means GetClassName failed, and the method then gives an empty string.
        /// Class names are at most 256 characters, which matches the buffer.
        /// </summary>
        public static string ClassName(IntPtr hWnd)
        {
            var sb = new StringBuilder(256);
            return GetClassName(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        /// <summary>
        /// Two overloads let one export fill an int or a RECT. size must be 4 or 16 to match, and 0
        /// means success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out int value, int size);

        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out RECT value, int size);

        // ----- горячие клавиши и хук -----
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, int mods, int vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a zero handle came back.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, IntPtr hMod, uint threadId);

        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hook);

        /// <summary>
        /// Passing the event on lets other hooks and the target window still receive the key.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string name);

        /// <summary>
        /// Reads the physical key state at the moment of the call; bit 0x8000 means the key is
        /// down.
        /// </summary>
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vk);

        // Нажата ли клавиша сейчас (из хука состояние очереди сообщений не годится).
        public static bool KeyDown(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        public static bool WinDown { get { return KeyDown(VK_LWIN) || KeyDown(VK_RWIN); } }

        // ----- GDI -----
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        /// <summary>
        /// Every GetDC must be paired with a ReleaseDC on the same window handle, or the device
        /// context leaks.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);

        /// <summary>
        /// The rop argument is usually SRCCOPY, optionally combined with CAPTUREBLT.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);
    }
}
