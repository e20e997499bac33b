// Stand-in for the MarcusW.VncClient library, which no registry serves (see README.md): only the
// members that the app calls, written from its callers and RFC 6143.
using System.Buffers.Binary;
using MarcusW.VncClient.Protocol.MessageTypes;

namespace MarcusW.VncClient.Protocol.Implementation.MessageTypes.Outgoing;

public sealed class PointerEventMessageType : IOutgoingMessageType
{
}

public sealed class KeyEventMessageType : IOutgoingMessageType
{
}

/// <summary>RFB PointerEvent (type 5): the button mask and the position.</summary>
public sealed class PointerEventMessage(Position pointerPosition, MouseButtons pressedButtons) : IOutgoingMessage<PointerEventMessageType>
{
    public Position PointerPosition { get; } = pointerPosition;

    public MouseButtons PressedButtons { get; } = pressedButtons;

    internal byte[] Encode()
    {
        var bytes = new byte[6];
        bytes[0] = 5;
        bytes[1] = (byte)PressedButtons;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)PointerPosition.X);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), (ushort)PointerPosition.Y);
        return bytes;
    }
}

/// <summary>RFB KeyEvent (type 4): the down flag, two bytes of padding and the keysym.</summary>
public sealed class KeyEventMessage(bool downFlag, KeySymbol keySymbol) : IOutgoingMessage<KeyEventMessageType>
{
    public bool DownFlag { get; } = downFlag;

    public KeySymbol KeySymbol { get; } = keySymbol;

    internal byte[] Encode()
    {
        var bytes = new byte[8];
        bytes[0] = 4;
        bytes[1] = DownFlag ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), (uint)KeySymbol);
        return bytes;
    }
}
