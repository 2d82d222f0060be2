using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>
    /// Комбинация клавиш: клавиша + модификаторы. В настройках хранится строкой вида
    /// "Ctrl+Shift+S", "Shift+PrintScreen" — понятной человеку, легко отредактировать в файле.
    /// </summary>
    readonly struct Hotkey : IEquatable<Hotkey>
    {
        public readonly Keys Key;
        public readonly bool Ctrl, Shift, Alt, Win;

        public Hotkey(Keys key, bool ctrl = false, bool shift = false, bool alt = false, bool win = false)
        {
            // Only the key-code bits are kept, so modifier flags in the key argument never leak
            // into Key; modifiers come only from the bool parameters.
            Key = key & Keys.KeyCode;
            Ctrl = ctrl; Shift = shift; Alt = alt; Win = win;
        }

        public static Hotkey From(Keys keyData, bool win)
        {
            return new Hotkey(keyData & Keys.KeyCode, (keyData & Keys.Control) != 0,
                (keyData & Keys.Shift) != 0, (keyData & Keys.Alt) != 0, win);
        }

        /// <summary>
        /// default(Hotkey) has Key == None and counts as empty, which is how a disabled hotkey is
        /// represented.
        /// </summary>
        public bool IsEmpty { get { return Key == Keys.None; } }

        /// <summary>Виртуальный код клавиши (в .NET значения Keys совпадают с кодами VK).</summary>
        public int Vk { get { return (int)Key; } }

        /// <summary>Модификаторы в формате RegisterHotKey (MOD_ALT=1, MOD_CONTROL=2, MOD_SHIFT=4, MOD_WIN=8).</summary>
        public int Mods { get { return (Alt ? 1 : 0) | (Ctrl ? 2 : 0) | (Shift ? 4 : 0) | (Win ? 8 : 0); }
        }

        /// <summary>Токен для хранения в файле: PrintScreen, Enter, A…Z, F1…F24, цифры.</summary>
        private static string Token(Keys k)
        {
            string t;
            if (Tokens.TryGetValue(k, out t)) return t;
            // Names from Keys such as "D1" or "F2" are read back by Enum.TryParse in TryParse, so
            // ToString and TryParse round-trip.
            return k.ToString(); // остальные клавиши — по имени из Keys: A, B, D1, F2 и т.д.
        }

        private static readonly Dictionary<Keys, string> Tokens = new Dictionary<Keys, string>
        {
            { Keys.Snapshot, "PrintScreen" },
            { Keys.Return, "Enter" },
            { Keys.Next, "PageDown" },
            { Keys.Prior, "PageUp" },
            { Keys.Capital, "CapsLock" },
            { Keys.Escape, "Escape" },
            { Keys.Back, "Back" },
        };

        /// <summary>Человеческое название для экрана настроек: "Ctrl + Shift + PrtScn".</summary>
        public static string KeyName(Keys k)
        {
            string n;
            if (Names.TryGetValue(k, out n)) return n;
            // D0..D9 are contiguous values, so the offset from D0 is the digit itself: D7 - D0 =
            // 7, giving "7".
            if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "Num " + (k - Keys.NumPad0);
            return k.ToString();
        }

        private static readonly Dictionary<Keys, string> Names = new Dictionary<Keys, string>
        {
            { Keys.Snapshot, "PrtScn" },
            { Keys.Return, "Enter" },
            { Keys.Next, "PgDn" },
            { Keys.Prior, "PgUp" },
            { Keys.Escape, "Esc" },
            { Keys.Back, "Backspace" },
            { Keys.Space, "Пробел" },
            { Keys.Insert, "Ins" },
            { Keys.Delete, "Del" },
            { Keys.Capital, "CapsLock" },
            { Keys.Scroll, "ScrollLock" },
            { Keys.Pause, "Pause" },
            { Keys.Oemtilde, "`" },
            { Keys.OemMinus, "-" },
            { Keys.Oemplus, "=" },
            { Keys.OemOpenBrackets, "[" },
            { Keys.OemCloseBrackets, "]" },
            { Keys.OemSemicolon, ";" },
            { Keys.OemQuotes, "'" },
            { Keys.Oemcomma, "," },
            { Keys.OemPeriod, "." },
            { Keys.OemQuestion, "/" },
            { Keys.OemPipe, "\\" },
        };

        /// <summary>Строка для хранения: "Ctrl+Shift+PrintScreen"; пустая — выключено.</summary>
        public override string ToString()
        {
            // An empty string is what TryParse reads back as a disabled hotkey.
            if (IsEmpty) return "";
            var parts = new List<string>();
            if (Ctrl) parts.Add("Ctrl");
            if (Shift) parts.Add("Shift");
            if (Alt) parts.Add("Alt");
            if (Win) parts.Add("Win");
            parts.Add(Token(Key));
            return string.Join("+", parts);
        }

        /// <summary>Строка для показа в меню и окне настроек.</summary>
        public string Display
        {
            get
            {
                if (IsEmpty) return "не задано";
                var parts = new List<string>();
                if (Ctrl) parts.Add("Ctrl");
                if (Shift) parts.Add("Shift");
                if (Alt) parts.Add("Alt");
                if (Win) parts.Add("Win");
                parts.Add(KeyName(Key));
                return string.Join(" + ", parts);
            }
        }

        /// <summary>Разбирает строку вида "Ctrl+Shift+S". Нужна хотя бы одна клавиша, не только модификатор.</summary>
        public static bool TryParse(string s, out Hotkey hk)
        {
            hk = new Hotkey();
            // Empty input is a success with an empty hotkey, not a failure, so Parse returns
            // "disabled" here rather than its fallback.
            if (string.IsNullOrWhiteSpace(s)) return true; // пусто — горячая клавиша выключена

            bool ctrl = false, shift = false, alt = false, win = false;
            Keys key = Keys.None;

            foreach (string raw in s.Split('+'))
            {
                string p = raw.Trim();
                // An empty part comes from "Ctrl++" or a trailing "+", so the plus key itself
                // cannot be written in this format.
                if (p.Length == 0) return false;

                switch (p.ToLowerInvariant())
                {
                    case "ctrl": case "control": ctrl = true; continue;
                    case "shift": shift = true; continue;
                    case "alt": alt = true; continue;
                    case "windows": case "win": win = true; continue;
                    // All these spellings map to Keys.Snapshot, so "PrtScn" and "PrintScreen" in
                    // the file mean the same key.
                    case "prtsc": case "print": case "prtscn": case "printscreen": case "snapshot":
                        key = Keys.Snapshot; continue;
                }

                // A second non-modifier key makes the whole string invalid.
                if (key != Keys.None) return false;        // две клавиши в одной комбинации — некорректно
                // A single digit is mapped to D0..D9 here because Enum.TryParse would accept "1"
                // as the numeric value 1, which is a mouse button, not the digit key.
                if (p.Length == 1 && char.IsDigit(p[0])) { key = Keys.D0 + (p[0] - '0'); continue; }

                Keys k;
                // Keys values with modifier bits, such as Keys.Control, are rejected so a modifier
                // cannot be stored as the main key.
                if (!Enum.TryParse(p, true, out k) || (k & Keys.Modifiers) != 0 || k == Keys.None)
                    return false;                          // неизвестная клавиша
                key = k;
            }

            // A string with only modifiers, such as "Ctrl+Shift", fails.
            if (key == Keys.None) return false;
            hk = new Hotkey(key, ctrl, shift, alt, win);
            return true;
        }

        public static Hotkey Parse(string s, Hotkey fallback = default)
        {
            Hotkey hk;
            // Only unparsable text yields the fallback; empty text yields a disabled hotkey.
            return TryParse(s, out hk) ? hk : fallback;
        }

        public bool Equals(Hotkey o) { return Key == o.Key && Ctrl == o.Ctrl && Shift == o.Shift && Alt == o.Alt && Win == o.Win; }
        public override bool Equals(object o) { return o is Hotkey && Equals((Hotkey)o); }
        /// <summary>
        /// Mods fits in 4 bits (0..15), and multiplying Key by 16 shifts it clear of them.
        /// </summary>
        public override int GetHashCode() { return (int)Key * 16 ^ Mods; }
    }
}
