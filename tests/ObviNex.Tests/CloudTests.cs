using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Jobs 3, 7, 8 and 9: the cloud services, GitHub and Google Drive, through the stand-in proxy.
public class CloudTests
{
    static ApiProfile Profile(string kind, string model, string key = "test-key")
    {
        var s = new Settings();
        s.Normalize();
        ApiProfile p = s.Apis.First(a => a.Kind == kind);
        p.Key = key; p.Model = model;
        return p;
    }

    static string Run(ApiProfile p, string text, out int requests)
    {
        var sb = new StringBuilder();
        int n = 0;
        var payload = new List<object> { Util.MakeMsg("system", "sys"), Util.MakeMsg("user", "first"), Util.MakeMsg("assistant", "ok"), Util.MakeMsg("user", text) };
        ApiClient.Run(p, payload, 0.6, 200, r => n++, () => false, s => sb.Append(s), s => { });
        requests = n;
        return sb.ToString();
    }

    static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && match(t)) return t;
            T inner = Find(c, match);
            if (inner != null) return inner;
        }
        return null;
    }

    [Theory]
    [InlineData("openai", "gpt-4o")]
    [InlineData("anthropic", "claude-haiku-4-5")]
    [InlineData("gemini", "gemini-2.5-flash")]
    public void EachKindStreamsItsReply(string kind, string model)
    {
        int requests;
        Assert.Equal("[" + model + "] сайн уу\nдэлхий", Run(Profile(kind, model), "сайн уу\nдэлхий", out requests));
        Assert.Equal(1, requests);
    }

    [Fact]
    public void ModelThatRefusesMaxTokensAndTemperatureIsRetried()
    {
        int requests;
        Assert.Equal("[gpt-5] hi", Run(Profile("openai", "gpt-5"), "hi", out requests));
        Assert.Equal(3, requests);
    }

    [Fact]
    public void MissingKeyAndUnknownModelFailWithTheServersMessage()
    {
        int n;
        Exception e = Assert.ThrowsAny<Exception>(() => Run(Profile("anthropic", "claude-haiku-4-5", ""), "x", out n));
        Assert.StartsWith("401", e.Message);
        e = Assert.ThrowsAny<Exception>(() => Run(Profile("gemini", "gemini-9"), "x", out n));
        Assert.StartsWith("404", e.Message);
        Assert.Contains("gemini-9", e.Message);
        e = Assert.ThrowsAny<Exception>(() => ApiClient.ListModels(Profile("openai", "", "")));
        Assert.StartsWith("401", e.Message);
    }

    [Fact]
    public void ModelListsKeepOnlyChatModels()
    {
        Assert.Equal(new[] { "gpt-4o", "gpt-4o-mini", "gpt-5", "gpt-5-mini", "o3-mini" }, ApiClient.ListModels(Profile("openai", "")));
        Assert.Equal(new[] { "gemini-2.5-flash", "gemini-2.5-pro" }, ApiClient.ListModels(Profile("gemini", "")));
        Assert.Contains("claude-sonnet-4-5", ApiClient.ListModels(Profile("anthropic", "")));
    }

    [Fact]
    public void ApiDialogListsModelsAndUseSelectsTheProfileForChat()
    {
        string data = Ui.Fresh();
        MainForm f = Ui.Start();
        try
        {
            bool seen = Ui.Handle(d => d is ApiForm, () => Ui.Call(f, "ManageApis"), d =>
            {
                Ui.Get<ListBox>(d, "lst").SelectedIndex = 1;
                Ui.Get<TextBox>(d, "tKey").Text = "sk-ant-test";
                Ui.Get<Button>(d, "bModels").PerformClick();
                ComboBox models = Ui.Get<ComboBox>(d, "cModel");
                Assert.True(Ui.Wait(() => Ui.Get<Label>(d, "lStat").Text.Contains("загвар олдлоо")));
                Assert.Equal(new[] { "claude-haiku-4-5", "claude-opus-4-1", "claude-sonnet-4-5" }, models.Items.Cast<string>());
                Assert.Equal("claude-sonnet-4-5", models.Text);
                Find<Button>(d, b => b.Text == "Ашиглах").PerformClick();
            });
            Assert.True(seen);
            Assert.Equal("Claude (Anthropic) · claude-sonnet-4-5", Ui.Get<TopBar>(f, "top").Status);
            string json = File.ReadAllText(Path.Combine(data, "settings.json"));
            Assert.Contains("\"activeApi\":\"anthropic\"", json);
            Assert.DoesNotContain("sk-ant-test", json);

            Ui.Call(f, "SendText", "сайн уу");
            Assert.True(Ui.Wait(() => !Ui.Get<bool>(f, "busy")));
            List<Msg> msgs = Ui.Get<Chat>(f, "cur").Msgs;
            Assert.Equal("[claude-sonnet-4-5] сайн уу", msgs[1].Text);
        }
        finally { Ui.Close(f); }

        // The key comes back from settings.json at the next start.
        Settings s = Settings.Load(Path.Combine(data, "settings.json"));
        Assert.Equal("sk-ant-test", s.Apis.First(a => a.Kind == "anthropic").Key);
    }

    [Fact]
    public void UnknownModelShowsThe404InTheReply()
    {
        var s = new Settings();
        s.Normalize();
        s.Apis[0].Key = "k"; s.Apis[0].Model = "gpt-9"; s.ActiveApi = "openai";
        Ui.Fresh();
        MainForm f = Ui.Start(s);
        try
        {
            Assert.True(Ui.Wait(() => Ui.Get<bool>(f, "ready")));
            Ui.Call(f, "SendText", "hi");
            Assert.True(Ui.Wait(() => !Ui.Get<bool>(f, "busy")));
            Assert.StartsWith("Алдаа гарлаа: 404", Ui.Get<Chat>(f, "cur").Msgs[1].Text);
            Assert.Contains("gpt-9", Ui.Get<Chat>(f, "cur").Msgs[1].Text);
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void DownloadLlamaInstallsAServerThatIsFoundAfterwards()
    {
        Ui.Fresh();
        string llama = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "llama");
        MainForm f = Ui.Start();
        try
        {
            Assert.True(Ui.Wait(() => Ui.Get<ChatView>(f, "view").State == "noserver"));
            Ui.Call(f, "OnView", "download");
            Assert.True(Ui.Get<bool>(f, "downloading"));
            Assert.True(Ui.Wait(() => !Ui.Get<bool>(f, "downloading"), 60000));
            Ui.Pump(500);   // progress events that come after the download are dropped
            Assert.Equal(Path.Combine(llama, "llama-server.exe"), Ui.Call(f, "FindServer"));
            Assert.Equal("nomodel", Ui.Get<ChatView>(f, "view").State);
            Assert.Equal(-1, Stats.DlPercent);
        }
        finally { Ui.Close(f); if (Directory.Exists(llama)) Directory.Delete(llama, true); }
    }

    static string Drive(string id) { return Path.Combine(Environment.GetEnvironmentVariable("OBVINEX_STUB_DRIVE"), id); }

    [Theory]
    [InlineData("smallfile")]
    [InlineData("bigfile")]
    public void DriveDlDownloadsDirectlyOrThroughTheConfirmPage(string id)
    {
        string dest = Path.Combine(Ui.Temp(), "m.gguf");
        File.WriteAllText(dest, "old");
        long lastGot = 0, lastTotal = -1;
        DriveDl.Download(id, dest, (got, total) => { lastGot = got; lastTotal = total; }, () => false);
        Assert.Equal(File.ReadAllBytes(Drive(id)), File.ReadAllBytes(dest));
        Assert.Equal(new FileInfo(dest).Length, lastTotal);
        Assert.Equal(lastTotal, lastGot);
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public void DriveDlCancelAndUnknownIdLeaveNoFile()
    {
        string dest = Path.Combine(Ui.Temp(), "m.gguf");
        bool started = false;
        Assert.Throws<OperationCanceledException>(() => DriveDl.Download("bigfile", dest, (g, t) => started = true, () => started));
        Assert.False(File.Exists(dest + ".part"));
        Assert.False(File.Exists(dest));
        Exception e = Assert.ThrowsAny<Exception>(() => DriveDl.Download("nosuchid", dest, (g, t) => { }, () => false));
        Assert.StartsWith("Google Drive файл өгсөнгүй", e.Message);
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public void ModelStoreDownloadsWithProgressAndUseLoadsTheModel()
    {
        string data = Ui.Fresh();
        var s = new Settings(); s.Server = Ui.LlamaServer;
        MainForm f = Ui.Start(s);
        EltenixModel n01 = EltenixConfig.Models[0];
        string keep = n01.DriveId;
        try
        {
            bool seen = Ui.Handle(d => d is ModelStoreForm, () => Ui.Call(f, "OpenStore"), d =>
            {
                Button n02 = Find<Button>(d, b => b.Text == "Татах" && b.Parent.Controls.OfType<Label>().Any(l => l.Text == "EltenixAi N0.2"));
                // The maker's Drive ids are not configured: the store says so and downloads nothing.
                Assert.Equal("Энэ загварын Google Drive холбоос тохируулагдаагүй байна.", Ui.Answer(() => n02.PerformClick(), DialogResult.OK));
                // This test's own id points the first model at the stand-in's file.
                n01.DriveId = "bigfile";
                Button b1 = Find<Button>(d, b => b.Text == "Татах");
                b1.PerformClick();
                Assert.Equal("Болих", b1.Text);
                Assert.True(Ui.Wait(() => b1.Text == "Ашиглах"));
                Assert.Equal("EltenixAi N0.1", Stats.DlLabel);
                b1.PerformClick();
            });
            Assert.True(seen);
            Assert.Equal(File.ReadAllBytes(Drive("bigfile")), File.ReadAllBytes(Path.Combine(data, "models", "EltenixAi_N0.1.gguf")));
            Assert.True(Ui.Wait(() => Ui.Get<bool>(f, "ready")));
            Assert.Equal("EltenixAi_N0.1", Ui.Get<TopBar>(f, "top").Status);
        }
        finally { n01.DriveId = keep; Ui.Close(f); }
    }
}
