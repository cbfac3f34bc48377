/*
 * Main window of a desktop chat client that answers with either a local llama-server child process
 * or a remote chat API profile, and stores chats and settings as JSON under the user's application
 * data folder. The constructor wires the child controls' command events to handlers here. Once the
 * window is shown, LoadChats runs and then Startup chooses an API or a local model. SendText
 * builds the prompt on the UI thread and hands it to Generate on a background thread. That thread
 * appends streamed text to the locked pend buffer, a 30 ms timer moves the text into the reply,
 * and the finish step returns to the UI thread through UI(). Replies may carry agent blocks that
 * write a file in the workspace, run PowerShell or open a target.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms.VisualStyles;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Reflection;
using System.IO.Compression;
using System.Security.Principal;
using System.Media;
using System.Web.Script.Serialization;


/// <summary>
/// Holds all chat, model and server state for the window. Background threads reach it through UI(),
/// the locked pend buffer, the Stats counters and the volatile flags.
/// </summary>
class MainForm : Form
{
    /// <summary>
    /// Forwards to Gfx.D. Every pixel size in this form goes through it, so the layout follows the
    /// display scale.
    /// </summary>
    private int D(int v) { return Gfx.D(v); }

    Sidebar side; TopBar top; ChatView view; Composer comp;
    Label foot;

    /// <summary>
    /// Cap on attachments waiting in the composer. AddPaths checks it before each dropped path and
    /// before each file of a folder walk, and reports once the limit is hit.
    /// </summary>
    const int MaxAtts = 20;
    /// <summary>
    /// Appended to the system prompt after cfg.System and before AgentHint. It asks for fenced
    /// blocks, each preceded by a bold file name. ApplyCode passes a block's Name to FindTarget to
    /// find the attachment to overwrite, so this convention is what lets a reply be written back to
    /// an attached file.
    /// </summary>
    const string CodeHint =
        "\n\nКод бичих, засах дүрэм: код бүрийг markdown ``` блокод бич. " +
        "Блок бүрийн яг өмнөх мөрөнд файлын нэрийг **нэр.өргөтгөл** хэлбэрээр бич. " +
        "Хавсаргасан <file name=\"...\"> файлыг засахдаа тухайн файлын БҮТЭН засагдсан кодыг " +
        "нэг блокод буцаа (хэсэг таслахгүй), дараа нь юуг өөрчилснөө товч тайлбарла.";

    /// <summary>
    /// A single serializer shared by chat save/load, the release-list parse in DownloadLlama and
    /// ParseToken. The constructor lifts its MaxJsonLength so large chat histories deserialize.
    /// </summary>
    JavaScriptSerializer js = new JavaScriptSerializer();
    List<Chat> chats = new List<Chat>();
    /// <summary>
    /// The chat on screen. A new chat is not in the chats list until SendText inserts it, so empty
    /// chats never show in the sidebar or get saved.
    /// </summary>
    Chat cur = new Chat();
    Settings cfg = new Settings();
    /// <summary>
    /// The running llama-server child, or null when an API is in use or nothing is loaded.
    /// LoadModel's health thread compares its own process with this field to drop results that
    /// belong to a replaced server.
    /// </summary>
    Process server;
    ApiProfile api;
    /// <summary>
    /// Built-in profile created in the constructor. It is never stored in cfg.Apis; only its Id
    /// "prime" is saved in cfg.ActiveApi.
    /// </summary>
    ApiProfile prime;
    /// <summary>
    /// The in-flight HTTP request. Generate or the ApiClient callback sets it so StopGen can abort
    /// it from the UI thread.
    /// </summary>
    HttpWebRequest req;
    int port;
    string modelPath = "", modelName = "";
    /// <summary>
    /// busy means a reply is generating and loading means a local server is starting; either one
    /// blocks sending and model switching. ready means a model or API can take messages. These are
    /// volatile because background threads read and write them.
    /// </summary>
    volatile bool busy, loading, ready;
    /// <summary>
    /// Set by StopGen and polled by the read loop and the ApiClient stop callback. When it is set,
    /// Generate suppresses the error and drops an empty reply.
    /// </summary>
    volatile bool stop;
    bool downloading;
    bool sideOpen = true, wasNarrow;

    /// <summary>
    /// Text produced by the generator thread waits here. It is always touched under lock(pend), and
    /// FlushPending drains it on the UI timer.
    /// </summary>
    StringBuilder pend = new StringBuilder();
    /// <summary>
    /// The assistant message now receiving text. It is null when idle, and FlushPending then
    /// discards whatever it drains.
    /// </summary>
    Msg streaming;
    System.Windows.Forms.Timer flush;
    /// <summary>
    /// Tick count of the last flush that carried text. The typing sound stops once 900 ms pass
    /// without new text.
    /// </summary>
    int lastTokTick;
    StatusView stat;
    bool statusOpen;
    System.Windows.Forms.Timer sampler;
    /// <summary>
    /// TokCounter value at the previous one-second sample. The difference between samples is the
    /// live tokens-per-second figure.
    /// </summary>
    long sampTok;
    /// <summary>
    /// Tick counts for timing the current reply. firstTok stays 0 until the first token arrives,
    /// and the producer ORs the tick with 1 so a real time never reads as 0.
    /// </summary>
    int genStart, firstTok;
    /// <summary>
    /// TokCounter value when the reply started. The finish step subtracts it to count this reply's
    /// tokens.
    /// </summary>
    long tok0;
    double lastLiveTps;

    string dataDir, cfgPath, chatsPath, settingsPath;

    public MainForm()
    {
        js.MaxJsonLength = int.MaxValue;
        dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviNex");
        try { Directory.CreateDirectory(dataDir); } catch { }
        // Lives beside dataDir, not inside it. It holds only the path of the last local model that
        // loaded, and Startup reads it.
        cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviNex.txt");
        chatsPath = Path.Combine(dataDir, "chats.json");
        settingsPath = Path.Combine(dataDir, "settings.json");
        // Theme, effects and sound are applied before any control is created, so the Th colours
        // and fonts read below already match the saved theme.
        cfg = Settings.Load(settingsPath); cfg.Normalize();
        Th.Apply(cfg.Theme);
        Gfx.Fx = cfg.Effects;
        TypingSound.Enabled = cfg.Sound;

        // The empty Url and the fixed Id mark this profile. IsPrime and the quota code test the
        // Id.
        prime = new ApiProfile();
        prime.Id = "prime"; prime.Kind = "openai";
        prime.Name = "Prime_Eltenix Internet"; prime.Url = ""; prime.Model = "prime";

        Text = "ObviNex";
        try { Icon = Logo.MakeIcon(); } catch { }
        Skin.Apply(this);
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Th.BG;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(D(1180), D(780));
        MinimumSize = new Size(D(560), D(520));
        DoubleBuffered = true;

        side = new Sidebar(); top = new TopBar(); view = new ChatView(); comp = new Composer();
        stat = new StatusView(); stat.Visible = false;
        foot = new Label();
        foot.Text = "Eltenix AI алдаа гаргаж болзошгүй. Чухал мэдээллийг шалгаарай.";
        foot.Font = Th.Tiny; foot.ForeColor = Th.MUTED; foot.BackColor = Th.BG; foot.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

        Controls.Add(view); Controls.Add(stat); Controls.Add(comp); Controls.Add(foot); Controls.Add(top); Controls.Add(side);
        side.Chats = chats; side.Current = cur;
        side.Command += new Action<string>(OnSide);
        top.Command += new Action<string>(OnTop);
        view.Command += new Action<string>(OnView);
        // Only the text is passed here. SendText copies the pending attachments from comp.Atts
        // itself.
        comp.Submit += new Action(() => SendText(comp.Box.Text));
        comp.Stop += new Action(StopGen);
        comp.Resized += new Action(() => Relayout());
        comp.AttachClick += new Action(ShowAttachMenu);
        comp.PasteFiles += new Action<string[]>(AddPaths);
        // Lets the view ask whether a code block's name resolves to an attachment that has a real
        // file path.
        view.CanApply = new Func<string, bool>(HasApplyTarget);
        view.SetMessages(cur.Msgs);

        // Both timers run on the UI thread. flush drains streamed text every 30 ms, and sampler
        // records CPU, RAM, memory and token rate each second.
        flush = new System.Windows.Forms.Timer(); flush.Interval = 30; flush.Tick += delegate { FlushPending(); }; flush.Start();
        sampler = new System.Windows.Forms.Timer(); sampler.Interval = 1000; sampler.Tick += delegate { SampleStats(); }; sampler.Start();

        Resize += delegate { Relayout(); };
        // Chats load and Startup runs only after the window is visible, so the extraction message
        // shown by EnsureEmbeddedLlama can be painted.
        Shown += delegate
        {
            Relayout(); comp.Box.Focus();
            LoadChats(); RefreshAll();
            Startup();
        };
        // Killing the server on close stops the child process from outliving the window.
        FormClosing += delegate { SaveChats(); StopServer(); };

        AllowDrop = true;
        DragEnter += delegate(object s, DragEventArgs e)
        { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        // A single .gguf file is loaded as a model. Anything else, including several .gguf files,
        // becomes attachments, queued through UI() so the work runs after the drop handler
        // returns.
        DragDrop += delegate(object s, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files == null || files.Length == 0) return;
            if (files.Length == 1 && files[0].EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)) LoadModel(files[0]);
            else UI(delegate { AddPaths(files); });
        };
    }

    /// <summary>
    /// Ctrl+N, Ctrl+B and Ctrl+O are always consumed. Escape is taken only while a reply is
    /// generating; otherwise it reaches the focused control.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.N)) { NewChat(); return true; }
        if (keyData == (Keys.Control | Keys.B)) { sideOpen = !sideOpen; Relayout(); return true; }
        if (keyData == (Keys.Control | Keys.O)) { AttachFiles(); return true; }
        if (keyData == Keys.Escape && busy) { StopGen(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void Relayout()
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        // Ignores calls made before the composer exists and calls with a zero client size, such as
        // while the window is minimized.
        if (w <= 0 || h <= 0 || comp == null) return;
        bool narrow = w < D(880);
        // The sidebar flips only when the width crosses 880 scaled pixels. Within one band the
        // user's Ctrl+B choice stays. For example, widening from 800 to 900 sets wasNarrow false
        // and reopens the sidebar.
        if (narrow != wasNarrow) { wasNarrow = narrow; sideOpen = !narrow; }
        int sideW = sideOpen ? D(276) : 0;
        side.Visible = sideOpen;
        side.SetBounds(0, 0, sideW, h);

        int right = w - sideW;
        top.SetBounds(sideW, 0, right, D(56));

        int footH = D(28);
        // The composer width is the content column from Gfx.Col plus 6 scaled pixels on each side,
        // centred in the area right of the sidebar. Its height comes from comp.Wanted for that
        // width, and it sits on top of the 28-pixel footer.
        int col = Gfx.Col(right);
        int composerW = col + 2 * D(6);
        int composerH = comp.Wanted(composerW);
        int composerY = h - footH - composerH;
        comp.SetBounds(sideW + (right - composerW) / 2, composerY, composerW, composerH);
        comp.LayoutInner();
        foot.SetBounds(sideW, h - footH, right, footH);

        // The chat view fills the space between the top bar and the composer. The status panel
        // reaches the bottom because the composer and footer are hidden while it shows. Math.Max
        // keeps both heights positive in tiny windows.
        view.SetBounds(sideW, top.Height, right, Math.Max(10, composerY - top.Height));
        stat.SetBounds(sideW, top.Height, right, Math.Max(10, h - top.Height));
    }

    /// <summary>
    /// Pushes the title, chat list and current chat to the top bar and sidebar. The title reads
    /// Status while the panel is open, the chat title once it has messages, and the new-chat label
    /// otherwise.
    /// </summary>
    void RefreshAll()
    {
        top.Title = statusOpen ? "Status" : (cur.Msgs.Count > 0 ? cur.Title : "Шинэ чат");
        side.Chats = chats; side.Current = cur;
        side.Invalidate(); top.Invalidate();
        view.ContentChanged();
    }

    /// <summary>
    /// BeginInvoke posts the delegate to the UI thread without waiting. After disposal, or when
    /// posting throws, the delegate is dropped, so background callbacks can be lost while the
    /// window closes.
    /// </summary>
    void UI(Action a) { if (IsDisposed) return; try { BeginInvoke(a); } catch { } }

    /// <summary>
    /// Re-applies the palette to every child control and the title bar. ShowSettings calls it only
    /// when the theme or effects setting changed.
    /// </summary>
    void ApplyTheme()
    {
        Th.Apply(cfg.Theme);
        Gfx.Fx = cfg.Effects;
        BackColor = Th.BG;
        foot.BackColor = Th.BG; foot.ForeColor = Th.MUTED;
        side.BackColor = Th.BG; top.BackColor = Th.BG; view.BackColor = Th.BG; stat.BackColor = Th.BG; comp.BackColor = Th.BG;
        comp.Retheme(); view.Retheme();
        Skin.TitleBar(this);
        side.Invalidate(); top.Invalidate(); stat.Invalidate(); comp.Invalidate(); Invalidate(true);
    }

    /// <summary>
    /// Swaps the chat view, composer and footer for the status panel.
    /// </summary>
    void ShowStatus(bool on)
    {
        statusOpen = on;
        stat.Visible = on;
        view.Visible = !on; comp.Visible = !on; foot.Visible = !on;
        side.StatusOn = on;
        // The contents are filled at once so the panel is not blank until the next one-second
        // sample.
        if (on) { RefreshStatus(); stat.Focus(); }
        RefreshAll(); side.Invalidate();
    }

    /// <summary>
    /// Builds one two-cell label/value row for the status tables.
    /// </summary>
    static string[] KV(string k, string v) { return new string[] { k, v }; }

    /// <summary>
    /// A null api means local mode, and ready tells a loaded model apart from nothing chosen.
    /// </summary>
    string ConnText()
    {
        if (api == null) return ready ? "Локал (llama.cpp)" : "—";
        if (api.Id == "prime") return "Prime_Eltenix Internet (интернэт)";
        return "API · " + api.Name;
    }

    void RefreshStatus()
    {
        // Priority runs loading, then downloading, then generating, then ready. The dot codes
        // match SetState: 1 in progress, 2 ready, 0 none.
        string state = "Модель сонгоогүй"; int dot = 0;
        if (loading) { state = "Ачаалж байна"; dot = 1; }
        else if (downloading) { state = "Татаж байна"; dot = 1; }
        else if (busy) { state = "Бичиж байна"; dot = 1; }
        else if (ready) { state = "Бэлэн"; dot = 2; }
        stat.StateText = state; stat.StateDot = dot;

        // While generating, this shows the last one-second sample. When idle it shows the average
        // of the last finished reply.
        double liveTps = busy ? lastLiveTps : Stats.LastTps;
        stat.TpsText = liveTps.ToString("0.0") + " tok/с";
        stat.TokText = Stats.TotalTokens.ToString("N0");
        stat.UpText = Fmt.Dur(DateTime.Now - Stats.Started);

        // The last element of each snapshot is used as the current value, and 0 when the series is
        // empty.
        float[] cpu = Stats.Copy(Stats.Cpu); float[] mem = Stats.Copy(Stats.Mem);
        stat.CpuText = (cpu.Length > 0 ? cpu[cpu.Length - 1] : 0f).ToString("0") + " %";
        double tot, used; float pct; Sys.Ram(out tot, out used, out pct);
        stat.RamText = pct.ToString("0") + " %  ·  " + used.ToString("0.0") + " / " + tot.ToString("0.0") + " ГБ";
        stat.MemText = (mem.Length > 0 ? mem[mem.Length - 1] : 0f).ToString("0") + " МБ";

        List<string[]> mrows = new List<string[]>();
        mrows.Add(KV("Холболт", ConnText()));
        mrows.Add(KV("Загвар", modelName.Length > 0 ? modelName : "—"));
        // File, server and load-time rows appear only for a local model, that is with no API and a
        // known model path.
        if (api == null && modelPath.Length > 0)
        {
            long size = 0; try { size = new FileInfo(modelPath).Length; } catch { }
            mrows.Add(KV("Файл", Util.Short(Path.GetFileName(modelPath), 34) + "  ·  " + CodeUtil.Size(size)));
            mrows.Add(KV("Сервер", "127.0.0.1:" + port + (server != null ? "  ·  PID " + SafePid() : "")));
            mrows.Add(KV("Ачаалсан хугацаа", Stats.LoadMs > 0 ? (Stats.LoadMs / 1000.0).ToString("0.0") + " сек" : "—"));
        }
        mrows.Add(KV("Контекст / Хариулт", cfg.Ctx + " / " + cfg.MaxTokens + " токен"));
        mrows.Add(KV("Температур", cfg.Temp.ToString("0.0")));
        mrows.Add(KV("Сүүлийн хариу",
            Stats.GenCount > 0
                ? (Stats.LastTotalMs / 1000.0).ToString("0.0") + " сек  ·  эхний токен " + (Stats.LastFirstMs / 1000.0).ToString("0.0") + " сек"
                : "—"));
        mrows.Add(KV("Дээд хурд", Stats.PeakTps.ToString("0.0") + " tok/с"));
        mrows.Add(KV("Нийт хариулт", Stats.GenCount.ToString()));
        stat.ModelRows = mrows;

        List<string[]> srows = new List<string[]>();
        srows.Add(KV("Үйлдлийн систем", Environment.OSVersion.VersionString));
        srows.Add(KV("Процессор", Util.Short(Sys.CpuName(), 40)));
        srows.Add(KV("Цөм (thread)", Environment.ProcessorCount.ToString()));
        srows.Add(KV("RAM", tot.ToString("0.0") + " ГБ  ·  ашиглаж буй " + used.ToString("0.0") + " ГБ"));
        srows.Add(KV(".NET", Environment.Version.ToString()));
        // FindServer runs again on each refresh, so this row follows server files added or removed
        // since startup.
        srows.Add(KV("llama.cpp", FindServer() != null ? "Бэлэн" : "Байхгүй"));
        int msgCount = 0; foreach (Chat c in chats) msgCount += c.Msgs.Count;
        srows.Add(KV("Яриа / мессеж", chats.Count + " / " + msgCount));
        srows.Add(KV("Өгөгдлийн хавтас", Util.Short(dataDir, 38)));
        srows.Add(KV("Загварын хэмжээ", CodeUtil.Size(Sys.DirSize(ModelsDir()))));
        stat.SysRows = srows;

        List<string[]> perm = new List<string[]>();
        // Falls back to the first palette when no theme's Id matches the current one.
        Palette theme = Th.Themes[0];
        foreach (Palette p in Th.Themes) if (p.Id == Th.ThemeId) theme = p;
        perm.Add(KV("Сэдэв", theme.Name));
        perm.Add(KV("Эффект / Дуу", (cfg.Effects ? "Асаалттай" : "Унтраалттай") + " / " + (cfg.Sound ? "Асаалттай" : "Унтраалттай")));
        perm.Add(KV("AI файл үүсгэх", cfg.AllowFiles ? "Зөвшөөрсөн" : "Хаалттай"));
        perm.Add(KV("AI компьютер удирдах", cfg.AllowPc ? "Зөвшөөрсөн" : "Хаалттай"));
        perm.Add(KV("Авто зөвшөөрөх", cfg.AutoApprove ? "Асаалттай" : "Унтраалттай"));
        perm.Add(KV("Ажлын хавтас", Util.Short(Workspace(), 38)));
        stat.PermRows = perm;
        stat.Invalidate();
    }

    /// <summary>
    /// HasExited and Id can throw once the process is gone, so any failure yields a dash.
    /// </summary>
    string SafePid()
    {
        try { return server != null && !server.HasExited ? server.Id.ToString() : "—"; } catch { return "—"; }
    }

    /// <summary>
    /// Maps each process id to its total CPU time at the previous table sample. pLast is when that
    /// sample was taken, and MinValue means no sample yet.
    /// </summary>
    Dictionary<int, TimeSpan> pPrev = new Dictionary<int, TimeSpan>();
    DateTime pLast = DateTime.MinValue;
    /// <summary>
    /// Per-core counters, created on first use. coreFail records a failed creation so it is not
    /// retried every second.
    /// </summary>
    System.Diagnostics.PerformanceCounter[] coreCtr;
    bool coreFail;

    /// <summary>
    /// Fills Stats with per-core load and the ten busiest processes. SampleStats calls it only
    /// while the status panel is open.
    /// </summary>
    void SampleProcs()
    {
        try
        {
            if (coreCtr == null && !coreFail)
            {
                try
                {
                    string[] names = new PerformanceCounterCategory("Processor").GetInstanceNames();
                    List<string> idx = new List<string>();
                    // Only numeric instance names, the individual cores, are kept. The numeric
                    // sort makes index i core i; a string sort would put "10" before "2".
                    foreach (string n in names) { int v; if (int.TryParse(n, out v)) idx.Add(n); }
                    idx.Sort(delegate(string a, string b) { return int.Parse(a).CompareTo(int.Parse(b)); });
                    coreCtr = new PerformanceCounter[idx.Count];
                    for (int i = 0; i < idx.Count; i++)
                    {
                        coreCtr[i] = new PerformanceCounter("Processor", "% Processor Time", idx[i]);
                        // The first NextValue of a rate counter returns 0, so each counter is
                        // primed here and the next tick reads a real value.
                        coreCtr[i].NextValue();
                    }
                    if (idx.Count == 0) { coreCtr = null; coreFail = true; }
                }
                catch { coreCtr = null; coreFail = true; }
            }
            if (coreCtr != null)
            {
                float[] core = new float[coreCtr.Length];
                for (int i = 0; i < core.Length; i++)
                {
                    try { core[i] = coreCtr[i].NextValue(); } catch { }
                    // Clamps each reading to 0–100. A failed read leaves 0.
                    core[i] = Math.Max(0f, Math.Min(100f, core[i]));
                }
                Stats.Cores = core;
            }

            DateTime now = DateTime.Now;
            double dt = (now - pLast).TotalSeconds;
            // The process table is rebuilt at most every 1.4 s; the first call always runs. With
            // the one-second timer this is roughly every other tick: a gap of 1.0 s is skipped and
            // the next, 2.0 s, runs.
            if (pLast != DateTime.MinValue && dt < 1.4) return;
            Process[] all = Process.GetProcesses();
            Dictionary<int, TimeSpan> newPrev = new Dictionary<int, TimeSpan>();
            List<string[]> rows = new List<string[]>();
            List<double> sortk = new List<double>();
            int cores = Math.Max(1, Environment.ProcessorCount);
            int selfPid = Process.GetCurrentProcess().Id;
            int srvPid = -1;
            try { if (server != null && !server.HasExited) srvPid = server.Id; } catch { }
            int threads = 0;
            foreach (Process p in all)
            {
                try
                {
                    int pid = p.Id; long ws = p.WorkingSet64;
                    try { threads += p.Threads.Count; } catch { }
                    double pct = 0;
                    try
                    {
                        TimeSpan cpu = p.TotalProcessorTime;
                        newPrev[pid] = cpu;
                        TimeSpan prev;
                        // CPU percent is the CPU time used divided by wall time and core count.
                        // For example, 0.5 s over 2 s on 4 cores gives 100·0.5/2/4 = 6.25 %. A
                        // process with no previous entry shows 0 on its first sample.
                        if (pLast != DateTime.MinValue && dt > 0 && pPrev.TryGetValue(pid, out prev))
                            pct = 100.0 * (cpu - prev).TotalSeconds / dt / cores;
                    }
                    catch { }                                                  // хандаж чадахгүй процесс
                    // Clamps negative values to 0.
                    if (pct < 0) pct = 0;
                    // This app and its llama-server get "1" in the fifth cell and fixed display
                    // names in place of their process names.
                    bool isEltenix = pid == selfPid || pid == srvPid;
                    string pname = p.ProcessName;
                    if (pid == selfPid) pname = "ObviNex";
                    else if (pid == srvPid) pname = "llama-server (AI загвар)";
                    // The cells are display name, percent text, MB text, pid, own-process flag,
                    // raw percent and raw MB.
                    rows.Add(new string[] { pname, pct.ToString("0.0") + "%", (ws / (1024 * 1024)) + " MB", pid.ToString(), isEltenix ? "1" : "0", pct.ToString("0.0"), (ws / (1024 * 1024)).ToString() });
                    // CPU dominates the sort key (×1000) and memory only breaks ties. For example,
                    // 2.0 % with 512 MB gives 2000 + 0.00512.
                    sortk.Add(pct * 1000 + ws / 1048576.0 / 100000.0);
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Replacing the map drops processes that have exited.
            pPrev = newPrev; pLast = now;
            string[][] arr = rows.ToArray();
            double[] key = sortk.ToArray();
            // Array.Sort orders the rows by their keys ascending, and the reverse makes it
            // descending, so the first ten are the busiest.
            Array.Sort(key, arr);
            Array.Reverse(arr);
            List<string[]> topN = new List<string[]>();
            for (int i = 0; i < arr.Length && topN.Count < 10; i++) topN.Add(arr[i]);
            Stats.Procs = topN;
            Stats.ProcCount = all.Length;
            Stats.ThreadCount = threads;
        }
        catch { }
    }

    /// <summary>
    /// Runs each second. The rolling series are fed even while the status panel is hidden, so
    /// charts have history when it opens.
    /// </summary>
    void SampleStats()
    {
        try
        {
            Stats.Push(Stats.Cpu, Sys.Cpu());
            double tot, used; float pctRam; Sys.Ram(out tot, out used, out pctRam);
            Stats.Push(Stats.Ram, pctRam);
            long mb = 0;
            try { mb += Process.GetCurrentProcess().WorkingSet64; } catch { }
            try { if (server != null && !server.HasExited) mb += server.WorkingSet64; } catch { }
            // Sums the working sets of this process and the server, in MB.
            Stats.Push(Stats.Mem, mb / (1024f * 1024f));
            long cum = Interlocked.Read(ref Stats.TokCounter);
            // The counter difference over one tick is tokens per second. When idle, 0 is pushed
            // but sampTok still advances, so the next reply starts from the current count.
            float delta = busy ? (cum - sampTok) : 0;
            sampTok = cum;
            if (busy) lastLiveTps = delta;
            Stats.Push(Stats.Tps, delta);
            if (statusOpen) { SampleProcs(); RefreshStatus(); }
        }
        catch { }
    }

    /// <summary>
    /// Maps a state key to the top-bar label, the sidebar subtitle and a dot code: 2 ready, 1
    /// loading or downloading, 3 noserver or error, 0 otherwise, including "nomodel". Sending is
    /// enabled only in "ready".
    /// </summary>
    void SetState(string st, string detail)
    {
        string name, sub; int dot;
        switch (st)
        {
            // For the built-in profile, the subtitle shows the remaining daily quota out of 10.
            case "ready": name = modelName; sub = (IsPrime() ? ("Интернэт · " + PrimeLeft() + "/" + 10 + " үлдсэн") : "Бэлэн"); dot = 2; break;
            case "loading": name = "Ачаалж байна…"; sub = "Модель ачаалж байна"; dot = 1; break;
            case "downloading": name = "llama.cpp татаж байна…"; sub = "Татаж байна"; dot = 1; break;
            case "noserver": name = "llama-server олдсонгүй"; sub = "llama.cpp байхгүй"; dot = 3; break;
            case "error": name = "Ачаалж чадсангүй"; sub = "Алдаа гарлаа"; dot = 3; break;
            default: name = "Модель сонгоогүй"; sub = "Модель сонгоно уу"; dot = 0; break;
        }
        view.ShowInstall = IsPrime();
        view.SetState(st, detail);
        top.Status = name; top.Dot = dot;
        side.Dot = dot; side.StateText = sub; side.ModelName = modelName.Length > 0 ? modelName : "Модель сонгоогүй";
        comp.CanSend = (st == "ready");
        side.Invalidate(); top.Invalidate(); comp.Invalidate();
    }

    bool IsPrime() { return api != null && api.Id == "prime"; }
    bool PrimeReady() { return false; }
    /// <summary>
    /// Quota resets daily: when the stored day differs from today's yyyy-MM-dd, PrimeUsed returns
    /// to 0. The reset is only persisted by a later cfg.Save. For example, PrimeUsed 7 gives 3
    /// left, and 12 gives 0.
    /// </summary>
    int PrimeLeft() { string d = DateTime.Now.ToString("yyyy-MM-dd"); if (cfg.PrimeDay != d) { cfg.PrimeDay = d; cfg.PrimeUsed = 0; } return Math.Max(0, 10 - cfg.PrimeUsed); }

    // Суулгасан загвар: %AppData%\BataAiStudio\models\*.gguf
    string ModelsDir()
    {
        // The folder is dataDir\models. It is created on every call, and errors are ignored so
        // callers still get the path.
        string d = Path.Combine(dataDir, "models");
        try { Directory.CreateDirectory(d); } catch { }
        // Өмнөх суулгалтын _N2 → _N0.2 шилжилт
        try
        {
            string legacy = Path.Combine(d, "EltenixAi_N2.gguf"), current = Path.Combine(d, "EltenixAi_N0.2.gguf");
            if (File.Exists(legacy) && !File.Exists(current)) File.Move(legacy, current);
        }
        catch { }
        return d;
    }

    void OpenStore()
    {
        // The store is blocked while generating or loading. A non-empty path returned with OK is
        // loaded as a local model.
        if (busy || loading) return;
        using (ModelStoreForm f = new ModelStoreForm(ModelsDir()))
        {
            if (f.ShowDialog(this) == DialogResult.OK && f.ChosenPath.Length > 0) LoadModel(f.ChosenPath);
        }
    }

    // .exe-нд llama.cpp дотор нь суусан (llama.zip) бол эхний ачаалалт дээр нь
    // задалж, дараачийнх шууд ажиллана. Зөвхөн нэг удаа.
    bool EnsureEmbeddedLlama()
    {
        try
        {
            // Returns false when the assembly carries no resource with this name.
            Stream zs = Assembly.GetExecutingAssembly().GetManifestResourceStream("llama.zip");
            if (zs == null) return false;
            view.SetState("downloading", "Анхны бэлтгэл хийж байна… (зөвхөн нэг удаа)");
            // This runs on the UI thread, so Update forces the message to paint before the
            // blocking extraction starts.
            view.Update();
            string dest = Path.Combine(dataDir, "llama");
            // ExtractToDirectory throws on files that already exist, so any earlier folder is
            // removed first. Startup calls this only when FindServer finds nothing, and
            // dataDir\llama is one of the places FindServer searches afterwards.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.CreateDirectory(dest);
            using (zs)
            using (ZipArchive za = new ZipArchive(zs, ZipArchiveMode.Read))
                za.ExtractToDirectory(dest);
            Stats.Log("llama.cpp задарлаа");
            return true;
        }
        catch (Exception ex) { Stats.Log("llama.cpp задлах алдаа: " + ex.Message); return false; }
    }

    /// <summary>
    /// Runs at first show and again after PickServer and a successful download. It makes sure a
    /// server binary exists, then tries, in order: the saved API, the last local model, the
    /// built-in profile, and finally a noserver or nomodel screen.
    /// </summary>
    void Startup()
    {
        if (FindServer() == null) EnsureEmbeddedLlama();
        string auto = "";
        // The file holds only a model path. Any read error leaves it empty, so nothing auto-loads.
        try { if (File.Exists(cfgPath)) auto = File.ReadAllText(cfgPath, Encoding.UTF8).Trim(); } catch { }
        // Сүүлд сонгосон API → түлхүүр оруулсан API
        if (cfg.ActiveApi == "prime")
        {
            if (PrimeReady()) { UseApi(prime, false); return; }
        }
        else if (!string.IsNullOrEmpty(cfg.ActiveApi))
        {
            ApiProfile ap = FindApi(cfg.ActiveApi);
            if (ap != null) { UseApi(ap, false); return; }
        }
        // A remembered model auto-loads only when the file still exists and a server binary was
        // found.
        if (auto.Length > 0 && File.Exists(auto) && FindServer() != null) { LoadModel(auto); return; }
        if (PrimeReady()) { UseApi(prime, false); return; }
        if (FindServer() == null) SetState("noserver", ""); else SetState("nomodel", "");
    }

    /// <summary>
    /// A linear search of cfg.Apis by Id. It returns null for an unknown id, which includes the
    /// built-in profile since it is not in that list.
    /// </summary>
    ApiProfile FindApi(string id)
    {
        foreach (ApiProfile a in cfg.Apis) if (a.Id == id) return a;
        return null;
    }

    /// <summary>
    /// Switching to an API kills the local server because the two modes are exclusive. ready is set
    /// at once, with no connection test. Startup passes save=false because the choice is already
    /// persisted.
    /// </summary>
    void UseApi(ApiProfile ap, bool save)
    {
        if (busy || loading) return;
        StopServer();                       // локал серверийг зогсоо
        api = ap; ready = true;
        // The built-in profile shows its name only. Other profiles append their model when one is
        // set.
        modelName = ap.Id == "prime" ? ap.Name : (ap.Name + (ap.Model.Length > 0 ? " · " + ap.Model : ""));
        cfg.ActiveApi = ap.Id;
        if (save) cfg.Save(settingsPath);
        SetState("ready", "");
        comp.Box.Focus();
    }

    /// <summary>
    /// Saves the edited profile list and any profile chosen in the dialog, then re-selects the
    /// active profile if it still exists. If the active profile was deleted, the app falls back to
    /// no model. The built-in profile is not in cfg.Apis, so FindApi misses it and it stays in use.
    /// </summary>
    void ManageApis()
    {
        using (ApiForm f = new ApiForm(cfg))
        {
            if (f.ShowDialog(this) != DialogResult.OK) return;
            cfg.Apis = f.Result;
            if (f.UseId.Length > 0) cfg.ActiveApi = f.UseId;
            cfg.Save(settingsPath);
        }
        // The list is saved even while busy, but switching waits because UseApi also refuses then.
        if (busy || loading) return;
        // Идэвхтэй API устгагдсан эсэх
        ApiProfile keep = FindApi(cfg.ActiveApi ?? "");
        if (keep != null) { UseApi(keep, false); return; }
        if (api != null && api.Id != "prime") { api = null; ready = false; modelName = ""; cfg.ActiveApi = ""; cfg.Save(settingsPath); SetState("nomodel", ""); }
    }

    /// <summary>
    /// The ids are "status", "new", "model", "settings", "chat:N" and "del:N". Every command except
    /// settings and model closes the status panel first.
    /// </summary>
    void OnSide(string id)
    {
        if (id == "status") { ShowStatus(!statusOpen); return; }
        if (statusOpen && id != "settings" && id != "model") ShowStatus(false);
        if (id == "new") { NewChat(); return; }
        if (id == "model") { PickModel(); return; }
        if (id == "settings") { ShowSettings(); return; }
        if (id.StartsWith("chat:"))
        {
            // Switching chats stops a running reply. The finish step in Generate checks owner ==
            // cur before refreshing, so a reply that finishes later does not repaint the wrong
            // chat.
            int i = int.Parse(id.Substring(5));
            if (i >= 0 && i < chats.Count && chats[i] != cur)
            {
                if (busy) StopGen();
                cur = chats[i]; view.SetMessages(cur.Msgs);
                RefreshAll(); comp.Box.Focus();
            }
        }
        else if (id.StartsWith("del:"))
        {
            int i = int.Parse(id.Substring(4));
            if (i >= 0 && i < chats.Count)
            {
                Chat c = chats[i];
                if (busy && c == cur) StopGen();
                chats.RemoveAt(i);
                // Deleting the open chat replaces it with a fresh chat that is not in the list.
                if (c == cur) { cur = new Chat(); view.SetMessages(cur.Msgs); }
                SaveChats(); RefreshAll();
            }
        }
    }

    void OnTop(string id)
    {
        if (id == "toggle") { sideOpen = !sideOpen; Relayout(); }
        else if (id == "model") PickModel();
    }

    /// <summary>
    /// Code-block commands keep the form "prefix:message:block" and go to CodeCommand;
    /// "att:message:attachment" goes to OpenAttachment.
    /// </summary>
    void OnView(string id)
    {
        if (id == "pickmodel") PickModel();
        else if (id == "download") DownloadLlama();
        else if (id == "pickserver") PickServer();
        else if (id == "install") OpenStore();
        else if (id.StartsWith("chip:")) SendText(id.Substring(5));
        else if (id.StartsWith("cs:") || id.StartsWith("ce:") || id.StartsWith("ca:") || id.StartsWith("cr:") || id.StartsWith("ax:")) CodeCommand(id);
        else if (id.StartsWith("saveall:")) { int mi; if (int.TryParse(id.Substring(8), out mi)) SaveAllCode(mi); }
        else if (id.StartsWith("att:")) OpenAttachment(id);
    }

    /// <summary>
    /// The new chat joins the list only when its first message is sent, through SendText.
    /// </summary>
    void NewChat()
    {
        if (busy) StopGen();
        cur = new Chat();
        view.SetMessages(cur.Msgs);
        RefreshAll();
        comp.Box.Focus();
    }

    void ShowSettings()
    {
        using (SettingsForm f = new SettingsForm(cfg))
        {
            if (f.ShowDialog(this) != DialogResult.OK) return;
            // These comparisons run before cfg is replaced, because afterwards the old values are
            // gone.
            bool ctxChanged = f.Result.Ctx != cfg.Ctx;
            bool appearChanged = f.Result.Theme != cfg.Theme || f.Result.Effects != cfg.Effects;
            cfg = f.Result;
            TypingSound.Enabled = cfg.Sound;
            Gfx.Fx = cfg.Effects;
            if (appearChanged) ApplyTheme();
            if (!cfg.Sound) TypingSound.Stop();
            cfg.Save(settingsPath);
            // Opening the API manager from settings skips the model reload.
            if (f.OpenApis) { ManageApis(); return; }
            // llama-server gets the context size as -c at launch, so a new size means restarting a
            // local model. API mode is unaffected.
            if (ctxChanged && api == null && !busy && !loading && modelPath.Length > 0 && File.Exists(modelPath))
                LoadModel(modelPath);    // контекстийн хэмжээ өөрчлөгдвөл дахин ачаална
        }
    }

    /// <summary>
    /// Writes the chats in list order, at most the first 60; the rest are not saved. New chats are
    /// inserted at the front. Keys are shortened to r, t and a, and the attachment list is written
    /// only when present. Write errors are ignored.
    /// </summary>
    void SaveChats()
    {
        try
        {
            List<object> arr = new List<object>();
            int n = 0;
            foreach (Chat c in chats)
            {
                // The post-increment lets indexes 0–59 through and breaks on the 61st chat.
                if (n++ >= 60) break;
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["title"] = c.Title;
                List<object> msgs = new List<object>();
                foreach (Msg m in c.Msgs)
                {
                    Dictionary<string, object> mo = new Dictionary<string, object>();
                    mo["r"] = m.Role; mo["t"] = m.Text;
                    if (m.Atts.Count > 0)
                    {
                        List<object> al = new List<object>();
                        foreach (Att a in m.Atts) al.Add(a.ToDict());
                        mo["a"] = al;
                    }
                    msgs.Add(mo);
                }
                o["msgs"] = msgs;
                arr.Add(o);
            }
            File.WriteAllText(chatsPath, js.Serialize(arr), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Loads leniently. Non-object entries are skipped, a missing role becomes "user", missing text
    /// becomes empty, and chats without messages are dropped. An exception stops the load, but
    /// chats read so far stay.
    /// </summary>
    void LoadChats()
    {
        try
        {
            if (!File.Exists(chatsPath)) return;
            IList arr = js.DeserializeObject(File.ReadAllText(chatsPath, Encoding.UTF8)) as IList;
            if (arr == null) return;
            foreach (object o in arr)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                Chat c = new Chat();
                if (d.ContainsKey("title") && d["title"] != null) c.Title = d["title"].ToString();
                IList msgs = d.ContainsKey("msgs") ? d["msgs"] as IList : null;
                if (msgs != null)
                    foreach (object mo in msgs)
                    {
                        Dictionary<string, object> md = mo as Dictionary<string, object>;
                        if (md == null) continue;
                        Msg m = new Msg();
                        m.Role = (md.ContainsKey("r") ? md["r"] as string : "user");
                        m.Text = (md.ContainsKey("t") ? md["t"] as string : "") ?? "";
                        IList attsL = md.ContainsKey("a") ? md["a"] as IList : null;
                        if (attsL != null)
                            foreach (object aa in attsL)
                            {
                                Dictionary<string, object> ad = aa as Dictionary<string, object>;
                                if (ad != null) m.Atts.Add(Att.FromDict(ad));
                            }
                        c.Msgs.Add(m);
                    }
                if (c.Msgs.Count > 0) chats.Add(c);
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds a context menu at the cursor. It lists the store, a local-file picker, catalogue
    /// models already in the models folder, the built-in profile when available, every API profile
    /// and the API manager. Checkmarks show the current choice.
    /// </summary>
    void PickModel()
    {
        if (busy || loading) return;
        ContextMenuStrip cm = Menus.Create();
        ToolStripMenuItem store = new ToolStripMenuItem("Eltenix загвар суулгах…");
        store.Click += delegate { OpenStore(); };
        cm.Items.Add(store);
        ToolStripMenuItem loc = new ToolStripMenuItem("Локал GGUF модель сонгох…");
        loc.Click += delegate { PickLocalModel(); };
        cm.Items.Add(loc);
        bool anyInstalled = false;
        foreach (EltenixModel m in EltenixConfig.Models)
            if (File.Exists(Path.Combine(ModelsDir(), m.FileName))) anyInstalled = true;
        if (PrimeReady() || anyInstalled)
        {
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(Menus.Header("ELTENIX ЗАГВАР"));
        }
        if (PrimeReady())
        {
            ToolStripMenuItem it = new ToolStripMenuItem("Prime_Eltenix Internet  ·  интернэт (өдөрт " + 10 + ")");
            it.Checked = IsPrime();
            it.Click += delegate { UseApi(prime, true); };
            cm.Items.Add(it);
        }
        foreach (EltenixModel m in EltenixConfig.Models)
        {
            // p is declared inside the loop body, so each item's click handler captures its own
            // path.
            string p = Path.Combine(ModelsDir(), m.FileName);
            if (File.Exists(p))
            {
                ToolStripMenuItem it = new ToolStripMenuItem(m.Name + "  ·  суулгасан");
                it.Checked = api == null && modelPath == p;
                it.Click += delegate { LoadModel(p); };
                cm.Items.Add(it);
            }
        }
        cm.Items.Add(new ToolStripSeparator());
        cm.Items.Add(Menus.Header("API ХОЛБОЛТ"));
        foreach (ApiProfile ap in cfg.Apis)
        {
            string label = ap.Name + (ap.Model.Length > 0 ? "  ·  " + ap.Model : "  (тохируулаагүй)");
            ToolStripMenuItem it = new ToolStripMenuItem(label);
            it.Checked = api != null && api.Id == ap.Id;
            // A profile missing its key or model opens the manager instead of being used.
            it.Click += delegate { if (ap.Key.Length > 0 && ap.Model.Length > 0) UseApi(ap, true); else ManageApis(); };
            cm.Items.Add(it);
        }
        ToolStripMenuItem man = new ToolStripMenuItem("API түлхүүр / загвар тохируулах…");
        man.Click += delegate { ManageApis(); };
        cm.Items.Add(man);
        Menus.Finish(cm);
        cm.Show(Cursor.Position);
    }

    void PickLocalModel()
    {
        if (busy || loading) return;
        // Checks for a server before showing the file dialog, since a model cannot run without
        // one.
        if (FindServer() == null) { SetState("noserver", ""); return; }
        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Title = "GGUF модель сонгох";
            d.Filter = "GGUF (*.gguf)|*.gguf";
            if (d.ShowDialog(this) == DialogResult.OK) LoadModel(d.FileName);
        }
    }

    void PickServer()
    {
        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Title = "llama-server.exe сонгох";
            d.Filter = "llama-server.exe|llama-server.exe|EXE (*.exe)|*.exe";
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                // The chosen path is the first thing FindServer checks, and Startup then runs
                // again with it.
                cfg.Server = d.FileName;
                cfg.Save(settingsPath);
                Startup();
            }
        }
    }

    /// <summary>
    /// Search order: the configured path, then llama-server.exe beside the app, then each root in
    /// turn, first directly and then recursively. The first hit wins, and null means none was
    /// found. Errors in the recursive search skip that root.
    /// </summary>
    string FindServer()
    {
        if (!string.IsNullOrEmpty(cfg.Server) && File.Exists(cfg.Server)) return cfg.Server;

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string direct = Path.Combine(baseDir, "llama-server.exe");
        if (File.Exists(direct)) return direct;

        string[] roots = new string[]
        {
            Path.Combine(baseDir, "llama"),
            Path.Combine(baseDir, "dist", "llama"),
            Path.Combine(dataDir, "llama")
        };
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            string deep = Path.Combine(root, "llama-server.exe");
            if (File.Exists(deep)) return deep;
            try
            {
                string[] hits = Directory.GetFiles(root, "llama-server.exe", SearchOption.AllDirectories);
                if (hits.Length > 0) return hits[0];
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Binding port 0 on loopback lets the OS pick a free port. The listener is stopped at once and
    /// the number is passed to llama-server.
    /// </summary>
    int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>
    /// server is cleared even if Kill fails. A pending health check then sees proc != server and
    /// discards its result.
    /// </summary>
    void StopServer()
    {
        try { if (server != null && !server.HasExited) server.Kill(); } catch { }
        server = null;
    }

    /// <summary>
    /// Switches to local mode. It clears the API choice, including the persisted one, so the next
    /// startup does not reopen the API. Then it launches llama-server bound to loopback on a fresh
    /// port, with the configured context size, and polls its /health endpoint on a background
    /// thread.
    /// </summary>
    void LoadModel(string path)
    {
        StopServer();
        ready = false;
        api = null;
        if (!string.IsNullOrEmpty(cfg.ActiveApi)) { cfg.ActiveApi = ""; cfg.Save(settingsPath); }
        string exe = FindServer();
        if (exe == null)
        {
            SetState("noserver", "");
            return;
        }

        // Cleared again either when the launch throws or in the health thread's UI callback.
        loading = true;
        modelPath = path;
        modelName = Path.GetFileNameWithoutExtension(path);
        SetState("loading", modelName);

        port = FreePort();
        var psi = new ProcessStartInfo(exe, "-m \"" + path + "\" --host 127.0.0.1 --port " + port + " -c " + cfg.Ctx);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // The last 40 stderr lines are kept under lock to explain a failed start. stdout is read
        // and discarded so the redirected pipe does not fill.
        psi.RedirectStandardError = true;
        psi.RedirectStandardOutput = true;
        psi.WorkingDirectory = Path.GetDirectoryName(exe);

        List<string> errLines = new List<string>();
        Process proc;
        try
        {
            proc = new Process();
            proc.StartInfo = psi;
            proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                lock (errLines)
                {
                    errLines.Add(e.Data);
                    if (errLines.Count > 40) errLines.RemoveAt(0);
                }
            };
            proc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
            proc.Start();
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();
        }
        catch (Exception ex)
        {
            loading = false;
            SetState("error", ex.Message);
            return;
        }
        server = proc;

        // Locals are captured so that a later LoadModel changing port or server does not affect
        // this thread.
        int pt = port, started = Environment.TickCount;
        Thread th = new Thread(delegate()
        {
            bool ok = false;
            // Makes up to 900 attempts with a 500 ms sleep, so at least 450 s, plus up to 2 s for
            // each timed-out request. It ends early if the process exits. On success LoadMs
            // records the startup time.
            for (int i = 0; i < 900; i++)
            {
                bool dead = false;
                try { dead = proc.HasExited; } catch { }
                if (dead) break;
                try
                {
                    HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + pt + "/health");
                    r.Proxy = null; r.Timeout = 2000;
                    using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                        if (resp.StatusCode == HttpStatusCode.OK) { ok = true; Stats.LoadMs = Environment.TickCount - started; break; }
                }
                catch { }
                System.Threading.Thread.Sleep(500);
            }
            string detail = "";
            // Uses the newest stderr line containing "error", otherwise the last line, otherwise a
            // generic message.
            if (!ok)
            {
                lock (errLines)
                {
                    for (int i = errLines.Count - 1; i >= 0; i--)
                        if (errLines[i].IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) { detail = errLines[i]; break; }
                    if (detail.Length == 0 && errLines.Count > 0) detail = errLines[errLines.Count - 1];
                }
                if (detail.Length == 0) detail = "Сервер асахгүй байна. Visual C++ Redistributable суулгаад үзнэ үү.";
            }
            UI(delegate
            {
                // Ignored if another LoadModel or StopServer replaced the server meanwhile. In
                // that case loading stays as the newer call set it.
                if (proc != server) return;
                loading = false;
                if (ok)
                {
                    ready = true;
                    SetState("ready", "");
                    // The path is remembered in cfgPath only after a successful start.
                    try { File.WriteAllText(cfgPath, path, Encoding.UTF8); } catch { }
                    comp.Box.Focus();
                }
                else SetState("error", detail);
            });
        });
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>
    /// Writes and deletes a ".w" probe in the app's llama folder and falls back to dataDir\llama
    /// when that fails. FindServer searches both places.
    /// </summary>
    string WritableLlamaDir()
    {
        string inApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "llama");
        try
        {
            Directory.CreateDirectory(inApp);
            string test = Path.Combine(inApp, ".w"); File.WriteAllText(test, "x"); File.Delete(test);
            return inApp;
        }
        catch { }
        return Path.Combine(dataDir, "llama");
    }

    /// <summary>
    /// Runs on a background thread. It lists the last 12 llama.cpp releases from the GitHub API,
    /// downloads the first suitable Windows zip to the temp folder, unpacks it into
    /// WritableLlamaDir and re-runs Startup on the UI thread.
    /// </summary>
    void DownloadLlama()
    {
        if (downloading) return;
        downloading = true;
        SetState("downloading", "Хайж байна…");
        Thread th = new Thread(delegate()
        {
            string err = null;
            try
            {
                // Sets TLS 1.2 for the whole process before contacting the GitHub API.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string dest = WritableLlamaDir();
                string json;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers["User-Agent"] = "ObviNex";
                    json = wc.DownloadString("https://api.github.com/repos/ggml-org/llama.cpp/releases?per_page=12");
                }
                IList rels = js.DeserializeObject(json) as IList;
                string url = null;
                // Releases form the outer loop, so the newest release with any match wins. Within
                // a release, patterns are tried in order: the CPU build, then AVX2, then any x64
                // Windows zip that is not a CUDA, HIP, SYCL, OpenCL or ARM64 build.
                string[] patterns = { "win-cpu-x64.*\\.zip$", "win-avx2-x64.*\\.zip$", "win-(?!.*(cuda|hip|sycl|opencl|arm64)).*x64.*\\.zip$" };
                if (rels != null)
                    foreach (object r in rels)
                    {
                        Dictionary<string, object> rel = r as Dictionary<string, object>;
                        if (rel == null || !rel.ContainsKey("assets")) continue;
                        IList assets = rel["assets"] as IList;
                        if (assets == null) continue;
                        foreach (string pat in patterns)
                        {
                            foreach (object a in assets)
                            {
                                Dictionary<string, object> asset = a as Dictionary<string, object>;
                                if (asset == null) continue;
                                string name = asset["name"] as string;
                                if (name == null) continue;
                                // Only assets whose names start with "llama" are considered.
                                if (!name.StartsWith("llama")) continue;
                                if (!Regex.IsMatch(name, pat)) continue;
                                url = (string)asset["browser_download_url"];
                                break;
                            }
                            if (url != null) break;
                        }
                        if (url != null) break;
                    }
                if (url == null) throw new Exception("Тохирох llama.cpp файл олдсонгүй.");

                string tmp = Path.Combine(Path.GetTempPath(), "llama-bin.zip");
                if (File.Exists(tmp)) File.Delete(tmp);
                using (WebClient wc = new WebClient())
                {
                    wc.Headers["User-Agent"] = "ObviNex";
                    // The async download reports progress events while this thread blocks on the
                    // event. A download error is captured and rethrown here.
                    ManualResetEvent done = new ManualResetEvent(false);
                    Exception fail = null;
                    DateTime dlStart = DateTime.Now;
                    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                    {
                        int pc = e.ProgressPercentage;
                        // Elapsed time is floored at 0.5 s to avoid dividing by zero and early
                        // spikes. For example, 3 MB after 0.2 s reports 6 MB/s.
                        double el = Math.Max(0.5, (DateTime.Now - dlStart).TotalSeconds);
                        double spd = e.BytesReceived / el;
                        string info = pc + "%  ·  " + CodeUtil.Size(e.BytesReceived) + " / " + CodeUtil.Size(e.TotalBytesToReceive) +
                            "  ·  " + CodeUtil.Size((long)spd) + "/с  ·  үлдсэн " +
                            Fmt.Eta((e.TotalBytesToReceive - e.BytesReceived) / Math.Max(1, spd));
                        UI(delegate
                        {
                            // Progress posted after downloading was cleared is ignored.
                            if (!downloading) return;
                            Stats.DlLabel = "llama.cpp";
                            Stats.DlPercent = pc; Stats.DlInfo = info;
                            view.Progress = pc; view.SetState("downloading", info);
                        });
                    };
                    wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e) { fail = e.Error; done.Set(); };
                    wc.DownloadFileAsync(new Uri(url), tmp);
                    done.WaitOne();
                    if (fail != null) throw fail;
                }
                Stats.DlPercent = -1;
                UI(delegate { view.SetState("downloading", "Задалж байна…"); });
                // The destination is emptied first because ExtractToDirectory throws on existing
                // files.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                ZipFile.ExtractToDirectory(tmp, dest);
                try { File.Delete(tmp); } catch { }
            }
            catch (Exception ex) { err = ex.Message; }
            UI(delegate
            {
                downloading = false;
                Stats.DlPercent = -1;
                if (err != null)
                {
                    SetState("noserver", "");
                    view.SetState("noserver", "");
                    MessageBox.Show(this, "llama.cpp татаж чадсангүй:\n" + err +
                        "\n\nИнтернэт холболтоо шалгаад дахин оролдоно уу, эсвэл llama-server.exe-г гараар сонгоно уу.",
                        "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else Startup();
            });
        });
        th.IsBackground = true;
        th.Start();
    }

    // ---------------- Яриа ----------------
    void StopGen()
    {
        // Sets the flag and aborts the request, so a read blocked on the stream returns with an
        // exception. Generate ignores that error because stop is set.
        if (!busy) return;
        stop = true;
        TypingSound.Stop();
        try { if (req != null) req.Abort(); } catch { }
    }

    /// <summary>
    /// Swaps the pending text out under the lock and appends it outside the lock, so the generator
    /// thread is held only briefly. Dirty tells the view the message text changed.
    /// </summary>
    void FlushPending()
    {
        string txt;
        lock (pend)
        {
            if (pend.Length == 0)
            {
                // With nothing pending, the typing sound stops after 900 ms of silence.
                if (TypingSound.IsPlaying && Environment.TickCount - lastTokTick > 900) TypingSound.Stop();
                return;
            }
            txt = pend.ToString(); pend.Length = 0;
        }
        if (streaming != null)
        {
            lastTokTick = Environment.TickCount;
            // The sound starts only for visible characters while generating.
            if (busy && txt.Trim().Length > 0) TypingSound.Start();
            streaming.Text += txt;
            streaming.Dirty = true;
            view.ContentChanged();
        }
    }

    // ---------------- Файл ----------------
    void ShowAttachMenu()
    {
        // The attach menu offers files, a folder, a blank editor and opening a file in the editor.
        ContextMenuStrip cm = Menus.Create();
        ToolStripMenuItem af = new ToolStripMenuItem("Файл хавсаргах…    Ctrl+O");
        af.Click += delegate { AttachFiles(); };
        cm.Items.Add(af);
        ToolStripMenuItem af2 = new ToolStripMenuItem("Хавтас хавсаргах…");
        af2.Click += delegate { AttachFolder(); };
        cm.Items.Add(af2);
        cm.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem nc = new ToolStripMenuItem("Шинэ код бичих (засварлагч)…");
        nc.Click += delegate { OpenEditor("", "", ""); };
        cm.Items.Add(nc);
        ToolStripMenuItem df = new ToolStripMenuItem("Файлыг засварлагчаар нээх…");
        df.Click += delegate { EditFile(); };
        cm.Items.Add(df);
        Menus.Finish(cm);
        cm.Show(Cursor.Position);
    }

    void AttachFiles()
    {
        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Title = "Хавсаргах файл сонгох";
            d.Filter = "Бүх файл (*.*)|*.*";
            d.Multiselect = true;
            if (d.ShowDialog(this) == DialogResult.OK) AddPaths(d.FileNames);
        }
    }

    void AttachFolder()
    {
        using (FolderBrowserDialog d = new FolderBrowserDialog())
        {
            d.Description = "Хавсаргах хавтсаа сонгоно уу (доторх код, текст файлуудыг авна)";
            // A folder is passed as a single path, and AddPaths expands it.
            if (d.ShowDialog(this) == DialogResult.OK) AddPaths(new string[] { d.SelectedPath });
        }
    }

    void EditFile()
    {
        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Title = "Засварлах файл сонгох";
            d.Filter = "Бүх файл (*.*)|*.*";
            if (d.ShowDialog(this) != DialogResult.OK) return;
            string err;
            // Files.Read returns null and fills err when the file cannot be used. The message is
            // shown as is.
            Att a = Files.Read(d.FileName, out err);
            if (a == null) { MessageBox.Show(this, err, "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            OpenEditor(a.FilePath, a.Content, a.Name);
        }
    }

    // Адил замтай файлыг дахин нэмэхгүй.
    bool AddAtt(Att a)
    {
        // Attachments with an empty FilePath, such as editor text, are never treated as
        // duplicates.
        if (a.FilePath.Length > 0) foreach (Att x in comp.Atts) if (x.FilePath == a.FilePath) return false;
        comp.Atts.Add(a);
        return true;
    }

    void AddPaths(string[] paths)
    {
        if (paths == null) return;
        List<string> problems = new List<string>();
        foreach (string p in paths)
        {
            if (comp.Atts.Count >= MaxAtts) { problems.Add("Хамгийн ихдээ " + MaxAtts + " файл хавсаргана."); break; }
            if (Directory.Exists(p))
            {
                string root = p.TrimEnd('\\', '/');
                string folderName = Path.GetFileName(root);
                // When GetFileName returns empty, as for a drive root, the trimmed path itself is
                // used as the name.
                if (folderName.Length == 0) folderName = root;
                List<string> all = new List<string>();
                Files.Collect(p, all, 0);
                int added = 0;
                foreach (string fp in all)
                {
                    if (comp.Atts.Count >= MaxAtts) break;
                    if (Files.IsBinaryExt(fp)) continue;
                    string err;
                    Att a = Files.Read(fp, out err);
                    if (a == null) continue;
                    a.Name = folderName + "/" + fp.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
                    if (AddAtt(a)) added++;
                }
                if (added == 0) problems.Add(folderName + ": хавтаснаас текст/код файл олдсонгүй.");
            }
            else
            {
                string err;
                Att a = Files.Read(p, out err);
                if (a == null) { problems.Add(err); continue; }
                AddAtt(a);
            }
        }
        comp.AttsChanged();
        comp.Box.Focus();
        if (problems.Count > 0)
            MessageBox.Show(this, string.Join("\n", problems.ToArray()), "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Shows the modal code editor. If the user asks the AI about the result, any pending
    /// attachment with the same path is replaced by the edited text, and the instruction is sent at
    /// once.
    /// </summary>
    void OpenEditor(string path, string text, string name)
    {
        using (CodeForm f = new CodeForm(path, text, name))
        {
            f.ShowDialog(this);
            if (!f.AskAi) return;
            Att edited = new Att();
            edited.FilePath = f.FilePath;
            edited.Name = f.DisplayName;
            edited.Content = f.Content;
            // Size is the UTF-8 byte count of the edited text.
            edited.Size = Encoding.UTF8.GetByteCount(edited.Content);
            if (edited.FilePath.Length > 0)
                comp.Atts.RemoveAll(new Predicate<Att>(delegate (Att x) { return x.FilePath == edited.FilePath; }));
            comp.Atts.Add(edited);
            comp.AttsChanged();
            SendText(f.Instruction);
        }
    }

    /// <summary>
    /// The id is "att:message:attachment". The editor gets the file's current contents when it can
    /// still be read, otherwise the snapshot stored with the message.
    /// </summary>
    void OpenAttachment(string id)
    {
        string[] parts = id.Split(':');
        int mi, ai;
        if (parts.Length != 3 || !int.TryParse(parts[1], out mi) || !int.TryParse(parts[2], out ai)) return;
        if (mi < 0 || mi >= cur.Msgs.Count) return;
        List<Att> atts = cur.Msgs[mi].Atts;
        if (ai < 0 || ai >= atts.Count) return;
        Att a = atts[ai];
        string text = a.Content;
        if (a.FilePath.Length > 0 && File.Exists(a.FilePath))
        {
            string err;
            Att fresh = Files.Read(a.FilePath, out err);
            if (fresh != null) text = fresh.Content;
        }
        OpenEditor(a.FilePath, text, a.Name);
    }

    /// <summary>
    /// Gathers every attachment in the chat, newest message first. With a name, it tries an exact
    /// or path-suffix match in either direction, then a base-name match, and returns null if
    /// nothing fits. Without a name, it returns the attachment only when all share one FilePath,
    /// since otherwise the target is ambiguous. For example, a block named "ui/main.cs" matches
    /// "app/ui/main.cs" through the "/ui/main.cs" suffix.
    /// </summary>
    Att FindTarget(string name)
    {
        List<Att> all = new List<Att>();
        for (int i = cur.Msgs.Count - 1; i >= 0; i--)
            foreach (Att a in cur.Msgs[i].Atts) all.Add(a);
        if (name.Length > 0)
        {
            string n = name.Replace('\\', '/').ToLowerInvariant();
            foreach (Att a in all)
            {
                string an = a.Name.Replace('\\', '/').ToLowerInvariant();
                if (an == n || an.EndsWith("/" + n) || n.EndsWith("/" + an)) return a;
            }
            string bn = Path.GetFileName(n);
            foreach (Att a in all)
            {
                if (Path.GetFileName(a.Name.Replace('\\', '/')).ToLowerInvariant() == bn) return a;
            }
            return null;
        }
        Att first = null;
        foreach (Att a in all)
        {
            if (first == null) first = a;
            else if (a.FilePath != first.FilePath) return null;
        }
        return first;
    }

    /// <summary>
    /// True only when the block resolves to an attachment that came from a file on disk.
    /// </summary>
    bool HasApplyTarget(string name)
    {
        Att t = FindTarget(name ?? "");
        return t != null && t.FilePath.Length > 0;
    }

    /// <summary>
    /// The id is "action:message:block". cs saves a copy, ce opens the editor, ca writes over the
    /// matching attachment's file, cr runs the code in a new RunForm after CodeRunner confirms the
    /// language is installed, and ax runs an agent block by hand.
    /// </summary>
    void CodeCommand(string id)
    {
        string[] parts = id.Split(':');
        int mi, bi;
        if (parts.Length != 3 || !int.TryParse(parts[1], out mi) || !int.TryParse(parts[2], out bi)) return;
        Item it = view.GetItem(mi, bi);
        if (it == null || string.IsNullOrEmpty(it.Code)) return;

        string act = parts[0];
        if (act == "cs")
        {
            if (SaveCodeAs(it.Code, it.Name, it.Lang)) view.Flash(id, "Хадгалсан");
        }
        else if (act == "ce")
        {
            OpenEditor("", it.Code, it.Name.Length > 0 ? it.Name : ("code" + CodeUtil.ExtFor(it.Lang)));
        }
        else if (act == "ca")
        {
            if (ApplyCode(it)) view.Flash(id, "Хэрэглэсэн");
        }
        else if (act == "cr")
        {
            string lang = CodeRunner.Norm(it.Lang);
            if (lang == null) return;
            string need = CodeRunner.Missing(lang);
            if (need != null)
            {
                MessageBox.Show(this, need + "\n\nЭнэ хэлийг ажиллуулахын тулд эхлээд суулгана уу.",
                    "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RunForm rf = new RunForm(lang, it.Code);
            rf.Show(this);                  // нэг үйлдэл = нэг цонх
            view.Flash(id, "Ажиллууллаа");
        }
        else if (act == "ax")
        {
            if (AgentRun(it, true)) view.Flash(id, "Хийгдсэн");
        }
    }

    // ---------------- Агент: хэрэглэгчийн компьютер дээр үйлдэл хийх ----------------

    string Workspace()
    {
        // An empty setting means a fixed subfolder of the user's Documents folder. It is created
        // on each call.
        string wf = cfg.Workspace != null ? cfg.Workspace.Trim() : "";
        if (wf.Length == 0) wf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EltenixAI");
        try { Directory.CreateDirectory(wf); } catch { }
        return wf;
    }

    /// <summary>
    /// Returns an empty string when both permissions are off. Otherwise it describes only the block
    /// kinds the user has allowed, plus the workspace path, and SendText appends it to the system
    /// prompt.
    /// </summary>
    string AgentHint()
    {
        if (!cfg.AllowFiles && !cfg.AllowPc) return "";
        StringBuilder h = new StringBuilder();
        h.Append("\n\nЧи хэрэглэгчийн компьютер дээр үйлдэл хийж чадна (хэрэглэгч эрх олгосон). ");
        h.Append("Зөвхөн хэрэглэгч шууд хүссэн үед дараах тусгай блокийг ашигла. Нэг блок = нэг үйлдэл. Блокийн өмнө юу хийхээ нэг өгүүлбэрээр хэл.");
        if (cfg.AllowFiles)
            h.Append("\n- Файл үүсгэх: ```eltenix-file блок. Эхний мөрөнд ажлын хавтас доторх харьцангуй зам (жишээ нь app/index.html), дараагийн мөрүүдэд файлын БҮТЭН агуулга.");
        if (cfg.AllowPc)
        {
            h.Append("\n- Команд ажиллуулах (PowerShell): ```eltenix-cmd блок.");
            h.Append("\n- Програм, вэб нээх: ```eltenix-open блок, дотор нь нэг мөр: URL, файлын зам эсвэл програмын нэр (notepad, calc).");
        }
        h.Append("\nАжлын хавтас: " + Workspace() + ". Аюултай (устгах, формат хийх) үйлдэл хэзээ ч бүү санал болго.");
        return h.ToString();
    }

    /// <summary>
    /// A case-insensitive pattern match over the whole text. On a match, AgentRun asks for
    /// confirmation before running a command and refuses an open target outright.
    /// </summary>
    static bool DangerCmd(string c)
    {
        return Regex.IsMatch(c ?? "", @"(?i)(format\s+[a-z]:|diskpart|bcdedit|shutdown|\brd\s+/s|rmdir\s+/s|\bdel\s+/[sfq]|remove-item[^\n]*-recurse|reg\s+delete|cipher\s+/w|vssadmin|net\s+user|takeown|icacls|stop-computer|restart-computer|set-executionpolicy|invoke-expression|\biex\b|downloadstring|invoke-webrequest|\bcurl\b|\bwget\b)");
    }

    void Deny(string msg)
    {
        MessageBox.Show(this, msg, "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // eltenix-* блокыг биелүүлнэ.
    bool AgentRun(Item it, bool manual)
    {
        // Language and line endings are normalized first, so block tags and line splitting do not
        // depend on case or CRLF. Unknown languages fall through and return false.
        string lang = (it.Lang ?? "").ToLowerInvariant();
        string code = (it.Code ?? "").Replace("\r\n", "\n");
        try
        {
            if (lang == "eltenix-file")
            {
                if (!cfg.AllowFiles) { Deny("Файл үүсгэх эрх унтраалттай байна.\nТохиргоо → AI эрх хэсгээс асаана уу."); return false; }
                // The first line is the path, with backticks and quotes trimmed, and the rest is
                // the file body. For example, "app/index.html" becomes <workspace>\app\index.html.
                int nl = code.IndexOf('\n');
                string relRaw = (nl < 0 ? code : code.Substring(0, nl)).Trim().Trim('`', '"', '\'');
                string body = nl < 0 ? "" : code.Substring(nl + 1);
                string rel = relRaw.Replace('/', '\\').TrimStart('\\');
                // Paths that are empty, contain a colon or contain ".." are rejected before any
                // path is resolved.
                if (rel.Length == 0 || rel.IndexOf(':') >= 0 || rel.IndexOf("..", StringComparison.Ordinal) >= 0)
                { Deny("Буруу эсвэл аюултай файлын зам:\n" + rel); return false; }
                string baseDir = Path.GetFullPath(Workspace()).TrimEnd('\\');
                string full = Path.GetFullPath(Path.Combine(baseDir, rel));
                // The resolved full path must lie inside the workspace. The trailing backslash
                // keeps a sibling such as "<workspace>2" from passing the prefix check.
                if (!full.StartsWith(baseDir + "\\", StringComparison.OrdinalIgnoreCase))
                { Deny("Файл зөвхөн ажлын хавтас дотор үүснэ."); return false; }
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                if (File.Exists(full))
                {
                    // The previous contents go to .bak, which replaces any earlier backup. The new
                    // file is written without a BOM.
                    string bak = full + ".bak";
                    try { File.Copy(full, bak, true); } catch { }
                }
                File.WriteAllText(full, CodeUtil.Nl(body, true), new UTF8Encoding(false));
                Stats.Log("Файл үүсгэв: " + rel);
                try { Process.Start("explorer.exe", "/select,\"" + full + "\""); } catch { }
                return true;
            }
            if (lang == "eltenix-cmd")
            {
                if (!cfg.AllowPc) { Deny("Компьютер удирдах эрх унтраалттай байна.\nТохиргоо → AI эрх хэсгээс асаана уу."); return false; }
                if (DangerCmd(code))
                {
                    if (MessageBox.Show(this, "AI аюултай байж болох команд ажиллуулах гэж байна:\n\n" + Util.Short(code, 500) + "\n\nЗөвшөөрөх үү?",
                        "ObviNex — Анхааруулга", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
                }
                // The command opens in a PowerShell RunForm window.
                RunForm rf = new RunForm("powershell", code);
                rf.Show(this);
                Stats.Log("AI команд ажиллуулав");
                return true;
            }
            if (lang == "eltenix-open")
            {
                if (!cfg.AllowPc) { Deny("Компьютер удирдах эрх унтраалттай байна.\nТохиргоо → AI эрх хэсгээс асаана уу."); return false; }
                string target = code.Split('\n')[0].Trim();
                if (target.Length == 0) return false;
                if (DangerCmd(target)) { Deny("Аюултай байж болох тул нээхээс татгалзлаа."); return false; }
                ProcessStartInfo psi;
                // URLs, drive paths, UNC paths and existing files or folders are handed to the
                // shell as they are. Anything else is split at the first space, so "notepad
                // notes.txt" starts notepad with notes.txt as its argument.
                if (Regex.IsMatch(target, @"^(https?://|[A-Za-z]:\\|\\\\)") || File.Exists(target) || Directory.Exists(target))
                    psi = new ProcessStartInfo(target);
                else { int sp = target.IndexOf(' '); psi = sp > 0 ? new ProcessStartInfo(target.Substring(0, sp), target.Substring(sp + 1)) : new ProcessStartInfo(target); }
                psi.UseShellExecute = true;
                Process.Start(psi);
                Stats.Log("AI нээв: " + Util.Short(target, 60));
                return true;
            }
        }
        catch (Exception ex) { Deny("Үйлдэл амжилтгүй боллоо:\n" + ex.Message); }
        return false;
    }

    /// <summary>
    /// Runs the agent blocks of a finished reply once; ActDone guards repeats. ContentChanged runs
    /// first so the view's items match the final text. The loop walks a copy, so it is unaffected
    /// if the view rebuilds its list while an action runs.
    /// </summary>
    void AutoActions(Msg target)
    {
        if (target.ActDone) return;
        target.ActDone = true;
        int mi = cur.Msgs.IndexOf(target);
        if (mi < 0) return;
        view.ContentChanged();
        foreach (Item it in new List<Item>(view.GetItems(mi)))
        {
            if (it.Kind != 1 || it.Lang == null || !it.Lang.StartsWith("eltenix-", StringComparison.OrdinalIgnoreCase)) continue;
            AgentRun(it, false);
        }
    }

    /// <summary>
    /// The default file name is the last segment of the block name, or "code" plus the extension
    /// for the language. The file is written with CRLF line endings and no BOM.
    /// </summary>
    bool SaveCodeAs(string code, string name, string lang)
    {
        using (SaveFileDialog d = new SaveFileDialog())
        {
            d.Title = "Кодыг файлд хадгалах";
            d.FileName = (name != null && name.Length > 0) ? Path.GetFileName(name.Replace('\\', '/')) : ("code" + CodeUtil.ExtFor(lang));
            string xt = Path.GetExtension(d.FileName);
            d.Filter = xt.Length > 0 ? ("Файл (*" + xt + ")|*" + xt + "|Бүх файл (*.*)|*.*") : "Бүх файл (*.*)|*.*";
            d.OverwritePrompt = true;
            if (d.ShowDialog(this) != DialogResult.OK) return false;
            try { File.WriteAllText(d.FileName, CodeUtil.Nl(code, true), new UTF8Encoding(false)); return true; }
            catch (Exception ex) { MessageBox.Show(this, "Хадгалж чадсангүй:\n" + ex.Message, "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        }
    }

    /// <summary>
    /// Without an attachment that has a path, it falls back to Save As. Otherwise it confirms a
    /// whole-file replacement and keeps the existing file's BOM and line-ending style. It updates
    /// the attachment in memory so later prompts from FilesBlock send the new text.
    /// </summary>
    bool ApplyCode(Item it)
    {
        Att target = FindTarget(it.Name ?? "");
        if (target == null || target.FilePath.Length == 0) return SaveCodeAs(it.Code, it.Name, it.Lang);
        string q = "\"" + target.FilePath + "\" файлыг энэ кодоор бүхлээр нь солих уу?" +
                   "\n\nАнхны файлын нөөц хуулбар (.bak) үүснэ. Хэрэв энэ блок бүтэн файл биш, зөвхөн хэсэг бол файл дутуу болно.";
        if (MessageBox.Show(this, q, "ObviNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        try
        {
            bool bom = false; bool crlf = true;
            if (File.Exists(target.FilePath))
            {
                byte[] raw = File.ReadAllBytes(target.FilePath);
                bom = Files.HasBom(raw);
                // Any CRLF in the old text makes the new file CRLF.
                crlf = Files.Decode(raw).Contains("\r\n");
                string bak = target.FilePath + ".bak";
                // A .bak is made only when none exists, so repeated applies keep the earliest
                // backup.
                if (!File.Exists(bak)) File.Copy(target.FilePath, bak);
            }
            File.WriteAllText(target.FilePath, CodeUtil.Nl(it.Code, crlf), new UTF8Encoding(bom));
            target.Content = (it.Code ?? "").Replace("\r\n", "\n");
            target.Size = Encoding.UTF8.GetByteCount(target.Content);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Файлд бичиж чадсангүй:\n" + ex.Message, "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Takes every named code block of message mi and writes each below a chosen folder, using its
    /// name as a relative path. Names with ".." or a colon are skipped, and the user is asked
    /// before each overwrite.
    /// </summary>
    void SaveAllCode(int mi)
    {
        List<Item> due = new List<Item>();
        foreach (Item it in view.GetItems(mi))
        {
            if (it.Kind != 1 || it.Name.Length == 0 || string.IsNullOrEmpty(it.Code)) continue;
            due.Add(it);
        }
        if (due.Count == 0) return;
        using (FolderBrowserDialog d = new FolderBrowserDialog())
        {
            d.Description = "Файлуудыг хадгалах хавтсаа сонгоно уу";
            if (d.ShowDialog(this) != DialogResult.OK) return;
            int n = 0; List<string> bad = new List<string>();
            foreach (Item it in due)
            {
                string rel = it.Name.Replace('\\', '/').TrimStart('/');
                if (rel.IndexOf("..", StringComparison.Ordinal) >= 0 || rel.IndexOf(':') >= 0) { bad.Add(it.Name + ": аюултай зам тул алгаслаа."); continue; }
                try
                {
                    string full = Path.Combine(d.SelectedPath, rel.Replace('/', '\\'));
                    string dir = Path.GetDirectoryName(full);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    if (File.Exists(full))
                    {
                        DialogResult dr = MessageBox.Show(this, full + "\n\nэнэ файл байна. Дарж бичих үү?",
                            "ObviNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (dr != DialogResult.Yes) continue;
                    }
                    File.WriteAllText(full, CodeUtil.Nl(it.Code, true), new UTF8Encoding(false));
                    n++;
                }
                catch (Exception ex) { bad.Add(it.Name + ": " + ex.Message); }
            }
            if (n > 0) view.Flash("saveall:" + mi, "Хадгалсан");
            if (bad.Count > 0)
                MessageBox.Show(this, string.Join("\n", bad.ToArray()), "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Wraps each attachment of message i in a file tag. If a later user message before end has an
    /// attachment with the same name, only a note is sent, so just the newest copy is included.
    /// Other content is cut to the remaining character budget. For example, with a budget of 5000
    /// and files of 3000 and 4000 characters, the first goes in whole, the second is cut to 2000
    /// characters plus a note, and truncated becomes true.
    /// </summary>
    string FilesBlock(List<Msg> list, int i, int end, ref int budget, ref bool truncated)
    {
        Msg m = list[i];
        StringBuilder sb = new StringBuilder();
        foreach (Att a in m.Atts)
        {
            bool newer = false;
            for (int k = i + 1; k < end && !newer; k++)
            {
                if (list[k].Role != "user") continue;
                foreach (Att na in list[k].Atts) if (na.Name == a.Name) { newer = true; break; }
            }
            sb.Append("<file name=\"").Append(a.Name).Append("\">\n");
            if (newer) sb.Append("(энэ файлын шинэ хувилбарыг доор дахин өгсөн)");
            else
            {
                string body = a.Content;
                int left = Math.Max(0, budget);
                if (body.Length > left)
                {
                    body = body.Substring(0, left) + "\n... (файл хэт том тул энд таслагдсан)";
                    truncated = true;
                }
                budget -= Math.Min(a.Content.Length, left);
                sb.Append(body);
            }
            sb.Append("\n</file>\n");
        }
        sb.Append("\n");
        return sb.ToString();
    }

    /// <summary>
    /// Validates the send, appends the user message and an empty assistant message, builds the
    /// payload from the recent history, resets the streaming state and starts Generate on a
    /// background thread.
    /// </summary>
    void SendText(string text)
    {
        text = (text ?? "").Trim();
        List<Att> atts = new List<Att>(comp.Atts);
        if (text.Length == 0 && atts.Count == 0) return;
        if (busy || loading) return;
        if (!ready)
        {
            // Without a model it opens the model menu, or shows the noserver screen when there is
            // neither an API profile nor a server.
            if (cfg.Apis.Count == 0 && FindServer() == null) { SetState("noserver", ""); return; }
            PickModel();
            return;
        }
        if (text.Length == 0) text = "Хавсаргасан файлыг шинжилж, юу хийдгийг товч тайлбарла.";
        if (IsPrime() && PrimeLeft() <= 0)
        {
            if (MessageBox.Show(this, "Prime_Eltenix Internet-ийн өнөөдрийн үнэгүй эрх дууслаа (" + 10 + "/" + 10 + ").\n\n" +
                "Татаж авсан Eltenix загвар хязгааргүй ажиллана. Одоо суулгах уу?", "ObviNex",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) OpenStore();
            return;
        }

        Chat chat = cur;
        if (!chats.Contains(chat)) chats.Insert(0, chat);
        if (chat.Msgs.Count == 0) chat.Title = Util.Short(text, 40);

        Msg user = new Msg();
        // Born is ORed with 1 so it is never 0.
        user.Role = "user"; user.Text = text; user.Atts = atts; user.Born = Environment.TickCount | 1; chat.Msgs.Add(user);
        Msg target = new Msg();
        target.Role = "assistant"; target.Born = Environment.TickCount | 1; chat.Msgs.Add(target);

        List<object> payload = new List<object>();
        payload.Add(Util.MakeMsg("system", (cfg.System ?? "").Trim() + CodeHint + AgentHint()));
        int userIdx = chat.Msgs.Count - 2;
        // The window holds up to 12 earlier messages. start is kept an even distance from the new
        // user message, so with messages in user/assistant pairs it opens on a user message. For
        // example, userIdx 15 gives start 3, and userIdx 5 gives start 0, moved to 1.
        int start = Math.Max(0, userIdx - 12);
        if ((userIdx - start) % 2 != 0) start++;
        // The budget is in characters: 200000 for an API, otherwise twice the context left after
        // the reply and a 700-token reserve, at least 3000. For example, ctx 8192 with 1024 max
        // tokens gives (8192−1024−700)·2 = 12936.
        int budget = api != null ? 200000 : Math.Max(3000, (cfg.Ctx - cfg.MaxTokens - 700) * 2);
        bool truncated = false;
        Dictionary<int, string> blocks = new Dictionary<int, string>();
        // Blocks are built newest first, so the latest attachments take the budget before older
        // ones.
        for (int i = userIdx; i >= start; i--)
        {
            if (chat.Msgs[i].Role == "user" && chat.Msgs[i].Atts.Count > 0)
                blocks[i] = FilesBlock(chat.Msgs, i, userIdx + 1, ref budget, ref truncated);
        }
        // Stops before the last message, the empty reply being filled.
        for (int i = start; i < chat.Msgs.Count - 1; i++)
        {
            Msg m = chat.Msgs[i];
            string content = m.Role == "assistant" ? Util.Vis(m.Text) : m.Text;
            string blk;
            if (m.Role == "user" && blocks.TryGetValue(i, out blk)) content = blk + content;
            if (content.Trim().Length == 0) continue;
            payload.Add(Util.MakeMsg(m.Role, content));
        }
        if (truncated && api == null) target.Text = "(Анхаар: хавсаргасан файл контекстод бүрэн багтаагүй тул таслагдлаа. Тохиргоо дотроос контекстийг нэмбэл бүтнээр нь уншина.)\n\n";
        // Built-in profile use is counted at send time, and SetState refreshes the remaining
        // count.
        if (IsPrime()) { cfg.PrimeUsed++; cfg.Save(settingsPath); SetState("ready", ""); }

        comp.Box.Clear(); comp.Atts.Clear(); comp.AttsChanged();
        streaming = target;
        genStart = Environment.TickCount; firstTok = 0;
        tok0 = Interlocked.Read(ref Stats.TokCounter);
        busy = true; stop = false;
        comp.Busy = true; view.Busy = true;
        // Clears leftovers so the new reply starts clean.
        lock (pend) pend.Length = 0;
        view.SetMessages(chat.Msgs);
        RefreshAll();
        SaveChats();

        // Settings and the profile are copied so changes made while the thread runs don't affect
        // this request.
        double temp = cfg.Temp; int maxTok = cfg.MaxTokens;
        ApiProfile apiNow = api;
        Thread th = new Thread(delegate(){ Generate(payload, target, chat, temp, maxTok, apiNow); });
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>
    /// Reads one streamed chunk: choices[0].delta gives content as the return value and
    /// reasoning_content through the out parameter. Missing parts or unparsable JSON yield null.
    /// </summary>
    string ParseToken(string json, out string reasoning)
    {
        reasoning = null;
        try
        {
            Dictionary<string, object> obj = js.DeserializeObject(json) as Dictionary<string, object>;
            IList ch = obj["choices"] as IList;
            if (ch == null || ch.Count == 0) return null;
            Dictionary<string, object> c0 = ch[0] as Dictionary<string, object>;
            Dictionary<string, object> delta = c0.ContainsKey("delta") ? c0["delta"] as Dictionary<string, object> : null;
            if (delta == null) return null;
            object rc;
            if (delta.TryGetValue("reasoning_content", out rc)) reasoning = rc as string;
            object c;
            if (delta.TryGetValue("content", out c)) return c as string;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Runs on a background thread and streams the reply into pend. Reasoning is framed by
    /// &lt;think&gt; and &lt;/think&gt; markers inserted where the stream switches between
    /// reasoning and content. The finish step runs on the UI thread: it records errors, timing and
    /// token statistics, then saves and may run agent blocks.
    /// </summary>
    void Generate(List<object> payload, Msg target, Chat owner, double temp, int maxTok, ApiProfile ap)
    {
        string err = null;
        StringBuilder raw = new StringBuilder();
        bool apiThink = false;
        try
        {
            if (ap != null)
            {
                // The callbacks register the request so it can be aborted, poll the stop flag, and
                // receive content and reasoning text.
                ApiClient.Run(ap, payload, temp, maxTok,
                    delegate(HttpWebRequest r) { req = r; },
                    delegate() { return stop; },
                    delegate(string s)
                    {
                        Interlocked.Increment(ref Stats.TokCounter);
                        if (firstTok == 0) firstTok = Environment.TickCount | 1;
                        lock (pend) { if (apiThink) { pend.Append("</think>"); apiThink = false; } pend.Append(s); }
                    },
                    delegate(string s)
                    {
                        Interlocked.Increment(ref Stats.TokCounter);
                        if (firstTok == 0) firstTok = Environment.TickCount | 1;
                        lock (pend) { if (!apiThink) { pend.Append("<think>"); apiThink = true; } pend.Append(s); }
                    });
                // Closes a reasoning section left open when the stream ended.
                if (apiThink) lock (pend) pend.Append("</think>");
            }
            else
            {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["messages"] = payload;
            // Sends a streaming request with fixed sampling values and thinking turned off through
            // the chat template arguments.
            body["stream"] = true;
            body["max_tokens"] = maxTok;
            body["temperature"] = temp;
            body["top_p"] = 0.9;
            body["top_k"] = 20;
            body["repeat_penalty"] = 1.1;
            Dictionary<string, object> kw = new Dictionary<string, object>();
            kw["enable_thinking"] = false;
            body["chat_template_kwargs"] = kw;

            byte[] b = Encoding.UTF8.GetBytes(js.Serialize(body));
            req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/v1/chat/completions");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Proxy = null;
            // Ten-minute timeouts allow long generations on slow hardware.
            req.Timeout = 600000;
            req.ReadWriteTimeout = 600000;

            using (Stream rs = req.GetRequestStream()) rs.Write(b, 0, b.Length);
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                bool think = false;
                string line;
                // stop is checked before each line, and an Abort also ends the blocking read.
                while (!stop && (line = sr.ReadLine()) != null)
                {
                    if (!line.StartsWith("data:"))
                    {
                        // Lines without the "data:" prefix are kept, up to about 600 characters,
                        // and shown if the reply turns out empty.
                        if (line.Trim().Length > 0 && raw.Length < 600) raw.Append(line.Trim()).Append(' ');
                        continue;
                    }
                    string data = line.Substring(5).Trim();
                    if (data == "[DONE]") break;
                    string reason, c = ParseToken(data, out reason);
                    if (!string.IsNullOrEmpty(reason) || !string.IsNullOrEmpty(c))
                    {
                        // Each chunk carrying text counts as one token.
                        Interlocked.Increment(ref Stats.TokCounter);
                        if (firstTok == 0) firstTok = Environment.TickCount | 1;
                    }
                    if (!string.IsNullOrEmpty(reason))
                        lock (pend) { if (!think) { pend.Append("<think>"); think = true; } pend.Append(reason); }
                    if (!string.IsNullOrEmpty(c))
                        lock (pend) { if (think) { pend.Append("</think>"); think = false; } pend.Append(c); }
                }
                if (think) lock (pend) pend.Append("</think>");
            }
            }
        }
        catch (Exception ex) { if (!stop) err = ex.Message; }

        UI(delegate
        {
            // Flushes the text still waiting in pend before the streaming message is detached.
            FlushPending();
            // A 429 from the built-in profile marks today's quota as used up.
            if (err != null && ap != null && ap.Id == "prime" && err.IndexOf("429", StringComparison.Ordinal) >= 0)
            {
                cfg.PrimeUsed = 10; cfg.Save(settingsPath);
                err = "Prime_Eltenix Internet-ийн өнөөдрийн үнэгүй эрх дууслаа. Хязгааргүй ашиглахын тулд \"Eltenix загвар суулгах\" хэсгээс загвар татаж аваарай.";
                SetState("ready", "");
            }
            if (err != null)
            {
                if (target.Text.Length == 0) target.Text = "Алдаа гарлаа: " + err;
                else target.Text += "\n\n(" + err + ")";
            }
            // An empty reply is removed when the user stopped it. Otherwise it gets a placeholder
            // that includes any raw server text.
            if (Util.Vis(target.Text).Trim().Length == 0)
            {
                if (stop) owner.Msgs.Remove(target);
                else if (err == null) target.Text = "Модель хоосон хариу өглөө." + (raw.Length > 0 ? "\n\nСерверийн хариу: " + raw.ToString() : "");
            }
            target.Dirty = true;
            streaming = null;
            TypingSound.Stop();
            // Counts TokCounter increments since the send. Speed excludes the wait for the first
            // token, floored at 0.2 s. For example, 6000 ms total with the first token at 1000 ms
            // and 250 tokens gives 250/5 = 50 tok/s.
            long tokensN = Interlocked.Read(ref Stats.TokCounter) - tok0;
            if (tokensN > 0)
            {
                double totalMs = Environment.TickCount - genStart;
                double firstMs = firstTok != 0 ? (firstTok - genStart) : totalMs;
                double genSec = Math.Max(0.2, (totalMs - firstMs) / 1000.0);
                Stats.GenCount++;
                Stats.TotalTokens += tokensN;
                Stats.LastTotalMs = totalMs; Stats.LastFirstMs = firstMs;
                Stats.LastTps = tokensN / genSec;
                if (Stats.LastTps > Stats.PeakTps) Stats.PeakTps = Stats.LastTps;
                Stats.Log("Хариу: " + tokensN + " токен · " + Stats.LastTps.ToString("0.0") + " tok/с · " + (totalMs / 1000.0).ToString("0.0") + " сек");
            }
            busy = false;
            comp.Busy = false; view.Busy = false;
            comp.Invalidate();
            SaveChats();
            if (owner == cur) RefreshAll(); else side.Invalidate();
            // Agent blocks auto-run only after a clean, unstopped reply with auto-approve and a
            // permission on, and only if the chat is still current.
            if (!stop && err == null && cfg.AutoApprove && (cfg.AllowFiles || cfg.AllowPc))
                if (owner == cur) AutoActions(target);
        });
    }
}
