// Stand-in for the MarcusW.VncClient library, which no registry serves (see README.md): only the
// members that the app calls, written from its callers and RFC 6143.
using MarcusW.VncClient.Protocol.SecurityTypes;

namespace MarcusW.VncClient.Security;

/// <summary>Supplies what a security type asks for while the connection is set up.</summary>
public interface IAuthenticationHandler
{
    Task<TInput> ProvideAuthenticationInputAsync<TInput>(RfbConnection connection, ISecurityType securityType, IAuthenticationInputRequest<TInput> request)
        where TInput : class, IAuthenticationInput;
}

public interface IAuthenticationInput
{
}

public interface IAuthenticationInputRequest<TInput> where TInput : class, IAuthenticationInput
{
}

/// <summary>Asks for the password of VNC authentication.</summary>
public sealed class PasswordAuthenticationInputRequest : IAuthenticationInputRequest<PasswordAuthenticationInput>
{
}

public sealed class PasswordAuthenticationInput(string password) : IAuthenticationInput
{
    public string Password { get; } = password;
}

public sealed class CredentialsAuthenticationInput(string username, string password) : IAuthenticationInput
{
    public string Username { get; } = username;

    public string Password { get; } = password;
}
