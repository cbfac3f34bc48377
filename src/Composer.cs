/*
 * Composer is a chat input drawn as a rounded card on a Surface. Inside it sit a multiline
 * TextBox, up to two rows of attachment chips, a "+" attach button and a send/stop button. Wanted
 * turns the measured text and chip layout into a desired height, and Resized fires whenever that
 * may have changed. OnResize then calls LayoutInner to place the box and the placeholder.
 * Painting, hover and click all rebuild the chip layout from the current Width, so they agree on
 * where each chip and its × lie. User actions come out as the Submit, Stop, AttachClick and
 * PasteFiles events, while removing a chip is handled here.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class Composer : Surface {
    public TextBox Box;
    bool busyF;
    public bool Busy {
        get { return busyF; }
        // The timer is created once, on the first true, and reused after that. Each 33 ms tick
        // adds 2.2 to flow and repaints; setting false only stops the timer.
        set { busyF = value; if (value) { if (anim == null) { anim = new Timer(); anim.Interval = 33; anim.Tick += delegate { flow += 2.2f; Invalidate(); }; } anim.Start(); } else if (anim != null) anim.Stop(); Invalidate(); }
    }
    /// <summary>
    /// This grows without bound while busy, but OnPaint uses flow % 100. At 2.2 per tick, one sweep
    /// takes about 46 ticks, roughly 1.5 seconds.
    /// </summary>
    float flow;
    Timer anim;
    public List<Att> Atts = new List<Att>();
    public bool CanSend;   // the model is ready -> the button is live
    /// <summary>
    /// R is relative to the chip area, and ChipRect shifts it onto the card. More is how many
    /// attachments are hidden behind a "+N" box.
    /// </summary>
    class ChipBox { public Rectangle R; public int Index; public int More; } // Index -1 = “+2”
    const int PadX = 6;

    const int MaxRows = 2;                       // after which it scrolls
    /// <summary>
    /// This is a greedy flow over two rows. Row 0 fills first. In row 1, any chip that is not the
    /// last reserves an extra D(60) so a "+N" box can follow it. A chip that overflows row 1
    /// becomes "+N" and the loop stops. The x &gt; x0 test puts at least one chip on every row, so
    /// a chip wider than lim cannot loop forever. Example: with five files, two chips in each row
    /// and the fifth not fitting, More = 5 - 4 = 1.
    /// </summary>
    List<ChipBox> LayoutChips(int width, out int totalH) {
        var list = new List<ChipBox>(); totalH = 0; if (Atts.Count == 0) return list;
        // lim keeps a D(16) right margin inside the content width cw.
        int cw = width - 2 * D(PadX), x0 = D(16), lim = cw - D(16), rowH = D(32), gap = D(6);
        int row = 0, x = x0;
        for (int i = 0; i < Atts.Count; ) {
            // Each chip is its name width plus D(64) for the icon and ×, capped at D(210).
            int w = Math.Min(D(210), Gfx.Width(Atts[i].Name, Th.Small) + D(64));
            bool last = i == Atts.Count - 1;
            int need = w + (row == 1 && !last ? D(60) : 0);
            if (x > x0 && x + need > lim) {        // it no longer fits -> a new row, or “+2”
                if (row == 1) { list.Add(new ChipBox { Index = -1, More = Atts.Count - i, R = new Rectangle(x, row * (rowH + gap), D(52), rowH) }); break; }
                row++; x = x0; continue;
            }
            list.Add(new ChipBox { Index = i, R = new Rectangle(x, row * (rowH + gap), w, rowH) });
            x += w + gap; i++;
        }
        // Example at scale 1 with two rows: 10 + 2*32 + 6 + 4 = 84.
        int rows = row + 1; totalH = D(10) + rows * rowH + (rows - 1) * gap + D(4); return list; }
    /// <summary>
    /// This runs the layout only for its height and discards the boxes.
    /// </summary>
    int ChipsH(int width) { int h; LayoutChips(width, out h); return h; }

    Rectangle Card() { return new Rectangle(D(PadX), D(PadX), Width - 2 * D(PadX), Height - D(2 * PadX)); }
    // the width the words take in it: card, “+”, the side button
    int InnerW(int width) { return width - 2 * D(PadX) - D(54) - D(64); }
    // The height of what is written — what is in the box, or, empty, one line.
    int TextH(int width) {
        // The space makes an empty box measure one line, and makes a trailing newline count as a
        // line.
        string t = Box.Text; if (t.Length == 0 || t.EndsWith("\n")) t += " ";
        // The width is at least 50 and the height limit is effectively unbounded, so only word
        // wrapping decides the result.
        return TextRenderer.MeasureText(t, Th.Body, new Size(Math.Max(50, InnerW(width)), 100000),
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
    }
    // The height the card asks for: the height of the words, up to a cap, plus the file chips.
    public int Wanted(int width) {
        // Text above D(170) is capped here, and LayoutInner gives the box a scrollbar instead. The
        // D(58) floor keeps room for the 38-pixel buttons and their margins.
        int text = Math.Min(TextH(width), D(170));
        int rows = Math.Max(D(58), text + D(34)) + ChipsH(width);
        // This adds the card's padding on both sides, matching Card(), which takes 2 * PadX from
        // the height.
        return rows + D(2 * PadX);
    }
    /// <summary>
    /// Call this after changing Atts from outside, so the height, layout and painting follow the
    /// new list.
    /// </summary>
    public void AttsChanged() { if (Resized != null) Resized(); LayoutInner(); Invalidate(); }

    public void Retheme() {
        Box.BackColor = Th.BG; Box.ForeColor = Th.FG;
        ph.BackColor = Th.BG; ph.ForeColor = Th.MUTED;
        Invalidate();
    }

    public void LayoutInner() {
        if (Width <= 0) return;
        // avail is the card space below the chips; the text is centred within it.
        Rectangle card = Card(); int ch = ChipsH(Width); int avail = card.Height - ch;
        int textH = Math.Min(TextH(Width), D(170));           // the height of the words (up to the cap)
        bool scroll = TextH(Width) > D(170);                   // more than the cap -> a bar inside
        Box.ScrollBars = scroll ? ScrollBars.Vertical : ScrollBars.None;
        // the words are centred in the space below the chips
        Box.SetBounds(card.X + D(54), card.Y + ch + (avail - textH) / 2, InnerW(Width), textH);
        ph.Location = new Point(Box.Left + D(2), card.Y + ch + (avail - ph.Height) / 2);
    }
    Label ph;
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        LayoutInner();
    }
    Rectangle BtnRect() {
        Rectangle card = Card(); int size = D(38);
        return new Rectangle(card.Right - D(11) - size, card.Bottom - D(10) - size, size, size);
    }
    Rectangle ClipRect() {
        Rectangle card = Card(); int size = D(38);
        return new Rectangle(card.X + D(10), card.Bottom - D(10) - size, size, size);
    }
    Rectangle ChipRect(Rectangle card, ChipBox cb) {
        return new Rectangle(card.X + cb.R.X, card.Y + D(10) + cb.R.Y, cb.R.Width, cb.R.Height);
    }
    public Composer() {
        Box = new TextBox();
        Box.Multiline = true; Box.AcceptsReturn = true; Box.BorderStyle = BorderStyle.None;
        Box.Font = Th.Body;
        Box.ForeColor = Th.FG; Box.BackColor = Th.BG; Box.ScrollBars = ScrollBars.None;
        Box.WordWrap = true;
        // The number of characters is not capped.
        Box.MaxLength = int.MaxValue;
        Controls.Add(Box);
        // The placeholder lays over the box and is hidden once any text is typed.
        ph = new Label(); ph.Text = "Eltenix-аас асуугаарай... (файл чирж оруулж болно)";
        ph.Font = Th.Body;
        ph.ForeColor = Th.MUTED; ph.BackColor = Th.BG; ph.AutoSize = true; ph.Cursor = Cursors.IBeam;
        ph.Click += delegate { Box.Focus(); };
        Controls.Add(ph); ph.BringToFront();
        // Every edit may change the wanted height, so Resized is raised before relayout.
        Box.TextChanged += delegate { ph.Visible = Box.Text.Length == 0; if (Resized != null) Resized(); LayoutInner(); Invalidate(); };
        Box.GotFocus += delegate { focused = true; Invalidate(); };
        Box.LostFocus += delegate { focused = false; Invalidate(); };
        Box.KeyDown += delegate(object s, KeyEventArgs e) {
            // Enter submits. Shift+Enter falls through, and AcceptsReturn lets it insert a
            // newline.
            if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; if (Submit != null) Submit(); return; }
            // A multiline WinForms TextBox does not handle Ctrl+A by itself.
            if (e.Control && e.KeyCode == Keys.A) { e.SuppressKeyPress = true; Box.SelectAll(); return; }
            // Ctrl+V: a copied file lands in the chat
            if (e.Control && e.KeyCode == Keys.V) {
                string[] files = null;
                // Clipboard access can throw, so any failure is swallowed and treated as no files.
                try {
                    if (System.Windows.Forms.Clipboard.ContainsFileDropList()) {
                        System.Collections.Specialized.StringCollection sc = System.Windows.Forms.Clipboard.GetFileDropList();
                        files = new string[sc.Count]; sc.CopyTo(files, 0);
                    }
                } catch { }
                // The keypress is suppressed only when files were found, so pasting ordinary text
                // still works.
                if (files != null && files.Length > 0) {
                    e.SuppressKeyPress = true; if (PasteFiles != null) PasteFiles(files);
                }
            }
        };
    }
    bool focused, hoverBtn, hoverClip;
    /// <summary>
    /// This is the index of the attachment whose × is under the mouse, or -1 for none.
    /// </summary>
    int hoverX = -1;

    /// <summary>
    /// Busy counts as active so the stop button stays lit while a run is going.
    /// </summary>
    bool Active() { return Busy || (CanSend && (Box.Text.Trim().Length > 0 || Atts.Count > 0)); }

    /// The file chip whose × is under a point. None -> -1.
    int ChipXAt(Point pt) {
        int th; List<ChipBox> cs = LayoutChips(Width, out th); Rectangle card = Card();
        // The × zone is the right D(28) of a chip, the same strip OnPaint keeps clear of the name.
        // "+N" boxes are skipped.
        foreach (ChipBox c in cs) { if (c.Index < 0) continue; Rectangle r = ChipRect(card, c); Rectangle xr = new Rectangle(r.Right - D(28), r.Y, D(28), r.Height); if (xr.Contains(pt)) return c.Index; }
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Gfx.Smooth(g); g.Clear(Th.BG);
        // The corner radius is capped at half the height so the corners never overlap on a short
        // card.
        Rectangle card = Card(); float r = Math.Min(D(26), card.Height / 2f);

        // light shadow
        for (int i = 5; i >= 1; i--)
            Gfx.Fill(g, Color.FromArgb(5, 0, 0, 0), new RectangleF(card.X - i * 1.2f, card.Y - i * 0.6f + i * 1.4f, card.Width + i * 2.4f, card.Height + i * 1.2f), r + i);
        if (focused || busyF) Gfx.Glow(g, card, r, busyF ? Th.A1 : Th.FG, 5, busyF ? 50 : 34);

        Gfx.Fill(g, Th.BG, card, r);
        Gfx.Stroke(g, focused ? Th.FG : Gfx.Ink, card, r, 2f);
        // running -> a glow that flows left to right
        if (busyF) {
            // p runs from 0 to 1, moving gx from card.X - gw (just off the left edge) to
            // card.Right. The band enters and leaves fully outside the card.
            int gw = D(180); float p = (flow % 100f) / 100f;
            float gx = card.X - gw + p * (card.Width + gw);
            using (GraphicsPath cp = Gfx.Round(card, r)) {
                // Clipping to the rounded path stops the band from bleeding past the corners.
                g.SetClip(cp, CombineMode.Replace);
                var cb = new ColorBlend(3);
                cb.Colors = new Color[] { Color.FromArgb(0, Th.A1), Th.A1, Color.FromArgb(0, Th.A1) };
                cb.Positions = new float[] { 0f, 0.5f, 1f };
                // The brush spans exactly the band, so the colour goes transparent, accent,
                // transparent across gw.
                using (var bb = new LinearGradientBrush(new RectangleF(gx, card.Y, gw, D(3)), Color.Black, Color.White, 0f)) {
                    bb.InterpolationColors = cb;
                    // top and bottom
                    g.FillRectangle(bb, gx, card.Y, gw, D(2));
                    g.FillRectangle(bb, gx, card.Bottom - D(2), gw, D(2));
                }
                g.ResetClip();
            }
        }

        // ----- file chips (or “+2”) -----
        int chipsH;
        List<ChipBox> chips = LayoutChips(Width, out chipsH);
        foreach (ChipBox cb in chips) {
            Rectangle xr = ChipRect(card, cb);
            if (cb.Index < 0) {                                 // “+2”
                Gfx.Fill(g, Th.HOVER, xr, D(10));
                TextRenderer.DrawText(g, "+" + cb.More, Th.Small, xr, Th.SUB, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                continue; }
            Att a = Atts[cb.Index];
            Gfx.Fill(g, Th.HOVER, xr, D(10)); Gfx.Frame(g, xr, D(10));
            float icx = xr.X + D(11), icy = xr.Y + xr.Height / 2f;
            Gfx.Stroke(g, Th.SUB, new RectangleF(icx, icy - D(7), D(11), D(14)), D(2), 1.3f);   // a page
            using (Pen pp = new Pen(Th.SUB, 1.2f)) { g.DrawLine(pp, icx + D(3), icy - D(2), icx + D(8), icy - D(2)); g.DrawLine(pp, icx + D(3), icy + D(2), icx + D(8), icy + D(2)); }
            // the name in Small, cut with an ellipsis before the ×
            TextRenderer.DrawText(g, a.Name, Th.Small, new Rectangle(xr.X + D(28), xr.Y, xr.Width - D(28) - D(28), xr.Height), Th.FG, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            bool hx = (hoverX == cb.Index);                     // ×
            Color cc = hx ? Th.ERR : Th.MUTED;
            float xx = xr.Right - D(15), xcy = xr.Y + xr.Height / 2f, s = D(4);
            using (Pen pp = new Pen(cc, 1.6f)) { pp.StartCap = LineCap.Round; pp.EndCap = LineCap.Round; g.DrawLine(pp, xx - s, xcy - s, xx + s, xcy + s); g.DrawLine(pp, xx - s, xcy + s, xx + s, xcy - s); }
        }

        // ----- the clip button inside, with no background -----
        Rectangle cr = ClipRect();
        PointF ccen = new PointF(cr.X + cr.Width / 2f, cr.Y + cr.Height / 2f);
        if (hoverClip) using (var hb = new SolidBrush(Th.HOVER)) g.FillEllipse(hb, cr);
        using (Pen cp = new Pen(Th.SUB, 1.8f)) {                  // a “+”
            cp.StartCap = LineCap.Round; cp.EndCap = LineCap.Round; float s = D(8);
            g.DrawLine(cp, ccen.X - s, ccen.Y, ccen.X + s, ccen.Y);
            g.DrawLine(cp, ccen.X, ccen.Y - s, ccen.X, ccen.Y + s);
        }

        // ----- the accent button, with a glow -----
        Rectangle br = BtnRect();
        bool on = Active();
        Color bg = on ? (hoverBtn ? Th.FGH : Th.FG) : Th.TRACK;
        // Four enlarged translucent ellipses draw a glow, shown only when the button is active and
        // hovered.
        if (on && hoverBtn) for (int i = 4; i >= 1; i--) using (var gb = new SolidBrush(Color.FromArgb(22, Th.FG))) g.FillEllipse(gb, br.X - i * 1.8f, br.Y - i * 1.8f, br.Width + i * 3.6f, br.Height + i * 3.6f);
        using (var bbr = new SolidBrush(bg)) g.FillEllipse(bbr, br);
        var bc = new PointF(br.X + br.Width / 2f, br.Y + br.Height / 2f);
        if (Busy) {   // working -> a stop square
            RectangleF sq = new RectangleF(bc.X - D(6), bc.Y - D(6), D(12), D(12));
            Gfx.Fill(g, Th.INV, sq, D(3));
        } else {      // otherwise -> an up arrow, dimmed while it can't send
            var arrow = on ? Th.INV : Th.OFF;
            using (var ap = new Pen(arrow, 2.2f)) { ap.StartCap = LineCap.Round; ap.EndCap = LineCap.Round; ap.LineJoin = LineJoin.Round;
                float s = D(7);
                g.DrawLine(ap, bc.X, bc.Y + s, bc.X, bc.Y - s);              // shaft
                g.DrawLine(ap, bc.X - s, bc.Y - s + D(7), bc.X, bc.Y - s);   // left arm
                g.DrawLine(ap, bc.X + s, bc.Y - s + D(7), bc.X, bc.Y - s);   // right arm
            }
        }
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        bool hb = BtnRect().Contains(e.Location), hc = ClipRect().Contains(e.Location);
        int hx = ChipXAt(e.Location);
        // Repainting happens only when some hover state actually changes, not on every mouse move.
        if (hb != hoverBtn || hc != hoverClip || hx != hoverX) { hoverBtn = hb; hoverClip = hc; hoverX = hx; Cursor = (hb || hc || hx >= 0) ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hoverBtn = hoverClip = false; hoverX = -1; Invalidate(); base.OnMouseLeave(e); }

    public event Action Submit;
    public event Action Stop;
    public event Action Resized;
    public event Action AttachClick;
    public event Action<string[]> PasteFiles;
    protected override void OnMouseClick(MouseEventArgs e) {
        int cb = ChipXAt(e.Location);
        // The hover index is reset because the removal shifts every later index.
        if (cb >= 0 && cb < Atts.Count) { Atts.RemoveAt(cb); hoverX = -1; AttsChanged(); }
        else if (ClipRect().Contains(e.Location)) { if (AttachClick != null) AttachClick(); }
        else if (BtnRect().Contains(e.Location)) { if (Busy) { if (Stop != null) Stop(); } else if (Submit != null) Submit(); }
        else Box.Focus();
        base.OnMouseClick(e);
    }
}
