/*
 * The application. It reads the launch arguments (profile, start in the tray, operator acceptance,
 * readiness report), places the profile's folders under %LOCALAPPDATA%, keeps one instance per
 * profile and shows the main window. A second launch of the same profile brings the first
 * instance's main window forward and exits; a second launch at sign-in (--start-in-tray) just exits.
 */
using System.Windows;

namespace ElroNix.Windows;

public partial class App : Application
{
    private readonly ManualResetEvent _released = new(false);
    private EventWaitHandle? _instance;
    private Task _activations = Task.CompletedTask;

    /// <summary>"validation-&lt;guid&gt;" for --validation-profile, "operator-&lt;guid&gt;" for operator acceptance, else "default".</summary>
    internal string Profile { get; private set; } = "default";
    internal string ProfileDirectory { get; private set; } = "";
    internal string PrivateAccountDirectory { get; private set; } = "";
    /// <summary>Launched by the Run key (--start-in-tray): the main window goes to the tray as it loads.</summary>
    internal bool StartupLaunch { get; private set; }
    /// <summary>Path of the readiness report the main window writes once it is ready (--private-entry-output).</summary>
    internal string? MainReadyReport { get; private set; }
    internal OperatorAcceptance? OperatorAcceptance { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartupLaunch = Environment.GetCommandLineArgs().Contains("--start-in-tray", StringComparer.Ordinal);
        MainReadyReport = ElroNix.Windows.MainWindow.Argument("--private-entry-output");
        try { OperatorAcceptance = OperatorAcceptance.Parse(); }
        catch (InvalidOperationException refused)
        {
            MessageBox.Show(refused.Message, "ElroNix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        Profile = ElroNix.Windows.MainWindow.Argument("--validation-profile") is { } validation
            ? "validation-" + Guid.ParseExact(validation, "N").ToString("N")
            : OperatorAcceptance is { } acceptance ? "operator-" + acceptance.ProfileId : "default";
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElroNixWindows");
        ProfileDirectory = Path.Combine(root, "Profiles", Profile);
        PrivateAccountDirectory = Path.Combine(root, "PrivateAccounts", Profile);

        // The named event exists while the first instance holds it; a later launch only signals it.
        _instance = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ElroNix.Windows." + Profile, out var first);
        if (!first)
        {
            if (!StartupLaunch) _instance.Set();
            _instance.Dispose(); _instance = null;
            Shutdown();
            return;
        }
        var instance = _instance;
        _activations = Task.Run(() => { while (WaitHandle.WaitAny([instance, _released]) == 0) Dispatcher.InvokeAsync(ActivateMain); });
        var main = new ElroNix.Windows.MainWindow();
        MainWindow = main;
        main.Show();
    }

    /// <summary>Brings the main window forward for a second launch, the same steps as the tray's restore.</summary>
    private void ActivateMain()
    {
        if (_released.WaitOne(0) || MainWindow is not ElroNix.Windows.MainWindow main) return;
        main.NoteActivation();
        main.Show();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
    }

    /// <summary>
    /// Stops listening for second launches and gives up the instance, so a new launch can start. It
    /// always yields to the dispatcher, so the main window's second Close never runs inside its
    /// own Closing event.
    /// </summary>
    internal async Task ReleaseInstanceAsync()
    {
        _released.Set();
        await _activations.ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext | ConfigureAwaitOptions.ForceYielding);
        _instance?.Dispose();
        _instance = null;
    }
}
