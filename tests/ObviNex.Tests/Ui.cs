using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the program's own forms: pumps the message loop, reaches their members, answers their message boxes.
static class Ui
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static bool Wait(Func<bool> cond, int ms = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(15);
        }
        return true;
    }

    public static void Pump(int ms) { Wait(() => false, ms); }

    public static T Get<T>(object o, string name)
    {
        Type t = o as Type ?? o.GetType();
        object target = o is Type ? null : o;
        FieldInfo f = t.GetField(name, All);
        return (T)(f != null ? f.GetValue(target) : t.GetProperty(name, All).GetValue(target));
    }

    public static void Set(object o, string name, object v) { o.GetType().GetField(name, All).SetValue(o, v); }

    public static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        try { return t.GetMethod(name, All).Invoke(o is Type ? null : o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    // Runs act; the first form that match finds open meanwhile is handed to handle (a modal dialog's
    // loop keeps the timer ticking). Returns whether one was found.
    public static bool Handle(Func<Form, bool> match, Action act, Action<Form> handle)
    {
        bool done = false;
        Exception fail = null;
        var tm = new System.Windows.Forms.Timer { Interval = 50 };
        tm.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                if (!done && f.Visible && match(f))
                {
                    tm.Stop();
                    done = true;
                    // A failed assertion closes the dialog and is rethrown once act returns.
                    try { handle(f); } catch (Exception e) { fail = e; if (f.Visible) f.DialogResult = DialogResult.Cancel; }
                    return;
                }
        };
        tm.Start();
        try { act(); Wait(() => done, 2000); }
        finally { tm.Stop(); tm.Dispose(); }
        if (fail != null) throw fail;
        return done;
    }

    // Runs act and answers the first message box it shows; returns that box's text, or null.
    public static string Answer(Action act, DialogResult answer)
    {
        string text = null;
        Handle(f => f.GetType().Name == "MessageBoxForm", act, f => { text = Get<string>(f, "msgbox_text"); f.DialogResult = answer; });
        return text;
    }

    // A fresh data folder for MainForm: settings, chats and the last model are gone.
    public static string Fresh()
    {
        string app = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (Directory.Exists(Path.Combine(app, "ObviNex"))) Directory.Delete(Path.Combine(app, "ObviNex"), true);
        File.Delete(Path.Combine(app, "ObviNex.txt"));
        Directory.CreateDirectory(Path.Combine(app, "ObviNex"));
        return Path.Combine(app, "ObviNex");
    }

    public static string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), "obvinex_t_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    // The stand-in llama-server.exe that stubs/with-stubs.sh built.
    public static string LlamaServer
    {
        get
        {
            string p = Environment.GetEnvironmentVariable("OBVINEX_LLAMA_SERVER");
            Assert.False(string.IsNullOrEmpty(p), "run the tests through stubs/with-stubs.sh");
            return p;
        }
    }

    public static string Model(string dir, string name = "tiny.gguf")
    {
        string p = Path.Combine(dir, name);
        File.WriteAllBytes(p, new byte[] { (byte)'G', (byte)'G', (byte)'U', (byte)'F', 3, 0, 0, 0 });
        return p;
    }

    public static MainForm Start(Settings s = null)
    {
        if (s != null) s.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviNex", "settings.json"));
        var f = new MainForm();
        // The typing sound stays off in the tests. Mono's SoundPlayer starts a looping sound on a pool
        // thread, and a loop that starts after Stop (a reply that ends within milliseconds) never ends:
        // with no sound card it spins a core, and it blocks the unload of the test domain, so the test
        // run never finishes.
        TypingSound.Enabled = false;
        f.Show();
        Pump(300);
        return f;
    }

    // MainForm with the stand-in server picked and a model loaded, as after "Локал GGUF модель сонгох…".
    public static MainForm Ready(string model = "tiny.gguf")
    {
        Fresh();
        var s = new Settings(); s.Server = LlamaServer;
        MainForm f = Start(s);
        Call(f, "LoadModel", Model(Temp(), model));
        WaitReady(f);
        return f;
    }

    public static void WaitReady(MainForm f)
    {
        Assert.True(Wait(() => Get<bool>(f, "ready") && !Get<bool>(f, "loading")), "the model did not load: " + Get<ChatView>(f, "view").Detail);
    }

    // Sends text as the composer does and returns the finished reply.
    public static Msg Send(MainForm f, string text)
    {
        Call(f, "SendText", text);
        Assert.True(Get<bool>(f, "busy"));
        Assert.True(Wait(() => !Get<bool>(f, "busy")));
        List<Msg> msgs = Get<Chat>(f, "cur").Msgs;
        return msgs[msgs.Count - 1];
    }

    public static void Close(Form f)
    {
        f.Close();
        f.Dispose();
        Pump(100);
    }
}
