// Stand-in for the MarcusW.VncClient library, which no registry serves (see README.md): only the
// members that the app calls, written from its callers and RFC 6143.
namespace MarcusW.VncClient.Protocol.SecurityTypes;

public interface ISecurityType
{
    /// <summary>The RFB security type number.</summary>
    byte Id { get; }
}

/// <summary>VNC authentication (RFB security type 2).</summary>
public sealed class VncAuthenticationSecurityType : ISecurityType
{
    public byte Id => 2;
}
