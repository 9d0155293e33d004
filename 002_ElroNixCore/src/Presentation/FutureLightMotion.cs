namespace ElroNix.Core.Presentation;

/// <summary>
/// Platform-neutral time model of the status light.  Every dimension of
/// <see cref="FutureLightSample"/> glides as its own motion track toward the preset of the
/// current mode; the phase integrates the speed track so it never runs backwards.  Each caption
/// receipt of the current session adds a decaying bump (PeakA/PeakB alternate, Weave sums the
/// recent activity); while listening it also moves the palette.  Reduced motion snaps.
/// </summary>
public sealed class FutureLightMotion
{
    const double Rate = 8, PaletteRate = 12, PeakDecay = 6, WeaveDecay = 1.5;
    private readonly SubtitleMotionTrack _amp, _sat, _speed, _tintMix, _cool, _bright, _connect, _neutral, _logo, _violetCyan, _redBlue;
    private readonly SubtitleMotionTrack[] _tint, _tracks;
    private double _last, _phase, _peakA, _peakB, _weave;
    private bool _reduced;

    public FutureLightMode Mode { get; private set; }
    public string Session { get; private set; } = "";
    public int Received { get; private set; }

    /// <param name="now">Clock reading in seconds.</param>
    /// <param name="mode">Starting mode; null starts on the wordmark (<see cref="FutureLightMode.Logo"/>).</param>
    public FutureLightMotion(double now, FutureLightMode? mode = null)
    {
        _last = now;
        Mode = mode ?? FutureLightMode.Logo;
        var start = Target(Mode);
        _phase = start.Phase;
        _amp = new(start.Amp); _sat = new(start.Sat); _speed = new(start.Speed); _tintMix = new(start.TintMix);
        _cool = new(start.Cool); _bright = new(start.Bright); _connect = new(start.Connect); _neutral = new(start.Neutral);
        _logo = new(start.Logo); _violetCyan = new(0); _redBlue = new(0);
        _tint = [new(start.Tint.X), new(start.Tint.Y), new(start.Tint.Z)];
        _tracks = [_amp, _sat, _speed, _tintMix, _cool, _bright, _connect, _neutral, _logo, _violetCyan, _redBlue, .. _tint];
    }

    static FutureLightSample Target(FutureLightMode mode) => FutureLightSample.Preset(mode) with { Logo = mode == FutureLightMode.Logo ? 1 : 0 };

    static bool Resting(FutureLightMode mode) => mode is FutureLightMode.Off or FutureLightMode.Idle or FutureLightMode.Logo or FutureLightMode.Paused;

    /// <summary>True when the light shows a still image: a resting mode with every glide and bump finished.</summary>
    public bool SettledIdle => Resting(Mode) && _peakA == 0 && _peakB == 0 && _weave == 0 &&
        _tracks.All(t => t.Value == t.Target && t.Velocity == 0);

    public FutureLightSample Sample => new()
    {
        Amp = Math.Max(0, _amp.Value), Sat = Math.Clamp(_sat.Value, 0, 1), Speed = Math.Max(0, _speed.Value),
        TintMix = Math.Clamp(_tintMix.Value, 0, 1), Cool = Math.Clamp(_cool.Value, 0, 1), Bright = Math.Max(0, _bright.Value),
        Connect = Math.Clamp(_connect.Value, 0, 1), Neutral = Math.Clamp(_neutral.Value, 0, 1),
        Tint = new((float)Math.Clamp(_tint[0].Value, 0, 1), (float)Math.Clamp(_tint[1].Value, 0, 1), (float)Math.Clamp(_tint[2].Value, 0, 1)),
        Phase = _phase, Logo = Math.Clamp(_logo.Value, 0, 1), Weave = _weave, PeakA = _peakA, PeakB = _peakB,
        VioletCyan = Math.Clamp(_violetCyan.Value, 0, 1), RedBlue = Math.Clamp(_redBlue.Value, 0, 1)
    };

    public void Advance(double now, bool reduced)
    {
        var dt = now - _last;
        _last = now;
        _reduced = reduced;
        if (reduced) { Snap(); return; }
        if (!double.IsFinite(dt) || dt <= 0) return;
        // A settled light holds its phase, so a clock that restarts after a pause does not jump.
        var settled = SettledIdle;
        var phase = _speed.Advance(dt);
        if (!settled) _phase += Math.Max(0, phase);
        foreach (var track in _tracks)
        {
            if (track != _speed) track.Advance(dt);
            if (Math.Abs(track.Value - track.Target) < 1e-4 && Math.Abs(track.Velocity) < 1e-3) track.Snap();
        }
        _peakA = Decay(_peakA, PeakDecay, dt); _peakB = Decay(_peakB, PeakDecay, dt); _weave = Decay(_weave, WeaveDecay, dt);
    }

    static double Decay(double value, double rate, double dt) { value *= Math.Exp(-rate * dt); return Math.Abs(value) < 1e-3 ? 0 : value; }

    public void SetMode(FutureLightMode mode)
    {
        if (mode == Mode) return;
        Mode = mode;
        var target = Target(mode);
        _amp.Aim(target.Amp, Rate); _sat.Aim(target.Sat, Rate); _speed.Aim(target.Speed, Rate); _tintMix.Aim(target.TintMix, Rate);
        _cool.Aim(target.Cool, Rate); _bright.Aim(target.Bright, Rate); _connect.Aim(target.Connect, Rate);
        _neutral.Aim(target.Neutral, Rate); _logo.Aim(target.Logo, Rate);
        _tint[0].Aim(target.Tint.X, Rate); _tint[1].Aim(target.Tint.Y, Rate); _tint[2].Aim(target.Tint.Z, Rate);
        // The palette belongs to live captions only; any other mode drops it at once.
        if (mode != FutureLightMode.Listening) { _violetCyan.Aim(0, PaletteRate); _redBlue.Aim(0, PaletteRate); _violetCyan.Snap(); _redBlue.Snap(); }
        if (_reduced) Snap();
    }

    public void BeginSession(string id)
    {
        Session = id;
        Received = 0;
    }

    /// <summary>Counts a caption receipt of the current session and, unless it is historical or motion is reduced, bumps the light.</summary>
    public void Subtitle(FutureLightReceipt receipt)
    {
        if (receipt.Session != Session) return;
        Received++;
        if (receipt.Historical || _reduced) return;
        if (receipt.Sequence % 2 == 1) _peakA = 1; else _peakB = -1;
        _weave = Math.Min(1, _weave + 0.25);
        if (Mode != FutureLightMode.Listening) return;
        // Live receipts cycle neutral → violet-cyan → red-blue.
        var palette = (int)(receipt.Sequence % 3);
        _violetCyan.Aim(palette == 1 ? 1 : 0, PaletteRate);
        _redBlue.Aim(palette == 2 ? 1 : 0, PaletteRate);
    }

    private void Snap()
    {
        foreach (var track in _tracks) track.Snap();
        _peakA = _peakB = _weave = 0;
    }
}
