/*
 * The account refresh token kept in the Windows Credential Manager as a generic credential of the
 * current user, one target per credential profile ("ElroNix.Windows/<profile>").
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using ElroNix.Core.Accounts;
using ElroNix.Windows;

namespace ElroNix.Platform.Windows;

public sealed class CredentialTokenStore : ITokenStore
{
    private const uint CredTypeGeneric = 1, CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;
    private readonly string _target;

    public CredentialTokenStore(string credentialProfile) => _target = "ElroNix.Windows/" + credentialProfile;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags, Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint BlobSize;
        public nint Blob;
        public uint Persist, AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    public ValueTask<string?> LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!CredRead(_target, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return ValueTask.FromResult<string?>(null);
            throw new CredentialStoreException("无法读取 Windows 凭据管理器中保存的登录，请重新登录。", new Win32Exception(error));
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            var bytes = new byte[credential.BlobSize];
            if (bytes.Length > 0) Marshal.Copy(credential.Blob, bytes, 0, bytes.Length);
            return ValueTask.FromResult<string?>(Encoding.UTF8.GetString(bytes));
        }
        finally { CredFree(pointer); }
    }

    public ValueTask SaveAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var bytes = Encoding.UTF8.GetBytes(refreshToken);
        var blob = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric, TargetName = _target, BlobSize = (uint)bytes.Length, Blob = blob,
                Persist = CredPersistLocalMachine, UserName = "ElroNix"
            };
            if (!CredWrite(ref credential, 0))
                throw new CredentialStoreException("登录无法保存到 Windows 凭据管理器，下次启动需要重新登录。", new Win32Exception(Marshal.GetLastWin32Error()));
        }
        finally { Marshal.FreeHGlobal(blob); }
        return ValueTask.CompletedTask;
    }

    public ValueTask ClearAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!CredDelete(_target, CredTypeGeneric, 0) && Marshal.GetLastWin32Error() is var error && error != ErrorNotFound)
            throw new CredentialStoreException("无法从 Windows 凭据管理器删除保存的登录。", new Win32Exception(error));
        return ValueTask.CompletedTask;
    }
}
