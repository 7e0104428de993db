using System;
using System.IO;
using System.Net;
using System.Threading;

namespace FenriLix
{
    internal static class Net
    {
        // Set FENRILIX_SERVER (for example http://127.0.0.1:8080) to send every request, with its
        // path and query, to that server instead of the real hosts.
        private static string Server
        {
            get { return Environment.GetEnvironmentVariable("FENRILIX_SERVER"); }
        }

        // The game server's host for the status check: FENRILIX_SERVER's host when it is set.
        public static string Host(string host)
        {
            return string.IsNullOrEmpty(Server) ? host : new Uri(Server).Host;
        }

        public static string FileUrl(string path, string sha256)
        {
            return "https://patch.fenrilix.example/client/files/" + path + "?v=" + sha256;
        }

        public static byte[] Get(string url, int timeoutMs)
        {
            using (WebResponse response = Open(url, timeoutMs).GetResponse())
            using (Stream body = response.GetResponseStream())
            using (MemoryStream data = new MemoryStream())
            {
                body.CopyTo(data);
                return data.ToArray();
            }
        }

        // Streams the body into path, reporting the size of each chunk as it is written.
        public static void Download(string url, string path, Action<long> bytesRead, CancellationToken token)
        {
            using (WebResponse response = Open(url, 30000).GetResponse())
            using (Stream body = response.GetResponseStream())
            using (FileStream file = File.Create(path))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    file.Write(buffer, 0, read);
                    bytesRead(read);
                }
            }
        }

        private static HttpWebRequest Open(string url, int timeoutMs)
        {
            if (!string.IsNullOrEmpty(Server)) { url = Server.TrimEnd('/') + new Uri(url).PathAndQuery; }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            return request;
        }
    }
}
