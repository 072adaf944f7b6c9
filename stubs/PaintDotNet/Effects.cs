// Stand-in for Paint.NET's plugin API (namespace PaintDotNet.Effects): the effect base classes and
// the lifecycle through which the host drives an effect.
using System;
using System.Drawing;
using System.Linq;
using PaintDotNet.AppModel;
using PaintDotNet.DirectWrite;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.Effects
{
    [Flags]
    public enum EffectFlags
    {
        Configurable = 1,
        LegacyROIs = 2,
    }

    public sealed class EffectOptions
    {
        public EffectFlags Flags { get; set; }
    }

    public static class SubmenuNames
    {
        public const string Render = "Render";
    }

    /// <summary>What every effect has: its menu entry, the host's services, its properties, its dialog
    /// and the dialog's window properties. The options' flags change nothing in the example host.</summary>
    public abstract class Effect : IDisposable
    {
        protected Effect(string name, Image? image, string? subMenuName, EffectOptions options)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
        }

        public string Name { get; }
        public Image? Image { get; }
        public string? SubMenuName { get; }

        public IServiceProvider Services { get; } = new EffectServices();

        /// <summary>The example host renders each effect to its end and never cancels.</summary>
        protected bool IsCancelRequested => false;

        public PropertyCollection CreatePropertyCollection() => OnCreatePropertyCollection();

        protected abstract PropertyCollection OnCreatePropertyCollection();

        public ControlInfo CreateConfigUI(PropertyCollection props) => OnCreateConfigUI(props);

        protected virtual ControlInfo OnCreateConfigUI(PropertyCollection props) => CreateDefaultConfigUI(props);

        /// <summary>A panel with one control per property, in the collection's order.</summary>
        protected static ControlInfo CreateDefaultConfigUI(PropertyCollection props)
        {
            PanelControlInfo panel = new PanelControlInfo();
            foreach (Property property in props)
            {
                panel.AddChildControl(PropertyControlInfo.CreateFor(property));
            }
            return panel;
        }

        /// <summary>The dialog window's title and Help content, as the effect sets them.</summary>
        public PropertyCollection CreateWindowProperties()
        {
            PropertyCollection props = new PropertyCollection(new Property[]
            {
                new StringProperty(ControlInfoPropertyNames.WindowTitle, Name, 32767),
                new StringProperty(ControlInfoPropertyNames.WindowHelpContent, string.Empty, 32767),
                StaticListChoiceProperty.CreateForEnum(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None, false),
            });
            OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
        }

        public void Dispose() => OnDispose(true);

        protected virtual void OnDispose(bool disposing)
        {
        }
    }

    /// <summary>A CPU effect: the host sets its environment and render info, then has it render rectangles.</summary>
    public abstract class PropertyBasedEffect : Effect
    {
        protected PropertyBasedEffect(string name, Image? image, string? subMenuName, EffectOptions options)
            : base(name, image, subMenuName, options)
        {
        }

        public EffectEnvironmentParameters EnvironmentParameters { get; set; }

        protected RenderArgs DstArgs { get; private set; }
        protected RenderArgs SrcArgs { get; private set; }

        public void SetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            DstArgs = dstArgs;
            SrcArgs = srcArgs;
            OnSetRenderInfo(token, dstArgs, srcArgs);
        }

        protected virtual void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
        }

        public void Render(Rectangle[] rois, int startIndex, int length) => OnRender(rois, startIndex, length);

        protected abstract void OnRender(Rectangle[] rois, int startIndex, int length);
    }

    /// <summary>The settings an effect renders with: its own copy of a property collection's values.</summary>
    public class PropertyBasedEffectConfigToken
    {
        private readonly PropertyCollection properties;

        public PropertyBasedEffectConfigToken(PropertyCollection props)
        {
            properties = props.Clone();
        }

        public T GetProperty<T>(object propertyName)
            where T : Property => (T)properties[propertyName];

        /// <summary>Throws where the value lies outside the property's range.</summary>
        public void SetPropertyValue(object propertyName, object value) => properties[propertyName].Value = value;
    }

    public sealed class RenderArgs
    {
        public RenderArgs(Surface surface)
        {
            Surface = surface;
        }

        public Surface Surface { get; }
        public Size Size => Surface.Size;
        public int Width => Surface.Width;
        public int Height => Surface.Height;
    }

    /// <summary>What the host tells an effect about the image: the layer, the selection and the primary colour.</summary>
    public sealed class EffectEnvironmentParameters
    {
        public EffectEnvironmentParameters(ColorBgra primaryColor, Surface sourceSurface, Rectangle selectionBounds)
        {
            PrimaryColor = primaryColor;
            SourceSurface = sourceSurface;
            SelectionBounds = selectionBounds;
        }

        public ColorBgra PrimaryColor { get; }
        public Surface SourceSurface { get; }
        public Rectangle SelectionBounds { get; }

        public EffectEnvironmentParameters CloneWithDifferentSourceSurface(Surface sourceSurface) =>
            new EffectEnvironmentParameters(PrimaryColor, sourceSurface, SelectionBounds);
    }

    /// <summary>The host's services: its shell, and DirectWrite (handed on to GDI+ here).</summary>
    internal sealed class EffectServices : IServiceProvider
    {
        private readonly object[] services = { new ConsoleShellService(), new GdiDirectWriteFactory() };

        public object? GetService(Type serviceType) => services.FirstOrDefault(serviceType.IsInstanceOfType);
    }
}
