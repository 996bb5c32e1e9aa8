using System.Drawing;

namespace TallyBarcodeBridge.SaathiStaff.App.Forms;

/// <summary>The staff program's colours and fonts.</summary>
internal static class Theme
{
    /// <summary>
    /// All colours are fully opaque RGB values.
    /// </summary>
    public static readonly Color Bg = Color.FromArgb(245, 247, 250);
    public static readonly Color TextFg = Color.FromArgb(28, 36, 48);
    public static readonly Color MutedFg = Color.FromArgb(100, 110, 125);
    public static readonly Color CardBg = Color.White;
    public static readonly Color CardBorder = Color.FromArgb(218, 224, 232);
    public static readonly Color Accent = Color.FromArgb(24, 100, 190);
    public static readonly Color AccentSoft = Color.FromArgb(232, 241, 252);
    public static readonly Color Green = Color.FromArgb(30, 140, 80);
    public static readonly Color HeaderFg = Color.White;
    public static readonly Color BrandDeep = Color.FromArgb(12, 44, 84);
    public static readonly Color BrandMid = Color.FromArgb(19, 82, 140);
    public static readonly Color BrandBlue = Color.FromArgb(33, 120, 200);
    /// <summary>
    /// Ordered darkest first.
    /// </summary>
    public static readonly Color[] Palette = { BrandDeep, BrandMid, BrandBlue };

    /// <summary>
    /// These fonts are shared statics, so no control may dispose one; every other user would break.
    /// </summary>
    public static readonly Font BodyFont = new("Segoe UI", 10f);
    public static readonly Font H1Font = new("Segoe UI Semibold", 16f);
    public static readonly Font HeaderFont = new("Segoe UI Semibold", 12f);
    public static readonly Font NavGroupFont = new("Segoe UI Semibold", 9.75f);
    public static readonly Font BrandSubFont = new("Segoe UI", 9f);
    /// <summary>
    /// If this font family is missing, GDI+ quietly substitutes a default font and the emoji may
    /// not draw.
    /// </summary>
    public static readonly Font TileIconFont = new("Segoe UI Emoji", 24f);
    public static readonly Font TileTitleFont = new("Segoe UI Semibold", 12f);
}
