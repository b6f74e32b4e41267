// Stand-in for the web servers that can't be had here: the broadcasters' feeds and pages, Hulu,
// thetvdb, the update site, the vendor site, the network favourites and Twitter. It is an HTTP
// proxy on 127.0.0.1 that the programs reach through http_proxy; nothing leaves the machine.
// GET http://HOST/PATH?QUERY answers with the file DATA/HOST/PATH?QUERY, else DATA/HOST/PATH (or
// the file at the nearest folder above it), else 404. Every request (method, URL, Authorization,
// body) is written to the log file.
// Usage: mono WebStub.exe PORT DATA LOGFILE
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebStub
{
    public class WebStub
    {
        private readonly string _data;
        private readonly string _log;
        private readonly TcpListener _listener;
        private int _tokens = 0;

        public static void Main(string[] args)
        {
            WebStub stub = new WebStub(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Web stand-in on 127.0.0.1:" + stub.Port + ", answering from " + args[1]);
            stub.Serve();
        }

        public WebStub(int port, string data, string log)
        {
            _data = data;
            _log = log;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Serve()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(o => Answer(client));
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                string[] request = ReadLine(stream).Split(' ');
                string authorization = "";
                int length = 0;
                for (string header = ReadLine(stream); header != ""; header = ReadLine(stream))
                {
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(header.Substring(15).Trim());
                    if (header.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
                        authorization = header.Substring(14).Trim();
                }
                byte[] body = new byte[length];
                for (int read = 0; read < length; )
                    read += stream.Read(body, read, length - read);
                string url = request[1];
                lock (this)
                {
                    File.AppendAllText(_log, request[0] + " " + url + "\t" + authorization + "\t" + Encoding.UTF8.GetString(body) + "\n");
                }
                Uri uri = new Uri(url);
                byte[] answer = Find(uri);
                Send(stream, answer == null ? "404 Not Found" : "200 OK", answer ?? Encoding.ASCII.GetBytes("not found"));
            }
        }

        /// <summary>
        /// The answer for a URL: the plain parts for Twitter's tokens and posts and the vendor's
        /// licence check, else the file in DATA.
        /// </summary>
        private byte[] Find(Uri uri)
        {
            if (uri.AbsolutePath.EndsWith("/oauth/request_token") || uri.AbsolutePath.EndsWith("/oauth/access_token"))
            {
                int n = Interlocked.Increment(ref _tokens);
                return Encoding.ASCII.GetBytes("oauth_token=token" + n + "&oauth_token_secret=secret" + n);
            }
            if (uri.AbsolutePath.EndsWith("/statuses/update.xml"))
                return Encoding.ASCII.GetBytes("<status><id>" + Interlocked.Increment(ref _tokens) + "</id></status>");
            // The tagged search feed has one page: DATA's.
            if (uri.AbsolutePath.EndsWith("/search.atom") && !uri.Query.Contains("page=1&"))
                return Encoding.ASCII.GetBytes("<feed></feed>");
            if (uri.Host == "www.vendor.example" && uri.AbsolutePath.Contains("check_license"))
                return Encoding.ASCII.GetBytes("INVALID");
            string root = Path.Combine(_data, uri.Host);
            string path = root + Uri.UnescapeDataString(uri.AbsolutePath);
            try
            {
                if (File.Exists(path + Uri.UnescapeDataString(uri.Query)))
                    return File.ReadAllBytes(path + Uri.UnescapeDataString(uri.Query));
            }
            catch (Exception) { }
            // Pages by date (C4's day lists) answer with the file at the nearest folder above.
            for (; path.Length > root.Length; path = Path.GetDirectoryName(path))
            {
                if (File.Exists(path))
                    return File.ReadAllBytes(path);
            }
            return null;
        }

        private static void Send(Stream stream, string status, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
                if (b != '\r')
                    line.Append((char)b);
            return line.ToString();
        }
    }
}
