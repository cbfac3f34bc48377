// Stand-in for the internet services ObviNex calls (OpenAI, Anthropic and Gemini chat APIs, the
// GitHub releases API and download host, Google Drive downloads), used to run ObviNex on a machine
// without internet access. It is an HTTP proxy: the app reaches it through http_proxy/https_proxy,
// it accepts CONNECT only for those hosts, ends TLS itself with a certificate from a local test CA,
// and answers the HTTP/1.1 requests inside the tunnel (see Services.cs). Not part of the product.
//
// usage: mono cloud.exe PORT PFX PASSWORD DRIVE_DIR LLAMA_SERVER_EXE [BIG_FILE_BYTES]
//   PORT 0 picks a free port; the program prints "listening on 127.0.0.1:<port>" once it listens.
//   DRIVE_DIR holds the Drive files, each named by its id. Files larger than BIG_FILE_BYTES
//   (default 1048576) first get Drive's virus-scan warning page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

internal static class Program
{
    internal static readonly string[] Hosts =
    {
        "api.openai.com", "api.anthropic.com", "generativelanguage.googleapis.com",
        "api.github.com", "github.com", "drive.google.com", "drive.usercontent.google.com",
    };

    static X509Certificate2 cert;
    static readonly object logLock = new object();

    static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: cloud.exe PORT PFX PASSWORD DRIVE_DIR LLAMA_SERVER_EXE [BIG_FILE_BYTES]");
            return 2;
        }
        cert = new X509Certificate2(args[1], args[2]);
        Services.DriveDir = args[3];
        Services.LlamaExe = args[4];
        if (args.Length > 5) Services.BigFile = long.Parse(args[5]);

        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        Console.Out.Flush();
        while (true)
        {
            TcpClient c = listener.AcceptTcpClient();
            var th = new Thread(() => Serve(c)) { IsBackground = true };
            th.Start();
        }
    }

    internal static void Log(string s)
    {
        lock (logLock) Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s);
    }

    static bool Gone(Exception ex)
    {
        for (; ex != null; ex = ex.InnerException)
            if (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is AuthenticationException) return true;
        return false;
    }

    static void Serve(TcpClient c)
    {
        try
        {
            c.NoDelay = true;
            using (c)
            {
                var plain = new Conn(c.GetStream());
                Req first = plain.ReadRequest();
                if (first == null) return;
                if (first.Method != "CONNECT")
                {
                    Log("refused plain " + first.Method + " " + first.Target);
                    plain.Text(502, "text/plain", "stand-in proxy: only CONNECT to the stubbed hosts\n", true);
                    return;
                }
                string host = first.Target, port = "443";
                int ci = host.LastIndexOf(':');
                if (ci > 0) { port = host.Substring(ci + 1); host = host.Substring(0, ci); }
                host = host.ToLowerInvariant();
                if (port != "443" || Array.IndexOf(Hosts, host) < 0)
                {
                    Log("refused CONNECT " + first.Target);
                    plain.Text(403, "text/plain", "stand-in proxy: host not served here\n", true);
                    return;
                }
                Log("CONNECT " + host);
                plain.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                using (var ssl = new SslStream(c.GetStream(), false))
                {
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    var conn = new Conn(ssl);
                    while (true)
                    {
                        Req r = conn.ReadRequest();
                        if (r == null) break;
                        r.Host = host;
                        Log(host + " " + r.Method + " " + r.Target);
                        try { Services.Handle(r, conn); }
                        catch (Exception ex) when (Gone(ex)) { throw; }
                        catch (Exception ex)
                        {
                            Log("error: " + ex);
                            if (!conn.Started) conn.Text(500, "text/plain", "stand-in error: " + ex.Message + "\n", true);
                            conn.Close = true;
                        }
                        if (conn.Close || r.WantsClose) break;
                        conn.Started = false;
                    }
                }
            }
        }
        catch (Exception ex) when (Gone(ex))
        {
            // client went away (e.g. a stopped stream) or dropped a pooled tunnel
        }
        catch (Exception ex) { Log("connection error: " + ex); }
    }
}

/// One parsed HTTP/1.1 request.
internal sealed class Req
{
    public string Method, Target, Path, Host, Version;
    public Dictionary<string, string> Query = new Dictionary<string, string>();
    public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = new byte[0];

    public string Header(string k) { string v; return Headers.TryGetValue(k, out v) ? v : null; }
    public string Arg(string k) { string v; return Query.TryGetValue(k, out v) ? v : null; }
    public string BodyText { get { return Encoding.UTF8.GetString(Body); } }
    public bool WantsClose
    {
        get
        {
            string c = (Header("Connection") ?? Header("Proxy-Connection") ?? "").ToLowerInvariant();
            return c.Contains("close") || (Version == "HTTP/1.0" && !c.Contains("keep-alive"));
        }
    }
}

/// Reads requests from and writes responses to one stream (the plain socket or the TLS tunnel).
internal sealed class Conn
{
    readonly Stream s;
    readonly byte[] buf = new byte[16384];
    int pos, len;
    public bool Started, Close;

    public Conn(Stream s) { this.s = s; }

    int Fill()
    {
        pos = 0;
        len = s.Read(buf, 0, buf.Length);
        return len;
    }

