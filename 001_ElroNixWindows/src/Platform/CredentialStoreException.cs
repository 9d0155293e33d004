/* A failure of the Windows credential store; the message is the text the user sees. */
namespace ElroNix.Windows;

public class CredentialStoreException : Exception
{
    public CredentialStoreException(string message, Exception? inner = null) : base(message, inner) { }
}
