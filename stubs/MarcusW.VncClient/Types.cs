// Stand-in for the MarcusW.VncClient library, which no registry serves (see README.md): only the
// members that the app calls, written from its callers and RFC 6143.
namespace MarcusW.VncClient;

public enum ConnectionState
{
    Uninitialized,
    Connected,
    Closed,
}

/// <summary>The RFB pointer button mask, sent as is.</summary>
[Flags]
public enum MouseButtons : byte
{
    None = 0,
    Left = 1,
    Middle = 2,
    Right = 4,
    WheelUp = 8,
    WheelDown = 16,
}

/// <summary>An X11 keysym; the app casts the numbers it sends.</summary>
public enum KeySymbol : uint
{
}

public readonly record struct Position(int X, int Y);

public readonly record struct Size(int Width, int Height);

/// <summary>A screen of the remote desktop's layout; this client reports none.</summary>
public readonly struct Screen
{
}

public readonly record struct PixelFormat(
    string Name, byte BitsPerPixel, byte Depth, bool BigEndian, bool TrueColor, bool HasAlpha,
    ushort RedMax, ushort GreenMax, ushort BlueMax, ushort AlphaMax,
    byte RedShift, byte GreenShift, byte BlueShift, byte AlphaShift);
