using System;
using System.Drawing;

// Нэг сэдвийн өнгөнүүд. ThemePicker эдгээрийг шууд зурна.
internal class Palette {
    public string Id, Name; public bool Dark;
    public Color FG, BG, SUB, MUTED, LINE, A1, A2, A3, HOVER, HOVER2, OK, INV, ERR, DIV, WARN, SIDE, OFF, FGH, CODEBG, CODEFG, SEL, TRACK, BORDER, BUBBLE;
}

// Идэвхтэй сэдэв. Гадаргуу бүр өнгөө зурах үедээ эндээс уншина, тиймээс Apply-ийн дараа Invalidate хангалттай.
internal static class Th {
    public static Color FG, BG, SUB, MUTED, LINE, A1, A2, A3, HOVER, HOVER2, OK, INV, ERR, DIV, WARN, SIDE, OFF, FGH, CODEBG, CODEFG, SEL, TRACK, BORDER, BUBBLE;
    public static string ThemeId = "";
    public static bool Dark;

    public static readonly Font Tiny = new Font("Segoe UI", 8.25f);
    public static readonly Font Small = new Font("Segoe UI", 9f);
    public static readonly Font SmallB = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
    public static readonly Font Ui = new Font("Segoe UI", 9.75f);
    public static readonly Font UiB = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
    public static readonly Font Body = new Font("Segoe UI", 10.5f);
    public static readonly Font BodyB = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold);
    public static readonly Font Mono = new Font("Consolas", 9.75f);
    public static readonly Font Brand = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
    public static readonly Font Hero = new Font("Segoe UI Semibold", 22f, FontStyle.Bold);
    public static readonly Font Sub = new Font("Segoe UI", 11f);

    static Color C(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); }

    public static readonly Palette[] Themes = {
        new Palette { Id = "light", Name = "Цайвар", Dark = false,
            FG = C(0x0D0D0D), BG = C(0xFFFFFF), SUB = C(0x4A4A4F), MUTED = C(0x8E8E93), LINE = C(0xE5E5E7), A1 = C(0x6E56CF), A2 = C(0x0091FF), A3 = C(0xE93D82),
            HOVER = C(0xF0F0F2), HOVER2 = C(0xE4E4E7), OK = C(0x22A06B), INV = C(0xFFFFFF), ERR = C(0xE5484D), DIV = C(0xECECEE), WARN = C(0xE2A03F), SIDE = C(0xF7F7F8),
            OFF = C(0xB0B0B5), FGH = C(0x333333), CODEBG = C(0xF6F6F7), CODEFG = C(0x1F2328), SEL = C(0xEBEBED), TRACK = C(0xD9D9DE), BORDER = C(0xD1D1D6), BUBBLE = C(0xF1F1F3) },
        new Palette { Id = "dark", Name = "Бараан", Dark = true,
            FG = C(0xF2F2F3), BG = C(0x121214), SUB = C(0xB4B4BB), MUTED = C(0x7C7C85), LINE = C(0x2A2A2F), A1 = C(0x8E7CF0), A2 = C(0x3AA0FF), A3 = C(0xF06AA0),
            HOVER = C(0x1F1F23), HOVER2 = C(0x2A2A30), OK = C(0x3DD68C), INV = C(0x0D0D0D), ERR = C(0xFF6369), DIV = C(0x222226), WARN = C(0xF5B94A), SIDE = C(0x18181B),
            OFF = C(0x55555C), FGH = C(0xD4D4D8), CODEBG = C(0x1A1A1D), CODEFG = C(0xE6E6E9), SEL = C(0x242428), TRACK = C(0x3A3A40), BORDER = C(0x3A3A40), BUBBLE = C(0x232327) },
    };

    static Th() { Apply(Themes[0].Id); }

    /// <summary>
    /// Copies the palette with this id into the live colours; an unknown id takes the first theme.
    /// </summary>
    public static void Apply(string id) {
        Palette p = Themes[0];
        foreach (Palette x in Themes) if (x.Id == id) p = x;
        ThemeId = p.Id; Dark = p.Dark;
        FG = p.FG; BG = p.BG; SUB = p.SUB; MUTED = p.MUTED; LINE = p.LINE; A1 = p.A1; A2 = p.A2; A3 = p.A3;
        HOVER = p.HOVER; HOVER2 = p.HOVER2; OK = p.OK; INV = p.INV; ERR = p.ERR; DIV = p.DIV; WARN = p.WARN; SIDE = p.SIDE;
        OFF = p.OFF; FGH = p.FGH; CODEBG = p.CODEBG; CODEFG = p.CODEFG; SEL = p.SEL; TRACK = p.TRACK; BORDER = p.BORDER; BUBBLE = p.BUBBLE;
    }
}
