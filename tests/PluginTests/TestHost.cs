/*
 * Supplies the blue-square test layer and a render helper. Each call to the helper works on the
 * effect instance it is given, so repeated calls with one instance run on whatever that instance
 * kept from earlier renders.
 */
using System.Drawing;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.PropertySystem;

namespace PluginTests
{
    /// <summary>Drives a CPU effect as the host does: environment, property collection, dialog, token, render.</summary>
    internal static class TestHost
    {
        /// <summary>
        /// FromBgr takes blue first, so this colour is B 220, G 90, R 40; tests compare pixels
        /// against it exactly.
        /// </summary>
        public static readonly ColorBgra Blue = ColorBgra.FromBgr(220, 90, 40);

        /// <summary>A transparent 100 x 100 layer with an opaque blue square from (30, 30) to (49, 49).</summary>
        public static Surface ObjectLayer()
        {
            Surface layer = new Surface(100, 100);
            for (int y = 30; y < 50; y++)
            {
                for (int x = 30; x < 50; x++)
                {
                    layer[x, y] = Blue;
                }
            }
            return layer;
        }

        /// <summary>
        /// Uses black as the primary colour.
        /// </summary>
        public static Surface Render(PropertyBasedEffect effect, Surface src, params (object Name, object Value)[] settings) =>
            Render(effect, src, ColorBgra.Black, settings);

        public static Surface Render(PropertyBasedEffect effect, Surface src, ColorBgra primaryColor, params (object Name, object Value)[] settings)
        {
            // Set first, so the property defaults and the dialog built below see the source layer.
            effect.EnvironmentParameters = new EffectEnvironmentParameters(primaryColor, src, src.Bounds);
            PropertyCollection props = effect.CreatePropertyCollection();
            foreach ((object name, object value) in settings)
            {
                props[name].Value = value;
            }
            // The dialog is built and then discarded, so whatever the effect sets up while
            // building it is in place before rendering.
            effect.CreateConfigUI(props);
            Surface dst = new Surface(src.Size);
            effect.SetRenderInfo(new PropertyBasedEffectConfigToken(props), new RenderArgs(dst), new RenderArgs(src));
            // Renders a single rectangle covering the whole source, from index 0 with a length of
            // 1.
            effect.Render(new[] { src.Bounds }, 0, 1);
            return dst;
        }
    }
}
