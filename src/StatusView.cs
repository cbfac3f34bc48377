/*
 * Renders a scrollable status dashboard for a WinForms surface, drawing everything in OnPaint as a
 * vertical stack of rounded cards: a two-model comparison, four value tiles, four line charts, a
 * per-core and per-process load card, a hardware fit check, benchmark bars, a download card and
 * four key/value tables. Each card method returns its own height, and most can return it without
 * drawing, so the painter can advance its y position and size the tables before placing them. Text
 * fields and row lists are set from outside and read on every paint, while live figures come from
 * the static Stats and Sys helpers. Painting stores the comparison chips' hit rectangles and the
 * total content height, and the mouse handlers later read these to pick models, set the cursor and
 * clamp wheel scrolling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using System.Linq;

class StatusView : Surface
{
    /// <summary>
    /// Large font for the headline value in tiles and charts, shared by every instance because it
    /// is static.
    /// </summary>
    static readonly Font Big = new Font("Segoe UI Semibold", 19f);
    /// <summary>
    /// Used for labels that must stay on one line and end in an ellipsis when too wide, with no
    /// ampersand prefix handling and no extra padding.
    /// </summary>
    const TextFormatFlags TkLeft = TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
    const TextFormatFlags TkCenter = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    const TextFormatFlags TkNoWrap = TextFormatFlags.SingleLine;
    /// <summary>
    /// Each row is a key/value pair: Table reads elements 0 and 1, so every array needs at least
    /// two entries.
    /// </summary>
    public List<string[]> ModelRows = new List<string[]>();
    public List<string[]> SysRows = new List<string[]>();
    public List<string[]> PermRows = new List<string[]>();
    /// <summary>
    /// Display strings filled in by other code and drawn as they are on the next paint; they start
    /// empty so the tiles and charts never draw null.
    /// </summary>
    public string StateText = "", CpuText = "", RamText = "", TpsText = "", MemText = "", UpText = "";
    public string TokText = "0";
    /// <summary>
    /// Colour code for the state tile's dot: 2 draws the OK colour with the glow flag on, 1 draws
    /// the warning colour, 3 draws the error colour, and any other value draws the off colour.
    /// </summary>
    public int StateDot;
    /// <summary>
    /// scroll is the current vertical offset in pixels, and total is the full content height that
    /// the last paint measured; MaxScroll and the wheel handler both depend on total.
    /// </summary>
    int scroll, total;
    int selA = 1, selB;  // харьцуулах 2 загвар (EltenixConfig.Models-ийн индекс)
    /// <summary>
    /// Hit rectangles for the two model chips and the swap button. Cmp assigns them while painting
    /// and the mouse handlers read them, so they stay empty until the comparison card has been
    /// drawn once.
    /// </summary>
    Rectangle rcA, rcB, rcSwap;

    /// <summary>
    /// Parallel to FitNeed: entry i of each array describes the same model, so both must keep the
    /// same length and order.
    /// </summary>
    static readonly string[] FitName = { "EltenixAi N0.2", "EltenixAi N0.1" };
    /// <summary>
    /// Approximate RAM in GB that each model needs, used by Fit both for the verdict thresholds and
    /// for its progress bar.
    /// </summary>
    static readonly double[] FitNeed = { 3, 2 };

    // Шалгалтын үр дүн — 10 аравтын үнэлгээ.
    static readonly string[] BenchBasic = { "Өөрийгөө таних", "Математик", "Ерөнхий мэдлэг", "Код бичих", "Харилцан яриа" };
    /// <summary>
    /// Per-category scores that Scores returns for the id "n01"; entries line up with BenchBasic by
    /// index.
    /// </summary>
    static readonly int[] BenchBasic1 = { 0, 0, 0, 5, 1 };
    /// <summary>
    /// Scores that Scores returns for every other model id, again indexed like BenchBasic.
    /// </summary>
    static readonly int[] BenchBasic2 = { 10, 10, 10, 10, 8 };
    // Ахисан: логик (2, 3), бүтээлч (1, 1), мэдлэг нарийвчлал (4, 1), монгол хэл (2, 1), код техник (3, 5). Дундаж: N0.1 2.4 → N0.2 2.2
    static readonly string[] BenchAdv = { "Логик сэтгэлгээ", "Бүтээлч сэтгэлгээ", "Мэдлэг, нарийвчлал", "Монгол хэл, орчуулга", "Код, техник" };
    /// <summary>
    /// Advanced scores that Scores returns for "n01", indexed like BenchAdv.
    /// </summary>
    static readonly int[] BenchAdv1 = { 2, 1, 4, 2, 3 };
    /// <summary>
    /// Advanced scores that Scores returns for every other id.
    /// </summary>
    static readonly int[] BenchAdv2 = { 3, 1, 1, 1, 5 };

    /// <summary>
    /// Largest allowed scroll offset, which leaves a D(24) margin under the last card. For example,
    /// total 1800 and Height 600 at scale 1 give 1224, and content shorter than the view gives 0.
    /// </summary>
    int MaxScroll()
    {
        return Math.Max(0, total - Height + D(24));
    }

    /// <summary>
    /// Common card background: a filled rounded rectangle in the sidebar colour, framed with the
    /// same radius.
    /// </summary>
    void CardBox(Graphics g, Rectangle r)
    {
        Gfx.Fill(g, Th.SIDE, r, D(16));
        Gfx.Frame(g, r, D(16));
    }

    /// <summary>
    /// Draws a metric card with a short accent bar, a muted label and a large value. When a dot is
    /// requested, the value shifts right by D(18) to make room for the status dot.
    /// </summary>
    void Tile(Graphics g, Rectangle r, string label, string value, Color accent, bool dot, int dotState)
    {
        CardBox(g, r);
        Gfx.Fill(g, accent, new Rectangle(r.X + D(16), r.Y + D(16), D(18), D(3)), D(2));
        TextRenderer.DrawText(g, label, Th.Tiny, new Rectangle(r.X + D(16), r.Y + D(24), r.Width - D(32), D(18)), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);
        int dx = 0;
        if (dot)
        {
            Color dc = dotState == 2 ? Th.OK : dotState == 1 ? Th.WARN : dotState == 3 ? Th.ERR : Th.OFF;
            Gfx.Dot(g, r.X + D(24), r.Y + D(60), D(5), dc, dotState == 2);
            dx = D(18);
        }
        // Width shrinks by dx as well, so the value keeps its right margin when the dot is
        // present.
        TextRenderer.DrawText(g, value, Big, new Rectangle(r.X + D(16) + dx, r.Y + D(42), r.Width - D(32) - dx, D(36)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Draws a titled card holding a line chart of data, anchored to the right edge so the newest
    /// sample sits at the right. A max of zero or less turns on auto-scaling from the data.
    /// </summary>
    void Chart(Graphics g, Rectangle r, string title, string value, float[] data, float max, Color c)
    {
        CardBox(g, r);
        TextRenderer.DrawText(g, title, Th.SmallB, new Rectangle(r.X + D(18), r.Y + D(14), r.Width - D(36), D(20)), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, value, Big, new Rectangle(r.X + D(18), r.Y + D(34), r.Width - D(36), D(36)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        Rectangle cr = new Rectangle(r.X + D(18), r.Y + D(80), r.Width - D(36), r.Height - D(80) - D(16));
        // The card is too small for a plot area, so only the title and value are drawn.
        if (cr.Width < 20 || cr.Height < 20) return;

        // Four gridlines at 0, 1/3, 2/3 and 3/3 of the plot height; the last one lies on the
        // bottom edge.
        using (Pen lp = new Pen(Th.LINE, 1f))
            for (int i = 0; i < 4; i++)
            {
                int y = cr.Y + i * cr.Height / 3;
                g.DrawLine(lp, cr.X, y, cr.Right, y);
            }

        // Auto-scale: the peak value, never less than 1, plus 25% headroom. A peak of 40 gives a
        // max of 50, so the line tops out at 80% of the height.
        if (max <= 0)
        {
            float m = 1f;
            foreach (float v in data) if (v > m) m = v;
            max = m * 1.25f;
        }
        int n = data.Length;
        // At least two points are needed for DrawLines, so a single sample draws only the
        // gridlines.
        if (n < 2) return;
        // Points sit a fixed 1/89 of the width apart, counted back from the right edge. With 90
        // samples the first lands on the left edge, and with more samples the oldest fall left of
        // the plot area.
        float spacing = cr.Width / 89f;
        PointF[] pts = new PointF[n];
        for (int i = 0; i < n; i++)
        {
            // Values are clamped to 0..max so spikes and negative readings stay inside the plot
            // rectangle.
            float v = Math.Max(0, Math.Min(max, data[i]));
            pts[i] = new PointF(cr.Right - (n - 1 - i) * spacing, cr.Bottom - (v / max) * cr.Height);
        }
        // The fill polygon is the line plus two extra corners dropped to the bottom under the last
        // and first points, which closes the area under the curve.
        PointF[] fill = new PointF[n + 2];
        for (int i = 0; i < n; i++) fill[i] = pts[i];
        fill[n] = new PointF(pts[n - 1].X, cr.Bottom);
        fill[n + 1] = new PointF(pts[0].X, cr.Bottom);
        // Vertical gradient from partly transparent to fully transparent; the brush rectangle is
        // one pixel taller so the bottom row still gets a gradient value.
        using (LinearGradientBrush fb = new LinearGradientBrush(new Rectangle(cr.X, cr.Y, cr.Width, cr.Height + 1), Color.FromArgb(90, c), Color.FromArgb(0, c), 90f))
            g.FillPolygon(fb, fill);
        using (Pen cp = new Pen(c, 2.2f))
        {
            cp.LineJoin = LineJoin.Round;
            g.DrawLines(cp, pts);
        }
        // Marks the newest sample with a glowing dot.
        Gfx.Dot(g, pts[n - 1].X, pts[n - 1].Y, D(3), c, true);
    }

    // rows: [0]=нэр [1]=утга
    int Table(Graphics g, Rectangle r, string title, List<string[]> rows, bool measure)
    {
        // In measure mode the method only returns the height, and the rectangle and graphics are
        // not used. Callers pass Rectangle.Empty then.
        int rowH = D(30);
        // An empty list still reserves one row so the card keeps a minimum height. For example, 3
        // rows at scale 1 give 52 + 90 + 10 = 152.
        int h = D(52) + Math.Max(1, rows.Count) * rowH + D(10);
        if (measure) return h;
        r = new Rectangle(r.X, r.Y, r.Width, h);
        CardBox(g, r);
        TextRenderer.DrawText(g, title, Th.UiB, new Rectangle(r.X + D(18), r.Y + D(14), r.Width - D(36), D(24)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        using (Pen p = new Pen(Th.LINE, 1f)) g.DrawLine(p, r.X + D(18), r.Y + D(46), r.Right - D(18), r.Y + D(46));
        int y = r.Y + D(52);
        // The key column is at most D(190) wide and never wider than half the card minus D(20),
        // which leaves room for the value column on narrow cards.
        int keyW = Math.Min(D(190), r.Width / 2 - D(20));
        foreach (string[] rw in rows)
        {
            TextRenderer.DrawText(g, rw[0], Th.Small, new Rectangle(r.X + D(18), y, keyW, rowH), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, rw[1], Th.Small, new Rectangle(r.X + D(18) + keyW, y, r.Width - D(36) - keyW, rowH), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
            y += rowH;
        }
        return h;
    }

    // Ачааллын хяналт (Task Manager): цөм бүрийн ачаалал + програм бүрийн CPU/санах ой.
    // Eltenix AI-н процессууд тод өнгөөр ялгагдана.
    int TaskMgr(Graphics g, Rectangle r, bool draw)
    {
        int pad = D(18);
        int rowH = D(28);
        // One bar per entry in Stats.Cores. colsPer is how many D(54)-wide columns fit across, and
        // rowsN rounds up: 10 cores with 8 per row need 2 grid rows.
        int cols = Stats.Cores.Length;
        int colsPer = Math.Max(1, (r.Width - pad * 2) / D(54));
        int rowsN = cols == 0 ? 0 : (cols + colsPer - 1) / colsPer;
        int gridH = cols == 0 ? 0 : rowsN * D(86) + D(6);
        int procN = Math.Max(1, Stats.Procs.Count);
        // The height is worked out before drawing so the method doubles as a measurer when draw is
        // false. The process list reserves at least one row, which holds the placeholder text when
        // there is no data.
        int h = D(62) + gridH + D(36) + procN * rowH + D(40);
        if (!draw) return h;

        r = new Rectangle(r.X, r.Y, r.Width, h);
        CardBox(g, r);
        TextRenderer.DrawText(g, "Ачааллын хяналт (Task Manager)", Th.UiB, new Rectangle(r.X + pad, r.Y + D(12), r.Width - pad * 2, D(24)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, "Процесс " + Stats.ProcCount + "  ·  Thread " + Stats.ThreadCount + "  ·  Цөм бүрийн болон програм бүрийн ачаалал", Th.Small, new Rectangle(r.X + pad, r.Y + D(36), r.Width - pad * 2, D(20)), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);

        int yt = r.Y + D(62);
        if (cols > 0)
        {
            // Columns divide the usable width evenly, so bars are centred in slots that may be
            // wider than D(54).
            int colW = (r.Width - pad * 2) / colsPer;
            for (int i = 0; i < cols; i++)
            {
                int cx = r.X + pad + (i % colsPer) * colW;
                int cy = yt + (i / colsPer) * D(86);
                float pct = Stats.Cores[i];
                Rectangle bar = new Rectangle(cx + colW / 2 - D(10), cy, D(20), D(56));
                Gfx.Fill(g, Th.LINE, bar, D(4));
                // The fill is proportional to the core's percentage but never shorter than D(3),
                // so an idle core still shows a sliver. Colours switch at 60% (warning) and 85%
                // (error).
                int fh = Math.Max(D(3), (int)(bar.Height * pct / 100f));
                Color bc = pct >= 85 ? Th.ERR : (pct >= 60 ? Th.WARN : Th.A1);
                Gfx.Fill(g, bc, new Rectangle(bar.X, bar.Bottom - fh, bar.Width, fh), D(4));
                TextRenderer.DrawText(g, pct.ToString("0") + "%", Th.Tiny, new Rectangle(cx, cy + D(58), colW, D(14)), Th.FG, TkCenter | TkNoWrap | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, "Цөм " + i, Th.Tiny, new Rectangle(cx, cy + D(71), colW, D(14)), Th.MUTED, TkCenter | TkNoWrap | TextFormatFlags.VerticalCenter);
            }
            yt += gridH;
        }

        using (Pen p = new Pen(Th.LINE, 1f)) g.DrawLine(p, r.X + pad, yt, r.Right - pad, yt);

        int usable = r.Width - pad * 2;
        // The process table splits the usable width into 44% name, 24% CPU, and the remainder for
        // memory.
        int wName = usable * 44 / 100;
        int wCpu = usable * 24 / 100;
        TextRenderer.DrawText(g, "Програм", Th.Tiny, new Rectangle(r.X + pad, yt + D(6), wName, D(20)), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, "CPU", Th.Tiny, new Rectangle(r.X + pad + wName, yt + D(6), wCpu, D(20)), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, "Санах ой", Th.Tiny, new Rectangle(r.X + pad + wName + wCpu, yt + D(6), usable - wName - wCpu, D(20)), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);
        yt += D(32);

        // The memory bars scale against the largest parsed memory value, starting from 1 so the
        // division never hits zero. Values that fail to parse are skipped here.
        double maxMem = 1;
        foreach (string[] a in Stats.Procs)
        {
            double m;
            if (double.TryParse(a[6], out m) && m > maxMem) maxMem = m;
        }

        if (Stats.Procs.Count == 0)
            TextRenderer.DrawText(g, "Өгөгдөл цуглуулж байна…", Th.Small, new Rectangle(r.X + pad, yt, usable, rowH), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);

        foreach (string[] a in Stats.Procs)
        {
            // Process row layout as read here: [0] name, [1] CPU text, [2] memory text, [4] "1" to
            // highlight the row in bold accent, [5] numeric CPU, [6] numeric memory.
            bool isEltenix = a[4] == "1";
            Color nameColor = isEltenix ? Th.A1 : Th.FG;
            TextRenderer.DrawText(g, a[0], isEltenix ? Th.UiB : Th.Small, new Rectangle(r.X + pad, yt, wName - D(8), rowH), nameColor, TkLeft | TextFormatFlags.VerticalCenter);

            // If parsing fails, TryParse sets cpu to 0, so the bar shows its D(2) minimum.
            double cpu = 0; double.TryParse(a[5], out cpu);
            Rectangle cb = new Rectangle(r.X + pad + wName, yt + D(20), wCpu - D(16), D(4));
            Gfx.Fill(g, Th.LINE, cb, D(2));
            // The CPU bar is doubled and capped, so 50% CPU or more fills it completely (and turns
            // it red), while 10% fills a fifth.
            Gfx.Fill(g, cpu >= 50 ? Th.ERR : (cpu >= 20 ? Th.WARN : Th.A1), new Rectangle(cb.X, cb.Y, Math.Max(D(2), (int)(cb.Width * Math.Min(100, cpu * 2) / 100.0)), cb.Height), D(2));
            TextRenderer.DrawText(g, a[1], Th.Small, new Rectangle(r.X + pad + wName, yt, wCpu, D(20)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);

            double mem = 0; double.TryParse(a[6], out mem);
            Rectangle mb = new Rectangle(r.X + pad + wName + wCpu, yt + D(20), usable - wName - wCpu - D(8), D(4));
            Gfx.Fill(g, Th.LINE, mb, D(2));
            // Memory bars are relative to the largest process, so the top consumer always fills
            // its track.
            Gfx.Fill(g, Th.A2, new Rectangle(mb.X, mb.Y, Math.Max(D(2), (int)(mb.Width * mem / maxMem)), mb.Height), D(2));
            TextRenderer.DrawText(g, a[2], Th.Small, new Rectangle(r.X + pad + wName + wCpu, yt, usable - wName - wCpu, D(20)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
            yt += rowH;
        }

        TextRenderer.DrawText(g, "Хамгийн их ачаалалтай 10 програм. Eltenix AI-н процессууд өнгөөр тодрсон.", Th.Tiny, new Rectangle(r.X + pad, r.Bottom - D(30), usable, D(20)), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);
        return h;
    }

    /// <summary>
    /// Compares the machine's RAM, CPU and process bitness against each entry in FitNeed and draws
    /// a verdict line and a bar for every model. With draw false it only returns the height.
    /// </summary>
    int Fit(Graphics g, Rectangle r, bool draw)
    {
        int pad = D(18);
        int rowH = D(62);
        int h = D(96) + FitName.Length * rowH + D(14);
        if (!draw) return h;
        r = new Rectangle(r.X, r.Y, r.Width, h);
        CardBox(g, r);

        double totalGb, usedGb; float memPct;
        // The figures are read from Sys on every paint, so the verdict follows current free
        // memory.
        Sys.Ram(out totalGb, out usedGb, out memPct);
        double avail = Sys.AvailGb();
        double disk = Sys.DiskFreeGb();
        int cores = Environment.ProcessorCount;
        // Bitness is judged from the current process's pointer size: 8 bytes means a 64-bit
        // process.
        bool x64 = IntPtr.Size == 8;

        TextRenderer.DrawText(g, "Төхөөрөмж загвар ажиллуулж чадах уу?", Th.UiB, new Rectangle(r.X + pad, r.Y + D(12), r.Width - pad * 2, D(24)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        // A negative disk value is shown as a dash in place of a size.
        string spec = "Нийт RAM " + totalGb.ToString("0.0") + " GB  ·  Чөлөөтэй " + avail.ToString("0.0") + " GB  ·  CPU " + cores + " цөм  ·  Диск " + (disk >= 0 ? disk.ToString("0.0") + " GB чөлөөтэй" : "—") + (x64 ? "  ·  64-bit" : "  ·  32-bit");
        TextRenderer.DrawText(g, spec, Th.Small, new Rectangle(r.X + pad, r.Y + D(40), r.Width - pad * 2, D(22)), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);
        using (Pen p = new Pen(Th.LINE)) g.DrawLine(p, r.X + pad, r.Y + D(72), r.Right - pad, r.Y + D(72));

        for (int i = 0; i < FitName.Length; i++)
        {
            double need = FitNeed[i];
            int verdict; string txt;
            // Checks run in this order. A 32-bit process fails outright. Free RAM of at least 1.4×
            // need plus 4 or more cores is rated good. At least 1.1× need still runs, with a note
            // when there are fewer than 4 cores. Total RAM of at least 1.6× need gets the warning
            // verdict. Anything else fails. With need 3: 4.5 GB free and 8 cores → good; 3.5 GB
            // free → runs; 2 GB free with 8 GB total → warning.
            if (!x64) { verdict = 3; txt = "Ажиллахгүй (64-bit Windows хэрэгтэй)"; }
            else if (avail >= need * 1.4 && cores >= 4) { verdict = 2; txt = "Сайн ажиллана"; }
            else if (avail >= need * 1.1) { verdict = 2; txt = "Ажиллана" + (cores < 4 ? ", CPU цөөн тул удаан байж болно" : ""); }
            else if (totalGb >= need * 1.6) { verdict = 1; txt = "Бусад програмыг хаавал ажиллана"; }
            else { verdict = 3; txt = "RAM хүрэлцэхгүй, ажиллахгүй байх магадлалтай"; }
            Color vc = verdict == 2 ? Th.OK : (verdict == 1 ? Th.WARN : Th.ERR);
            int ry = r.Y + D(80) + i * rowH;
            Gfx.Dot(g, r.X + pad + D(5), ry + D(14), D(5), vc, verdict == 2);
            TextRenderer.DrawText(g, FitName[i] + "  ·  ойролцоогоор " + need.ToString("0.0") + " GB RAM хэрэглэнэ", Th.Ui, new Rectangle(r.X + pad + D(18), ry, r.Width - pad * 2 - D(18), D(26)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, txt, Th.Small, new Rectangle(r.X + pad + D(18), ry + D(24), r.Width - pad * 2 - D(18), D(20)), vc, TkLeft | TextFormatFlags.VerticalCenter);
            Rectangle bar = new Rectangle(r.X + pad + D(18), ry + D(48), r.Width - pad * 2 - D(18), D(6));
            Gfx.Fill(g, Th.LINE, bar, D(3));
            // The bar fills as free RAM approaches the "good" threshold of 1.4× need. For example,
            // 2.1 GB free against need 3 fills half.
            double frac = need <= 0 ? 1 : Math.Min(1.0, avail / (need * 1.4));
            Gfx.Fill(g, vc, new Rectangle(bar.X, bar.Y, Math.Max(D(6), (int)(bar.Width * frac)), bar.Height), D(3));
        }
        return h;
    }

    // ---------------- Харьцуулах ----------------

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Shows a hand cursor over either chip or the swap button, using the rectangles from the
        // last paint.
        bool over = rcA.Contains(e.Location) || rcB.Contains(e.Location) || rcSwap.Contains(e.Location);
        Cursor = over ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Clicks do nothing unless there are at least two configured models.
        int n = EltenixConfig.Models.Length;
        if (e.Button == MouseButtons.Left && n >= 2)
        {
            // Clicking a chip moves its index forward one step, wrapping around, and skips the
            // other chip's index. With 3 models, selA 2 and selB 0, clicking A gives 0, which
            // collides, so it becomes 1. With exactly 2 models the skip lands back on the same
            // index, so only the swap button changes anything.
            if (rcSwap.Contains(e.Location)) { int t = selA; selA = selB; selB = t; Invalidate(); }
            else if (rcA.Contains(e.Location)) { selA = (selA + 1) % n; if (selA == selB) selA = (selA + 1) % n; Invalidate(); }
            else if (rcB.Contains(e.Location)) { selB = (selB + 1) % n; if (selB == selA) selB = (selB + 1) % n; Invalidate(); }
        }
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Draws a selectable model chip with an accent outline and stripe, the model name with a
    /// drop-down mark, and the description beneath.
    /// </summary>
    void Chip(Graphics g, Rectangle r, EltenixModel m, Color acc)
    {
        Gfx.Fill(g, Th.BG, r, D(12));
        Gfx.Stroke(g, acc, r, D(12), 2f);
        Gfx.Fill(g, acc, new Rectangle(r.X + D(12), r.Y + D(14), D(8), D(26)), D(3));
        TextRenderer.DrawText(g, m.Name + "   ▾", Th.UiB, new Rectangle(r.X + D(28), r.Y + D(6), r.Width - D(40), D(24)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, m.Desc, Th.Tiny, new Rectangle(r.X + D(28), r.Y + D(30), r.Width - D(40), D(18)), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Picks a score set by exact id: "n01" gets the first arrays, and every other id, including
    /// unknown ones, gets the second.
    /// </summary>
    static int[] Scores(string id, bool adv)
    {
        return id == "n01" ? (adv ? BenchAdv1 : BenchBasic1) : (adv ? BenchAdv2 : BenchBasic2);
    }

    /// <summary>
    /// Mean of the scores, and 0 for an empty array so there is no division by zero.
    /// </summary>
    static double Avg(int[] a)
    {
        double s = 0;
        foreach (int v in a) s += v;
        return a.Length == 0 ? 0 : s / a.Length;
    }

    /// <summary>
    /// Draws the side-by-side comparison of the two selected models and records the chip hit
    /// rectangles. The height is fixed so it can be measured without drawing.
    /// </summary>
    int Cmp(Graphics g, Rectangle r, bool draw)
    {
        int pad = D(18), rowH = D(30);
        // The 14 rows are the 12 score rows (2 averages and 10 categories) plus the 2 info rows
        // for RAM and file size.
        int h = D(66) + D(58) + D(16) + 14 * rowH + D(44);
        if (!draw) return h;

        r = new Rectangle(r.X, r.Y, r.Width, h);
        CardBox(g, r);
        EltenixModel[] ms = EltenixConfig.Models;
        // With fewer than two models the hit rectangles are cleared so hover and clicks stop
        // reacting to the old chips.
        if (ms.Length < 2) { rcA = rcB = rcSwap = Rectangle.Empty; return h; }
        // Selections are normalised here and not in the mouse handlers. This covers a model list
        // that has shrunk and A and B pointing at the same model, in which case B becomes the next
        // index after A.
        if (selA >= ms.Length) selA = 0;
        if (selB >= ms.Length || selB == selA) selB = (selA + 1) % ms.Length;
        EltenixModel A = ms[selA], B = ms[selB];

        int cw = r.Width - pad * 2;
        TextRenderer.DrawText(g, "Хоёр загвар харьцуулах", Th.UiB, new Rectangle(r.X + pad, r.Y + D(12), cw, D(24)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, "Загварын нэр дээр дарж сольж, ⇄ товчоор байраа сольно", Th.Small, new Rectangle(r.X + pad, r.Y + D(36), cw, D(20)), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);
        int swapW = D(44);
        // Two equal chips share the width left after the swap button and two D(8) gaps.
        int chipW = (cw - swapW - D(16)) / 2;
        int cy = r.Y + D(66);
        rcA = new Rectangle(r.X + pad, cy, chipW, D(54));
        rcSwap = new Rectangle(rcA.Right + D(8), cy + D(5), swapW, D(44));
        rcB = new Rectangle(rcSwap.Right + D(8), cy, chipW, D(54));
        Chip(g, rcA, A, Th.A1);
        Chip(g, rcB, B, Th.A2);
        Gfx.Fill(g, Th.BG, rcSwap, D(12));
        Gfx.Frame(g, rcSwap, D(12));
        TextRenderer.DrawText(g, "⇄", Th.UiB, rcSwap, Th.FG, TkCenter | TkNoWrap | TextFormatFlags.VerticalCenter);

        int y = cy + D(58) + D(16);
        int nameW = Math.Min(D(190), cw * 34 / 100);
        int barW = (cw - nameW) / 2;
        string[] rn = new string[14];
        double[] va = new double[14];
        double[] vb = new double[14];
        int[] aBasic = Scores(A.Id, false), aAdv = Scores(A.Id, true);
        int[] bBasic = Scores(B.Id, false), bAdv = Scores(B.Id, true);
        // Rows 0 and 1 are the two averages, rows 2–6 the basic categories and rows 7–11 the
        // advanced ones.
        rn[0] = "Дундаж · энгийн 5 асуулт"; va[0] = Avg(aBasic); vb[0] = Avg(bBasic);
        rn[1] = "Дундаж · ахисан 5 үзүүлэлт"; va[1] = Avg(aAdv); vb[1] = Avg(bAdv);
        for (int i = 0; i < 5; i++) { rn[2 + i] = BenchBasic[i]; va[2 + i] = aBasic[i]; vb[2 + i] = bBasic[i]; }
        for (int i = 0; i < 5; i++) { rn[7 + i] = BenchAdv[i]; va[7 + i] = aAdv[i]; vb[7 + i] = bAdv[i]; }

        int winsA = 0, winsB = 0;
        for (int a = 0; a < 12; a++)
        {
            bool sub = a < 2;
            TextRenderer.DrawText(g, rn[a], sub ? Th.UiB : Th.Small, new Rectangle(r.X + pad, y, nameW - D(6), rowH), sub ? Th.FG : Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);
            for (int k = 0; k < 2; k++)
            {
                double v = k == 0 ? va[a] : vb[a];
                double other = k == 0 ? vb[a] : va[a];
                Color ac = k == 0 ? Th.A1 : Th.A2;
                int bx = r.X + pad + nameW + k * barW;
                Rectangle bar = new Rectangle(bx, y + D(11), barW - D(62), D(8));
                Gfx.Fill(g, Th.LINE, bar, D(4));
                // The bar is proportional to the score out of 10, capped at 10, with a D(8)
                // minimum when the score is above zero; a zero score shows only the track.
                if (v > 0) Gfx.Fill(g, ac, new Rectangle(bar.X, bar.Y, Math.Max(D(8), (int)(bar.Width * Math.Min(10.0, v) / 10.0)), bar.Height), D(4));
                // The small tolerance keeps averages that only differ in floating-point noise from
                // both being marked as better. Ties get no check mark.
                bool better = v > other + 0.001;
                TextRenderer.DrawText(g, v.ToString(sub ? "0.0" : "0") + "/10" + (better ? " ✓" : ""), better ? Th.UiB : Th.Small, new Rectangle(bar.Right + D(6), y, D(56), rowH), better ? Th.OK : Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
            }
            // Only the ten category rows count toward wins, which matches the "out of 10" in the
            // result line; the average rows are skipped.
            if (!sub)
            {
                if (va[a] > vb[a]) winsA++;
                else if (vb[a] > va[a]) winsB++;
            }
            y += rowH;
        }

        // The RAM figure is chosen by id alone: "n01" shows the smaller figure and every other id
        // the larger one.
        string ramA = A.Id == "n01" ? "≈ 2.0 GB" : "≈ 3.0 GB";
        string ramB = B.Id == "n01" ? "≈ 2.0 GB" : "≈ 3.0 GB";
        string[] infoName = { "RAM хэрэгцээ", "Файлын хэмжээ" };
        // An empty size text is shown as a dash.
        string[] infoA = { ramA, A.SizeText.Length > 0 ? A.SizeText : "—" };
        string[] infoB = { ramB, B.SizeText.Length > 0 ? B.SizeText : "—" };
        for (int i = 0; i < 2; i++)
        {
            TextRenderer.DrawText(g, infoName[i], Th.Small, new Rectangle(r.X + pad, y, nameW - D(6), rowH), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, infoA[i], Th.Small, new Rectangle(r.X + pad + nameW, y, barW, rowH), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, infoB[i], Th.Small, new Rectangle(r.X + pad + nameW + barW, y, barW, rowH), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
            y += rowH;
        }

        // Equal win counts are shown as a tie; otherwise the winner's name is followed by the
        // higher count first. For example, 6 wins to 3 shows "6 - 3".
        string result = winsA == winsB ? "Тэнцсэн: " + winsA + " - " + winsB : (winsA > winsB ? A.Name : B.Name) + " илүү: " + Math.Max(winsA, winsB) + " - " + Math.Min(winsA, winsB) + " (10 үзүүлэлтээс)";
        TextRenderer.DrawText(g, "Дүн: " + result,
            Th.UiB, new Rectangle(r.X + pad, r.Bottom - D(36), cw, D(26)), Th.A1, TkLeft | TextFormatFlags.VerticalCenter);
        return h;
    }

    /// <summary>
    /// Draws one titled group of benchmark rows, with two thin bars per row: a in the second accent
    /// colour on top and b in the first accent below, matching the legend in Bench. With draw false
    /// it returns the height without using g.
    /// </summary>
    int BenchGroup(Graphics g, int x, int y, int w, string title, string[] names, int[] a, int[] b, bool draw)
    {
        int rowH = D(30);
        int h = D(28) + names.Length * rowH;
        if (!draw) return h;
        TextRenderer.DrawText(g, title, Th.Small, new Rectangle(x, y, w, D(22)), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);
        int nameW = Math.Min(D(190), w * 38 / 100);
        int barStart = x + nameW;
        int barW = w - nameW - D(52);
        for (int i = 0; i < names.Length; i++)
        {
            int ry = y + D(28) + i * rowH;
            TextRenderer.DrawText(g, names[i], Th.Small, new Rectangle(x, ry, nameW - D(8), rowH), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
            for (int k = 0; k < 2; k++)
            {
                int val = k == 0 ? a[i] : b[i];
                Color ac = k == 0 ? Th.A2 : Th.A1;
                Rectangle bar = new Rectangle(barStart, ry + D(5) + k * D(10), barW, D(7));
                Gfx.Fill(g, Th.LINE, bar, D(3));
                // The integer product divides by 10, so a score of 5 fills exactly half of the
                // bar; non-zero scores keep a D(7) minimum.
                if (val > 0) Gfx.Fill(g, ac, new Rectangle(bar.X, bar.Y, Math.Max(D(7), bar.Width * val / 10), bar.Height), D(3));
                TextRenderer.DrawText(g, val + "/10", Th.Tiny, new Rectangle(barStart + barW + D(6), ry + D(1) + k * D(10), D(46), D(16)), ac, TkLeft | TextFormatFlags.VerticalCenter);
            }
        }
        return h;
    }

    int Bench(Graphics g, Rectangle r, bool draw)
    {
        int pad = D(18);
        int w = r.Width - pad * 2;
        // Both groups are measured first (g is not used in this mode) so the card height is known
        // before the background is drawn.
        int h1 = BenchGroup(g, 0, 0, w, "", BenchBasic, BenchBasic1, BenchBasic2, false);
        int h2 = BenchGroup(g, 0, 0, w, "", BenchAdv, BenchAdv1, BenchAdv2, false);
        int h = D(62) + h1 + D(10) + h2 + D(78);
        if (!draw) return h;

        r = new Rectangle(r.X, r.Y, r.Width, h);
        CardBox(g, r);
        TextRenderer.DrawText(g, "Загваруудын шалгалтын үр дүн", Th.UiB, new Rectangle(r.X + pad, r.Y + D(12), r.Width - pad * 2, D(24)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        // The legend colours must match BenchGroup: the second accent marks the first score set
        // and the first accent marks the second.
        Gfx.Fill(g, Th.A2, new Rectangle(r.X + pad, r.Y + D(44), D(10), D(10)), D(3));
        TextRenderer.DrawText(g, "N0.1", Th.Tiny, new Rectangle(r.X + pad + D(16), r.Y + D(40), D(50), D(18)), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);
        Gfx.Fill(g, Th.A1, new Rectangle(r.X + pad + D(70), r.Y + D(44), D(10), D(10)), D(3));
        TextRenderer.DrawText(g, "N0.2", Th.Tiny, new Rectangle(r.X + pad + D(86), r.Y + D(40), D(50), D(18)), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);

        int ay = r.Y + D(62);
        // Each group's returned height moves the cursor down, with a D(10) gap between the two
        // groups.
        ay += BenchGroup(g, r.X + pad, ay, w, "Энгийн 5 асуулт · дундаж N0.1 1.2 → N0.2 9.6", BenchBasic, BenchBasic1, BenchBasic2, true) + D(10);
        ay += BenchGroup(g, r.X + pad, ay, w, "Ахисан 5 үзүүлэлт · дундаж N0.1 2.4 → N0.2 2.2", BenchAdv, BenchAdv1, BenchAdv2, true);
        TextRenderer.DrawText(g, "N0.2: код, тооцоо, харилцаа сайн. Мэдэхгүй асуултад \"Дорж бүтээсэн\" гэж давтдаг, түүх ба орчуулга сул. N0.3-д түүх, англи-монгол орчуулгын дата нэмнэ.", Th.Tiny,
            new Rectangle(r.X + pad, r.Bottom - D(52), w, D(40)), Th.MUTED, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        return h;
    }

    /// <summary>
    /// Lays out every card from top to bottom, shifted up by the scroll offset. It then records the
    /// total content height, clamps the scroll offset and draws the scroll thumb. Layout switches
    /// to wide mode when the content width reaches D(700).
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Gfx.Smooth(g);
        g.Clear(Th.BG);
        // Content is at most D(1040) wide, centred, and keeps at least D(24) on each side.
        int w = Math.Min(D(1040), Width - D(48));
        int x = (Width - w) / 2;
        int gap = D(14);
        bool wide = w >= D(700);
        int y = D(26) - scroll;

        TextRenderer.DrawText(g, "Status", Th.Hero, new Rectangle(x, y, w, D(46)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, "Eltenix AI-н бодит цагийн төлөв, ачаалал, хурд болон бүх мэдээлэл", Th.Sub, new Rectangle(x, y + D(46), w, D(26)), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);

        y += D(92);
        // A zero-height rectangle is passed because each card method sets its own height and
        // returns it for advancing y.
        y += Cmp(g, new Rectangle(x, y, w, 0), true) + gap;

        // Four tiles sit in one row in wide mode and in a 2×2 grid otherwise; only the first tile
        // shows the state dot.
        int cols = wide ? 4 : 2;
        int tw = (w - gap * (cols - 1)) / cols;
        int th = D(92);
        string[] labels = { "Төлөв", "Бичих хурд", "Нийт токен", "Ажилласан хугацаа" };
        string[] vals = { StateText, TpsText, TokText, UpText };
        Color[] accents = { Th.OK, Th.A1, Th.A2, Th.A3 };
        for (int i = 0; i < labels.Length; i++)
        {
            int cx = i % cols, cy = i / cols;
            Tile(g, new Rectangle(x + cx * (tw + gap), y + cy * (th + gap), tw, th), labels[i], vals[i], accents[i], i == 0, StateDot);
        }
        // Advances by the rounded-up number of tile rows: 1 row in wide mode and 2 in narrow mode.
        y += (labels.Length + cols - 1) / cols * (th + gap) + D(6);

        int gw = wide ? 2 : 1;
        int chw = (w - gap * (gw - 1)) / gw;
        int gch = D(210);
        // CPU and RAM charts use a fixed 0–100 scale; the token-rate and memory charts pass 0 so
        // they auto-scale.
        Chart(g, new Rectangle(x, y, chw, gch), "Процессор (CPU)", CpuText, Stats.Copy(Stats.Cpu), 100f, Th.A1);
        Chart(g, new Rectangle(x + (wide ? chw + gap : 0), y + (wide ? 0 : gch + gap), chw, gch), "Санах ой (RAM)", RamText, Stats.Copy(Stats.Ram), 100f, Th.A2);
        // y2 is the vertical offset of the second chart pair: one chart height in wide mode, where
        // the charts form a 2×2 grid, and two in narrow mode, where all four are stacked.
        int y2 = wide ? gch + gap : 2 * (gch + gap);
        Chart(g, new Rectangle(x, y + y2, chw, gch), "Токен / секунд", TpsText, Stats.Copy(Stats.Tps), 0f, Th.OK);
        Chart(g, new Rectangle(x + (wide ? chw + gap : 0), y + y2 + (wide ? 0 : gch + gap), chw, gch), "Eltenix-н санах ой (МБ)", MemText, Stats.Copy(Stats.Mem), 0f, Th.A3);
        y += y2 + (wide ? gch : 2 * gch + gap) + gap + D(6);

        y += TaskMgr(g, new Rectangle(x, y, w, 0), true) + gap;
        y += Fit(g, new Rectangle(x, y, w, 0), true) + gap;
        y += Bench(g, new Rectangle(x, y, w, 0), true) + gap;

        Rectangle dl = new Rectangle(x, y, w, D(96));
        CardBox(g, dl);
        TextRenderer.DrawText(g, "Татаж байгаа зүйл", Th.UiB, new Rectangle(dl.X + D(18), dl.Y + D(12), dl.Width - D(36), D(24)), Th.FG, TkLeft | TextFormatFlags.VerticalCenter);
        // A negative percentage means nothing is downloading; otherwise the percentage is clamped
        // to 0..100 and the bar keeps a D(8) minimum.
        if (Stats.DlPercent >= 0)
        {
            TextRenderer.DrawText(g, Stats.DlLabel + "  ·  " + Stats.DlInfo, Th.Small, new Rectangle(dl.X + D(18), dl.Y + D(38), dl.Width - D(36), D(22)), Th.SUB, TkLeft | TextFormatFlags.VerticalCenter);
            Rectangle bar = new Rectangle(dl.X + D(18), dl.Y + D(68), dl.Width - D(36), D(8));
            Gfx.Fill(g, Th.LINE, bar, D(4));
            int fill = Math.Max(D(8), bar.Width * Math.Max(0, Math.Min(100, Stats.DlPercent)) / 100);
            Gfx.Fill(g, Th.FG, new Rectangle(bar.X, bar.Y, fill, bar.Height), D(4));
        }
        else
            TextRenderer.DrawText(g, "Одоо татаж байгаа зүйл алга.", Th.Small, new Rectangle(dl.X + D(18), dl.Y + D(40), dl.Width - D(36), D(24)), Th.MUTED, TkLeft | TextFormatFlags.VerticalCenter);

        y += dl.Height + gap;

        int hwc = wide ? (w - gap) / 2 : w;
        // Every table is measured first so wide mode can align each pair of tables by the taller
        // one.
        int ttH = Table(g, Rectangle.Empty, "Загвар ба холболт", ModelRows, true);
        int tsH = Table(g, Rectangle.Empty, "Систем", SysRows, true);
        int tpH = Table(g, Rectangle.Empty, "Тохиргоо ба эрх", PermRows, true);
        var lastRows = new List<string[]>();
        foreach (string line in Stats.LogLines())
        {
            // A log line is split at its first double space into time and text; with none, the
            // whole line goes into the text column.
            int sp = line.IndexOf("  ");
            string time = sp > 0 ? line.Substring(0, sp) : "";
            string text = sp > 0 ? line.Substring(sp + 2) : line;
            lastRows.Add(new string[] { time, text });
            // Only the first ten log lines are shown.
            if (lastRows.Count >= 10) break;
        }
        // A placeholder row keeps the log table from being empty.
        if (lastRows.Count == 0) lastRows.Add(new[] { "—", "Үйлдэл бүртгэгдээгүй байна" });
        int tlH = Table(g, Rectangle.Empty, "Үйлдлийн түүх", lastRows, true);

        if (wide)
        {
            // In a wide row the two tables may differ in height, so y advances by the taller of
            // them.
            int rowH = Math.Max(ttH, tsH);
            Table(g, new Rectangle(x, y, hwc, ttH), "Загвар ба холболт", ModelRows, false);
            Table(g, new Rectangle(x + hwc + gap, y, hwc, tsH), "Систем", SysRows, false);
            y += rowH + gap;
            int rowH2 = Math.Max(tpH, tlH);
            Table(g, new Rectangle(x, y, hwc, tpH), "Тохиргоо ба эрх", PermRows, false);
            Table(g, new Rectangle(x + hwc + gap, y, hwc, tlH), "Үйлдлийн түүх", lastRows, false);
            y += rowH2 + gap;
        }
        else
        {
            y += Table(g, new Rectangle(x, y, hwc, ttH), "Загвар ба холболт", ModelRows, false) + gap;
            y += Table(g, new Rectangle(x, y, hwc, tsH), "Систем", SysRows, false) + gap;
            y += Table(g, new Rectangle(x, y, hwc, tpH), "Тохиргоо ба эрх", PermRows, false) + gap;
            y += Table(g, new Rectangle(x, y, hwc, tlH), "Үйлдлийн түүх", lastRows, false) + gap;
        }

        // Adding scroll back turns the final y into the full unscrolled content height. The clamp
        // handles content that has shrunk since the last wheel event.
        total = y + scroll;
        int max = MaxScroll();
        if (scroll > max) scroll = max;
        if (max > 0)
        {
            // The thumb's length is the visible fraction of the content, at least D(40); long
            // arithmetic avoids overflow. For example, Height 600 and total 1800 give a 200-pixel
            // thumb, and at half of max scroll it sits 200 pixels down.
            int sh = Math.Max(D(40), (int)((long)Height * Height / total));
            int sy = (int)((long)(Height - sh) * scroll / max);
            Gfx.Fill(g, Th.BORDER, new Rectangle(Width - D(11), sy, D(6), sh), D(3));
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // A positive delta (wheel up) lowers the offset. One notch of 120 at scale 1 moves 84
        // pixels, and the result is clamped to 0..MaxScroll before repainting.
        scroll -= (int)(e.Delta * 0.7f * Gfx.Scale);
        if (scroll < 0) scroll = 0;
        int max = MaxScroll();
        if (scroll > max) scroll = max;
        Invalidate();
        base.OnMouseWheel(e);
    }
}
