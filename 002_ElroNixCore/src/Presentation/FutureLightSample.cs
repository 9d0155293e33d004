/*
 * Holds the tuning values for one visual state as an immutable record, with per-mode presets that
 * override selected defaults and a smoothed logo opacity derived from Logo.
 */
using System.Numerics;

namespace ElroNix.Core.Presentation;

public sealed record FutureLightSample
{
    public double Amp { get; init; } = 0.07;
    public double Sat { get; init; }
    public double Speed { get; init; } = 0.13;
    public double TintMix { get; init; }
    public double Cool { get; init; }
    public double Bright { get; init; } = 0.64;
    public double Connect { get; init; }
    public double Neutral { get; init; }
    public Vector3 Tint { get; init; } = Vector3.One;
    public double Phase { get; init; } = 0.9;
    public double Logo { get; init; } = 1;
    public double Weave { get; init; }
    public double PeakA { get; init; }
    public double PeakB { get; init; }
    public double VioletCyan { get; init; }
    public double RedBlue { get; init; }

    public double LogoOpacity
    {
        get
        {
            // Maps Logo from [0.08, 1] onto [0, 1], then applies smoothstep: Logo 0.54 gives t =
            // 0.5 and opacity 0.5, and Logo 0.08 or below gives 0.
            var t = Math.Clamp((Logo - 0.08) / 0.92, 0, 1);
            return t * t * (3 - 2 * t);
        }
    }

    /// <summary>
    /// Each preset changes only the listed properties, so the rest keep the defaults above, such as
    /// Logo 1 and Phase 0.9; unmatched modes get every default.
    /// </summary>
    public static FutureLightSample Preset(FutureLightMode mode) => mode switch
    {
        FutureLightMode.Connecting => new() { Amp = 0.8, Sat = 1, Speed = 0.38, Cool = 1, Bright = 0.88, Connect = 1 },
        FutureLightMode.Mute => new() { Amp = 0.94, Speed = 0.9, Bright = 0.85, Neutral = 1 },
        FutureLightMode.Waiting => new() { Amp = 0.94, Sat = 1, Speed = 0.72, Bright = 1 },
        FutureLightMode.Recovering => new() { Amp = 1.065, Sat = 1, Speed = 0.9, Cool = 1, Bright = 1 },
        FutureLightMode.Stalled => new() { Amp = 0.34, Speed = 0.2, TintMix = 1, Bright = 0.85, Tint = new(1, 0.47f, 0.055f) },
        FutureLightMode.Error => new() { Amp = 0.12, Speed = 0.08, TintMix = 1, Bright = 0.8, Tint = new(1, 0.08f, 0.13f) },
        _ => new()
    };
}
