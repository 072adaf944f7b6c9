// Stand-in for Paint.NET's plugin API (namespaces PaintDotNet.Effects.Gpu, .Rendering and .Imaging):
// the GPU drawing effect base and the value types it draws with.
using System;
using System.Drawing;
using PaintDotNet.Direct2D1;
using IDeviceContext = PaintDotNet.Direct2D1.IDeviceContext;
using PaintDotNet.Imaging;
using PaintDotNet.Rendering;

namespace PaintDotNet.Effects.Gpu
{
    /// <summary>A drawing effect: the host sets its environment and token, then has it draw on a device context.</summary>
    public abstract class PropertyBasedGpuDrawingEffect : Effect
    {
        protected PropertyBasedGpuDrawingEffect(string name, Image? image, string? subMenuName, EffectOptions options)
            : base(name, image, subMenuName, options)
        {
        }

        public GpuDrawingEnvironment Environment { get; set; }

        public void SetToken(PropertyBasedEffectConfigToken token) => OnSetToken(token);

        protected virtual void OnSetToken(PropertyBasedEffectConfigToken token)
        {
        }

        public void Draw(IDeviceContext deviceContext) => OnDraw(deviceContext);

        protected abstract void OnDraw(IDeviceContext deviceContext);
    }

    /// <summary>The image the effect draws over, the document's size and the selection.</summary>
    public sealed class GpuDrawingEnvironment
    {
        public GpuDrawingEnvironment(Image sourceImage, Rectangle selection)
        {
            SourceImage = sourceImage;
            Document = new DocumentInfo(new SizeInt32(sourceImage.Width, sourceImage.Height));
            Selection = new SelectionInfo(new RectInt32(selection.X, selection.Y, selection.Width, selection.Height));
        }

        /// <summary>
        /// This stub's source is a GDI+ Image, whose width and height also give the document size
        /// in the constructor; in Paint.NET the source image is a Direct2D device image rather than
        /// a System.Drawing.Image.
        /// </summary>
        public Image SourceImage { get; }
        public DocumentInfo Document { get; }
        public SelectionInfo Selection { get; }

        public sealed class DocumentInfo
        {
            internal DocumentInfo(SizeInt32 size)
            {
                Size = size;
            }

            public SizeInt32 Size { get; }
        }

        public sealed class SelectionInfo
        {
            internal SelectionInfo(RectInt32 renderBounds)
            {
                RenderBounds = renderBounds;
            }

            public RectInt32 RenderBounds { get; }
        }
    }
}

namespace PaintDotNet.Rendering
{
    public struct Point2Float
    {
        public Point2Float(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Point2Float Zero => default;

        public float X { get; }
        public float Y { get; }
    }

    public struct SizeFloat
    {
        public SizeFloat(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    public struct SizeInt32
    {
        public SizeInt32(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public static implicit operator SizeFloat(SizeInt32 size) => new SizeFloat(size.Width, size.Height);
    }

    public struct RectInt32
    {
        public RectInt32(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }

        public static implicit operator Rectangle(RectInt32 rect) => new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
    }

    public struct RectFloat
    {
        public RectFloat(Point2Float location, SizeFloat size)
        {
            Location = location;
            Size = size;
        }

        public Point2Float Location { get; }
        public SizeFloat Size { get; }

        public static RectFloat Offset(RectFloat rect, float dx, float dy) =>
            new RectFloat(new Point2Float(rect.Location.X + dx, rect.Location.Y + dy), rect.Size);
    }
}

namespace PaintDotNet.Imaging
{
    public struct ColorBgra32
    {
        public byte B;
        public byte G;
        public byte R;
        public byte A;

        internal Color ToColor() => Color.FromArgb(A, R, G, B);
    }

    public static class Colors
    {
        public static ColorBgra32 Black => new ColorBgra32 { A = 255 };
        public static ColorBgra32 Red => new ColorBgra32 { R = 255, A = 255 };
    }
}
