/*
 * Asks for the cloud address, login and password, and signs in through CloudClient.SignIn on a
 * Task.Run task. The constructor stacks the rows from a running y, pre-fills the address and login
 * from the shared Settings and sizes the window to fit. Connect checks the fields and disables the
 * connect button while the request runs. It then either shows the failure text in the red label or
 * stores the URL, token and user name in Settings and sets DialogResult to OK.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolleTor
{
    // Подключение Облака: адрес, логин, пароль. При успехе пишет в st токен, имя и адрес.
    internal sealed class CloudConnectForm : Form
    {
        private readonly Settings st;
        private readonly TextBox tbUrl = new TextBox();
        private readonly TextBox tbLogin = new TextBox();
        private readonly TextBox tbPassword = new TextBox { UseSystemPasswordChar = true };
        private readonly Label lbError = new Label { AutoSize = false, ForeColor = Color.FromArgb(0xC5, 0x22, 0x1F) };
        private readonly Button bOk;

        public CloudConnectForm(Settings st, string message)
        {
            this.st = st;
            Dlg.Setup(this, "Подключить Облако", 420, 300);

            // Top edge of the next row. When a message is shown, every later row, the error label,
            // the buttons and the client height move down by its height plus 10.
            int y = 14;
            if (!string.IsNullOrEmpty(message))
            {
                Label lm = Dlg.Label(message, 16, y, 388, true);
                Controls.Add(lm);
                y += lm.Height + 10;
            }
            Controls.Add(Dlg.Label("Адрес Облака:", 16, y));
            tbUrl.SetBounds(130, y - 3, 274, 24);
            // The address and login come from the settings, but the password never does, so every
            // connect asks for it again.
            tbUrl.Text = st.CloudUrl;
            Controls.Add(Dlg.Label("Логин:", 16, y + 34));
            tbLogin.SetBounds(130, y + 31, 274, 24);
            tbLogin.Text = st.CloudUser;
            Controls.Add(Dlg.Label("Пароль:", 16, y + 68));
            tbPassword.SetBounds(130, y + 65, 274, 24);
            Controls.AddRange(new Control[] { tbUrl, tbLogin, tbPassword });

            lbError.SetBounds(16, y + 100, 388, 40);
            Controls.Add(lbError);

            bOk = Dlg.Button("Подключить", 206, y + 148, 110);
            Button bCancel = Dlg.Button("Отмена", 322, y + 148, 82, DialogResult.Cancel);
            bOk.Click += (_, __) => Connect();
            Controls.Add(bOk); Controls.Add(bCancel);
            AcceptButton = bOk; CancelButton = bCancel;
            ClientSize = new Size(420, y + 192);
            // Логин уже известен — сразу к паролю.
            Shown += (_, __) => (tbLogin.Text.Length > 0 ? tbPassword : tbLogin).Focus();
            Theme.EndDialog(this);
        }

        private void Connect()
        {
            string url = tbUrl.Text.Trim().TrimEnd('/');
            string login = tbLogin.Text.Trim();
            string password = tbPassword.Text;
            // Пустые поля отказываются здесь же, без обращения к серверу.
            if (url.Length == 0 || login.Length == 0 || password.Length == 0)
            {
                lbError.Text = url.Length == 0 ? "Укажите адрес Облака." : "Введите логин и пароль.";
                (url.Length == 0 ? tbUrl : login.Length == 0 ? tbLogin : tbPassword).Focus();
                return;
            }
            lbError.Text = "Подключаюсь…";
            // Disabled while the sign-in runs, so Enter or a second click cannot start a parallel
            // request. The callback re-enables it however the request ends.
            bOk.Enabled = false;
            UiTask.Then(Task.Run(() => CloudClient.SignIn(url, login, password)), this, t =>
            {
                // The callback can run after the dialog has been closed and disposed; in that case
                // it touches nothing.
                if (IsDisposed) return;
                bOk.Enabled = true;
                if (t.Exception != null)
                {
                    // Отказ сервера (неверный пароль и т. п.) показывается, окно остаётся открытым.
                    lbError.Text = t.Exception.InnerException?.Message ?? "Не удалось подключиться.";
                    tbPassword.SelectAll();
                    tbPassword.Focus();
                    return;
                }
                // Settings change only after a successful sign-in; a failed attempt leaves the
                // stored URL, token and user as they were.
                st.CloudUrl = url;
                st.CloudToken = t.Result.token;
                st.CloudUser = t.Result.user;
                DialogResult = DialogResult.OK;
            });
        }
    }
}
