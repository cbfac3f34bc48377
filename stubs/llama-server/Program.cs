// Stand-in for llama.cpp's llama-server, used to run ObviNex here.
// This is NOT the real server: it loads no model and generates nothing.
// It checks that the model file begins with "GGUF", then serves
//   GET  /health               -> {"status":"ok"}
//   POST /v1/chat/completions  -> streams the last user message back,
//                                 word by word, as server-sent events.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace LlamaServerStub
{
    internal static class Program
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private static int Main(string[] args)
        {
            string model = null;
            string host = "127.0.0.1";
            int port = 8080;

            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "-m":
                    case "--model":
                        model = next; i++;
                        break;
                    case "--host":
                        host = next ?? host; i++;
                        break;
                    case "--port":
                        int.TryParse(next, out port); i++;
                        break;
                    // -c / --ctx-size and anything else: ignored
                }
            }

            string problem = CheckModel(model);
            if (problem != null)
            {
                Console.Error.WriteLine("error: failed to load model '" + model + "': " + problem);
                return 1;
            }

            string prefix = "http://" + host + ":" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("error: cannot listen on " + prefix + ": " + ex.Message);
                return 1;
            }

            Console.Error.WriteLine("main: model loaded from '" + model + "'");
            Console.Error.WriteLine("main: server is listening on http://" + host + ":" + port);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                var worker = new Thread(() => Serve(context)) { IsBackground = true };
                worker.Start();
            }
        }

        private static string CheckModel(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "no model file given (-m)";
            if (!File.Exists(path))
                return "file not found";
            try
            {
                var magic = new byte[4];
                int read;
                using (var fs = File.OpenRead(path))
                    read = fs.Read(magic, 0, 4);
                if (read < 4 || Encoding.ASCII.GetString(magic) != "GGUF")
                    return "not a GGUF file";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return null;
        }

        private static void Serve(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath;

                if (request.HttpMethod == "GET" && path == "/health")
                    SendText(context.Response, 200, "application/json", "{\"status\":\"ok\"}");
                else if (request.HttpMethod == "POST" && path == "/v1/chat/completions")
                    Complete(context);
                else
                    SendText(context.Response, 404, "application/json",
                        "{\"error\":{\"code\":404,\"message\":\"File Not Found\"}}");
            }
            catch (Exception)
            {
                // client went away or sent garbage: drop this response quietly
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }

        private static void SendText(HttpListenerResponse response, int status, string type, string body)
        {
            byte[] bytes = Utf8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void Complete(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Utf8))
                body = reader.ReadToEnd();

            var json = new JavaScriptSerializer();
            Dictionary<string, object> req;
            try
            {
                req = json.DeserializeObject(body) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                req = null;
            }
            if (req == null)
            {
                SendText(context.Response, 400, "application/json",
                    "{\"error\":{\"code\":400,\"message\":\"invalid JSON body\"}}");
                return;
            }

            int maxTokens = 0;
            if (req.TryGetValue("max_tokens", out object mt) && mt != null)
            {
                try { maxTokens = Convert.ToInt32(mt); } catch (Exception) { maxTokens = 0; }
            }

            List<string> words = SplitWords(LastUserText(req));
            if (maxTokens > 0 && words.Count > maxTokens)
                words.RemoveRange(maxTokens, words.Count - maxTokens);

            HttpListenerResponse response = context.Response;
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            response.Headers["Cache-Control"] = "no-cache";
            Stream output = response.OutputStream;

            for (int i = 0; i < words.Count; i++)
            {
                if (i > 0)
                    Thread.Sleep(30);
                string chunk = "{\"choices\":[{\"index\":0,\"delta\":{\"content\":"
                    + json.Serialize(words[i]) + "}}]}";
                WriteEvent(output, chunk);
            }
            WriteEvent(output, "[DONE]");
            response.Close();
        }

        private static void WriteEvent(Stream output, string data)
        {
            byte[] bytes = Utf8.GetBytes("data: " + data + "\n\n");
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        // Content of the last message whose role is "user" ("" if none).
        // Content may be a plain string or a list of {type, text} parts.
        private static string LastUserText(Dictionary<string, object> req)
        {
            if (!req.TryGetValue("messages", out object value) || !(value is IEnumerable messages))
                return "";

            string text = "";
            foreach (object item in messages)
            {
                var message = item as Dictionary<string, object>;
                if (message == null || !message.TryGetValue("role", out object role) || (role as string) != "user")
                    continue;
                message.TryGetValue("content", out object content);
                text = ContentText(content);
            }
            return text;
        }

        private static string ContentText(object content)
        {
            if (content is string s)
                return s;
            var sb = new StringBuilder();
            if (content is IEnumerable parts)
            {
                foreach (object part in parts)
                {
                    if (part is Dictionary<string, object> d && d.TryGetValue("text", out object t) && t is string ts)
                        sb.Append(ts);
                }
            }
            return sb.ToString();
        }

        // Splits text into words that each keep the whitespace after them,
        // so that joining the pieces gives back the text exactly.
        private static List<string> SplitWords(string text)
        {
            var words = new List<string>();
            Match lead = Regex.Match(text, @"^\s*");
            string pending = lead.Value;
            foreach (Match m in Regex.Matches(text, @"\S+\s*"))
            {
                words.Add(pending + m.Value);
                pending = "";
            }
            if (pending.Length > 0)
                words.Add(pending);
            return words;
        }
    }
}
