using ElroNix.Core.Protocol;

namespace ElroNix.Core.Accounts;

/// <summary>SKELETON: lets only account-API requests to its endpoint through.</summary>
public sealed class AccountOnlyHttpHandler(BackendEndpoint endpoint, HttpMessageHandler inner, Func<bool> usable)
    : DelegatingHandler(inner)
{
}
