/*
 * Starts the Windows OpenSSH client as a local port forward, and treats the tunnel as ready only
 * once a loopback listener on the tunnel port belongs to that exact process. StartAsync first
 * checks that the port is free. It then writes the verified host key into a private known_hosts
 * pin file, held open by a read lease, and places the SSH process in a job. It polls IsUsable
 * until it succeeds, the process exits, or ten seconds pass. DisposeAsync releases the job,
 * process, output drains, lease and pin directory once.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ElroNix.Core.Development;

namespace ElroNix.Core.Connectivity;

/// <summary>
/// Owns one SSH client process and kills that exact process on dispose.
/// </summary>
public sealed class OwnedSshTunnel : IAsyncDisposable
{
	private readonly Process _process;
	private readonly OwnedProcessJob _job;
	private readonly Task _stdout;
	private readonly Task _stderr;
	private readonly FileStream _pinLease;
	private readonly string _pinDirectory;
	/// <summary>
	/// 0 while live and 1 once DisposeAsync has started; it is read and swapped atomically, so
	/// disposal runs once and IsUsable turns false.
	/// </summary>
	private int _disposed;

	private OwnedSshTunnel(Process process, OwnedProcessJob job, FileStream pinLease, string pinDirectory)
	{
		_process = process;
		_job = job;
		_pinLease = pinLease;
		_pinDirectory = pinDirectory;
		// Both redirected pipes are read from the moment the object exists, so a full pipe cannot
		// stall the SSH client.
		_stdout = DrainAsync(process.StandardOutput);
		_stderr = DrainAsync(process.StandardError);
	}

	/// <summary>
	/// Another program holding the port never counts, because the listener must be owned by this
	/// process id.
	/// </summary>
	public bool IsUsable => Volatile.Read(ref _disposed) == 0
		&& !_process.HasExited && ListenerOwnedBy(_process.Id, PrivateTunnelSettings.LocalPort);

	public static async Task<OwnedSshTunnel> StartAsync(
		PrivateTunnelSettings settings, CancellationToken cancellation = default)
	{
		var hostKey = settings.ValidateHostKey();
		var ssh = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Windows),
			"System32", "OpenSSH", "ssh.exe");
		if (!File.Exists(ssh))
			throw new InvalidOperationException("请先启用 Windows OpenSSH 客户端。");
		{ using var preflight = new System.Net.Sockets.TcpListener(
			System.Net.IPAddress.Loopback, PrivateTunnelSettings.LocalPort); // Releases before ownership verification.
			// Binding succeeds only when the port is free; the listener is disposed at the closing
			// brace, so the SSH client can bind the same port next.
			try { preflight.Start(); }
			catch (System.Net.Sockets.SocketException)
			{ throw new InvalidOperationException(
				"本机 8791 端口已被占用；未接管已有连接。"); } }

		var pinDirectory = Path.Combine(
			Path.GetTempPath(),
			"ElroNix-ssh-pin-" + Guid.NewGuid().ToString("N"));
		var pinPath = Path.Combine(pinDirectory, "known_hosts");
		var start = BuildStartInfo(settings, hostKey, pinPath);
		Process? process = null;
		OwnedSshTunnel? tunnel = null;
		FileStream? pinLease = null;
		OwnedProcessJob? job = null;
		try
		{
			Directory.CreateDirectory(pinDirectory);
			// Later connections cannot replace the pin before this SSH client reads it.
			await File.WriteAllTextAsync(pinPath, hostKey.KnownHostsLine, cancellation);
			// The lease shares the file for reading only and stays open for the tunnel's lifetime,
			// so other openers asking for write access are refused.
			pinLease = new FileStream(pinPath,
				FileMode.Open, FileAccess.Read, FileShare.Read);
			job = OwnedProcessJob.Create()
				?? throw new InvalidOperationException("无法保障私有连接的退出清理。");
			process = Process.Start(start)
				?? throw new InvalidOperationException("无法启动 SSH 客户端。");
			job.Attach(process);
			tunnel = new OwnedSshTunnel(process, job, pinLease, pinDirectory);
			var watch = Stopwatch.StartNew();
			// Polls every 100 ms for up to 10 s, about a hundred checks; an exited process or
			// cancellation ends the wait early with an exception.
			while (watch.Elapsed < TimeSpan.FromSeconds(10))
			{
				cancellation.ThrowIfCancellationRequested();
				if (process.HasExited)
					throw new InvalidOperationException(
						"SSH 连接失败。请核实本机密钥、主机指纹和服务器转发权限。");
				if (tunnel.IsUsable) return tunnel;
				await Task.Delay(100, cancellation);
			}
			throw new InvalidOperationException("SSH 连接超时；未读取账号凭据。");
		}
		catch
		{
			// Once the tunnel exists, its DisposeAsync owns all cleanup; before that, whatever was
			// created is released here by hand, and the exception is then rethrown.
			if (tunnel is not null) await tunnel.DisposeAsync();
			else
			{
				job?.Dispose();
				if (process is not null)
				{
					if (!process.HasExited) process.Kill(true);
					await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
					process.Dispose();
				}
				pinLease?.Dispose();
				if (File.Exists(pinPath)) File.Delete(pinPath);
				if (Directory.Exists(pinDirectory)) Directory.Delete(pinDirectory);
			}
			throw;
		}
	}

	internal static ProcessStartInfo BuildStartInfo(
		PrivateTunnelSettings settings, PrivateTunnelSettings.VerifiedHostKey hostKey,
		string pinPath)
	{
		var info = new ProcessStartInfo(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.Windows),
				"System32", "OpenSSH", "ssh.exe"))
		{ UseShellExecute = false, CreateNoWindow = true,
			RedirectStandardError = true, RedirectStandardOutput = true };
		// -F NUL keeps any SSH config file from adding options, and -N -T ask for forwarding only,
		// with no remote command or terminal.
		foreach (var argument in new[]
			{ "-F", "NUL", "-N", "-T", "-p", "22",
				"-i", settings.IdentityFile })
			info.ArgumentList.Add(argument);
		// Each entry becomes its own -o pair. Host-key checks use only the temporary pin file,
		// only the given key is offered, and prompts and agent forwarding are off. ssh exits if
		// the forward cannot be set up, which StartAsync sees as an exited process.
		foreach (var option in new[]
			{ "BatchMode=yes", "StrictHostKeyChecking=yes",
				"GlobalKnownHostsFile=NUL",
				"HostKeyAlgorithms=" + hostKey.Algorithms,
				"IdentitiesOnly=yes", "ForwardAgent=no", "PasswordAuthentication=no",
				"KbdInteractiveAuthentication=no", "ExitOnForwardFailure=yes",
				"ConnectTimeout=8", "ServerAliveInterval=30",
				"ServerAliveCountMax=3", "LogLevel=ERROR",
				// OpenSSH would truncate backslashes inside the -o value.
				"UserKnownHostsFile=\"" + pinPath.Replace('\\', '/') + "\"" })
		{ info.ArgumentList.Add("-o"); info.ArgumentList.Add(option); }
			// The local end binds only the loopback address, so other hosts cannot connect to the
			// tunnel.
			info.ArgumentList.Add("-L");
			info.ArgumentList.Add("127.0.0.1:8791:127.0.0.1:8787");
			info.ArgumentList.Add("admin@203.0.113.10");
		return info;
	}

	private static async Task DrainAsync(StreamReader reader)
	{
		var buffer = new char[1024];
		// Reads until end of stream, which comes when the process closes its pipe; the task then
		// completes so DisposeAsync can await it.
		while (await reader.ReadAsync(buffer.AsMemory()) > 0)
		{
			// Deliberately discard output; never echo it into logs or UI.
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Only the first caller proceeds; later or concurrent calls return at once.
		if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
		try
		{
			_job.Dispose();
			// Both waits are bounded; a timeout exception still reaches the finally block, so the
			// process, lease, pin file and directory are released either way.
			await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
			await Task.WhenAll(_stdout, _stderr).WaitAsync(TimeSpan.FromSeconds(3));
		}
		finally
		{
			_process.Dispose();
			// The lease is closed before the delete, since its open handle would keep the file
			// from being removed.
			_pinLease.Dispose();
			File.Delete(Path.Combine(_pinDirectory, "known_hosts"));
			Directory.Delete(_pinDirectory);
		}
	}

	public static bool ListenerOwnedBy(int pid, int port)
	{
		if (!OperatingSystem.IsWindows()) return false;
		const int tcpTableOwnerPidListener = 3, afInet = 2;
		uint length = 0;
		// The first call passes no buffer and only reports the needed size in length. The loop
		// allocates that size, capped at 1 MiB, and retries at most three times if the table grows
		// between calls.
		_ = GetExtendedTcpTable(IntPtr.Zero, ref length, false, afInet, tcpTableOwnerPidListener, 0);
		for (var attempt = 0; attempt < 3 && length is > 0 and <= 1_048_576; attempt++)
		{
			var capacity = length;
			var table = Marshal.AllocHGlobal((int)capacity);
			try
			{
				var result = GetExtendedTcpTable(table, ref length, false, afInet, tcpTableOwnerPidListener, 0);
				if (result == 122) continue; // Table grew; bounded retry only.
				if (result != 0) return false;
				var count = Marshal.ReadInt32(table);
				// The table is a 4-byte row count followed by 24-byte rows, so the count is
				// checked against the buffer: a 100-byte buffer allows 4 rows (4 + 96) but not 5
				// (124).
				if (count < 0 || 4L + 24L * count > capacity) return false;
				for (var i = 0; i < count; i++)
				{
					var row = table + 4 + 24 * i;
					var rawPort = Marshal.ReadInt32(row, 8);
					// The port is stored in network byte order in the low 16 bits, so its bytes
					// are swapped: port 8080 (0x1F90) is read as 0x901F and becomes 0x1F90 again.
					var hostPort = ((rawPort & 0xff) << 8) | ((rawPort >> 8) & 0xff);
					// Each row holds the state at offset 0, the local address at 4, the local port
					// at 8 and the owning process id at 20.
					if (Marshal.ReadInt32(row) == 2 // MIB_TCP_STATE_LISTEN.
						&& Marshal.ReadInt32(row, 4) == 0x0100007f // 127.0.0.1.
						&& hostPort == port && Marshal.ReadInt32(row, 20) == pid)
						return true;
				}
				return false;
			}
			finally { Marshal.FreeHGlobal(table); }
		}
		return false;
	}

	[DllImport("iphlpapi.dll")]
	private static extern uint GetExtendedTcpTable(IntPtr table, ref uint length,
		[MarshalAs(UnmanagedType.Bool)] bool order, uint family, int tableClass, uint reserved);
}
