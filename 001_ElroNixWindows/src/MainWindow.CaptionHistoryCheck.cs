/*
 * The caption-history check (`--smoke-mode build83`): in an isolated validation profile it signs in
 * to the mock service, plays the fixed sample through one run to its end, and checks that the
 * caption history kept that run as one finished session with its captions. Passed checks go into
 * `output + ".build83.json"`; the first failed one throws, and OnLoaded then writes `.failed`.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ElroNix.Windows;

public partial class MainWindow
{
    private async Task CaptionHistoryValidationAsync(string output)
    {
        var checks = new List<string>();
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("build83 " + name);
            checks.Add(name);
        }
        Check(IsValidation, "isolated_validation_profile");
        await RequestCodeAsync();
        await LoginAsync();
        AudioSourceBox.SelectedIndex = 0;
        _run = RunCommunicationAsync(false);
        UpdateControls();
        // The run begins its history session once the owner is settled; its id is taken then.
        var watch = Stopwatch.StartNew();
        while (_historyLibrary.ActiveId is null && !_run.IsCompleted && watch.ElapsedMilliseconds < 5000)
            await Task.Delay(25);
        var historyId = _historyLibrary.ActiveId;
        Check(historyId is not null, "run_begins_history_session");
        await _run;
        UpdateControls();
        Check(_captionEvents > 0 && _historyLibrary.ActiveId is null, "run_ends_with_captions_and_closes_session");
        // A session counts only if it is the run's own, has at least one entry and ended "finished".
        Check(_historyLibrary.Sessions.Any(s => s.Id == historyId && s.Entries.Count > 0 && s.Outcome == "finished"),
            "history_keeps_finished_session_with_captions");
        File.WriteAllText(output + ".build83.json", JsonSerializer.Serialize(new { passed = true, checks, historyId, captionEvents = _captionEvents },
            new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(output + ".passed", "Build83 caption history validation passed.");
        Close();
    }
}
