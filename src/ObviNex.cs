/*
 * Shared helpers for a WinForms chat window. They theme forms (dark title bar, recoloured input
 * controls, optional fade-in), paint a dot-grid logo that can also become the window icon, hold
 * chat messages, rendered items and file attachments, and guess code filenames and languages.
 * Files.Read checks and decodes a file from disk into an Att, which ToDict and FromDict turn into
 * a short-keyed dictionary and back. Dlg.Ask builds a themed modal prompt with Skin.Apply and
 * returns the typed text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Skin {
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
    /// <summary>
    /// The same on/off value goes to both attribute ids, so whichever one the system accepts takes
    /// effect. Any exception from the native call is swallowed, so a failure leaves the default
    /// title bar and does not stop the form from opening.
    /// </summary>
    public static void TitleBar(Form f) {
      try { int on = Th.Dark ? 1 : 0;
        DwmSetWindowAttribute(f.Handle, 20, ref on, 4);   // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(f.Handle, 19, ref on, 4); } // Win10 older
      catch { }
    }
    public static void Apply(Form f) {
        f.BackColor = Th.BG; f.ForeColor = Th.FG;
        // The DWM call needs a real window handle, so it waits for HandleCreated. Recolouring
        // waits for Load, so it also reaches controls added after Apply.
        f.HandleCreated += (s, e) => TitleBar(f);
        f.Load += (s, e) => Tree(f);
        // Fade-in: opacity starts at 0 and each 16 ms tick adds 0.16. The seventh tick would reach
        // 1.12, so it clamps to 1.0 and the timer stops and disposes itself, about 112 ms in all.
        if (Gfx.Fx && !(f is MainForm)) {
            f.Opacity = 0;
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 16 };
            t.Tick += (s, e) => { double o = f.Opacity + 0.16; if (o >= 1.0) { f.Opacity = 1.0; t.Stop(); t.Dispose(); } else f.Opacity = o; };
            f.Shown += (s, e) => t.Start();
        }
    }
    /// <summary>
    /// Walks the control tree depth-first. Only text, number, combo and list inputs are recoloured;
    /// other controls keep their colours, but their children are still visited.
    /// </summary>
    public static void Tree(Control root) {
        foreach (Control c in root.Controls) {
            if (c is TextBox || c is NumericUpDown || c is ComboBox || c is ListBox || c is RichTextBox) { c.BackColor = Th.BG; c.ForeColor = Th.FG; }
            Tree(c);
        }
    }
    // Make the embedded WebBrowser use IE11 (legacy IE7 default breaks modern pages).
    // 11001 = IE11 edge standards; needs >= IE8 installed (Win10 has 11).
    public static void IeMode() {
        try {
            // The emulation value is keyed by the executable's file name alone, under the current
            // user's hive, so no admin rights are needed. Any registry error is ignored.
            string n = Path.GetFileName(Application.ExecutablePath);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                k.SetValue(n, 11001, RegistryValueKind.DWord);
        } catch { }
    }
}

// Pixel logo: a rounded dark square with a grid of dots; each cell marked "1" gets a dot.
internal static class Logo {
    /// <summary>
    /// Five rows of four cells each. Draw indexes these as [row][column], so every string must be
    /// four characters long.
    /// </summary>
    static readonly string[] Rows = {"1110","1001","1110","1001","1110"};
    public static void Draw(Graphics g, RectangleF r, float phase) {
        SmoothingMode s0 = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        float S = Math.Min(r.Width, r.Height);
        // Fits the largest centred square into r; for a 100×60 rectangle S is 60 and the square
        // starts 20 units in from the left.
        RectangleF sq = new RectangleF(r.X + (r.Width - S) / 2, r.Y + (r.Height - S) / 2, S, S);
        using (GraphicsPath sp = Gfx.Round(sq, S * 0.30f))
        using (LinearGradientBrush gb = new LinearGradientBrush(sq, Color.FromArgb(54, 54, 60), Color.FromArgb(9, 9, 11), 90f)) g.FillPath(gb, sp);
        // Cells are 12% of S each, since (S − 0.4S) / 5 = 0.12S. The 4-cell-wide grid is centred
        // horizontally and the 5 rows fill the padded height. For S = 64, W is 7.68, ox is 16.64
        // in, oy is 12.8 in, and each dot is 5.376 across.
        float pad = S * 0.20f, W = (S - 2 * pad) / 5f, grid = W * 4, full = W * 5;
        float ox = sq.X + (S - grid) / 2, oy = sq.Y + (S - full) / 2, d = W * 0.70f;
        for (int r2 = 0; r2 < 5; r2++) for (int c = 0; c < 4; c++) {
            if (Rows[r2][c] != '1') continue;
            int a = 255;
            // A negative phase draws every dot fully opaque. Otherwise a sine wave moves along the
            // diagonals, since each step in column plus row lags it by 0.9 radians, and alpha
            // swings between 70 and 255.
            if (phase >= 0) { double t = 0.5 + 0.5 * Math.Sin(phase - (c + r2) * 0.9); a = (int)(70 + 185 * t); }
            using (SolidBrush b = new SolidBrush(Color.FromArgb(a, 255, 255, 255)))
                g.FillEllipse(b, ox + c * W + (W - d) / 2, oy + r2 * W + (W - d) / 2, d, d);
        }
        // Restores the caller's smoothing mode, because the Graphics object belongs to the caller.
        g.SmoothingMode = s0;
    }
    public static Icon MakeIcon() {
        using (Bitmap b = new Bitmap(64, 64, PixelFormat.Format32bppArgb)) {
            // Draws with phase −1, so the icon is the static, fully opaque logo on a transparent
            // 64×64 background.
            using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.Transparent); Draw(g, new RectangleF(0, 0, 64, 64), -1); }
            return Icon.FromHandle(b.GetHicon());
        }
    }
}

// One rendered line of chat.
internal partial class Item {
    public int Kind; public List<string> Lines = new List<string>();
    public string Lang = ""; public string Name = "";   // code filename (guessed, or from a comment)
    public Rectangle R; public Font F; public Color C; public int LH;
    public bool Bullet; public string Code;
    public int Idx;                                     // index of the code block inside its message
}
internal partial class Msg {
    public string Role; public string Text = ""; public List<Item> Items = new List<Item>();
    public int H; public int Top; public int LW = -1;
    public bool Thinking; public int Born;
    public bool ActDone;
    public bool Dirty = true;                   // needs re-parse (set when text changes)
    public Rectangle Copy;                      // copy-whole-message button
    public Rectangle SaveAll;                   // save-every-code-block button
    public List<Att> Atts = new List<Att>();    // attachments
}
internal partial class Chat { public string Title = "Шинэ чат"; public List<Msg> Msgs = new List<Msg>(); }
internal class Hot { public Rectangle R; public string Id; public Hot(Rectangle r, string id) { R = r; Id = id; } }
internal partial class Att { public string Name = "", FilePath = "", Content = ""; public long Size;
    public Dictionary<string, object> ToDict() { var d = new Dictionary<string, object>();
        // Short keys keep saved chats compact. Content is cut to its first 200,000 characters, so
        // a large attachment is stored only in part, while Size still records the full byte count.
        d["n"] = Name; d["p"] = FilePath; d["c"] = Content.Length > 200000 ? Content.Substring(0, 200000) : Content; d["s"] = Size; return d; }
    /// <summary>
    /// A key that is missing or null leaves that field at its default, and a Size value that cannot
    /// convert stays at 0.
    /// </summary>
    public static Att FromDict(Dictionary<string, object> d) { var a = new Att(); object v;
        if (d.TryGetValue("n", out v) && v != null) a.Name = v.ToString();
        if (d.TryGetValue("p", out v) && v != null) a.FilePath = v.ToString();
        if (d.TryGetValue("c", out v) && v != null) a.Content = v.ToString();
        if (d.TryGetValue("s", out v) && v != null) try { a.Size = Convert.ToInt64(v); } catch { }
        return a; }
}

// Filename / language heuristics that work even when the model omits the label.
internal static class CodeUtil {
    static readonly string[] Known = ("py js ts tsx jsx cs java c cpp h hpp html htm css scss json xml yaml yml md txt sh bat cmd ps1 sql go rs php rb kt swift lua " +
        "ini toml cfg csproj sln vue svelte dart r scala gradle env csv").Split(' ');
    /// <summary>
    /// Group 1 captures the extension: a letter followed by up to 7 letters or digits. For "save it
    /// as src/app.py:" the match is "src/app.py" and the group is "py". Lookarounds stop a match
    /// from starting or ending inside a longer word.
    /// </summary>
    static readonly Regex FileTok = new Regex(@"(?<![A-Za-z0-9_])[A-Za-z0-9_\-./\\]*[A-Za-z0-9_\-]\.([A-Za-z][A-Za-z0-9]{0,7})(?![A-Za-z0-9_])");
    /// <summary>
    /// Leading dots are trimmed and case is ignored, so ".PY" and "py" both count as known.
    /// </summary>
    public static bool IsKnown(string ext) { return !String.IsNullOrEmpty(ext) && Array.IndexOf(Known, ext.TrimStart('.').ToLowerInvariant()) >= 0; }
    public static string ExtFor(string lang) {
        // A null or unrecognised language falls back to ".txt".
        switch ((lang ?? "").ToLowerInvariant()) {
            case "python": case "py": return ".py"; case "javascript": case "js": case "node": return ".js";
            case "typescript": case "ts": return ".ts"; case "tsx": return ".tsx"; case "jsx": return ".jsx";
            case "csharp": case "cs": case "c#": return ".cs"; case "java": return ".java"; case "c": return ".c";
            case "cpp": case "c++": case "cc": return ".cpp"; case "html": return ".html"; case "css": return ".css";
            case "json": return ".json"; case "xml": return ".xml"; case "yaml": case "yml": return ".yml";
            case "bash": case "sh": case "shell": case "zsh": return ".sh"; case "bat": case "batch": case "cmd": return ".bat";
            case "powershell": case "ps1": case "pwsh": return ".ps1"; case "sql": return ".sql"; case "go": case "golang": return ".go";
            case "rust": case "rs": return ".rs"; case "php": return ".php"; case "ruby": case "rb": return ".rb";
            case "kotlin": case "kt": return ".kt"; case "swift": return ".swift"; case "lua": return ".lua";
            case "markdown": case "md": return ".md"; default: return ".txt";
        }
    }
    // -> guessed filename from a first-line comment or the last lines of text before the code.
    public static string GuessName(string before, string code) {
        string first = "";
        if (code != null) { int n = code.IndexOf('\n'); first = (n >= 0 ? code.Substring(0, n) : code).Trim(); }
        // Matches a first line made of a comment marker, an optional file, filename or path label,
        // an optional colon, a name with an extension and an optional closing marker. "// file:
        // src/main.cs" yields "src/main.cs", but "# run python x.py" fails because of the extra
        // word.
        var m = Regex.Match(first, @"^(?://|#|--|/\*|<!--)\s*(?:file(?:name)?|path)?\s*:?\s*([A-Za-z0-9_\-./\\]+\.[A-Za-z][A-Za-z0-9]{0,7})\s*(?:\*/|-->)?\s*$", RegexOptions.IgnoreCase);
        // Trimming dots and slashes turns "./app.py" into "app.py".
        if (m.Success && IsKnown(Path.GetExtension(m.Groups[1].Value))) return m.Groups[1].Value.Trim('.', '/', '\\');
        if (!String.IsNullOrEmpty(before)) {
            var lines = before.Replace("\r", "").Split('\n');
            // Only the last two lines of the text before the code are considered. The break means
            // just the first of them that is non-empty and at most 160 characters is scanned.
            // Matches are tried right to left, so the last known filename on that line wins.
            for (int i = lines.Length - 1; i >= 0 && i >= lines.Length - 2; i--) {
                string ln = lines[i].Trim();
                if (ln.Length == 0 || ln.Length > 160) continue;
                var ms = FileTok.Matches(ln);
                for (int k = ms.Count - 1; k >= 0; k--) if (IsKnown(ms[k].Groups[1].Value)) return ms[k].Value.Trim('.', '/', '\\');
                break;
            }
        }
        return "";
    }
    /// <summary>
    /// Line endings are first reduced to "\n", so a "\r\n" input never doubles into "\r\r\n". A
    /// lone "\r" is left as it is.
    /// </summary>
    public static string Nl(string s, bool crlf) { s = (s ?? "").Replace("\r\n", "\n"); return crlf ? s.Replace("\n", "\r\n") : s; }
    /// <summary>
    /// 1536 gives "1.5 KB". 1,048,575 gives "1024 KB", because it is still below the MB threshold
    /// and rounds up.
    /// </summary>
    public static string Size(long n) { if (n < 1024) return n + " B"; if (n < 1048576) return (n / 1024.0).ToString("0.#") + " KB"; return (n / 1048576.0).ToString("0.#") + " MB"; }
}

