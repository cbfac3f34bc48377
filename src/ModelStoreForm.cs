/*
 * Shows a fixed dialog with one card per entry in EltenixConfig.Models, and marks a model as
 * installed when its file already exists in the models folder. A card's button does one of three
 * things: it picks an installed file (setting ChosenPath and closing with OK), starts a download
 * on a background thread, or asks the running download to stop. Only one download runs at a time.
 * The downloading flag blocks new starts, and the shared cancel flag reaches DriveDl.Download
 * through a delegate. Progress is throttled on the worker thread, published to Stats, and
 * marshalled to the UI with BeginInvoke.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;


internal class ModelStoreForm : Form {
    // Моделийн сан. Google Drive-аас татна (DriveDl). modelsDir = gguf хадгалах хавтас.
    public string ChosenPath = "";

    private class Row {
        public EltenixModel M;
        public string FilePath;
        public int State; // 0 татаагүй, 1 татаж байна, 2 суулгасан
        public int Percent;
        public Panel Card, Bar;
        public Button Btn;
        public Label Meta, Pct;
    }
    private List<Row> rows = new List<Row>();
    private string dir;
    /// <summary>
    /// Written on the UI thread and read on the worker thread through the cancel delegate, so it is
    /// volatile. One flag serves all rows because only one download can run at a time.
    /// </summary>
    private volatile bool cancel;
    /// <summary>
    /// Set in Start and cleared only in the worker's completion callback on the UI thread. While it
    /// is true, OnBtn starts nothing and closing the form asks for confirmation.
    /// </summary>
    private bool downloading;

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        Gfx.Smooth(g);
        Logo.Draw(g, new RectangleF(D(28), D(22), D(40), D(40)), -1f);
        using (Pen pen = new Pen(Th.DIV, 2f)) {
            g.DrawLine(pen, 0, divTop, ClientSize.Width, divTop);
            g.DrawLine(pen, 0, divBottom, ClientSize.Width, divBottom);
        }
    }

    private static int D(int v) { return Gfx.D(v); }
    /// <summary>
    /// Vertical positions worked out in the constructor, so OnPaint can draw one divider above the
    /// cards and one below them.
    /// </summary>
    private int divTop, divBottom;

    private static void Style(Button b, bool primary) {
        b.BackColor = primary ? Th.FG : Th.BG;
        b.ForeColor = primary ? Th.INV : Th.FG;
        b.FlatAppearance.BorderColor = primary ? Th.FG : Th.LINE;
        b.FlatAppearance.MouseOverBackColor = primary ? Th.FGH : Th.HOVER;
    }

    /// <summary>
    /// The height is the font height plus D(6) padding, and the label copies its parent's BackColor
    /// so it blends into a card.
    /// </summary>
    private Label Lbl(Control parent, string text, Font f, Color c, int x, int y, int w) {
        Label l = new Label();
        l.Text = text; l.Font = f; l.ForeColor = c; l.BackColor = parent.BackColor;
        l.AutoSize = false; l.SetBounds(x, y, w, f.Height + D(6));
        parent.Controls.Add(l);
        return l;
    }

    public ModelStoreForm(string modelsDir) {
        Text = "Eltenix загвар суулгах";
        dir = modelsDir;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Th.BG;
        Font = Th.Ui;
        try { Icon = Logo.MakeIcon(); } catch { }
        Skin.Apply(this);

        // The layout runs top-down with y as a cursor; each card moves y down by cardH + gap, so
        // the second card's top is the first card's top plus both.
        int W = D(660), P = D(28), innerW = W - 2 * P;
        int cardH = D(118), gap = D(14);
        int y = D(22);

        Lbl(this, "Eltenix загвар суулгах", Th.Brand, Th.FG, P + D(54), y + D(1), innerW - D(54));
        Lbl(this, "Загвараа сонгоод Google Drive-аас татна. Татсан загвар интернэтгүй, хязгааргүй ажиллана.", Th.Small, Th.MUTED, P + D(54), y + D(26), innerW - D(54));
        y += D(62);
        divTop = y;
        y += D(22);

        foreach (EltenixModel m in EltenixConfig.Models) {
            Row r = new Row();
            r.M = m;
            r.FilePath = Path.Combine(dir, m.FileName);
            // Only the presence of a file at FilePath decides the installed state; the file's size
            // or contents are not checked.
            r.State = File.Exists(r.FilePath) ? 2 : 0;

            Panel card = new Panel();
            card.BackColor = Th.BG;
            card.SetBounds(P, y, innerW, cardH);
            card.Paint += delegate(object s, PaintEventArgs e) {
                Gfx.Smooth(e.Graphics);
                // The model with Id "n02" gets a darker, thicker border and a badge placed just
                // after its name's measured width.
                Gfx.Stroke(e.Graphics, m.Id == "n02" ? Th.FG : Th.LINE, new RectangleF(0, 0, card.Width, card.Height), D(14), m.Id == "n02" ? 1.4f : 1f);
                if (m.Id == "n02") {
                    int tw = Gfx.Width(m.Name, Th.Brand);
                    Rectangle badge = new Rectangle(D(20) + tw + D(10), D(19), D(54), D(20));
                    Gfx.Fill(e.Graphics, Th.FG, badge, D(10));
                    TextRenderer.DrawText(e.Graphics, "ШИНЭ", Th.Tiny, badge, Th.INV, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            };
            Controls.Add(card);
            r.Card = card;

            int btnW = D(130);
            Lbl(card, m.Name, Th.Brand, Th.FG, D(20), D(14), innerW - btnW - D(50));
            Lbl(card, m.Desc, Th.Ui, Th.SUB, D(20), D(46), innerW - btnW - D(50));
            r.Meta = Lbl(card, "", Th.Tiny, Th.MUTED, D(20), D(68), innerW - D(40));

            r.Btn = Gfx.FlatButton("Татах", true);
            r.Btn.SetBounds(innerW - D(20) - btnW, D(16), btnW, D(42));
            // r is declared inside the loop, so each card's handler captures its own row.
            r.Btn.Click += delegate { OnBtn(r); };
            card.Controls.Add(r.Btn);

            r.Pct = Lbl(card, "", Th.Tiny, Th.SUB, innerW - D(20) - D(240), D(66), D(240));
            r.Pct.Visible = false;
            r.Bar = new Panel();
            r.Bar.BackColor = Th.BG;
            r.Bar.SetBounds(D(20), D(92), innerW - D(40), D(8));
            r.Bar.Visible = false;
            r.Bar.Paint += delegate(object s, PaintEventArgs e) {
                Gfx.Smooth(e.Graphics);
                Gfx.Fill(e.Graphics, Th.LINE, new RectangleF(0, 0, r.Bar.Width, r.Bar.Height), D(4));
                // The percent is clamped to 0..100 and the width is at least D(8), so a sliver
                // shows at 0%; a 560-pixel bar at 45% fills 560*45/100 = 252 pixels.
                int w = Math.Max(D(8), r.Bar.Width * Math.Max(0, Math.Min(100, r.Percent)) / 100);
                Gfx.Fill(e.Graphics, Th.FG, new RectangleF(0, 0, w, r.Bar.Height), D(4));
            };
            card.Controls.Add(r.Bar);

            Refresh(r);
            rows.Add(r);
            y += cardH + gap;
        }
        y += D(2);
        divBottom = y;
        y += D(20);

        Lbl(this, "Хадгалагдах газар: " + dir, Th.Tiny, Th.MUTED, P, y + D(10), innerW - D(130));
        Button close = Gfx.FlatButton("Хаах", false);
        close.Size = new Size(D(100), D(42));
        close.Location = new Point(W - P - close.Width, y);
        close.Click += delegate { DialogResult = DialogResult.Cancel; };
        Controls.Add(close);
        CancelButton = close;

        ClientSize = new Size(W, y + D(42) + D(24));

        // Confirming with Yes sets cancel and lets the close go ahead. The worker then stops on
        // its own, and its final BeginInvoke may fail against the closed form, which the catch
        // absorbs.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (!downloading) return;
            if (MessageBox.Show(this, "Татаж байна. Болиод хаах уу?", "ObviNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                e.Cancel = true;
                return;
            }
            cancel = true;
        };
    }

    /// <summary>
    /// Maps State to the button text, style and meta line. For an installed model the file size is
    /// appended only if FileInfo can read it.
    /// </summary>
    private void Refresh(Row r) {
        if (r.State == 2) {
            r.Btn.Text = "Ашиглах"; Style(r.Btn, true);
            string size = "";
            try { size = "  ·  " + CodeUtil.Size(new FileInfo(r.FilePath).Length); } catch { }
            r.Meta.Text = "Суулгасан" + size;
        } else if (r.State == 1) {
            r.Btn.Text = "Болих"; Style(r.Btn, false);
            r.Meta.Text = "Татаж байна…";
        } else {
            r.Btn.Text = "Татах"; Style(r.Btn, true);
            r.Meta.Text = (r.M.SizeText.Length > 0 ? r.M.SizeText + "  ·  " : "") + "GGUF  ·  Google Drive";
        }
    }

    /// <summary>
    /// Pressing the button while downloading only raises cancel; the worker's completion callback
    /// resets the row's UI.
    /// </summary>
    private void OnBtn(Row r) {
        if (r.State == 2) {
            ChosenPath = r.FilePath;
            DialogResult = DialogResult.OK;
        } else if (r.State == 1) {
            cancel = true;
        } else if (!downloading) {
            Start(r);
        }
    }

    private void Start(Row r) {
        // An empty DriveId, or one starting with "PUT_", is treated as not configured, and nothing
        // starts.
        if (r.M.DriveId.Length == 0 || r.M.DriveId.StartsWith("PUT_", StringComparison.Ordinal)) {
            MessageBox.Show(this, "Энэ загварын Google Drive холбоос тохируулагдаагүй байна.", "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try { Directory.CreateDirectory(dir); } catch { }
        // cancel is reset before the thread starts, so an earlier cancel does not stop the new
        // download at once.
        downloading = true; cancel = false;
        r.State = 1; r.Percent = 0;
        r.Bar.Visible = true;
        r.Pct.Text = "0%";
        Refresh(r);

        string id = r.M.DriveId;
        string dest = r.FilePath;
        Thread t = new Thread(delegate() {
            string err = null;
            bool canceled = false;
            int last = Environment.TickCount;
            int t0 = Environment.TickCount;
            try {
                DriveDl.Download(id, dest, delegate(long got, long total) {
                    int now = Environment.TickCount;
                    // Updates are dropped unless 150 ms have passed since the last one, except the
                    // final chunk. With last starting at launch, callbacks at 100 and 160 ms yield
                    // only the 160 ms update. The int subtraction keeps working when TickCount
                    // wraps.
                    if (now - last < 150 && !(total > 0 && got >= total)) return;
                    last = now;
                    // When total is known, 300 of 1200 bytes gives 25. When it is unknown, pc
                    // stays 0 and the text leaves out the percent and time left.
                    int pc = total > 0 ? (int)(got * 100 / total) : 0;
                    // The floors of 0.5 s and 1 byte per second keep the rate and the time-left
                    // division away from zero. For example, 2,000,000 bytes after 4 s gives
                    // 500,000 bytes per second.
                    double elapsed = Math.Max(0.5, (now - t0) / 1000.0);
                    double rate = Math.Max(1.0, got / elapsed);
                    string speed = "  ·  " + CodeUtil.Size((long)rate) + "/с";
                    string eta = total > 0 ? "  ·  үлдсэн " + Fmt.Eta((total - got) / rate) : "";
                    string txt = total > 0 ? ("Татаж байна  ·  " + pc + "%  ·  " + CodeUtil.Size(got) + " / " + CodeUtil.Size(total) + speed + eta)
                                           : ("Татаж байна  ·  " + CodeUtil.Size(got) + speed);
                    // Stats gets the same text without the leading "downloading" prefix, plus the
                    // model name and percent.
                    Stats.DlLabel = r.M.Name; Stats.DlPercent = pc; Stats.DlInfo = txt.Replace("Татаж байна  ·  ", "");
                    try {
                        // The post can throw once the form's handle is gone; the catch then drops
                        // that update.
                        BeginInvoke((MethodInvoker)delegate() {
                            r.Percent = pc;
                            r.Meta.Text = txt;
                            r.Bar.Invalidate();
                        });
                    } catch { }
                }, delegate() { return cancel; });
            } catch (OperationCanceledException) {
                canceled = true;
            } catch (Exception ex) {
                err = ex.Message;
            }
            // A DlPercent of -1 tells Stats that no download is running. It is set here, not in the
            // callback below, which never runs once the dialog has closed.
            Stats.DlPercent = -1;
            try {
                BeginInvoke((MethodInvoker)delegate() {
                    downloading = false;
                    r.Bar.Visible = false;
                    r.Pct.Text = "";
                    // A row counts as installed only when there was no error, no cancel, and the
                    // file exists; otherwise it goes back to not downloaded.
                    r.State = (err == null && !canceled && File.Exists(dest)) ? 2 : 0;
                    Refresh(r);
                    if (err != null) MessageBox.Show(this, "Татаж чадсангүй:\n" + err, "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            } catch { }
        });
        // The thread is a background thread, so it does not keep the process alive after the
        // application exits.
        t.IsBackground = true;
        t.Start();
    }
}
