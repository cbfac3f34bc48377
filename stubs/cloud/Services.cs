// The calls ObviNex makes to each stubbed host, answered in that service's shapes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Answers the HTTP calls made to the AI, GitHub and Google Drive hosts by switching on the request
/// host in Handle, and any host not listed there goes to the Drive handler. Each handler checks the
/// request in its service's order and replies with that service's JSON error or result shapes,
/// built as nested dictionaries by D and serialized by Json. Chat replies are not generated: Reply
/// echoes the model name and the last user text as words. Those words also drive usage counts and
/// max-token cuts, and streams send one word per event with a fixed pause. GitHub and Drive serve
/// local files named by LlamaExe and DriveDir.
/// </summary>
internal static class Services
{
    public static string DriveDir, LlamaExe;
    public static long BigFile = 1 << 20;
    const int WordDelayMs = 20;
    const string JsonType = "application/json; charset=utf-8";
    static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    // The services' model catalogues.
    static readonly string[] OpenAiModels = { "gpt-4o", "gpt-4o-mini", "gpt-5", "gpt-5-mini", "o3-mini", "text-embedding-3-small" };
    static readonly string[][] ClaudeModels =
    {
        new[] { "claude-sonnet-4-5", "Claude Sonnet 4.5" },
        new[] { "claude-haiku-4-5", "Claude Haiku 4.5" },
        new[] { "claude-opus-4-1", "Claude Opus 4.1" },
    };
    static readonly string[][] GeminiModels =
    {
        new[] { "gemini-2.5-flash", "Gemini 2.5 Flash", "generateContent countTokens createCachedContent batchGenerateContent" },
        new[] { "gemini-2.5-pro", "Gemini 2.5 Pro", "generateContent countTokens createCachedContent batchGenerateContent" },
        new[] { "gemini-embedding-001", "Gemini Embedding 001", "embedContent countTextTokens countTokens" },
    };

    const string Tag = "b9999";
    const string AssetName = "llama-" + Tag + "-bin-win-cpu-x64.zip";
    const string AssetPath = "/ggml-org/llama.cpp/releases/download/" + Tag + "/" + AssetName;

    public static void Handle(Req r, Conn c)
    {
        switch (r.Host)
        {
            case "api.openai.com": OpenAi(r, c); break;
            case "api.anthropic.com": Anthropic(r, c); break;
            case "generativelanguage.googleapis.com": Gemini(r, c); break;
            case "api.github.com": GitHubApi(r, c); break;
            case "github.com": GitHubDownload(r, c); break;
            default: Drive(r, c); break;
        }
    }

    // ---------------------------------------------------------------- helpers

