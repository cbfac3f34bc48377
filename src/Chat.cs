/*
 * Keeps the list of stored conversations and moves it to and from a JSON file through
 * JavaScriptSerializer. Load walks the untyped dictionaries the serializer returns and accepts
 * either a multi-chat shape keyed by "chats" or a single-conversation shape keyed by "v". It
 * normalises roles and text and runs each chat through Collapse before adding it. Save writes the
 * multi-chat shape back with "v":1, turning every message into a dictionary through Ser. Derive
 * and Collapse are static helpers over message lists and share no state with an instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Data model + JSON persistence.
internal partial class Att
{
    /// <summary>
    /// Ser writes this only when it is non-empty, and Load turns a missing key into "", so the two
    /// round-trip.
    /// </summary>
    public string Lang = "";
}

internal partial class Msg
{
    // Non-persistent:
    public int SavedCount;
    public bool SavedOk;
    public string RunState = "";          // "ok" or an error line - folded into the answer
}

// Laid-out content. Coordinates are relative to the message left edge; x is left except for user bubbles.
internal partial class Item
{
}

// One stored conversation.
internal partial class Chat
{
    /// <summary>
    /// Hex form without dashes. Load overwrites it with the stored id and drops chats whose id is
    /// empty, while a chat read from the single-conversation shape keeps this fresh value.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Save writes the "sys" key only when this is non-empty; a missing key loads back as "".
    /// </summary>
    public string Sys = "";
}

// Chat model. v1 is a lossless superset of
//   { "active": id, "chats": [ { "id":... , "msgs":[ {"id","role","text"} ] } ] }
internal partial class Chats
{
    /// <summary>
    /// One serializer instance shared by every static member here.
    /// </summary>
    private static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    /// <summary>
    /// Active holds a chat id; Load resets it to the first chat's id whenever Find cannot match it.
    /// </summary>
    public string Active; public List<Chat> Items = new List<Chat>();
    /// <summary>
    /// Turns a missing JSON value into "", so the readers below never handle null strings.
    /// </summary>
    private static string Tx(object o) { return o == null ? "" : o.ToString(); }
    /// <summary>
    /// Linear scan. A null id finds nothing, and with duplicate ids the first match wins.
    /// </summary>
    public Chat Find(string id)
    {
        if (id == null) return null;
        foreach (Chat c in Items) if (c.Id == id) return c;
        return null;
    }

    /// <summary>
    /// The title comes from the first user message only: trimmed, cut at its first line break, then
    /// cut to 30 characters plus an ellipsis. "  Hello\nworld" gives "Hello", and a 40-character
    /// line gives its first 30 characters followed by "…". With no user message at all, the fixed
    /// fallback title is returned.
    /// </summary>
    public static string Derive(List<Msg> msgs)
    {
        foreach (Msg m in msgs)
            if (m.Role == "user")
            {
                string t = (m.Text ?? "").Trim().Replace("\r", "");
                int nl = t.IndexOfAny(new char[] { '\n', '\r' });
                if (nl >= 0) t = t.Substring(0, nl).TrimEnd();
                return t.Length > 30 ? t.Substring(0, 30) + "…" : t;
            }
        return "Шинэ чат";
    }

    /// <summary>
    /// Returns new Msg objects built from role and text alone, so the input list is left untouched
    /// and the results carry no attachments. Each attachment becomes one placeholder line above the
    /// text. Messages that end up blank are dropped. A message whose role matches the one before it
    /// is appended to that one after a blank line, so assistant "A" followed by assistant "B"
    /// becomes one assistant message "A\n\nB".
    /// </summary>
    public static List<Msg> Collapse(List<Msg> msgs)
    {
        List<Msg> r = new List<Msg>();
        foreach (Msg m in msgs)
        {
            string t = m.Text;
            if (m.Atts.Count > 0)
            {
                // Files ride along in the bubble but never enter the conversation sent back to the model.
                string add = "";
                // A prompt section after the last Tags.PromptOpen is moved below the attachment
                // placeholders. This only happens when no Tags.PromptClose follows it; if none is
                // present both indexes are -1 and nothing moves.
                int h = t.LastIndexOf(Tags.PromptOpen);
                if (h > t.LastIndexOf(Tags.PromptClose)) { add = t.Substring(h); t = t.Substring(0, h); }
                List<string> lines = new List<string>();
                foreach (Att a in m.Atts) lines.Add("[Хавсаргасан файл: " + a.Name + "]");
                // For example, user text "hi" with one file a.txt becomes the placeholder line
                // naming a.txt, a blank line, then "hi".
                t = (string.Join("\n", lines.ToArray()) + "\n\n" + t + (add.Length == 0 ? "" : "\n" + add)).Trim();
            }
            if (t.Trim().Length == 0) continue;
            if (r.Count > 0 && r[r.Count - 1].Role == m.Role) r[r.Count - 1].Text += "\n\n" + t;
            else r.Add(new Msg { Role = m.Role, Text = t });
        }
        return r;
    }

    /// <summary>
    /// Message ids are not kept on Msg: every call writes a freshly generated one, and Load never
    /// reads it back. Size is omitted when negative, which Load maps back to -1.
    /// </summary>
    private static string Ser(Msg m)
    {
        var o = new Dictionary<string, object>();
        o["id"] = Guid.NewGuid().ToString("N");
        o["role"] = m.Role; o["text"] = m.Text;
        if (m.Atts.Count > 0)
        {
            List<Dictionary<string, object>> a = new List<Dictionary<string, object>>();
            foreach (Att x in m.Atts)
            {
                var d = new Dictionary<string, object>();
                d["name"] = x.Name; d["content"] = x.Content ?? "";
                if (x.Lang.Length > 0) d["lang"] = x.Lang;
                if (x.Size >= 0) d["size"] = x.Size;
                a.Add(d);
            }
            o["atts"] = a;
        }
        return J.Serialize(o);
    }

    /// <summary>
    /// Any unusable file ends in a bare Exception: blank text, an unrecognised top-level shape, a
    /// "chats" value that is not enumerable, or no chat left after filtering. Chats with an empty
    /// id or without a "msgs" array are skipped entirely, and entries that are not JSON objects are
    /// ignored at every level.
    /// </summary>
    public static Chats Load(string path)
    {
        Chats c = new Chats();
        string text = File.ReadAllText(path);
        if (text.Trim().Length == 0) throw new Exception();

        object root = J.DeserializeObject(text);
        Dictionary<string, object> o = root as Dictionary<string, object>;
        if (o != null && o.ContainsKey("chats"))
        {
            c.Active = Tx(o.ContainsKey("active") ? o["active"] : null);
            object arr = o["chats"];
            if (!(arr is System.Collections.IEnumerable)) throw new Exception();
            foreach (object x in (System.Collections.IEnumerable)arr)
            {
                Dictionary<string, object> cm = x as Dictionary<string, object>;
                if (cm == null) continue;
                Chat ch = new Chat {
                    Id = Tx(cm.ContainsKey("id") ? cm["id"] : null),
                    Title = Tx(cm.ContainsKey("title") ? cm["title"] : null).Trim(),
                    Sys = Tx(cm.ContainsKey("sys") ? cm["sys"] : null),
                };
                if (ch.Id == "") continue;
                object marr;
                if (!cm.TryGetValue("msgs", out marr) || !(marr is System.Collections.IEnumerable)) continue;
                foreach (object z in (System.Collections.IEnumerable)marr)
                {
                    Dictionary<string, object> mm = z as Dictionary<string, object>;
                    if (mm == null) continue;
                    // Any role other than "user", including a missing one, becomes "assistant".
                    string role = Tx(mm.ContainsKey("role") ? mm["role"] : null).ToLowerInvariant() == "user" ? "user" : "assistant";
                    object t = mm.ContainsKey("text") ? mm["text"] : null;
                    string text2 = Tx(t).Replace("\r", "");
                    object ao; List<Att> at = new List<Att>();
                    if (mm.TryGetValue("atts", out ao) && ao is System.Collections.IEnumerable)
                        foreach (object av in (System.Collections.IEnumerable)ao)
                        {
                            Dictionary<string, object> d = av as Dictionary<string, object>;
                            if (d == null) continue;
                            Att a = new Att();
                            a.Name = Tx(d.ContainsKey("name") ? d["name"] : null).Trim();
                            a.Content = Tx(d.ContainsKey("content") ? d["content"] : null);
                            a.Lang = Tx(d.ContainsKey("lang") ? d["lang"] : null);
                            object s = d.ContainsKey("size") ? d["size"] : null;
                            // The serializer hands back whole numbers as int or long; any other
                            // type, or a missing key, becomes -1.
                            a.Size = s is Int64 ? (Int64)s : s is int ? (int)s : -1;
                            // An attachment without a name is dropped after its fields have been
                            // read.
                            if (a.Name.Length == 0) continue;
                            at.Add(a);
                        }
                    // A checkpoint is one stored string (see MainForm.Generate): when it ended with an
                    // unfinished <think> tag, re-detect the type here so a resumed chat keeps bubbling
                    // instead of dumping its reasoning as a normal message.
                    int[] kp = Pending.Found(text2);
                    if (text2.StartsWith("<think>"))
                    {
                        int e = text2.IndexOf(Tags.ThinkClose), k = 0;
                        if (e < 0)
                            while (k < kp.Length && Pending.StartsWith(kp[k], kp.Length - k, text2, false)) k++;
                        else if (e + Tags.ThinkClose.Length >= text2.Length || k < kp.Length
                            && Pending.StartsWith(kp[k], kp.Length - k, text2.Substring(e + Tags.ThinkClose.Length), false))
                            k = 1;
                        // The placeholder takes the stored message's role, so Collapse later joins
                        // the two. The message therefore comes back as the placeholder, a blank
                        // line, and the stored text with its leading seven-character "<think>"
                        // removed.
                        if (k > 0)
                        {
                            ch.Msgs.Add(new Msg { Role = role, Text = "<think>z</think>" });
                            text2 = text2.Substring(7);
                        }
                    }
                    ch.Msgs.Add(new Msg { Role = role, Text = text2, Atts = at });
                }
                // Collapse what a previous version persisted before it learned these two rules:
                // adjacent bubbles of the same author, and files as text the model then "read".
                bool queued = ch.Msgs.Count > 0 && ch.Msgs[ch.Msgs.Count - 1].Role == "user"
                    && ch.Msgs[ch.Msgs.Count - 1].Text == "<queued>";
                // A trailing "<queued>" user message is lifted out first, so Collapse cannot merge
                // it into an earlier user message. It is then added back at the end as a message
                // of its own.
                if (queued) ch.Msgs.RemoveAt(ch.Msgs.Count - 1);
                ch.Msgs = Collapse(ch.Msgs);
                if (queued)
                {
                    Msg q = new Msg { Role = "user", Text = "<queued>" };
                    ch.Msgs.Add(q);
                }
                c.Items.Add(ch);
            }
        }
        else if (o != null && o.ContainsKey("v"))
        {
            // v0 format: one active conversation {"v":0,"msgs":[{"role","text"}…]}.
            Chat ch = new Chat { Title = "" };
            // This chat keeps its freshly generated Id and the empty title.
            object arr = o.ContainsKey("msgs") ? o["msgs"] : null;
            if (arr is System.Collections.IEnumerable)
                foreach (object x in (System.Collections.IEnumerable)arr)
                {
                    Dictionary<string, object> mm = x as Dictionary<string, object>;
                    if (mm == null) continue;
                    string role = Tx(mm.ContainsKey("role") ? mm["role"] : null).ToLowerInvariant() == "user" ? "user" : "assistant";
                    object t = mm.ContainsKey("text") ? mm["text"] : null;
                    string text2 = Tx(t).Replace("\r", "");
                    object ao; List<Att> at = new List<Att>();
                    if (mm.TryGetValue("atts", out ao) && ao is System.Collections.IEnumerable)
                        foreach (object av in (System.Collections.IEnumerable)ao)
                        {
                            Dictionary<string, object> d = av as Dictionary<string, object>;
                            if (d == null) continue;
                            Att a = new Att();
                            a.Name = Tx(d.ContainsKey("name") ? d["name"] : null).Trim();
                            a.Content = Tx(d.ContainsKey("content") ? d["content"] : null);
                            a.Lang = Tx(d.ContainsKey("lang") ? d["lang"] : null);
                            object s = d.ContainsKey("size") ? d["size"] : null;
                            a.Size = s is Int64 ? (Int64)s : s is int ? (int)s : -1;
                            if (a.Name.Length == 0) continue;
                            at.Add(a);
                        }
                    ch.Msgs.Add(new Msg { Role = role, Text = text2, Atts = at });
                }
            ch.Msgs = Collapse(ch.Msgs);
            c.Items.Add(ch);
        }
        else
        {
            throw new Exception();
        }

        if (c.Items.Count == 0) throw new Exception();
        // An Active value that names no loaded chat is cleared and then replaced by the first
        // chat's id.
        if (c.Find(c.Active) == null) c.Active = null;
        if (c.Active == null) c.Active = c.Items[0].Id;
        return c;
    }

    /// <summary>
    /// Writes the multi-chat shape, which Load reads through its "chats" branch. Each message
    /// passes through Ser and back through DeserializeObject so it can sit inside the root
    /// dictionary as plain data. A result that is not a dictionary becomes an empty object.
    /// </summary>
    public void Save(string path)
    {
        var root = new Dictionary<string, object>();
        root["active"] = Active;
        List<Dictionary<string, object>> chats = new List<Dictionary<string, object>>();
        foreach (Chat c in Items)
        {
            var o = new Dictionary<string, object>();
            o["id"] = c.Id; o["title"] = c.Title; if (c.Sys.Length > 0) o["sys"] = c.Sys;
            List<Dictionary<string, object>> ms = new List<Dictionary<string, object>>();
            foreach (Msg m in c.Msgs) ms.Add(J.DeserializeObject(Ser(m)) as Dictionary<string, object> ?? new Dictionary<string, object>());
            o["msgs"] = ms;
            chats.Add(o);
        }
        root["v"] = 1;
        root["chats"] = chats;
        File.WriteAllText(path, J.Serialize(root));
    }
}
