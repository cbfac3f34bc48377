using System;
using System.Drawing;
using System.Windows.Forms;

// Тохиргооны цонх. Хуулбар дээр засна: OK дарсны дараа дуудагч Result-ийг авна.
internal class SettingsForm : Form {
    public Settings Result;
    public bool OpenApis;

    private TextBox tSys, tWork;
    private NumericUpDown nTemp, nMax, nCtx;
    private ThemePicker theme;
    private RowCard cFx, cSound, cFiles, cPc, cAuto;
    private int divY1, divY2;

    public SettingsForm(Settings s) {
        Result = s.Clone();

        Text = "Тохиргоо";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Th.BG;
        Font = Th.Ui;
        DoubleBuffered = true;
        try { Icon = Logo.MakeIcon(); } catch { }
        Skin.Apply(this);

        int W = D(900), pad = D(28), gap = D(28);
        int lw = D(420), rx = pad + lw + gap, rw = W - rx - pad;
        Lbl("Тохиргоо", Th.Brand, Th.FG, pad + D(54), D(23), D(500));
        Lbl("Загварын заавар, хариултын хэмжээ, харагдах байдал, AI-н эрх", Th.Small, Th.MUTED, pad + D(54), D(48), D(600));
        divY1 = D(84);

        // Зүүн багана: заавар, тоон утгууд, ажлын хавтас.
        int y = D(100);
        Lbl("Системийн заавар", Th.SmallB, Th.SUB, pad, y, lw);
        tSys = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = Th.Body, BorderStyle = BorderStyle.FixedSingle, Text = Result.System ?? "" };
        tSys.SetBounds(pad, y + D(24), lw, D(230));
        Controls.Add(tSys);
        y += D(24) + D(230) + D(14);

        int nw = (lw - 2 * D(12)) / 3;
        nTemp = Num(pad, y, nw, "Температур", 0, 2, 0.1m, 1, (decimal)Result.Temp);
        nMax = Num(pad + nw + D(12), y, nw, "Хариултын токен", 64, 32768, 256, 0, Result.MaxTokens);
        nCtx = Num(pad + 2 * (nw + D(12)), y, nw, "Контекст токен", 512, 131072, 1024, 0, Result.Ctx);
        y += D(24) + D(30) + D(14);

        Lbl("Ажлын хавтас (хоосон бол Documents\\EltenixAI)", Th.SmallB, Th.SUB, pad, y, lw);
        tWork = new TextBox { Font = Th.Ui, BorderStyle = BorderStyle.FixedSingle, Text = Result.Workspace ?? "" };
        tWork.SetBounds(pad, y + D(24), lw, D(30));
        Controls.Add(tWork);

        // Баруун багана: сэдэв, асаах/унтраах картууд.
        y = D(100);
        Lbl("Сэдэв", Th.SmallB, Th.SUB, rx, y, rw);
        theme = new ThemePicker { Selected = Result.Theme };
        theme.SetBounds(rx, y + D(24), rw, D(86));
        Controls.Add(theme);
        y += D(24) + D(86) + D(14);
        cFx = Card("spark", "Эффект", "Гэрэлтэлт, хөдөлгөөн", Result.Effects, rx, ref y, rw);
        cSound = Card("sound", "Дуу", "Хариу бичих үеийн товшилтын дуу", Result.Sound, rx, ref y, rw);
        cFiles = Card("file", "AI файл үүсгэх", "AI ажлын хавтсанд файл үүсгэнэ", Result.AllowFiles, rx, ref y, rw);
        cPc = Card("pc", "AI компьютер удирдах", "AI команд ажиллуулж, програм нээнэ", Result.AllowPc, rx, ref y, rw);
        cAuto = Card("check", "Авто зөвшөөрөх", "AI-н үйлдлийг асуулгүй биелүүлнэ", Result.AutoApprove, rx, ref y, rw);

        divY2 = y + D(6);
        int by = divY2 + D(20);
        Button apis = Gfx.FlatButton("API холболт…", false);
        Button ok = Gfx.FlatButton("Хадгалах", true);
        Button no = Gfx.FlatButton("Болих", false);
        apis.Size = new Size(D(150), D(42));
        ok.Size = new Size(D(120), D(42));
        no.Size = new Size(D(100), D(42));
        apis.Location = new Point(pad, by);
        ok.Location = new Point(W - pad - ok.Width, by);
        no.Location = new Point(ok.Left - D(12) - no.Width, by);
        Controls.Add(apis);
        Controls.Add(ok);
        Controls.Add(no);
        ClientSize = new Size(W, by + D(42) + D(24));

        ok.Click += delegate { Take(); DialogResult = DialogResult.OK; };
        // The API dialog is opened by MainForm after these settings are saved.
        apis.Click += delegate { Take(); OpenApis = true; DialogResult = DialogResult.OK; };
        no.Click += delegate { DialogResult = DialogResult.Cancel; };
        CancelButton = no;
    }

    private void Take() {
        Result.System = tSys.Text;
        Result.Temp = (double)nTemp.Value;
        Result.MaxTokens = (int)nMax.Value;
        Result.Ctx = (int)nCtx.Value;
        Result.Theme = theme.Selected;
        Result.Effects = cFx.Tg.Checked;
        Result.Sound = cSound.Tg.Checked;
        Result.AllowFiles = cFiles.Tg.Checked;
        Result.AllowPc = cPc.Tg.Checked;
        Result.AutoApprove = cAuto.Tg.Checked;
        Result.Workspace = tWork.Text.Trim();
    }

    private NumericUpDown Num(int x, int y, int w, string label, decimal min, decimal max, decimal step, int places, decimal val) {
        Lbl(label, Th.SmallB, Th.SUB, x, y, w);
        NumericUpDown n = new NumericUpDown { Minimum = min, Maximum = max, Increment = step, DecimalPlaces = places, Font = Th.Ui, BorderStyle = BorderStyle.FixedSingle };
        n.Value = Math.Max(min, Math.Min(max, val));
        n.SetBounds(x, y + D(24), w, D(30));
        Controls.Add(n);
        return n;
    }

    private RowCard Card(string icon, string title, string sub, bool val, int x, ref int y, int w) {
        RowCard c = new RowCard(icon, title, sub, val);
        c.SetBounds(x, y, w, D(58));
        Controls.Add(c);
        y += D(58) + D(8);
        return c;
    }

    private static int D(int v) { return Gfx.D(v); }
    private Label Lbl(string text, Font f, Color c, int x, int y, int w) {
        Label l = new Label();
        l.Text = text;
        l.Font = f;
        l.ForeColor = c;
        l.BackColor = Th.BG;
        l.SetBounds(x, y, w, f.Height + D(6));
        Controls.Add(l);
        return l;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        Gfx.Smooth(g);
        Logo.Draw(g, new RectangleF(D(28), D(22), D(40), D(40)), -1f);
        using (Pen p = new Pen(Th.DIV, 2f)) {
            g.DrawLine(p, 0, divY1, ClientSize.Width, divY1);
            g.DrawLine(p, 0, divY2, ClientSize.Width, divY2);
        }
    }
}
