/*
 * Tests the plain helpers with no form open: settings normalization and JSON persistence, file
 * reading limits and encodings, guessing a file name for a code block, and small text utilities.
 * Each test builds its input directly, often in a new temp folder, and checks exact strings and
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The rules the jobs rest on: settings, file reading, code names, text helpers.
public class RulesTests
{
    [Fact]
    public void NormalizeKeepsKeysOnlyForDefaultUrlsAndMovesTheActiveId()
    {
        // p1 has a custom URL, p2 the default one, and p3 an empty URL for the same kind as p2.
        // Normalizing must reduce these to one profile per kind, with the kind as Id.
        var s = new Settings { ActiveApi = "p2" };
        s.Apis.Add(new ApiProfile { Id = "p1", Kind = "openai", Url = "https://proxy.example/v1", Key = "k1", Model = "m1" });
        s.Apis.Add(new ApiProfile { Id = "p2", Kind = "anthropic", Url = "https://api.anthropic.com/", Key = "k2", Model = "m2" });
        s.Apis.Add(new ApiProfile { Id = "p3", Kind = "anthropic", Url = "", Key = "k3" });
        s.Normalize();
        // Gemini is added even though no profile gave it, and the order is fixed whatever order
        // the profiles were added in.
        Assert.Equal(new[] { "openai", "anthropic", "gemini" }, s.Apis.Select(a => a.Id));
        // The openai profile had a custom URL, so it loses its key and gets the default URL back.
        // The anthropic profile at the default URL keeps both key and model.
        Assert.Equal("", s.Apis[0].Key);
        Assert.Equal("https://api.openai.com/v1", s.Apis[0].Url);
        Assert.Equal(new[] { "k2", "m2" }, new[] { s.Apis[1].Key, s.Apis[1].Model });
        Assert.Equal("anthropic", s.ActiveApi);

        // If the active profile had a custom URL, ActiveApi ends up empty instead of moving to a
        // kind.
        var t = new Settings { ActiveApi = "p1" };
        t.Apis.Add(new ApiProfile { Id = "p1", Kind = "openai", Url = "https://proxy.example/v1" });
        t.Normalize();
        Assert.Equal("", t.ActiveApi);
    }

    [Fact]
    public void SettingsSaveLoadRoundTripAndABadFileKeepsWhatWasRead()
    {
        string p = Path.Combine(Ui.Temp(), "settings.json");
        var s = new Settings { Temp = 0.9, MaxTokens = 77, Theme = "dark", AllowPc = true, Workspace = "w" };
        s.Apis.Add(new ApiProfile { Kind = "gemini", Key = "secret", Model = "g" });
        s.Save(p);
        Settings r = Settings.Load(p);
        Assert.Equal(new object[] { 0.9, 77, "dark", true, "w", "secret", "g" },
            new object[] { r.Temp, r.MaxTokens, r.Theme, r.AllowPc, r.Workspace, r.Apis[0].Key, r.Apis[0].Model });

        // A bad maxTokens falls back to 2048, and ctx 100 is replaced by 8192, while the valid
        // system field is kept. A file that is not JSON loads all defaults, such as Temp 0.6.
        File.WriteAllText(p, "{\"system\":\"x\",\"maxTokens\":\"many\",\"ctx\":100}");
        r = Settings.Load(p);
        Assert.Equal("x", r.System);
        Assert.Equal(2048, r.MaxTokens);
        Assert.Equal(8192, r.Ctx);
        File.WriteAllText(p, "not json");
        Assert.Equal(0.6, Settings.Load(p).Temp);
    }

    [Fact]
    public void FilesReadRefusesBinaryAndLargeFilesAndDecodesBoms()
    {
        string d = Ui.Temp();
        string err;
        // m.gguf holds one plain byte, so its extension alone marks it binary. z.txt is refused
        // for its NUL byte, and big.txt for being one byte over MaxBytes.
        File.WriteAllBytes(Path.Combine(d, "m.gguf"), new byte[] { 65 });
        Assert.Null(Files.Read(Path.Combine(d, "m.gguf"), out err));
        Assert.Equal("m.gguf: бинар (текст биш) файл байна.", err);
        File.WriteAllBytes(Path.Combine(d, "z.txt"), new byte[] { 65, 0, 66 });
        Assert.Null(Files.Read(Path.Combine(d, "z.txt"), out err));
        File.WriteAllBytes(Path.Combine(d, "big.txt"), new byte[Files.MaxBytes + 1]);
        Assert.Equal("big.txt: 3 MB-аас том байна.", Files.Read(Path.Combine(d, "big.txt"), out err) == null ? err : "");
        Assert.Null(Files.Read(Path.Combine(d, "none.txt"), out err));
        Assert.EndsWith(": файл олдсонгүй.", err);

        // The UTF-8 BOM must be dropped from Content rather than decoded as text.
        File.WriteAllBytes(Path.Combine(d, "u8.txt"), new byte[] { 0xEF, 0xBB, 0xBF, 0xD0, 0xB0 });
        Assert.Equal("а", Files.Read(Path.Combine(d, "u8.txt"), out err).Content);
        File.WriteAllBytes(Path.Combine(d, "u16.txt"), Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("hi")).ToArray());
        Att a = Files.Read(Path.Combine(d, "u16.txt"), out err);
        Assert.Equal("hi", a.Content);
        // Size counts the file's bytes, BOM included: 2 for the UTF-16 preamble plus 4 for "hi"
        // gives 6.
        Assert.Equal(6, a.Size);
    }

    /// <summary>
    /// A name in a leading code comment wins. Otherwise only the line just before the code counts,
    /// taking its last known name, so main.py beats a.txt. A blank line before the code, an unknown
    /// extension or a version number gives "".
    /// </summary>
    [Theory]
    [InlineData("", "// file: src/app.js\nx", "src/app.js")]
    [InlineData("", "<!-- index.html -->\n<p>", "index.html")]
    [InlineData("", "# see v1.2x\nx", "")]
    [InlineData("edit a.txt then main.py\n", "x", "main.py")]
    [InlineData("main.py\n\n", "x", "")]
    [InlineData("Save as notes.md\ntext without a name\n", "x", "")]
    [InlineData("version 1.0 here", "x", "")]
    public void GuessNameTakesAKnownFileNameFromTheCommentOrTheLinesBefore(string before, string code, string name)
    {
        Assert.Equal(name, CodeUtil.GuessName(before, code));
    }

    [Fact]
    public void TextHelpers()
    {
        bool thinking;
        // An unclosed think tag cuts off the rest and sets thinking. Closed blocks are removed
        // along with the newline and space after them, giving "xy".
        Assert.Equal("a", Util.Strip("a<think>b", out thinking));
        Assert.True(thinking);
        Assert.Equal("xy", Util.Strip("<think>1</think>\n x<think>2</think>y", out thinking));
        Assert.False(thinking);
        // Short turns the newline into a space and cuts to 4 characters plus the ellipsis, 5 in
        // all. Size gives 1536 / 1024 = 1.5 KB. Nl adds \r only to bare \n. Norm trims and maps "
        // Py " to python, and returns null for names it does not know.
        Assert.Equal("ab c…", Util.Short("ab\ncdef", 5));
        Assert.Equal("1.5 KB", CodeUtil.Size(1536));
        Assert.Equal("a\r\nb\r\n", CodeUtil.Nl("a\r\nb\n", true));
        Assert.Equal("python", CodeRunner.Norm(" Py "));
        Assert.Null(CodeRunner.Norm("eltenix-file"));
    }
}
