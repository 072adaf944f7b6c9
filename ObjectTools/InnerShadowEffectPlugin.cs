/*
 * Adds an "Inner Shadow" effect to the host's Object submenu that darkens the inside edges of
 * non-transparent shapes, as if they were cutouts lit from one angle. OnSetRenderInfo first builds
 * a cutout mask that is opaque black wherever the source is fully transparent. It then
 * motion-blurs that mask along the light angle into shadowMask. OnRender then Gaussian-blurs
 * shadowMask into each destination tile and recolours it, either over the source pixels or as a
 * shadow alone, clipped to the source alpha. The remaining members set up the dialog controls, the
 * object check and a help window whose RTF text is stored gzip-compressed in a resource.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ObjectTools
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Inner Shadow", 
        Copyright = "Treat your object as a cutout that casts a shadow")]
    public partial class InnerShadowEffectPlugin : PropertyBasedEffect
    {
        /// <summary>
        /// Each entry keys one dialog property: angle, length, blur radius, strength, colour and
        /// the keep-original flag, in that order, as mapped in OnCreateConfigUI and read back in
        /// OnSetRenderInfo.
        /// </summary>
        public enum PropertyNames
        {
            Amount1,
            Amount2,
            Amount3,
            Amount4,
            Amount5,
            Amount6,
        }

        // this is the name of the effect that will be displayed in the menu
        public static string StaticName
        {
            get
            {
                return "Inner Shadow";
            }
        }

        // and this is its icon
        public static System.Drawing.Image StaticIcon
        {
            get
            {
                // Each call creates a new Bitmap from a resource next to this type, so the caller
                // owns and disposes it; scaled displays get the 32 variant.
                if (UIScaleFactor.Current.Scale > 1.0)
                {
                    return new Bitmap(typeof(InnerShadowEffectPlugin), "InnerShadow32.png");
                }

                return new Bitmap(typeof(InnerShadowEffectPlugin), "InnerShadow.png");
            }
        }

        public static string SubmenuName
        {
            get { return "Object"; }
        }

        /// <summary>
        /// These Win32 imports serve only the help window: caption and button text, and freeing the
        /// icon handle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        // Loads string id from the library's string table; the default text where the library, its entry
        // point or the string is missing (under Mono the DllImports throw).
        private static string LoadLocalizedString(string library, uint id, string defaultText)
        {
            try
            {
                IntPtr module = GetModuleHandle(library);
                StringBuilder buffer = new StringBuilder(256);
                // LoadString returns the number of characters copied, so 0 means the id is absent
                // and the default text is used.
                if (module != IntPtr.Zero && LoadString(module, id, buffer, buffer.Capacity) > 0)
                {
                    return buffer.ToString();
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
            }
            return defaultText;
        }

        /// <summary>
        /// The Configurable flag makes the host show the dialog built by OnCreateConfigUI before
        /// rendering.
        /// </summary>
        public InnerShadowEffectPlugin()
           : base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable })
        {
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            // The colour is stored as an RGB integer without alpha (0 to 0xFFFFFF);
            // OnSetRenderInfo turns it back into an opaque colour.
            List<Property> props = new List<Property>
            {
                new DoubleProperty(PropertyNames.Amount1, -45, -180, 180),
                new Int32Property(PropertyNames.Amount2, 10,  1, 100),
                new Int32Property(PropertyNames.Amount3, 2,  0, 50),
                new DoubleProperty(PropertyNames.Amount4, 0.8, 0.0, 1.0),
                new Int32Property(PropertyNames.Amount5, 
                    ColorBgra.ToOpaqueInt32(ColorBgra.Black), 0, 0xffffff),
                new BooleanProperty(PropertyNames.Amount6, true)
            };

            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            ControlInfo configUI = CreateDefaultConfigUI(props);

            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "Light Angle");
            configUI.SetPropertyControlType(PropertyNames.Amount1, PropertyControlType.AngleChooser);

            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, "Shadow Length");
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DisplayName, "Blur Radius");

            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.DisplayName, "Shadow Strength");
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.SliderColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Black });

            // With no display names, the colour wheel and checkbox sit under the previous control,
            // and the checkbox shows its Description text "Keep original image" instead.
            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.DisplayName, "");
            configUI.SetPropertyControlType(PropertyNames.Amount5, PropertyControlType.ColorWheel);
            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.ShowHexColorWheel, false);

            configUI.SetPropertyControlValue(PropertyNames.Amount6, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount6, ControlInfoPropertyNames.Description, 
                "Keep original image");

            // Scans the source layer column by column and stops at the first point where both a
            // fully transparent and a partly or fully opaque pixel have been seen.
            bool foundTransparent = false;
            bool foundNontransparent = false;
            bool found = false;

            for (int x = 0; x < this.EnvironmentParameters.SourceSurface.Width; x++)
            {
                for (int y = 0; y < this.EnvironmentParameters.SourceSurface.Height; y++)
                {
                    if (this.EnvironmentParameters.SourceSurface[x, y].A == 0)
                    {
                        foundTransparent = true;
                    }
                    else
                    {
                        foundNontransparent = true;
                    }
                    // Example: a layer with no transparent pixels never sets foundTransparent, so
                    // found stays false after the full scan; a zero-sized surface also ends with
                    // found false.
                    found = foundTransparent && foundNontransparent;

                    if (found)
                    {
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
            }

            // The warning goes into the angle control's description because that is the first
            // control in the dialog; a layer with objects clears it again.
            if (!found)
            {
                configUI.SetPropertyControlValue
                    (PropertyNames.Amount1, ControlInfoPropertyNames.Description, 
                    "Note: This effect is designed to work with \"objects\".\n" +
                    "Objects are defined as a group of nontransparent pixels\n" +
                    "surrounded by transparent pixels.\n" +
                    "Error: No objects detected on this layer.");
            }
            else
            {
                configUI.SetPropertyControlValue
                    (PropertyNames.Amount1, ControlInfoPropertyNames.Description, string.Empty);
            }

            return configUI;
        }

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            lightAngle = newToken.GetProperty<DoubleProperty>(PropertyNames.Amount1).Value;
            shadowLength = newToken.GetProperty<Int32Property>(PropertyNames.Amount2).Value;
            blurRadius = newToken.GetProperty<Int32Property>(PropertyNames.Amount3).Value;
            shadowStrength = newToken.GetProperty<DoubleProperty>(PropertyNames.Amount4).Value;
            // FromOpaqueInt32 sets alpha to 255, so only the RGB part of the property matters.
            shadowColor = ColorBgra.FromOpaqueInt32(newToken.GetProperty<Int32Property>(PropertyNames.Amount5).Value);
            keepOriginal = newToken.GetProperty<BooleanProperty>(PropertyNames.Amount6).Value;

            // The cutout mask depends only on source alpha and is built once, then kept for every
            // later token change.
            if (cutoutMask == null)
            {
                cutoutMask = new Surface(dstArgs.Size);
                // The mask starts fully black and opaque; every source pixel with any alpha
                // becomes transparent, leaving opaque black only where the source is empty.
                cutoutMask.Fill(ColorBgra.Black);
                for (int y = 0; y < srcArgs.Height; y++)
                {
                    for (int x = 0; x < srcArgs.Width; x++)
                    {
                        if (srcArgs.Surface[x, y].A != 0)
                        {
                            cutoutMask[x, y] = ColorBgra.TransparentBlack;
                        }
                    }
                }
            }

            if (shadowMask == null)
            {
                // A new shadowMask resets the cached angle and length so the blur below runs for
                // it.
                shadowMask = new Surface(dstArgs.Size);
                PreviousDistance = 0;
                PreviousAngle = -999;
            }

            // Motion blur is recomputed only when angle or length changed, so dragging blur,
            // strength or colour reuses shadowMask. The initial PreviousAngle of -999 lies outside
            // the [-180,180] range, which forces the first pass to run.
            if (PreviousAngle != lightAngle || PreviousDistance != shadowLength)
            {
                MotionBlurEffect effect = new MotionBlurEffect();
                PropertyBasedEffectConfigToken token = new PropertyBasedEffectConfigToken(effect.CreatePropertyCollection());

                token.SetPropertyValue(MotionBlurEffect.PropertyNames.Angle, lightAngle);
                // Centered false smears the opaque exterior one way along the angle by
                // shadowLength pixels, so it reaches into the object from one side only.
                token.SetPropertyValue(MotionBlurEffect.PropertyNames.Centered, false);
                token.SetPropertyValue(MotionBlurEffect.PropertyNames.Distance, shadowLength);

                // Motion blur reads the mask in cutoutMask and writes shadowMask, covering the whole
                // surface in one call because later tiles sample neighbours outside their own
                // rectangle.
                effect.SetRenderInfo(token, new RenderArgs(shadowMask), new RenderArgs(cutoutMask));
                effect.Render(new Rectangle[] { cutoutMask.Bounds }, 0, 1);

                // Caching these values lets later calls that only change blur, strength, colour or
                // keep-original skip the motion blur.
                PreviousAngle = lightAngle;
                PreviousDistance = shadowLength;
            }

            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
        }

        private double lightAngle = -45;                  // [-180.00,180.00] Angle that casts the shadow
        private int shadowLength = 10;                    // [1,100] Shadow Length
        private int blurRadius = 2;                       // [0,50] Blur Radius
        private double shadowStrength = 0.8;              // [0.00,1.00] Shadow Strength
        private ColorBgra shadowColor = ColorBgra.Black;  // Shadow color
        private bool keepOriginal = true;                 // [0,0] Keep original image
        /// <summary>
        /// PreviousDistance and PreviousAngle hold the settings of the last motion blur; cutoutMask
        /// and shadowMask are created once and kept for the life of this instance.
        /// </summary>
        private int PreviousDistance;
        private double PreviousAngle = -999;
        private Surface? cutoutMask;
        private Surface? shadowMask;
        private RichTextBox? rtb_HelpBox;
        private Button? btn_HelpBoxOKButton;
        /// <summary>
        /// Normal blend op used to draw the coloured shadow over the source pixel when the original
        /// is kept.
        /// </summary>
        private BinaryPixelOp normalOp = LayerBlendModeUtil.CreateCompositionOp(LayerBlendMode.Normal);

        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            // Opens the clicked URL through the host's shell service, then puts focus back on the
            // OK button, which exists whenever the help box does.
            Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton!.Focus();
        }

        public static string DecompressString(string compressedText)
        {
            // Expected layout after Base64 decoding: a 4-byte length of the decompressed text in
            // BitConverter's byte order, then the gzip data.
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // Only the gzip part is copied into the stream, so the stream is rewound to 0
                // before decompressing.
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                var buffer = new byte[msgLength];
                Span<byte> span = buffer;

                ms.Position = 0;
                using (var zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    var offset = 0;
                    // GZipStream may return fewer bytes than asked, so reads repeat until the
                    // buffer is full or the stream ends.
                    while (offset < span.Length)
                    {
                        int read = zip.Read(span.Slice(offset));
                        if (read == 0)
                        {
                            break;
                        }
                        offset += read;
                    }
                }

                // If the stream ends early, the rest of the buffer stays zero and is decoded as
                // NUL characters.
                return Encoding.UTF8.GetString(buffer);
            }
        }

        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            // helpContent is a manifest resource name such as the one set in
            // OnCustomizeConfigUIWindowProperties; its text is the Base64 string that
            // DecompressString expects.
            var assembly = Assembly.GetExecutingAssembly();
            string compressedText = "";

            using (Stream stream = assembly.GetManifestResourceStream(helpContent))
            using (StreamReader reader = new StreamReader(stream))
            {
                compressedText = reader.ReadToEnd();
            }

            using (var form = new Form())
            {
                form.SuspendLayout();
                // Layout numbers below are given at 96 DPI and scaled by the form's DPI mode.
                form.AutoScaleDimensions = new SizeF(96.0F, 96.0F);
                form.AutoScaleMode = AutoScaleMode.Dpi;
                // The caption falls back to "Help" when the localized string cannot be loaded.
                form.Text = StaticName + " - " + LoadLocalizedString(
                    "user32.dll", 808u, "Help");
                form.AutoSize = false;
                form.ClientSize = new Size(564, 392);
                form.MinimumSize = new Size(330, 282);
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.ShowInTaskbar = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;

                // One bitmap for the icon, disposed with the window; its icon handle is destroyed
                // after the window closes.
                using Bitmap icon = (Bitmap)StaticIcon;
                // Icon.FromHandle does not take ownership of the handle from GetHicon, so it is
                // freed by hand after the dialog closes.
                if (icon != null)
                {
                    form.Icon = System.Drawing.Icon.FromHandle(
                        icon.GetHicon());
                }
                else
                {
                    form.ShowIcon = false;
                }

                // Giving the button a DialogResult makes a click close the modal form without a
                // handler.
                btn_HelpBoxOKButton = new Button()
                {
                    AutoSize = true,
                    Text = LoadLocalizedString("user32.dll", 800u, "OK"),
                    DialogResult = DialogResult.Cancel,
                    Size = new Size(84, 24),
                    Location = new Point(472, 359),
                    Anchor = (AnchorStyles.Bottom | AnchorStyles.Right)
                };
                form.Controls.Add(btn_HelpBoxOKButton);
                rtb_HelpBox = new RichTextBox();
                rtb_HelpBox.Size = new Size(564, 350);
                rtb_HelpBox.Location = new Point(0, 0);
                rtb_HelpBox.Anchor = (
                    AnchorStyles.Top
                    | AnchorStyles.Left
                    | AnchorStyles.Right
                    | AnchorStyles.Bottom
                );
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // Keeps the box's current font face but sets 10 points before the RTF text is
                // loaded.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
                rtb_HelpBox.LinkClicked += rtb_LinkClicked;

                // The box is locked after loading so the help can be read and its links clicked
                // but not edited.
                rtb_HelpBox.ReadOnly = false;
                rtb_HelpBox.Rtf = DecompressString(compressedText);
                rtb_HelpBox.ReadOnly = true;

                form.Controls.Add(rtb_HelpBox);
                form.ResumeLayout();
                // Blocks until the window closes; the help box and button fields then point at
                // controls of a disposed form.
                form.ShowDialog();
                try
                {
                    if (icon != null) DestroyIcon(form.Icon.Handle);
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                }
            }
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Change the effect's window title
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Object Inner Shadow v5.2";

            // This is the name of the embedded compressed help file
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "ObjectTools.ObjectHelp.rtz";

            // CustomViaCallback makes the host delegate help display instead of showing the
            // content itself.
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;

            base.OnCustomizeConfigUIWindowProperties(props);
        }

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            // A zero-length batch returns at once; otherwise each rectangle from rois[startIndex]
            // to rois[startIndex + length - 1] is rendered in turn.
            if (length == 0) return;
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }

        unsafe void Render(Surface dst, Surface src, Rectangle rect)
        {
            // The blurred shadow is written straight into dst for this rectangle and then read
            // back as the shadow value, so dst serves as scratch space before the final pixels
            // replace it.
            GaussianBlurEffect effect = new GaussianBlurEffect();
            PropertyBasedEffectConfigToken parameters = new PropertyBasedEffectConfigToken(effect.CreatePropertyCollection());

            parameters.SetPropertyValue(GaussianBlurEffect.PropertyNames.Radius, blurRadius);

            // Reads shadowMask, which OnSetRenderInfo must already have filled.
            effect.SetRenderInfo(parameters, new RenderArgs(dst), new RenderArgs(shadowMask));
            effect.Render(new Rectangle[] { rect }, 0, 1);

            // Cancellation is checked once per row.
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                if (IsCancelRequested)
                {
                    return;
                }
                // The unchecked pointers assume rect lies inside both surfaces, which share the
                // size of the selection bounds.
                ColorBgra* srcPtr = src.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);

                for (int x = rect.Left; x < rect.Right; x++)
                {
                    ColorBgra pixel = *srcPtr;
                    byte alpha = pixel.A;
                    ColorBgra shadow = *dstPtr;
                    // Example: a blurred alpha of 200 with strength 0.8 gives (byte)160; strength
                    // 0 removes the shadow.
                    byte shadowAlpha = (byte)(shadow.A * shadowStrength);
                    shadow = shadowColor; // Shadow color
                    shadow.A = shadowAlpha;

                    if (keepOriginal)
                    {
                        // The shadow colour is blended over the source pixel, and then the source
                        // alpha is restored, so the shadow shows only inside the object and the
                        // object's outline is unchanged.
                        pixel = normalOp.Apply(pixel, shadow);
                        pixel.A = alpha;
                    }
                    else
                    {
                        pixel = shadow;
                        // Without the original, the pixel is plain shadow colour whose alpha is
                        // capped by the object's, e.g. object alpha 100 and shadow alpha 160 give
                        // 100.
                        pixel.A = Math.Min(alpha, shadow.A);
                    }

                    *dstPtr = pixel;

                    srcPtr++;
                    dstPtr++;
                }
            }
        }
    }
}
