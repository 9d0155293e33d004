/*
 * The SSH key pair this machine uses for the private backend, kept in its own folder
 * (<PrivateAccountDirectory>/identity-v1). PrepareAsync creates an Ed25519 pair with the system's
 * ssh-keygen while holding prepare.lock; the fingerprint is the form PrivateTunnelSettings pins.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace ElroNix.Core.Connectivity;

public sealed class ProtectedSshIdentity(string directory)
{
    private readonly string _directory = Path.GetFullPath(directory);

    public string IdentityPath => Path.Combine(_directory, "id_ed25519");
    public string PublicKeyPath => IdentityPath + ".pub";
    public bool IsPrepared => File.Exists(IdentityPath) && File.Exists(PublicKeyPath);

    /// <summary>"SHA256:" and the unpadded base64 SHA-256 of the public key blob.</summary>
    public string PublicFingerprint()
    {
        var parts = File.ReadAllText(PublicKeyPath).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) throw new InvalidOperationException("本机 SSH 公钥格式无效。");
        return "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(parts[1]))).TrimEnd('=');
    }

    /// <summary>Creates the key pair unless both files exist; a half-written pair is replaced.</summary>
    public async Task PrepareAsync(CancellationToken cancellation = default)
    {
        Directory.CreateDirectory(_directory);
        using var lease = new FileStream(Path.Combine(_directory, "prepare.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (IsPrepared) return;
        File.Delete(IdentityPath); File.Delete(PublicKeyPath);
        var keygen = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OpenSSH", "ssh-keygen.exe")
            : "ssh-keygen";
        if (OperatingSystem.IsWindows() && !File.Exists(keygen))
            throw new InvalidOperationException("请先启用 Windows OpenSSH 客户端。");
        var start = new ProcessStartInfo(keygen)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-q", "-t", "ed25519", "-N", "", "-C", "ElroNix", "-f", IdentityPath })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("无法启动 ssh-keygen。");
        var output = Task.WhenAll(process.StandardOutput.ReadToEndAsync(cancellation), process.StandardError.ReadToEndAsync(cancellation));
        try { await process.WaitForExitAsync(cancellation); await output; }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        if (process.ExitCode != 0 || !IsPrepared) throw new InvalidOperationException("无法生成本机 SSH 密钥。");
    }
}
