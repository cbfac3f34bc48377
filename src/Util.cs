/*
 * Text helpers: Strip removes think blocks, Short flattens and shortens text for messages, and
 * MakeMsg builds a role/content dictionary.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Текстийн туслах: &lt;think&gt; хэсгийг хасах, товчлох, мессеж үүсгэх.
/// </summary>
internal static class Util
{
	public static string Strip(string t, out bool thinking)
	{
		thinking = false;
		if (t == null) return "";
		var sb = new System.Text.StringBuilder();
		int i = 0;
		while (i < t.Length)
		{
			// Everything from an unclosed think tag to the end is dropped and thinking is set,
			// e.g. Hi<think>a</think> there gives Hi there, while Hi<think>a gives Hi with
			// thinking true.
			int a = t.IndexOf("<think>", i, StringComparison.Ordinal);
			if (a < 0) { sb.Append(t, i, t.Length - i); break; }
			sb.Append(t, i, a - i);
			int b = t.IndexOf("</think>", a, StringComparison.Ordinal);
			if (b < 0) { thinking = true; break; }
			i = b + 8;
		}
		return sb.ToString().TrimStart('\r', '\n', ' ');
	}

	public static string Vis(string t)
	{
		bool x;
		return Strip(t, out x);
	}

	public static string Short(string t, int n)
	{
		t = t.Replace("\r", " ").Replace("\n", " ").Trim();
		// Text longer than n becomes n-1 characters plus an ellipsis, e.g. with n 5, abcdefg turns
		// into abcd….
		if (t.Length > n) t = t.Substring(0, n - 1) + "…";
		return t;
	}

	public static Dictionary<string, object> MakeMsg(string role, string content)
	{
		var m = new Dictionary<string, object>();
		m["role"] = role;
		m["content"] = content;
		return m;
	}
}
