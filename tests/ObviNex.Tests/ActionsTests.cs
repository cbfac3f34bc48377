using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Jobs 10 to 14: attachments, the code editor, code block actions, AI actions and settings.
public class ActionsTests
{
    static int CodeIndex(MainForm f, int mi, int nth = 0)
    {
        List<Item> items = Ui.Get<ChatView>(f, "view").GetItems(mi);
        return items.IndexOf(items.Where(i => i.Kind == 1).ElementAt(nth));
    }

    [Fact]
    public void AttachedFilesTravelInFileBlocksAndTheirChipsWork()
    {
        MainForm f = Ui.Ready();
        try
        {
            string dir = Ui.Temp();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
            string proj = Path.Combine(dir, "proj");
            Directory.CreateDirectory(Path.Combine(proj, "sub"));
            Directory.CreateDirectory(Path.Combine(proj, "bin"));
            File.WriteAllText(Path.Combine(proj, "x.py"), "print(1)");
            File.WriteAllText(Path.Combine(proj, "sub", "y.cs"), "class Y {}");
            File.WriteAllText(Path.Combine(proj, "bin", "skip.txt"), "skip");
            File.WriteAllBytes(Path.Combine(proj, "logo.png"), new byte[] { 1, 2 });
            Composer comp = Ui.Get<Composer>(f, "comp");
            Ui.Call(f, "AddPaths", new object[] { new[] { Path.Combine(dir, "a.txt"), proj, Path.Combine(dir, "a.txt") } });
            Assert.Equal(new[] { "a.txt", "proj/x.py", "proj/sub/y.cs" }, comp.Atts.Select(a => a.Name));

            // The ✕ on the first chip removes that file.
            object[] args = { comp.Width, 0 };
            object chip = ((IList)Ui.Call(comp, "LayoutChips", args))[0];
            Rectangle r = (Rectangle)Ui.Call(comp, "ChipRect", Ui.Call(comp, "Card"), chip);
            Ui.Call(comp, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.Right - Gfx.D(14), r.Y + r.Height / 2, 0));
            Assert.Equal(new[] { "proj/x.py", "proj/sub/y.cs" }, comp.Atts.Select(a => a.Name));

            Msg reply = Ui.Send(f, "шинжил");
            Assert.Equal("<file name=\"proj/x.py\">\nprint(1)\n</file>\n<file name=\"proj/sub/y.cs\">\nclass Y {}\n</file>\n\nшинжил", reply.Text);
            Assert.Empty(comp.Atts);
            Assert.Equal(2, Ui.Get<Chat>(f, "cur").Msgs[0].Atts.Count);

            // A chip in the chat opens the file, as it is on disk now, in the editor.
            File.WriteAllText(Path.Combine(proj, "sub", "y.cs"), "class Y { int z; }");
            string seen = null;
            Assert.True(Ui.Handle(d => d is CodeForm, () => Ui.Call(f, "OnView", "att:0:1"), d => { seen = ((CodeForm)d).Content; d.Close(); }));
            Assert.Equal("class Y { int z; }", seen);
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void EditorSavesKeepingLineEndingsAndAskAiSendsTheCode()
    {
        MainForm f = Ui.Ready();
        try
        {
            string path = Path.Combine(Ui.Temp(), "a.py");
            File.WriteAllText(path, "a = 1\nb = 2\n");
            Assert.True(Ui.Handle(d => d is CodeForm, () => Ui.Call(f, "OpenEditor", path, "a = 1\nb = 2\n", "a.py"), d =>
            {
                Ui.Get<TextBox>(d, "box").Text = "a = 10\r\nb = 2\r\n";
                Assert.True((bool)Ui.Call(d, "Save"));
                Assert.Equal("a = 10\nb = 2\n", File.ReadAllText(path));
                Assert.True(Ui.Handle(x => x.Text == "AI-аар засуулах", () => Ui.Call(d, "DoAsk"), x =>
                {
                    x.Controls.OfType<TextBox>().First().Text = "тайлбар нэм";
                    x.Controls.OfType<Button>().First(b => b.Text == "Илгээх").PerformClick();
                }));
            }));
            Assert.True(Ui.Wait(() => !Ui.Get<bool>(f, "busy")));
            List<Msg> msgs = Ui.Get<Chat>(f, "cur").Msgs;
            Assert.Equal("<file name=\"a.py\">\na = 10\nb = 2\n\n</file>\n\nтайлбар нэм", msgs[1].Text);
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void CodeBlockRunsInRunFormAndApplyReplacesTheAttachedFileKeepingABak()
    {
        MainForm f = Ui.Ready();
        try
        {
            string path = Path.Combine(Ui.Temp(), "app.py");
            File.WriteAllText(path, "print(1)\r\n");
            Ui.Call(f, "AddPaths", new object[] { new[] { path } });
            Ui.Send(f, "app.py\n```python\nprint('нэг')\nprint('хоёр')\n```");
            int k = CodeIndex(f, 1);
            Assert.Equal("app.py", Ui.Get<ChatView>(f, "view").GetItem(1, k).Name);

            Ui.Call(f, "OnView", "cr:1:" + k);
            RunForm run = Application.OpenForms.OfType<RunForm>().Single();
            Label status = Ui.Get<Label>(run, "status");
            Assert.True(Ui.Wait(() => status.Text.StartsWith("Амжилттай дууслаа")), status.Text);
            RichTextBox output = Ui.Get<RichTextBox>(run, "outBox");
            Assert.True(Ui.Wait(() => output.Text == "нэг\nхоёр\n"));
            Assert.Equal(status.Parent.Bottom + 2, output.Top);      // below the top panel and its divider
            run.Close();

            string q = Ui.Answer(() => Ui.Call(f, "OnView", "ca:1:" + k), DialogResult.Yes);
            Assert.StartsWith("\"" + path + "\" файлыг", q);
            Assert.Equal("print('нэг')\r\nprint('хоёр')", File.ReadAllText(path));
            Assert.Equal("print(1)\r\n", File.ReadAllText(path + ".bak"));
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void CodeRunnerFindsToolsThroughTheWindowsStylePath()
    {
        var lines = new List<string>();
        Action<string, bool> put = (s, err) => { lock (lines) lines.Add((err ? "! " : "") + s); };
        Assert.Equal(0, CodeRunner.Run("c", "#include <stdio.h>\nint main(void) { printf(\"hi\\n\"); return 0; }", put, () => false, new Process[1]));
        Assert.Equal(new[] { "hi" }, lines);

        lines.Clear();
        Assert.Equal(1, CodeRunner.Run("python", "print('a')\nraise ValueError('муу')", put, () => false, new Process[1]));
        Assert.Contains("a", lines);
        Assert.Contains("! ValueError: муу", lines);

        lines.Clear();
        var sw = Stopwatch.StartNew();
        CodeRunner.Run("python", "while True: pass", put, () => sw.ElapsedMilliseconds > 800, new Process[1]);
        Assert.Contains("! — Зогсоолоо —", lines);
        // A child that the snippet starts, as a launcher does, holds the output open: stopping ends it too.
        sw.Restart();
        var held = new System.Threading.Thread(() => CodeRunner.Run("python",
            "import subprocess, sys\nsubprocess.Popen([sys.executable, '-c', 'import time; time.sleep(300)'])\nwhile True: pass",
            put, () => sw.ElapsedMilliseconds > 800, new Process[1])) { IsBackground = true };
        held.Start();
        Assert.True(held.Join(20000), "the stopped run did not return");

        lines.Clear();
        Assert.Equal(0, CodeRunner.Run("powershell", "Write-Output 'нэг'; 2+3", put, () => false, new Process[1]));
        Assert.Equal(new[] { "нэг", "5" }, lines);
        lines.Clear();
        Assert.Equal(1, CodeRunner.Run("powershell", "Write-Output a; throw 'муу'", put, () => false, new Process[1]));
        Assert.Equal("a", lines[0]);
        Assert.Contains(lines, l => l.StartsWith("! Exception: "));
        Assert.Contains(lines, l => l.StartsWith("! ") && l.EndsWith("| муу"));
        Assert.Equal("Дэмжигдээгүй хэл.", CodeRunner.Missing("cobol"));
    }

    [Fact]
    public void AiActionCardsAskForPermissionAndReachAgentRun()
    {
        MainForm f = Ui.Ready();
        try
        {
            Ui.Send(f, "```eltenix-file\nnotes/a.txt\nсайн\n```\n```eltenix-open\nhttps://example.org\n```\n```python\nprint(1)\n```\n```eltenix-cmd\nWrite-Output hi; 2+3\n```");
            ChatView view = Ui.Get<ChatView>(f, "view");
            using (var bmp = new Bitmap(view.Width, view.Height))
            using (Graphics g = Graphics.FromImage(bmp))
                Ui.Call(view, "OnPaint", new PaintEventArgs(g, view.ClientRectangle));
            int file = CodeIndex(f, 1, 0), open = CodeIndex(f, 1, 1), py = CodeIndex(f, 1, 2), cmd = CodeIndex(f, 1, 3);
            List<string> ids = Ui.Get<List<Hot>>(view, "hot").Select(h => h.Id).ToList();
            Assert.Contains("ax:1:" + file, ids);
            Assert.Contains("ax:1:" + open, ids);
            Assert.DoesNotContain("cr:1:" + file, ids);
            Assert.Contains("cr:1:" + py, ids);

            Assert.Equal("Файл үүсгэх эрх унтраалттай байна.\nТохиргоо → AI эрх хэсгээс асаана уу.", Ui.Answer(() => Ui.Call(f, "OnView", "ax:1:" + file), DialogResult.OK));
            Assert.Equal("Компьютер удирдах эрх унтраалттай байна.\nТохиргоо → AI эрх хэсгээс асаана уу.", Ui.Answer(() => Ui.Call(f, "OnView", "ax:1:" + open), DialogResult.OK));
            Assert.Equal("Компьютер удирдах эрх унтраалттай байна.\nТохиргоо → AI эрх хэсгээс асаана уу.", Ui.Answer(() => Ui.Call(f, "OnView", "ax:1:" + cmd), DialogResult.OK));
            Ui.Get<Settings>(f, "cfg").AllowPc = true;
            Ui.Call(f, "OnView", "ax:1:" + cmd);
            RunForm run = Application.OpenForms.OfType<RunForm>().Single();
            Label status = Ui.Get<Label>(run, "status");
            Assert.True(Ui.Wait(() => status.Text.StartsWith("Амжилттай дууслаа")), status.Text);
            Assert.Equal("hi\n5\n", Ui.Get<RichTextBox>(run, "outBox").Text);
            run.Close();
            // With the permission on, AgentRun goes on to its workspace check; that check is written
            // for Windows paths ("\\"), so under Mono it refuses every path.
            Ui.Get<Settings>(f, "cfg").AllowFiles = true;
            Assert.Equal("Файл зөвхөн ажлын хавтас дотор үүснэ.", Ui.Answer(() => Ui.Call(f, "OnView", "ax:1:" + file), DialogResult.OK));
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void SettingsDialogRoundTripsItsValues()
    {
        var s = new Settings { Temp = 0.3, MaxTokens = 1000, Ctx = 4096, Theme = "dark", Sound = false, AllowPc = true, Workspace = "/tmp/w", System = "заавар" };
        using (var d = new SettingsForm(s))
        {
            d.Show();
            Assert.Equal(0.3m, Ui.Get<NumericUpDown>(d, "nTemp").Value);
            Assert.Equal("dark", Ui.Get<ThemePicker>(d, "theme").Selected);
            Assert.False(Ui.Get<RowCard>(d, "cSound").Tg.Checked);
            Ui.Get<NumericUpDown>(d, "nMax").Value = 512;
            Ui.Get<NumericUpDown>(d, "nCtx").Value = 16384;
            Ui.Get<TextBox>(d, "tSys").Text = "шинэ заавар";
            Ui.Get<RowCard>(d, "cAuto").Tg.Checked = true;
            Ui.Get<TextBox>(d, "tWork").Text = "  /tmp/x  ";
            d.Controls.OfType<Button>().First(b => b.Text == "Хадгалах").PerformClick();
            Assert.Equal(DialogResult.OK, d.DialogResult);
            Assert.False(d.OpenApis);
            Settings r = d.Result;
            Assert.Equal(new object[] { 0.3, 512, 16384, "dark", false, true, true, false, "/tmp/x", "шинэ заавар" },
                new object[] { r.Temp, r.MaxTokens, r.Ctx, r.Theme, r.Sound, r.AllowPc, r.AutoApprove, r.AllowFiles, r.Workspace, r.System });
            Assert.Equal(1000, s.MaxTokens);
            Assert.False(s.AutoApprove);
        }
    }

    [Fact]
    public void SavedSettingsRepaintInTheNewThemeAndPersistAndTheApiButtonOpensTheApiDialog()
    {
        string data = Ui.Fresh();
        MainForm f = Ui.Start();
        TypingSound.Enabled = true;     // as MainForm set it from the saved setting, before Ui.Start turned it off
        try
        {
            Assert.True(Ui.Handle(d => d is SettingsForm, () => Ui.Call(f, "ShowSettings"), d =>
            {
                Ui.Get<NumericUpDown>(d, "nTemp").Value = 1.2m;
                Ui.Get<ThemePicker>(d, "theme").Selected = "dark";
                Ui.Get<RowCard>(d, "cSound").Tg.Checked = false;
                Ui.Get<RowCard>(d, "cFiles").Tg.Checked = true;
                d.Controls.OfType<Button>().First(b => b.Text == "Хадгалах").PerformClick();
            }));
            Assert.True(Th.Dark);
            Assert.Equal(Th.Themes.First(p => p.Id == "dark").BG, f.BackColor);
            Assert.False(TypingSound.Enabled);
            Ui.Call(f, "RefreshStatus");
            var perm = Ui.Get<StatusView>(f, "stat").PermRows.ToDictionary(r => r[0], r => r[1]);
            Assert.Equal("Бараан", perm["Сэдэв"]);
            Assert.Equal("Асаалттай / Унтраалттай", perm["Эффект / Дуу"]);
            Assert.Equal("Зөвшөөрсөн", perm["AI файл үүсгэх"]);
            Settings saved = Settings.Load(Path.Combine(data, "settings.json"));
            Assert.Equal(1.2, saved.Temp);
            Assert.Equal("dark", saved.Theme);
            Assert.True(saved.AllowFiles);

            // Cancel leaves everything as it was.
            Assert.True(Ui.Handle(d => d is SettingsForm, () => Ui.Call(f, "ShowSettings"), d =>
            {
                Ui.Get<ThemePicker>(d, "theme").Selected = "light";
                d.Controls.OfType<Button>().First(b => b.Text == "Болих").PerformClick();
            }));
            Assert.True(Th.Dark);
            Assert.Equal("dark", Settings.Load(Path.Combine(data, "settings.json")).Theme);

            bool api = Ui.Handle(d => d is ApiForm, () =>
                Ui.Handle(d => d is SettingsForm, () => Ui.Call(f, "ShowSettings"), d => d.Controls.OfType<Button>().First(b => b.Text == "API холболт…").PerformClick()),
                d => d.DialogResult = DialogResult.Cancel);
            Assert.True(api);
        }
        finally { Ui.Close(f); Th.Apply("light"); TypingSound.Enabled = true; }
    }
}
