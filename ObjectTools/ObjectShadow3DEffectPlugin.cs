/*
 * Builds a Paint.NET effect that casts a soft, tilted shadow from the layer's non-transparent
 * pixels. OnSetRenderInfo copies the dialog values into fields and calls PreRender, which turns
 * the whole source into an opaque silhouette in wrk, projects it into aux with the built-in
 * rotate/zoom effect, and sets up the Gaussian blur to read aux and write the destination.
 * OnRender then calls Render for each region; Render runs the blur there and rewrites each pixel
 * as the shadow color at the blurred alpha times the intensity, either alone or under the source.
 * The silhouette and projection are rebuilt only when ReCalcWRKsurface is set, either by a change
 * in angle, pan or distance or when the surfaces are first allocated. The remaining code builds
 * the dialog, warns when the layer holds no object, and shows a compressed RTF help text in a
 * modal window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.Rendering;
using PaintDotNet.PropertySystem;

namespace ObjectTools
{
    [PluginSupportInfo(typeof(PluginSupportInfo),
        DisplayName = "Object Shadow 3D",
        Copyright = "Cause your text or other object to cast a 3D shadow")]
    public partial class ObjectShadow3DEffectPlugin : PropertyBasedEffect
    {
        /// <summary>
        /// Passed to the base constructor and reused in the help window's caption.
        /// </summary>
        public static string StaticName
        {
            get { return "Object Shadow 3D"; }
        }
        public static Image StaticIcon
        {
            // Looks up ObjectShadow3D.png among the assembly's embedded resources, scoped by this
            // type's namespace.
            get { return new Bitmap(typeof(ObjectShadow3DEffectPlugin), "ObjectShadow3D.png"); }
        }
        public static string SubmenuName
        {
            get { return "Object"; }
        }
        /// <summary>
        /// Keys that link each property in the collection to its dialog control and to the token
        /// reads in OnSetRenderInfo; Zoom is labelled Background Distance in the dialog, and its
        /// value is inverted before use.
        /// </summary>
        public enum PropertyNames
        {
            RollRotate,
            Pan,
            Zoom,
            Focus,
            Intensity,
            PrimaryColor,
            KeepOnlyShadow
        }

        #region Effect Private Data
        /// <summary>
        /// These defaults are overwritten from the token in OnSetRenderInfo before any rendering
        /// takes place.
        /// </summary>
        private double intensity = 0.75;
        private bool keepOnlyShadow = false;
        /// <summary>
        /// Divisor for the rotate/zoom scale, because PreRender passes 1/backgroundDistance; the
        /// dialog's minimum of 0.6 keeps the division finite.
        /// </summary>
        private double backgroundDistance = 1d;
        private int focus = 2;
        /// <summary>
        /// rollRotate, pan and backgroundDistance double as the inputs of the last projection; a
        /// differing token value sets ReCalcWRKsurface.
        /// </summary>
        private Tuple<double, double, double> rollRotate = Tuple.Create<double, double, double>(-16d, -90d, 65d);
        private Pair<double, double> pan = Pair.Create<double, double>(0.09, 0.2);
        private bool usePrimaryColor = false;
        /// <summary>
        /// wrk holds the opaque silhouette of the whole source, and aux holds that silhouette after
        /// rotate/zoom as the blur's input. Both are allocated at source size on the first
        /// PreRender and released in OnDispose.
        /// </summary>
        private Surface wrk = null;
        private Surface aux = null;
        /// <summary>
        /// Built-in effects driven directly: rotate/zoom maps wrk into aux, and the blur maps aux
        /// into the destination.
        /// </summary>
        private GaussianBlurEffect gaussianblurEffect = new PaintDotNet.Effects.GaussianBlurEffect();
        private RotateZoomEffect rotatezoomEffect = new RotateZoomEffect();
        private PropertyCollection gaussianblurProps;
        private PropertyCollection rotatezoomProps;
        /// <summary>
        /// Normal blend at full opacity, used by Render to lay the source pixel over the shadow
        /// pixel.
        /// </summary>
        private BinaryPixelOp normalOp = LayerBlendModeUtil.CreateCompositionOp(LayerBlendMode.Normal, 255);
        /// <summary>
        /// Starts true so the first PreRender builds wrk and aux; it is cleared only at the end of
        /// a PreRender that ran to completion.
        /// </summary>
        private bool ReCalcWRKsurface = true;
        #endregion
        public ObjectShadow3DEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable | EffectFlags.LegacyROIs }) //<- Effect needs to know or not it is configurable
        {
        }

        #region CreatePropertiesCollection
        /// <summary>
        /// These ranges bound what reaches the math. Zoom of at least 0.6 keeps 1/Zoom at about
        /// 1.667 or less, Focus from 1 to 100 becomes the blur radius, and Intensity from 0 to 1
        /// keeps the scaled alpha within a byte.
        /// </summary>
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>
            {
                new DoubleVector3Property(PropertyNames.RollRotate, Tuple.Create<double, double, double>(0, -90, 65), Tuple.Create<double, double, double>(-180, -180, 0), Tuple.Create<double, double, double>(180, 180, 90), false),
                new DoubleVectorProperty(PropertyNames.Pan, Pair.Create<double, double>(0, 0), Pair.Create<double, double>(-1, -1), Pair.Create<double, double>(1, 1), false),
                new DoubleProperty(PropertyNames.Zoom, 1d, 0.6d, 16.0d),
                new DoubleProperty(PropertyNames.Intensity, 0.75d, 0d, 1d),
                new Int32Property(PropertyNames.Focus, 3, 1, 100),
                new BooleanProperty(PropertyNames.PrimaryColor, false),
                new BooleanProperty(PropertyNames.KeepOnlyShadow, false),
            };
            return new PropertyCollection(props);
        }
        #endregion

        #region CreateConfigUI              ==============
        /// <summary>
        /// Builds the default dialog from the properties, restyles its controls, and puts a warning
        /// on the rotation control when the layer has no object.
        /// </summary>
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            // Image of the source inside the selection bounds, shown beneath the pan control so
            // the offset can be placed against the picture.
            ImageResource irsource = ImageResource.FromImage(
                EnvironmentParameters.SourceSurface.CreateAliasedBitmap(EnvironmentParameters.SelectionBounds));

            ControlInfo configUI = CreateDefaultConfigUI(props);

            // An empty display name hides the control's caption.
            configUI.SetPropertyControlValue(PropertyNames.RollRotate, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlType(PropertyNames.RollRotate, PropertyControlType.RollBallAndSliders);
            configUI.SetPropertyControlValue(PropertyNames.RollRotate, ControlInfoPropertyNames.UpDownIncrementX, 0.01d);
            configUI.SetPropertyControlValue(PropertyNames.RollRotate, ControlInfoPropertyNames.UpDownIncrementY, 0.01d);
            configUI.SetPropertyControlValue(PropertyNames.RollRotate, ControlInfoPropertyNames.UpDownIncrementZ, 0.01d);
            configUI.SetPropertyControlValue(PropertyNames.RollRotate, ControlInfoPropertyNames.DecimalPlaces, 3);

            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.SliderSmallChangeX, 0.05d);
            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.SliderLargeChangeX, 0.25d);
            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.UpDownIncrementX, 0.01d);
            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.SliderSmallChangeY, 0.05d);
            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.SliderLargeChangeY, 0.25d);
            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.UpDownIncrementY, 0.01d);
            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Pan, ControlInfoPropertyNames.StaticImageUnderlay, irsource);

            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DisplayName, "Background Distance");
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderLargeChange, 0.25d);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderSmallChange, 0.05d);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.UpDownIncrement, 0.01d);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DecimalPlaces, 3);

            configUI.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.DisplayName, "Shadow Intinsity");
            configUI.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.ControlColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Black });
            configUI.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.SliderLargeChange, 0.1d);
            configUI.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.SliderSmallChange, 0.05d);
            configUI.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.UpDownIncrement, 0.01d);
            configUI.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.DecimalPlaces, 3);

            configUI.SetPropertyControlValue(PropertyNames.Focus, ControlInfoPropertyNames.DisplayName, "Focus");

            // With the display name blanked, the Description text serves as the checkbox caption.
            configUI.SetPropertyControlValue(PropertyNames.PrimaryColor, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.PrimaryColor, ControlInfoPropertyNames.Description, "Use primary color instead of black");

            configUI.SetPropertyControlValue(PropertyNames.KeepOnlyShadow, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.KeepOnlyShadow, ControlInfoPropertyNames.Description, "Keep shadow only");

            //Check source surface for alpha channel usage
            bool hasTransparent = false;
            bool hasOpaque = false;
            bool found = false;

            // Scans column by column and stops as soon as it has seen both a pixel with zero alpha
            // and a pixel with any alpha. A layer that is all opaque or all transparent is read in
            // full and leaves found false. For example, on a layer where pixel (0,0) is clear and
            // (0,1) is opaque, the scan stops after two reads.
            for (int i = 0; i < EnvironmentParameters.SourceSurface.Width; ++i)
            {
                for (int j = 0; j < EnvironmentParameters.SourceSurface.Height; ++j)
                {
                    if (EnvironmentParameters.SourceSurface[i, j].A == 0)
                        hasTransparent = true;
                    else
                        hasOpaque = true;

                    found = hasTransparent && hasOpaque;
                    if (found)
                        break;
                }
                if (found)
                    break;
            }

            if (!found)
            {
                // Shown as the description under the rotation control; the else branch clears it.
                configUI.SetPropertyControlValue(PropertyNames.RollRotate, ControlInfoPropertyNames.Description, "Note: This effect is designed to work with \"objects\".\nObjects are defined as a group of nontransparent pixels\nsurrounded by transparent pixels.\nError: No objects detected on this layer.");
            }
            else
                configUI.SetPropertyControlValue(PropertyNames.RollRotate, ControlInfoPropertyNames.Description, string.Empty);


            return configUI;
        }

        #endregion
        #region OnSetRenderInfo             ==============
        /// <summary>
        /// Runs before rendering whenever settings change. Only angle, pan and distance invalidate
        /// the projected silhouette. Focus, intensity, color and shadow-only act in the blur setup
        /// or in Render, and both of those run on every pass.
        /// </summary>
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            if (rollRotate != token.GetProperty<DoubleVector3Property>(PropertyNames.RollRotate).Value)
            {
                rollRotate = token.GetProperty<DoubleVector3Property>(PropertyNames.RollRotate).Value;
                ReCalcWRKsurface = true;
            }
            if (pan != token.GetProperty<DoubleVectorProperty>(PropertyNames.Pan).Value)
            {
                pan = token.GetProperty<DoubleVectorProperty>(PropertyNames.Pan).Value;
                ReCalcWRKsurface = true;
            }
            if (backgroundDistance != token.GetProperty<DoubleProperty>(PropertyNames.Zoom).Value)
            {
                backgroundDistance = token.GetProperty<DoubleProperty>(PropertyNames.Zoom).Value;
                ReCalcWRKsurface = true;
            }
            focus = token.GetProperty<Int32Property>(PropertyNames.Focus).Value;

            intensity = token.GetProperty<DoubleProperty>(PropertyNames.Intensity).Value;
            usePrimaryColor = token.GetProperty<BooleanProperty>(PropertyNames.PrimaryColor).Value;
            keepOnlyShadow = token.GetProperty<BooleanProperty>(PropertyNames.KeepOnlyShadow).Value;

            // Must follow the field updates, because PreRender reads rollRotate, pan,
            // backgroundDistance and focus to configure the nested effects.
            this.PreRender(dstArgs.Surface, srcArgs.Surface);

            base.OnSetRenderInfo(token, dstArgs, srcArgs);
        }
        #endregion


        #region webHelpButton ==================================================================
        #region Window Help
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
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
                // GetModuleHandle finds only a module already loaded in the process and returns
                // zero otherwise, which falls through to the default text.
                IntPtr module = GetModuleHandle(library);
                StringBuilder buffer = new StringBuilder(256);
                // The buffer's capacity is the maximum length. LoadString returns the number of
                // characters copied, so zero means no string was found.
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
        /// Help window controls, kept in fields so the link handler can move focus back to the OK
        /// button; each opening replaces them.
        /// </summary>
        private RichTextBox rtb_HelpBox = null;
        private Button btn_HelpBoxOKButton = null;
        /// <summary>
        /// Opens a clicked link through the host's shell service, then returns focus to the OK
        /// button.
        /// </summary>
        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }
        /// <summary>
        /// Decodes Base64 text whose first four bytes hold the uncompressed length as an Int32 in
        /// the machine's byte order, followed by GZip data, and returns the decompressed bytes read
        /// as UTF-8. Invalid Base64, fewer than four bytes or a negative length all throw.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // Only the bytes after the four-byte prefix go into the stream, and the stream is
                // rewound so that GZipStream reads from its start.
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];
                Span<byte> span = buffer;

                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int offset = 0;
                    // Read may return fewer bytes than asked, so reading repeats until the buffer
                    // is full. A zero read ends the loop early and leaves the rest of the buffer
                    // zero. With a prefix of 1000, reads of 600 and then 400 fill it in two
                    // passes.
                    while (offset < span.Length)
                    {
                        int read = zip.Read(span.Slice(offset));
                        if (read == 0)
                            break;
                        offset += read;
                    }
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }
        #endregion Window Help

        /// <summary>
        /// Reads the embedded resource named by helpContent, decompresses it with DecompressString
        /// and shows the resulting RTF in a modal, resizable window with an OK button.
        /// GetManifestResourceStream returns null for an unknown name, and the StreamReader
        /// constructor throws on null.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            //... read file
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string runHelpTxt = "";

            using (Stream stream = assembly.GetManifestResourceStream(helpContent))
            using (StreamReader reader = new StreamReader(stream))
            {
                runHelpTxt = reader.ReadToEnd();
            }
            using (Form runHelp = new Form()) //---------------------- create popup window that displays the help text
            {
                runHelp.SuspendLayout();
                runHelp.AutoScaleDimensions = new SizeF(96, 96);
                runHelp.AutoScaleMode = AutoScaleMode.Dpi;
                // The caption suffix and the button text come from user32 string resources when
                // available, with English defaults otherwise.
                runHelp.Text = ObjectShadow3DEffectPlugin.StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
                runHelp.AutoSize = false;
                runHelp.ClientSize = new System.Drawing.Size(564, 392);
                runHelp.MinimumSize = new System.Drawing.Size(330, 255 + 27);
                runHelp.FormBorderStyle = FormBorderStyle.Sizable;
                runHelp.ShowInTaskbar = false;
                runHelp.MinimizeBox = false;
                runHelp.StartPosition = FormStartPosition.CenterParent;
                // StaticIcon builds a new Bitmap on each access, so it is read once and disposed with
                // the window; the icon handle made from it is destroyed after the window closes.
                using Bitmap icon = (Bitmap)ObjectShadow3DEffectPlugin.StaticIcon;
                if (icon != null)
                {
                    runHelp.Icon = Icon.FromHandle(icon.GetHicon());
                }
                else
                {
                    runHelp.ShowIcon = false;
                }

                // Because the button carries a DialogResult, a click closes the modal window. Its
                // top-left corner starts 92 pixels left of and 33 above the client's bottom-right
                // corner, and the anchors keep that gap as the window is resized.
                btn_HelpBoxOKButton = new Button
                {
                    AutoSize = true,
                    Text = LoadLocalizedString("user32.dll", 800, "OK"),
                    DialogResult = DialogResult.Cancel,
                    Size = new System.Drawing.Size(84, 24),
                    Location = new System.Drawing.Point((runHelp.ClientSize.Width - 92), (runHelp.ClientSize.Height - 33)),
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom
                };
                runHelp.Controls.Add(btn_HelpBoxOKButton);


                // Fills the window above the button and stretches with it; URL detection makes
                // links in the text clickable through rtb_LinkClicked.
                rtb_HelpBox = new RichTextBox
                {
                    Size = new System.Drawing.Size(564, 350),
                    Location = new System.Drawing.Point(0, 0),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    DetectUrls = true,
                    WordWrap = true,
                    ScrollBars = RichTextBoxScrollBars.ForcedVertical,
                    BorderStyle = BorderStyle.None
                };
                // Keeps the box's current font family but sets it to 10 points.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10f);
                rtb_HelpBox.LinkClicked += rtb_LinkClicked;
                rtb_HelpBox.ReadOnly = false;
                rtb_HelpBox.Rtf = DecompressString(runHelpTxt);
                rtb_HelpBox.ReadOnly = true;

                runHelp.Controls.Add(rtb_HelpBox);
                runHelp.ResumeLayout();
                // Blocks until the window closes; the icon handle can be released only after this
                // returns.
                runHelp.ShowDialog();
                try
                {
                    // Only a handle made by GetHicon is destroyed; the catch matches
                    // LoadLocalizedString for hosts where user32 is unavailable.
                    if (icon != null) DestroyIcon(runHelp.Icon.Handle);
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                }
            }
        }
        /// <summary>
        /// The callback content type makes the dialog's help button call back into the effect
        /// instead of the host showing the content itself; the content value is the manifest
        /// resource name of the compressed help text.
        /// </summary>
        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Add help button to effect UI
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Object Shadow 3D v5.2";
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "ObjectTools.ObjectHelp.rtz";
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
            base.OnCustomizeConfigUIWindowProperties(props);
        }
        #endregion webHelpButton END ================================================================================

        #region OnRender                    ==============
        /// <summary>
        /// Each rectangle in the slice is handled on its own by Render, which both runs the blur
        /// for that region and composites it.
        /// </summary>
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            if (length == 0)
                return;
            for (int index = startIndex; index < startIndex + length; ++index)
            {
                Render(this.DstArgs.Surface, this.SrcArgs.Surface, rois[index]);
            }
        }
        #endregion

        #region OnDispose                   ==============
        /// <summary>
        /// Releases the work surfaces and nested effects only on explicit disposal, and nulls them
        /// so that a second call has nothing left to release.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                wrk?.Dispose();
                wrk = null;
                aux?.Dispose();
                aux = null;

                gaussianblurEffect?.Dispose();
                gaussianblurEffect = null;
                rotatezoomEffect?.Dispose();
                rotatezoomEffect = null;
            }
            base.OnDispose(disposing);
        }
        #endregion

        #region Helpers                     ==============

        /// <summary>
        /// The unchecked pointers require rect to lie inside both surfaces; PreRender passes
        /// src.Bounds and a wrk sized from src. Cancellation is checked once per row.
        /// </summary>
        private unsafe void CreateShadowSurface(Surface dst, Surface src, Rectangle rect)
        {
            // Any pixel with nonzero alpha becomes a full shadow pixel, so soft or anti-aliased
            // edges turn hard here and are only softened later by the blur. The silhouette is
            // opaque; Render applies the intensity, so an intensity change needs no rebuild.
            ColorBgra shadowColor = ColorBgra.Black;
            ColorBgra clearColor = ColorBgra.TransparentBlack;

            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                if (IsCancelRequested) return;
                ColorBgra* srcPointer = src.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* dstPointer = dst.GetPointPointerUnchecked(rect.Left, y);

                for (int x = rect.Left; x < rect.Right; x++)
                {
                    *dstPointer = srcPointer->A > 0 ? shadowColor : clearColor;
                    ++srcPointer;
                    ++dstPointer;
                }
            }
        }

        /// <summary>
        /// When the flag is set, this writes the silhouette to wrk and rotates and zooms it into
        /// aux, using angle rollRotate, offset pan and zoom 1/backgroundDistance, with no
        /// antialiasing or edge filling. For example, a distance of 2 gives zoom 0.5, which halves
        /// the shadow. The blur is reconfigured on every call to read aux and write dst with radius
        /// focus, so OnRender only has to run it.
        /// </summary>
        private void PreRender(Surface dst, Surface src)
        {
            // The surfaces are sized from the first source seen and reused after that.
            if (wrk == null)
            {
                wrk = new Surface(src.Size);
                ReCalcWRKsurface = true;
            }
            if (aux == null)
            {
                aux = new Surface(src.Size);
                ReCalcWRKsurface = true;
            }
            PropertyBasedEffectConfigToken token;
            if (ReCalcWRKsurface)
            {
                CreateShadowSurface(wrk, src, src.Bounds);
                // The nested effect shares this effect's environment parameters before its
                // property collection is built.
                rotatezoomEffect.EnvironmentParameters = EnvironmentParameters;
                rotatezoomProps = rotatezoomEffect.CreatePropertyCollection();
                token = new PropertyBasedEffectConfigToken(rotatezoomProps);
                token.SetPropertyValue(RotateZoomEffect.PropertyNames.Angle, rollRotate);
                token.SetPropertyValue(RotateZoomEffect.PropertyNames.Offset, pan);
                token.SetPropertyValue(RotateZoomEffect.PropertyNames.Zoom, 1.0 / backgroundDistance);
                token.SetPropertyValue(RotateZoomEffect.PropertyNames.AntiAliasing, false);
                token.SetPropertyValue(RotateZoomEffect.PropertyNames.FillEdges, false);

                rotatezoomEffect.SetRenderInfo(token, new RenderArgs(aux), new RenderArgs(wrk));
                // Returning here skips clearing the flag, so the next PreRender rebuilds both
                // surfaces.
                if (IsCancelRequested)
                    return;

                // One rectangle covering the whole surface projects all of aux at once, because
                // the blur of any later region reads the pixels around it.
                rotatezoomEffect.Render(new Rectangle[] { wrk.Bounds }, 0, 1);
            }

            gaussianblurEffect.EnvironmentParameters = EnvironmentParameters;
            gaussianblurProps = gaussianblurEffect.CreatePropertyCollection();
            token = new PropertyBasedEffectConfigToken(gaussianblurProps);
            // Focus goes straight in as the blur radius, within the property's range of 1 to 100.
            token.SetPropertyValue(GaussianBlurEffect.PropertyNames.Radius, focus);
            gaussianblurEffect.SetRenderInfo(token, new RenderArgs(dst), new RenderArgs(aux));
            // Reached only after any needed projection has been fully rendered.
            ReCalcWRKsurface = false;
        }

        /// <summary>
        /// Renders one region: the blur first writes its result for rect into dst, and the loops
        /// then read dst as the blurred shadow, so this order is required.
        /// </summary>
        private unsafe void Render(Surface dst, Surface src, Rectangle rect)
        {
            // The primary color is forced opaque, so only the blurred alpha times intensity sets
            // the shadow's transparency.
            ColorBgra shadowColor = usePrimaryColor ? EnvironmentParameters.PrimaryColor.NewAlpha(255) : ColorBgra.Black;

            if (IsCancelRequested)
                return;

            gaussianblurEffect.Render(new Rectangle[] { rect }, 0, 1);

            // Source pixels are not read in this mode, so the output holds the shadow alone.
            if (keepOnlyShadow)
            {
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    if (IsCancelRequested) return;
                    ColorBgra* dstPointer = dst.GetPointPointerUnchecked(rect.Left, y);

                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        // The cast truncates: a blurred alpha of 200 at intensity 0.75 gives 150,
                        // and 255 gives 191.
                        ColorBgra pixel = *dstPointer;
                        *dstPointer = shadowColor.NewAlpha((byte)(pixel.A * intensity));
                        ++dstPointer;
                    }
                }
                return;
            }
            else
            {
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    if (IsCancelRequested) return;
                    ColorBgra* srcPointer = src.GetPointPointerUnchecked(rect.Left, y);
                    ColorBgra* dstPointer = dst.GetPointPointerUnchecked(rect.Left, y);

                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        // Normal blending puts the source pixel, the second operand, over the
                        // tinted shadow. Fully opaque source pixels therefore hide the shadow, and
                        // at intensity 0 the result is the source over transparency.
                        ColorBgra pixel = *dstPointer;
                        *dstPointer = normalOp.Apply(shadowColor.NewAlpha((byte)(pixel.A * intensity)), *srcPointer);
                        ++srcPointer;
                        ++dstPointer;
                    }
                }
            }
        }
        #endregion
    }
}
