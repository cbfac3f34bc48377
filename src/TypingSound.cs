/*
 * Plays a looping typing sound loaded once from an embedded resource or, failing that, a
 * typing.wav file beside the executable. Load remembers both success and failure, so a missing
 * sound is searched for only once; Start and Stop use the playing flag so repeated calls do
 * nothing.
 */
using System;
using System.IO;
using System.Media;
using System.Reflection;

internal static class TypingSound
{
	public static bool Enabled = true;

	private static SoundPlayer player;
	private static bool loaded, failed, playing;

	private static bool Load()
	{
		if (loaded) return true;
		if (failed) return false;
		try
		{
			Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("typing.wav");
			if (s == null)
			{
				string fixedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "typing.wav");
				if (File.Exists(fixedPath))
					s = File.OpenRead(fixedPath);
			}
			if (s == null)
			{
				failed = true;
				return false;
			}
			// The sound is copied into a MemoryStream so the resource or file stream can be closed
			// while SoundPlayer keeps the data.
			var m = new MemoryStream();
			var buf = new byte[65536];
			int n;
			while ((n = s.Read(buf, 0, buf.Length)) > 0) m.Write(buf, 0, n);
			s.Dispose();
			m.Position = 0;
			player = new SoundPlayer(m);
			player.Load();
			loaded = true;
			return true;
		}
		catch
		{
			failed = true;
			return false;
		}
	}

	public static void Start()
	{
		// Enabled only blocks starting; Stop still halts a sound that is already looping.
		if (!Enabled || playing) return;
		if (!Load()) return;
		try
		{
			player.PlayLooping();
			playing = true;
		}
		catch
		{
		}
	}

	public static void Stop()
	{
		if (!playing) return;
		playing = false;
		try
		{
			player.Stop();
		}
		catch
		{
		}
	}

	public static bool IsPlaying { get { return playing; } }
}
