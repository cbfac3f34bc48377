/*
 * Drives a real MainForm through the Ui helpers. Each test resets or prepares the application data
 * folder and starts the form, sometimes with settings that point at the server executable named by
 * the environment. It then polls the form's fields by name until the chat view reaches the
 * expected state. Loading a model, sending text and pressing keys go through the form's own
 * methods by reflection, and each test that opens a form closes it in finally. The last test
 * compares the app's RAM and CPU readings with /proc/meminfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Jobs 1, 2, 4, 5, 6 and 15: MainForm with the stand-in llama-server.
public class LocalModelTests
{
    /// <summary>
    /// Ui.Start saves these settings to settings.json before it builds the form, so the form finds
    /// Server already set when it loads.
    /// </summary>
    static Settings WithServer(string exe) { var s = new Settings(); s.Server = exe; return s; }

    [Fact]
    public void StartWithoutServerShowsTheNoServerWelcome()
    {
        Ui.Fresh();
        MainForm f = Ui.Start();
        try
        {
            // Ui.Fresh leaves no settings and no server, so the view should settle on "noserver"
            // and the composer must refuse to send.
            Assert.True(Ui.Wait(() => Ui.Get<ChatView>(f, "view").State == "noserver"));
            Assert.Equal("llama-server олдсонгүй", Ui.Get<TopBar>(f, "top").Status);
            Assert.True(Ui.Get<Sidebar>(f, "side").Visible);
            Assert.False(Ui.Get<Composer>(f, "comp").CanSend);
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void ServerInTheDataFoldersLlamaDirectoryIsFound()
    {
        string data = Ui.Fresh();
        // No Server setting is saved here, so the form must search the data folder on its own.
        // Finding the executable three levels under llama moves the view past "noserver" to
        // "nomodel", and FindServer returns this exact path.
        string deep = Path.Combine(data, "llama", "build", "bin");
        Directory.CreateDirectory(deep);
        File.Copy(Ui.LlamaServer, Path.Combine(deep, "llama-server.exe"));
        MainForm f = Ui.Start();
        try
        {
            Assert.True(Ui.Wait(() => Ui.Get<ChatView>(f, "view").State == "nomodel"));
            Assert.Equal(Path.Combine(deep, "llama-server.exe"), Ui.Call(f, "FindServer"));
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void LoadModelStartsTheServerAndAChatReplyStreamsBack()
    {
        Ui.Fresh();
        // Ui.Model writes an 8-byte file named tiny.gguf that starts with the GGUF magic. The top
        // bar later shows the name without its extension.
        string model = Ui.Model(Ui.Temp());
        MainForm f = Ui.Start(WithServer(Ui.LlamaServer));
        try
        {
            Assert.True(Ui.Wait(() => Ui.Get<ChatView>(f, "view").State == "nomodel"));
            Ui.Call(f, "LoadModel", model);
            Ui.WaitReady(f);
            Assert.Equal("ready", Ui.Get<ChatView>(f, "view").State);
            Assert.Equal("tiny", Ui.Get<TopBar>(f, "top").Status);
            Assert.True(Stats.LoadMs > 0);

            // The token count is taken before sending so the check below counts only this reply,
            // which must add at least 3. The reply text equals the prompt, so the server echoes
            // what it is sent.
            long tokens = Stats.TotalTokens;
            Msg reply = Ui.Send(f, "сайн уу, Eltenix?\n```python\nprint(1)\n```");
            Assert.Equal("assistant", reply.Role);
            Assert.Equal("сайн уу, Eltenix?\n```python\nprint(1)\n```", reply.Text);
            Assert.True(Stats.TotalTokens >= tokens + 3);
            // The chat title is the first message with each newline turned into a space.
            Assert.Equal("сайн уу, Eltenix? ```python print(1) ```", Ui.Get<Chat>(f, "cur").Title);
            // GetItems(1) gives the view items for the reply at index 1. The fenced block must
            // come out as a Kind 1 item with its language and code split out.
            Assert.Contains(Ui.Get<ChatView>(f, "view").GetItems(1), it => it.Kind == 1 && it.Lang == "python" && it.Code == "print(1)");
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void EscapeStopsALongReply()
    {
        MainForm f = Ui.Ready();
        try
        {
            // 400 words make a reply that is still streaming when Escape arrives. Waiting for more
            // than 20 characters in msgs[1] shows that streaming has begun.
            string longText = string.Join(" ", Enumerable.Range(0, 400).Select(i => "үг" + i));
            Ui.Call(f, "SendText", longText);
            List<Msg> msgs = Ui.Get<Chat>(f, "cur").Msgs;
            Assert.True(Ui.Wait(() => msgs[1].Text.Length > 20));
            Message m = Message.Create(f.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
            // ProcessCmdKey returning true shows the form took Escape itself, and busy must clear
            // within 5 seconds.
            Assert.True((bool)Ui.Call(f, "ProcessCmdKey", m, Keys.Escape));
            Assert.True(Ui.Wait(() => !Ui.Get<bool>(f, "busy"), 5000));
            // Pumping after the stop lets any late chunks arrive, so the length check shows
            // streaming really ended and did not merely pause.
            Ui.Pump(300);
            Assert.True(msgs[1].Text.Length < longText.Length);
            Assert.StartsWith("үг0 үг1", msgs[1].Text);
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void NotAGgufFileShowsTheServersErrorLine()
    {
        Ui.Fresh();
        // The file has a .gguf name but plain text content. The server rejects it, and the view's
        // Detail should carry the server's error line naming the file.
        string bad = Path.Combine(Ui.Temp(), "bad.gguf");
        File.WriteAllText(bad, "not a model");
        MainForm f = Ui.Start(WithServer(Ui.LlamaServer));
        try
        {
            Ui.Call(f, "LoadModel", bad);
            ChatView v = Ui.Get<ChatView>(f, "view");
            Assert.True(Ui.Wait(() => v.State == "error"));
            Assert.Contains("error", v.Detail);
            Assert.Contains("bad.gguf", v.Detail);
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void ChatsAndTheLastModelComeBackAfterARestart()
    {
        // Loading last.gguf lets the restarted form show "last", which proves the model path is
        // stored and reloaded.
        MainForm f = Ui.Ready("last.gguf");
        try
        {
            Ui.Send(f, "нэг");
            Message m = Message.Create(f.Handle, 0x100, IntPtr.Zero, IntPtr.Zero);
            // The message carries no key data, so only the keyData argument (Ctrl+N, new chat)
            // decides the result.
            Assert.True((bool)Ui.Call(f, "ProcessCmdKey", m, Keys.Control | Keys.N));
            Ui.Send(f, "хоёр");
            Ui.Send(f, "гурав");
            List<Chat> chats = Ui.Get<List<Chat>>(f, "chats");
            // Chats are listed newest first and take their title from their first message. So the
            // second chat is titled "хоёр" even though it also holds "гурав".
            Assert.Equal(new[] { "хоёр", "нэг" }, chats.Select(c => c.Title));
            // "chat:1" selects by list index, here the older chat. "del:1" then deletes it, which
            // leaves one chat and a current chat with no messages.
            Ui.Call(f, "OnSide", "chat:1");
            Assert.Same(chats[1], Ui.Get<Chat>(f, "cur"));
            Ui.Call(f, "OnSide", "del:1");
            Assert.Single(chats);
            Assert.Empty(Ui.Get<Chat>(f, "cur").Msgs);
        }
        finally { Ui.Close(f); }

        // No Fresh call here, so the new form reloads the saved settings, the saved chat and the
        // last model by itself.
        MainForm g = Ui.Start();
        try
        {
            Ui.WaitReady(g);
            Assert.Equal("last", Ui.Get<TopBar>(g, "top").Status);
            List<Chat> chats = Ui.Get<List<Chat>>(g, "chats");
            Assert.Single(chats);
            // Each text appears twice because the server echoes every prompt as its reply.
            Assert.Equal(new[] { "хоёр", "хоёр", "гурав", "гурав" }, chats[0].Msgs.Select(x => x.Text));
        }
        finally { Ui.Close(g); }
    }

    [Fact]
    public void StatusPageShowsTheServerLoadTimeAndDraws()
    {
        MainForm f = Ui.Ready();
        try
        {
            // The log line must come back from LogLines ending in two spaces and this text, after
            // whatever prefix Log adds.
            Stats.Log("шалгалт  мөр");
            Ui.Call(f, "OnSide", "status");
            StatusView st = Ui.Get<StatusView>(f, "stat");
            Assert.True(st.Visible);
            Assert.Equal("Status", Ui.Get<TopBar>(f, "top").Title);
            Assert.Equal("Бэлэн", st.StateText);
            // Rows are keyed by their label, so each check finds its row whatever order ModelRows
            // uses.
            var rows = st.ModelRows.ToDictionary(r => r[0], r => r[1]);
            Assert.Contains("PID " + Ui.Get<System.Diagnostics.Process>(f, "server").Id, rows["Сервер"]);
            Assert.EndsWith(" сек", rows["Ачаалсан хугацаа"]);
            Assert.Equal("Хаалттай", st.PermRows.First(r => r[0] == "AI файл үүсгэх")[1]);
            // SampleStats adds a CPU sample so the graph has data. Painting onto an offscreen
            // bitmap checks that OnPaint runs without throwing.
            Ui.Call(f, "SampleStats");
            Assert.True(Stats.Copy(Stats.Cpu).Length > 0);
            using (var bmp = new Bitmap(st.Width, st.Height))
            using (Graphics g = Graphics.FromImage(bmp))
                Ui.Call(st, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, st.Width, st.Height)));
            Assert.Contains(Stats.LogLines(), l => l.EndsWith("  шалгалт  мөр"));
        }
        finally { Ui.Close(f); }
    }

    [Fact]
    public void SysReadsThisMachinesRamAndCpuLoad()
    {
        // MemTotal is in kB on the first line of /proc/meminfo. Dividing by 1048576 gives GiB, for
        // example 16777216 kB gives 16. Sys.Ram must agree within 3%.
        double memTotal = double.Parse(File.ReadLines("/proc/meminfo").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1048576;
        double total, used; float pct;
        Sys.Ram(out total, out used, out pct);
        Assert.InRange(total, memTotal * 0.97, memTotal * 1.03);
        Assert.InRange(used, 0.01, total);
        Assert.InRange(Sys.AvailGb(), 0.01, total);
        // The first Cpu call sets a baseline. The 300 ms busy loop gives the second reading real
        // load, so it falls between 0.01 and 100.
        Sys.Cpu();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 300) { }
        Assert.InRange(Sys.Cpu(), 0.01f, 100f);
    }
}
