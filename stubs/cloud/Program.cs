// Stand-in for the cloud service ("Облако") SolleTor uploads screenshots and photos to.
// The real service can't be had here; this small server speaks the same plain-HTTP protocol as
// src/CloudClient.cs, on 127.0.0.1 only, with one login and password given on the command line.
//
//   mono CloudStandIn.exe PORT LOGIN PASSWORD DATA_FOLDER
//
// Protocol (texts are UTF-8, answers are plain text lines):
//   POST /api/login   body "login=..&password=.."           -> "token\nuser"        (401 if wrong)
//   POST /api/logout  Authorization: Bearer TOKEN           -> "ok" (the token is forgotten)
//   PUT  /api/file?path=/a/b.png&conflict=rename|skip       -> the cloud path used
//        body: the file's bytes; the folder is made if missing; "rename" stores under a free name
//        ("b (2).png"), "skip" keeps an existing file as it is
//   POST /api/share?path=/a/b.png                           -> "direct link\npage link"
//   POST /api/share?path=/a                                 -> "page link" (the folder's pictures)
//   every /api call but login needs the token; an unknown or missing one is answered 401
//   GET  /d/ID            the shared file's bytes;  GET /d/ID/NAME  a picture of a shared folder
//   GET  /s/ID            HTML page with the shared picture, or with the shared folder's pictures
//   GET  /files/PATH      the owner's own folder or file (HTTP Basic sign-in with login and password)
// Files live in DATA_FOLDER/files, shares in DATA_FOLDER/shares.txt; tokens only in memory, so a
// restarted server no longer knows them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace SolleTor.CloudStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: mono CloudStandIn.exe PORT LOGIN PASSWORD DATA_FOLDER");
                return 2;
            }
            var server = new CloudServer(port, args[1], args[2], args[3]) { Log = Console.Out };
            server.Start();
            Console.WriteLine("cloud stand-in: " + server.BaseUrl + " , data in " + Path.GetFullPath(args[3]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    public sealed class CloudServer : IDisposable
    {
        private static readonly string[] PictureExts = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };

        private readonly HttpListener listener = new HttpListener();
        private readonly string login, password, filesDir, sharesFile;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly object gate = new object();

        public string BaseUrl { get; }
        // One line per request (the program writes them to the console, tests nowhere).
        public TextWriter Log = TextWriter.Null;

        public CloudServer(int port, string login, string password, string dataDir)
        {
            this.login = login;
            this.password = password;
            filesDir = Path.Combine(Path.GetFullPath(dataDir), "files");
            sharesFile = Path.Combine(Path.GetFullPath(dataDir), "shares.txt");
            Directory.CreateDirectory(filesDir);
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest rq = ctx.Request;
            HttpListenerResponse rs = ctx.Response;
            try
            {
                // The body is read whole before any answer, so a refused upload still gets its 401.
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    rq.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                string raw = rq.RawUrl;
                int q = raw.IndexOf('?');
                string[] segs = (q < 0 ? raw : raw.Substring(0, q)).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(Uri.UnescapeDataString).ToArray();
                Dictionary<string, string> args = Form(q < 0 ? "" : raw.Substring(q + 1));
                Log.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + rq.HttpMethod + " " + Uri.UnescapeDataString(raw));
                Route(rq, rs, segs, args, body);
            }
            catch (BadPath)
            {
                Text(rs, 400, "Недопустимый путь в Облаке");
            }
            catch (Exception ex)
            {
                Log.WriteLine("  error: " + ex.Message);
                try { Text(rs, 500, "Ошибка сервера: " + ex.Message); } catch { }
            }
            finally
            {
                try { rs.Close(); } catch { }
            }
        }

        private void Route(HttpListenerRequest rq, HttpListenerResponse rs, string[] segs, Dictionary<string, string> args, byte[] body)
        {
            string m = rq.HttpMethod;
            string first = segs.Length > 0 ? segs[0] : "";
            if (first == "api" && segs.Length == 2)
            {
                string call = segs[1];
                if (call == "login" && m == "POST")
                {
                    var f = Form(Encoding.UTF8.GetString(body));
                    f.TryGetValue("login", out string l);
                    f.TryGetValue("password", out string p);
                    if (l != login || p != password) { Text(rs, 401, "Неверный логин или пароль"); return; }
                    string token = Guid.NewGuid().ToString("N");
                    lock (gate) tokens.Add(token);
                    Text(rs, 200, token + "\n" + login);
                    return;
                }
                string auth = rq.Headers["Authorization"] ?? "";
                string tk = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
                bool known;
                lock (gate) known = tokens.Contains(tk);
                if (!known) { Text(rs, 401, "Вход в Облако устарел — подключите Облако заново"); return; }

                if (call == "logout" && m == "POST")
                {
                    lock (gate) tokens.Remove(tk);
                    Text(rs, 200, "ok");
                    return;
                }
                args.TryGetValue("path", out string path);
                if (call == "file" && m == "PUT")
                {
                    Text(rs, 200, Store(path, body, args.TryGetValue("conflict", out string c) ? c : "rename"));
                    return;
                }
                if (call == "share" && m == "POST")
                {
                    string disk = DiskPath(path);
                    string id;
                    if (File.Exists(disk))
                    {
                        id = ShareId(CloudPath(path));
                        Text(rs, 200, BaseUrl + "/d/" + id + "\n" + BaseUrl + "/s/" + id);
                    }
                    else if (Directory.Exists(disk))
                    {
                        id = ShareId(CloudPath(path));
                        Text(rs, 200, BaseUrl + "/s/" + id);
                    }
                    else Text(rs, 404, "В Облаке нет «" + CloudPath(path) + "»");
                    return;
                }
            }
            else if ((first == "d" || first == "s") && segs.Length >= 2 && m == "GET")
            {
                string shared = SharedPath(segs[1]);
                if (shared == null) { Text(rs, 404, "Ссылка не найдена"); return; }
                string disk = DiskPath(shared);
                if (first == "d")
                {
                    if (segs.Length == 2 && File.Exists(disk)) { Bytes(rs, disk); return; }
                    if (segs.Length == 3 && Directory.Exists(disk) && IsPicture(segs[2]))
                    {
                        string inner = DiskPath(shared + "/" + segs[2]);
                        if (File.Exists(inner)) { Bytes(rs, inner); return; }
                    }
                }
                else if (segs.Length == 2)
                {
                    string name = shared.Substring(shared.LastIndexOf('/') + 1);
                    if (File.Exists(disk))
                    {
                        Page(rs, name, "<img src=\"/d/" + segs[1] + "\" alt=\"" + WebUtility.HtmlEncode(name) + "\">");
                        return;
                    }
                    if (Directory.Exists(disk))
                    {
                        Page(rs, name, string.Concat(Pictures(disk).Select(n =>
                            "<figure><img src=\"/d/" + segs[1] + "/" + Uri.EscapeDataString(n) + "\"><figcaption>" +
                            WebUtility.HtmlEncode(n) + "</figcaption></figure>\n")));
                        return;
                    }
                }
                Text(rs, 404, "Файл не найден");
                return;
            }
            else if (first == "files" && m == "GET")
            {
                // The owner's own view in a browser: HTTP Basic sign-in with the same login and password.
                string basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
                if (rq.Headers["Authorization"] != "Basic " + basic)
                {
                    rs.AddHeader("WWW-Authenticate", "Basic realm=\"Oblako\", charset=\"UTF-8\"");
                    Text(rs, 401, "Нужен вход в Облако");
                    return;
                }
                string path = "/" + string.Join("/", segs.Skip(1));
                string disk = DiskPath(path);
                if (File.Exists(disk)) { Bytes(rs, disk); return; }
                if (Directory.Exists(disk))
                {
                    string href = "/files" + string.Concat(segs.Skip(1).Select(s => "/" + Uri.EscapeDataString(s)));
                    var html = new StringBuilder();
                    foreach (string d in Directory.GetDirectories(disk).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal))
                        html.Append("<p><a href=\"" + href + "/" + Uri.EscapeDataString(d) + "\">" + WebUtility.HtmlEncode(d) + "/</a></p>\n");
                    foreach (string n in Pictures(disk))
                        html.Append("<figure><img src=\"" + href + "/" + Uri.EscapeDataString(n) + "\"><figcaption>" +
                                    WebUtility.HtmlEncode(n) + "</figcaption></figure>\n");
                    Page(rs, path, html.ToString());
                    return;
                }
                Text(rs, 404, "В Облаке нет «" + path + "»");
                return;
            }
            Text(rs, 404, "Нет такого адреса");
        }

        // ------ files ------

        private string Store(string path, byte[] data, string conflict)
        {
            string cloud = CloudPath(path);
            int slash = cloud.LastIndexOf('/');
            if (slash == cloud.Length - 1) throw new BadPath();
            string folder = cloud.Substring(0, slash);
            string name = cloud.Substring(slash + 1);
            lock (gate)
            {
                Directory.CreateDirectory(DiskPath(folder.Length == 0 ? "/" : folder));
                string disk = DiskPath(cloud);
                if (File.Exists(disk) && conflict == "skip") return cloud;
                string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
                for (int n = 2; File.Exists(disk) || Directory.Exists(disk); n++)
                {
                    cloud = folder + "/" + stem + " (" + n + ")" + ext;
                    disk = DiskPath(cloud);
                }
                File.WriteAllBytes(disk, data);
                return cloud;
            }
        }

        private static string CloudPath(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new BadPath();
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
                if (p == "." || p == ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || p.Contains('\\'))
                    throw new BadPath();
            return "/" + string.Join("/", parts);
        }

        private string DiskPath(string path)
        {
            string cloud = CloudPath(path);
            return cloud == "/" ? filesDir : Path.Combine(filesDir, cloud.Substring(1).Replace('/', Path.DirectorySeparatorChar));
        }

        private static bool IsPicture(string name)
        {
            return PictureExts.Contains(Path.GetExtension(name).ToLowerInvariant());
        }

        private static IEnumerable<string> Pictures(string dir)
        {
            return Directory.GetFiles(dir).Select(Path.GetFileName).Where(IsPicture).OrderBy(n => n, StringComparer.Ordinal);
        }

        // ------ shares: "id<TAB>cloud path" lines ------

        private string ShareId(string cloud)
        {
            lock (gate)
            {
                foreach (var (id, p) in Shares())
                    if (p == cloud) return id;
                string fresh = Guid.NewGuid().ToString("N").Substring(0, 12);
                File.AppendAllText(sharesFile, fresh + "\t" + cloud + "\n", new UTF8Encoding(false));
                return fresh;
            }
        }

        private string SharedPath(string id)
        {
            lock (gate)
                return Shares().Where(s => s.id == id).Select(s => s.path).FirstOrDefault();
        }

        private List<(string id, string path)> Shares()
        {
            if (!File.Exists(sharesFile)) return new List<(string, string)>();
            return File.ReadAllLines(sharesFile, Encoding.UTF8).Select(l => l.Split('\t'))
                       .Where(p => p.Length == 2).Select(p => (p[0], p[1])).ToList();
        }

        // ------ answers ------

        private static Dictionary<string, string> Form(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (string pair in s.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string k = eq < 0 ? pair : pair.Substring(0, eq);
                string v = eq < 0 ? "" : pair.Substring(eq + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }

        private static void Text(HttpListenerResponse rs, int status, string text)
        {
            Send(rs, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        private static void Page(HttpListenerResponse rs, string title, string inner)
        {
            string t = WebUtility.HtmlEncode(title);
            Send(rs, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
                "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + t + " — Облако</title>" +
                "<style>img{max-width:100%}figure{display:inline-block;max-width:480px}</style></head>\n<body><h1>" +
                t + "</h1>\n" + inner + "</body></html>\n"));
        }

        private static void Bytes(HttpListenerResponse rs, string disk)
        {
            string ext = Path.GetExtension(disk).ToLowerInvariant();
            string type = ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg"
                : ext == ".gif" ? "image/gif" : ext == ".webp" ? "image/webp" : ext == ".bmp" ? "image/bmp"
                : "application/octet-stream";
            Send(rs, 200, type, File.ReadAllBytes(disk));
        }

        private static void Send(HttpListenerResponse rs, int status, string type, byte[] data)
        {
            rs.StatusCode = status;
            rs.ContentType = type;
            rs.ContentLength64 = data.Length;
            rs.OutputStream.Write(data, 0, data.Length);
        }

        private sealed class BadPath : Exception
        {
        }
    }
}
