// Stand-in for Paint.NET's plugin API (namespaces PaintDotNet.Direct2D1 and .DirectWrite): Direct2D
// and DirectWrite are a renderer and are not rebuilt; what the Calendar plugin draws and measures is
// handed on to System.Drawing (GDI+), which does that work here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using PaintDotNet.DirectWrite;
using PaintDotNet.Imaging;
using PaintDotNet.Rendering;

namespace PaintDotNet.Direct2D1
{
    public enum AntialiasMode
    {
        PerPrimitive
    }

    public enum TextAntialiasMode
    {
        Grayscale
    }

    public enum TextRenderingMode
    {
        Natural,
        Outline
    }

    public enum DrawTextOptions
    {
        EnableColorFont
    }

    public enum CapStyle
    {
        Flat
    }

    public struct StrokeStyleProperties
    {
        public CapStyle StartCap { get; set; }
        public CapStyle EndCap { get; set; }

        public static StrokeStyleProperties Default => default;
    }

    public interface IStrokeStyle : IDisposable
    {
        StrokeStyleProperties Properties { get; }
    }

    public interface ISolidColorBrush : IDisposable
    {
        ColorBgra32 Color { get; }
    }

    public interface IDirect2DFactory
    {
        IStrokeStyle CreateStrokeStyle(StrokeStyleProperties properties);
    }

    public interface IDeviceContext
    {
        IDirect2DFactory Factory { get; }
        AntialiasMode AntialiasMode { get; set; }
        TextAntialiasMode TextAntialiasMode { get; set; }

        ISolidColorBrush CreateSolidColorBrush(ColorBgra32 color);
        void UseTextRenderingMode(TextRenderingMode textRenderingMode);
        void DrawImage(Image image);
        void DrawText(string text, ITextFormat textFormat, RectFloat layoutRect, ISolidColorBrush brush, DrawTextOptions options);
        void DrawLine(Point2Float point0, Point2Float point1, ISolidColorBrush brush, float strokeWidth, IStrokeStyle strokeStyle);
    }

    public static class DeviceContextExtensions
    {
        public static void DrawLine(this IDeviceContext deviceContext, float x0, float y0, float x1, float y1, ISolidColorBrush brush, float strokeWidth, IStrokeStyle strokeStyle) =>
            deviceContext.DrawLine(new Point2Float(x0, y0), new Point2Float(x1, y1), brush, strokeWidth, strokeStyle);
    }

    /// <summary>A device context over a bitmap, drawing with GDI+.</summary>
    public sealed class DeviceContext : IDeviceContext, IDirect2DFactory, IDisposable
    {
        private readonly Graphics graphics;
        private AntialiasMode antialiasMode;

        public DeviceContext(Bitmap target)
        {
            graphics = Graphics.FromImage(target);
        }

        public IDirect2DFactory Factory => this;

        public AntialiasMode AntialiasMode
        {
            get => antialiasMode;
            set
            {
                antialiasMode = value;
                graphics.SmoothingMode = SmoothingMode.AntiAlias; // PerPrimitive, the one mode here
            }
        }

        /// <summary>
        /// The mode is stored but never applied to GDI+ drawing in this stub, unlike Direct2D,
        /// where a device context's text antialias mode changes how text is rendered.
        /// </summary>
        public TextAntialiasMode TextAntialiasMode { get; set; }

        public IStrokeStyle CreateStrokeStyle(StrokeStyleProperties properties) => new StrokeStyle(properties);

        public ISolidColorBrush CreateSolidColorBrush(ColorBgra32 color) => new SolidColorBrush(color);

        /// <summary>Outline text is smoothed as shapes are; Natural text is also fitted to the pixel grid.</summary>
        public void UseTextRenderingMode(TextRenderingMode textRenderingMode) =>
            graphics.TextRenderingHint = textRenderingMode == TextRenderingMode.Outline ? TextRenderingHint.AntiAlias : TextRenderingHint.AntiAliasGridFit;

        public void DrawImage(Image image) => graphics.DrawImage(image, 0, 0, image.Width, image.Height);

        /// <summary>The text starts at the rectangle's top-left, in the brush's colour with its alpha.</summary>
        public void DrawText(string text, ITextFormat textFormat, RectFloat layoutRect, ISolidColorBrush brush, DrawTextOptions options)
        {
            using (SolidBrush gdiBrush = new SolidBrush(brush.Color.ToColor()))
            {
                // The rectangle's size and the options are ignored here, so the text is neither
                // wrapped nor clipped to the rectangle. Direct2D instead lays the text out inside
                // the rectangle.
                graphics.DrawString(text, ((GdiTextFormat)textFormat).Font, gdiBrush, layoutRect.Location.X, layoutRect.Location.Y, StringFormat.GenericTypographic);
            }
        }

