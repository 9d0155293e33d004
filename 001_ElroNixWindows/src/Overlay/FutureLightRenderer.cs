/*
 * Renders one frame of a compiled HLSL effect with Direct3D 11 and returns it as a frozen WPF
 * bitmap. The constructor creates the device (on hardware, or a software device if that fails),
 * builds the shaders, constant buffer and raster state, and binds them once on the context. Each
 * Render call fills the constant buffer from a sample, draws into a render texture sized by
 * EnsureTarget, copies it to a CPU-readable staging texture and maps it. The Direct3D interfaces
 * are called through their COM method tables, resolved by Method, and every interface pointer is
 * freed through Release in Dispose.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;

namespace ElroNix.Windows.Overlay;

/// <summary>
/// Runtime Direct3D shader and BGRA render surface.
/// No offscreen window exists; Map delivers the completed frame.
/// </summary>
internal sealed class FutureLightRenderer : IDisposable {
    /// <summary>
    /// Returns an HRESULT; a negative value means no device or context was created.
    /// </summary>
    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
    private static extern int D3D11CreateDevice(
        nint adapter,
        uint driver,
        nint software,
        uint flags,
        nint levels,
        uint levelCount,
        uint sdk,
        out nint device,
        out uint chosen,
        out nint context);

    /// <summary>
    /// Compiles HLSL text to bytecode. On failure it may hand back an error blob instead of code.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", CharSet = CharSet.Ansi)]
    private static extern int D3DCompile(byte[] source, nuint size, string name, nint defines, nint include, string entry, string target, uint flags1, uint flags2, out nint code, out nint errors);

    /// <summary>
    /// Each variant is compiled at most once per process and shared by all instances. Lazy&lt;T&gt;
    /// caches a compile failure, so later accesses rethrow the same exception.
    /// </summary>
    private static readonly Lazy<Programs> Compiled = new(() => CompilePrograms(false));
    private static readonly Lazy<Programs> WithoutHighGate = new(() => CompilePrograms(true));
    /// <summary>
    /// True when the hardware device failed and the constructor fell back to the software driver.
    /// </summary>
    internal bool SoftwareDevice { get; private set; }
    private nint _device;
    private nint _context;
    private nint _vertex;
    private nint _pixel;
    private nint _constant;
    private nint _target;
    private nint _staging;
    private nint _view;
    private nint _raster;
    private int _width, _height;
    /// <summary>
    /// Staging memory for the 28 floats that Render writes: 28 × 4 = 112 bytes, matching the
    /// constant buffer size.
    /// </summary>
    private readonly nint _uniformMemory = Marshal.AllocHGlobal(112);
    private bool _disposed;
    private bool _registered;
    /// <summary>
    /// Counts live instances across the process. It is incremented only after construction fully
    /// succeeds.
    /// </summary>
    private static int _activeDevices;
    internal static int ActiveDevices => Volatile.Read(ref _activeDevices);

    /// <summary>
    /// Counts frames that were mapped and copied back, not draw attempts.
    /// </summary>
    internal long Submitted { get; private set; }

    /// <summary>
    /// Any failure part way through disposes whatever was already created and then rethrows.
    /// Dispose can run on a half-built object because Release skips zero pointers.
    /// </summary>
    internal FutureLightRenderer(bool withoutHighGate = false) {
        try {
            const uint D3D11_SDK_VERSION = 7;
            const uint DRIVER_HARDWARE = 1;
            const uint DRIVER_WARP = 5;
            const uint BGRA = 0x20;
            // A failed hardware attempt may still have written pointers, so both are released
            // before the software driver is tried. Only a failure on the fallback attempt throws.
            if (D3D11CreateDevice(0, DRIVER_HARDWARE, 0, BGRA, 0, 0, D3D11_SDK_VERSION, out _device, out _, out _context) < 0) { Release(ref _context); Release(ref _device); SoftwareDevice = true; Check(D3D11CreateDevice(0, DRIVER_WARP, 0, BGRA, 0, 0, D3D11_SDK_VERSION, out _device, out _, out _context)); }
            // The variant without the gate is allowed only when the running App's profile starts
            // with "validation-". This check runs after device creation, so the catch block
            // disposes the device before rethrowing.
            if (withoutHighGate && (System.Windows.Application.Current is not App app || !app.Profile.StartsWith("validation-", StringComparison.Ordinal))) throw new InvalidOperationException("Reference branch is restricted to isolated validation.");
            var programs = withoutHighGate ? WithoutHighGate.Value : Compiled.Value;
            CreateProgram(programs.Vertex, 12, out _vertex);
            CreateProgram(programs.Pixel, 15, out _pixel);
            // Bind sets only the constant-buffer flag. Usage stays zero, which is why Render
            // updates the buffer with Update rather than mapping it.
            var b = new BufferDescription { Bytes = 112, Bind = 0b100 };
            Check(Method<CreateBuffer>(_device, 3)(_device, ref b, 0, out _constant));
            Method<SetShader>(_context, 11)(_context, _vertex, 0, 0);
            Method<SetShader>(_context, 9)(_context, _pixel, 0, 0);
            // Binds the constant buffer to slot 0 for the pixel stage. Render later refills it in
            // place, so it never needs rebinding.
            Method<SetArray>(_context, 16)(_context, 0, 1, [_constant]);
            Method<SetTopology>(_context, 24)(_context, 4);
            var raster = new RasterDescription { Fill = 3, Cull = 1, DepthClip = 1 };
            Check(Method<CreateRaster>(_device, 22)(_device, ref raster, out _raster));
            Method<SetSingle>(_context, 43)(_context, _raster);
            // Marks registration so Dispose decrements only what was counted.
            Interlocked.Increment(ref _activeDevices);
            _registered = true;
        } catch { Dispose(); throw; }
    }

    private sealed record Programs(byte[] Vertex, byte[] Pixel);

    /// <summary>
    /// Loads the embedded shader source. Both entry points are compiled from the same text, so one
    /// edit to the source affects both stages.
    /// </summary>
    private static Programs CompilePrograms(bool withoutHighGate) {
        using var s = typeof(FutureLightRenderer).Assembly.GetManifestResourceStream("ElroNix.Windows.Overlay.Shaders.FutureLight.hlsl")!;
        using var r = new StreamReader(s);
        var source = r.ReadToEnd();
        if (withoutHighGate) {
            // For validation only: the shader with its high-activity gate held at
            // zero, to compare against the normal one.
            if (!source.Contains("float highGate=smoothstep(.18,.62,activity);", StringComparison.Ordinal)) throw new InvalidOperationException("Reference gate absent.");
            // Replaces the exact line that was just checked. If the source spelling ever changes,
            // the Contains check throws instead of silently compiling the normal shader.
            source = source.Replace("float highGate=smoothstep(.18,.62,activity);", "float highGate=0.;", StringComparison.Ordinal);
        }
        return new Programs(Compile(source, "futureLightVertex", "vs_5_0"), Compile(source, "futureLightFragment", "ps_5_0"));
    }

    private static byte[] Compile(string source, string entry, string profile) {
        var text = Encoding.UTF8.GetBytes(source);
        nint code = 0, errors = 0;
        try {
            const uint D3DCOMPILE_OPTIMIZATION_LEVEL3 = 1 << 15, D3DCOMPILE_ENABLE_STRICTNESS = 1 << 11;
            // When no error blob is returned, a fixed message is thrown; otherwise the blob's text
            // becomes the exception message.
            if (D3DCompile(text, (nuint)text.Length, "FutureLight.hlsl", 0, 0, entry, profile, D3DCOMPILE_OPTIMIZATION_LEVEL3 | D3DCOMPILE_ENABLE_STRICTNESS, 0, out code, out errors) < 0)
                throw new InvalidOperationException(errors == 0 ? "HLSL compilation failed." : Marshal.PtrToStringAnsi(Method<BlobPointer>(errors, 3)(errors))); // ID3DBlob::GetBufferPointer
            // checked makes an oversized blob throw instead of wrapping to a negative array
            // length.
            var size = checked((int)Method<BlobSize>(code, 4)(code)); // ID3DBlob::GetBufferSize
            var result = new byte[size];
            Marshal.Copy(Method<BlobPointer>(code, 3)(code), result, 0, size);
            return result;
        } finally { Release(ref code); Release(ref errors); }
    }

    /// <summary>
    /// The slot selects the creation method on the device. The array is pinned so its address stays
    /// valid for the duration of the native call.
    /// </summary>
    private void CreateProgram(byte[] bytes, int slot, out nint program) {
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Check(Method<CreateShader>(_device, slot)(_device, handle.AddrOfPinnedObject(), (nuint)bytes.Length, 0, out program)); }
        finally { handle.Free(); }
    }

    /// <summary>Draw one frame at the base 44x20 size for the given scale.</summary>
    internal BitmapSource Render(Core.Presentation.FutureLightSample sample, double scale, double fractionX = 0, double fractionY = 0) =>
        Render(sample, Core.Presentation.FutureLightPixelGrid.Calculate(44, 20, scale, scale, fractionX, fractionY));

    internal BitmapSource Render(Core.Presentation.FutureLightSample sample, Core.Presentation.FutureLightPixelGrid grid) {
        // Render needs the live device, context and uniform memory, all of which Dispose frees.
        ObjectDisposedException.ThrowIf(_disposed, this);
        var width = grid.Width; var height = grid.Height; EnsureTarget(width, height);
        // The layout must match the shader's constant buffer: 28 floats in groups of four. Bright
        // is dimmed by the logo, so Bright .8 with LogoOpacity .25 gives .6. The sixteenth value
        // takes the larger of Neutral and LogoOpacity. The trailing zeros pad the buffer to 112
        // bytes.
        var data = new[] {
            width, height, (float)sample.Phase, (float)sample.Amp, (float)sample.Sat, (float)sample.TintMix,
            (float)(sample.Bright * (1d - sample.LogoOpacity)), (float)sample.Cool, (float)sample.Connect, (float)grid.PresentationWidth, (float)grid.PresentationHeight, (float)sample.Neutral,
            sample.Tint.X, sample.Tint.Y, sample.Tint.Z, (float)Math.Max(sample.Neutral, sample.LogoOpacity),
            (float)grid.FractionX, (float)grid.FractionY, 1f, 0f,
            (float)sample.Weave, (float)sample.PeakA, (float)sample.PeakB, (float)sample.VioletCyan, (float)sample.RedBlue, 0f, 0f, 0f };
        Marshal.Copy(data, 0, _uniformMemory, data.Length);
        Method<Update>(_context, 48)(_context, _constant, 0, 0, _uniformMemory, 0, 0);

        // The target is rebound every frame because EnsureTarget may have replaced the view or
        // unbound it.
        Method<SetTargets>(_context, 33)(_context, 1, [_view], 0);
        var viewport = new Viewport { Width = width, Height = height, MaxDepth = 1 };
        Method<SetViewport>(_context, 44)(_context, 1, ref viewport);
        // Clearing to all-zero starts from fully transparent, premultiplied pixels, which suits
        // the Pbgra32 format used below.
        Method<Clear>(_context, 50)(_context, _view, new float[4]);
        // Draws six vertices. No vertex buffer or input layout is bound in this class.
        Method<Draw>(_context, 13)(_context, 6, 0);
        Method<Copy>(_context, 47)(_context, _staging, _target);
        // Maps the staging copy so the CPU can read the finished frame. Unmap sits in a finally
        // block so a failed row copy still unmaps.
        Check(Method<Map>(_context, 14)(_context, _staging, 0, 1, 0, out var mapped));
        var bytes = new byte[width * height * 4];
        // Copies row by row because RowPitch can be wider than width × 4. For a 44-pixel row, 176
        // bytes are taken from each pitch-sized stride.
        try { for (var row = 0; row < height; row++) Marshal.Copy(mapped.Data + (int)(row * (long)mapped.RowPitch), bytes, row * width * 4, width * 4); }
        finally { Method<Unmap>(_context, 15)(_context, _staging, 0); }
        Submitted++;
        // The DPI is scaled so WPF measures the image in device-independent units. At ScaleX 2 the
        // bitmap declares 192 DPI, so 88 pixels display as 44 units.
        var image = BitmapSource.Create(width, height, 96 * grid.ScaleX, 96 * grid.ScaleY, System.Windows.Media.PixelFormats.Pbgra32, null, bytes, width * 4);
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // rendered it.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Textures are rebuilt only when the size changes. The first call always rebuilds unless the
    /// size is 0×0.
    /// </summary>
    private void EnsureTarget(int width, int height) {
        if (_width == width && _height == height) return;
        // Unbinds the old view before releasing it, so the context holds no reference to a texture
        // that is being replaced.
        Method<SetTargets>(_context, 33)(_context, 0, [], 0);
        Release(ref _view); Release(ref _target); Release(ref _staging);
        const uint BGRA8 = 87, BIND_RENDER = 0b100000, USAGE_STAGING = 3, CPU_READ = 0x20000;
        var desc = new TextureDescription { Width = (uint)width, Height = (uint)height, Mips = 1, ArraySize = 1, Format = BGRA8, Samples = 1, Bind = BIND_RENDER };
        Check(Method<CreateTexture>(_device, 5)(_device, ref desc, 0, out _target));
        Check(Method<CreateView>(_device, 9)(_device, _target, 0, out _view));
        // The staging texture reuses the same size and format but has no bind flags and allows CPU
        // read, so it can be the target of the copy and then be mapped.
        desc.Usage = USAGE_STAGING; desc.Bind = 0; desc.CpuAccess = CPU_READ;
        Check(Method<CreateTexture>(_device, 5)(_device, ref desc, 0, out _staging));
        _width = width; _height = height;
    }

    /// <summary>
    /// A COM object starts with a pointer to its method table. The entry at slot × pointer size is
    /// turned into a callable delegate of type T.
    /// </summary>
    private static T Method<T>(nint instance, int slot) where T : Delegate {
        var table = Marshal.ReadIntPtr(instance);
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(table, slot * IntPtr.Size));
    }
    /// <summary>
    /// Negative HRESULTs are failures and become .NET exceptions.
    /// </summary>
    private static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    /// <summary>
    /// Zeroing the pointer after release makes repeated calls harmless, which Dispose and the
    /// constructor's catch block depend on.
    /// </summary>
    private static void Release(ref nint pointer) { if (pointer != 0) { Marshal.Release(pointer); pointer = 0; } }

    /// <summary>
    /// The _disposed guard keeps the unmanaged memory from being freed twice.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        if (_context != 0) Method<SetTargets>(_context, 33)(_context, 0, [], 0);
        Release(ref _view); Release(ref _target); Release(ref _staging); Release(ref _constant);
        // Objects created from the device are released before the context, and the context before
        // the device.
        Release(ref _raster); Release(ref _pixel); Release(ref _vertex); Release(ref _context); Release(ref _device);
        Marshal.FreeHGlobal(_uniformMemory);
        if (_registered) { Interlocked.Decrement(ref _activeDevices); _registered = false; }
    }

    /// <summary>
    /// These structs are passed by reference to native code, so field order and types must follow
    /// the native layouts exactly.
    /// </summary>
    private struct BufferDescription { public uint Bytes, Usage, Bind, CpuAccess, Misc, Stride; }
    private struct RasterDescription {
        public uint Fill, Cull, FrontCounterClockwise;
        public int DepthBias;
        public float DepthBiasClamp, SlopeScaledDepthBias;
        public uint DepthClip, Scissor, Multisample, AntialiasedLine;
    }
    private struct TextureDescription {
        public uint Width, Height, Mips, ArraySize, Format, Samples, Quality, Usage, Bind, CpuAccess, Misc;
    }
    private struct Viewport { public float X, Y, Width, Height, MinDepth, MaxDepth; }
    private struct Mapped { public nint Data; public uint RowPitch; public uint DepthPitch; }

    /// <summary>
    /// The method-table entries use the stdcall convention, and each delegate's first parameter is
    /// the interface pointer itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint BlobPointer(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nuint BlobSize(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateBuffer(nint self, ref BufferDescription desc, nint initial, out nint buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateShader(nint self, nint bytes, nuint size, nint linkage, out nint shader);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateRaster(nint self, ref RasterDescription desc, out nint state);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTexture(nint self, ref TextureDescription desc, nint initial, out nint texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateView(nint self, nint resource, nint desc, out nint view);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Update(nint self, nint resource, uint subresource, nint box, nint data, uint rowPitch, uint depthPitch);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetArray(nint self, uint start, uint count, [In] nint[] values);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetShader(nint self, nint shader, nint instances, uint count);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetTopology(nint self, uint topology);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetSingle(nint self, nint state);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetTargets(nint self, uint count, [In] nint[] views, nint depth);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetViewport(nint self, uint count, ref Viewport viewport);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Clear(nint self, nint view, [In] float[] color);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Draw(nint self, uint count, uint start);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Copy(nint self, nint destination, nint source);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Map(nint self, nint resource, uint subresource, uint type, uint flags, out Mapped mapped);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Unmap(nint self, nint resource, uint subresource);
}
