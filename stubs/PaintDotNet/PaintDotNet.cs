// Stand-in for Paint.NET's plugin API (namespace PaintDotNet): pixels, surfaces, the normal blend,
// the UI scale, the plugin support info and the service look-up that the effect plugins call.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PaintDotNet
{
    /// <summary>A 32-bit pixel, laid out as GDI+'s Format32bppArgb is in memory: blue, green, red, alpha.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorBgra
    {
        public byte B;
        public byte G;
        public byte R;
        public byte A;

        public static ColorBgra Black => FromBgr(0, 0, 0);
        public static ColorBgra White => FromBgr(255, 255, 255);
        public static ColorBgra TransparentBlack => default;

        public static ColorBgra FromBgr(byte b, byte g, byte r) => new ColorBgra { B = b, G = g, R = r, A = 255 };

        /// <summary>0xRRGGBB to an opaque colour.</summary>
        public static ColorBgra FromOpaqueInt32(int color) => FromBgr((byte)color, (byte)(color >> 8), (byte)(color >> 16));

        /// <summary>The colour as 0xRRGGBB, alpha left out.</summary>
        public static int ToOpaqueInt32(ColorBgra color) => color.B | (color.G << 8) | (color.R << 16);

        public ColorBgra NewAlpha(byte newA) => new ColorBgra { B = B, G = G, R = R, A = newA };

        public override string ToString() => $"B={B} G={G} R={R} A={A}";
    }

    /// <summary>Width x height pixels in pinned memory, so that pointers into it stay valid until Dispose.</summary>
    public sealed unsafe class Surface : IDisposable
    {
        private readonly ColorBgra[] pixels;
        private GCHandle handle;
        private readonly ColorBgra* scan0;

        public Surface(Size size)
            : this(size.Width, size.Height)
        {
        }

        public Surface(int width, int height)
        {
            Width = width;
            Height = height;
            pixels = new ColorBgra[width * height];
            handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            scan0 = (ColorBgra*)handle.AddrOfPinnedObject();
        }

        public int Width { get; }
        public int Height { get; }
        public Size Size => new Size(Width, Height);
        public Rectangle Bounds => new Rectangle(0, 0, Width, Height);

        public ColorBgra this[int x, int y]
        {
            get => pixels[y * Width + x];
            set => pixels[y * Width + x] = value;
        }

        public ColorBgra* GetPointPointerUnchecked(int x, int y) => scan0 + y * Width + x;

        public void Fill(ColorBgra color)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
        }

        /// <summary>Copies source into this surface moved by offset; what falls outside this surface is dropped.</summary>
        public void CopySurface(Surface source, Point offset)
        {
            Rectangle area = Rectangle.Intersect(Bounds, new Rectangle(offset, source.Size));
            for (int y = area.Top; y < area.Bottom; y++)
            {
                for (int x = area.Left; x < area.Right; x++)
                {
                    this[x, y] = source[x - offset.X, y - offset.Y];
                }
            }
        }

        /// <summary>A bitmap of the given area over this surface's memory (libgdiplus copies that memory when it
        /// makes the bitmap, so here later changes on either side do not show on the other).</summary>
        public Bitmap CreateAliasedBitmap(Rectangle bounds) =>
            new Bitmap(bounds.Width, bounds.Height, Width * sizeof(ColorBgra), PixelFormat.Format32bppArgb,
                (IntPtr)GetPointPointerUnchecked(bounds.X, bounds.Y));

        public void Dispose()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }
    }

    public abstract class BinaryPixelOp
    {
        public abstract ColorBgra Apply(ColorBgra lhs, ColorBgra rhs);
    }

    public enum LayerBlendMode
    {
        Normal
    }

    public static class LayerBlendModeUtil
    {
        /// <summary>The op draws rhs, its alpha scaled by opacity, over lhs (the only blend mode here is Normal).</summary>
        public static BinaryPixelOp CreateCompositionOp(LayerBlendMode blendMode, int opacity = 255) => new NormalOp(opacity);

        private sealed class NormalOp : BinaryPixelOp
        {
            private readonly int opacity;

            public NormalOp(int opacity)
            {
                this.opacity = opacity;
            }

            // Ordinary "over" compositing on straight alpha: the weights are rhs alpha and lhs alpha
            // times what rhs leaves uncovered, both in units of 1/(255*255).
            public override ColorBgra Apply(ColorBgra lhs, ColorBgra rhs)
            {
                int rhsAlpha = rhs.A * opacity / 255;
                int rhsWeight = rhsAlpha * 255;
                int lhsWeight = lhs.A * (255 - rhsAlpha);
                int total = rhsWeight + lhsWeight;
                if (total == 0)
                {
                    return ColorBgra.TransparentBlack;
                }

                byte Mix(byte l, byte r) => (byte)((r * rhsWeight + l * lhsWeight + total / 2) / total);
                return new ColorBgra { B = Mix(lhs.B, rhs.B), G = Mix(lhs.G, rhs.G), R = Mix(lhs.R, rhs.R), A = (byte)((total + 127) / 255) };
            }
        }
    }

    public sealed class UIScaleFactor
    {
        private UIScaleFactor(double scale)
        {
            Scale = scale;
        }

        /// <summary>The display's DPI over 96; 1.0 where there is no display to ask.</summary>
        public static UIScaleFactor Current { get; } = new UIScaleFactor(ReadDisplayDpi() / 96.0);

        public double Scale { get; }

        /// <summary>Points (1/72 inch) to pixels at 96 DPI times the scale.</summary>
        public double ConvertFontPointsToPixels(double points) => points * 96.0 / 72.0 * Scale;

        private static float ReadDisplayDpi()
        {
            try
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    return graphics.DpiX;
                }
            }
            catch (NotSupportedException)
            {
                return 96f;
            }
        }
    }

    public static class Pair
    {
        public static Pair<T, U> Create<T, U>(T first, U second) => new Pair<T, U>(first, second);
    }

    public sealed class Pair<T, U>
    {
        public Pair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public T First { get; }
        public U Second { get; }

        public override string ToString() => $"{First},{Second}";
    }

    public struct TupleStruct<T, U>
    {
        public TupleStruct(T item1, U item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T Item1 { get; }
        public U Item2 { get; }
    }

    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
        Uri WebsiteUri { get; }
    }

    /// <summary>Names the IPluginSupportInfo type that the host creates for the effect's About values;
    /// DisplayName and Copyright given here come before that type's own.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSupportInfoAttribute : Attribute
    {
        public PluginSupportInfoAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
        public string? DisplayName { get; set; }
        public string? Copyright { get; set; }
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider) => (T)serviceProvider.GetService(typeof(T));
    }
}

namespace PaintDotNet.AppModel
{
    public interface IShellService
    {
        void LaunchUrl(System.Windows.Forms.IWin32Window? owner, string url);
    }

    /// <summary>The host's shell: here it prints the URL that a plugin asks to open.</summary>
    internal sealed class ConsoleShellService : IShellService
    {
        public void LaunchUrl(System.Windows.Forms.IWin32Window? owner, string url) => Console.WriteLine("LaunchUrl: " + url);
    }
}
