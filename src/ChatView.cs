/*
 * Draws a chat transcript by hand and turns pointer input into commands. EnsureLayout stacks
 * messages vertically and re-runs LayoutMsg only for those marked Dirty or laid out at another
 * column width; LayoutMsg turns text into positioned Items plus copy and save-all rectangles.
 * OnPaint draws just the visible messages, or the welcome screen when there are none, and rebuilds
 * the hot list of string-keyed hit regions. The mouse handlers hit-test that list from the last
 * paint, handle "copy:" and "cc:" ids themselves and pass all others to Command. A 33 ms timer
 * advances the animation phase and the flash countdown, and stops when NeedTimer finds nothing
 * moving.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TFx = System.Windows.Forms.TextFormatFlags;

// The conversation surface: every line of the chat is measured by hand and painted with
// TextRenderer on a rounded-rect surface - no native controls in the message flow, so focus,
// scrolling, selection and theming are entirely ours. Copy buttons pop / receive on their own
// tick (30 Hz), independent of model output.
internal class ChatView : Surface
{
    /// <summary>
    /// Caps and Icons line up with Prompts by index. DrawWelcome reads all three with the same i up
    /// to Prompts.Length, so each must be at least as long as Prompts.
    /// </summary>
    private static readonly string[] Caps = { "Тайлбар", "Код", "Бичвэр", "Зөвлөгөө" };
    private static readonly string[] Icons = { "info", "code", "pen", "spark" };
    /// <summary>
    /// Each chip's hit id is "chip:" followed by the full prompt text, which OnMouseClick passes to
    /// Command unchanged.
    /// </summary>
    public static readonly string[] Prompts = {
        "Хиймэл оюун гэж юу вэ? Энгийнээр тайлбарлаад өгөөч",
        "Python дээр тоонуудыг эрэмблэх жишээ код бичиж өгөөч",
        "Найздаа илгээх төрсөн өдрийн мэндчилгээ зохиож өгөөч",
        "Шалгалтанд сайн бэлдэх 5 арга хэлж өгөөч",
    };

    /// <summary>
    /// Receives every clicked hit id except the "copy:" and "cc:" ones, for example "install",
    /// "chip:…", "att:2:0" or "cs:3:1". With no subscriber, those clicks do nothing.
    /// </summary>
    public event Action<string> Command;
    /// <summary>
    /// Called with a code block's guessed file name while its header is painted. The apply button
    /// appears only when this is set and returns true.
    /// </summary>
    public Func<string, bool> CanApply;

    // ---- state pushed by MainForm ----
    public string State = "nomodel";                // loading|ready|error|downloading|noserver|nomodel
    public string Detail = "";
    /// <summary>
    /// Clamped to 0..100 when drawn, so an out-of-range value only pins the bar empty or full.
    /// </summary>
    public int Progress;                            // 0..100 for downloading
    public bool ShowInstall;                        // offer "Bata загвар суулгах" on the empty state
    /// <summary>
    /// Pixel offset of the viewport into the stacked messages. OnPaint and the wheel handler clamp
    /// it to 0..MaxScroll().
    /// </summary>
    private int scrollY;
    /// <summary>
    /// Full content height from EnsureLayout, top and bottom margins included; the scroll range and
    /// the thumb size derive from it.
    /// </summary>
    private int total;
    private List<Msg> msgs = new List<Msg>();
    /// <summary>
    /// follow pins the view to the newest content: while it is true, ContentChanged and OnResize
    /// jump to the bottom. The wheel and thumb drag set it true only when the view is left within
    /// D(6) of the bottom.
    /// </summary>
    private bool busy, follow = true;
    private float phase;                            // animation phase, radians, advanced by the 30 Hz tick
    /// <summary>
    /// Hit regions from the last paint. OnPaint clears and refills them, so only what was actually
    /// drawn can be hovered or clicked.
    /// </summary>
    private List<Hot> hot = new List<Hot>();
    private string hoverId;
    /// <summary>
    /// copiedTicks counts down in timer ticks: 45 ticks at 33 ms is about 1.5 s. At zero, copiedIdx
    /// and copiedCode are cleared and the done labels revert.
    /// </summary>
    private int hoverMsg = -1, copiedTicks, copiedIdx = -1;
    /// <summary>
    /// copiedCode holds the hit id currently showing its done label; flashLabel is read only by the
    /// save-all button.
    /// </summary>
    private string copiedCode = "", flashLabel = "";
    /// <summary>
    /// A Windows Forms timer, so its Tick runs on the UI thread alongside painting and input.
    /// </summary>
    private Timer tm = new Timer();
    /// <summary>
    /// (-1,-1) means the pointer is outside the control: no message band contains it, so hover-only
    /// rows stay hidden.
    /// </summary>
    private Point mouse = new Point(-1, -1);

    public ChatView()
    {
        // 33 ms gives the roughly 30 Hz tick.
        tm.Interval = 33;
        // Each tick moves phase by 0.3 rad and repaints. The timer stops itself once NeedTimer
        // says nothing is moving, and only Sync starts it again.
        tm.Tick += delegate {
            phase += 0.3f;
            if (copiedTicks > 0) { copiedTicks--; if (copiedTicks == 0) { copiedIdx = -1; copiedCode = ""; } }
            Invalidate();
            if (!NeedTimer()) tm.Stop();
        };
    }

    // Keeps the 30 Hz tick only while something is actually moving; otherwise the form sits idle at 0 %.
    private bool NeedTimer()
    {
        // Streaming, loading, downloading and any running flash always need ticks; the remaining
        // cases animate only when Gfx.Fx is on.
        if (busy || State == "loading" || State == "downloading" || copiedTicks > 0) return true;
        if (!Gfx.Fx) return false;
        if (msgs.Count == 0) return State == "ready";          // welcome: idle glow drift
        // Born holds Environment.TickCount at arrival, and 0 means no animation. The 420 ms window
        // covers the 360 ms rise-in that OnPaint draws.
        int b = msgs[msgs.Count - 1].Born;
        return b != 0 && Environment.TickCount - b < 420;        // arrival rise-in
    }

    // Live drift to the current theme. Every color is read by reference at paint time, so only
    // the laid-out heights (rounded by the previous theme's metrics) need to be recomputed.
    public void Retheme()
    {
        foreach (Msg m in msgs) m.Dirty = true;
        ContentChanged();
    }

    /// <summary>
    /// The setter goes through Sync, so the typing dots and the caret start animating at once.
    /// </summary>
    public bool Busy
    {
        get { return busy; }
        set { busy = value; Sync(); }
    }

    public void SetState(string st, string detail)
    {
        State = st; Detail = detail;
        Sync();
    }

    /// <summary>
    /// Only starts the timer; stopping is left to the tick handler through NeedTimer.
    /// </summary>
    private void Sync()
    {
        if (NeedTimer() && !tm.Enabled) tm.Start();
        Invalidate();
    }

    /// <summary>
    /// Keeps the caller's list itself rather than a copy, so messages the caller appends later show
    /// up on the next ContentChanged or paint. Every message is re-laid and the view is pinned to
    /// the bottom: scrollY is zeroed, layout runs, then scrollY jumps to MaxScroll.
    /// </summary>
    public void SetMessages(List<Msg> list)
    {
        msgs = list;
        foreach (Msg m in msgs) m.Dirty = true;
        follow = true;
        scrollY = 0;
        EnsureLayout();
        scrollY = MaxScroll();
        Sync();
    }

    /// <summary>
    /// EnsureLayout redoes only messages it finds Dirty or laid out at another width. A reader who
    /// has scrolled up (follow false) keeps their place.
    /// </summary>
    public void ContentChanged()
    {
        EnsureLayout();
        if (follow) scrollY = MaxScroll();
        Invalidate();
    }

    /// <summary>
    /// Zero when the content fits. For example, total 1800 in a view 600 high allows scrolling to
    /// 1200.
    /// </summary>
    private int MaxScroll() { return Math.Max(0, total - Height); }

    /// <summary>
    /// An index out of range on either level gives null rather than an exception.
    /// </summary>
    public Item GetItem(int mi, int ki)
    {
        if (mi < 0 || mi >= msgs.Count) return null;
        List<Item> its = msgs[mi].Items;
        if (ki < 0 || ki >= its.Count) return null;
        return its[ki];
    }

    public List<Item> GetItems(int mi)
    {
        // An invalid index gets a fresh empty list. A valid one returns the message's live Items
        // list, which the next layout of that message clears and refills.
        if (mi < 0 || mi >= msgs.Count) return new List<Item>();
        return msgs[mi].Items;
    }

    /// <summary>
    /// Expects three colon-separated parts, so "cc:3:1" means message 3, item 1. Any other shape or
    /// a non-numeric part gives null.
    /// </summary>
    private Item GetItemById(string id)
    {
        string[] pt = id.Split(':');
        int mi, ki;
        if (pt.Length != 3 || !int.TryParse(pt[1], out mi) || !int.TryParse(pt[2], out ki)) return null;
        return GetItem(mi, ki);
    }

    /// <summary>
    /// 45 ticks is about 1.5 s. DrawCodeHead never shows a done label for the "ce" edit button, so
    /// flashing it changes nothing visible.
    /// </summary>
    public void Flash(string id, string label) { copiedCode = id; flashLabel = label; copiedTicks = 45; Sync(); }

    // Hard-wraps one text line at the pixel width - character by character for runs with no
    // space to break at, so a long word (a path, a URL) can never spill past the bubble edge.
    private static string Chop(string s, Font f, int w, List<string> res)
    {
        // Each pass binary-searches for the longest prefix that fits, emits it as a line and
        // continues with the rest. The returned last piece either fits or is a single character.
        // Because lo starts at 1, a character wider than w still goes out one per line and the
        // loop ends. If 10 characters of a 25-character word fit, two 10-character lines are added
        // and the final 5 are returned.
        while (s.Length > 1 && Gfx.Width(s, f) > w)
        {
            int lo = 1, hi = s.Length - 1;
            while (lo < hi)
            {
                // Rounding the midpoint up keeps lo = m moving forward, so the search cannot stall
                // when hi is lo + 1.
                int m = (lo + hi + 1) / 2;
                if (Gfx.Width(s.Substring(0, m), f) <= w) lo = m; else hi = m - 1;
            }
            res.Add(s.Substring(0, lo));
            s = s.Substring(lo);
        }
        return s;
    }

    /// <summary>
    /// Greedy word wrap on single spaces. The returned list always has at least one entry, so empty
    /// text still yields one empty line and therefore takes one line height.
    /// </summary>
    private static List<string> Wrap(string text, Font f, int w)
    {
        List<string> res = new List<string>();
        string[] br = text.Split(' ');
        string cur = "";
        foreach (string b in br)
        {
            // The first word on a new line is hard-chopped, and its final piece becomes the
            // current line.
            if (cur.Length == 0) { cur = Chop(b, f, w, res); continue; }
            string t = cur + " " + b;
            // A word joins the current line only if the whole joined line measures within w.
            // Otherwise the line is emitted and the word starts the next one.
            if (Gfx.Width(t, f) <= w) { cur = t; continue; }
            res.Add(cur);
            cur = Chop(b, f, w, res);
        }
        res.Add(cur);
        return res;
    }

    // Code blocks: expand tabs and hard-wrap - a horizontal scroll bar inside a chat reply is
    // worse than a wrapped line.
    private static void WrapCode(string line, Font f, int w, List<string> res)
    {
        // Tabs become four spaces before measuring. The wrapped rows keep this expansion, while
        // Item.Code, which copying uses, keeps the original text.
        line = line.Replace("\t", "    ");
        string rest = Chop(line, f, w, res);
        res.Add(rest);
    }

    private void EnsureLayout()
    {
        // Messages laid out at a different column width are redone, which is how resizing reflows
        // text.
        int cw = Gfx.Col(Width);
        // Top margin D(24), then D(26) between messages and D(8) after the last. Top is recomputed
        // for every message even when its layout is cached.
        int y = Surface.D(24);
        for (int i = 0; i < msgs.Count; i++)
        {
            Msg m = msgs[i];
            if (m.Dirty || m.LW != cw) { m.H = LayoutMsg(m, cw); m.LW = cw; m.Dirty = false; }
            m.Top = y;
            y += m.H + Surface.D(26);
        }
        total = y + Surface.D(8);
    }

    /// <summary>
    /// Returns the message height and refills m.Items, m.Copy and m.SaveAll, all relative to the
    /// message top and the column's left edge. User content is right-aligned to cw; assistant
    /// content starts at D(46).
    /// </summary>
    private int LayoutMsg(Msg m, int cw)
    {
        m.Items.Clear();
        m.Copy = Rectangle.Empty;
        m.SaveAll = Rectangle.Empty;

        if (m.Role == "user")
        {
            // A bubble may take 82% of the column, so cw 700 gives bw 574, and text wraps at bw
            // minus 2·px. The line height is 1.42 times the body font height.
            int px = Surface.D(18), py = Surface.D(12), bw = (int)(cw * 0.82), LH = (int)Math.Round(Th.Body.Height * 1.42);
            int y = 0;
            // Attachments are rendered as label cards above the bubble.
            for (int i = 0; i < m.Atts.Count; i++)
            {
                Att a = m.Atts[i];
                string sz = CodeUtil.Size(a.Size);
                Item it = new Item();
                // Kind 3 marks an attachment card. Idx is its position in m.Atts, and Lang carries
                // the size text rather than a language.
                it.Kind = 3; it.Idx = i;
                it.Lines.Add(a.Name); it.Lang = sz;
                it.F = Th.Small; it.C = Th.FG;
                // Each card is as wide as the name, the size text and D(70) need, capped at bw,
                // and is right-aligned. Cards stack D(34) tall with D(6) between them, and the
                // bubble starts below the last one.
                int wcd = Math.Min(bw, Gfx.Width(a.Name, Th.Small) + Gfx.Width(sz, Th.Tiny) + Surface.D(70));
                it.R = new Rectangle(cw - wcd, y, wcd, Surface.D(34));
                m.Items.Add(it);
                y += Surface.D(34) + Surface.D(6);
            }
            // A message with files but no text ends at the last card, without its trailing gap,
            // and is never shorter than D(34).
            if (m.Text.Trim().Length == 0) return Math.Max(Surface.D(34), y - Surface.D(6));
            Item b = new Item();
            b.Kind = 2; b.F = Th.Body; b.C = Th.FG; b.LH = LH;
            int wmax = 0;
            // Each newline-separated paragraph wraps on its own, so hard line breaks in the input
            // are kept.
            foreach (string para in m.Text.Replace("\r", "").Split('\n'))
            {
                List<string> seg = Wrap(para, Th.Body, bw - 2 * px);
                foreach (string s in seg)
                {
                    b.Lines.Add(s);
                    wmax = Math.Max(wmax, Gfx.Width(s, Th.Body));
                }
            }
            // The bubble shrinks to its widest line plus padding, capped at bw, and sits flush
            // right at cw minus w.
            int w = Math.Min(bw, wmax + 2 * px + Surface.D(2));
            // For example, 3 lines at LH 24 give 72 plus 2·py.
            int h = b.Lines.Count * LH + 2 * py;
            b.R = new Rectangle(cw - w, y, w, h);
            m.Items.Add(b);
            return y + h;
        }
        else
        {
            int x0 = Surface.D(46), maxw = cw - x0;
            // Util.Strip supplies the body to lay out and sets m.Thinking, which DrawMsg reads
            // later.
            string body = Util.Strip(m.Text, out m.Thinking);
            int y = Surface.D(5), LH = (int)Math.Round(Th.Body.Height * 1.5), LHH = (int)Math.Round(Th.BodyB.Height * 1.4), LHC = (int)Math.Round(Th.Mono.Height * 1.3);

            // Splitting on ``` puts fence contents at odd indexes: "a```py\nx```b" gives "a",
            // "py\nx" and "b". When the closing marker is still missing, everything after the
            // opening one sits at an odd index and is laid out as code.
            string[] fenced = body.Split(new string[] { "```" }, StringSplitOptions.None);
            for (int f = 0; f < fenced.Length; f++)
            {
                string part = fenced[f];
                if ((f % 2) == 1)
                {
                    // Fenced block: an optional language tag on the first line.
                    string lang = "", code = part;
                    int nl = part.IndexOf('\n');
                    if (nl >= 0)
                    {
                        string first = part.Substring(0, nl).Trim();
                        // The first line counts as the tag only when it has no space and at most
                        // 20 characters. "```python\nx=1" gives tag "python" and code "x=1", and
                        // an empty first line is dropped the same way with no tag. Otherwise the
                        // whole part stays code.
                        if (first.IndexOf(' ') < 0 && first.Length <= 20) { lang = first; code = part.Substring(nl + 1); }
                    }
                    // Trailing newlines and spaces are removed so the block does not end in blank
                    // rows.
                    code = code.Replace("\r", "").TrimEnd('\n', ' ');

                    Item it = new Item();
                    it.Kind = 1; it.F = Th.Mono; it.C = Th.CODEFG; it.LH = LHC;
                    it.Lang = lang; it.Code = code;
                    // Best-effort filename from the model's own introduction (the line above the
                    // fence) - that line is how the reply says which file this is.
                    it.Name = CodeUtil.GuessName(f > 0 ? fenced[f - 1] : "", code);
                    int px = Surface.D(14);
                    // Each source line wraps separately at the block's inner width, with D(14) of
                    // padding on each side.
                    foreach (string para in code.Split('\n')) WrapCode(para, Th.Mono, maxw - 2 * px, it.Lines);
                    int head = Surface.D(34);
                    // Height is the row count times LHC, plus the D(34) header and D(14) of bottom
                    // padding; DrawMsg starts the first row at D(34) to match.
                    int h = it.Lines.Count * LHC + head + Surface.D(14);
                    it.R = new Rectangle(x0, y, maxw, h);
                    m.Items.Add(it);
                    y += h + Surface.D(10);
                    continue;
                }

                foreach (string raw in part.Replace("\r", "").Split('\n'))
                {
                    string t = raw.Trim();
                    // A blank line adds D(8) of space but no item.
                    if (t.Length == 0) { y += Surface.D(8); continue; }
                    // Horizontal rules are dropped rather than drawn.
                    if (t == "---" || t == "***") continue;
                    bool head = false, bul = false;
                    // Any run of leading '#' marks a heading, whatever its level. Bullets "- ", "*
                    // " and "• " lose their marker and are indented D(20); DrawMsg paints a dot in
                    // that indent.
                    if (t.StartsWith("#")) { head = true; t = t.TrimStart('#').Trim(); }
                    else if (t.StartsWith("- ") || t.StartsWith("* ") || t.StartsWith("• ")) { bul = true; t = t.Substring(2).Trim(); }
                    // Bold, underline and inline-code markers are removed rather than styled.
                    t = t.Replace("**", "").Replace("__", "").Replace("`", "");

                    Font font = head ? Th.BodyB : Th.Body;
                    int lh = head ? LHH : LH, ind = bul ? Surface.D(20) : 0;
                    Item it = new Item();
                    it.Kind = 0; it.F = font; it.C = Th.FG; it.LH = lh; it.Bullet = bul;
                    it.Lines = Wrap(t, font, maxw - ind);
                    int h = it.Lines.Count * lh;
                    // A heading sits D(6) lower than its slot and is followed by D(10); other
                    // lines are followed by D(4).
                    it.R = new Rectangle(x0 + ind, y + (head ? Surface.D(6) : 0), maxw - ind, h);
                    m.Items.Add(it);
                    y += h + (head ? Surface.D(10) : Surface.D(4));
                }
            }

            // Only a reply with visible body text gets a copy row, so a reply that so far has only
            // thinking has none.
            if (body.Trim().Length > 0)
            {
                y += Surface.D(4);
                m.Copy = new Rectangle(x0 - Surface.D(8), y, Surface.D(112), Surface.D(30));
                // Offer a bundle the moment there is more than one file to save - one or no
                // files gets no button.
                int nf = 0;
                // Counts code items whose guessed name is non-empty.
                foreach (Item it in m.Items)
                    if (it.Kind == 1 && it.Name.Length > 0) nf++;
                if (nf >= 2) m.SaveAll = new Rectangle(m.Copy.Right + Surface.D(6), y, Surface.D(196), Surface.D(30));
                y += Surface.D(30);
            }
            // Never shorter than D(34), so the D(30) logo drawn at the message top fits.
            return Math.Max(y, Surface.D(34));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Gfx.Smooth(g);
        g.Clear(Th.BG);
        // hot is emptied before anything is drawn, and each draw routine re-adds the regions it
        // paints.
        hot.Clear();

        // The thumb is cleared too, so a drag cannot start on a scrollbar that is not shown.
        if (msgs.Count == 0) { thumb = Rectangle.Empty; DrawWelcome(g); return; }

        // Layout runs again and scrollY is clamped here in case the content has shrunk since the
        // last change.
        EnsureLayout();
        int maxs = MaxScroll();
        if (scrollY > maxs) scrollY = maxs;
        if (scrollY < 0) scrollY = 0;

        int cw = Gfx.Col(Width);
        // x0 centres the column in the control; every item rectangle is offset by it and by the
        // message top.
        int x0 = (Width - cw) / 2;
        for (int i = 0; i < msgs.Count; i++)
        {
            Msg m = msgs[i];
            int top = m.Top - scrollY;
            if (top + m.H < -Surface.D(10) || top > Height + Surface.D(10)) continue;    // cull off-screen
            // The rise-in eases out quadratically over 360 ms, starting D(18) below its place. At
            // age 180, q is 0.5 and the offset is a quarter of D(18).
            if (Gfx.Fx && m.Born != 0)
            {
                int age = Environment.TickCount - m.Born;        // Born == 0 is "no animation" (restore)
                if (age >= 0 && age < 360)
                {
                    float q = 1f - age / 360f;
                    top += (int)((q * q) * Surface.D(18));
                }
            }
            DrawMsg(g, m, i, x0, top, cw);
        }
        DrawScrollbar(g);
    }

    // Lines share one left edge; each is centered within its own LH slot so mixed heading/body
    // widths never drift vertically. Empty lines are skipped.
    private void DrawLines(Graphics g, Item it, int x, int y)
    {
        for (int i = 0; i < it.Lines.Count; i++)
        {
            string s = it.Lines[i];
            if (s.Length == 0) continue;
            // Each row's rectangle gets D(10) of horizontal slack beyond the item width.
            TextRenderer.DrawText(g, s, it.F, new Rectangle(x, y + i * it.LH, it.R.Width + Surface.D(10), it.LH), it.C,
                TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
        }
    }

    private void DrawMsg(Graphics g, Msg m, int idx, int x0, int top, int cw)
    {
        bool last = idx == msgs.Count - 1;

        if (m.Role == "user")
        {
            foreach (Item it in m.Items)
            {
                Rectangle rr = new Rectangle(x0 + it.R.X, top + it.R.Y, it.R.Width, it.R.Height);
                if (it.Kind == 3)
                {
                    // Attachment cards get "att:message:index" ids, which go to Command when
                    // clicked.
                    string id = "att:" + idx + ":" + it.Idx;
                    hot.Add(new Hot(rr, id));
                    bool hv = hoverId == id;
                    Gfx.Fill(g, hv ? Th.HOVER : Th.BG, rr, Surface.D(12));
                    Gfx.Frame(g, rr, Surface.D(12));
                    // The card icon is a small rounded page outline with two short text lines.
                    float ix = rr.X + Surface.D(13), cy = rr.Y + rr.Height / 2f;
                    Gfx.Stroke(g, Th.SUB, new RectangleF(ix, cy - Surface.D(7), Surface.D(11), Surface.D(14)), Surface.D(2), 1.3f);
                    using (Pen pn = new Pen(Th.SUB, 1.2f)) { g.DrawLine(pn, ix + Surface.D(3), cy - Surface.D(2), ix + Surface.D(8), cy - Surface.D(2)); g.DrawLine(pn, ix + Surface.D(3), cy + Surface.D(2), ix + Surface.D(8), cy + Surface.D(2)); }
                    // For cards, it.Lang holds the size text set in LayoutMsg.
                    int wsz = Gfx.Width(it.Lang, Th.Tiny);
                    // The name gets whatever width remains after the icon, the size text and
                    // padding, never less than D(20), and is ellipsized.
                    TextRenderer.DrawText(g, it.Lines[0], Th.Small, new Rectangle(rr.X + Surface.D(34), rr.Y, Math.Max(Surface.D(20), rr.Width - Surface.D(34) - wsz - Surface.D(22)), rr.Height), Th.FG,
                        TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
                    TextRenderer.DrawText(g, it.Lang, Th.Tiny, new Rectangle(rr.Right - wsz - Surface.D(14), rr.Y, wsz + Surface.D(4), rr.Height), Th.MUTED,
                        TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
                    continue;
                }
                // The D(18) and D(12) insets match px and py in LayoutMsg.
                Gfx.Fill(g, Th.BUBBLE, rr, Surface.D(20));
                DrawLines(g, it, rr.X + Surface.D(18), rr.Y + Surface.D(12));
            }
            return;
        }

        // Only the last message pulses, and only while busy; Logo.Draw receives phase when pulsing
        // and -1 otherwise.
        bool pulsing = busy && last;
        // Assistant ball mark: solid while idle, breathing while its own reply streams.
        Logo.Draw(g, new RectangleF(x0, top, Surface.D(30), Surface.D(30)), pulsing ? phase : -1);

        // Pass 1: paint items.
        for (int i = 0; i < m.Items.Count; i++)
        {
            Item it = m.Items[i];
            Rectangle rr = new Rectangle(x0 + it.R.X, top + it.R.Y, it.R.Width, it.R.Height);
            if (it.Kind == 1)
            {
                Gfx.Fill(g, Th.CODEBG, rr, Surface.D(12));
                Gfx.Frame(g, rr, Surface.D(12));
                // Code-block buttons are hidden on the reply that is still streaming; the label is
                // still drawn.
                DrawCodeHead(g, idx, i, it, rr, !pulsing || !last);
                DrawLines(g, it, rr.X + Surface.D(14), rr.Y + Surface.D(34));
            }
            else
            {
                // The bullet dot sits D(14) left of the indented text, centred on the first row.
                if (it.Bullet) using (SolidBrush br = new SolidBrush(Th.SUB))
                    g.FillEllipse(br, rr.X - Surface.D(14), rr.Y + it.LH / 2f - Surface.D(5) / 2f, Surface.D(5), Surface.D(5));
                DrawLines(g, it, rr.X, rr.Y);
            }
        }

        // Pass 2: thinking line / typing dots.
        int my = top + m.H;
        // The waiting label appears only while the reply is thinking and has no laid-out items
        // yet.
        if (m.Thinking && m.Items.Count == 0)
        {
            TextRenderer.DrawText(g, "Бодож байна…", Th.Body, new Rectangle(x0 + Surface.D(46), top + Surface.D(5), Surface.D(300), Surface.D(24)), Th.MUTED,
                TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
        }
        else if (busy)
        {
            if (last && m.Items.Count == 0)
            {
                // Three dots breathing in a wave.
                for (int i = 0; i < 3; i++)
                {
                    // Each dot lags the previous one by 0.9 rad. Only the positive half of the
                    // sine lifts a dot, by up to D(4), and raises its alpha from 150 up to 230.
                    float wave = (float)Math.Sin(phase * 1.4 - i * 0.9);
                    float dy = top + Surface.D(17) - Math.Max(0, wave) * Surface.D(4);
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(150 + (int)(Math.Max(0, wave) * 80), Th.FG)))
                        g.FillEllipse(br, x0 + Surface.D(48) + i * Surface.D(14), dy - Surface.D(3), Surface.D(7), Surface.D(7));
                }
            }
        }

        // Pass 3: typewriter caret at the stream head - this label's own text cursor, not the mouse.
        if (busy && last && m.Items.Count > 0)
        {
            Item lastIt = m.Items[m.Items.Count - 1];
            // The caret blinks on phase/2.2. At 0.3 rad per 33 ms tick, each on or off half lasts
            // about 7.3 ticks, roughly 240 ms. It follows only plain text items, so none shows
            // after a trailing code block.
            if (lastIt.Kind == 0 && lastIt.Lines.Count > 0 && ((int)(phase / 2.2f) % 2) == 0)
            {
                int li = lastIt.Lines.Count - 1;
                // Placed D(3) past the measured width of the last row.
                int cx = x0 + lastIt.R.X + Gfx.Width(lastIt.Lines[li], lastIt.F) + Surface.D(3);
                int cyy = top + lastIt.R.Y + li * lastIt.LH + (lastIt.LH - Surface.D(17)) / 2;
                Gfx.Fill(g, Th.FG, new Rectangle(cx, cyy, Surface.D(2), Surface.D(17)), Surface.D(1));
            }
        }

        // Pass 4: actions. Save-all means "keep everything the model just wrote" - one file gets
        // no button, two or more get one.
        bool inHover = mouse.Y >= top && mouse.Y < my && mouse.X >= x0 && mouse.X < x0 + cw;
        // inHover is true when the pointer lies within the column and between this message's top
        // and bottom. The copy row stays hidden on the reply that is still streaming. Otherwise it
        // appears on hover, while its own done label shows, or while the button itself is hovered.
        if (m.Copy.Width > 0 && (!busy || !last))
        {
            if (inHover || copiedIdx == idx || hoverId == "copy:" + idx)
            {
                Rectangle cr = new Rectangle(x0 + m.Copy.X, top + m.Copy.Y, m.Copy.Width, m.Copy.Height);
                string id = "copy:" + idx;
                hot.Add(new Hot(cr, id));
                bool hv = hoverId == id, cp = copiedIdx == idx;
                if (hv) Gfx.Fill(g, Th.HOVER, cr, Surface.D(9));
                float ix = cr.X + Surface.D(12), cy = cr.Y + cr.Height / 2f;
                Color c = cp ? Th.OK : Th.MUTED;
                using (Pen p = new Pen(c, 1.5f))
                {
                    p.StartCap = p.EndCap = LineCap.Round;
                    // The done state draws a check mark; the idle state draws two offset rounded
                    // squares.
                    if (cp) { g.DrawLine(p, ix, cy, ix + Surface.D(3), cy + Surface.D(7) / 2f); g.DrawLine(p, ix + Surface.D(3), cy + Surface.D(7) / 2f, ix + Surface.D(10), cy - Surface.D(4)); }
                    else { Gfx.Stroke(g, c, new RectangleF(ix + Surface.D(3), cy - Surface.D(6), Surface.D(9), Surface.D(10)), Surface.D(2), 1.4f); Gfx.Stroke(g, c, new RectangleF(ix, cy - Surface.D(3), Surface.D(9), Surface.D(10)), Surface.D(2), 1.4f); }
                }
                TextRenderer.DrawText(g, cp ? "Хуулсан" : "Хуулах", Th.Small, new Rectangle(cr.X + Surface.D(32), cr.Y, cr.Width - Surface.D(34), cr.Height), cp ? Th.OK : Th.SUB,
                    TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
            }
        }

        if (m.SaveAll.Width > 0 && (!busy || !last))
        {
            // Save-all shows on hover or while its done label is flashing; the flashed text comes
            // from whoever called Flash.
            if (inHover || copiedCode == "saveall:" + idx)
            {
                Rectangle sr = new Rectangle(x0 + m.SaveAll.X, top + m.SaveAll.Y, m.SaveAll.Width, m.SaveAll.Height);
                string id = "saveall:" + idx;
                hot.Add(new Hot(sr, id));
                bool hv = hoverId == id, sv = copiedCode == id;
                if (hv) Gfx.Fill(g, Th.HOVER, sr, Surface.D(9));
                Color c = sv ? Th.OK : Th.MUTED;
                float ix = sr.X + Surface.D(12), cy = sr.Y + sr.Height / 2f;
                using (Pen p = new Pen(c, 1.5f))
                {
                    p.StartCap = p.EndCap = LineCap.Round;
                    p.LineJoin = LineJoin.Round;
                    // A down arrow above a baseline.
                    g.DrawLine(p, ix + Surface.D(6), cy - Surface.D(6), ix + Surface.D(6), cy + Surface.D(3));
                    g.DrawLine(p, ix + Surface.D(2), cy - Surface.D(1), ix + Surface.D(6), cy + Surface.D(3));
                    g.DrawLine(p, ix + Surface.D(10), cy - Surface.D(1), ix + Surface.D(6), cy + Surface.D(3));
                    g.DrawLine(p, ix, cy + Surface.D(7), ix + Surface.D(12), cy + Surface.D(7));
                }
                TextRenderer.DrawText(g, sv ? flashLabel : "Бүх файлыг хадгалах", Th.Small, new Rectangle(sr.X + Surface.D(32), sr.Y, sr.Width - Surface.D(34), sr.Height), sv ? Th.OK : Th.SUB,
                    TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
            }
        }
    }

    // Language + the model's own filename on the left, the actions on the right: run for a
    // runnable language, edit, save, apply when the host accepts the file name, and copy always.
    private void DrawCodeHead(Graphics g, int idx, int k, Item it, Rectangle r, bool btns)
    {
        // With neither a name nor a language, the label is the fixed fallback; with both, it reads
        // name, a middle dot, then language.
        string lab = it.Lang.Length > 0 ? it.Lang : "код";
        if (it.Name.Length > 0) lab = it.Lang.Length > 0 ? it.Name + "  ·  " + it.Lang : it.Name;
        // An eltenix-* card is a capability request, not source code - label it as one.
        bool bata = it.Lang.StartsWith("eltenix-", StringComparison.OrdinalIgnoreCase);
        if (bata)
        {
            // The first line of an eltenix-* card's code is treated as its target and shown in the
            // label.
            string target = (it.Code ?? "").Split('\n')[0].Trim();
            string tl = it.Lang.ToLowerInvariant();
            // Only "eltenix-file" and "eltenix-open" show the target; every other eltenix-*
            // language gets the command label.
            lab = tl == "eltenix-file" ? "AI үйлдэл: файл үүсгэх  ·  " + target
                : tl == "eltenix-open" ? "AI үйлдэл: нээх  ·  " + target
                : "AI үйлдэл: компьютер дээр команд ажиллуулах";
        }
        // The label never takes more than half the header width.
        int lw = Math.Min(Gfx.Width(lab, Th.Tiny), r.Width / 2);
        TextRenderer.DrawText(g, lab, Th.Tiny, new Rectangle(r.X + Surface.D(14), r.Y + Surface.D(7), Math.Max(Surface.D(40), lw + Surface.D(6)), Surface.D(20)), Th.MUTED,
            TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
        // With buttons off, only the label is drawn and no hit regions are added.
        if (!btns) return;

        // Each entry becomes a hit id "prefix:message:item", for example "cs:4:2". OnMouseClick
        // handles "cc" itself and passes the rest to Command.
        List<string[]> acts = new List<string[]>();                   // {id, label, done}
        if (bata)
            acts.Add(new string[] { "ax", "Зөвшөөрөх", "Хийгдсэн" });
        else
        {
            // Run appears only when CodeRunner.Norm returns non-null for the language.
            if (CodeRunner.Norm(it.Lang) != null) acts.Add(new string[] { "cr", "▶ Ажиллуулах", "Ажиллууллаа" });
            acts.Add(new string[] { "ce", "Засах", "Засах" });
            acts.Add(new string[] { "cs", "Хадгалах", "Хадгалсан" });
            if (CanApply != null && CanApply(it.Name)) acts.Add(new string[] { "ca", "Файлд хэрэглэх", "Хэрэглэсэн" });
        }
        acts.Add(new string[] { "cc", "Хуулах", "Хуулсан" });

        int[] W = new int[acts.Count];
        int total = 0;
        for (int i = 0; i < acts.Count; i++)
        {
            // A button is as wide as the longer of its idle and done labels plus D(18), so
            // flashing does not resize it.
            W[i] = Math.Max(Gfx.Width(acts[i][1], Th.Small), Gfx.Width(acts[i][2], Th.Small)) + Surface.D(18);
            total += W[i] + Surface.D(2);
        }
        int minL = Surface.D(14) + lw + Surface.D(16);
        int start = 0;
        // When the row would crowd the label, buttons are dropped from the left, so run or edit go
        // first. The loop stops before the last entry, so copy always stays.
        while (start < acts.Count - 1 && r.Width - Surface.D(8) - total < minL) { total -= W[start] + Surface.D(2); start++; }

        // The remaining buttons are packed flush right, D(8) from the edge and D(2) apart.
        int x = r.Right - Surface.D(8) - total;
        for (int i = start; i < acts.Count; i++)
        {
            string a = acts[i][0];
            string key = a + ":" + idx + ":" + k;
            Rectangle br = new Rectangle(x, r.Y + Surface.D(5), W[i], Surface.D(24));
            hot.Add(new Hot(br, key));
            bool hv = hoverId == key;
            // Edit never shows a done label.
            bool cp = copiedCode == key && a != "ce";
            if (hv) Gfx.Fill(g, Th.HOVER2, br, Surface.D(7));
            TextRenderer.DrawText(g, cp ? acts[i][2] : acts[i][1], Th.Small, br, cp ? Th.OK : Th.SUB,
                TFx.EndEllipsis | TFx.HorizontalCenter | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
            x += W[i] + Surface.D(2);
        }
    }

    // ---- scrollbar on the right edge ----
    private Rectangle thumb = Rectangle.Empty;
    private bool dragging, thumbHover;
    /// <summary>
    /// Distance from the thumb top to the grab point, so the thumb does not jump under the pointer
    /// when a drag starts.
    /// </summary>
    private int dragDY;

    private void DrawScrollbar(Graphics g)
    {
        // thumb stays empty whenever no scrollbar is drawn, and the mouse handlers check IsEmpty
        // before hit-testing it.
        thumb = Rectangle.Empty;
        int maxs = MaxScroll();
        if (maxs <= 0 || total <= 0) return;
        // Thumb length is Height squared over total, with a D(40) minimum. Height 600 and total
        // 1800 give 200; then maxs 1200 and scrollY 600 place it at (600−200)·600/1200 = 200. The
        // long casts keep the products from overflowing.
        int th = Math.Max(Surface.D(40), (int)((long)Height * Height / total));
        int ty = (int)((long)(Height - th) * scrollY / maxs);
        thumb = new Rectangle(Width - Surface.D(11), ty, Surface.D(6), th);
        Color c = dragging || thumbHover ? Th.MUTED : Th.BORDER;
        Gfx.Fill(g, c, thumb, Surface.D(3));
    }

    // ---- empty state: the centered welcome identity ----
    private void DrawWelcome(Graphics g)
    {
        string head, sub;
        // The default branch covers "nomodel" and any unknown state.
        switch (State)
        {
            case "ready": head = "Сайн байна уу"; sub = "Би Bata — Монгол хэлээр ярьдаг туслах. Юу асуух вэ?"; break;
            case "noserver": head = "llama.cpp дутуу байна"; sub = "Модель ажиллуулахад llama-server.exe хэрэгтэй."; break;
            case "downloading": head = "llama.cpp татаж байна"; sub = Detail; break;
            case "loading": head = "Модель ачаалж байна"; sub = Detail.Length > 0 ? Detail : "Түр хүлээнэ үү…"; break;
            case "error": head = "Алдаа гарлаа"; sub = Detail; break;
            default: head = "Эхлэхэд бэлэн"; sub = "GGUF форматтай моделоо сонгоод яриагаа эхлээрэй."; break;
        }

        // Text and buttons use a width capped at D(680) and kept D(40) narrower than the control.
        int sw = Math.Min(Surface.D(680), Width - Surface.D(40));
        int ball = Surface.D(60);
        // A ready model also gets four 2-column chips and the key hints, so its block is
        // taller than the offline/download states and needs its own vertical budget below.
        bool rdy = State == "ready";
        int chipH = Surface.D(104), chipGap = Surface.D(14);
        int chipRows = 2;
        bool rdyInst = rdy && ShowInstall;  // dedicated row - keeps the two install paths visibly distinct
        // blockH sums everything stacked below so the whole block can be centred. The ready state
        // adds the chip grid, the hint row and the optional install row; other states add their
        // smaller footers.
        int blockH = ball + Surface.D(22) + Surface.D(46) + Surface.D(6) + Surface.D(26) + Surface.D(34)
            + (rdy ? chipH * chipRows + chipGap + Surface.D(52) + (rdyInst ? Surface.D(56) : 0) : State == "downloading" ? Surface.D(30) : State == "loading" ? Surface.D(10) : Surface.D(46));
        // Centred, lifted by D(24), and never closer than D(10) to the top.
        int y = Math.Max(Surface.D(10), (Height - blockH) / 2 - Surface.D(24));
        int cx = Width / 2;

        // Ambient identity behind the title: three drifting colored auras (Gfx.Halo), tinted
        // by the theme, and a soft pulse on the logo while a model loads or downloads.
        bool loadingGlow = State == "loading" || State == "downloading";
        float ballY = y + ball / 2f;
        int ballD = ball;
        // While loading, the first two halos grow and shrink against each other by up to D(10).
        // Positional drift happens only when Gfx.Fx is on.
        float pulse = loadingGlow ? (float)Math.Sin(phase * 0.5) * Surface.D(10) : 0;
        float dr = Gfx.Fx ? (float)Math.Sin(phase * 0.09) * Surface.D(34) : 0;
        float ds = Gfx.Fx ? (float)Math.Cos(phase * 0.07) * Surface.D(14) : 0;
        Gfx.Halo(g, cx - Surface.D(70) + dr, ballY + Surface.D(6) + ds, Surface.D(190) + pulse, Th.A1, Th.Dark ? 60 : 46);
        Gfx.Halo(g, cx + Surface.D(80) - dr, ballY + Surface.D(14) - ds, Surface.D(180) - pulse, Th.A2, Th.Dark ? 48 : 38);
        Gfx.Halo(g, cx + ds, ballY - Surface.D(10) + dr * .4f, Surface.D(130), Th.A3, Th.Dark ? 30 : 22);
        Logo.Draw(g, new RectangleF(cx - ballD / 2f, y, ballD, ballD), loadingGlow ? phase : -1);
        y += ball + Surface.D(22);
        TextRenderer.DrawText(g, head, Th.Hero, new Rectangle(cx - sw / 2, y, sw, Surface.D(46)), Th.FG,
            TFx.EndEllipsis | TFx.HorizontalCenter | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
        y += Surface.D(46) + Surface.D(6);
        TextRenderer.DrawText(g, sub, Th.Sub, new Rectangle(cx - sw / 2, y, sw, Surface.D(26)), Th.MUTED,
            TFx.EndEllipsis | TFx.HorizontalCenter | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
        y += Surface.D(26) + Surface.D(34);

        switch (State)
        {
            case "ready":
                {
                    // Four 2-column prompt chips with a glow on hover.
                    int cw = (sw - chipGap) / 2;
                    // Two chips per row share sw minus one gap.
                    int startX = cx - sw / 2;
                    for (int i = 0; i < Prompts.Length; i++)
                    {
                        // Index i goes to column i % 2 and row i / 2, so four prompts fill the 2×2
                        // grid that chipRows assumes.
                        int col = i % 2, row = i / 2;
                        Rectangle cr = new Rectangle(startX + col * (cw + chipGap), y + row * (chipH + chipGap), cw, chipH);
                        string id = "chip:" + Prompts[i];
                        bool hv = hoverId == id;
                        // The glow is drawn before the fill, so it shows only around the chip.
                        if (hv) Gfx.Glow(g, cr, Surface.D(16), Th.FG, 6, 30);
                        Gfx.Fill(g, Th.BG, cr, Surface.D(16));
                        Gfx.Stroke(g, hv ? Th.FGH : Th.LINE, cr, Surface.D(16), 1);
                        Rectangle disc = new Rectangle(cr.X + Surface.D(16), cr.Y + Surface.D(16), Surface.D(36), Surface.D(36));
                        Gfx.Fill(g, hv ? Th.FG : Th.HOVER, disc, Surface.D(11));
                        Ico.Draw(g, Icons[i], disc.X + disc.Width / 2f, disc.Y + disc.Height / 2f, Surface.D(8), hv ? Th.INV : Th.FG, 1.7f);
                        TextRenderer.DrawText(g, Caps[i], Th.UiB, new Rectangle(cr.X + Surface.D(64), cr.Y + Surface.D(16), cr.Width - Surface.D(80), Surface.D(36)), Th.FG,
                            TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
                        // At most two lines of the prompt are shown; when the wrap gives more, the
                        // second line ends in an ellipsis.
                        List<string> sg = Wrap(Prompts[i], Th.Ui, cr.Width - Surface.D(36));
                        int ih = (int)Math.Round(Th.Ui.Height * 1.3);
                        for (int k = 0; k < sg.Count && k < 2; k++)
                        {
                            string s = sg[k];
                            if (k == 1 && sg.Count > 2) s = s.TrimEnd() + "…";
                            TextRenderer.DrawText(g, s, Th.Ui, new Rectangle(cr.X + Surface.D(18), cr.Y + Surface.D(60) + k * ih, cr.Width - Surface.D(30), ih), Th.SUB,
                                TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
                        }
                        hot.Add(new Hot(cr, id));
                    }
                    // The key hints start D(24) below the grid.
                    y += chipH * chipRows + chipGap + Surface.D(24);

                    // Keyboard hints beneath the chip grid.
                    DrawKeyHints(g, cx, y);
                    // The install button sits D(34) under the hints, inside the extra D(56) that
                    // rdyInst adds to blockH.
                    if (rdyInst) { DrawButtons(g, y + Surface.D(34), new[] { "Хязгааргүй ашиглахын тулд Bata загвар суулгах" }, new[] { "install" }, new[] { false }); }
                    break;
                }
            case "nomodel":
                // In each pair the first button is the primary, filled one.
                DrawButtons(g, y, new[] { "Bata загвар суулгах", "Модель сонгох" }, new[] { "install", "pickmodel" }, new[] { true, false });
                break;
            case "noserver":
                DrawButtons(g, y, new[] { "Автоматаар татах", "Гараар сонгох" }, new[] { "download", "pickserver" }, new[] { true, false });
                break;
            case "error":
                DrawButtons(g, y, new[] { "Модель сонгох", "llama.cpp татах" }, new[] { "pickmodel", "download" }, new[] { true, false });
                break;
            case "downloading":
                // A real progress bar: the accent track fills as bytes arrive.
                int bw = Surface.D(340);
                Rectangle track = new Rectangle(cx - bw / 2, y + Surface.D(8), bw, Surface.D(8));
                Gfx.Fill(g, Th.LINE, track, Surface.D(4));
                // Progress is clamped first, so 50 fills half of bw. The filled part is at least
                // D(8), so 0% still shows a nub.
                int fill = Math.Max(Surface.D(8), bw * Math.Max(0, Math.Min(100, Progress)) / 100);
                Gfx.Fill(g, Th.FG, new Rectangle(track.X, track.Y, fill, track.Height), Surface.D(4));
                break;
        }
    }

    /// <summary>
    /// Lays out a centred row of pills. Each is its label width plus D(52), with D(12) gaps and
    /// radius h/2, and each adds a hit region with its id.
    /// </summary>
    private void DrawButtons(Graphics g, int y, string[] t, string[] ids, bool[] prim)
    {
        int gap = Surface.D(12), h = Surface.D(44);
        int n = t.Length;
        int[] w = new int[n];
        int total = gap * (n - 1);
        for (int i = 0; i < n; i++) { w[i] = Gfx.Width(t[i], Th.UiB) + Surface.D(52); total += w[i]; }
        int x = (Width - total) / 2;
        for (int i = 0; i < n; i++)
        {
            Rectangle rr = new Rectangle(x, y, w[i], h);
            bool hv = hoverId == ids[i];
            hot.Add(new Hot(rr, ids[i]));
            if (prim[i])
            {
                Gfx.Fill(g, hv ? Th.FGH : Th.FG, rr, h / 2f);
                TextRenderer.DrawText(g, t[i], Th.UiB, rr, Th.INV,
                    TFx.EndEllipsis | TFx.HorizontalCenter | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
            }
            else
            {
                Gfx.Fill(g, hv ? Th.HOVER : Th.BG, rr, h / 2f);
                Gfx.Stroke(g, Th.LINE, rr, h / 2f, 1);
                TextRenderer.DrawText(g, t[i], Th.UiB, rr, Th.FG,
                    TFx.EndEllipsis | TFx.HorizontalCenter | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
            }
            x += w[i] + gap;
        }
    }

    // "Ctrl+N Шинэ чат" pairs: each key in a rounded tile, its action after it. Centered, only
    // painted when the whole row fits - otherwise the chips above own that vertical space.
    private void DrawKeyHints(Graphics g, int cx, int y)
    {
        string[] keys = { "Ctrl+N", "Ctrl+O", "Ctrl+B", "Esc" };
        string[] acts = { "Шинэ чат", "Файл", "Самбар", "Зогсоох" };
        int[] wk = new int[keys.Length], wa = new int[keys.Length];
        int total = 0;
        int gap = Surface.D(20);
        // The widths are summed first so the row can be skipped whole rather than clipped.
        for (int i = 0; i < keys.Length; i++) { wk[i] = Gfx.Width(keys[i], Th.Tiny) + Surface.D(14); wa[i] = Gfx.Width(acts[i], Th.Tiny); total += wk[i] + Surface.D(8) + wa[i]; }
        total += gap * (keys.Length - 1);
        if (total > Width - Surface.D(24)) return;                 // narrow window: chips say it all
        int x = cx - total / 2;
        int h = Surface.D(22);
        for (int i = 0; i < keys.Length; i++)
        {
            Rectangle kr = new Rectangle(x, y, wk[i], h);
            Gfx.Fill(g, Th.SIDE, kr, Surface.D(7));
            Gfx.Stroke(g, Th.LINE, kr, Surface.D(7), 1);
            TextRenderer.DrawText(g, keys[i], Th.Tiny, kr, Th.SUB,
                TFx.EndEllipsis | TFx.HorizontalCenter | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
            TextRenderer.DrawText(g, acts[i], Th.Tiny, new Rectangle(x + wk[i] + Surface.D(8), y, wa[i] + Surface.D(6), h), Th.MUTED,
                TFx.EndEllipsis | TFx.NoPrefix | TFx.SingleLine | TFx.VerticalCenter | TFx.NoPadding);
            x += wk[i] + Surface.D(8) + wa[i] + gap;
        }
    }

    /// <summary>
    /// While dragging, the thumb top is clamped to 0..trackMax and mapped back to scrollY. With
    /// trackMax 400 and maxs 1200, a thumb top of 200 gives scrollY 600.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        mouse = e.Location;
        if (dragging)
        {
            int maxs = MaxScroll(), th = thumb.Height;
            int trackMax = Math.Max(1, Height - th);
            int newY = e.Y - dragDY;
            scrollY = (int)((long)Math.Max(0, Math.Min(trackMax, newY)) * maxs / trackMax);
            follow = scrollY >= maxs - Surface.D(6);
            Invalidate();
            return;
        }
        // The thumb's hit zone is widened by D(6) on each side.
        bool th1 = !thumb.IsEmpty && Rectangle.Inflate(thumb, Surface.D(6), 0).Contains(e.Location);
        string prev = hoverId;
        string id = Surface.HitId(hot, e.Location);
        // hoverMsg is matched on the vertical span alone.
        int mi = -1;
        if (msgs.Count > 0)
            for (int i = 0; i < msgs.Count; i++) { int t = msgs[i].Top - scrollY; if (e.Y >= t && e.Y < t + msgs[i].H) { mi = i; break; } }
        // Repaints on any hover change; the cursor becomes a hand over any hit region or the
        // thumb.
        if (id != prev || mi != hoverMsg || th1 != thumbHover)
        {
            hoverId = id; hoverMsg = mi; thumbHover = th1;
            Cursor = id != null || th1 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        else if (msgs.Count > 0) Invalidate();      // hover-revealed copy row
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Resetting to (-1,-1) hides the hover-only action rows once the pointer leaves.
        mouse = new Point(-1, -1);
        hoverId = null; hoverMsg = -1; thumbHover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && !thumb.IsEmpty &&
            Rectangle.Inflate(thumb, Surface.D(6), 0).Contains(e.Location))
        {
            // Capture keeps mouse moves arriving while the drag goes outside the control.
            dragging = true; dragDY = e.Y - thumb.Y; Capture = true;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (dragging) { dragging = false; Capture = false; Invalidate(); }
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (msgs.Count > 0)
        {
            int maxs = MaxScroll();
            // One 120-unit wheel notch scrolls 84 × Gfx.Scale pixels. A positive Delta, from
            // rolling up, decreases scrollY.
            scrollY -= (int)(e.Delta * 0.7f * Gfx.Scale);
            if (scrollY < 0) scrollY = 0;
            if (scrollY > maxs) scrollY = maxs;
            follow = scrollY >= maxs - Surface.D(6);
            Invalidate();
        }
        base.OnMouseWheel(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // A click on no region goes straight to the base handler; ids other than "copy:" and "cc:"
        // are passed to Command.
        string id = Surface.HitId(hot, e.Location);
        if (id == null) { base.OnMouseClick(e); return; }

        if (id.StartsWith("copy:"))
        {
            int mi;
            if (int.TryParse(id.Substring(5), out mi) && mi >= 0 && mi < msgs.Count)
            {
                // Copies the message text after Util.Vis and trimming; clipboard exceptions are
                // swallowed.
                try { Clipboard.SetText(Util.Vis(msgs[mi].Text).Trim()); } catch { }
                copiedIdx = mi; copiedTicks = 45;
                Sync();
            }
        }
        else if (id.StartsWith("cc:"))
        {
            // Copies Item.Code, the text before tab expansion; a block with empty code does
            // nothing.
            Item it = GetItemById(id);
            if (it != null && !string.IsNullOrEmpty(it.Code))
            {
                try { Clipboard.SetText(it.Code); } catch { }
                Flash(id, "Хуулсан");
            }
        }
        else if (Command != null) Command(id);
        base.OnMouseClick(e);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A resize changes the column width, so EnsureLayout reflows every message and a following
        // view stays at the bottom.
        if (msgs.Count > 0)
        {
            EnsureLayout();
            if (follow) scrollY = MaxScroll();
        }
    }
}
