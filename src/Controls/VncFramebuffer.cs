/*
 * Backs VNC rendering with a BGR32 byte array that the protocol layer writes into and WPF copies
 * out of. GrabFramebufferReference takes the lock, validates and resizes the buffer, and returns a
 * FrameReference that keeps holding the lock. The lock is released only when that reference is
 * disposed, which also marks the frame dirty. UpdateBitmap then copies dirty pixels into a
 * WriteableBitmap under the same lock, so copying never overlaps a write.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MarcusW.VncClient.Rendering;

namespace LorneRo.Controls;

// Thread-safe WPF framebuffer for MarcusW's VNC callbacks.
// It owns locking, geometry validation and the pinned pixel buffer the protocol layer writes into.
public sealed class VncFramebuffer : IRenderTarget, IDisposable {
    /// <summary>
    /// Held from GrabFramebufferReference until FrameReference.Dispose, and taken by UpdateBitmap
    /// and Dispose as well.
    /// </summary>
    private readonly object _sync = new();
    private MarcusW.VncClient.Size _size;
    private byte[] _pixels = [];
    private bool _dirty;
    private bool _disposed;

    public IFramebufferReference GrabFramebufferReference(
        MarcusW.VncClient.Size size, IImmutableSet<MarcusW.VncClient.Screen> layout) {
        // There is no Exit on the success path: ownership of the lock passes to the returned
        // FrameReference.
        Monitor.Enter(_sync);
        try {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Each side must be 1 to 16384 and the area at most 16,777,216 pixels, so 4096x4096
            // passes and 8192x4096 is rejected.
            if (size.Width <= 0 || size.Height <= 0
                || size.Width > 16384 || size.Height > 16384
                || (long)size.Width * size.Height > 16_777_216) {
                throw new InvalidOperationException(
                    "The VNC desktop exceeds the supported framebuffer size (16 megapixels).");
            }

            // Resizes are serialized by this same lock before the protocol layer writes.
            if (_size != size) {
                // With the limits above the largest buffer is 16,777,216 × 4 = 67,108,864 bytes,
                // which fits in an int. Any old pixel content is discarded.
                _pixels = new byte[checked(size.Width * size.Height * 4)];
                _size = size;
            }
            return new FrameReference(this);
        } catch {
            // The lock is released here only on failure, so a thrown size error never leaves the
            // monitor held.
            Monitor.Exit(_sync);
            throw;
        }
    }

    public WriteableBitmap UpdateBitmap(WriteableBitmap? bitmap) {
        lock (_sync) {
            // When nothing has been written since the last copy, the caller's bitmap is returned
            // unchanged.
            if (_disposed || !_dirty) return bitmap!;
            // A new bitmap is created when there is none or when the remote size changed.
            if (bitmap == null || bitmap.PixelWidth != _size.Width || bitmap.PixelHeight != _size.Height)
                bitmap = new WriteableBitmap(_size.Width, _size.Height, 96, 96, PixelFormats.Bgr32, null);

            // The stride is width × 4 bytes, one 32-bit BGR32 pixel per framebuffer pixel.
            bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, _size.Width, _size.Height),
                _pixels, _size.Width * 4, 0);
            _dirty = false;
            return bitmap;
        }
    }

    public void Dispose() {
        lock (_sync) {
            _disposed = true;
            _pixels = [];
            _dirty = false;
        }
    }

    /// <summary>
    /// Pins the buffer for its lifetime and must be disposed on the thread that grabbed it, because
    /// Monitor.Exit requires the owning thread.
    /// </summary>
    private sealed class FrameReference(VncFramebuffer owner) : IFramebufferReference, IDisposable {
        /// <summary>
        /// Pinning keeps the array from moving while the protocol layer writes through Address.
        /// </summary>
        private GCHandle _pin = GCHandle.Alloc(owner._pixels, GCHandleType.Pinned);
        private bool _disposed;

        public nint Address => _pin.AddrOfPinnedObject();
        public MarcusW.VncClient.Size Size => owner._size;
        public double HorizontalDpi => 96;
        public double VerticalDpi => 96;

        // MarcusW writes in memory byte order B, G, R, unused. This exactly maps to WPF's Bgr32.
        public MarcusW.VncClient.PixelFormat Format { get; } = new(
            "WPF BGR32", 32, 24, false, true, false, 255, 255, 255, 0, 16, 8, 0, 0);

        public void Dispose() {
            // A repeated Dispose returns early, avoiding a double Free and a second Monitor.Exit.
            if (_disposed) return;
            _disposed = true;
            _pin.Free();
            owner._dirty = true;
            Monitor.Exit(owner._sync);
        }
    }
}
