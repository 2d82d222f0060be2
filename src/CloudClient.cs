using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SolleTor
{
    /// <summary>
    /// Ошибка Облака с текстом, понятным человеку. Unauthorized — сервер не знает токен
    /// (или не принял логин и пароль): нужно подключиться заново.
    /// </summary>
    internal sealed class CloudException : Exception
    {
        public bool Unauthorized { get; }

        public CloudException(string message, bool unauthorized = false) : base(message)
        {
            Unauthorized = unauthorized;
        }
    }

    /// <summary>
    /// Клиент Облака: простой HTTP к Settings.CloudUrl, ответы — строки текста в UTF-8.
    ///   POST /api/login (login, password) → токен и имя;  POST /api/logout;
    ///   PUT /api/file?path=…&amp;conflict=rename|skip (тело — байты файла) → путь в Облаке;
    ///   POST /api/share?path=… → прямая ссылка и ссылка на страницу (у папки — только страница).
    /// Каждый вызов, кроме входа, несёт «Authorization: Bearer токен»; 401 — CloudException.Unauthorized.
    /// Свои папки владелец смотрит в браузере по адресу /files/путь.
    /// </summary>
    internal sealed class CloudClient
    {
        private readonly string url;
        private readonly string token;

        public CloudClient(string url, string token)
        {
            this.url = Base(url);
            this.token = token ?? "";
        }

        /// <summary>Вход по логину и паролю: токен и имя пользователя.</summary>
        public static (string token, string user) SignIn(string url, string login, string password)
        {
            byte[] form = Encoding.UTF8.GetBytes("login=" + Uri.EscapeDataString(login) +
                                                 "&password=" + Uri.EscapeDataString(password));
            string[] r = new CloudClient(url, null).Call("POST", "/api/login", form,
                "application/x-www-form-urlencoded", null, 2);
            return (r[0], r[1]);
        }

        /// <summary>
        /// Кладёт файл в папку (папка создаётся) под свободным именем — «a.png» при занятом даст
        /// «a (2).png», — открывает к нему доступ и возвращает (прямая ссылка, страница, путь в Облаке).
        /// </summary>
        public (string, string, string) UploadAndShare(string folder, string name, byte[] data, Action<double> progress)
        {
            string path = Upload(JoinPath(folder, name), data, progress, "rename");
            string[] links = Call("POST", "/api/share?path=" + Uri.EscapeDataString(path), null, null, null, 2);
            return (links[0], links[1], path);
        }

        /// <summary>conflict: "rename" — свободное имя, "skip" — уже лежащий файл остаётся как есть.</summary>
        public string Upload(string path, byte[] data, Action<double> progress, string conflict)
        {
            return Call("PUT", "/api/file?path=" + Uri.EscapeDataString(path) + "&conflict=" + Uri.EscapeDataString(conflict),
                        data, "application/octet-stream", progress, 1)[0];
        }

        /// <summary>Ссылка на страницу с картинками папки.</summary>
        public string ShareFolder(string folder)
        {
            return Call("POST", "/api/share?path=" + Uri.EscapeDataString(JoinPath("/", folder)), null, null, null, 1)[0];
        }

        /// <summary>Сервер забывает токен.</summary>
        public void Logout()
        {
            Call("POST", "/api/logout", null, null, null, 0);
        }

        /// <summary>Пути в Облаке: от корня, части через одну косую черту — ("/Фото/", "/a") → "/Фото/a".</summary>
        public static string JoinPath(string a, string b)
        {
            return "/" + string.Join("/", (a + "/" + b).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Адрес страницы папки для владельца: адрес Облака + /files + путь.</summary>
        public static string FolderUrl(string url, string folder)
        {
            string b = Check(Base(url));
            return b + "/files" + string.Concat(JoinPath("/", folder).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                                                      .Select(s => "/" + Uri.EscapeDataString(s)));
        }

        // ------ HTTP ------

        /// <summary>Запрос; ответ — непустые строки, их должно быть не меньше lines.</summary>
        private string[] Call(string method, string pathAndQuery, byte[] body, string type, Action<double> progress, int lines)
        {
            var rq = (HttpWebRequest)WebRequest.Create(Check(url) + pathAndQuery);
            rq.Method = method;
            rq.ServicePoint.Expect100Continue = false;
            if (token.Length > 0) rq.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            try
            {
                // Тело шлётся всегда, пусть пустое: POST без длины сервер не примет.
                body = body ?? new byte[0];
                if (type != null) rq.ContentType = type;
                rq.ContentLength = body.Length;
                // Без буферизации байты уходят по мере записи — по ним и считается ход загрузки.
                rq.AllowWriteStreamBuffering = false;
                progress?.Invoke(0);
                using (Stream s = rq.GetRequestStream())
                {
                    for (int at = 0; at < body.Length;)
                    {
                        int n = Math.Min(64 * 1024, body.Length - at);
                        s.Write(body, at, n);
                        at += n;
                        progress?.Invoke((double)at / body.Length);
                    }
                }
                using (var rs = (HttpWebResponse)rq.GetResponse())
                {
                    string[] r = Lines(rs);
                    if (r.Length < lines) throw new CloudException("Облако ответило непонятно");
                    return r;
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse rs)
            {
                using (rs)
                {
                    string text = string.Join(" ", Lines(rs));
                    if (rs.StatusCode == HttpStatusCode.Unauthorized)
                        throw new CloudException(text.Length > 0 ? text : "Облако не принимает вход — подключите его заново", true);
                    throw new CloudException(text.Length > 0 ? text : "Облако ответило ошибкой " + (int)rs.StatusCode);
                }
            }
            catch (WebException ex)
            {
                throw new CloudException("Нет связи с Облаком (" + url + "): " + ex.Message);
            }
        }

        private static string[] Lines(HttpWebResponse rs)
        {
            using (var rd = new StreamReader(rs.GetResponseStream(), Encoding.UTF8))
                return rd.ReadToEnd().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        private static string Base(string url)
        {
            return (url ?? "").Trim().TrimEnd('/');
        }

        private static string Check(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || (u.Scheme != "http" && u.Scheme != "https"))
                throw new CloudException("Неверный адрес Облака: «" + url + "»");
            return url;
        }
    }
}
