using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// Google Drive-ийн нээлттэй файлыг татна. Том файлд Drive эхлээд вирус шалгаж чадаагүй тухай
// хуудас өгдөг; түүний маягтын action ба нууц талбаруудаар дахин хүсэлт явуулна.
internal static class DriveDl {
    public static void Download(string id, string dest, Action<long, long> progress, Func<bool> cancelled) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        CookieContainer jar = new CookieContainer();
        string part = dest + ".part";
        try {
            HttpWebResponse resp = Get("https://drive.google.com/uc?export=download&id=" + Uri.EscapeDataString(id), jar);
            if (IsHtml(resp)) {
                string url = ConfirmUrl(ReadText(resp));
                if (url == null) throw new Exception(NotFile);
                resp = Get(url, jar);
                if (IsHtml(resp)) { ReadText(resp); throw new Exception(NotFile); }
            }
            using (resp) {
                long total = Math.Max(0, resp.ContentLength), got = 0;
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = File.Create(part)) {
                    byte[] buf = new byte[81920];
                    int n;
                    while (true) {
                        if (cancelled()) throw new OperationCanceledException();
                        if ((n = s.Read(buf, 0, buf.Length)) <= 0) break;
                        f.Write(buf, 0, n);
                        got += n;
                        progress(got, total);
                    }
                }
            }
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(part, dest);
        } catch {
            try { File.Delete(part); } catch { }
            throw;
        }
    }

    const string NotFile = "Google Drive файл өгсөнгүй: файл олдсонгүй, нээлттэй биш, эсвэл өдрийн татах хязгаар хэтэрсэн байна.";

    static HttpWebResponse Get(string url, CookieContainer jar) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.CookieContainer = jar;
        r.UserAgent = "ObviNex";
        r.Timeout = 60000;
        r.ReadWriteTimeout = 60000;
        try { return (HttpWebResponse)r.GetResponse(); }
        catch (WebException ex) {
            // Drive answers a missing file with an HTML page and an error status.
            HttpWebResponse er = ex.Response as HttpWebResponse;
            if (er != null && IsHtml(er)) return er;
            throw;
        }
    }

    static bool IsHtml(HttpWebResponse r) { return (r.ContentType ?? "").IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0; }

    static string ReadText(HttpWebResponse r) {
        using (r) using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
    }

    // Маягтын action + нууц input-ууд → татах URL; маягтгүй бол null.
    static string ConfirmUrl(string page) {
        Match form = Regex.Match(page, "<form[^>]*\\baction=\"([^\"]+)\"", RegexOptions.IgnoreCase);
        if (!form.Success) return null;
        List<string> q = new List<string>();
        foreach (Match inp in Regex.Matches(page, "<input[^>]*>", RegexOptions.IgnoreCase)) {
            if (inp.Value.IndexOf("hidden", StringComparison.OrdinalIgnoreCase) < 0) continue;
            Match n = Regex.Match(inp.Value, "\\bname=\"([^\"]*)\""), v = Regex.Match(inp.Value, "\\bvalue=\"([^\"]*)\"");
            if (!n.Success) continue;
            q.Add(Uri.EscapeDataString(WebUtility.HtmlDecode(n.Groups[1].Value)) + "=" + Uri.EscapeDataString(v.Success ? WebUtility.HtmlDecode(v.Groups[1].Value) : ""));
        }
        string action = WebUtility.HtmlDecode(form.Groups[1].Value);
        return action + (action.IndexOf('?') >= 0 ? "&" : "?") + string.Join("&", q.ToArray());
    }
}