internal static class Files {
    public const int MaxBytes = 3 * 1024 * 1024;
    static readonly string[] SkipDirs = ("bin obj .git .vs .idea node_modules dist build __pycache__ .venv venv").Split(' ');
    static readonly string[] BinExt = (".exe .dll .pdb .png .jpg .jpeg .gif .bmp .ico .webp .zip .7z .rar .gz .tar .pdf .doc .docx .xls .xlsx .ppt .pptx .mp3 .mp4 .wav .avi .mkv .mov .gguf .bin .obj .o .so .class .jar " +
        ".ttf .otf .woff .woff2 .lib .cache .suo .user").Split(' ');
    public static bool IsBinaryExt(string path) { return Array.IndexOf(BinExt, Path.GetExtension(path).ToLowerInvariant()) >= 0; }
    /// <summary>
    /// Stops at 40 paths in total and at four levels below the starting directory. A directory's
    /// files are added before its subdirectories are searched, and skipped directory names are
    /// matched in lower case. Binary files are not filtered here. An I/O error ends the search of
    /// that directory without any report.
    /// </summary>
    public static void Collect(string dir, List<string> res, int depth) {
        if (res.Count >= 40 || depth > 4) return;
        try {
            foreach (string fp in Directory.GetFiles(dir)) { if (res.Count >= 40) return; res.Add(fp); }
            foreach (string dp in Directory.GetDirectories(dir)) {
                string n = Path.GetFileName(dp).ToLowerInvariant();
                if (Array.IndexOf(SkipDirs, n) < 0) Collect(dp, res, depth + 1);
            }
        } catch { }
    }
    public static bool HasBom(byte[] b) { return b != null && b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF; }
    public static string Decode(byte[] b) {
        // A byte-order mark decides the encoding and is removed from the text. Without one, strict
        // UTF-8 throws on invalid bytes and the system's default ANSI code page is used instead.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(false).GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        try { return new UTF8Encoding(false, true).GetString(b); } catch { return Encoding.Default.GetString(b); }
    }
    public static Att Read(string path, out string err) {
        err = null;
        try {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists) { err = path + ": файл олдсонгүй."; return null; }
            if (IsBinaryExt(path)) { err = fi.Name + ": бинар (текст биш) файл байна."; return null; }
            if (fi.Length > MaxBytes) { err = fi.Name + ": 3 MB-аас том байна."; return null; }
            byte[] b = File.ReadAllBytes(path);
            // UTF-16 text naturally contains zero bytes, so the NUL scan of the first 8000 bytes,
            // which flags binary content, runs only when there is no UTF-16 mark.
            bool utf = b.Length >= 2 && (b[0] == 0xFF && b[1] == 0xFE || b[0] == 0xFE && b[1] == 0xFF);
            if (!utf) { int n = Math.Min(b.Length, 8000); for (int i = 0; i < n; i++) if (b[i] == 0) { err = fi.Name + ": бинар (текст биш) файл байна."; return null; } }
            return new Att { Name = fi.Name, FilePath = fi.FullName, Content = Decode(b), Size = fi.Length };
        } catch (Exception ex) { err = ex.Message; return null; }
    }
}