    static Dictionary<string, object> D(params object[] kv)
    {
        var d = new Dictionary<string, object>();
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    static void Json(Conn c, int code, object o, params string[] extra)
    {
        c.Bytes(code, JsonType, Encoding.UTF8.GetBytes(js.Serialize(o)), extra);
    }

    static Dictionary<string, object> Body(Req r)
    {
        try { return js.DeserializeObject(r.BodyText) as Dictionary<string, object>; }
        catch { return null; }
    }

    static object Get(Dictionary<string, object> d, string k)
    {
        object v;
        return d != null && d.TryGetValue(k, out v) ? v : null;
    }

    static bool IsNumber(object o) { return o is int || o is long || o is decimal || o is double; }

    /// Text of a message content: a string, or a list of parts whose "text" fields are joined.
    static string TextOf(object content)
    {
        if (content is string) return (string)content;
        var parts = content as IList;
        if (parts == null) return "";
        var sb = new StringBuilder();
        foreach (object p in parts)
        {
            string t = Get(p as Dictionary<string, object>, "text") as string;
            if (t != null) sb.Append(sb.Length > 0 ? "\n" : "").Append(t);
        }
        return sb.ToString();
    }

    /// The reply: the model's name and the user's last text, split into words (the stream's
    /// deltas); at most maxTok words when maxTok is positive.
    static List<string> Reply(string model, string userText, int maxTok, out bool cut)
    {
        string t = (userText ?? "").Trim();
        // Usage counts and max-token limits are measured in tokens by the real services, but here
        // they count space-separated words, and the bracketed model name is the first word. For
        // example, with model "gpt-4o", text "hello there world" and maxTok 3, the words are
        // "[gpt-4o]", "hello", "there" and "world". Four is more than 3, so cut is true and the
        // reply is "[gpt-4o] hello there".
        string[] w = ("[" + model + "] " + (t.Length > 0 ? t : "(no text)")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        cut = maxTok > 0 && w.Length > maxTok;
        if (cut) w = w.Take(maxTok).ToArray();
        var pieces = new List<string>();
        for (int i = 0; i < w.Length; i++) pieces.Add(i < w.Length - 1 ? w[i] + " " : w[i]);
        return pieces;
    }

    static void SseStart(Conn c)
    {
        c.Head(200, "text/event-stream; charset=utf-8", -1, "Cache-Control: no-cache");
    }

    static void Sse(Conn c, string evt, object data)
    {
        c.Chunk((evt != null ? "event: " + evt + "\n" : "") + "data: " + (data as string ?? js.Serialize(data)) + "\n\n");
    }

    static void Pause() { Thread.Sleep(WordDelayMs); }

    static string NewId(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 24); }

    static long Unix() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

    // ---------------------------------------------------------------- OpenAI

    static void OpenAiErr(Conn c, int code, string msg, string type, string param = null, string ecode = null)
    {
        Json(c, code, D("error", D("message", msg, "type", type, "param", param, "code", ecode)));
    }

    static bool Reasoning(string m) { return m.StartsWith("gpt-5") || Regex.IsMatch(m, @"^o\d"); }

    static void OpenAi(Req r, Conn c)
    {
        string auth = r.Header("Authorization") ?? "";
        string key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
        // Any non-empty bearer key passes this check. The real API also answers with this 401 for
        // keys it does not recognize.
        if (key.Length == 0)
        {
            OpenAiErr(c, 401, "Incorrect API key provided: ''. You can find your API key at https://platform.openai.com/account/api-keys.",
                "invalid_request_error", null, "invalid_api_key");
            return;
        }
        if (r.Method == "GET" && r.Path == "/v1/models")
        {
            // Every model gets the same fixed created time. The real list gives each model its own
            // creation time.
            var data = OpenAiModels.Select(m => (object)D("id", m, "object", "model", "created", 1700000000, "owned_by", "system")).ToList();
            Json(c, 200, D("object", "list", "data", data));
            return;
        }
        if (r.Method != "POST" || r.Path != "/v1/chat/completions")
        {
            OpenAiErr(c, 404, "Invalid URL (" + r.Method + " " + r.Path + ")", "invalid_request_error");
            return;
        }
        var b = Body(r);
        if (b == null) { OpenAiErr(c, 400, "We could not parse the JSON body of your request.", "invalid_request_error"); return; }
        string model = Get(b, "model") as string;
        if (string.IsNullOrEmpty(model)) { OpenAiErr(c, 400, "you must provide a model parameter", "invalid_request_error"); return; }
        if (!OpenAiModels.Contains(model))
        {
            OpenAiErr(c, 404, "The model `" + model + "` does not exist or you do not have access to it.", "invalid_request_error", null, "model_not_found");
            return;
        }
        if (model.Contains("embedding"))
        {
            OpenAiErr(c, 404, "This is not a chat model and thus not supported in the v1/chat/completions endpoint. Did you mean to use v1/completions?", "invalid_request_error", "model");
            return;
        }
        var msgs = Get(b, "messages") as IList;
        if (msgs == null || msgs.Count == 0) { OpenAiErr(c, 400, "[] is too short - 'messages'", "invalid_request_error", "messages", "empty_array"); return; }
        object temp = Get(b, "temperature");
        if (Reasoning(model))
        {
            if (b.ContainsKey("max_tokens"))
            {
                OpenAiErr(c, 400, "Unsupported parameter: 'max_tokens' is not supported with this model. Use 'max_completion_tokens' instead.",
                    "invalid_request_error", "max_tokens", "unsupported_parameter");
                return;
            }
            if (temp != null && Convert.ToDouble(temp) != 1.0)
            {
                OpenAiErr(c, 400, "Unsupported value: 'temperature' does not support " + Convert.ToDouble(temp).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " with this model. Only the default (1) value is supported.", "invalid_request_error", "temperature", "unsupported_value");
                return;
            }
        }
        if (temp != null && (!IsNumber(temp) || Convert.ToDouble(temp) < 0 || Convert.ToDouble(temp) > 2))
        {
            OpenAiErr(c, 400, "Invalid 'temperature': expected a number between 0 and 2, but got " + js.Serialize(temp) + " instead.",
                "invalid_request_error", "temperature", "invalid_value");
            return;
        }
        object mt = Get(b, "max_completion_tokens") ?? Get(b, "max_tokens");
        string user = "";
        foreach (object m in msgs)
        {
            var md = m as Dictionary<string, object>;
            if ((Get(md, "role") as string) == "user") user = TextOf(Get(md, "content"));
        }
        bool cut;
        var words = Reply(model, user, mt != null ? Convert.ToInt32(mt) : 0, out cut);
        string id = NewId("chatcmpl-"), finish = cut ? "length" : "stop";
        long created = Unix();
        if (!(Get(b, "stream") is bool && (bool)Get(b, "stream")))
        {
            Json(c, 200, D("id", id, "object", "chat.completion", "created", created, "model", model,
                "choices", new List<object> { D("index", 0, "message", D("role", "assistant", "content", string.Concat(words)), "finish_reason", finish) },
                "usage", D("prompt_tokens", user.Split(' ').Length, "completion_tokens", words.Count, "total_tokens", user.Split(' ').Length + words.Count)));
            return;
        }
        Func<object, string, object> chunk = (delta, fin) => D("id", id, "object", "chat.completion.chunk", "created", created, "model", model,
            "choices", new List<object> { D("index", 0, "delta", delta, "finish_reason", fin) });
        SseStart(c);
        Sse(c, null, chunk(D("role", "assistant", "content", ""), null));
        foreach (string w in words) { Sse(c, null, chunk(D("content", w), null)); Pause(); }
        Sse(c, null, chunk(D(), finish));
        Sse(c, null, "[DONE]");
        c.EndChunks();
    }

    // ---------------------------------------------------------------- Anthropic

    static void ClaudeErr(Conn c, int code, string type, string msg)
    {
        Json(c, code, D("type", "error", "error", D("type", type, "message", msg)));
    }

    static void Anthropic(Req r, Conn c)
    {
        // Any non-blank x-api-key is accepted here. The real API returns this authentication error
        // for unrecognized keys as well.
        if (string.IsNullOrWhiteSpace(r.Header("x-api-key"))) { ClaudeErr(c, 401, "authentication_error", "invalid x-api-key"); return; }
        if (string.IsNullOrWhiteSpace(r.Header("anthropic-version"))) { ClaudeErr(c, 400, "invalid_request_error", "anthropic-version: header is required"); return; }
        if (r.Method == "GET" && r.Path == "/v1/models")
        {
            var data = ClaudeModels.Select(m => (object)D("type", "model", "id", m[0], "display_name", m[1], "created_at", "2025-09-29T00:00:00Z")).ToList();
            Json(c, 200, D("data", data, "has_more", false, "first_id", ClaudeModels[0][0], "last_id", ClaudeModels[ClaudeModels.Length - 1][0]));
            return;
        }
        if (r.Method != "POST" || r.Path != "/v1/messages") { ClaudeErr(c, 404, "not_found_error", "Not Found"); return; }
        var b = Body(r);
        if (b == null) { ClaudeErr(c, 400, "invalid_request_error", "The request body is not valid JSON."); return; }
        foreach (string f in new[] { "model", "max_tokens", "messages" })
            if (!b.ContainsKey(f)) { ClaudeErr(c, 400, "invalid_request_error", f + ": Field required"); return; }
        string model = Get(b, "model") as string ?? "";
        if (!ClaudeModels.Any(m => m[0] == model)) { ClaudeErr(c, 404, "not_found_error", "model: " + model); return; }
        object mt = Get(b, "max_tokens"), temp = Get(b, "temperature");
        if (!IsNumber(mt) || Convert.ToInt64(mt) < 1) { ClaudeErr(c, 400, "invalid_request_error", "max_tokens: Input should be greater than or equal to 1"); return; }
        if (temp != null && (!IsNumber(temp) || Convert.ToDouble(temp) < 0 || Convert.ToDouble(temp) > 1))
        {
            ClaudeErr(c, 400, "invalid_request_error", "temperature: range: 0..1");
            return;
        }
        var msgs = Get(b, "messages") as IList;
        string user = "";
        for (int i = 0; msgs != null && i < msgs.Count; i++)
        {
            var md = msgs[i] as Dictionary<string, object>;
            string role = Get(md, "role") as string;
            if (role != "user" && role != "assistant")
            {
                ClaudeErr(c, 400, "invalid_request_error", "messages: Unexpected role \"" + role +
                    "\". The Messages API accepts a top-level `system` parameter, not \"system\" as an input message role.");
                return;
            }
            if (role == "user") user = TextOf(Get(md, "content"));
        }
        if (user.Length == 0 && (msgs == null || msgs.Count == 0)) { ClaudeErr(c, 400, "invalid_request_error", "messages: at least one message is required"); return; }
        bool cut;
        var words = Reply(model, user, Convert.ToInt32(mt), out cut);
        string id = NewId("msg_"), stop = cut ? "max_tokens" : "end_turn";
        var usage = D("input_tokens", user.Split(' ').Length, "output_tokens", words.Count);
        if (!(Get(b, "stream") is bool && (bool)Get(b, "stream")))
        {
            Json(c, 200, D("id", id, "type", "message", "role", "assistant", "model", model,
                "content", new List<object> { D("type", "text", "text", string.Concat(words)) },
                "stop_reason", stop, "stop_sequence", null, "usage", usage));
            return;
        }
        SseStart(c);
        Sse(c, "message_start", D("type", "message_start", "message", D("id", id, "type", "message", "role", "assistant", "model", model,
            "content", new List<object>(), "stop_reason", null, "stop_sequence", null, "usage", D("input_tokens", usage["input_tokens"], "output_tokens", 1))));
        Sse(c, "content_block_start", D("type", "content_block_start", "index", 0, "content_block", D("type", "text", "text", "")));
        Sse(c, "ping", D("type", "ping"));
        foreach (string w in words)
        {
            Sse(c, "content_block_delta", D("type", "content_block_delta", "index", 0, "delta", D("type", "text_delta", "text", w)));
            Pause();
        }
        Sse(c, "content_block_stop", D("type", "content_block_stop", "index", 0));
        Sse(c, "message_delta", D("type", "message_delta", "delta", D("stop_reason", stop, "stop_sequence", null), "usage", D("output_tokens", words.Count)));
        Sse(c, "message_stop", D("type", "message_stop"));
        c.EndChunks();
    }

    // ---------------------------------------------------------------- Gemini

    static void GeminiErr(Conn c, int code, string status, string msg)
    {
        Json(c, code, D("error", D("code", code, "message", msg, "status", status)));
    }

    static void Gemini(Req r, Conn c)
    {
        string key = r.Header("x-goog-api-key") ?? r.Arg("key") ?? "";
        // A key from either the header or the key query argument passes if it is non-blank. The
        // real service also rejects keys that are not valid.
        if (key.Trim().Length == 0) { GeminiErr(c, 401, "UNAUTHENTICATED", "API key not valid. Please pass a valid API key."); return; }
        var m = Regex.Match(r.Path, @"^/(v1|v1beta)/models(?:/([^/:]+):(\w+))?$");
        if (!m.Success) { GeminiErr(c, 404, "NOT_FOUND", "Requested entity was not found."); return; }
        string ver = m.Groups[1].Value;
        if (!m.Groups[2].Success)
        {
            if (r.Method != "GET") { GeminiErr(c, 405, "METHOD_NOT_ALLOWED", "Method not allowed."); return; }
            var list = GeminiModels.Select(g => (object)D("name", "models/" + g[0], "version", "001", "displayName", g[1],
                "inputTokenLimit", 1048576, "outputTokenLimit", 65536, "supportedGenerationMethods", g[2].Split(' ').ToList())).ToList();
            Json(c, 200, D("models", list));
            return;
        }
        string model = Uri.UnescapeDataString(m.Groups[2].Value), method = m.Groups[3].Value;
        var gm = GeminiModels.FirstOrDefault(g => g[0] == model);
        bool stream = method == "streamGenerateContent";
        if (r.Method != "POST" || (!stream && method != "generateContent")) { GeminiErr(c, 404, "NOT_FOUND", "Requested entity was not found."); return; }
        if (gm == null || !gm[2].Split(' ').Contains("generateContent"))
        {
            GeminiErr(c, 404, "NOT_FOUND", "models/" + model + " is not found for API version " + ver +
                ", or is not supported for generateContent. Call ListModels to see the list of available models and their supported methods.");
            return;
        }
        var b = Body(r);
        if (b == null) { GeminiErr(c, 400, "INVALID_ARGUMENT", "Invalid JSON payload received."); return; }
        var contents = Get(b, "contents") as IList;
        if (contents == null || contents.Count == 0) { GeminiErr(c, 400, "INVALID_ARGUMENT", "* GenerateContentRequest.contents: contents is not specified\n"); return; }
        var gc = Get(b, "generationConfig") as Dictionary<string, object>;
        object temp = Get(gc, "temperature"), mt = Get(gc, "maxOutputTokens");
        if (temp != null && (!IsNumber(temp) || Convert.ToDouble(temp) < 0 || Convert.ToDouble(temp) > 2))
        {
            GeminiErr(c, 400, "INVALID_ARGUMENT", "Unable to submit request because it has a temperature value of " + js.Serialize(temp) + " but the supported range is from 0 (inclusive) to 2.0001 (exclusive). Update the value and try again.");
            return;
        }
        string user = "";
        foreach (object co in contents)
        {
            var cd = co as Dictionary<string, object>;
            string role = Get(cd, "role") as string ?? "user";
            if (role != "user" && role != "model") { GeminiErr(c, 400, "INVALID_ARGUMENT", "Please use a valid role: user, model."); return; }
            if (role == "user") user = TextOf(Get(cd, "parts"));
        }
        bool cut;
        var words = Reply(model, user, mt != null ? Convert.ToInt32(mt) : 0, out cut);
        string finish = cut ? "MAX_TOKENS" : "STOP";
        Func<string, bool, object> resp = (text, last) =>
        {
            var cand = D("content", D("parts", new List<object> { D("text", text) }, "role", "model"), "index", 0);
            if (last) cand["finishReason"] = finish;
            var o = D("candidates", new List<object> { cand }, "modelVersion", model);
            if (last) o["usageMetadata"] = D("promptTokenCount", user.Split(' ').Length, "candidatesTokenCount", words.Count,
                "totalTokenCount", user.Split(' ').Length + words.Count);
            return o;
        };
        if (!stream) { Json(c, 200, resp(string.Concat(words), true)); return; }
        if (r.Arg("alt") != "sse") { Json(c, 200, new List<object> { resp(string.Concat(words), true) }); return; }
        SseStart(c);
        for (int i = 0; i < words.Count; i++) { Sse(c, null, resp(words[i], i == words.Count - 1)); Pause(); }
        c.EndChunks();
    }

    // ---------------------------------------------------------------- GitHub

    /// The release zip, built fresh from the stand-in llama-server.exe (and any DLL next to it).
    static byte[] ReleaseZip()
    {
        if (!File.Exists(LlamaExe)) throw new InvalidOperationException("stand-in llama-server.exe not found: " + LlamaExe);
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            var files = new List<string> { LlamaExe };
            files.AddRange(Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(LlamaExe)), "*.dll"));
            foreach (string f in files)
            {
                var e = zip.CreateEntry(f == LlamaExe ? "llama-server.exe" : Path.GetFileName(f));
                using (var es = e.Open()) { byte[] d = File.ReadAllBytes(f); es.Write(d, 0, d.Length); }
            }
        }
        return ms.ToArray();
    }

    static void GitHubApi(Req r, Conn c)
    {
        if (string.IsNullOrEmpty(r.Header("User-Agent")))
        {
            c.Text(403, "text/plain; charset=utf-8", "Request forbidden by administrative rules. Please make sure your request has a User-Agent header (https://docs.github.com/en/rest/overview/resources-in-the-rest-api#user-agent-required). Check https://developer.github.com for other possible causes.\n");
            return;
        }
        if (r.Method != "GET" || r.Path != "/repos/ggml-org/llama.cpp/releases")
        {
            Json(c, 404, D("message", "Not Found", "documentation_url", "https://docs.github.com/rest", "status", "404"));
            return;
        }
        // The listed size is found by building the whole zip, so it matches the bytes
        // GitHubDownload serves only while the files next to LlamaExe stay unchanged.
        long size = ReleaseZip().Length;
        // The asset's id, URLs and timestamps are fixed values, unlike the real API, which reports
        // each asset's own values.
        var asset = D("url", "https://api.github.com/repos/ggml-org/llama.cpp/releases/assets/99990001", "id", 99990001,
            "name", AssetName, "label", "", "content_type", "application/zip", "state", "uploaded", "size", size,
            "download_count", 0, "created_at", "2025-01-01T00:00:00Z", "updated_at", "2025-01-01T00:00:00Z",
            "browser_download_url", "https://github.com" + AssetPath);
        // A single fixed release is returned, with no pagination. The real endpoint lists many
        // releases one page at a time.
        var rel = D("url", "https://api.github.com/repos/ggml-org/llama.cpp/releases/9999", "id", 9999,
            "html_url", "https://github.com/ggml-org/llama.cpp/releases/tag/" + Tag, "tag_name", Tag, "target_commitish", "master",
            "name", Tag, "draft", false, "prerelease", false, "created_at", "2025-01-01T00:00:00Z", "published_at", "2025-01-01T00:00:00Z",
            "assets", new List<object> { asset }, "body", "llama.cpp " + Tag);
        Json(c, 200, new List<object> { rel });
    }

    static void GitHubDownload(Req r, Conn c)
    {
        if (r.Method != "GET" || r.Path != AssetPath) { c.Text(404, "text/plain; charset=utf-8", "Not Found"); return; }
        c.Bytes(200, "application/octet-stream", ReleaseZip(), "Content-Disposition: attachment; filename=" + AssetName);
    }

    // ---------------------------------------------------------------- Google Drive

    static void DriveHtml(Conn c, int code, string title, string body)
    {
        c.Text(code, "text/html; charset=utf-8", "<!DOCTYPE html><html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\"/>" +
            "<title>" + title + "</title></head><body>" + body + "</body></html>");
    }

    static string SizeText(long n)
    {
        return n >= 1 << 30 ? (n / 1073741824.0).ToString("0.0") + "G" : n >= 1 << 20 ? (n / 1048576.0).ToString("0.0") + "M" : (n / 1024) + "k";
    }

    static void Drive(Req r, Conn c)
    {
        bool uc = r.Host == "drive.google.com" && r.Path == "/uc";
        bool dl = r.Host == "drive.usercontent.google.com" && r.Path == "/download";
        string id = r.Arg("id") ?? "";
        string path = Regex.IsMatch(id, @"^[A-Za-z0-9_-]+$") ? Path.Combine(DriveDir, id) : null;
        if (r.Method != "GET" || !(uc || dl) || path == null || !File.Exists(path))
        {
            DriveHtml(c, 404, "Google Drive - Page Not Found",
                "<div class=\"uc-main\"><p>Google Drive - Sorry, the file you have requested does not exist.</p>" +
                "<p>Make sure that you have the correct URL and the file exists.</p></div>");
            return;
        }
        long size = new FileInfo(path).Length;
        if (size > BigFile && (uc || string.IsNullOrEmpty(r.Arg("confirm"))))
        {
            string hid = WebUtility.HtmlEncode(id);
            DriveHtml(c, 200, "Google Drive - Virus scan warning",
                "<div class=\"uc-main\"><div id=\"uc-text\"><p class=\"uc-warning-caption\">Google Drive can't scan this file for viruses.</p>" +
                "<p class=\"uc-warning-subcaption\"><span class=\"uc-name-size\"><a href=\"/open?id=" + hid + "\">" + hid + "</a> (" + SizeText(size) + ")</span>" +
                " is too large for Google to scan for viruses. Would you still like to download this file?</p>" +
                "<form id=\"download-form\" action=\"https://drive.usercontent.google.com/download\" method=\"get\">" +
                "<input type=\"submit\" id=\"uc-download-link\" class=\"goog-inline-block jfk-button jfk-button-action\" value=\"Download anyway\"/>" +
                "<input type=\"hidden\" name=\"id\" value=\"" + hid + "\">" +
                "<input type=\"hidden\" name=\"export\" value=\"download\">" +
                "<input type=\"hidden\" name=\"confirm\" value=\"t\">" +
                "<input type=\"hidden\" name=\"uuid\" value=\"" + Guid.NewGuid() + "\">" +
                "</form></div></div>");
            return;
        }
        long from = 0, to = size - 1;
        int code = 200;
        var extra = new List<string> { "Content-Disposition: attachment; filename=\"" + id + "\"", "Accept-Ranges: bytes" };
        var rm = Regex.Match(r.Header("Range") ?? "", @"^bytes=(\d+)-(\d*)$");
        if (rm.Success)
        {
            from = long.Parse(rm.Groups[1].Value);
            if (rm.Groups[2].Value.Length > 0) to = Math.Min(to, long.Parse(rm.Groups[2].Value));
            if (from >= size || from > to)
            {
                c.Bytes(416, "text/plain", new byte[0], "Content-Range: bytes */" + size);
                return;
            }
            code = 206;
            extra.Add("Content-Range: bytes " + from + "-" + to + "/" + size);
        }
        c.Head(code, "application/octet-stream", to - from + 1, extra.ToArray());
        using (var f = File.OpenRead(path))
        {
            f.Position = from;
            byte[] buf = new byte[65536];
            long left = to - from + 1;
            while (left > 0)
            {
                int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (n <= 0) throw new IOException("file shrank");
                c.Write(buf, 0, n);
                left -= n;
            }
        }
    }
}
