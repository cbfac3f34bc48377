/*
 * Draws a settings row as a rounded card with a framed icon badge, a bold one-line title, a
 * wrapped muted subtitle and a Toggle child at the right. Only the toggle is a real control,
 * placed in OnResize; everything else is painted by hand in OnPaint.
 */
using System; using System.Drawing; using System.Windows.Forms;
/// <summary>Big icon + title + subtitle + Toggle, on a card.</summary>
class RowCard : Control {
    public Toggle Tg;
    string icon, title, sub;
    public RowCard(string icon, string title, string sub, bool val) {
        this.icon = icon; this.title = title; this.sub = sub;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Th.BG;
        Tg = new Toggle(); Tg.BackColor = Th.SIDE; Tg.Checked = val;
        Controls.Add(Tg);
    }
    /// <summary>
    /// The toggle is right-aligned with a margin and vertically centred; since it is placed only
    /// here, it follows each size change of the card.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Tg.Location = new Point(Width - Gfx.D(16) - Tg.Width, (Height - Tg.Height) / 2); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; Gfx.Smooth(g); g.Clear(Th.BG);
        Rectangle r = new Rectangle(0, 0, Width, Height);
        Gfx.Fill(g, Th.SIDE, r, Gfx.D(14)); Gfx.Frame(g, r, Gfx.D(14));
        Rectangle ib = new Rectangle(Gfx.D(14), (Height - Gfx.D(38)) / 2, Gfx.D(38), Gfx.D(38));
        Gfx.Fill(g, Th.BG, ib, Gfx.D(11)); Gfx.Stroke(g, Th.LINE, ib, Gfx.D(11), 1f);
        Ico.Draw(g, icon, ib.X + ib.Width / 2f, ib.Y + ib.Height / 2f, Gfx.D(8), Th.FG, 1.6f);
        // The text column starts to the right of the badge and is narrowed so the text stays clear
        // of the toggle; a long title is cut with an ellipsis.
        TextRenderer.DrawText(g, title, Th.UiB, new Rectangle(Gfx.D(66), Gfx.D(10), Width - Gfx.D(150), Gfx.D(22)), Th.FG, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, sub, Th.Tiny, new Rectangle(Gfx.D(66), Gfx.D(33), Width - Gfx.D(150), Height - Gfx.D(40)), Th.MUTED, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
