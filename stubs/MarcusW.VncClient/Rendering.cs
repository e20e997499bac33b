// Stand-in for the MarcusW.VncClient library, which no registry serves (see README.md): only the
// members that the app calls, written from its callers and RFC 6143.
using System.Collections.Immutable;

namespace MarcusW.VncClient.Rendering;

/// <summary>Where the connection draws the remote screen.</summary>
public interface IRenderTarget
{
    /// <summary>Gives access to a framebuffer of the given size until the reference is disposed.</summary>
    IFramebufferReference GrabFramebufferReference(Size size, IImmutableSet<Screen> layout);
}

/// <summary>Pixels in <see cref="Format"/>, row after row, at <see cref="Address"/>.</summary>
public interface IFramebufferReference : IDisposable
{
    IntPtr Address { get; }

    Size Size { get; }

    PixelFormat Format { get; }

    double HorizontalDpi { get; }

    double VerticalDpi { get; }
}
