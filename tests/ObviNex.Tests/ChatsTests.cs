using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// Job 16: stored chats, read and written by Chats (Chat.cs).
public class ChatsTests
{
    static string Tmp(string text)
    {
        string p = Path.Combine(Path.GetTempPath(), "chats_" + Guid.NewGuid().ToString("N") + ".json");
        if (text != null) File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public void SaveThenLoadKeepsChatsMessagesAttachmentsAndActiveChat()
    {
        var c = new Chats();
        var a = new Chat { Title = "Эхний", Sys = "sys" };
        a.Msgs.Add(new Msg { Role = "user", Text = "сайн уу", Atts = new List<Att> { new Att { Name = "a.py", Content = "print(1)", Lang = "python", Size = 8 } } });
        a.Msgs.Add(new Msg { Role = "assistant", Text = "hi" });
        var b = new Chat { Title = "Хоёр" };
        b.Msgs.Add(new Msg { Role = "user", Text = "x" });
        c.Items.Add(a); c.Items.Add(b); c.Active = b.Id;
        string p = Tmp(null);
        c.Save(p);

        Chats r = Chats.Load(p);
        Assert.Equal(2, r.Items.Count);
        Assert.Equal(b.Id, r.Active);
        Assert.Equal("sys", r.Items[0].Sys);
        Assert.Equal("Эхний", r.Items[0].Title);
        Assert.Equal(2, r.Items[0].Msgs.Count);
        // Collapse turns the attachment into a placeholder line in the text and keeps the file.
        Assert.Equal("[Хавсаргасан файл: a.py]\n\nсайн уу", r.Items[0].Msgs[0].Text);
        Assert.Equal("hi", r.Items[0].Msgs[1].Text);
    }

    [Fact]
    public void V0FileLoadsAsOneChat()
    {
        string p = Tmp("{\"v\":0,\"msgs\":[{\"role\":\"user\",\"text\":\"a\"},{\"role\":\"user\",\"text\":\"b\"},{\"role\":\"bot\",\"text\":\"c\"}]}");
        Chats r = Chats.Load(p);
        Assert.Single(r.Items);
        Assert.Equal(r.Items[0].Id, r.Active);
        // Same-role neighbours are joined; any role but "user" reads as the assistant.
        Assert.Equal(2, r.Items[0].Msgs.Count);
        Assert.Equal("a\n\nb", r.Items[0].Msgs[0].Text);
        Assert.Equal("assistant", r.Items[0].Msgs[1].Role);
    }

    [Fact]
    public void UnclosedThinkSplitsIntoPlaceholderAndQueuedUserMessageStays()
    {
        string p = Tmp("{\"active\":\"zz\",\"chats\":[{\"id\":\"c1\",\"msgs\":[" +
            "{\"role\":\"user\",\"text\":\"q\"},{\"role\":\"assistant\",\"text\":\"<think>reasoning\"},{\"role\":\"user\",\"text\":\"<queued>\"}]}," +
            "{\"title\":\"no id\",\"msgs\":[]}]}");
        Chats r = Chats.Load(p);
        Assert.Single(r.Items);                 // the chat without an id is dropped
        Assert.Equal("c1", r.Active);           // a missing active id falls back to the first chat
        List<Msg> m = r.Items[0].Msgs;
        Assert.Equal("<think>z</think>\n\nreasoning", m[1].Text);
        Assert.Equal(3, m.Count);               // the queued marker is kept once, not added again
        Assert.Equal("<queued>", m[m.Count - 1].Text);
        Assert.Equal("user", m[m.Count - 1].Role);
    }

    [Fact]
    public void ClosedThinkFollowedByTextIsNotSplit()
    {
        string p = Tmp("{\"chats\":[{\"id\":\"c1\",\"msgs\":[{\"role\":\"assistant\",\"text\":\"<think>a</think>answer\"}]}]}");
        Assert.Equal("<think>a</think>answer", Chats.Load(p).Items[0].Msgs[0].Text);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("[1,2]")]
    [InlineData("{\"chats\":[]}")]
    [InlineData("{\"chats\":5}")]
    public void EmptyOrUnknownFileThrows(string text)
    {
        Assert.ThrowsAny<Exception>(() => Chats.Load(Tmp(text)));
    }

    [Fact]
    public void CollapseMovesAnOpenPromptSectionBelowThePlaceholders()
    {
        var msgs = new List<Msg> {
            new Msg { Role = "user", Text = "look\n<prompt>do it", Atts = new List<Att> { new Att { Name = "f.txt" } } },
            new Msg { Role = "assistant", Text = "   " },
            new Msg { Role = "user", Text = "more" },
        };
        List<Msg> r = Chats.Collapse(msgs);
        Assert.Single(r);
        Assert.Equal("[Хавсаргасан файл: f.txt]\n\nlook\n\n<prompt>do it\n\nmore", r[0].Text);
        Assert.Equal("look\n<prompt>do it", msgs[0].Text);
    }

    [Fact]
    public void DeriveTakesFirstUserLineCutAt30()
    {
        Assert.Equal("Hello", Chats.Derive(new List<Msg> { new Msg { Role = "assistant", Text = "x" }, new Msg { Role = "user", Text = "  Hello\r\nworld" } }));
        Assert.Equal(new string('a', 30) + "…", Chats.Derive(new List<Msg> { new Msg { Role = "user", Text = new string('a', 40) } }));
        Assert.Equal("Шинэ чат", Chats.Derive(new List<Msg>()));
    }
}
