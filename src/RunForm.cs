/*
 * Shows a window that runs one code block and displays the result. HTML is written to a work
 * folder and shown in an embedded WebBrowser, and the copy button turns into one that opens that
 * file in the default browser. For other languages, CodeRunner.Run runs on a background thread,
 * and each output line is appended to a read-only box through BeginInvoke, colored by stream. The
 * Stop button and closing the window both set the cancel flag that Run polls, and holder lets the
 * form reach the process so it can kill it on close. Work starts on Shown, once the window is
 * visible.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Ажиллуулах цонх — идэвхтэй код блокыг ажиллуулна.
//   • HTML  → өөрийн хөтчийн хөдөлгүүрээр урьдчилан харна
//   • Бусад → тухайн хэлний runtime-аар процесс болгож гүйцээхээр нь гаралтыг харуулна
internal class RunForm : Form {
    RichTextBox outBox;
    WebBrowser web;
    Label status;
    Button stopBtn, copyBtn;
    string langId;
    string code;
    /// <summary>
    /// Volatile because it is written on the UI thread and read on the runner thread through the
    /// cancelled callback.
    /// </summary>
    volatile bool cancel = false;
    /// <summary>
    /// A one-slot array that CodeRunner.Exec fills with the current process.
    /// </summary>
    Process[] holder = new Process[1];
    DateTime t0;
    bool running = false;
    /// <summary>
    /// Empty until Start writes the file; while it is empty, the open button does nothing.
    /// </summary>
    string htmlFile = "";

    static int D(int v) { return Gfx.D(v); }

    public RunForm(string lang, string source) {
        langId = lang; code = source;
        Text = CodeRunner.NameOf(lang) + " — ажиллуулах";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(D(860), D(560));
        MinimumSize = new Size(D(520), D(320));
        ShowInTaskbar = false;
        Font = Th.Ui;
        try { Icon = Logo.MakeIcon(); } catch { }
        Skin.Apply(this);

        Panel top = new Panel(); top.Dock = DockStyle.Top; top.Height = D(58); top.BackColor = Th.BG;
        Controls.Add(top);
        status = new Label();
        status.Font = Th.Small; status.ForeColor = Th.SUB; status.BackColor = Th.BG;
        status.AutoSize = false; status.TextAlign = ContentAlignment.MiddleLeft;
        status.SetBounds(D(18), D(8), D(380), D(42));
        top.Controls.Add(status);

        Button closeB = Gfx.FlatButton("Хаах", false);
        // The buttons are placed from right to left, each 8 scaled pixels left of the previous
        // one, and anchored to the right so they stay in place when the window is resized.
        closeB.SetBounds(ClientSize.Width - D(18) - D(90), D(9), D(90), D(40));
        closeB.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        closeB.Click += delegate { Close(); };
        top.Controls.Add(closeB);

        copyBtn = Gfx.FlatButton(langId == "html" ? "Хөтөч дээр нээх" : "Хуулах", false);
        int cw = langId == "html" ? D(150) : D(90);
        copyBtn.SetBounds(closeB.Left - D(8) - cw, D(9), cw, D(40));
        copyBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        copyBtn.Click += delegate {
            if (langId == "html") { try { if (htmlFile.Length > 0) Process.Start(htmlFile); } catch { } }
            else { try { Clipboard.SetText(outBox.Text); } catch { } }
        };
        top.Controls.Add(copyBtn);

        stopBtn = Gfx.FlatButton("Зогсоох", false);
        stopBtn.SetBounds(copyBtn.Left - D(8) - D(100), D(9), D(100), D(40));
        stopBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        stopBtn.Click += delegate { cancel = true; };
        stopBtn.Visible = langId != "html";
        top.Controls.Add(stopBtn);

        Panel divp = new Panel(); divp.Dock = DockStyle.Top; divp.Height = 2; divp.BackColor = Th.DIV;
        Controls.Add(divp);

        if (langId == "html") {
            Skin.IeMode();
            web = new WebBrowser();
            web.Dock = DockStyle.Fill;
            web.ScriptErrorsSuppressed = true;
            web.AllowNavigation = true;
            Controls.Add(web);
        } else {
            outBox = new RichTextBox();
            outBox.Dock = DockStyle.Fill; outBox.ReadOnly = true; outBox.BorderStyle = BorderStyle.None;
            outBox.Font = new Font("Consolas", 10.5f); outBox.BackColor = Th.CODEBG;
            outBox.ForeColor = Th.CODEFG; outBox.DetectUrls = false; outBox.HideSelection = false;
            Controls.Add(outBox);
        }
        // The top panel and divider are sent to the back: docking lays out the back controls first,
        // so they take the top edge and the Fill control gets the space below them.
        divp.SendToBack(); top.SendToBack();

        // Closing sets cancel and also kills the process and those it started directly, so a
        // long-running child does not outlive the window.
        FormClosing += delegate {
            cancel = true;
            try { if (holder[0] != null && !holder[0].HasExited) CodeRunner.KillTree(holder[0]); } catch { }
        };
        Shown += delegate { Start(); };
    }

    /// <summary>
    /// Called from the runner thread; BeginInvoke moves the work onto the UI thread. The IsDisposed
    /// checks and the catch drop lines that arrive after the window has closed. Moving the
    /// selection to the end first means the color applies only to the new text.
    /// </summary>
    void Append(string text, bool err) {
        if (IsDisposed) return;
        try {
            BeginInvoke(new Action(delegate {
                if (outBox == null || outBox.IsDisposed) return;
                outBox.SelectionStart = outBox.TextLength;
                outBox.SelectionColor = err ? Th.ERR : Th.CODEFG;
                outBox.AppendText(text + "\n");
                outBox.ScrollToCaret();
            }));
        }
        catch { }
    }

    void Start() {
        t0 = DateTime.Now;
        if (langId == "html") {
            try {
                string dir = CodeRunner.WorkDir();
                htmlFile = Path.Combine(dir, "index.html");
                string html = code;
                // Агуулгад <meta> байхгүй бол кодчилол болон IE=edge горимыг нэмнэ.
                if (html.IndexOf("<meta", StringComparison.OrdinalIgnoreCase) < 0)
                    html = "<meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">\n" + html;
                // A UTF-8 mark matches the charset meta.
                File.WriteAllText(htmlFile, html, new UTF8Encoding(true));
                web.Navigate(htmlFile);
                status.Text = "HTML урьдчилан харж байна (өөрийн хөтчийн хөдөлгүүрээр)";
                Stats.Log("HTML ажиллууллаа");
            }
            catch (Exception ex) { status.Text = "Алдаа: " + ex.Message; }
            return;
        }
        running = true;
        status.Text = "Ажиллаж байна…";
        Stats.Log(CodeRunner.NameOf(langId) + " код ажиллууллаа");
        // Run blocks until the process ends, so it runs off the UI thread. Making the thread a
        // background thread means it does not keep the program alive.
        Thread t = new Thread(new ThreadStart(delegate {
            int rc = -1;
            try { rc = CodeRunner.Run(langId, code, Append, delegate { return cancel; }, holder); }
            catch (Exception ex) { Append("Алдаа: " + ex.Message, true); }
            try {
                BeginInvoke(new Action(delegate {
                    running = false;
                    stopBtn.Enabled = false;
                    // Only rc 0 counts as success; for example, a compile error shows the
                    // compiler's code. A time of 2.34 s is shown as 2.3.
                    status.Text = (rc == 0 ? "Амжилттай дууслаа" : "Дууслаа (код " + rc + ")") + "  ·  " + (DateTime.Now - t0).TotalSeconds.ToString("0.0") + " сек";
                    status.ForeColor = rc == 0 ? Th.OK : Th.ERR;
                    // A muted placeholder is shown when nothing was printed.
                    if (outBox.TextLength == 0) { outBox.SelectionColor = Th.MUTED; outBox.AppendText("(гаралт байхгүй)\n"); }
                }));
            }
            catch { }
        })); t.IsBackground = true; t.Start();
    }
}