    string ReadLine()
    {
        var sb = new StringBuilder();
        while (true)
        {
            if (pos >= len && Fill() <= 0) return sb.Length > 0 ? sb.ToString() : null;
            char ch = (char)buf[pos++];
            if (ch == '\n') break;
            if (ch != '\r') sb.Append(ch);
            if (sb.Length > 65536) throw new IOException("header line too long");
        }
        return sb.ToString();
    }

    byte[] ReadExact(long n)
    {
        var outp = new MemoryStream();
        while (n > 0)
        {
            if (pos >= len && Fill() <= 0) throw new IOException("body cut short");
            int k = (int)Math.Min(n, len - pos);
            outp.Write(buf, pos, k);
            pos += k; n -= k;
        }
        return outp.ToArray();
    }

    public Req ReadRequest()
    {
        string line;
        do { line = ReadLine(); if (line == null) return null; } while (line.Length == 0);
        string[] p = line.Split(' ');
        if (p.Length < 3) throw new IOException("bad request line: " + line);
        var r = new Req { Method = p[0].ToUpperInvariant(), Target = p[1], Version = p[2] };
        while ((line = ReadLine()) != null && line.Length > 0)
        {
            int ci = line.IndexOf(':');
            if (ci > 0) r.Headers[line.Substring(0, ci).Trim()] = line.Substring(ci + 1).Trim();
        }
        int qi = r.Target.IndexOf('?');
        r.Path = qi >= 0 ? r.Target.Substring(0, qi) : r.Target;
        if (qi >= 0)
            foreach (string kv in r.Target.Substring(qi + 1).Split('&'))
            {
                if (kv.Length == 0) continue;
                int ei = kv.IndexOf('=');
                string k = ei >= 0 ? kv.Substring(0, ei) : kv, v = ei >= 0 ? kv.Substring(ei + 1) : "";
                r.Query[Unesc(k)] = Unesc(v);
            }
        if (r.Method == "CONNECT") return r;

        if ((r.Header("Expect") ?? "").ToLowerInvariant().Contains("100-continue"))
            Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
        if ((r.Header("Transfer-Encoding") ?? "").ToLowerInvariant().Contains("chunked"))
        {
            var body = new MemoryStream();
            while (true)
            {
                string sz = (ReadLine() ?? "0").Split(';')[0].Trim();
                int n = Convert.ToInt32(sz.Length == 0 ? "0" : sz, 16);
                if (n == 0) { while (!string.IsNullOrEmpty(ReadLine())) { } break; }
                byte[] part = ReadExact(n);
                body.Write(part, 0, part.Length);
                ReadLine();
            }
            r.Body = body.ToArray();
        }
        else
        {
            long n;
            if (long.TryParse(r.Header("Content-Length"), out n) && n > 0) r.Body = ReadExact(n);
        }
        return r;
    }

    static string Unesc(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

    public void Write(byte[] b) { Write(b, 0, b.Length); }
    public void Write(byte[] b, int off, int n) { s.Write(b, off, n); s.Flush(); }

    static string Reason(int code)
    {
        switch (code)
        {
            case 200: return "OK";
            case 206: return "Partial Content";
            case 400: return "Bad Request";
            case 401: return "Unauthorized";
            case 403: return "Forbidden";
            case 404: return "Not Found";
            case 405: return "Method Not Allowed";
            case 416: return "Range Not Satisfiable";
            case 502: return "Bad Gateway";
            default: return code >= 500 ? "Internal Server Error" : "Status";
        }
    }

    /// Sends the status line and headers; length &lt; 0 means a chunked body follows.
    public void Head(int code, string type, long length, params string[] extra)
    {
        Started = true;
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(Reason(code)).Append("\r\n");
        sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
        if (type != null) sb.Append("Content-Type: ").Append(type).Append("\r\n");
        if (length >= 0) sb.Append("Content-Length: ").Append(length).Append("\r\n");
        else sb.Append("Transfer-Encoding: chunked\r\n");
        foreach (string h in extra) sb.Append(h).Append("\r\n");
        if (Close) sb.Append("Connection: close\r\n");
        sb.Append("\r\n");
        Write(Encoding.ASCII.GetBytes(sb.ToString()));
    }

    public void Bytes(int code, string type, byte[] body, params string[] extra)
    {
        Head(code, type, body.Length, extra);
        if (body.Length > 0) Write(body);
    }

    public void Text(int code, string type, string body, bool close = false)
    {
        if (close) Close = true;
        Bytes(code, type, Encoding.UTF8.GetBytes(body));
    }

    public void Chunk(string text)
    {
        byte[] d = Encoding.UTF8.GetBytes(text);
        if (d.Length == 0) return;
        var ms = new MemoryStream();
        byte[] h = Encoding.ASCII.GetBytes(d.Length.ToString("x") + "\r\n");
        ms.Write(h, 0, h.Length);
        ms.Write(d, 0, d.Length);
        ms.Write(new byte[] { 13, 10 }, 0, 2);
        Write(ms.ToArray());
    }

    public void EndChunks() { Write(Encoding.ASCII.GetBytes("0\r\n\r\n")); }
}
