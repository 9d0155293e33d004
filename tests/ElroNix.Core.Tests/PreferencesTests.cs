using System.Text.Json;
using ElroNix.Core.Presentation;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;

namespace ElroNix.Core.Tests;

public sealed class PreferencesTests : IDisposable
{
    readonly string _directory = Path.Combine(Path.GetTempPath(), "elronix-prefs-" + Guid.NewGuid().ToString("N"));
    string PathName => Path.Combine(_directory, "subtitle-preferences-v1.json");
    public void Dispose() { if (Directory.Exists(_directory)) Directory.Delete(_directory, true); }

    [Fact]
    public void SavedPreferencesReloadWithUnknownFieldsKept()
    {
        var file = new SubtitlePreferenceFile(PathName);
        Assert.Equal(new SubtitlePreferences(), file.Load());
        var extra = new Dictionary<string, JsonElement> { ["Later"] = JsonSerializer.SerializeToElement(7) };
        file.Save(new SubtitlePreferences { FontSize = 24, Rows = 2, Left = 10, Top = 20, FutureLightEnabled = true, Extra = extra }
            .WithFutureLightSize(150).WithTranslationModel("advanced"));
        var loaded = file.Load();
        Assert.Equal((24.0, 2, 10.0, 20.0, true, 150, "advanced"),
            (loaded.FontSize, loaded.Rows, loaded.Left!.Value, loaded.Top!.Value, loaded.FutureLightEnabled, loaded.FutureLightSizePercent, loaded.TranslationModel));
        Assert.Equal(7, loaded.Extra!["Later"].GetInt32());
        Assert.Empty(Directory.GetFiles(_directory, "*.tmp"));
    }

    [Fact]
    public void OutOfRangeValuesAreBounded()
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathName, """{"FontSize":99,"Opacity":-1,"Rows":0,"Width":10,"Height":9999,"LiveSub.futureLightSize":130,"TranslationModel":"turbo"}""");
        var loaded = new SubtitlePreferenceFile(PathName).Load();
        Assert.Equal((32.0, 0.0, 1, 360.0, 1600.0, 125, "standard"),
            (loaded.FontSize, loaded.Opacity, loaded.Rows, loaded.Width, loaded.Height, loaded.FutureLightSizePercent, loaded.TranslationModel));
        var bounded = new SubtitlePreferences { FontSize = double.NaN, Left = double.PositiveInfinity, Width = double.NaN }.Bounded();
        Assert.Equal((20.0, (double?)null, 720.0), (bounded.FontSize, bounded.Left, bounded.Width));
    }

    [Theory, InlineData("{\"FontSize\":"), InlineData("null"), InlineData("oversize")]
    public void UnreadableFileIsRefusedAndLeftInPlace(string content)
    {
        Directory.CreateDirectory(_directory);
        if (content == "oversize") content = "{\"Pad\":\"" + new string('x', 70_000) + "\"}";
        File.WriteAllText(PathName, content);
        Assert.Throws<InvalidDataException>(() => new SubtitlePreferenceFile(PathName).Load());
        Assert.Equal(content, File.ReadAllText(PathName));
    }

    [Fact]
    public void StartConfigurationAcceptsOnlyKnownChoices()
    {
        new StartConfiguration().Validate();
        new StartConfiguration("ja", "en").Validate();
        new StartConfiguration("auto", "yue", "advanced").Validate();
        foreach (var bad in new StartConfiguration[] { new("auto", "xx"), new("xx", "zh"), new("auto", "zh", "turbo"), new("en", "zh", "advanced") })
            Assert.Equal("invalid_start", Assert.Throws<BackendException>(bad.Validate).Code);
    }
}
