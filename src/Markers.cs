using System;
using System.Collections.Generic;

// Хадгалсан текстийн хэсгүүдийн тэмдэгт: бодлын хэсгийн хаалт, хэрэглэгчийн мессежид залгасан prompt хэсэг.
internal static class Tags {
    public const string ThinkClose = "</think>"; // <think> хэсгийг хаана
    public const string PromptOpen = "<prompt>"; // залгасан prompt хэсгийн толгой
    public const string PromptClose = "</prompt>"; // түүнийг хаана
}

// Дуусаагүй зүйлийн тэмдэгтүүд: бодож буй хариу, дараалалд байгаа мессеж.
internal static class Pending {
    static readonly string[] Markers = { "<think>", "<queued>" };

    /// <summary>Indexes of the markers the text contains, in table order.</summary>
    public static int[] Found(string text) {
        List<int> r = new List<int>();
        for (int i = 0; i < Markers.Length; i++)
            if ((text ?? "").IndexOf(Markers[i], StringComparison.Ordinal) >= 0) r.Add(i);
        return r.ToArray();
    }

    /// <summary>
    /// Whether s starts with one of the count markers from index first on; the range ends at the
    /// table's end.
    /// </summary>
    public static bool StartsWith(int first, int count, string s, bool ignoreCase) {
        StringComparison cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        for (int i = Math.Max(0, first); i < Markers.Length && i < first + count; i++)
            if ((s ?? "").StartsWith(Markers[i], cmp)) return true;
        return false;
    }
}