internal static class Dlg {
    /// <summary>
    /// Returns the trimmed text when Send is pressed. Cancel, Escape or closing the window returns
    /// null, so null means the prompt was dismissed and an empty string means nothing was entered.
    /// </summary>
    public static string Ask(Form owner, string title, string label, string def) {
        using (Form f = new Form()) {
            f.Text = title; f.StartPosition = FormStartPosition.CenterParent; f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false; f.AutoScaleMode = AutoScaleMode.None;
            f.BackColor = Th.BG; f.Font = Th.Ui; Skin.Apply(f); f.ClientSize = new Size(Gfx.D(540), Gfx.D(270));
            Label l = new Label { Text = label, ForeColor = Th.FG, AutoSize = false }; l.SetBounds(Gfx.D(18), Gfx.D(14), Gfx.D(504), Gfx.D(42));
            TextBox tb = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = Th.Body, Text = def ?? "" };
            tb.SetBounds(Gfx.D(18), Gfx.D(62), Gfx.D(504), Gfx.D(148));
            Button ok = Gfx.FlatButton("Илгээх", true); ok.DialogResult = DialogResult.OK; ok.SetBounds(Gfx.D(522) - Gfx.D(110), Gfx.D(222), Gfx.D(110), Gfx.D(36));
            Button no = Gfx.FlatButton("Болих", false); no.DialogResult = DialogResult.Cancel; no.SetBounds(Gfx.D(522) - Gfx.D(110) - Gfx.D(100), Gfx.D(222), Gfx.D(92), Gfx.D(36));
            f.Controls.Add(l); f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(no);
            f.CancelButton = no; f.Shown += (s, e) => { tb.Focus(); };
            return f.ShowDialog(owner) == DialogResult.OK ? tb.Text.Trim() : null;
        }
    }
}
