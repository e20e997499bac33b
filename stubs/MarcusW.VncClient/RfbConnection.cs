// Stand-in for the MarcusW.VncClient library, which no registry serves (see README.md): only the
// members that the app calls, written from its callers and RFC 6143.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using MarcusW.VncClient.Protocol.Implementation.MessageTypes.Outgoing;
using MarcusW.VncClient.Protocol.MessageTypes;
using MarcusW.VncClient.Protocol.SecurityTypes;
using MarcusW.VncClient.Rendering;
using MarcusW.VncClient.Security;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace MarcusW.VncClient;

/// <summary>
/// An RFB 3.8 client over TCP. It asks the server for the render target's pixel format and the Raw
/// and DesktopSize encodings, draws each update on one receive thread and sends queued input on
/// another.
/// </summary>
public sealed class RfbConnection : INotifyPropertyChanged, IDisposable
{
    private const int RawEncoding = 0;
    private const int DesktopSizeEncoding = -223;
    private static readonly IImmutableSet<Screen> NoScreens = ImmutableHashSet<Screen>.Empty;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly IRenderTarget _renderTarget;
    private readonly BlockingCollection<byte[]> _outgoing = new();
    private Size _size;
    private int _bytesPerPixel;
    private int _closed;

    private RfbConnection(TcpClient client, IRenderTarget renderTarget)
    {
        _client = client;
        _stream = client.GetStream();
        _renderTarget = renderTarget;
    }

    /// <summary>Raised with "ConnectionState" on every change, from any thread.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public ConnectionState ConnectionState { get; private set; }

    /// <summary>
    /// Connects, authenticates and reads the server's desktop; returns in state Connected or throws.
    /// It blocks, so callers run it off the UI thread.
    /// </summary>
    public static RfbConnection Connect(string host, int port, IAuthenticationHandler authenticationHandler, IRenderTarget renderTarget)
    {
        var client = new TcpClient { NoDelay = true };
        RfbConnection? connection = null;
        try
        {
            client.Connect(host, port);
            connection = new RfbConnection(client, renderTarget);
            connection.Handshake(authenticationHandler);
            connection.ConnectionState = ConnectionState.Connected;
            new Thread(connection.Receive) { IsBackground = true, Name = "RFB receive" }.Start();
            new Thread(connection.SendQueued) { IsBackground = true, Name = "RFB send" }.Start();
            return connection;
        }
        catch
        {
            if (connection is null) client.Dispose(); else connection.Dispose();
            throw;
        }
    }

