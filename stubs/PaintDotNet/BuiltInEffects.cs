// Stand-in for Paint.NET's plugin API (namespace PaintDotNet.Effects): the host's own Gaussian blur,
// motion blur and rotate/zoom effects that the plugins hand their pixel work to. Each reads its
// source surface and writes the destination over the rectangles it is given.
using System;
using System.Drawing;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.Effects
{
    /// <summary>Sums of premultiplied colour, so that transparent pixels add no colour to an average.</summary>
    internal struct PixelSum
    {
        private double b, g, r, a, weight;

        public void Add(ColorBgra color, double w)
        {
            double alphaWeight = color.A * w;
            b += color.B * alphaWeight;
            g += color.G * alphaWeight;
            r += color.R * alphaWeight;
            a += alphaWeight;
            weight += w;
        }

        public void Add(PixelSum sum, double w)
        {
            b += sum.b * w;
            g += sum.g * w;
            r += sum.r * w;
            a += sum.a * w;
            weight += sum.weight * w;
        }

        /// <summary>Sets each destination pixel inside the given rectangles to what pixelAt gives for it.</summary>
        public static void RenderEachPixel(Surface dst, Rectangle[] rois, int startIndex, int length, Func<int, int, ColorBgra> pixelAt)
        {
            for (int i = startIndex; i < startIndex + length; i++)
            {
                Rectangle rect = Rectangle.Intersect(rois[i], dst.Bounds);
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        dst[x, y] = pixelAt(x, y);
                    }
                }
            }
        }

        public ColorBgra ToColorBgra()
        {
            if (a <= 0)
            {
                return ColorBgra.TransparentBlack;
            }
            return new ColorBgra { B = (byte)Math.Round(b / a), G = (byte)Math.Round(g / a), R = (byte)Math.Round(r / a), A = (byte)Math.Round(a / weight) };
        }
    }

    /// <summary>Each pixel becomes the Gaussian-weighted average of those within Radius of it (sigma = Radius / 2);
    /// samples off the surface are left out. Radius 0 copies the source.</summary>
    public sealed class GaussianBlurEffect : PropertyBasedEffect
    {
        public enum PropertyNames
        {
            Radius
        }

        private int radius;

        public GaussianBlurEffect()
            : base("Gaussian Blur", null, null, new EffectOptions())
        {
        }

        protected override PropertyCollection OnCreatePropertyCollection() =>
            new PropertyCollection(new Property[] { new Int32Property(PropertyNames.Radius, 2, 0, 200) });

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            radius = newToken.GetProperty<Int32Property>(PropertyNames.Radius).Value;
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            Surface src = SrcArgs.Surface;
            Surface dst = DstArgs.Surface;
            double sigma = Math.Max(radius / 2.0, 0.5);
            double[] weights = new double[radius + 1];
            for (int k = 0; k <= radius; k++)
            {
                weights[k] = Math.Exp(-k * k / (2 * sigma * sigma));
            }

            for (int i = startIndex; i < startIndex + length; i++)
            {
                Rectangle rect = Rectangle.Intersect(rois[i], dst.Bounds);
                int top = Math.Max(0, rect.Top - radius);
                int bottom = Math.Min(src.Height, rect.Bottom + radius);

                // The rows pass covers the rectangle's columns on every row the columns pass reads.
                PixelSum[,] rows = new PixelSum[bottom - top, rect.Width];
                for (int y = top; y < bottom; y++)
                {
                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        PixelSum sum = default;
                        for (int k = -radius; k <= radius; k++)
                        {
                            if (x + k >= 0 && x + k < src.Width)
                            {
                                sum.Add(src[x + k, y], weights[Math.Abs(k)]);
                            }
                        }
                        rows[y - top, x - rect.Left] = sum;
                    }
                }

                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        PixelSum sum = default;
                        for (int k = -radius; k <= radius; k++)
                        {
                            if (y + k >= top && y + k < bottom)
                            {
                                sum.Add(rows[y + k - top, x - rect.Left], weights[Math.Abs(k)]);
                            }
                        }
                        dst[x, y] = sum.ToColorBgra();
                    }
                }
            }
        }
    }

    /// <summary>Trails each pixel Distance pixels along Angle (degrees, 0 = +x, counter-clockwise on screen);
    /// Centered spreads it half that way and half the other. Samples off the surface are left out.</summary>
    public sealed class MotionBlurEffect : PropertyBasedEffect
    {
        public enum PropertyNames
        {
            Angle,
            Distance,
            Centered
        }

        private double angle;
        private int distance;
        private bool centered;

        public MotionBlurEffect()
            : base("Motion Blur", null, null, new EffectOptions())
        {
        }

        protected override PropertyCollection OnCreatePropertyCollection() =>
            new PropertyCollection(new Property[]
            {
                new DoubleProperty(PropertyNames.Angle, 25, -180, 180),
                new Int32Property(PropertyNames.Distance, 10, 0, 200),
                new BooleanProperty(PropertyNames.Centered, true),
            });

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            angle = newToken.GetProperty<DoubleProperty>(PropertyNames.Angle).Value;
            distance = newToken.GetProperty<Int32Property>(PropertyNames.Distance).Value;
            centered = newToken.GetProperty<BooleanProperty>(PropertyNames.Centered).Value;
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            Surface src = SrcArgs.Surface;
            Surface dst = DstArgs.Surface;
            double dx = Math.Cos(angle * Math.PI / 180);
            double dy = -Math.Sin(angle * Math.PI / 180);
            double start = centered ? -distance / 2.0 : 0;

            // A pixel here gathers the source pixels that trail onto it from behind.
            PixelSum.RenderEachPixel(dst, rois, startIndex, length, (x, y) =>
            {
                PixelSum sum = default;
                for (int t = 0; t <= distance; t++)
                {
                    int sx = (int)Math.Round(x - (start + t) * dx);
                    int sy = (int)Math.Round(y - (start + t) * dy);
                    if (sx >= 0 && sx < src.Width && sy >= 0 && sy < src.Height)
                    {
                        sum.Add(src[sx, sy], 1);
                    }
                }
                return sum.ToColorBgra();
            });
        }
    }

    /// <summary>Turns the layer about its centre in the image plane (Angle.Item1), tilts it away along the
    /// direction Angle.Item2 by Angle.Item3 degrees (0 flat, 90 edge-on), zooms it and pans it by Offset
    /// (one unit is half the surface). What maps outside the source is transparent unless FillEdges
    /// repeats the edge pixels; AntiAliasing averages four samples a pixel.</summary>
    public sealed class RotateZoomEffect : PropertyBasedEffect
    {
        public enum PropertyNames
        {
            Angle,
            Offset,
            Zoom,
            AntiAliasing,
            FillEdges
        }

        private Tuple<double, double, double> angle;
        private Pair<double, double> offset;
        private double zoom;
        private bool antiAliasing;
        private bool fillEdges;

        public RotateZoomEffect()
            : base("Rotate / Zoom", null, null, new EffectOptions())
        {
        }

        protected override PropertyCollection OnCreatePropertyCollection() =>
            new PropertyCollection(new Property[]
            {
                new DoubleVector3Property(PropertyNames.Angle, Tuple.Create(0.0, 0.0, 0.0), Tuple.Create(-180.0, -180.0, 0.0), Tuple.Create(180.0, 180.0, 90.0), false),
                new DoubleVectorProperty(PropertyNames.Offset, Pair.Create(0.0, 0.0), Pair.Create(-1.0, -1.0), Pair.Create(1.0, 1.0), false),
                new DoubleProperty(PropertyNames.Zoom, 1, 1 / 16.0, 16),
                new BooleanProperty(PropertyNames.AntiAliasing, true),
                new BooleanProperty(PropertyNames.FillEdges, false),
            });

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            angle = newToken.GetProperty<DoubleVector3Property>(PropertyNames.Angle).Value;
            offset = newToken.GetProperty<DoubleVectorProperty>(PropertyNames.Offset).Value;
            zoom = newToken.GetProperty<DoubleProperty>(PropertyNames.Zoom).Value;
            antiAliasing = newToken.GetProperty<BooleanProperty>(PropertyNames.AntiAliasing).Value;
            fillEdges = newToken.GetProperty<BooleanProperty>(PropertyNames.FillEdges).Value;
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            Surface src = SrcArgs.Surface;
            Surface dst = DstArgs.Surface;
            double cosRoll = Math.Cos(angle.Item1 * Math.PI / 180);
            double sinRoll = Math.Sin(angle.Item1 * Math.PI / 180);
            double tiltX = Math.Cos(angle.Item2 * Math.PI / 180);
            double tiltY = -Math.Sin(angle.Item2 * Math.PI / 180);
            // The tilt shortened the layer along its direction by cos(tilt); undoing it stretches by this much more.
            double stretch = 1 / Math.Max(Math.Cos(angle.Item3 * Math.PI / 180), 1e-9) - 1;
            double centerX = src.Width / 2.0;
            double centerY = src.Height / 2.0;
            int samples = antiAliasing ? 2 : 1;

            PixelSum.RenderEachPixel(dst, rois, startIndex, length, (x, y) =>
            {
                PixelSum sum = default;
                for (int j = 0; j < samples * samples; j++)
                {
                    // Undo the pan and zoom, then the tilt (which shortened the layer along its
                    // direction), then the turn.
                    double u = (x + (j % samples + 0.5) / samples - centerX - offset.First * centerX) / zoom;
                    double v = (y + (j / samples + 0.5) / samples - centerY - offset.Second * centerY) / zoom;
                    double along = (u * tiltX + v * tiltY) * stretch;
                    u += along * tiltX;
                    v += along * tiltY;
                    int sx = (int)Math.Floor(centerX + u * cosRoll - v * sinRoll);
                    int sy = (int)Math.Floor(centerY + u * sinRoll + v * cosRoll);
                    bool inside = sx >= 0 && sx < src.Width && sy >= 0 && sy < src.Height;
                    if (inside || fillEdges)
                    {
                        sum.Add(src[Math.Min(Math.Max(sx, 0), src.Width - 1), Math.Min(Math.Max(sy, 0), src.Height - 1)], 1);
                    }
                    else
                    {
                        sum.Add(ColorBgra.TransparentBlack, 1);
                    }
                }
                return sum.ToColorBgra();
            });
        }
    }
}
