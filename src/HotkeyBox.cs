using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolleTor
{
    /// <summary>
    /// Поле для сочетания клавиш: показывает Value.Display и запоминает нажатую комбинацию.
    /// Backspace — отключить. Пока поле в фокусе, глобальные клавиши программы выключены
    /// (FocusIn/FocusOut), иначе нажатие запустило бы снимок вместо записи.
    /// </summary>
    internal sealed class HotkeyBox : TextBox
    {
        private Hotkey value;

        public event Action FocusIn, FocusOut;

        public HotkeyBox()
        {
            ReadOnly = true;
            BackColor = SystemColors.Window;
            ShortcutsEnabled = false;
            Cursor = Cursors.Hand;
        }

        public Hotkey Value
        {
            get { return value; }
            set { this.value = value; Text = value.Display; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Одни модификаторы — ещё не сочетание, ждём основную клавишу.
            if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin)
                return true;
            // Tab без модификаторов — переход к следующему полю.
            if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift)) return base.ProcessCmdKey(ref msg, keyData);
            if (keyData == Keys.Back) Value = default;
            else Value = Hotkey.From(keyData, false);
            SelectAll();
            return true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // PrtScn приходит только отпусканием: WM_KEYDOWN для неё Windows не шлёт.
            if (e.KeyCode == Keys.PrintScreen) { Value = Hotkey.From(e.KeyData, false); e.Handled = true; }
            base.OnKeyUp(e);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); FocusIn?.Invoke(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); FocusOut?.Invoke(); }
    }
}
