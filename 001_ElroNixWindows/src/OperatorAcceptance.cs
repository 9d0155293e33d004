/*
 * Turns the operator-test command line into one run object, holds a report for it and writes that
 * report to disk as indented JSON. Parse reads flags through MainWindow.Argument and returns null
 * when the mode flag is absent. It throws when the mode is unknown or is combined with validation
 * or maintenance flags. AdmitCaptureFrame counts frames atomically up to a fixed cap, and each
 * Write turns that count into AdmittedAudioMs. RecordCapture and direct edits to Report fill the
 * other fields. Write can run again at later stages, because each call replaces the report from a
 * pending sibling file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using ElroNix.Audio.Windows;
using ElroNix.Core;

namespace ElroNix.Windows;

// One-run-per-process operator acceptance mode.  The operator supplies a
// fresh absolute JSON report path and a GUID profile id.  The report is
// written to a pending file and then moved over the report path whole.
internal sealed class OperatorAcceptance
{
    /// <summary>
    /// Changed only through CompareExchange in AdmitCaptureFrame and read with Volatile.Read, so it
    /// never rises above 100.
    /// </summary>
    private int _admittedFrames;
    internal bool Real { get; }
    internal string ProfileId { get; }
    internal string ReportPath { get; }
    internal OperatorReport Report { get; }

    private OperatorAcceptance(bool real, string id, string report)
    {
        Real = real; ProfileId = id; ReportPath = report;
        Report = new OperatorReport {
            Mode = real ? "private-real-20s" : "offline-hardware",
            Version = ProductBrand.Version
        };
    }

    internal static OperatorAcceptance? Parse()
    {
        string? mode = MainWindow.Argument("--operator-main-test");
        if (mode == null) return null;
        // && binds tighter than ||, so this throws for an unknown mode or for any of the
        // conflicting flags.
        if (mode != "offline-hardware" && mode != "private-real-20s" ||
            MainWindow.Argument("--validation-profile") != null ||
            MainWindow.Argument("--private-account-start") != null ||
            MainWindow.Argument("--prepare-private-identity") != null ||
            MainWindow.Argument("--smoke-output") != null ||
            MainWindow.Argument("--security-step") != null ||
            MainWindow.Argument("--private-entry-output") != null)
        {
            throw new InvalidOperationException(
                "Operator mode cannot combine validation or private maintenance.");
        }
        string? id = MainWindow.Argument("--operator-profile");
        // Format "N" accepts only 32 hex digits with no hyphens or braces, so a hyphenated GUID is
        // rejected.
        if (id == null || !Guid.TryParseExact(id, "N", out _))
            throw new InvalidOperationException("Operator profile must be fresh.");
        string? report = MainWindow.Argument("--operator-report")
            ?? throw new InvalidOperationException("Operator report required.");
        return new OperatorAcceptance(mode == "private-real-20s", id,
            FreshReportPath(report));
    }

    internal static string FreshReportPath(string supplied)
    {
        // Rejects relative paths and drive-relative forms such as "C:report.json", which
        // GetFullPath would otherwise resolve against the current directory.
        if (!Path.IsPathFullyQualified(supplied))
            throw new InvalidOperationException("Absolute operator report required.");
        string path = Path.GetFullPath(supplied);
        // The extension test ignores case, so "RUN.JSON" passes. A path that already names a file
        // is refused, so an earlier report is never reused.
        if (!string.Equals(Path.GetExtension(path), ".json",
                StringComparison.OrdinalIgnoreCase) || File.Exists(path)) {
            throw new InvalidOperationException("A fresh JSON report required.");
        }
        // create the parent while refusing an existing reparse ancestor
        for (DirectoryInfo? d = new(Path.GetDirectoryName(path)!);
             d != null; d = d.Parent) {
            // The walk runs from the report's parent up to the root. Directories that do not exist
            // yet are skipped here and created below.
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) {
                throw new InvalidOperationException("Operator report cannot traverse a reparse point.");
            }
        }
        // Creates every missing level of the parent; it does nothing when the parent already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    // exactly twenty seconds = one hundred unique 200 ms frames.  The
    // interlocked compare-and-exchange admits each retained frame once.
    internal bool AdmitCaptureFrame()
    {
        for (;;) {
            // Each pass reads a snapshot. If another caller changed the count before the exchange,
            // CompareExchange returns a different value and the loop retries.
            int current = Volatile.Read(ref _admittedFrames);
            // Worked case: a snapshot of 99 is exchanged to 100 and admitted. Every later call
            // sees 100 and is refused.
            if (current >= 100) return false;
            if (Interlocked.CompareExchange(ref _admittedFrames, current + 1, current)
                == current) return true;
        }
    }

    // the capture's input format, as the device delivers it before the
    // conversion to 16 kHz mono PCM16.
    internal void RecordCapture(CaptureStatistics statistics)
    {
        Report.InputSampleRate = statistics.InputSampleRate;
        Report.InputChannels = statistics.InputChannels;
        Report.InputBits = statistics.InputBits;
    }

    internal void Write(string status, string stage)
    {
        Report.Status = status; Report.Stage = stage;
        // At the cap this is 100 × 200 = 20000 ms, the twenty seconds of the private run.
        Report.AdmittedAudioMs = Volatile.Read(ref _admittedFrames) * 200;
        // For "D:\r\a.json" the temporary file is "D:\r\a.json.pending". It sits in the same
        // directory, so the move stays on one volume.
        string temp = ReportPath + ".pending";
        File.WriteAllText(temp, JsonSerializer.Serialize(Report, new JsonSerializerOptions {
            WriteIndented = true
        }));
        // Overwrite is true because the report written by an earlier Write already occupies
        // ReportPath.
        File.Move(temp, ReportPath, true);
    }

    // keep only the known error vocabulary so no arbitrary service or
    // provider message reaches the report.
    internal static string FixedError(string code)
    {
        // Any code outside this list, including an empty string, becomes "operator_check_failed".
        return code switch {
            "session_active" or "login_required" or "service_paused"
            or "quota_exhausted" or "capture_overrun" or "connection_unavailable"
            or "private_account_in_use" or "connection_timeout" or "device_unavailable"
            or "recovery_exhausted" or "private_connection_lost"
            or "private_configuration_required" or "no_output_device"
            or "unauthorized" or "service_busy" => code,
            _ => "operator_check_failed"
        };
    }
}

/// <summary>
/// Serialized with default System.Text.Json options, so keys keep these PascalCase names. Defaults
/// describe a run that has just started: Status "running", Stage "startup", and the two isolation
/// flags true.
/// </summary>
internal sealed class OperatorReport
{
    public string Version { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Status { get; set; } = "running";
    public string Stage { get; set; } = "startup";
    public string ErrorCode { get; set; } = "";
    public bool HardwareAudio { get; set; } = true;
    public bool UiDataIsolated { get; set; } = true;
    public bool ScriptedCaptureInjected { get; set; }
    public bool PrivateConnectionPassed { get; set; }
    public bool SavedLoginRestored { get; set; }
    public int ReadySessions { get; set; }
    public int CaptureRuns { get; set; }
    public int CaptureRunsStopped { get; set; }
    public int InputSampleRate { get; set; }
    public int InputChannels { get; set; }
    public int InputBits { get; set; }
    public long AdmittedAudioMs { get; set; }
    public long SentAudioMs { get; set; }
    public long ConfirmedUsedMs { get; set; }
    /// <summary>
    /// Nullable, so it is written as JSON null until a value is set.
    /// </summary>
    public long? AccountDeltaMs { get; set; }
    public int CaptionEvents { get; set; }
    public int ChineseCaptionEvents { get; set; }
    public int FinalCaptionEvents { get; set; }
    public bool MockDetected { get; set; }
    public bool CaptionVisible { get; set; }
    public bool FutureLightReceived { get; set; }
    public bool BubbleReceived { get; set; }
    public bool PauseClosedCaptureAndSocket { get; set; }
    public bool PauseQuotaStable { get; set; }
    public bool ResumeFreshSession { get; set; }
    public int AutomaticRecoveries { get; set; }
    public bool StopAcknowledged { get; set; }
    public bool DisconnectedWithoutLogout { get; set; }
    public bool AudioOrCaptionTextInReport { get; set; }
    public bool SemanticAccuracyVerified { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// Starts empty; the code shown never adds to it.
    /// </summary>
    public List<string> Checks { get; set; } = new();
}
