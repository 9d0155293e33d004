/*
 * Loads and saves the tunnel settings as a small JSON object with exactly four fields. Load
 * returns null when the file is absent. It rejects files that are oversized or too deeply nested,
 * have unknown or repeated names, a version other than 1, bad strings or relative paths. Save
 * validates the settings, writes a temporary file and moves it over the target.
 */
using System.Text.Json;

namespace ElroNix.Core.Connectivity;

/// <summary>
/// Reads and writes only certificate-free connection metadata.
/// </summary>
public sealed class PrivateConnectionFile
{
	/// <summary>
	/// The 16 KiB limit applies both to the file read and to the serialized output.
	/// </summary>
	private const int MaximumBytes = 16 * 1024; private readonly string _path;

	public PrivateConnectionFile(string path) => _path = Path.GetFullPath(path);

	public PrivateTunnelSettings? Load()
	{
		if (!File.Exists(_path)) return null;
		using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
		if (stream.Length > MaximumBytes) throw Invalid();
		using var document = JsonDocument.Parse(stream,
			new JsonDocumentOptions { MaxDepth = 3 });
		var root = document.RootElement;
		// Read is only called after the name check below has proved that all four keys exist; it
		// accepts non-empty strings of up to 4096 chars without NUL, CR or LF.
		string Read(string key) =>
			root.GetProperty(key) is { ValueKind: JsonValueKind.String } property
			&& property.GetString() is { Length: > 0 and <= 4096 }
				&& property.GetString()!.IndexOfAny(['\0', '\r', '\n']) < 0
			? property.GetString()! : throw Invalid();
		if (root.ValueKind != JsonValueKind.Object) throw Invalid();
		var names = new HashSet<string>(StringComparer.Ordinal);
		foreach (var property in root.EnumerateObject())
		{
			// The parsed document keeps repeated keys, so a duplicate is caught here when Add
			// returns false on its second occurrence.
			if (!names.Add(property.Name)
				|| property.Name is not ("version"
				or "identity_file" or "known_hosts_file" or "host_fingerprint"))
				throw Invalid();
		}
		if (names.Count != 4 || root.GetProperty("version").TryGetInt32(out var version) == false
			|| version != 1)
			throw Invalid();
		var settings = new PrivateTunnelSettings(
			Read("identity_file"), Read("known_hosts_file"), Read("host_fingerprint"));
		if (!Path.IsPathFullyQualified(settings.IdentityFile)
			|| !Path.IsPathFullyQualified(settings.KnownHostsFile)) throw Invalid();
		return settings;
	}

	public void Save(PrivateTunnelSettings settings)
	{
		settings.Validate();
		var bytes = JsonSerializer.SerializeToUtf8Bytes(new
		{
			version = 1, identity_file = settings.IdentityFile,
			known_hosts_file = settings.KnownHostsFile,
			host_fingerprint = settings.HostFingerprint
		});
		if (bytes.Length > MaximumBytes) throw Invalid();
		Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
		// The data goes to a uniquely named temp file, is flushed to disk and then moved over the
		// target, so readers see the old or the new file whole; after a successful move the delete
		// in finally finds nothing to remove.
		var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{ output.Write(bytes); output.Flush(true); }
			File.Move(temp, _path, true);
		}
		finally { File.Delete(temp); }
	}

	private static InvalidOperationException Invalid() =>
		new("本机连接配置无效，请重新选择文件并核实服务器指纹。");
}
