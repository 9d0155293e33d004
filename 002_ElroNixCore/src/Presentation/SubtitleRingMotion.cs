/*
 * Animates a subtitle activity ring over time. Each visual dimension has its own motion track: arc
 * length, angular speed, secondary arc, secondary opacity, stroke width and three color channels.
 * Retarget aims every track at the values for a new state. Advance steps the tracks forward and
 * adds the speed track's result into Phase. Sample reads the tracks out, with clamping. While
 * Reduced is set, every track is snapped, Advance does nothing and the reported speed is zero.
 */
namespace ElroNix.Core.Presentation;

public sealed record SubtitleRingSample(
    SubtitleActivityState State,
    double Phase,
    double Length,
    double Secondary,
    double SecondaryOpacity,
    double Omega,
    double Width,
    System.Numerics.Vector3 Rgb);

/// <summary>
/// Platform-neutral time-domain ring motion.  Each animated dimension is its own
/// motion track.  Angular speed is a separate track that is added into the phase,
/// so a state or speed change never has to rescale the phase by the old speed.
/// </summary>
public sealed class SubtitleRingMotion
{
    /// <summary>
    /// Upper bound for the arc length, and the full-ring length used by states that don't orbit.
    /// </summary>
    public const double Circumference = 170.90264035528475;
    private readonly SubtitleMotionTrack _length, _omega, _secondary, _secondaryOpacity, _width;
    private readonly SubtitleMotionTrack[] _colors;

    public SubtitleActivityState State { get; private set; }
    public double Phase { get; private set; } = 17;
    public bool Reduced { get; private set; }

    public SubtitleRingMotion(SubtitleActivityState state = SubtitleActivityState.Idle)
    {
        State = state;
        _length = new(Length(state));
        _omega = new(Speed(state));
        _secondary = new(state == SubtitleActivityState.Restricted ? 20 : 0);
        _secondaryOpacity = new(state == SubtitleActivityState.Restricted ? 1 : 0);
        _width = new(state == SubtitleActivityState.Restricted ? 7 : 7.3);
        _colors = Rgb(state).Select(v => new SubtitleMotionTrack(v)).ToArray();
    }

    /// <summary>
    /// Orbit states draw a 62-long partial arc.
    /// </summary>
    static bool Orbit(SubtitleActivityState s) => s is SubtitleActivityState.Connecting or SubtitleActivityState.Waiting
        or SubtitleActivityState.Receiving or SubtitleActivityState.Stalled;
    static double Length(SubtitleActivityState s) => s switch
    {
        SubtitleActivityState.Restricted => 29,
        _ when Orbit(s) => 62,
        _ => Circumference
    };
    /// <summary>
    /// Only orbit states, Restricted and Paused spin. For example, Restricted gives 360 / 4.2 ≈
    /// 85.7, Paused gives 360 / 5.8 ≈ 62.1, and the orbit states give 360 / 3.2 = 112.5. All other
    /// states give 0.
    /// </summary>
    static double Speed(SubtitleActivityState s) => Orbit(s) || s is SubtitleActivityState.Restricted or SubtitleActivityState.Paused ? 360 / (s switch { SubtitleActivityState.Restricted => 4.2, SubtitleActivityState.Paused => 5.8, _ => 3.2 }) : 0;
    static double[] Rgb(SubtitleActivityState s)
    {
        var c = s switch
        {
            SubtitleActivityState.Paused => 0x6666FC,
            SubtitleActivityState.Waiting or SubtitleActivityState.Receiving => 0x38E58C,
            SubtitleActivityState.Stalled => 0xFFD350,
            SubtitleActivityState.Connecting => 0x66B8FF,
            SubtitleActivityState.Restricted => 0xFFAD63,
            SubtitleActivityState.Failed => 0xFF7A88,
            _ => 0x969CA8
        };
        // Splits 0xRRGGBB into channels from 0 to 1. For example, 0xFFAD63 becomes 255/255 = 1,
        // 173/255 ≈ 0.678 and 99/255 ≈ 0.388.
        return [(c >> 16 & 255) / 255.0, (c >> 8 & 255) / 255.0, (c & 255) / 255.0];
    }

    public void Retarget(SubtitleActivityState state)
    {
        if (state == State) return;
        State = state;
        // Receiving aims at rate 25 and other states at 29. Color channels use their own rate: 80
        // for Failed and 43 otherwise.
        var rate = state == SubtitleActivityState.Receiving ? 25.0 : 29;
        _length.Aim(Length(state), rate);
        _omega.Aim(Speed(state), rate);
        _secondary.Aim(state == SubtitleActivityState.Restricted ? 20 : 0, rate);
        _secondaryOpacity.Aim(state == SubtitleActivityState.Restricted ? 1 : 0, rate);
        _width.Aim(state == SubtitleActivityState.Restricted ? 7 : 7.3, rate);
        var color = Rgb(state);
        for (var i = 0; i < 3; i++) _colors[i].Aim(color[i], state == SubtitleActivityState.Failed ? 80 : 43);
        // In reduced mode a state change jumps straight to the new targets, because Advance will
        // not move them.
        if (Reduced) Snap();
    }
    public void SetReduced(bool reduced) { Reduced = reduced; if (reduced) Snap(); }
    private void Snap() { foreach (var m in new[] { _length, _omega, _secondary, _secondaryOpacity, _width }.Concat(_colors)) m.Snap(); }
    public void Advance(double dt)
    {
        // Skipping NaN, infinite or negative steps keeps Phase finite and never moving backwards.
        if (Reduced || !double.IsFinite(dt) || dt < 0) return;
        Phase += _omega.Advance(dt);
        _length.Advance(dt);
        _secondary.Advance(dt);
        _secondaryOpacity.Advance(dt);
        _width.Advance(dt);
        foreach (var c in _colors) c.Advance(dt);
    }

    /// <summary>
    /// Length, secondary, opacity and colors are clamped to their drawable ranges whatever the
    /// tracks hold; width is passed through unclamped.
    /// </summary>
    public SubtitleRingSample Sample => new(
        State,
        Phase,
        Math.Clamp(_length.Value, 0, Circumference),
        Math.Clamp(_secondary.Value, 0, 20),
        Math.Clamp(_secondaryOpacity.Value, 0, 1),
        Reduced ? 0 : _omega.Value,
        _width.Value,
        new((float)Math.Clamp(_colors[0].Value, 0, 1), (float)Math.Clamp(_colors[1].Value, 0, 1), (float)Math.Clamp(_colors[2].Value, 0, 1)));
}
