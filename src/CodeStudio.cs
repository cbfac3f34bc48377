/*
 * Provides a code editor window that loads text, tracks unsaved edits and saves while keeping the
 * file's original line-ending style and UTF-8 byte-order mark. It also provides helpers that
 * encrypt API keys with DPAPI and an API profile record that converts to and from dictionaries.
 * SetText converts all text to CRLF for the TextBox, and WriteTo converts it back to LF when the
 * source used LF. The dirty flag gates ConfirmDiscard, which runs before opening another file and
 * when the form closes. DoAsk stores the user's instruction and sets closingOk before setting
 * DialogResult, so closing skips the unsaved-changes prompt. ApiProfile passes its key through
 * Secret.Protect in ToDict and through Secret.Unprotect in FromDict.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

// Built-in code editor.
internal class CodeForm : Form
{
    TextBox box;
    Label status;

    public string FilePath = "";      // where the file lives on disk ("" = new / unsaved)
    public string Instruction = "";   // what the user asked the AI ("AI-аар засуулах" result)
    public bool AskAi;                // true if they clicked "AI-аар засуулах"

    /// <summary>
    /// Set by user edits and cleared by SetText and by a successful WriteTo; it drives the discard
    /// prompt and the " •" title marker.
    /// </summary>
    bool dirty;
    /// <summary>
    /// True only while SetText assigns box.Text, so the TextChanged handler does not mark
    /// programmatic loads as edits.
    /// </summary>
    bool loadingText;
    bool crlf = true;                 // original line-ending style, preserved on save
    /// <summary>
    /// Whether the file on disk begins with a byte-order mark; WriteTo passes it to UTF8Encoding,
    /// so a BOM is written only if the file had one.
    /// </summary>
    bool bom;
    /// <summary>
    /// Set by DoAsk so that FormClosing does not ask about unsaved changes.
    /// </summary>
    bool closingOk;
    string baseName = "";

    /// <summary>
    /// Always returns LF line endings, whatever crlf says.
    /// </summary>
    public string Content { get { return box.Text.Replace("\r\n", "\n"); } }
    public string DisplayName
    {
        get
        {
            // Falls back to the file-name part of baseName, then to "code.txt"; SaveAs uses this
            // as the suggested name.
            if (FilePath.Length > 0) return Path.GetFileName(FilePath);
            return baseName.Length > 0 ? Path.GetFileName(baseName) : "code.txt";
        }
    }

    Button Btn(string text, bool primary, Action act)
    {
        Button b = Gfx.FlatButton(text, primary);
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Padding = new Padding(Gfx.D(10), Gfx.D(2), Gfx.D(10), Gfx.D(2));
        b.Margin = new Padding(0, 0, Gfx.D(8), 0);
        b.MinimumSize = new Size(0, Gfx.D(36));
        b.Click += (s, e) => act();
        return b;
    }

    public CodeForm(string path, string text, string name)
    {
        FilePath = path ?? "";
        baseName = name ?? "";

        AutoScaleMode = AutoScaleMode.None;
        Font = Th.Ui;
        BackColor = Th.BG;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Gfx.D(940), Gfx.D(660));
        MinimumSize = new Size(Gfx.D(580), Gfx.D(380));
        ShowInTaskbar = false;
        try { Icon = Logo.MakeIcon(); } catch { }
        Skin.Apply(this);

        box = new TextBox();
        box.Multiline = true;
        box.AcceptsTab = true;
        box.AcceptsReturn = true;
        box.WordWrap = false;
        box.ScrollBars = ScrollBars.Both;
        box.BorderStyle = BorderStyle.None;
        box.Font = new Font("Consolas", 11f);
        box.ForeColor = Th.FG;
        box.BackColor = Th.CODEBG;
        box.MaxLength = int.MaxValue;
        box.Dock = DockStyle.Fill;

        Panel wrap = new Panel();
        wrap.Dock = DockStyle.Fill;
        wrap.BackColor = Th.CODEBG;
        wrap.Padding = new Padding(Gfx.D(16), Gfx.D(10), Gfx.D(8), Gfx.D(10));
        wrap.Controls.Add(box);

        status = new Label();
        status.Dock = DockStyle.Bottom;
        status.Height = Gfx.D(28);
        status.Font = Th.Tiny;
        status.ForeColor = Th.MUTED;
        status.BackColor = Th.BG;
        status.TextAlign = ContentAlignment.MiddleLeft;

        FlowLayoutPanel bar = new FlowLayoutPanel();
        bar.Dock = DockStyle.Top;
        bar.Height = Gfx.D(58);
        bar.Padding = new Padding(Gfx.D(14), Gfx.D(10), Gfx.D(14), Gfx.D(6));
        bar.BackColor = Th.BG;
        bar.WrapContents = false;
        bar.Controls.Add(Btn("Нээх", false, delegate { OpenFile(); }));
        bar.Controls.Add(Btn("Хадгалах", false, delegate { Save(); }));
        bar.Controls.Add(Btn("Өөр нэрээр", false, delegate { SaveAs(); }));
        bar.Controls.Add(Btn("Хуулах", false, delegate { CopyAll(); }));
        bar.Controls.Add(Btn("AI-аар засуулах", true, delegate { DoAsk(); }));

        Controls.Add(wrap);
        Controls.Add(bar);
        Controls.Add(status);

        // Edits made by the user mark the text dirty; caret moves from keys or the mouse only
        // refresh the line and column display.
        box.TextChanged += delegate { if (!loadingText) dirty = true; UpdateStatus(); };
        box.KeyUp += delegate { UpdateStatus(); };
        box.MouseUp += delegate { UpdateStatus(); };

        box.KeyDown += delegate(object s, KeyEventArgs e)
        {
            // Plain Tab inserts four spaces at the caret; Ctrl+Tab and Shift+Tab are left to
            // default handling.
            if (e.KeyCode == Keys.Tab && !e.Control && !e.Shift)
            {
                e.SuppressKeyPress = true;
                box.SelectedText = "    ";
            }
            else if (e.Control && e.KeyCode == Keys.A)
            {
                e.SuppressKeyPress = true;
                box.SelectAll();
            }
        };

        // The BOM is read from the raw bytes before SetText; any read failure leaves bom false, so
        // the file is saved without a BOM.
        try
        {
            if (FilePath.Length > 0 && File.Exists(FilePath))
                bom = Files.HasBom(File.ReadAllBytes(FilePath));
        }
        catch { }

        SetText(text);
        // Text supplied without a path has no copy on disk, so it counts as unsaved and closing
        // will prompt.
        if (FilePath.Length == 0 && (text ?? "").Length > 0) { dirty = true; UpdateStatus(); }

        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (!closingOk && !ConfirmDiscard()) e.Cancel = true;
        };
        Shown += delegate { box.Focus(); };
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handling Ctrl+S and Ctrl+O here catches them before the TextBox sees the key.
        if (keyData == (Keys.S | Keys.Control)) { Save(); return true; }
        if (keyData == (Keys.O | Keys.Control)) { OpenFile(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void SetText(string t)
    {
        t = t ?? "";
        // "a\nb" gives false and is saved with LF; "a\r\nb" gives true. Text with no newline gives
        // true. Mixed "a\r\nb\nc" gives true, so it is saved as all CRLF.
        crlf = t.Contains("\r\n") || t.IndexOf('\n') < 0;
        loadingText = true;
        // CRLF is first reduced to LF so that the second replace cannot turn "\r\n" into "\r\r\n".
        box.Text = t.Replace("\r\n", "\n").Replace("\n", "\r\n");
        box.SelectionStart = 0;
        box.SelectionLength = 0;
        loadingText = false;
        dirty = false;
        UpdateStatus();
    }

    void UpdateStatus()
    {
        if (status == null) return;
        int idx = box.SelectionStart;
        int line = box.GetLineFromCharIndex(idx);
        int first = box.GetFirstCharIndexFromLine(line);
        // If the line lookup returns -1, the column falls back to 0, which is shown as column 1.
        int col = first >= 0 ? (idx - first) : 0;
        status.Text = "   Мөр " + (line + 1) + ", багана " + (col + 1) + "   ·   " + box.Text.Length + " тэмдэгт   ·   "
            + (FilePath.Length > 0 ? FilePath : "Хадгалаагүй")
            + (dirty ? "   ·   ● өөрчлөгдсөн" : "");
        Text = "Код засварлагч — " + DisplayName + (dirty ? " •" : "");
    }

    bool ConfirmDiscard()
    {
        if (!dirty) return true;
        var r = MessageBox.Show(this, "Хадгалаагүй өөрчлөлт байна. Хадгалах уу?", "ObviNex",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (r == DialogResult.Cancel) return false;
        // The result of Save is returned, so a failed or cancelled save leaves the current text
        // open and stops the close.
        if (r == DialogResult.Yes) return Save();
        return true;
    }

    void OpenFile()
    {
        if (!ConfirmDiscard()) return;
        using (OpenFileDialog dlg = new OpenFileDialog())
        {
            dlg.Title = "Файл нээх";
            dlg.Filter = "Бүх файл (*.*)|*.*";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            string err;
            Att a = Files.Read(dlg.FileName, out err);
            if (a == null) { MessageBox.Show(this, err, "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            FilePath = a.FilePath;
            baseName = a.Name;
            // The BOM flag is re-read for the newly opened file; a failure resets it to false.
            try { bom = Files.HasBom(File.ReadAllBytes(a.FilePath)); } catch { bom = false; }
            SetText(a.Content);
        }
    }

    bool Save()
    {
        if (FilePath.Length == 0) return SaveAs();
        return WriteTo(FilePath);
    }

    bool SaveAs()
    {
        using (SaveFileDialog dlg = new SaveFileDialog())
        {
            dlg.Title = "Файл хадгалах";
            dlg.FileName = DisplayName;
            string ext = Path.GetExtension(dlg.FileName);
            // For "main.py" the filter becomes "Файл (*.py)|*.py|Бүх файл (*.*)|*.*"; with no
            // extension, only the all-files entry is offered.
            dlg.Filter = ext.Length > 0 ? "Файл (*" + ext + ")|*" + ext + "|Бүх файл (*.*)|*.*" : "Бүх файл (*.*)|*.*";
            if (dlg.ShowDialog(this) != DialogResult.OK) return false;
            if (!WriteTo(dlg.FileName)) return false;
            // FilePath changes only after the write succeeds. WriteTo already refreshed the status
            // with the old path, so it is refreshed again here.
            FilePath = dlg.FileName;
            UpdateStatus();
            return true;
        }
    }

    bool WriteTo(string p)
    {
        try
        {
            // The TextBox always holds CRLF, so LF is restored only when the loaded text used LF.
            string t = crlf ? box.Text : box.Text.Replace("\r\n", "\n");
            File.WriteAllText(p, t, new UTF8Encoding(bom));
            dirty = false;
            UpdateStatus();
            return true;
        }
        catch (Exception ex)
        {
            // On any write error the user sees the message, dirty stays set and false is returned,
            // which keeps a pending close or open from going ahead.
            MessageBox.Show(this, "Хадгалж чадсангүй:\n" + ex.Message, "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    void CopyAll()
    {
        // The selection is copied if there is one, otherwise the whole text, with CRLF line
        // endings. Clipboard errors are ignored.
        string t = box.SelectionLength > 0 ? box.SelectedText : box.Text;
        if (t.Length == 0) return;
        try { Clipboard.SetText(t); } catch { }
    }

    void DoAsk()
    {
        // Text that is only whitespace is rejected before asking for an instruction.
        if (box.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Эхлээд код бичих эсвэл файл нээнэ үү.", "ObviNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string r = Dlg.Ask(this, "AI-аар засуулах",
            "Eltenix-д энэ кодыг юу хийхийг хэлнэ үү (жишээ: алдааг олж засаад, функц бүр дээр тайлбар нэм).", "");
        // A null or empty answer leaves the form open and the fields unchanged.
        if (string.IsNullOrEmpty(r)) return;
        Instruction = r;
        AskAi = true;
        closingOk = true;
        // Setting DialogResult closes the form when it was shown with ShowDialog; the caller then
        // reads Instruction, AskAi and Content.
        DialogResult = DialogResult.OK;
    }
}

// The API key is encrypted with DPAPI for the current Windows user and stored with a "dpapi:" prefix.
// If encryption fails, the key is kept as plain text.
internal static class Secret
{
    public static string Protect(string s)
    {
        // An empty or null key is stored as "".
        if (string.IsNullOrEmpty(s)) return "";
        try
        {
            byte[] b = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(b);
        }
        catch { return s; }
    }
    public static string Unprotect(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Values without the prefix are treated as plain-text keys.
        if (!s.StartsWith("dpapi:", StringComparison.Ordinal)) return s;
        try
        {
            // Substring(6) removes the six-character "dpapi:" prefix. Bad Base64, or data
            // encrypted by another Windows user, ends in the catch and yields "".
            byte[] b = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(s.Substring(6)), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(b);
        }
        catch { return ""; }
    }
}

internal class ApiProfile
{
    /// <summary>
    /// A new profile gets 32 hex digits with no dashes; FromDict keeps this value only if the
    /// dictionary has no id.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    public string Name = "";
    public string Kind = "openai";
    public string Url = "";
    public string Key = "";
    public string Model = "";
    public string Headers = "";

    /// <summary>
    /// Copies all seven string fields into a new profile.
    /// </summary>
    public ApiProfile Clone() { return (ApiProfile)MemberwiseClone(); }

    /// <summary>
    /// Returns "" for a missing key or a null value and otherwise uses ToString.
    /// </summary>
    static string S(Dictionary<string, object> d, string k)
    {
        object v;
        return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
    }
    public Dictionary<string, object> ToDict()
    {
        var d = new Dictionary<string, object>();
        d["id"] = Id; d["name"] = Name; d["kind"] = Kind; d["url"] = Url;
        // Only the key is encrypted; the other fields, including Headers, are stored as they are.
        d["key"] = Secret.Protect(Key); d["model"] = Model;
        d["headers"] = Headers;
        return d;
    }
    public static ApiProfile FromDict(Dictionary<string, object> d)
    {
        ApiProfile p = new ApiProfile();
        string id = S(d, "id"); if (id.Length > 0) p.Id = id;
        p.Name = S(d, "name");
        // A missing or empty kind falls back to "openai", the same default as a new profile.
        string k = S(d, "kind"); p.Kind = k.Length > 0 ? k : "openai";
        p.Url = S(d, "url");
        p.Key = Secret.Unprotect(S(d, "key"));
        p.Model = S(d, "model");
        p.Headers = S(d, "headers");
        return p;
    }
}
