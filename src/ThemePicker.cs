/*
 * Draws every theme in Th.Themes as a miniature card, all in one row, and keeps the chosen theme's
 * id in Selected. The card rectangles are recomputed from the control's size on each paint, and
 * mouse hit tests use the rectangles from the most recent paint. Moving the mouse repaints to show
 * a hover glow, and a click on a card sets Selected and repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Self-drawn theme swatch picker
internal class ThemePicker : Control {
    /// <summary>
    /// The card whose Palette.Id equals this value is drawn as selected.
    /// </summary>
    public string Selected = "light";
    Rectangle[] boxes = new Rectangle[0];
    /// <summary>
    /// Index of the card under the mouse, or -1 when there is none.
    /// </summary>
    int hover = -1;

    public ThemePicker() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Th.BG;
        Cursor = Cursors.Hand;
    }
    /// <summary>
    /// Splits the width into n equal cards with gaps between them. With width 400, 4 themes and a
    /// gap of 12, cw is (400-36)/4 = 91 and the cards start at 0, 103, 206 and 309. Any remainder
    /// from the division is left at the right.
    /// </summary>
    void DoLayout() {
        int n = Th.Themes.Length;
        int gap = Gfx.D(12);
        int cw = (Width - gap * (n - 1)) / n;
        boxes = new Rectangle[n];
        for (int i = 0; i < n; i++) boxes[i] = new Rectangle(i * (cw + gap), 0, cw, Height);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Gfx.Smooth(g);
        g.Clear(Th.BG);
        DoLayout();
        for (int i = 0; i < Th.Themes.Length; i++) {
            Palette p = Th.Themes[i];
            Rectangle r = boxes[i];
            bool sel = p.Id == Selected;
            if (sel || hover == i) Gfx.Glow(g, r, Gfx.D(12), p.A1, 4, sel ? 50 : 26);
            Gfx.Fill(g, p.BG, r, Gfx.D(12));
            // The sidebar takes the left third and stops 30 scaled pixels above the bottom,
            // leaving room for the name.
            Rectangle left = new Rectangle(r.X + 1, r.Y + 1, r.Width / 3, r.Height - Gfx.D(30));
            using (GraphicsPath gp = Gfx.Round(left, Gfx.D(11)))
            using (SolidBrush s2 = new SolidBrush(p.SIDE))
                g.FillPath(s2, gp);
            Gfx.Fill(g, p.FG, new RectangleF(r.X + Gfx.D(8), r.Y + Gfx.D(10), r.Width / 3 - Gfx.D(16), Gfx.D(7)), Gfx.D(3));
            Gfx.Fill(g, p.LINE, new RectangleF(r.X + Gfx.D(8), r.Y + Gfx.D(24), r.Width / 3 - Gfx.D(16), Gfx.D(5)), Gfx.D(2));
            // The main area starts 10 scaled pixels right of the sidebar. The accent bars span 60%
            // and 40% of the width that remains.
            int mx = r.X + r.Width / 3 + Gfx.D(10);
            Gfx.Fill(g, p.BUBBLE, new RectangleF(mx, r.Y + Gfx.D(12), r.Width - (mx - r.X) - Gfx.D(10), Gfx.D(14)), Gfx.D(6));
            Gfx.Fill(g, p.A1, new RectangleF(mx, r.Y + Gfx.D(34), (r.Width - (mx - r.X) - Gfx.D(10)) * 0.6f, Gfx.D(5)), Gfx.D(2));
            Gfx.Fill(g, p.A2, new RectangleF(mx, r.Y + Gfx.D(44), (r.Width - (mx - r.X) - Gfx.D(10)) * 0.4f, Gfx.D(5)), Gfx.D(2));
            Gfx.Stroke(g, sel ? Th.FG : Th.DIV, r, Gfx.D(12), sel ? 2f : 1f);
            TextRenderer.DrawText(g, p.Name, Th.SmallB, new Rectangle(r.X, r.Bottom - Gfx.D(28), r.Width, Gfx.D(24)),
                sel ? Th.FG : Th.SUB, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (sel) {
                Rectangle c = new Rectangle(r.Right - Gfx.D(26), r.Y + Gfx.D(6), Gfx.D(18), Gfx.D(18));
                using (SolidBrush b = new SolidBrush(Th.FG)) g.FillEllipse(b, c);
                using (Pen pen = new Pen(Th.INV, 1.7f)) {
                    pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, c.X + Gfx.D(5), c.Y + Gfx.D(9), c.X + Gfx.D(8), c.Y + Gfx.D(12));
                    g.DrawLine(pen, c.X + Gfx.D(8), c.Y + Gfx.D(12), c.X + Gfx.D(13), c.Y + Gfx.D(6));
                }
            }
        }
    }
    /// <summary>
    /// Returns the first card that contains the point. Before the first paint boxes is empty, so
    /// every point gives -1.
    /// </summary>
    int At(Point pt) {
        for (int i = 0; i < boxes.Length; i++) if (boxes[i].Contains(pt)) return i;
        return -1;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        int h = At(e.Location);
        if (h != hover) { hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e) {
        int i = At(e.Location);
        // A click outside every card changes nothing.
        if (i >= 0) { Selected = Th.Themes[i].Id; Invalidate(); }
        base.OnMouseClick(e);
    }
}
