// Stand-in for the MarcusW.VncClient library, which no registry serves (see README.md): only the
// members that the app calls, written from its callers and RFC 6143.
namespace MarcusW.VncClient.Protocol.MessageTypes;

public interface IOutgoingMessageType
{
}

/// <summary>A client-to-server message of the given type.</summary>
public interface IOutgoingMessage<out TMessageType> where TMessageType : class, IOutgoingMessageType
{
}
