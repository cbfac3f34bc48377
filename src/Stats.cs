using System;
using System.Collections.Generic;

// Status хуудасны тоо баримт. Түүвэрлэгч, үүсгэгч, татагч урсгалууд бичнэ, UI уншина.
internal static class Stats {
    public static readonly DateTime Started = DateTime.Now;
    public static long TokCounter;                              // Interlocked
    public static int GenCount;
    public static long TotalTokens;
    public static double LastTps, PeakTps, LastTotalMs, LastFirstMs, LoadMs;

    // Сүүлийн 90 түүвэр.
    public static readonly List<float> Cpu = new List<float>(), Ram = new List<float>(), Mem = new List<float>(), Tps = new List<float>();
    public static float[] Cores = new float[0];
    public static List<string[]> Procs = new List<string[]>();
    public static int ProcCount, ThreadCount;

    public static int DlPercent = -1;                           // -1: юу ч татаагүй
    public static string DlLabel = "", DlInfo = "";

    static readonly List<string> log = new List<string>();

    public static void Push(List<float> series, float v) {
        lock (series) { series.Add(v); if (series.Count > 90) series.RemoveAt(0); }
    }
    public static float[] Copy(List<float> series) {
        lock (series) return series.ToArray();
    }

    // Мөр бүр "цаг  текст" хэлбэртэй; StatusView эхний давхар зайгаар хуваана.
    public static void Log(string text) {
        lock (log) { log.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + text); if (log.Count > 200) log.RemoveAt(log.Count - 1); }
    }
    public static string[] LogLines() {
        lock (log) return log.ToArray();
    }
}

// Хугацааг товч монгол текстээр: 45 сек, 3 мин 5 сек, 2 цаг 10 мин.
internal static class Fmt {
    public static string Eta(double seconds) {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
        return Dur(TimeSpan.FromSeconds(Math.Min(seconds, 359999)));
    }
    public static string Dur(TimeSpan t) {
        long s = (long)Math.Max(0, t.TotalSeconds);
        if (s < 60) return s + " сек";
        if (s < 3600) return (s / 60) + " мин " + (s % 60) + " сек";
        return (s / 3600) + " цаг " + (s % 3600 / 60) + " мин";
    }
}
