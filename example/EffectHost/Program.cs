// The example host: does Paint.NET's part for the effect plugins, and no more. It finds the effects in
// the plugin DLLs beside it, lists them with their About values, shows what an effect's dialog holds,
// applies settings, renders a PNG, and presses the dialog's Help button.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PaintDotNet;
using PaintDotNet.Direct2D1;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace EffectHost
{
    public static class Program
    {
        /// <summary>
        /// Each file is loaded from the application's base directory, and the effects are listed
        /// file by file in this order.
        /// </summary>
        private static readonly string[] PluginFiles = { "ObjectTools.dll", "CalendarEffect.dll" };

        /// <summary>
        /// Exit code 0 means it listed, rendered or showed help. Exit code 2 means bad usage or a
        /// bad setting. With no arguments it lists every effect and stops.
        /// </summary>
        public static int Main(string[] args)
        {
            List<Effect> effects = LoadEffects();
            if (args.Length == 0)
            {
                effects.ForEach(PrintEffect);
                return 0;
            }

            // The effect is matched by its exact, case-sensitive Name. If two effects share a
            // name, the first one loaded wins.
            Effect? effect = effects.FirstOrDefault(e => e.Name == args[0]);
            // Rendering needs the name plus the in and out paths; --help-window needs only the
            // name and the flag. An unknown name or any shorter argument list prints the usage and
            // the effect names instead.
            if (effect == null || args.Length < 2 || (args.Length < 3 && args[1] != "--help-window"))
            {
                Console.Error.WriteLine("usage: EffectHost [\"<effect name>\" (--help-window | in.png out.png [Property=value ...] [--primary RRGGBB])]");
                Console.Error.WriteLine("effects: " + string.Join(", ", effects.Select(e => e.Name)));
                return 2;
            }
            if (args[1] == "--help-window")
            {
                PressHelp(effect);
                return 0;
            }

            try
            {
                Render(effect, args[1], args[2], args.Skip(3).ToList());
                return 0;
            }
            catch (Exception e) when (e is KeyNotFoundException || e is ArgumentException || e is FormatException)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
        }

        /// <summary>Creates every effect class in the plugin DLLs through its public constructor.</summary>
        private static List<Effect> LoadEffects() =>
            PluginFiles
                .Select(file => Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)))
                .SelectMany(assembly => assembly.GetExportedTypes())
                .Where(type => typeof(Effect).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (Effect)Activator.CreateInstance(type))
                .ToList();

        private static void PrintEffect(Effect effect)
        {
            PluginSupportInfoAttribute about = effect.GetType().GetCustomAttribute<PluginSupportInfoAttribute>();
            IPluginSupportInfo info = (IPluginSupportInfo)Activator.CreateInstance(about.Type);
            // An effect without an Image prints empty width and height.
            Console.WriteLine($"{effect.Name}  (Effects > {effect.SubMenuName}, icon {effect.Image?.Width} x {effect.Image?.Height})");
            Console.WriteLine($"  About: {about.DisplayName ?? info.DisplayName} | {info.Author} | {about.Copyright ?? info.Copyright} | {info.Version} | {info.WebsiteUri}");
        }

        /// <summary>
        /// Picks the rendering path by the effect's kind. A PropertyBasedEffect renders from one
        /// Surface into another. Any other effect is cast to PropertyBasedGpuDrawingEffect and
        /// draws straight onto the output bitmap. In both paths the properties are built from the
        /// settings, and the dialog is printed, only after the effect's environment is set.
        /// </summary>
        private static void Render(Effect effect, string inPath, string outPath, List<string> settings)
        {
            ColorBgra primary = ColorBgra.Black;
            // --primary may sit anywhere among the settings. It and the value after it are
            // removed, so the rest parse as Property=value. For example, FF8000 parses as hex
            // 0xFF8000 and becomes an opaque colour; without the flag the primary colour is black.
            int primaryAt = settings.IndexOf("--primary");
            if (primaryAt >= 0)
            {
                primary = ColorBgra.FromOpaqueInt32(int.Parse(settings[primaryAt + 1], NumberStyles.HexNumber));
                settings.RemoveRange(primaryAt, 2);
            }

            using (Bitmap input = new Bitmap(inPath))
            {
                // The selection is always the whole image.
                Rectangle selection = new Rectangle(0, 0, input.Width, input.Height);
                if (effect is PropertyBasedEffect cpuEffect)
                {
                    using (Surface src = new Surface(input.Width, input.Height))
                    using (Surface dst = new Surface(input.Width, input.Height))
                    {
                        // src must hold the image before it is handed to the environment as the
                        // source surface.
                        CopyPixels(input, src, true);
                        cpuEffect.EnvironmentParameters = new EffectEnvironmentParameters(primary, src, selection);
                        PropertyBasedEffectConfigToken token = ShowDialog(effect, settings);
                        cpuEffect.SetRenderInfo(token, new RenderArgs(dst), new RenderArgs(src));
                        // The one selection rectangle is rendered in a single call: start index 0,
                        // length 1.
                        cpuEffect.Render(new[] { selection }, 0, 1);
                        using (Bitmap output = new Bitmap(input.Width, input.Height, PixelFormat.Format32bppArgb))
                        {
                            // The destination surface is copied back into a 32bpp ARGB bitmap,
                            // which is saved as PNG.
                            CopyPixels(output, dst, false);
                            output.Save(outPath, ImageFormat.Png);
                        }
                    }
                }
                else
                {
                    PropertyBasedGpuDrawingEffect gpuEffect = (PropertyBasedGpuDrawingEffect)effect;
                    // The environment wraps the input bitmap and the full selection. The effect
                    // then draws through a device context over a new bitmap of the same size.
                    gpuEffect.Environment = new GpuDrawingEnvironment(input, selection);
                    gpuEffect.SetToken(ShowDialog(effect, settings));
                    using (Bitmap output = new Bitmap(input.Width, input.Height, PixelFormat.Format32bppArgb))
                    {
                        using (DeviceContext deviceContext = new DeviceContext(output))
                        {
                            // The device context is disposed before the bitmap is saved.
                            gpuEffect.Draw(deviceContext);
                        }
                        output.Save(outPath, ImageFormat.Png);
                    }
                }
            }
            Console.WriteLine("Rendered " + outPath);
        }

        /// <summary>Copies the bitmap's pixels into the surface, or the surface's into the bitmap.</summary>
        private static unsafe void CopyPixels(Bitmap bitmap, Surface surface, bool toSurface)
        {
            // The bitmap is locked over the surface's bounds in 32bpp ARGB. That format lies in
            // memory as B, G, R, A, the same order as ColorBgra, so rows copy byte for byte. The
            // bitmap must be at least as large as the surface.
            BitmapData data = bitmap.LockBits(surface.Bounds, toSurface ? ImageLockMode.ReadOnly : ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Each row copies width times four bytes; a 100-pixel row is 400 bytes.
            long rowBytes = surface.Width * sizeof(ColorBgra);
            for (int y = 0; y < surface.Height; y++)
            {
                // Bitmap rows are stepped by the locked Stride, not by rowBytes, so any row
                // padding is skipped.
                byte* row = (byte*)data.Scan0 + y * data.Stride;
                ColorBgra* pixels = surface.GetPointPointerUnchecked(0, y);
                if (toSurface)
                {
                    Buffer.MemoryCopy(row, pixels, rowBytes, rowBytes);
                }
                else
                {
                    Buffer.MemoryCopy(pixels, row, rowBytes, rowBytes);
                }
            }
            bitmap.UnlockBits(data);
        }

        /// <summary>Creates the properties and the dialog, applies the settings and prints the dialog as it then stands.</summary>
        private static PropertyBasedEffectConfigToken ShowDialog(Effect effect, List<string> settings)
        {
            PropertyCollection props = effect.CreatePropertyCollection();
            // Settings apply in order, so a later setting of the same property overwrites an
            // earlier one.
            foreach (string setting in settings)
            {
                // The split stops at the first '=', so the value may itself hold '=': "Text=a=b"
                // sets Text to "a=b". A setting without '=' passes empty text.
                string[] nameValue = setting.Split(new[] { '=' }, 2);
                Property property = props[nameValue[0]];
                property.Value = ParseValue(property, nameValue.Length > 1 ? nameValue[1] : string.Empty);
            }

            // The controls are built after the values are set, so the printout shows the applied
            // values.
            ControlInfo configUI = effect.CreateConfigUI(props);
            Console.WriteLine("Window: " + effect.CreateWindowProperties()[ControlInfoPropertyNames.WindowTitle].Value);
            PrintControls(configUI, string.Empty);
            // The token wraps the same collection the settings were written into.
            return new PropertyBasedEffectConfigToken(props);
        }

        private static object ParseValue(Property property, string text)
        {
            // The numbers are comma-separated with '.' decimals in every culture. For example,
            // "0.5,-0.25" becomes the pair (0.5, -0.25); numbers past the needed count are
            // ignored.
            double[] Numbers() => text.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            switch (property)
            {
                case Int32Property _:
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case DoubleProperty _:
                    return double.Parse(text, CultureInfo.InvariantCulture);
                case BooleanProperty _:
                    // bool.Parse accepts true and false in any letter case.
                    return bool.Parse(text);
                case StaticListChoiceProperty choice:
                    // A choice matches when its ToString equals the text. With no match, the raw
                    // text itself is returned.
                    return choice.ValueChoices.FirstOrDefault(value => value.ToString() == text) ?? text;
                case DoubleVectorProperty _:
                    double[] pair = Numbers();
                    return Pair.Create(pair[0], pair[1]);
                case DoubleVector3Property _:
                    double[] triple = Numbers();
                    return Tuple.Create(triple[0], triple[1], triple[2]);
                default:
                    // Any other property kind receives the text as a string.
                    return text;
            }
        }

        /// <summary>
        /// Walks the control tree depth-first. A tab page sets the "[Title] " prefix for everything
        /// beneath it. Because the prefix is a parameter, it never leaks into sibling subtrees.
        /// </summary>
        private static void PrintControls(ControlInfo control, string tab)
        {
            if (control is TabPageControlInfo page)
            {
                tab = "[" + page.Text.Trim() + "] ";
            }
            if (control is PropertyControlInfo propertyControl)
            {
                Property property = propertyControl.Property;
                Console.WriteLine($"  {tab}{property.Name}: {propertyControl.ControlType}" +
                    $" \"{propertyControl.ControlProperties[ControlInfoPropertyNames.DisplayName]}\"" +
                    $" \"{Escape(propertyControl.ControlProperties[ControlInfoPropertyNames.Description])}\"" +
                    (property.ReadOnly ? " read-only" : string.Empty) + " = " + Escape(property.Value));
                if (property is StaticListChoiceProperty choice)
                {
                    // The choices are printed with their display names where the control gives
                    // one, and otherwise with their ToString.
                    Console.WriteLine("      " + string.Join(" | ", choice.ValueChoices.Select(value =>
                        propertyControl.ValueDisplayNames.TryGetValue(value, out string name) ? name : value.ToString())));
                }
            }
            foreach (ControlInfo child in control.ChildControls)
            {
                PrintControls(child, tab);
            }
        }

        /// <summary>
        /// Keeps each printed value on one line: CR is dropped and LF becomes a literal \n, so
        /// "a\r\nb" prints as a\nb.
        /// </summary>
        private static string Escape(object value) => value.ToString().Replace("\r", string.Empty).Replace("\n", "\\n");

        /// <summary>Presses the dialog's Help button as Paint.NET does.</summary>
        private static void PressHelp(Effect effect)
        {
            // The title, content and content type all come from the effect's window properties.
            PropertyCollection windowProps = effect.CreateWindowProperties();
            string title = (string)windowProps[ControlInfoPropertyNames.WindowTitle].Value;
            string content = (string)windowProps[ControlInfoPropertyNames.WindowHelpContent].Value;
            switch ((WindowHelpContentType)windowProps[ControlInfoPropertyNames.WindowHelpContentType].Value)
            {
                case WindowHelpContentType.CustomViaCallback:
                    // The effect's non-public instance OnWindowHelpButtonClicked is found by
                    // reflection. It is called with a null first argument and the help content.
                    effect.GetType()
                        .GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(effect, new object?[] { null, content });
                    break;
                case WindowHelpContentType.PlainText:
                    // Plain-text help appears in a message box, with the window title as its
                    // caption.
                    MessageBox.Show(content, title);
                    break;
                default:
                    // Any other content type prints a line saying there is no help.
                    Console.WriteLine(effect.Name + " has no help.");
                    break;
            }
        }
    }
}
