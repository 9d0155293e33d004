using System.Text.Json;
using ElroNix.Core.Accounts;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;

namespace ElroNix.Core.Tests;

public sealed class ConnectivityTests : IDisposable
{
    private const string PublicKey = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIIfUjGqgkY9DrTigqrb4gWOWV6d/eeDrAhvXZGq7BRdH test";
    private const string Fingerprint = "SHA256:LzjrHMY88zKgV4ICkVK4Y6l2Sbyc90bgMOJEywaN2iw"; // ssh-keygen -lf of PublicKey.
    private readonly string _directory = Directory.CreateTempSubdirectory("elronix-private-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    private string Write(string name, string text) { var path = Path.Combine(_directory, name); File.WriteAllText(path, text); return path; }

    private string ConnectionJson(object? version = null, string? identity = null, string? extra = null) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["version"] = version ?? 1, ["identity_file"] = identity ?? Path.Combine(_directory, "id"),
            ["known_hosts_file"] = Path.Combine(_directory, "hosts"), ["host_fingerprint"] = Fingerprint
        }.Concat(extra is null ? [] : [KeyValuePair.Create<string, object?>(extra, "x")]).ToDictionary());

    [Fact]
    public void ConnectionFileLoadsSavedMetadata()
    {
        var file = new PrivateConnectionFile(Write("connection.json", ConnectionJson()));
        Assert.Equal(new PrivateTunnelSettings(Path.Combine(_directory, "id"), Path.Combine(_directory, "hosts"), Fingerprint), file.Load());
        Assert.Null(new PrivateConnectionFile(Path.Combine(_directory, "missing.json")).Load());
    }

    [Theory]
    [InlineData("version")]
    [InlineData("relative")]
    [InlineData("unknown")]
    [InlineData("newline")]
    [InlineData("large")]
    public void ConnectionFileRefusesAnythingButItsOwnShape(string fault)
    {
        var json = fault switch
        {
            "version" => ConnectionJson(version: 2),
            "relative" => ConnectionJson(identity: "id"),
            "unknown" => ConnectionJson(extra: "password"),
            "newline" => ConnectionJson(identity: Path.Combine(_directory, "id\nx")),
            _ => ConnectionJson() + new string(' ', 16 * 1024)
        };
        var file = new PrivateConnectionFile(Write("connection.json", json));
        Assert.Throws<InvalidOperationException>(file.Load);
    }

    [Fact]
    public void TunnelSettingsPinTheVerifiedHostKey()
    {
        var identity = Write("id", "key");
        var hosts = Write("hosts", "203.0.113.10 " + PublicKey + "\n");
        var settings = new PrivateTunnelSettings(identity, hosts, Fingerprint);
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal("私有连接仅支持 Windows。", Assert.Throws<InvalidOperationException>(settings.Validate).Message);
            return;
        }
        settings.Validate();
        new PrivateConnectionFile(Path.Combine(_directory, "connection.json")).Save(settings);
        Assert.Equal(settings, new PrivateConnectionFile(Path.Combine(_directory, "connection.json")).Load());
        Assert.Throws<InvalidOperationException>((settings with { HostFingerprint = "SHA256:other" }).Validate);
        Assert.Throws<InvalidOperationException>((settings with { KnownHostsFile = identity }).Validate);
        Write("other", "198.51.100.1 " + PublicKey);
        Assert.Throws<InvalidOperationException>((settings with { KnownHostsFile = Path.Combine(_directory, "other") }).Validate);
        File.AppendAllText(hosts, "203.0.113.10 " + PublicKey + "\n");
        Assert.Throws<InvalidOperationException>(settings.Validate);
    }

    [Fact]
    public void IdentityFingerprintIsTheSshSha256Form()
    {
        Directory.CreateDirectory(Path.Combine(_directory, "identity-v1"));
        var identity = new ProtectedSshIdentity(Path.Combine(_directory, "identity-v1"));
        File.WriteAllText(identity.PublicKeyPath, PublicKey + "\n");
        Assert.False(identity.IsPrepared);
        Assert.Equal(Fingerprint, identity.PublicFingerprint());
    }

    [Fact]
    public async Task IdentityPreparationMakesOneKeyPairAndKeepsIt()
    {
        var identity = new ProtectedSshIdentity(Path.Combine(_directory, "identity-v1"));
        await identity.PrepareAsync();
        Assert.True(identity.IsPrepared && File.Exists(Path.Combine(_directory, "identity-v1", "prepare.lock")));
        Assert.StartsWith("ssh-ed25519 ", File.ReadAllText(identity.PublicKeyPath));
        var fingerprint = identity.PublicFingerprint();
        await identity.PrepareAsync();
        Assert.Equal(fingerprint, identity.PublicFingerprint());
    }

    [Fact]
    public async Task PrivateConnectionRefusesValidationAndMissingConfiguration()
    {
        Write("connection.json", "{"); // Never read: validation is refused first.
        var stores = 0;
        ITokenStore Store(string profile) { stores++; throw new InvalidOperationException(); }
        var blocked = await Assert.ThrowsAsync<BackendException>(() => PrivateTranslationConnection.ConnectAsync(_directory, true, Store));
        Assert.Equal("private_validation_blocked", blocked.Code);
        File.Delete(Path.Combine(_directory, "connection.json"));
        var missing = await Assert.ThrowsAsync<BackendException>(() => PrivateTranslationConnection.ConnectAsync(_directory, false, Store));
        Assert.Equal("private_configuration_required", missing.Code);
        Assert.Equal(0, stores);
    }
}
