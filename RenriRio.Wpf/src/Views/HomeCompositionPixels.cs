/*
 * Copies WPF bitmap pixels into Windows.UI.Composition drawing surfaces through Direct3D 11. The
 * constructor creates a device and immediate context, wraps the device as a
 * CompositionGraphicsDevice and binds two native methods from COM vtables. CreateSurface returns a
 * 1×1 surface, and Update later resizes it to the bitmap and writes premultiplied BGRA rows into
 * its texture between BeginDraw and EndDraw. The instance owns the device and context references
 * until Dispose releases them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics;
using Windows.UI.Composition;
using WinRT;

namespace RenriRio.Wpf.Views;

internal sealed class HomeCompositionPixels : IDisposable
{
    /// <summary>
    /// Returns an HRESULT and hands back raw COM pointers, and this class owns the references it
    /// receives.
    /// </summary>
    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(
        IntPtr adapter,
        uint driver,
        IntPtr software,
        uint flags,
        IntPtr levels,
        uint levelCount,
        uint sdk,
        out IntPtr device,
        out uint level,
        out IntPtr context);

    /// <summary>
    /// Methods are matched by vtable position, not by name, so their declared order must not
    /// change.
    /// </summary>
    [ComImport]
    [Guid("25297D5C-3AD4-4C9C-B5CF-E36A38512330")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICompositorInterop
    {
        void CreateCompositionSurfaceForHandle(IntPtr handle, out IntPtr result);

        void CreateCompositionSurfaceForSwapChain(IntPtr swapChain, out IntPtr result);

        void CreateGraphicsDevice(IntPtr device, out IntPtr result);
    }

    /// <summary>
    /// Bound to a vtable slot rather than an exported function, so the device pointer is passed
    /// explicitly.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDeviceRemovedReason(
        IntPtr device);

    [ComImport]
    [Guid("FD04E6E3-FE0C-4C3C-AB19-A07601A576EE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDrawingSurfaceInterop
    {
        void BeginDraw(
            IntPtr rectangle,
            ref Guid iid,
            out IntPtr result,
            out Point offset);

        void EndDraw();
    }

    private struct Point
    {
        public int X;

        public int Y;
    }

    /// <summary>
    /// Field order must match the native layout. With Front left at 0 and Back set to 1, the box
    /// spans a single depth slice.
    /// </summary>
    private struct Box
    {
        public uint Left;

        public uint Top;

        public uint Front;

        public uint Right;

        public uint Bottom;

        public uint Back;
    }

    /// <summary>
    /// Called through a raw vtable pointer, so the context is passed as the first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UpdateSubresource(
        IntPtr context,
        IntPtr destination,
        uint subresource,
        ref Box box,
        IntPtr data,
        uint rowPitch,
        uint depthPitch);

    private IntPtr _device;
    private IntPtr _context;
    private CompositionGraphicsDevice? _graphics;
    private readonly UpdateSubresource _update;
    private readonly GetDeviceRemovedReason _deviceStatus;
    /// <summary>
    /// Reused between updates and reallocated only when the byte count changes.
    /// </summary>
    private byte[] _pixels = Array.Empty<byte>();

    internal HomeCompositionPixels(Compositor compositor)
    {
        // On any failure, Dispose releases whatever was already created before the exception is
        // rethrown.
        try
        {
            Marshal.ThrowExceptionForHR(D3D11CreateDevice(
                IntPtr.Zero,
                1,
                IntPtr.Zero,
                32,
                IntPtr.Zero,
                0,
                7,
                out _device,
                out _,
                out _context));

            compositor.As<ICompositorInterop>().CreateGraphicsDevice(
                _device,
                out var comGraphics);

            // The finally releases the raw reference returned by CreateGraphicsDevice whether or
            // not wrapping it succeeds.
            try
            {
                _graphics = MarshalInspectable<CompositionGraphicsDevice>
                    .FromAbi(comGraphics);
            }
            finally
            {
                Marshal.Release(comGraphics);
            }

            // A COM object's first pointer-sized field is its vtable, and slot × IntPtr.Size gives
            // the byte offset. For example, 48 × 8 = 384 on 64-bit.
            var contextVtable = Marshal.ReadIntPtr(_context);
            _update = Marshal.GetDelegateForFunctionPointer<UpdateSubresource>(
                Marshal.ReadIntPtr(contextVtable, 48 * IntPtr.Size));

            var deviceVtable = Marshal.ReadIntPtr(_device);
            _deviceStatus = Marshal.GetDelegateForFunctionPointer<GetDeviceRemovedReason>(
                Marshal.ReadIntPtr(deviceVtable, 39 * IntPtr.Size));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Converts a failing device-status HRESULT into an exception. Update calls it both before and
    /// after writing.
    /// </summary>
    internal void CheckDevice()
    {
        Marshal.ThrowExceptionForHR(_deviceStatus(_device));
    }

    internal CompositionDrawingSurface CreateSurface()
    {
        // Starts at 1×1 because Update resizes the surface to each bitmap. After Dispose,
        // _graphics is null.
        return _graphics!.CreateDrawingSurface(
            new Size(1, 1),
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            DirectXAlphaMode.Premultiplied);
    }

    internal void Update(
        CompositionDrawingSurface surface,
        BitmapSource bitmap)
    {
        CheckDevice();

        // Converts to Pbgra32 so the bytes match the surface's premultiplied B8G8R8A8 format.
        if (bitmap.Format != PixelFormats.Pbgra32)
        {
            bitmap = new FormatConvertedBitmap(
                bitmap,
                PixelFormats.Pbgra32,
                null,
                0);
            bitmap.Freeze();
        }

        if (surface.Size.Width != bitmap.PixelWidth ||
            surface.Size.Height != bitmap.PixelHeight)
        {
            surface.Resize(new SizeInt32
            {
                Width = bitmap.PixelWidth,
                Height = bitmap.PixelHeight
            });
        }

        // Uses 4 bytes per pixel with tightly packed rows, and checked arithmetic throws on
        // overflow. For example, 1920×1080 needs 8,294,400 bytes.
        var byteCount = checked(bitmap.PixelWidth * bitmap.PixelHeight * 4);

        if (_pixels.Length != byteCount)
        {
            _pixels = new byte[byteCount];
        }

        bitmap.CopyPixels(_pixels, bitmap.PixelWidth * 4, 0);

        var drawing = surface.As<IDrawingSurfaceInterop>();
        var iid = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
        // A null rectangle requests the whole surface. The offset gives where the surface's pixels
        // start inside the returned texture.
        drawing.BeginDraw(IntPtr.Zero, ref iid, out var destination, out var offset);

        try
        {
            // Pinning keeps the garbage collector from moving the buffer while native code reads
            // it.
            var handle = GCHandle.Alloc(_pixels, GCHandleType.Pinned);

            try
            {
                var right = checked((uint)(offset.X + bitmap.PixelWidth));
                var bottom = checked((uint)(offset.Y + bitmap.PixelHeight));
                var box = new Box
                {
                    Left = (uint)offset.X,
                    Top = (uint)offset.Y,
                    Right = right,
                    Bottom = bottom,
                    Back = 1
                };

                _update(
                    _context,
                    destination,
                    0,
                    ref box,
                    handle.AddrOfPinnedObject(),
                    checked((uint)bitmap.PixelWidth * 4),
                    0);
            }
            finally
            {
                handle.Free();
            }
        }
        finally
        {
            Marshal.Release(destination);
            drawing.EndDraw();
        }

        CheckDevice();
    }

    /// <summary>
    /// Zeroes each field after releasing it, so a second call does nothing. The context is released
    /// before the device.
    /// </summary>
    public void Dispose()
    {
        _graphics?.Dispose();
        _graphics = null;
        _pixels = Array.Empty<byte>();

        if (_context != IntPtr.Zero)
        {
            Marshal.Release(_context);
            _context = IntPtr.Zero;
        }

        if (_device != IntPtr.Zero)
        {
            Marshal.Release(_device);
            _device = IntPtr.Zero;
        }
    }
}
