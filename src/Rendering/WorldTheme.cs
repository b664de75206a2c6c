using System.Windows.Media;

namespace MartianMortars.Rendering;

/// <summary>
/// Colors that define the mood of a body: sky, ground, craters and damage effects.
/// </summary>
public sealed record WorldTheme(
    Color SkyTop, Color SkyBottom,
    Color SurfaceLight, Color SurfaceMid, Color SurfaceDark,
    Color Crater, Color Trail,
    Color Haze, double HazeStrength,
    Color Nebula)
{
    /// <summary>
    /// Built once on first use and shared by all callers; the record's properties are init-only, so
    /// derive variants with a `with` expression.
    /// </summary>
    public static WorldTheme Mars { get; } = new(
        SkyTop: Color.FromRgb(5, 3, 10),
        SkyBottom: Color.FromRgb(59, 22, 14),
        SurfaceLight: Color.FromRgb(232, 148, 90),
        SurfaceMid: Color.FromRgb(193, 86, 43),
        SurfaceDark: Color.FromRgb(78, 26, 12),
        Crater: Color.FromRgb(110, 36, 16),
        Trail: Color.FromRgb(255, 176, 112),
        Haze: Color.FromRgb(255, 154, 90),
        HazeStrength: 0.45,
        Nebula: Color.FromRgb(154, 58, 138));
}
