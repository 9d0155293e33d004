/*
 * Start with Windows: the current user's Run value `"<exe>" --start-in-tray`. Read tells whether
 * the value is absent, this program's own, or another installation's; another installation's value
 * is never overwritten or removed. Self-checks use an isolated Run key under the validation
 * profile instead of the real one.
 */
using Microsoft.Win32;

namespace ElroNix.Platform.Windows;

public enum StartupRegistrationState { Disabled, EnabledByCurrentValidApplication, EnabledByOtherInstallation }

public sealed class StartupRegistration
{
    public const string ValueName = "ElroNix";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _key, _command;

    /// <exception cref="ArgumentException">The path is not a full path that a Run value can quote.</exception>
    public StartupRegistration(string executablePath) : this(executablePath, RunKey) { }
    public StartupRegistration(string executablePath, Guid validationProfile) : this(executablePath, ValidationKeyPath(validationProfile)) { }
    private StartupRegistration(string executablePath, string key)
    {
        if (!Path.IsPathFullyQualified(executablePath) || executablePath.Contains('"'))
            throw new ArgumentException("A full executable path is required.", nameof(executablePath));
        _key = key;
        _command = $"\"{Path.GetFullPath(executablePath)}\" --start-in-tray";
    }

    /// <summary>The isolated Run key (under HKCU) of a validation profile.</summary>
    public static string ValidationKeyPath(Guid validationProfile) => $@"Software\ElroNixWindowsValidation\{validationProfile:N}\Run";

    public StartupRegistrationState Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_key);
        return key?.GetValue(ValueName) switch
        {
            null => StartupRegistrationState.Disabled,
            string value when string.Equals(value, _command, StringComparison.OrdinalIgnoreCase) => StartupRegistrationState.EnabledByCurrentValidApplication,
            _ => StartupRegistrationState.EnabledByOtherInstallation
        };
    }

    /// <exception cref="InvalidOperationException">The Run value belongs to another installation.</exception>
    public void SetEnabled(bool enabled)
    {
        var state = Read();
        if (state == StartupRegistrationState.EnabledByOtherInstallation)
            throw new InvalidOperationException("The startup value belongs to another installation.");
        if (enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(_key);
            key.SetValue(ValueName, _command);
        }
        else if (state == StartupRegistrationState.EnabledByCurrentValidApplication)
        {
            using var key = Registry.CurrentUser.OpenSubKey(_key, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