        /// <summary>A line of that width with flat caps, the one cap style here.</summary>
        public void DrawLine(Point2Float point0, Point2Float point1, ISolidColorBrush brush, float strokeWidth, IStrokeStyle strokeStyle)
        {
            using (Pen pen = new Pen(brush.Color.ToColor(), strokeWidth) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
            {
                graphics.DrawLine(pen, point0.X, point0.Y, point1.X, point1.Y);
            }
        }

        public void Dispose() => graphics.Dispose();

        private sealed class StrokeStyle : IStrokeStyle
        {
            public StrokeStyle(StrokeStyleProperties properties)
            {
                Properties = properties;
            }

            public StrokeStyleProperties Properties { get; }

            /// <summary>
            /// Nothing is released here, unlike Direct2D's stroke styles and brushes, which free
            /// native resources on Dispose.
            /// </summary>
            public void Dispose()
            {
            }
        }

        private sealed class SolidColorBrush : ISolidColorBrush
        {
            public SolidColorBrush(ColorBgra32 color)
            {
                Color = color;
            }

            public ColorBgra32 Color { get; }

            public void Dispose()
            {
            }
        }
    }
}

namespace PaintDotNet.DirectWrite
{
    public enum FontWeight
    {
        Regular = 400,
        Bold = 700
    }

    public enum FontStyle
    {
        Normal
    }

    public enum FontStretch
    {
        Normal
    }

    public sealed class FontProperties
    {
        internal FontProperties(string fontFamilyName)
        {
            FontFamilyName = fontFamilyName;
        }

        public string FontFamilyName { get; }
        public FontWeight Weight => FontWeight.Regular;
        public FontStyle Style => FontStyle.Normal;
        public FontStretch Stretch => FontStretch.Normal;
    }

    /// <summary>The installed font families by their GDI names.</summary>
    public interface IGdiFontMap : IEnumerable<string>
    {
        /// <summary>The family's properties, regular weight with normal style and stretch; null where it is not installed.</summary>
        FontProperties? TryGetFontProperties(string gdiFontFamilyName);
    }

    public interface ITextFormat : IDisposable
    {
    }

    public struct TextMeasurement
    {
        public TextMeasurement(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    public interface ITextLayout
    {
        TextMeasurement Measure();
    }

    public interface IDirectWriteFactory
    {
        /// <summary>The font list is read anew on every call here, so the flag changes nothing.</summary>
        IGdiFontMap GetGdiFontMap(bool updateIfStale);

        /// <summary>A format of that family and weight, its size in pixels; no font collection or locale is used here.</summary>
        ITextFormat CreateTextFormat(string fontFamilyName, object? fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string? localeName);

        ITextLayout CreateTextLayout(string text, ITextFormat textFormat, float maxWidth, float maxHeight);
    }

    internal sealed class GdiTextFormat : ITextFormat
    {
        public GdiTextFormat(Font font)
        {
            Font = font;
        }

        public Font Font { get; }

        public void Dispose() => Font.Dispose();
    }

    internal sealed class GdiDirectWriteFactory : IDirectWriteFactory
    {
        public IGdiFontMap GetGdiFontMap(bool updateIfStale) => new GdiFontMap();

        public ITextFormat CreateTextFormat(string fontFamilyName, object? fontCollection, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string? localeName) =>
            new GdiTextFormat(new Font(fontFamilyName, fontSize, fontWeight >= FontWeight.Bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel));

        public ITextLayout CreateTextLayout(string text, ITextFormat textFormat, float maxWidth, float maxHeight) =>
            new GdiTextLayout(text, ((GdiTextFormat)textFormat).Font, new SizeF(maxWidth, maxHeight));

        private sealed class GdiFontMap : IGdiFontMap
        {
            private readonly string[] families;

            public GdiFontMap()
            {
                using (InstalledFontCollection installed = new InstalledFontCollection())
                {
                    families = installed.Families.Select(family => family.Name).Distinct().ToArray();
                }
            }

            public FontProperties? TryGetFontProperties(string gdiFontFamilyName) =>
                families.Contains(gdiFontFamilyName) ? new FontProperties(gdiFontFamilyName) : null;

            public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)families).GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        private sealed class GdiTextLayout : ITextLayout
        {
            private readonly string text;
            private readonly Font font;
            private readonly SizeF layoutArea;

            public GdiTextLayout(string text, Font font, SizeF layoutArea)
            {
                this.text = text;
                this.font = font;
                this.layoutArea = layoutArea;
            }

            public TextMeasurement Measure()
            {
                using (Bitmap bitmap = new Bitmap(1, 1))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // The size comes from GDI+ typographic measuring on a scratch bitmap, not from
                    // DirectWrite layout metrics.
                    SizeF size = graphics.MeasureString(text, font, layoutArea, StringFormat.GenericTypographic);
                    return new TextMeasurement(size.Width, size.Height);
                }
            }
        }
    }
}
