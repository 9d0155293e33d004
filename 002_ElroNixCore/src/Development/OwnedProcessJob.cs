using System.Diagnostics;

namespace ElroNix.Core.Development;

/// <summary>SKELETON: a Windows job object that kills attached processes when the app goes.</summary>
public sealed class OwnedProcessJob : IDisposable
{
    public static OwnedProcessJob? Create() => null;
    public void Attach(Process process) { }
    public void Dispose() { }
}
