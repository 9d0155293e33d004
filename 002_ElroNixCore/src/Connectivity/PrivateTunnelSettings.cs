/*
 * Holds the paths of an SSH identity file and a known-hosts file, plus the expected host
 * fingerprint, for a fixed tunnel endpoint. ValidateHostKey checks both paths and requires exactly
 * one non-comment record for the fixed host. It then parses the base64 SSH wire-format key with
 * ReadString and checks the field sizes for each algorithm. Finally it compares the key's SHA-256
 * fingerprint with HostFingerprint and returns a normalized known-hosts line and the allowed
 * host-key algorithms. CredentialProfile hashes the connection parameters, so a different
 * fingerprint gives a different profile name.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ElroNix.Core.Connectivity;

public sealed record PrivateTunnelSettings(string IdentityFile, string KnownHostsFile, string HostFingerprint)
{
    public const string Host = "203.0.113.10", User = "admin";
    public const int Port = 22, LocalPort = 8791, RemotePort = 8787;
    /// <summary>
    /// The profile is the lowercase hex SHA-256 of "user@host:port/remotePort/fingerprint".
    /// </summary>
    public string CredentialProfile => "private-account-v1/" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{User}@{Host}:{Port}/{RemotePort}/{HostFingerprint}"))); 
    public void Validate() => ValidateHostKey();
    internal VerifiedHostKey ValidateHostKey()
    {
                if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("私有连接仅支持 Windows。");
        foreach (var path in new[] { IdentityFile, KnownHostsFile })
        {
            // Each path must be non-blank, absolute, existing, and free of NUL, line breaks,
            // quotes, '%' and '$'.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(['\0', '\r', '\n', '"', '%', '$']) >= 0 || !Path.IsPathFullyQualified(path) || !File.Exists(path)) throw new InvalidOperationException("请在本机配置 SSH 密钥和已验证的专用主机记录文件。");
        }
        // Full paths are compared case-insensitively.
        if (string.Equals(Path.GetFullPath(IdentityFile), Path.GetFullPath(KnownHostsFile), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("密钥和主机记录必须是不同文件。");
        if (new FileInfo(KnownHostsFile).Length > 8192) throw new InvalidOperationException("专用主机记录文件过大。");
        var records = File.ReadAllLines(KnownHostsFile).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith('#')).ToArray();
        if (records.Length != 1) throw new InvalidOperationException("专用主机记录应只包含一条已核实的 ElroNix 主机公钥。");
        var parts = records[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // The first field must be the host itself or "[host]:22". Hashed or comma-separated host
        // entries do not match.
        if (parts.Length < 3 || parts[0] is not (Host or "[" + Host + "]:22")) throw new InvalidOperationException("主机记录必须匹配 ElroNix 服务器公钥。");
        byte[] key; try { key = Convert.FromBase64String(parts[2]); } catch (FormatException) { throw new InvalidOperationException("主机公钥格式无效。"); }
        int index = 0;
        // The key blob starts with its own algorithm name, which must equal the record's second
        // field.
        if (key.Length > 2048 || Encoding.ASCII.GetString(ReadString(key, ref index)) != parts[1]) throw new InvalidOperationException("主机公钥格式无效。");
        var kind = parts[1];
        switch (kind)
        {
            case "ssh-ed25519": var ed = ReadString(key, ref index); if (ed.Length != 32) throw new InvalidOperationException("主机公钥格式无效。"); break;
            // 256 bytes is a 2048-bit modulus. The upper bound leaves room for the leading zero
            // byte that an SSH mpint carries when its high bit is set.
            case "ssh-rsa": var exponent = ReadString(key, ref index); var modulus = ReadString(key, ref index); if (exponent.Length is < 1 or > 8 || modulus.Length is < 256 or > 1025) throw new InvalidOperationException("RSA 主机公钥格式或长度无效。"); break;
            case "ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521":
                var curve = Encoding.ASCII.GetString(ReadString(key, ref index)); var point = ReadString(key, ref index);
                // An uncompressed EC point is 1 + 2 × coordinate size: 32 bytes gives 65, 48 gives
                // 97, and 66 gives 133. The leading 0x04 marks it as uncompressed.
                int bytes = kind.EndsWith("256", StringComparison.Ordinal) ? 65 : kind.EndsWith("384", StringComparison.Ordinal) ? 97 : 133;
                if (kind != "ecdsa-sha2-" + curve || point.Length != bytes || point[0] != 4) throw new InvalidOperationException("ECDSA 主机公钥格式无效。");
                break;
            default: throw new InvalidOperationException("此版本仅支持经核实的 Ed25519、ECDSA 或 RSA 主机公钥。");
        }
        // The blob must be used up exactly, with no trailing bytes.
        if (index != key.Length) throw new InvalidOperationException("主机公钥格式无效。");
        // Unpadded base64 of SHA-256 matches OpenSSH's fingerprint format.
        var actual = "SHA256:" + Convert.ToBase64String(SHA256.HashData(key)).TrimEnd('=');
        if (HostFingerprint != actual) throw new InvalidOperationException("主机指纹尚未核实或不一致；未建立连接。");
        // RSA keys are offered with the SHA-2 signature algorithm names. Other kinds use their own
        // name.
        return new($"{Host} {kind} {Convert.ToBase64String(key)}\n", kind == "ssh-rsa" ? "rsa-sha2-512,rsa-sha2-256" : kind);
    }
    internal sealed record VerifiedHostKey(string KnownHostsLine, string Algorithms);

    /// <summary>
    /// Reads a 4-byte big-endian length and then that many bytes, moving index past both. A short
    /// buffer or a negative or overlong length throws.
    /// </summary>
    private static ReadOnlySpan<byte> ReadString(byte[] key, ref int index)
    {
        if (key.Length - index < 4) throw new InvalidOperationException("主机公钥格式无效。");
        int length = BinaryPrimitives.ReadInt32BigEndian(key.AsSpan(index)); index += 4;
        if (length < 0 || length > key.Length - index) throw new InvalidOperationException("主机公钥格式无效。");
        var value = key.AsSpan(index, length); index += length; return value;
    }
}
