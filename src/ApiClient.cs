/*
 * Sends chat requests to hosts speaking one of three wire formats chosen by the profile's Kind
 * (openai, anthropic, gemini) and streams the reply back through callbacks. Run gets the URL from
 * Endpoint, serializes the payload with BuildBody and adds headers in MakeRequest. It then reads
 * server-sent event lines and turns each data line into text and reasoning with Chunk; if no event
 * produced anything, the other collected lines are parsed as one whole JSON reply by Full. On an
 * HTTP error whose body mentions max_completion_tokens or temperature, Run changes the body and
 * tries again, up to three attempts. ListModels derives a models URL from the same profile,
 * fetches it and filters the ids, and Dig is the shared lookup over the dictionaries and lists
 * that JavaScriptSerializer produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

/// <summary>
/// Хост AI-тай ярих туслах. Kind нь: openai | anthropic | gemini.
/// </summary>
internal static class ApiClient
{
    /// <summary>
    /// Walks a path of string keys and int indexes through nested Dictionary&lt;string, object&gt;
    /// and IList values. A missing key, a wrong container type or an index past the end yields null
    /// instead of throwing, so callers can chain lookups such as choices, 0, delta, content on
    /// replies of any shape.
    /// </summary>
    private static object Dig(object o, params object[] path)
    {
        foreach (var k in path)
        {
            if (o == null) return null;
            var key = k as string;
            if (key != null)
            {
                var d = o as Dictionary<string, object>;
                if (d == null || !d.ContainsKey(key)) return null;
                o = d[key];
            }
            else
            {
                var l = o as IList;
                int idx = (int)k;
                if (l == null || idx >= l.Count) return null;
                o = l[idx];
            }
        }
        return o;
    }

    /// <summary>
    /// Turns an error value into text: a bare string is used as is, an object with a non-empty
    /// message field gives that message, and anything else falls back to ToString.
    /// </summary>
    private static string ErrObj(object err)
    {
        var s = err as string;
        if (s != null) return s;
        var m = Dig(err, "message") as string;
        if (!string.IsNullOrEmpty(m)) return m;
        return err.ToString();
    }

    /// <summary>
    /// The query string is held aside so the suffix checks only look at the path, and it is
    /// appended again at the end.
    /// </summary>
    private static string Endpoint(ApiProfile p, string model)
    {
        string url = (p.Url ?? "").Trim();
        string query = "";
        int qi = url.IndexOf('?');
        if (qi >= 0) { query = url.Substring(qi); url = url.Substring(0, qi); }
        url = url.TrimEnd('/');

        if (p.Kind == "anthropic")
        {
            if (url.EndsWith("/messages", StringComparison.OrdinalIgnoreCase)) return url + query;
            if (url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return url + "/messages" + query;
            return url + "/v1/messages" + query;
        }
        if (p.Kind == "gemini")
        {
            string m = model;
            // A model given as models/x is cut to x so the segment is not doubled after the
            // /models/ added below.
            if (m.StartsWith("models/", StringComparison.OrdinalIgnoreCase)) m = m.Substring(7);
            if (url.IndexOf("/v1", StringComparison.OrdinalIgnoreCase) < 0) url += "/v1beta";
            url = url + "/models/" + m + ":streamGenerateContent";
            query = query.Length == 0 ? "?alt=sse" : query + "&alt=sse";
            return url + query;
        }
        // Any other Kind is treated as openai-style and gets /chat/completions unless the path
        // already ends with it.
        if (url.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return url + query;
        return url + "/chat/completions" + query;
    }

    /// <summary>
    /// Serializes the request JSON for the profile's Kind from payload, a list of role/content
    /// dictionaries. tokNew renames the openai token field to max_completion_tokens and withTemp
    /// false leaves temperature out; Run's retry loop sets both.
    /// </summary>
    private static string BuildBody(JavaScriptSerializer js, ApiProfile p,
        List<object> payload, double temp, int maxTok, bool tokNew, bool withTemp)
    {
        var body = new Dictionary<string, object>();
        string model = (p.Model ?? "").Trim();

        if (p.Kind == "openai")
        {
            // The model field is left out when empty, but only for openai; the other formats
            // always send it.
            if (model.Length > 0) body["model"] = model;
            body["messages"] = payload;
            body["stream"] = true;
            body[tokNew ? "max_completion_tokens" : "max_tokens"] = maxTok;
            if (withTemp) body["temperature"] = temp;
            return js.Serialize(body);
        }

        // anthropic / gemini — системийг тусад нь
        string system = "";
        var msgs = new List<object>();
        // Each payload item must be a Dictionary with string role and content, or the casts throw.
        // Anthropic and gemini carry the system prompt outside the message list, so every system
        // entry is pulled out and joined with two newlines, e.g. system entries A and B give A, a
        // blank line, then B.
        foreach (Dictionary<string, object> m in payload)
        {
            string role = (string)m["role"];
            string text = (string)m["content"];
            if (role == "system") { system = system.Length == 0 ? text : system + "\n\n" + text; continue; }
            if (p.Kind == "anthropic")
                msgs.Add(Util.MakeMsg(role, text));
            else
            {
                var part = new Dictionary<string, object>();
                part["text"] = text;
                var cm = new Dictionary<string, object>();
                // Gemini roles here are only user and model: assistant maps to model and every
                // other non-system role to user.
                cm["role"] = role == "assistant" ? "model" : "user";
                cm["parts"] = new List<object> { part };
                msgs.Add(cm);
            }
        }

        if (p.Kind == "anthropic")
        {
            body["model"] = model;
            body["max_tokens"] = maxTok;
            body["stream"] = true;
            if (system.Length > 0) body["system"] = system;
            body["messages"] = msgs;
            // Temperature is capped at 1.0 for anthropic, so a temp of 1.5 is sent as 1.0; openai
            // and gemini get it unchanged.
            if (withTemp) body["temperature"] = Math.Min(1.0, temp);
            return js.Serialize(body);
        }
        // Gemini puts messages under contents, the system prompt under systemInstruction.parts and
        // limits under generationConfig.
        body["contents"] = msgs;
        {
            if (system.Length > 0)
            {
                var sp = new Dictionary<string, object>();
                sp["text"] = system;
                var si = new Dictionary<string, object>();
                si["parts"] = new List<object> { sp };
                body["systemInstruction"] = si;
            }
            var gc = new Dictionary<string, object>();
            gc["maxOutputTokens"] = maxTok;
            if (withTemp) gc["temperature"] = temp;
            body["generationConfig"] = gc;
            return js.Serialize(body);
        }
    }

    /// <summary>
    /// Creates a POST with JSON content type, an Accept that allows both an event stream and plain
    /// JSON, and 600000 ms (ten minute) timeouts, then adds the key in the header each Kind
    /// expects.
    /// </summary>
    private static HttpWebRequest MakeRequest(ApiProfile p, string url)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.ContentType = "application/json";
        req.Accept = "text/event-stream, application/json";
        req.UserAgent = "ObviNex";
        req.Timeout = 600000;
        req.ReadWriteTimeout = 600000;

        // An empty key adds no auth header at all, leaving any authorization to the custom headers
        // below.
        string key = (p.Key ?? "").Trim();
        if (p.Kind == "anthropic")
        {
            if (key.Length > 0) req.Headers["x-api-key"] = key;
            req.Headers["anthropic-version"] = "2023-06-01";
        }
        else if (p.Kind == "gemini")
        {
            if (key.Length > 0) req.Headers["x-goog-api-key"] = key;
        }
        else
        {
            if (key.Length > 0) req.Headers["Authorization"] = "Bearer " + key;
        }

        // Custom headers come one per line as Name: Value; lines with no colon, or starting with
        // one, are skipped. User-Agent and Accept go through their properties because
        // HttpWebRequest rejects them in Headers; any other header it refuses is dropped by the
        // empty catch, and a later line for the same name replaces an earlier one.
        string hdr = p.Headers ?? "";
        foreach (string line in hdr.Replace("\r", "").Split('\n'))
        {
            int ci = line.IndexOf(':');
            if (ci <= 0) continue;
            string hk = line.Substring(0, ci).Trim();
            string hv = line.Substring(ci + 1).Trim();
            if (hk.Length == 0) continue;
            try
            {
                if (hk.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)) req.UserAgent = hv;
                else if (hk.Equals("Accept", StringComparison.OrdinalIgnoreCase)) req.Accept = hv;
                else req.Headers[hk] = hv;
            }
            catch { }
        }
        return req;
    }

    // ---- streaming дээр нэг SSE event -ээс текст гаргах ----
    private static string Chunk(JavaScriptSerializer js, string kind, string json, out string reasoning)
    {
        // Parses one SSE data payload and returns its text, with any reasoning in the out
        // parameter. JSON that fails to parse gives null, and an error field in the event is
        // thrown as an exception carrying the server's message.
        reasoning = null;
        object o;
        try { o = js.DeserializeObject(json); } catch { return null; }
        if (Dig(o, "error") != null) throw new Exception(ErrObj(Dig(o, "error")));

        if (kind == "anthropic")
        {
            // Anthropic sends text only in content_block_delta events; a thinking_delta fills
            // reasoning and returns null, and every other event type returns null.
            if ((Dig(o, "type") as string) == "content_block_delta")
            {
                string dt = Dig(o, "delta", "type") as string;
                if (dt == "thinking_delta") reasoning = Dig(o, "delta", "thinking") as string;
                else return Dig(o, "delta", "text") as string;
            }
            return null;
        }
        if (kind == "gemini")
        {
            // Gemini events carry whole parts; parts flagged thought true count as reasoning and
            // all others as text, so an event with only thought parts returns an empty string
            // rather than null.
            var parts = Dig(o, "candidates", 0, "content", "parts") as IList;
            if (parts == null) return null;
            var text = new StringBuilder();
            var th = new StringBuilder();
            foreach (object part in parts)
            {
                string t = Dig(part, "text") as string;
                if (string.IsNullOrEmpty(t)) continue;
                object thought = Dig(part, "thought");
                if (thought is bool && (bool)thought) th.Append(t); else text.Append(t);
            }
            if (th.Length > 0) reasoning = th.ToString();
            return text.ToString();
        }
        // openai-хэлбэр
        string rc = Dig(o, "choices", 0, "delta", "reasoning_content") as string;
        // OpenAI-style servers name the reasoning delta either reasoning_content or reasoning; the
        // first non-empty one is used.
        if (string.IsNullOrEmpty(rc)) rc = Dig(o, "choices", 0, "delta", "reasoning") as string;
        reasoning = rc;
        return Dig(o, "choices", 0, "delta", "content") as string;
    }

    // ---- stream үгүй бүтэн JSON хариулт бол (хуучин сервер) ----
    private static string Full(JavaScriptSerializer js, string kind, string text, out string reasoning)
    {
        // Parses a complete non-streamed reply gathered by Run; a top-level array is reduced to
        // its first element, and an error field is thrown as in Chunk.
        reasoning = null;
        object o;
        try { o = js.DeserializeObject(text.Trim()); } catch { return null; }
        if (o is IList) o = Dig(o, 0);
        if (Dig(o, "error") != null) throw new Exception(ErrObj(Dig(o, "error")));

        var sb = new StringBuilder();
        var rb = new StringBuilder();
        if (kind == "anthropic")
        {
            var content = Dig(o, "content") as IList;
            if (content == null) return null;
            foreach (object c in content)
            {
                // Anthropic thinking blocks go to reasoning, and every other block's text goes to
                // the answer.
                if ((Dig(c, "type") as string) == "thinking") rb.Append(Dig(c, "thinking") as string);
                else sb.Append(Dig(c, "text") as string);
            }
        }
        else if (kind == "gemini")
        {
            var parts = Dig(o, "candidates", 0, "content", "parts") as IList;
            if (parts == null) return null;
            foreach (object part in parts)
            {
                string t = Dig(part, "text") as string;
                if (string.IsNullOrEmpty(t)) continue;
                object thought = Dig(part, "thought");
                if (thought is bool && (bool)thought) rb.Append(t); else sb.Append(t);
            }
        }
        else
        {
            // OpenAI-style replies return straight from choices[0].message and skip the builders
            // below.
            reasoning = Dig(o, "choices", 0, "message", "reasoning_content") as string;
            return Dig(o, "choices", 0, "message", "content") as string;
        }
        if (rb.Length > 0) reasoning = rb.ToString();
        return sb.ToString();
    }

    /// <summary>
    /// Reads the error response body as UTF-8, giving an empty string when there is no response or
    /// reading fails, so callers can always search it.
    /// </summary>
    private static string ReadBody(WebException w)
    {
        try
        {
            if (w.Response == null) return "";
            using (var s = w.Response.GetResponseStream())
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Builds the text for a failed request: status code and description when an HTTP response
    /// exists, else the exception message. After a colon comes the error text from the JSON body, a
    /// top-level message field, or the start of the raw body.
    /// </summary>
    private static string Describe(JavaScriptSerializer js, WebException w, string body)
    {
        string statusMsg = w.Message;
        // Сервер 200-с өөр статустай хариулсан бол .Status нь "ProtocolError"
        // болдог тул бодит HTTP кодыг Response-оос унших шаардлагатай.
        var hr = w.Response as HttpWebResponse;
        if (hr != null) statusMsg = ((int)hr.StatusCode) + " " + hr.StatusDescription;
        string detail = "";
        try
        {
            object o = js.DeserializeObject(body);
            if (o is IList) o = Dig(o, 0);
            object err = Dig(o, "error");
            if (err != null) detail = ErrObj(err);
            else if (Dig(o, "message") is string) detail = (string)Dig(o, "message");
        }
        catch { }
        // When the body is not JSON or has neither field, up to 400 characters of it are shown
        // with newlines flattened.
        if (detail.Length == 0) detail = Util.Short(body ?? "", 400);
        return detail.Length > 0 ? statusMsg + ": " + detail : statusMsg;
    }

    // ---- API-аас моделийн жагсаалт авах (GET /models) ----
    public static List<string> ListModels(ApiProfile p)
    {
        // Derives the models URL from the chat URL, fetches it with GET and returns sorted
        // distinct ids; an empty URL or an HTTP failure throws, and a reply that is not JSON
        // throws from the parse below.
        var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        string url = (p.Url ?? "").Trim();
        if (url.Length == 0) throw new Exception("API хаяг (URL) хоосон байна.");

        string query = "";
        int qi = url.IndexOf('?');
        if (qi >= 0) { query = url.Substring(qi); url = url.Substring(0, qi); }
        url = url.TrimEnd('/');

        string final;
        if (p.Kind == "anthropic")
        {
            if (url.EndsWith("/messages", StringComparison.OrdinalIgnoreCase)) url = url.Substring(0, url.Length - "/messages".Length);
            if (!url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) url = url + "/v1";
            final = url + "/models?limit=100";
        }
        else if (p.Kind == "gemini")
        {
            // Gemini cuts the URL at its first /models, so a URL that already points into a model
            // path falls back to the base.
            int mi = url.IndexOf("/models", StringComparison.OrdinalIgnoreCase);
            if (mi >= 0) url = url.Substring(0, mi);
            if (url.IndexOf("/v1", StringComparison.OrdinalIgnoreCase) < 0) url = url + "/v1beta";
            final = url + "/models?pageSize=200";
        }
        else // openai
        {
            if (url.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) url = url.Substring(0, url.Length - "/chat/completions".Length);
            final = url + "/models" + query;
        }

        // TLS 1.1 and 1.2 are set process-wide on the static ServicePointManager, ignoring
        // failure; Expect100Continue off sends requests without waiting for a 100 Continue reply.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
        catch { }
        ServicePointManager.Expect100Continue = false;
        string json;
        var req = MakeRequest(p, final);
        // MakeRequest is reused for auth and custom headers, then turned into a body-less GET with
        // a 30 second timeout and a JSON-only Accept.
        req.Method = "GET";
        req.ContentType = null;
        req.Accept = "application/json";
        req.Timeout = 30000;
        try
        {
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                json = r.ReadToEnd();
        }
        catch (WebException w)
        {
            throw new Exception(Describe(js, w, ReadBody(w)));
        }

        // The list is looked up under data, then under models, then as a bare array; any other
        // shape returns an empty list.
        object root = js.DeserializeObject(json);
        IList list = Dig(root, "data") as IList;
        if (list == null) list = Dig(root, "models") as IList;   // Gemini
        if (list == null) list = root as IList;

        var ids = new List<string>();
        if (list == null) return ids;
        foreach (object m in list)
        {
            // An entry may be a plain string or an object with id or name; entries with none of
            // these are skipped.
            string id = m as string;
            if (id == null) id = Dig(m, "id") as string;
            if (id == null) id = Dig(m, "name") as string;
            if (string.IsNullOrEmpty(id)) continue;

            // Gemini-д зөвхөн текст үүсгэдэг загварыг үлдээнэ (embedding, tts, image гэх мэтийг хасна)
            IList methods = Dig(m, "supportedGenerationMethods") as IList;
            // Entries that list supportedGenerationMethods without generateContent are dropped;
            // entries with no such list are kept.
            if (methods != null)
            {
                bool gen = false;
                foreach (object mm in methods) if ((mm as string) == "generateContent") gen = true;
                if (!gen) continue;
            }
            // The models/ prefix is stripped before the duplicate check, so models/x and x count
            // as one id.
            if (id.StartsWith("models/", StringComparison.OrdinalIgnoreCase)) id = id.Substring(7);
            if (!ids.Contains(id)) ids.Add(id);
        }

        // OpenAI олон зуун модел буцаадаг — зөвхөн чат загваруудыг нь үлдээж,
        // дуу, зураг, embedding зэрэг загваруудыг хасна.
        if (p.Kind == "openai")
        {
            // Keeps ids starting gpt- or chatgpt-, or o followed by a digit, unless they contain a
            // media or embedding word, e.g. gpt-4o and o1-mini stay while gpt-4o-audio-preview and
            // text-embedding-3-small go.
            var chat = new List<string>();
            foreach (string id in ids)
            {
                string low = id.ToLowerInvariant();
                bool looksChat = low.StartsWith("gpt-", StringComparison.Ordinal)
                    || low.StartsWith("chatgpt-", StringComparison.Ordinal)
                    || Regex.IsMatch(low, @"^o\d");
                bool excluded = low.Contains("realtime") || low.Contains("audio")
                    || low.Contains("transcribe") || low.Contains("tts") || low.Contains("image")
                    || low.Contains("embedding") || low.Contains("moderation");
                if (looksChat && !excluded) chat.Add(id);
            }
            // If the filter would leave nothing, the unfiltered list is returned instead.
            if (chat.Count > 0) ids = chat;
        }

        // Gemini-ийн ижил зүйл: зөвхөн текст/чат загваруудыг үлдээнэ.
        if (p.Kind == "gemini")
        {
            // Only ids starting with gemini and free of the listed words remain, e.g.
            // gemini-x-flash stays and gemini-x-flash-tts goes; an empty result again keeps the
            // full list.
            var chat = new List<string>();
            foreach (string id in ids)
            {
                string low = id.ToLowerInvariant();
                bool looksChat = low.StartsWith("gemini", StringComparison.Ordinal);
                bool excluded = low.Contains("tts") || low.Contains("image") || low.Contains("live")
                    || low.Contains("audio") || low.Contains("embedding") || low.Contains("veo")
                    || low.Contains("imagen");
                if (looksChat && !excluded) chat.Add(id);
            }
            if (chat.Count > 0) ids = chat;
        }

        // Sorted ordinally ignoring case, so the order does not depend on culture.
        ids.Sort(StringComparer.OrdinalIgnoreCase);
        return ids;
    }

    /// <summary>
    /// Sends one chat request and streams it to onText and onThink, returning when the stream ends,
    /// stopped() turns true, or a non-streamed reply has been delivered. onReq receives each
    /// request object before it is sent, and stopped is checked before each line is read; an empty
    /// URL or model throws first.
    /// </summary>
    public static void Run(ApiProfile p, List<object> payload, double temp, int maxTok,
        Action<HttpWebRequest> onReq, Func<bool> stopped,
        Action<string> onText, Action<string> onThink)
    {
        var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        if ((p.Url ?? "").Trim().Length == 0) throw new Exception("API хаяг (URL) хоосон байна.");
        string model = (p.Model ?? "").Trim();
        if (model.Length == 0) throw new Exception("Загварын нэр хоосон байна.");

        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
        catch { }
        ServicePointManager.Expect100Continue = false;

        string url = Endpoint(p, model);
        bool tokNew = false;   // OpenAI-д max_tokens оронд max_completion_tokens шаардсан эсэх
        bool withTemp = true;

        // Up to three attempts; each rebuilds the body from the current tokNew and withTemp flags
        // and creates a new request, because an HttpWebRequest cannot be sent twice.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            byte[] data = Encoding.UTF8.GetBytes(BuildBody(js, p, payload, temp, maxTok, tokNew, withTemp));
            var req = MakeRequest(p, url);
            onReq(req);
            try
            {
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);
                using (var resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var raw = new StringBuilder();
                    bool any = false;
                    string line;
                    // Only data: lines carry events; other lines, except event: names and :
                    // comments, go into raw (capped near 400000 chars) so a reply that is not an
                    // event stream can still be parsed as whole JSON afterwards.
                    while (!stopped() && (line = r.ReadLine()) != null)
                    {
                        if (!line.StartsWith("data:", StringComparison.Ordinal))
                        {
                            if (raw.Length < 400000 && !line.StartsWith("event:", StringComparison.Ordinal) && !line.StartsWith(":", StringComparison.Ordinal))
                                raw.Append(line).Append('\n');
                            continue;
                        }
                        // The five-character data: prefix is removed and blank payloads are
                        // skipped.
                        string chunk = line.Substring(5).Trim();
                        if (chunk.Length == 0) continue;
                        // [DONE] marks the end of openai-style streams.
                        if (chunk == "[DONE]") break;
                        string th;
                        string t = Chunk(js, p.Kind, chunk, out th);
                        // any is set by either text or reasoning, so the whole-JSON fallback only
                        // runs when no event gave output.
                        if (!string.IsNullOrEmpty(th)) { any = true; onThink(th); }
                        if (!string.IsNullOrEmpty(t)) { any = true; onText(t); }
                    }
                    // stream ирээгүй бол — бүтэн JSON хэлбэрээр ирсэн байж магадгүй
                    if (!any && !stopped() && raw.Length > 0)
                    {
                        string th;
                        // This covers a server that ignores stream true and answers with one JSON
                        // object, whose lines all ended up in raw.
                        string full = Full(js, p.Kind, raw.ToString(), out th);
                        if (!string.IsNullOrEmpty(th)) onThink(th);
                        if (!string.IsNullOrEmpty(full)) onText(full);
                    }
                }
                // Success ends Run; only a WebException leads to another loop pass.
                return;
            }
            catch (WebException w)
            {
                // When the caller has stopped, the WebException is rethrown as is instead of being
                // described.
                if (stopped()) throw;
                string body = ReadBody(w);
                // Retries only on attempts 0 and 1, never for gemini, and only when an HTTP
                // response arrived. A body mentioning max_completion_tokens (openai only) switches
                // the token field, and one mentioning temperature drops temperature, e.g. a 400
                // naming max_completion_tokens makes the second attempt send that field instead of
                // max_tokens.
                if (attempt < 2 && p.Kind != "gemini" && w.Response != null)
                {
                    string low = body.ToLowerInvariant();
                    bool changed = false;
                    if (p.Kind == "openai" && !tokNew && low.IndexOf("max_completion_tokens", StringComparison.Ordinal) >= 0) { tokNew = true; changed = true; }
                    if (withTemp && low.IndexOf("temperature", StringComparison.Ordinal) >= 0) { withTemp = false; changed = true; }
                    if (changed) continue;  // хэлбэрээ өөрчлөөд дахин оролдоно
                }
                // With nothing to change, or retries used up, the error is thrown with the status
                // and server detail from Describe.
                throw new Exception(Describe(js, w, body));
            }
        }
    }
}
