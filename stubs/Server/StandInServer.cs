// Stand-in for FenriLix's update server, web site and game server, which are not part of this
// project. One small program on loopback: HTTP for both web hosts (the launcher sends their paths
// here when FENRILIX_SERVER is set) and a TCP listener on the game port 44406. It serves what the
// files in its data folder hold and computes the rest: the manifest from the game files in
// data/files, a fresh start ticket per request, the player count from the open game connections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenriLix.Stubs
{
    public class StandInServer
    {
        public const int GamePort = 44406;

        private static readonly Dictionary<string, string> DataFiles = new Dictionary<string, string>
        {
            { "/client/launcher.json", "launcher.json" },
            { "/client/background.jpg", "background.jpg" },
            { "/client/MelviNex.exe", "MelviNex.exe" },
            { "/api/public/launcher", "site.json" },
            { "/api/public/events", "events.json" }
        };

        private readonly string _data;
        private readonly HttpListener _http = new HttpListener();
        private readonly TcpListener _game = new TcpListener(IPAddress.Loopback, GamePort);
        private int _players;

        public StandInServer(int port, string dataDir)
        {
            _data = dataDir;
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            new StandInServer(port, data).Start();
            Console.WriteLine("Stand-in server on http://127.0.0.1:" + port + "/ and game port " + GamePort + ", data " + data);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _game.Start();
            _http.Start();
            Run(delegate { Serve(_http.GetContext()); });
            Run(delegate { Play(_game.AcceptTcpClient()); });
        }

        public void Stop()
        {
            _http.Close();
            _game.Stop();
        }

        // Takes the next request or connection until the listener is stopped, each on its own thread.
        private static void Run(Action accept)
        {
            new Thread(delegate ()
            {
                try { while (true) { accept(); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        // A game connection counts as a player until the client closes it.
        private void Play(TcpClient client)
        {
            Interlocked.Increment(ref _players);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { client.GetStream().CopyTo(Stream.Null); }
                catch (Exception) { }
                Interlocked.Decrement(ref _players);
                client.Close();
            });
        }

        private void Serve(HttpListenerContext context)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                byte[] body = null;
                try { body = Answer(path); }
                catch (Exception ex) { Console.WriteLine(path + ": " + ex.Message); }
                context.Response.StatusCode = body == null ? 404 : 200;
                body = body ?? Encoding.UTF8.GetBytes("Not found");
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
        }

        private byte[] Answer(string path)
        {
            string file;
            if (DataFiles.TryGetValue(path, out file)) { return Read(Path.Combine(_data, file)); }
            if (path == "/client/manifest.json") { return Json(Manifest()); }
            if (path == "/api/ticket") { return Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")); }
            if (path == "/api/public/online-players") { return Json(new { playerCount = _players }); }
            if (!path.StartsWith("/client/files/")) { return null; }
            string files = Path.GetFullPath(Path.Combine(_data, "files")) + Path.DirectorySeparatorChar;
            string local = Path.GetFullPath(Path.Combine(files, path.Substring("/client/files/".Length)));
            return local.StartsWith(files) ? Read(local) : null;
        }

        // The version and the Keep list come from data/manifest.json; sizes and hashes from the
        // files themselves; the launcher entry from data/MelviNex.exe when there is one.
        private object Manifest()
        {
            Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(_data, "manifest.json")));
            List<string> keep = ((System.Collections.ArrayList)data["keep"]).Cast<string>().ToList();
            string root = Path.Combine(_data, "files");
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(delegate (string f)
            {
                string name = f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                return new { path = name, size = new FileInfo(f).Length, sha256 = Sha256(f), keep = keep.Contains(name) };
            }).ToList();
            string launcher = Path.Combine(_data, "MelviNex.exe");
            object entry = File.Exists(launcher) ? new { version = File.GetLastWriteTimeUtc(launcher).ToString("yyyy.MM.dd.HHmm"), sha256 = Sha256(launcher) } : null;
            return new { version = data["version"], launcher = entry, files = files };
        }

        private static byte[] Read(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private static byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
