using System.Diagnostics;
using System.Net;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Development;

/// <summary>
/// The local mock service process (<c>mock-backend/livesubd.exe</c>) owned by this program: started on
/// a free loopback port, tied to a kill-on-close job where Windows offers one, and ended on dispose.
/// </summary>
public sealed class LocalMockBackend : IAsyncDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private readonly Process _process;
    private readonly OwnedProcessJob? _job;
    private readonly Task _output;
    private int _disposed;

    private LocalMockBackend(Process process, OwnedProcessJob? job, BackendEndpoint endpoint, Task output)
    {
        _process = process;
        _job = job;
        _output = output;
        Endpoint = endpoint;
        ProcessId = process.Id;
    }

    public BackendEndpoint Endpoint { get; }
    public int ProcessId { get; }

    /// <summary>
    /// Starts the service at <paramref name="path"/> (its executable, or its .dll run by dotnet) and
    /// returns once it answers on the port it reports on its first output line. With
    /// <paramref name="stateFile"/>, the service keeps its accounts and logins there across restarts.
    /// </summary>
    public static async Task<LocalMockBackend> StartAsync(string path, string? stateFile = null, CancellationToken cancellation = default)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException("本地模拟后台不存在。", path);
        var dll = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        var start = new ProcessStartInfo(dll ? Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet" : path)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(path)!
        };
        if (dll) start.ArgumentList.Add(path);
        start.ArgumentList.Add("--port");
        start.ArgumentList.Add("0");
        if (stateFile is not null) { start.ArgumentList.Add("--state"); start.ArgumentList.Add(Path.GetFullPath(stateFile)); }

        var job = OwnedProcessJob.Create();
        Process? process = null;
        LocalMockBackend? backend = null;
        try
        {
            process = Process.Start(start) ?? throw new InvalidOperationException("本地模拟后台未能启动。");
            job?.Attach(process);
            var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(StartTimeout);
            var line = await process.StandardOutput.ReadLineAsync(deadline.Token);
            if (line is null)
            {
                await Task.WhenAny(errors, Task.Delay(5000, cancellation));
                var detail = errors.IsCompletedSuccessfully ? errors.Result.Trim() : "";
                throw new InvalidOperationException("本地模拟后台未能启动" + (detail.Length > 0 ? "：" + detail : "。"));
            }
            if (!line.StartsWith("LISTENING ", StringComparison.Ordinal) ||
                !Uri.TryCreate(line["LISTENING ".Length..].Trim(), UriKind.Absolute, out var address))
                throw new InvalidOperationException("本地模拟后台的启动输出无法识别。");
            var output = Task.WhenAll(errors, process.StandardOutput.ReadToEndAsync(CancellationToken.None));
            backend = new LocalMockBackend(process, job, BackendEndpoint.Loopback(address.Port), output);
            await backend.WaitAnsweringAsync(deadline.Token);
            return backend;
        }
        catch (Exception failure)
        {
            if (backend is not null) await backend.DisposeAsync();
            else
            {
                if (process is { HasExited: false }) process.Kill(true);
                process?.Dispose();
                job?.Dispose();
            }
            if (failure is OperationCanceledException && !cancellation.IsCancellationRequested)
                throw new TimeoutException("本地模拟后台启动超时，没有响应。");
            throw;
        }
    }

    /// <summary>Waits until an unauthenticated GET /v1/me is answered with 401, as the service does.</summary>
    private async Task WaitAnsweringAsync(CancellationToken cancellation)
    {
        using var http = new HttpClient(BackendTransport.CreateHandler()) { Timeout = TimeSpan.FromSeconds(5) };
        while (true)
        {
            if (_process.HasExited) throw new InvalidOperationException("本地模拟后台已退出。");
            try
            {
                using var response = await http.GetAsync(Endpoint.Resolve("/v1/me"), cancellation);
                if (response.StatusCode == HttpStatusCode.Unauthorized) return;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancellation.IsCancellationRequested) { }
            await Task.Delay(100, cancellation);
        }
    }

    /// <summary>Ends the service with everything it started and waits for it to exit.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            if (!_process.HasExited) _process.Kill(true);
            await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            await _output.WaitAsync(TimeSpan.FromSeconds(3));
        }
        finally
        {
            _job?.Dispose();
            _process.Dispose();
        }
    }
}
