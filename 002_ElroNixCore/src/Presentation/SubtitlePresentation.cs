/*
 * Lays out a subtitle caption bubble and its marker inside a window, saves subtitle preferences as
 * JSON, and eases values toward targets with critically damped motion. SubtitleLayoutGeometry
 * takes the window size and text measurements and returns fixed positions. SubtitlePreferenceFile
 * passes preferences through Bounded on both load and save, so out-of-range values are clamped at
 * each step. SubtitleMotionTrack is driven by calling Aim whenever the target changes and Advance
 * once per time step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElroNix.Core.Presentation;

public sealed record SubtitleGeometry(
    double CaptionX, double CaptionY, double BubbleWidth, double BubbleHeight,
    double MarkerX, double MarkerY, double MarkerWidth, double MarkerHeight,
    double TextWidth, double LineHeight);

public static class SubtitleLayoutGeometry
{
    /// <summary>
    /// Example: width 720, height 200, lineHeight 30, rows 3 gives textWidth 646, bubbleHeight 98
    /// and captionY 88. Without future, the 24×24 marker sits at (14, 95), centred on the first
    /// line. With future, the marker moves to x 44 and sits just above the bubble.
    /// </summary>
    public static SubtitleGeometry Calculate(double width, double height, double lineHeight, int rows,
        double measuredWidth, bool future, int futureSize = 100)
    {
        var textWidth = Math.Max(1.0, width - 44 - 14 - 16);
        var bubbleHeight = rows * lineHeight + 8;
        var captionY = Math.Max(36, height - 14 - bubbleHeight);
        return new(44, captionY,
            Math.Min(textWidth, Math.Max(1.0, measuredWidth)) + 16, bubbleHeight,
            future ? 44 : 14,
            future ? captionY - FutureLightLayout.Height(futureSize) - 2 : captionY + 4 + (lineHeight - 24) / 2,
            future ? FutureLightLayout.Width(futureSize) : 24,
            future ? FutureLightLayout.Height(futureSize) : 24, textWidth, lineHeight);
    }
}
public sealed class SubtitlePreferenceFile(string path)
{
    /// <summary>
    /// A missing file yields defaults. A file over 64 KiB, or JSON that reads as null or fails to
    /// parse, raises InvalidDataException and leaves the file untouched.
    /// </summary>
    public SubtitlePreferences Load() { if (!File.Exists(path)) return new(); if (new FileInfo(path).Length > 65536) throw new InvalidDataException("字幕偏好文件过大；原文件已保留。");
        try { return (JsonSerializer.Deserialize<SubtitlePreferences>(File.ReadAllText(path)) ?? throw new JsonException()).Bounded(); }
        catch (JsonException ex) { throw new InvalidDataException("字幕偏好无法读取；原文件已保留。", ex); } }
    /// <summary>
    /// The preferences are written to a uniquely named sibling temp file and then moved over the
    /// target. A failed write therefore leaves the old file in place, and finally removes any
    /// leftover temp file.
    /// </summary>
    public void Save(SubtitlePreferences preferences) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(preferences.Bounded(),
            new JsonSerializerOptions { WriteIndented = true })); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); } }
}

public sealed record SubtitlePreferences
{
    public int Version { get; init; } = 1;
    public bool FutureLightEnabled { get; init; }
    public bool FontAutomatic { get; init; }
    public bool WidthAutomatic { get; init; }
    public bool LightAutomatic { get; init; }
    public bool RecommendationsInitialized { get; init; }
    /// <summary>
    /// The raw element is kept so that whatever the file held is written back unchanged. An unset
    /// element is omitted on save.
    /// </summary>
    [JsonPropertyName("LiveSub.futureLightSize"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public JsonElement FutureLightSizeValue { get; init; }
    /// <summary>
    /// Any value that is not an Int32 number reads as 100.
    /// </summary>
    [JsonIgnore]
    public int FutureLightSizePercent => FutureLightSizeValue.ValueKind == System.Text.Json.JsonValueKind.Number &&
        FutureLightSizeValue.TryGetInt32(out var value) ? FutureLightLayout.Normalize(value) : 100;
    public SubtitlePreferences WithFutureLightSize(int percent) => this with { FutureLightSizeValue = JsonSerializer.SerializeToElement(FutureLightLayout.Normalize(percent)) };
    [JsonPropertyName("TranslationModel"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public JsonElement TranslationModelValue { get; init; }
    /// <summary>
    /// Any value other than the string "advanced" reads as "standard".
    /// </summary>
    [JsonIgnore]
    public string TranslationModel => TranslationModelValue.ValueKind == JsonValueKind.String &&
        TranslationModelValue.GetString() is "advanced" ? "advanced" : "standard";
    public SubtitlePreferences WithTranslationModel(string model) => this with { TranslationModelValue = JsonSerializer.SerializeToElement(model == "advanced" ? "advanced" : "standard") };
    public bool DoubleClickAdjust { get; init; } = true;
    public double FontSize { get; init; } = 20.0;
    public double Opacity { get; init; } = 0.72;
    public int Rows { get; init; } = 3;
    public bool ShowSource { get; init; }
    public double? Left { get; init; }
    public double? Top { get; init; }
    public double Width { get; init; } = 720.0;
    public double Height { get; init; } = 200.0;
    /// <summary>
    /// Unknown JSON properties are collected here and written back on save, so they survive a
    /// load/save round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
    /// <summary>
    /// Each finite value is clamped to its range, and non-finite values fall back to their
    /// defaults. For example, FontSize 40 becomes 32 and NaN becomes 20. Non-finite Left or Top
    /// becomes null. Version and Extra pass through untouched.
    /// </summary>
    public SubtitlePreferences Bounded() => this with { FontSize = double.IsFinite(FontSize) ? Math.Clamp(FontSize, 14, 32) : 20,
        Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, 0, 1) : 0.72, Rows = Math.Clamp(Rows, 1, 6),
        Left = Left is double left && double.IsFinite(left) ? left : null,
        Top = Top is double top && double.IsFinite(top) ? top : null,
        Width = double.IsFinite(Width) ? Math.Clamp(Width, 360, 2400) : 720,
        Height = double.IsFinite(Height) ? Math.Clamp(Height, 190, 1600) : 200 };
}
public sealed class SubtitleMotionTrack
{
    private double _rate;
    public SubtitleMotionTrack(double value) { Value = value; Target = value; _rate = 25; }
    public double Value { get; private set; }
    public double Velocity { get; private set; }
    public double Target { get; private set; }
    public void Aim(double target, double rate) { Target = target; _rate = rate; }
    /// <summary>
    /// This is the exact critically damped step, x(t) = T + (e + (v0 + r·e)·t)·e^(−rt), where e =
    /// Value − Target. It returns the integral of position over dt rather than the new position.
    /// </summary>
    public double Advance(double dt)
    {
        var rate = _rate;
        var error = Value - Target;
        var velocity = Velocity + rate * error;
        var decay = Math.Exp(-rate * dt);
        var offset = Target * dt + error * (1 - decay) / rate +
            velocity * (1 - decay * (1 + rate * dt)) / (rate * rate);
        Value = Target + (error + velocity * dt) * decay;
        Velocity = (Velocity - rate * velocity * dt) * decay;
        return offset;
    }
    /// <summary>
    /// Jumps straight to the target and stops all motion.
    /// </summary>
    public void Snap() { Value = Target; Velocity = 0; }
}
