/*
 * Holds the user settings as public fields with defaults, and reads and writes them as one JSON
 * object. Load starts from defaults and overrides only keys that are present and non-null, while
 * Save writes every field; both swallow all exceptions, so a missing or broken file gives defaults
 * and a failed write is silent. Normalize rebuilds Apis as exactly three profiles, one per
 * supported Kind, and Clone gives a copy whose profile list can be edited apart from the original.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal class Settings
{
	public int PrimeUsed;
	public bool AllowFiles;
	public bool AllowPc;
	public bool AutoApprove;

	public string System = "Чи Eltenix AI нэртэй, Монгол хэлээр ярьдаг хиймэл оюун ухаант туслах. Чамайг Ганзориг бүтээсэн.";
	public double Temp = 0.6;
	public int MaxTokens = 2048;
	public int Ctx = 8192;
	public string Server = "";
	public List<ApiProfile> Apis = new List<ApiProfile>();
	public string ActiveApi = "";
	public string PrimeDay = "";
	public bool Sound = true;
	public string Theme = "light";
	public bool Effects = true;
	public string Workspace = "";

	public Settings()
	{
	}

	public Settings Clone()
	{
		// MemberwiseClone copies value fields and string references; Apis is rebuilt with
		// ApiProfile.Clone so edits to the copy's profiles do not reach this instance.
		var s = (Settings)MemberwiseClone();
		s.Apis = new List<ApiProfile>();
		foreach (var a in Apis)
			s.Apis.Add(a.Clone());
		return s;
	}

	/// <summary>
	/// Replaces Apis with three profiles in the fixed order openai, anthropic, gemini, each with Id
	/// equal to Kind and a fixed name and default URL; profiles of any other Kind are discarded.
	/// </summary>
	public void Normalize()
	{
		string[] kinds = { "openai", "anthropic", "gemini" };
		string[] names = { "ChatGPT (OpenAI)", "Claude (Anthropic)", "Gemini (Google)" };
		string[] urls = {
			"https://api.openai.com/v1",
			"https://api.anthropic.com",
			"https://generativelanguage.googleapis.com"
		};

		var list = new List<ApiProfile>();
		for (int i = 0; i < kinds.Length; i++)
		{
			ApiProfile old = null;
			// Only the first stored profile of each Kind is consulted; later duplicates are lost.
			foreach (var a in Apis)
				if (a.Kind == kinds[i]) { old = a; break; }

			var p = new ApiProfile();
			p.Id = kinds[i];
			p.Kind = kinds[i];
			p.Name = names[i];
			p.Url = urls[i];

			if (old != null)
			{
				string u = old.Url.Trim().TrimEnd('/');
				if (u.Length == 0 || u == urls[i])
				{
					p.Key = old.Key;
					p.Model = old.Model;
					// ActiveApi is repointed to the new Id, which equals the Kind.
					if (ActiveApi == old.Id) ActiveApi = kinds[i];
				}
				else if (ActiveApi == old.Id) ActiveApi = "";
			}
			list.Add(p);
		}
		Apis = list;
	}

	public static Settings Load(string path)
	{
		var s = new Settings();
		try
		{
			if (!File.Exists(path)) return s;

			var js = new JavaScriptSerializer();
			var root = js.DeserializeObject(File.ReadAllText(path, Encoding.UTF8));
			var o = root as Dictionary<string, object>;
			if (o == null) return s;

			// These helpers return null when a key is absent or JSON null, so the pattern matches
			// below leave the default in place. A value that cannot convert throws, and the outer
			// catch keeps whatever fields were set before it.
			Func<string, string> gs = k => o.TryGetValue(k, out var v) && v != null ? v.ToString() : null;
			Func<string, int?> gi = k => o.TryGetValue(k, out var v) && v != null ? Convert.ToInt32(v) : null;
			Func<string, bool?> gb = k => o.TryGetValue(k, out var v) && v != null ? Convert.ToBoolean(v) : null;

			if (gs("system") is string sys) s.System = sys;
			if (o.TryGetValue("temp", out var vt) && vt != null) s.Temp = Convert.ToDouble(vt);
			if (gi("maxTokens") is int mt) s.MaxTokens = mt;
			if (gi("ctx") is int cx) s.Ctx = cx;
			if (gs("server") is string srv) s.Server = srv;
			if (gs("activeApi") is string ta) s.ActiveApi = ta;

			if (gs("primeDay") is string pd) s.PrimeDay = pd;
			if (gi("primeUsed") is int pu) s.PrimeUsed = pu;
			if (gb("sound") is bool sn) s.Sound = sn;
			if (gs("theme") is string th) s.Theme = th;
			if (gb("effects") is bool ef) s.Effects = ef;

			if (gb("allowFiles") is bool af) s.AllowFiles = af;
			if (gb("allowPc") is bool ap) s.AllowPc = ap;
			if (gb("autoApprove") is bool aa) s.AutoApprove = aa;
			if (gs("workspace") is string ws) s.Workspace = ws;

			// Only object entries under apis become profiles; Load does not call Normalize itself.
			if (o.TryGetValue("apis", out var va) && va is IList e)
			{
				foreach (var item in e)
				{
					var d = item as Dictionary<string, object>;
					if (d != null)
						s.Apis.Add(ApiProfile.FromDict(d));
				}
			}
		}
		catch
		{
		}
		return s;
	}

	public void Save(string path)
	{
		try
		{
			// Key names match the ones Load reads, and each profile is written through ToDict.
			var o = new Dictionary<string, object>();
			o["system"] = this.System;
			o["temp"] = Temp;
			o["maxTokens"] = MaxTokens;
			o["ctx"] = Ctx;
			o["server"] = Server;
			o["activeApi"] = ActiveApi;

			o["primeDay"] = PrimeDay;
			o["primeUsed"] = PrimeUsed;
			o["sound"] = Sound;
			o["theme"] = Theme;
			o["effects"] = Effects;

			o["allowFiles"] = AllowFiles;
			o["allowPc"] = AllowPc;
			o["autoApprove"] = AutoApprove;
			o["workspace"] = Workspace;

			var e = new List<object>();
			foreach (var a in Apis) e.Add(a.ToDict());
			o["apis"] = e;

			var js = new JavaScriptSerializer();
			File.WriteAllText(path, js.Serialize(o), Encoding.UTF8);
		}
		catch
		{
		}
	}
}