    /// <summary>Queues a message without waiting; throws InvalidOperationException once closed.</summary>
    public bool EnqueueMessage<TMessageType>(IOutgoingMessage<TMessageType> message, CancellationToken cancellationToken = default)
        where TMessageType : class, IOutgoingMessageType
    {
        _outgoing.Add(message switch
        {
            KeyEventMessage key => key.Encode(),
            PointerEventMessage pointer => pointer.Encode(),
            _ => throw new NotSupportedException($"{message.GetType().Name} can't be sent."),
        }, cancellationToken);
        return true;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _outgoing.CompleteAdding();
        _client.Dispose();
        ConnectionState = ConnectionState.Closed;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionState)));
    }

    private void Handshake(IAuthenticationHandler authenticationHandler)
    {
        // ProtocolVersion: "RFB 003.008\n"; later minor versions are answered as 3.8.
        var version = Encoding.ASCII.GetString(Read(12));
        if (!version.StartsWith("RFB 003.", StringComparison.Ordinal) || !int.TryParse(version.AsSpan(8, 3), out var minor))
            throw new InvalidDataException("The server does not speak RFB.");
        if (minor < 8) throw new NotSupportedException($"The VNC server speaks RFB 3.{minor}; 3.8 is required.");
        _stream.Write("RFB 003.008\n"u8);

        var types = Read(ReadByte());
        if (types.Length == 0) throw new AuthenticationException(ReadString());
        if (types.Contains((byte)1))
        {
            _stream.WriteByte(1);
        }
        else if (types.Contains((byte)2))
        {
            _stream.WriteByte(2);
            var challenge = Read(16);
            var input = authenticationHandler.ProvideAuthenticationInputAsync(this, new VncAuthenticationSecurityType(), new PasswordAuthenticationInputRequest())
                .GetAwaiter().GetResult();
            _stream.Write(EncryptChallenge(challenge, input.Password));
        }
        else
        {
            throw new NotSupportedException("The VNC server offers neither no authentication nor VNC authentication.");
        }
        if (ReadUInt32() != 0) throw new AuthenticationException(ReadString());

        // ClientInit (shared), then ServerInit: width, height, pixel format, name.
        _stream.WriteByte(1);
        var init = Read(20);
        _size = new Size(BinaryPrimitives.ReadUInt16BigEndian(init), BinaryPrimitives.ReadUInt16BigEndian(init.AsSpan(2)));
        ReadString();

        PixelFormat format;
        using (var framebuffer = _renderTarget.GrabFramebufferReference(_size, NoScreens)) format = framebuffer.Format;
        _bytesPerPixel = format.BitsPerPixel / 8;
        var setPixelFormat = new byte[20];
        setPixelFormat[4] = format.BitsPerPixel;
        setPixelFormat[5] = format.Depth;
        setPixelFormat[6] = format.BigEndian ? (byte)1 : (byte)0;
        setPixelFormat[7] = format.TrueColor ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(setPixelFormat.AsSpan(8), format.RedMax);
        BinaryPrimitives.WriteUInt16BigEndian(setPixelFormat.AsSpan(10), format.GreenMax);
        BinaryPrimitives.WriteUInt16BigEndian(setPixelFormat.AsSpan(12), format.BlueMax);
        setPixelFormat[14] = format.RedShift;
        setPixelFormat[15] = format.GreenShift;
        setPixelFormat[16] = format.BlueShift;
        _stream.Write(setPixelFormat);

        var setEncodings = new byte[12];
        setEncodings[0] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(setEncodings.AsSpan(2), 2);
        BinaryPrimitives.WriteInt32BigEndian(setEncodings.AsSpan(4), RawEncoding);
        BinaryPrimitives.WriteInt32BigEndian(setEncodings.AsSpan(8), DesktopSizeEncoding);
        _stream.Write(setEncodings);
        _stream.Write(UpdateRequest(incremental: false));
    }

    /// <summary>
    /// VNC authentication: the challenge's two blocks are DES-encrypted with the password's first
    /// 8 bytes, zero-padded and each bit-reversed. BouncyCastle's DES accepts the weak keys that
    /// some passwords, the empty one among them, give.
    /// </summary>
    private static byte[] EncryptChallenge(byte[] challenge, string password)
    {
        var key = new byte[8];
        var bytes = Encoding.Latin1.GetBytes(password);
        for (var i = 0; i < Math.Min(8, bytes.Length); i++)
        {
            for (var bit = 0; bit < 8; bit++)
                if ((bytes[i] & (1 << bit)) != 0) key[i] |= (byte)(0x80 >> bit);
        }
        var des = new DesEngine();
        des.Init(true, new KeyParameter(key));
        var response = new byte[16];
        des.ProcessBlock(challenge, 0, response, 0);
        des.ProcessBlock(challenge, 8, response, 8);
        return response;
    }

    private void Receive()
    {
        try
        {
            while (true)
            {
                switch (ReadByte())
                {
                    case 0:
                        ReadUpdate();
                        break;
                    case 1:
                        // SetColourMapEntries: unused with a true-colour format.
                        Read(3);
                        Read(ReadUInt16() * 6);
                        break;
                    case 2:
                        // Bell.
                        break;
                    case 3:
                        // ServerCutText: the clipboard is not shared.
                        Read(3);
                        Read(checked((int)ReadUInt32()));
                        break;
                    default:
                        throw new InvalidDataException("Unknown RFB server message.");
                }
            }
        }
        catch (Exception)
        {
            // A closed socket, a protocol error or a framebuffer the target refuses ends the
            // connection; the state change reports it.
            Dispose();
        }
    }

    private void ReadUpdate()
    {
        Read(1);
        var resized = false;
        for (int count = ReadUInt16(); count > 0; count--)
        {
            var header = Read(12);
            int x = BinaryPrimitives.ReadUInt16BigEndian(header), y = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            int width = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)), height = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6));
            var encoding = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8));
            if (encoding == DesktopSizeEncoding)
            {
                _size = new Size(width, height);
                _renderTarget.GrabFramebufferReference(_size, NoScreens).Dispose();
                resized = true;
                continue;
            }
            if (encoding != RawEncoding) throw new InvalidDataException($"Unrequested RFB encoding {encoding}.");
            var pixels = Read(width * height * _bytesPerPixel);
            // The reference is disposed on this thread with no await in between, as the target's
            // lock requires.
            using var framebuffer = _renderTarget.GrabFramebufferReference(_size, NoScreens);
            if (x + width > framebuffer.Size.Width || y + height > framebuffer.Size.Height)
                throw new InvalidDataException("An RFB rectangle lies outside the desktop.");
            var rowBytes = width * _bytesPerPixel;
            var stride = framebuffer.Size.Width * _bytesPerPixel;
            for (var row = 0; row < height; row++)
                Marshal.Copy(pixels, row * rowBytes, framebuffer.Address + (y + row) * stride + x * _bytesPerPixel, rowBytes);
        }
        // After a resize the whole new desktop is asked for, else only what changes.
        _outgoing.Add(UpdateRequest(incremental: !resized));
    }

    private void SendQueued()
    {
        try
        {
            foreach (var message in _outgoing.GetConsumingEnumerable()) _stream.Write(message);
        }
        catch (Exception)
        {
            // The receive thread or Dispose has closed the socket, or the server is gone.
        }
        Dispose();
    }

    /// <summary>FramebufferUpdateRequest (type 3) for the whole desktop.</summary>
    private byte[] UpdateRequest(bool incremental)
    {
        var request = new byte[10];
        request[0] = 3;
        request[1] = incremental ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(6), (ushort)_size.Width);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(8), (ushort)_size.Height);
        return request;
    }

    private byte[] Read(int count)
    {
        var buffer = new byte[count];
        _stream.ReadExactly(buffer);
        return buffer;
    }

    private byte ReadByte() => Read(1)[0];

    private ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(Read(2));

    private uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(Read(4));

    /// <summary>A U32 length and that many bytes, as in reasons and the desktop name.</summary>
    private string ReadString() => Encoding.UTF8.GetString(Read(checked((int)ReadUInt32())));
}
