/*
 * Runs source code as an external process and passes its output, line by line, to a callback
 * supplied by the caller. Norm maps an alias to a language id using the Langs table. Run first
 * asks Missing whether a runtime exists, which it finds through PATH with Which or in the
 * framework folders with Csc. It then writes the code into a new folder from WorkDir and starts
 * the interpreter or compiler through Exec. For C#, C and C++, Exec runs twice: once to build and
 * once to run the result. Exec polls for cancellation and a timeout and calls KillTree when either
 * fires, and the folder is deleted in the background afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class CodeRunner {
    /// <summary>
    /// Each row holds an id, a display name and a comma-separated list of aliases. Aliases must be
    /// lowercase with no spaces, because Norm compares them exactly against trimmed, lower-cased
    /// input. If an alias appeared in two rows, the earlier row would win.
    /// </summary>
    public static readonly string[][] Langs = new string[][] {
        new string[]{"html",       "HTML",         "html,htm,xhtml,svg"},
        new string[]{"python",     "Python",       "python,py,python3"},
        new string[]{"javascript", "JavaScript",   "javascript,js,node,nodejs,jsx,mjs"},
        new string[]{"powershell", "PowerShell",   "powershell,ps1,pwsh,ps"},
        new string[]{"batch",      "Batch (CMD)",  "batch,bat,cmd,dos"},
        new string[]{"csharp",     "C#",           "csharp,cs,c#"},
        new string[]{"vbscript",   "VBScript",     "vbscript,vbs,vb"},
        new string[]{"java",       "Java",         "java"},
        new string[]{"c",          "C",            "c"},
        new string[]{"cpp",        "C++",          "cpp,c++,cc,cxx"},
        new string[]{"php",        "PHP",          "php"},
        new string[]{"ruby",       "Ruby",         "ruby,rb"},
        new string[]{"go",         "Go",           "go,golang"}
    };

    /// <summary>
    /// Trims and lower-cases the input, then looks for an exact alias match. For example, " Py "
    /// becomes "py", which is found in the python row, so the result is "python". Null, empty or
    /// unknown input gives null.
    /// </summary>
    public static string Norm(string lang) {
        if (string.IsNullOrEmpty(lang)) return null;
        string s = lang.Trim().ToLowerInvariant();
        foreach (string[] l in Langs)
            foreach (string a in l[2].Split(','))
                if (a == s) return l[0];
        return null;
    }
    /// <summary>
    /// An id that no row has is returned as it is, so it can still be shown as text.
    /// </summary>
    public static string NameOf(string id) { foreach (string[] l in Langs) if (l[0] == id) return l[1]; return id; }

    static string Ext(string id) {
        switch (id) {
            case "html": return ".html";
            case "python": return ".py";
            case "javascript": return ".js";
            case "powershell": return ".ps1";
            case "batch": return ".bat";
            case "csharp": return ".cs";
            case "vbscript": return ".vbs";
            case "java": return ".java";
            case "c": return ".c";
            case "cpp": return ".cpp";
            case "php": return ".php";
            case "ruby": return ".rb";
            case "go": return ".go";
            default: return ".txt";
        }
    }

    /// <summary>
    /// Tries each PATH entry in order, and within it the extensions .exe, .cmd, .bat and .com in
    /// that order; it returns the first file that exists, or null. A folder holding both python.exe
    /// and python.bat yields the .exe. Entries are stripped of spaces and quotes, and empty entries
    /// are skipped. An entry that makes Path.Combine throw is ignored rather than ending the
    /// search.
    /// </summary>
    public static string Which(string name) {
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        string[] exts = { ".exe", ".cmd", ".bat", ".com" };
        foreach (string dir in path.Split(';')) {
            string d = dir.Trim().Trim(new char[] { '"' });
            if (d.Length == 0) continue;
            foreach (string e in exts) {
                try { string f = Path.Combine(d, name + e); if (File.Exists(f)) return f; } catch { }
            }
        }
        return null;
    }
    /// <summary>
    /// Prefers the Framework64 compiler over the 32-bit one. WINDIR falls back to C:\Windows when
    /// it is unset.
    /// </summary>
    static string Csc() {
        string win = Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";
        string c = Path.Combine(win, @"Microsoft.NET\Framework64\v4.0.30319\csc.exe");
        if (File.Exists(c)) return c;
        c = Path.Combine(win, @"Microsoft.NET\Framework\v4.0.30319\csc.exe");
        return File.Exists(c) ? c : null;
    }

    /// <summary>
    /// Returns null when the language can run, or otherwise a message to show. HTML, JavaScript,
    /// PowerShell, Batch and VBScript pass without any check. Python accepts python or the py
    /// launcher, and C and C++ accept either gcc/g++ or clang/clang++. Any other id, including
    /// null, gets the unsupported-language message.
    /// </summary>
    public static string Missing(string id) {
        switch (id) {
            case "html": return null;
            case "javascript": return null;              // Node → JScript (ES5)
            case "powershell": return null;
            case "batch": return null;
            case "vbscript": return null;
            case "python": return Which("python") != null || Which("py") != null ? null : "Python суулгагдаагүй байна (python.org).";
            case "csharp": return Csc() != null ? null : ".NET Framework-ийн csc.exe олдсонгүй.";
            case "java": return Which("java") != null ? null : "Java (JDK 11+) суулгагдаагүй байна.";
            case "c": return Which("gcc") != null || Which("clang") != null ? null : "gcc эсвэл clang суулгагдаагүй байна (MinGW / LLVM).";
            case "cpp": return Which("g++") != null || Which("clang++") != null ? null : "g++ эсвэл clang++ суулгагдаагүй байна (MinGW / LLVM).";
            case "php": return Which("php") != null ? null : "PHP суулгагдаагүй байна.";
            case "ruby": return Which("ruby") != null ? null : "Ruby суулгагдаагүй байна.";
            case "go": return Which("go") != null ? null : "Go суулгагдаагүй байна.";
        }
        return "Дэмжигдээгүй хэл.";
    }

    static void Write(string path, string text, Encoding enc) { File.WriteAllText(path, text, enc); }

    // Runs a process, streaming output lines via output(text, isError). Returns exit code.
    // Output beyond ~400k chars is no longer forwarded.
    public static int Exec(string exe, string args, string dir, Action<string, bool> output,
                           Func<bool> cancelled, int timeoutSec, Process[] holder) {
        // The shell is not used, so that all three streams can be redirected. Output is decoded as
        // UTF-8, which is why Run makes each runtime write UTF-8; the Python variables below are
        // set for every language.
        ProcessStartInfo si = new ProcessStartInfo(exe, args);
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        si.RedirectStandardInput = true;
        si.StandardOutputEncoding = Encoding.UTF8;
        si.StandardErrorEncoding = Encoding.UTF8;
        si.WorkingDirectory = dir;
        si.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        si.EnvironmentVariables["PYTHONUTF8"] = "1";
        Process p = new Process();
        p.StartInfo = si;
        // Stdout and stderr share one budget. The check happens before a line is counted, so at
        // 399990 chars a 50-char line is still forwarded, and after that nothing more is.
        int chars = 0;
        p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
            if (e.Data != null && chars < 400000) { chars += e.Data.Length; output(e.Data, false); }
        };
        p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
            if (e.Data != null && chars < 400000) { chars += e.Data.Length; output(e.Data, true); }
        };
        p.Start();
        // Each Exec overwrites the slot. During a compile-then-run it first holds the compiler and
        // then the built program.
        if (holder != null) holder[0] = p;
        // Closing stdin at once means a program that reads input gets end-of-file instead of
        // waiting for the timeout.
        try { p.StandardInput.Close(); } catch { }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        int waited = 0;
        // Cancellation is noticed within about 200 ms. The waited counter adds 200 per poll rather
        // than measuring real time, so with timeoutSec 60 the kill comes after the 301st poll,
        // when waited reaches 60200.
        while (!p.WaitForExit(200)) {
            waited += 200;
            if (cancelled()) { KillTree(p); output("— Зогсоолоо —", true); break; }
            if (waited > timeoutSec * 1000) {
                KillTree(p);
                output("— " + timeoutSec + " секундээс хэтэрсэн тул зогсоолоо —", true);
                break;
            }
        }
        // Waiting again without a limit lets a killed process finish exiting, and lets the
        // asynchronous readers deliver the remaining lines before the exit code is read. If the
        // code cannot be read, -1 is returned.
        p.WaitForExit();
        int code = -1;
        try { code = p.ExitCode; } catch { }
        p.Dispose();
        return code;
    }

    // Kills the process together with every process it started (taskkill /T), so that the child
    // of a launcher (go run, py, cmd) cannot outlive it and hold the output pipes open. Kill alone
    // is the fallback.
    public static void KillTree(Process p) {
        // taskkill gets up to 5 seconds. p.Kill then covers the case where taskkill could not run,
        // and its exception is caught if the process has already ended.
        try {
            ProcessStartInfo si = new ProcessStartInfo("taskkill.exe", "/T /F /PID " + p.Id);
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            using (Process k = Process.Start(si)) k.WaitForExit(5000);
        } catch { }
        try { p.Kill(); } catch { }
    }

    public static string WorkDir() {
        // Creates a new folder for every run, for example "EltenixRun_" plus the first 8 hex
        // digits of a GUID, so parallel runs do not share files.
        string d = Path.Combine(Path.GetTempPath(), "EltenixRun_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    // Runs a program; text from output callback. Returns exit code (-1 = n/a). A missing runtime is reported via output.
    public static int Run(string id, string code, Action<string, bool> output, Func<bool> cancelled, Process[] holder) {
        // The check comes before WorkDir, so a missing runtime creates no folder.
        string miss = Missing(id);
        if (miss != null) { output(miss, true); return -1; }
        string dir = WorkDir();
        // UTF-8 without a byte-order mark. The PowerShell and C# files are written with a mark
        // instead.
        UTF8Encoding utf8 = new UTF8Encoding(false);
        try {
            switch (id) {
                case "python": {
                    string f = Path.Combine(dir, "main.py"); Write(f, code, utf8);
                    string py = Which("python");
                    // python is preferred. Otherwise the py launcher is used, with -3 selecting
                    // Python 3. -u turns off buffering, so lines appear as soon as they are
                    // printed.
                    if (py != null) return Exec(py, "-u \"" + f + "\"", dir, output, cancelled, 60, holder);
                    return Exec(Which("py"), "-3 -u \"" + f + "\"", dir, output, cancelled, 60, holder);
                }
                case "javascript": {
                    string node = Which("node");
                    if (node == null) {
                        // Node.js заавал шаардлагагүй — Windows-д заавал байдаг JScript (ES5) ашиглана.
                        string f0 = Path.Combine(dir, "main.js");
                        // JScript has no console, so the preamble builds console.log and its
                        // aliases on top of WScript.Echo, joining the arguments with spaces, and
                        // points window at the global object. The file is written as UTF-16 so
                        // that cscript reads text other than ASCII.
                        string preamble = "var console = { log: function() { var a = []; for (var i = 0; i < arguments.length; i++) a.push(String(arguments[i])); WScript.Echo(a.join(' ')); } }; console.error = console.log; console.info = console.log; console.warn = console.log; var window = this;\r\n";
                        Write(f0, preamble + code, Encoding.Unicode);
                        output("(Node.js олдсонгүй — Windows JScript (ES5) ашиглаж байна)", true);
                        return Exec("cscript.exe", "//nologo //E:jscript \"" + f0 + "\"", dir, output, cancelled, 60, holder);
                    }
                    string f = Path.Combine(dir, "main.js"); Write(f, code, utf8);
                    return Exec(node, "\"" + f + "\"", dir, output, cancelled, 60, holder);
                }
                case "powershell": {
                    string f = Path.Combine(dir, "main.ps1");
                    string head = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\r\n";
                    // Windows PowerShell reads a file without a byte-order mark in the system code
                    // page, so a UTF-8 mark is written. The first line switches console output to
                    // UTF-8 to match Exec.
                    Write(f, head + code, new UTF8Encoding(true));
                    return Exec("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + f + "\"", dir, output, cancelled, 60, holder);
                }
                case "batch": {
                    string f = Path.Combine(dir, "main.bat");
                    string head = "@chcp 65001>nul\r\n";
                    // CRLF is first turned into LF and then every LF into CRLF, so "a\r\nb\nc"
                    // becomes "a\r\nb\r\nc" without a doubled CR. The chcp line selects code page
                    // 65001, which is UTF-8.
                    Write(f, head + code.Replace("\r\n", "\n").Replace("\n", "\r\n"), utf8);
                    return Exec("cmd.exe", "/c \"" + f + "\"", dir, output, cancelled, 60, holder);
                }
                case "vbscript": {
                    string f = Path.Combine(dir, "main.vbs"); Write(f, code, Encoding.Unicode);
                    return Exec("cscript.exe", "//nologo \"" + f + "\"", dir, output, cancelled, 60, holder);
                }
                case "csharp": {
                    string src = code;
                    // Code with a Main is compiled unchanged. Code with a class or struct
                    // declaration gets only the using lines. Anything else is treated as
                    // statements and wrapped in Main; for example, Console.WriteLine(1); has
                    // neither, so it is wrapped.
                    bool hasMain = Regex.IsMatch(src, @"static\s+(void|int|async\s+Task)\s+Main\s*\(");
                    bool isDecl = Regex.IsMatch(src, @"\b(class|struct)\s+\w+");
                    if (!hasMain) {
                        if (isDecl) src = "using System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Text;\r\n" + src + "\r\n";
                        else src = "using System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Text;\r\nclass EltenixProgram { static void Main() { Console.OutputEncoding = System.Text.Encoding.UTF8;\r\n" + src + "\r\n} }\r\n";
                    }
                    string f = Path.Combine(dir, "main.cs");
                    Write(f, src, new UTF8Encoding(true));
                    string exe = Path.Combine(dir, "main.exe");
                    // System.Core is referenced for LINQ. A failed build returns the compiler's
                    // exit code, and a zero code with no exe returns -1.
                    int c = Exec(Csc(), "/nologo /utf8output /out:\"" + exe + "\" /r:System.Core.dll \"" + f + "\"", dir, output, cancelled, 60, holder);
                    if (c != 0 || !File.Exists(exe)) return c != 0 ? c : -1;
                    return Exec(exe, "", dir, output, cancelled, 60, holder);
                }
                case "java": {
                    string f = Path.Combine(dir, "Main.java"); Write(f, code, utf8);
                    // java runs a single source file directly, compiling it in the same step. It
                    // gets 90 seconds to allow for the compilation.
                    return Exec(Which("java"), "-Dfile.encoding=UTF-8 \"" + f + "\"", dir, output, cancelled, 90, holder);
                }
                case "c": case "cpp": {
                    string f = Path.Combine(dir, id == "c" ? "main.c" : "main.cpp"); Write(f, code, utf8);
                    string cc = id == "c" ? (Which("gcc") ?? Which("clang")) : (Which("g++") ?? Which("clang++"));
                    string exe = Path.Combine(dir, "main.exe");
                    // The build gets 90 seconds and the built program 60. The gcc family is
                    // preferred over clang.
                    int c = Exec(cc, "\"" + f + "\" -o \"" + exe + "\"", dir, output, cancelled, 90, holder);
                    if (c != 0 || !File.Exists(exe)) return c != 0 ? c : -1;
                    return Exec(exe, "", dir, output, cancelled, 60, holder);
                }
                case "php": {
                    string f = Path.Combine(dir, "main.php");
                    // PHP prints text that comes before an opening tag as it is, so "<?php" is
                    // added unless the trimmed code already starts with "<?".
                    string src = code.TrimStart().StartsWith("<?") ? code : "<?php\r\n" + code;
                    Write(f, src, utf8);
                    return Exec(Which("php"), "\"" + f + "\"", dir, output, cancelled, 60, holder);
                }
                case "ruby": {
                    string f = Path.Combine(dir, "main.rb"); Write(f, code, utf8);
                    return Exec(Which("ruby"), "\"" + f + "\"", dir, output, cancelled, 60, holder);
                }
                case "go": {
                    string f = Path.Combine(dir, "main.go"); Write(f, code, utf8);
                    // go run builds and then starts the program as its own child, so it gets the
                    // longest limit and relies on KillTree to end both.
                    return Exec(Which("go"), "run \"" + f + "\"", dir, output, cancelled, 120, holder);
                }
                // html also ends up here, because Missing lets it through but Run has no case for
                // it.
                default: output("Дэмжигдээгүй хэл.", true); return -1;
            }
        }
        finally {
            // remove temp files shortly after (processes are done by now)
            try { ThreadPool.QueueUserWorkItem(delegate(object p) { Thread.Sleep(4000); try { Directory.Delete(dir, true); } catch { } }); }
            catch { }
        }
    }
}
