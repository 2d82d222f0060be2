/*
 * A hidden message-only window receives global hotkey messages and text commands from a second
 * launch of the program, and raises them as the Hotkey and Command events. The static Send is the
 * other side of that exchange: a new launch finds the window by its title and hands over the
 * command string through WM_COPYDATA. HotkeyManager registers key combinations against a window
 * handle. When registration fails, it falls back to a low-level keyboard hook. Actions caught by
 * the hook go to a caller-supplied post delegate rather than running inside the hook callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SolleTor
{
    // Невидимое сообщ. окно: WM_HOTKEY и WM_COPYDATA (повторный запуск EXE → IPC).
    // Команда от второго запуска диспатчится через SynchronizationContext.Post.
    internal sealed class MsgWindow : NativeWindow, IDisposable
    {
        public event Action<int> Hotkey;
        public event Action<string> Command;

        public MsgWindow(string title)
        {
            // HWND_MESSAGE as the parent makes the window message-only: it is never shown, and
            // Send finds it through FindWindowEx with the same parent and this title.
            var cp = new CreateParams { Caption = title, Parent = Native.HWND_MESSAGE };
            CreateHandle(cp);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_HOTKEY)
            {
                var h = Hotkey;
                // WParam carries the id that was passed to RegisterHotKey.
                if (h != null) h(m.WParam.ToInt32());
                return;
            }
            if (m.Msg == Native.WM_COPYDATA)
            {
                try
                {
                    var cds = Marshal.PtrToStructure<Native.COPYDATASTRUCT>(m.LParam);
                    // cbData is a byte count, so halving it gives the number of UTF-16 chars; the
                    // terminating null that Send includes is trimmed along with whitespace.
                    string cmd = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2).TrimEnd('\0').Trim();
                    // A result of 1 tells the sender that the data was accepted.
                    m.Result = (IntPtr)1;
                    var ctx = SynchronizationContext.Current;
                    // Posting defers the handler until WndProc has returned, so the sender's
                    // SendMessageTimeout is released before the command runs; with no context, the
                    // handler runs inline.
                    if (ctx != null) ctx.Post(_ => { var c = Command; if (c != null) c(cmd); }, null);
                    else { var c = Command; if (c != null) c(cmd); }
                }
                catch (Exception ex) { Log.Error("команда от второго запуска", ex); }
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // Mono's DestroyHandle fails on a cast for a window that is no control's; there the
            // handle is only let go, and the window ends with the process.
            try { DestroyHandle(); } catch (InvalidCastException) { ReleaseHandle(); }
        }

        // Доставка команды уже запущенной копии. true — окно копии найдено и команда отправлена.
        public static bool Send(string title, string cmd, int waitMs = 4000)
        {
            var sw = Stopwatch.StartNew();
            IntPtr wnd;
            // Polls every 100 ms until the window exists or waitMs has passed.
            while ((wnd = Native.FindWindowEx(Native.HWND_MESSAGE, IntPtr.Zero, null, title)) == IntPtr.Zero)
            {
                if (sw.ElapsedMilliseconds > waitMs) return false; // копия ещё запускается / умерла
                Thread.Sleep(100);
            }
            uint pid; Native.GetWindowThreadProcessId(wnd, out pid);
            // Lets the running copy bring itself to the foreground after it receives the command.
            Native.AllowSetForegroundWindow(pid);
            IntPtr buf = Marshal.StringToHGlobalUni(cmd);
            try
            {
                // cbData also counts the terminating null: the command "show" is sent as (4+1)*2 =
                // 10 bytes.
                var cds = new Native.COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = (cmd.Length + 1) * 2, lpData = buf };
                IntPtr res;
                // The buffer must stay valid until this call returns, so it is freed only in
                // finally; true is returned once the window is found, whatever this call reports.
                Native.SendMessageTimeout(wnd, Native.WM_COPYDATA, IntPtr.Zero, ref cds, Native.SMTO_ABORTIFHUNG, 5000, out res);
                return true;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
    }

    // Глобальные горячие клавиши. Обычный путь — RegisterHotKey. Если комбинация
    // занята другим приложением — низкоуровневый хук клавиатуры.
    internal sealed class HotkeyManager : IDisposable
    {
        private readonly IntPtr hwnd;
        /// <summary>
        /// post runs a hooked action later, outside the hook callback.
        /// </summary>
        private readonly Action<Action> post;
        private IntPtr hook = IntPtr.Zero;
        private Native.LowLevelKeyboardProc proc;

        private readonly Dictionary<int, Action> actions = new Dictionary<int, Action>();
        private readonly List<int> registered = new List<int>();
        /// <summary>
        /// These are the combinations that RegisterHotKey refused; HookProc checks every keystroke
        /// against them.
        /// </summary>
        private readonly List<Tuple<Hotkey, Action>> hooked = new List<Tuple<Hotkey, Action>>();
        private readonly HashSet<uint> swallowing = new HashSet<uint>(); // vk, чей KeyDown съели

        public readonly List<string> Report = new List<string>(); // комбинации, перешедшие на хук

        public HotkeyManager(IntPtr hwnd, Action<Action> post)
        {
            this.hwnd = hwnd;
            this.post = post;
        }

        public bool UsesHook { get { return hooked.Count > 0; } }

        public bool Register(int id, Hotkey hk, Action act, string label)
        {
            // An empty combination counts as success, and nothing is registered.
            if (hk.IsEmpty) return true;
            // MOD_NOREPEAT stops auto-repeat from firing the action again while the key is held.
            if (Native.RegisterHotKey(hwnd, id, hk.Mods | Native.MOD_NOREPEAT, hk.Vk))
            {
                registered.Add(id);
                actions[id] = act;
                Log.Write("горячая клавиша " + label + ": " + hk + " — зарегистрирована");
                return true;
            }
            // The error code is read right after the failed call, before anything else can
            // overwrite it.
            int code = Marshal.GetLastWin32Error();
            // On failure the combination moves to the hook, and its display text is kept in
            // Report.
            hooked.Add(Tuple.Create(hk, act));
            EnsureHook();
            Log.Write("горячая клавиша " + label + ": " + hk + " занята (код " + code + ") — включён перехват клавиатуры");
            Report.Add(hk.Display);
            return false;
        }

        public void OnHotkey(int id)
        {
            Action a;
            // Ids that have no stored action are ignored.
            if (actions.TryGetValue(id, out a)) a();
        }

        /// <summary>
        /// Empties every collection and removes the hook, so Register can be called afresh.
        /// </summary>
        public void UnregisterAll()
        {
            foreach (int id in registered) Native.UnregisterHotKey(hwnd, id);
            registered.Clear();
            actions.Clear();
            hooked.Clear();
            swallowing.Clear();
            Report.Clear();
            if (hook != IntPtr.Zero)
            {
                Native.UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
        }

        private void EnsureHook()
        {
            if (hook != IntPtr.Zero) return;
            proc = HookProc; // держим делегат от сборщика мусора
            // One hook serves all hooked combinations; later calls return early.
            hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero)
                Log.Write("не удалось включить перехват клавиатуры, код " + Marshal.GetLastWin32Error());
        }

        private static bool ModsMatch(Hotkey hk)
        {
            // All four modifiers must match exactly, so holding an extra modifier does not trigger
            // the action.
            return Native.KeyDown(Native.VK_CONTROL) == hk.Ctrl
                && Native.KeyDown(Native.VK_SHIFT) == hk.Shift
                && Native.KeyDown(Native.VK_MENU) == hk.Alt
                && Native.WinDown == hk.Win;
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode is passed on untouched.
            if (nCode >= 0)
            {
                try
                {
                    var hs = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
                    int msg = wParam.ToInt32();
                    bool down = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
                    bool up = msg == Native.WM_KEYUP || msg == Native.WM_SYSKEYUP;
                    foreach (var b in hooked)
                    {
                        Hotkey hk = b.Item1;
                        if (hs.vkCode != hk.Vk) continue;
                        if (down && swallowing.Contains(hs.vkCode)) return (IntPtr)1; // автоповтор съели — съедим и дальше
                        if (down && ModsMatch(hk))
                        {
                            swallowing.Add(hs.vkCode);
                            post(b.Item2);
                            return (IntPtr)1; // до целевого приложения не доходит
                        }
                        // The matching release is eaten too, so the other application never sees
                        // an unpaired key-up.
                        if (up && swallowing.Remove(hs.vkCode)) return (IntPtr)1;
                    }
                }
                catch { }
            }
            // Anything not eaten, including keystrokes whose handling threw above, goes on to the
            // next hook.
            return Native.CallNextHookEx(hook, nCode, wParam, lParam);
        }

        public void Dispose() { UnregisterAll(); }
    }
}
