/*
 * Gives a layer's non-transparent pixels a shadow, either drawn under the original pixels or kept
 * on its own. OnSetRenderInfo copies the dialog's values into fields and then calls PreRender.
 * PreRender builds a binary silhouette in the shared wrk and aux surfaces and configures a
 * Gaussian blur that reads aux and writes the destination. The silhouette is shifted along the
 * light direction, or in modern mode smeared with a motion blur. It is rebuilt only when
 * direction, offset or modern mode changes, which the ReCalcWRKsurface flag tracks. OnRender then
 * passes each region to Render, which blurs aux into the destination or, when modern is set and
 * Amount8 is not, derives an edge coverage from wrk, scales it by the intensity and composites the
 * source pixel over it.
 */
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObjectTools
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Object Shadow Pro",
        Copyright = "Cause your text or other object to cast a shadow")]
    public partial class ObjectShadowEffectPlugin : PropertyBasedEffect
    {
        #region Runtime Info
        /// <summary>
        /// Used by the constructor as the menu name and by the help window as the first part of its
        /// title.
        /// </summary>
        public static string StaticName
        {
            get
            {
                return "Object Shadow";
            }
        }

        /// <summary>
        /// Builds a new Bitmap from an embedded resource on every call, picking the larger image
        /// when the UI scale is above 1.0; each caller gets its own bitmap, and the help window
        /// disposes the one it takes.
        /// </summary>
        public static System.Drawing.Image StaticIcon
        {
            get
            {
                if (UIScaleFactor.Current.Scale > 1.0)
                {
                    // For high size us that 32x32 icon
                    return new System.Drawing.Bitmap(typeof(ObjectShadowEffectPlugin), "ObjectShadow32.png");
                }
                else
                {
                    // Else return the 16x16 icon
                    return new System.Drawing.Bitmap(typeof(ObjectShadowEffectPlugin), "ObjectShadow.png");
                }
            }
        }

        public static string SubmenuName
        {
            get
            {
                return "Object";
            }
        }
        #endregion runtime info


        #region PropertyNames
        /// <summary>
        /// Last values read from the token; lightDirection, modern and shadowOffset are compared
        /// with each new token so that only a change in one of them forces the silhouette to be
        /// rebuilt. The initializers match the property defaults except focus, which is overwritten
        /// before first use.
        /// </summary>
        private double lightDirection = -45.0;
        private bool keepOnlyShadow;
        private int shadowOffset = 2;
        private double intensity = .75;
        private bool modern;
        private int focus = 2;
        /// <summary>
        /// Scratch surfaces the size of the source, created on the first PreRender and kept until
        /// disposal. In classic mode wrk holds the unshifted silhouette and aux the shifted one; in
        /// modern mode aux holds the silhouette and wrk its motion-blurred, re-thresholded copy
        /// that Render reads.
        /// </summary>
        private Surface wrk;
        private Surface aux;
        private bool Amount8;
        private double backgroundDistance = 1.0;
        private Tuple<double, double, double> rollRotate = Tuple.Create(-16.0, -90.0, 65.0);
        private Pair<double, double> pan = Pair.Create(0.09, 0.2);
        private bool usePrimaryColor;
        #endregion amounts

        #region PropertyStuff
        /// <summary>
        /// Keys for the properties created in OnCreatePropertyCollection, labelled in
        /// OnCreateConfigUI and read back in OnSetRenderInfo.
        /// </summary>
        public enum PropertyNames
        {
            LightDirection,
            ShadowOffset,
            Modern,
            Focus,
            Intensity,
            PrimaryColor,
            KeepOnlyShadow,
        }

        /// <summary>
        /// Effect instances kept for the plugin's lifetime and reconfigured by PreRender on each
        /// render pass; OnDispose disposes all three.
        /// </summary>
        GaussianBlurEffect gaussianblurEffect = new GaussianBlurEffect();
        PropertyCollection gaussianblurProps;
        RotateZoomEffect rotatezoomEffect = new RotateZoomEffect();
        PropertyCollection rotatezoomProps;
        MotionBlurEffect motionblurEffect = new MotionBlurEffect();
        PropertyCollection motionblurProps;
        /// <summary>
        /// Normal blend at full opacity; Render calls it with the shadow as the lower pixel and the
        /// source as the upper, so the object is drawn over its own shadow.
        /// </summary>
        BinaryPixelOp normalOp = LayerBlendModeUtil.CreateCompositionOp(LayerBlendMode.Normal, 255);
        /// <summary>
        /// Starts true so the first PreRender builds the silhouette; PreRender clears it only after
        /// a pass that was not cancelled.
        /// </summary>
        bool ReCalcWRKsurface = true;
        #endregion propertystuff

        /// <summary>
        /// Kept as fields because the link handler moves focus back to the OK button after opening
        /// a link.
        /// </summary>
        private RichTextBox rtb_HelpBox;
        private Button btn_HelpBoxOKButton;

        /// <summary>
        /// Win32 imports used to read strings from a system library's string table and to free the
        /// icon handle made for the help window.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", EntryPoint = "LoadString", CharSet = CharSet.Unicode)]
        private static extern int LoadString(IntPtr hInstance, uint uID, System.Text.StringBuilder lpBuffer, int nBufferMax);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        // Loads string id from the library's string table; the default text where the library, its entry
        // point or the string is missing (under Mono the DllImports throw).
        private static string LoadLocalizedString(string library, uint id, string defaultText)
        {
            try
            {
                IntPtr module = GetModuleHandle(library);
                // LoadString truncates to the buffer size, so a string of 256 characters or more
                // comes back cut short.
                System.Text.StringBuilder buffer = new System.Text.StringBuilder(256);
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
        /// The Configurable flag makes the host show the dialog that OnCreateConfigUI builds.
        /// </summary>
        public ObjectShadowEffectPlugin() :
            base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable })
        {
        }

        #region PropertyBasedEffectStuff
        /// <summary>
        /// Ranges: direction -180 to 180 degrees, offset 0 to 20 pixels, intensity 0 to 1, focus 1
        /// to 100, which PreRender uses as the Gaussian blur radius.
        /// </summary>
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>
            {
                new DoubleProperty(PropertyNames.LightDirection, -45.0, -180.0, 180.0),
                new Int32Property(PropertyNames.ShadowOffset, 2, 0, 20),
                new BooleanProperty(PropertyNames.Modern, false),
                new DoubleProperty(PropertyNames.Intensity, .75, 0.0, 1.0),
                new Int32Property(PropertyNames.Focus, 3, 1, 100),
                new BooleanProperty(PropertyNames.PrimaryColor, false),
            new BooleanProperty(PropertyNames.KeepOnlyShadow, false),
            };

            // Ties Focus's read-only state to the Modern checkbox, with inverse set; in the modern
            // branch Render does not use the Gaussian blur, so Focus has no effect there.
            List<PropertyCollectionRule> propRules = new List<PropertyCollectionRule>
            {
                new ReadOnlyBoundToNameValuesRule(PropertyNames.Focus, true,
                    new TupleStruct<object, object>(PropertyNames.Modern, false)),
            };

            return new PropertyCollection(props, propRules);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            ImageResource image = ImageResource.FromImage(base.EnvironmentParameters.SourceSurface.CreateAliasedBitmap(base.EnvironmentParameters.SelectionBounds));

            // Starts from the default controls and only relabels and retunes them below.
            ControlInfo info = CreateDefaultConfigUI(props);

            info.SetPropertyControlValue(PropertyNames.LightDirection, ControlInfoPropertyNames.DisplayName, "Shadow Direction / Distance");
            info.SetPropertyControlType(PropertyNames.LightDirection, PropertyControlType.AngleChooser);
            info.SetPropertyControlValue(PropertyNames.LightDirection, ControlInfoPropertyNames.UseMouseWheelToIncrementValues, 3);
            // An empty DisplayName removes a control's own caption, so the offset slider sits
            // under the direction heading and the focus slider under the intensity heading;
            // checkboxes show their Description as their text.
            info.SetPropertyControlValue(PropertyNames.ShadowOffset, ControlInfoPropertyNames.DisplayName, string.Empty);
            info.SetPropertyControlValue(PropertyNames.Modern, ControlInfoPropertyNames.DisplayName, string.Empty);
            info.SetPropertyControlValue(PropertyNames.Modern, ControlInfoPropertyNames.Description, "Modern");
            info.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.DisplayName, "Shadow Intinsity / Focus");
            // The slider is drawn as a white-to-black gradient, matching zero intensity giving no
            // shadow and one giving the darkest.
            info.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.ControlColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Black });
            info.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.SliderLargeChange, .10);
            info.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.SliderSmallChange, .05);
            info.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.UpDownIncrement, .01);
            info.SetPropertyControlValue(PropertyNames.Intensity, ControlInfoPropertyNames.UseMouseWheelToIncrementValues, 3);
        info.SetPropertyControlValue(PropertyNames.Focus, ControlInfoPropertyNames.DisplayName, string.Empty);
            info.SetPropertyControlValue(PropertyNames.PrimaryColor, ControlInfoPropertyNames.DisplayName, string.Empty);
            info.SetPropertyControlValue(PropertyNames.PrimaryColor, ControlInfoPropertyNames.Description, "Use primary color instead of black");
            info.SetPropertyControlValue(PropertyNames.KeepOnlyShadow, ControlInfoPropertyNames.DisplayName, string.Empty);
            info.SetPropertyControlValue(PropertyNames.KeepOnlyShadow, ControlInfoPropertyNames.Description, "Keep shadow only");
            

            // Scans the source layer until it has seen at least one fully transparent pixel and at
            // least one pixel with any alpha, stopping at the first pixel that completes the pair.
            // A layer that is all transparent or all non-transparent is scanned in full and leaves
            // done false.
            bool transparent = false;
            bool nontransparent = false;
            bool done = false;
            for (int i = 0; i < base.EnvironmentParameters.SourceSurface.Width; i++)
            {
                for (int j = 0; j < base.EnvironmentParameters.SourceSurface.Height; j++)
                {
                    if (base.EnvironmentParameters.SourceSurface[i, j].A == 0)
                    {
                        transparent = true;
                    }
                    else
                    {
                        nontransparent = true;
                    }
                    // For example, if the first pixel has alpha 0 and the second alpha 40, done
                    // becomes true at the second pixel and both loops exit.
                    done = transparent && nontransparent;
                    if (done) break;
                }
                if (done) break;
            }
            // With no mix of transparent and non-transparent pixels nothing can cast a shadow onto
            // a clear area, so a warning replaces the direction control's description; otherwise
            // the description is cleared.
            if (!done)
            {
                info.SetPropertyControlValue(PropertyNames.LightDirection, ControlInfoPropertyNames.Description,
                    "Note: This effect is designed to work with \"objects\".\n" +
                    "Objects are defined as a group of nontransparent pixels\n" +
                    "surrounded by transparent pixels.\n" +
                    "Error: No objects detected on this layer.");
            }
            else
            {
                info.SetPropertyControlValue(PropertyNames.LightDirection, ControlInfoPropertyNames.Description, string.Empty);
            }

            return info;
        }
       
        /// <summary>
        /// Called before rendering with the dialog's current token. Only the three values that
        /// shape the silhouette set the rebuild flag; the rest are applied after the silhouette is
        /// built.
        /// </summary>
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            if (lightDirection != token.GetProperty<DoubleProperty>(PropertyNames.LightDirection).Value)
            {
                lightDirection = token.GetProperty<DoubleProperty>(PropertyNames.LightDirection).Value;
                ReCalcWRKsurface = true;
            }
            if (modern != token.GetProperty<BooleanProperty>(PropertyNames.Modern).Value)
            {
                modern = token.GetProperty<BooleanProperty>(PropertyNames.Modern).Value;
                ReCalcWRKsurface = true;
            }
            if (shadowOffset != token.GetProperty<Int32Property>(PropertyNames.ShadowOffset).Value)
            {
                shadowOffset = token.GetProperty<Int32Property>(PropertyNames.ShadowOffset).Value;
                ReCalcWRKsurface = true;
            }
            // Focus, intensity, color and shadow-only are copied on every call; PreRender
            // reconfigures the Gaussian blur each time, so a new focus takes effect without a
            // rebuild.
            focus = token.GetProperty<Int32Property>(PropertyNames.Focus).Value;
            intensity = token.GetProperty<DoubleProperty>(PropertyNames.Intensity).Value;
            usePrimaryColor = token.GetProperty<BooleanProperty>(PropertyNames.PrimaryColor).Value;
            keepOnlyShadow = token.GetProperty<BooleanProperty>(PropertyNames.KeepOnlyShadow).Value;

            // Must run after the fields above are updated, because PreRender reads them to decide
            // whether to rebuild and how to configure the blurs.
            PreRender(dstArgs.Surface, srcArgs.Surface);

            base.OnSetRenderInfo(token, dstArgs, srcArgs);
        }

        /// <summary>
        /// Opens a clicked link in the rich text box through the host's shell service, then returns
        /// focus to the OK button.
        /// </summary>
        void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            IShellService shell = (IShellService)base.Services.GetService(typeof(IShellService));
            shell.LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }
        
        /// <summary>
        /// Expects base64 text whose decoded bytes start with a four-byte decompressed length, as
        /// BitConverter reads an Int32 in the machine's byte order, followed by a gzip stream, and
        /// returns the decompressed bytes as UTF-8. Fewer than four decoded bytes make BitConverter
        /// throw, and a negative length makes the array allocation throw.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];
                Span<byte> bufferAsSpan = buffer;

                // Writing left the stream at its end; rewinding lets the GZipStream read the
                // compressed bytes from the start.
                ms.Position = 0;
                using (System.IO.Compression.GZipStream zip = new(ms, System.IO.Compression.CompressionMode.Decompress))
                {
                    int read = 0;
                    // GZipStream.Read may return fewer bytes than asked for, so it is called until
                    // the buffer is full or it returns 0; if the data ends early, the rest of the
                    // buffer stays zero and is decoded with it.
                    while (read < bufferAsSpan.Length)
                    {
                        int next = zip.Read(bufferAsSpan.Slice(read));
                        if (next == 0)
                        {
                            break;
                        }
                        read += next;
                    }
                }

                return System.Text.Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Shows the help as a modal window with a read-only rich text box. helpContent is a
        /// manifest resource name; the resource's text goes through DecompressString and the result
        /// is assigned as RTF. An unknown name makes GetManifestResourceStream return null, and the
        /// StreamReader constructor then throws.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string text = "";
            using (System.IO.Stream stream = assembly.GetManifestResourceStream(helpContent))
            {
                using (System.IO.StreamReader reader = new(stream))
                {
                    text = reader.ReadToEnd();
                }
            }

            // Window
            using (Form helpBoxForm = new()) // Statement executes and disposes object afterwards
            {
                helpBoxForm.SuspendLayout();
                // Layout below is in 96-DPI units and scaled to the current DPI.
                helpBoxForm.AutoScaleDimensions = new(96.0f, 96.0f);
                helpBoxForm.AutoScaleMode = AutoScaleMode.Dpi;
                // The title text after the dash comes from string 808 of user32.dll, or "Help"
                // where it cannot be loaded.
                helpBoxForm.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
                helpBoxForm.AutoSize = false;
                helpBoxForm.ClientSize = new(564, 392);
                helpBoxForm.MinimumSize = new(330, 282);
                helpBoxForm.FormBorderStyle = FormBorderStyle.Sizable;
                helpBoxForm.ShowInTaskbar = false;
                helpBoxForm.MinimizeBox = false;
                helpBoxForm.StartPosition = FormStartPosition.CenterParent;
                // One bitmap for the icon, disposed with the window; its icon handle is destroyed
                // after the window closes.
                using System.Drawing.Bitmap icon = (System.Drawing.Bitmap)StaticIcon;
                if (icon is not null)
                    helpBoxForm.Icon = System.Drawing.Icon.FromHandle(icon.GetHicon());
                else
                    helpBoxForm.ShowIcon = false;

                // Buttons
                btn_HelpBoxOKButton = new();
                // DialogResult.Cancel makes a click on the button close the window and return from
                // ShowDialog.
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                btn_HelpBoxOKButton.Size = new(84, 24);
                // With the 564 by 392 client area the button ends at 556 by 383, about an 8-pixel
                // margin; the bottom-right anchor keeps it in that corner when the window is
                // resized.
                btn_HelpBoxOKButton.Location = new(472, 359);
                btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                helpBoxForm.Controls.Add(btn_HelpBoxOKButton);

                // Text
                rtb_HelpBox = new();
                // Covers the full width and the area above the button; anchored on all sides, it
                // grows and shrinks with the window.
                rtb_HelpBox.Size = new(564, 350);
                rtb_HelpBox.Location = new(0, 0);
                rtb_HelpBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedBoth;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // Keeps the box's current font family but sets the size to 10 points.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10.0f);
                rtb_HelpBox.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(rtb_LinkClicked);
                rtb_HelpBox.ReadOnly = false;

                // The resource is stored compressed and base64-encoded, so it must be decompressed
                // before it is valid RTF.
                rtb_HelpBox.Rtf = DecompressString(text);

                rtb_HelpBox.ReadOnly = true;
                helpBoxForm.Controls.Add(rtb_HelpBox);
                helpBoxForm.ResumeLayout();
                // Blocks until the window is closed; the icon handle is freed only afterwards
                // because the window uses it while open.
                helpBoxForm.ShowDialog();
                try
                {
                    // Icon.FromHandle does not take ownership of the handle from GetHicon, so it
                    // is destroyed here; the catch covers platforms without user32.
                    if (icon is not null) DestroyIcon(helpBoxForm.Icon.Handle);
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                }
            } // using

        }

        /// <summary>
        /// Sets the dialog title and routes the help button to the custom handler instead of a
        /// built-in help viewer.
        /// </summary>
        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Change the effect's window title
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Object Shadow Pro v5.2";

            props[ControlInfoPropertyNames.WindowHelpContent].Value = "ObjectTools.ObjectHelp.rtz";      // Specify the help File
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;    // Help is shown by OnWindowHelpButtonClicked

            base.OnCustomizeConfigUIWindowProperties(props);
        }


        #endregion propertybasedstuff

        /// <summary>
        /// Paint.NET may call this many times with slices of the region list; each rectangle is
        /// rendered on its own through the state that PreRender set up.
        /// </summary>
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            if (length == 0)
            {
                return;
            }

            for (int i = startIndex; i < startIndex + length; i++)
            {
                Render(base.DstArgs.Surface, base.SrcArgs.Surface, rois[i]);
            }
        }

        /// <summary>
        /// Frees the scratch surfaces and child effects, nulling each so a second call skips them.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.wrk?.Dispose(); this.wrk = null;
                this.aux?.Dispose(); this.aux = null;
                this.gaussianblurEffect?.Dispose(); this.gaussianblurEffect = null;
                this.rotatezoomEffect?.Dispose(); this.rotatezoomEffect = null;
                this.motionblurEffect?.Dispose(); this.motionblurEffect = null;
            }

            base.OnDispose(disposing);
        }

        #region Plugin Code
        /// <summary>
        /// Pointers are unchecked, so rect must lie inside both surfaces; PreRender passes
        /// src.Bounds with both surfaces sized to the source. A cancel returns between rows and
        /// leaves the destination partly filled.
        /// </summary>
        private unsafe void CreateShadowSurface(Surface dst, Surface src, Rectangle rect)
        {
            // Any pixel that is not fully transparent becomes a full shadow pixel, so faint
            // antialiased edges cast as strongly as solid ones. The silhouette is opaque; Render
            // applies the intensity, so an intensity change needs no rebuild.
            ColorBgra shadowColor = ColorBgra.Black;
            ColorBgra clearColor = ColorBgra.TransparentBlack;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                if (base.IsCancelRequested) return;
                ColorBgra* srcptr = src.GetPointPointerUnchecked(rect.Left, y);
                ColorBgra* dstptr = dst.GetPointPointerUnchecked(rect.Left, y);
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    *dstptr = (*srcptr).A > 0 ? shadowColor : clearColor;
                    ++srcptr; ++dstptr;
                }
            }
        }

        // Render step 1: pre-render the shadow sillouette
        private unsafe void PreRender(Surface dst, Surface src)
        {
            // A new surface holds no silhouette yet, so creating one forces a rebuild whatever the
            // flag said.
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

            if (ReCalcWRKsurface)
            {
                if (IsCancelRequested) return;
                // With no offset, or in modern mode where the motion blur does the displacing, the
                // silhouette goes straight into aux, which the Gaussian blur reads.
                if (shadowOffset == 0 || modern)
                {
                    // If offset is zero or using modern, create the silhouette without an offset
                    CreateShadowSurface(aux, src, src.Bounds);
                }
                else
                {
                    // Create silhouette of source image on "wrk"
                    CreateShadowSurface(wrk, src, src.Bounds);
                    // Compute shadow offsets by current direction and amount
                    int dirx = (int)(Math.Round(Math.Sin((Math.PI * (lightDirection + 90)) / 180)) * shadowOffset);
                    // Each sine or cosine is rounded before it is multiplied, so each offset is
                    // -shadowOffset, 0 or +shadowOffset and the shadow moves in one of eight
                    // directions. Default -45 with offset 2: the angle becomes 45, sin and cos are
                    // about 0.707, both round to 1, so the shadow shifts 2 right and 2 down.
                    // Direction 0: sin(90) is 1 and cos(90) rounds to 0, giving (2, 0).
                    int diry = (int)(Math.Round(Math.Cos((Math.PI * (lightDirection + 90)) / 180)) * shadowOffset);
                    // Copy silhouette to aux surface with offsets for shadow; the strip that the copy
                    // leaves uncovered is cleared first, so no earlier shadow stays in it
                    aux.Fill(ColorBgra.TransparentBlack);
                    aux.CopySurface(wrk, new Point(dirx, diry));
                }
                // A silhouette cut short by a cancel is not kept; the flag stays set.
                if (IsCancelRequested) return;
                
                // In modern mode the motion blur reads the unshifted silhouette in aux and writes
                // wrk, which Render then reads in its modern branch.
                if (modern)
                {
                    // Smear the silhouette along the light direction with a motion blur
                    motionblurEffect.EnvironmentParameters = EnvironmentParameters.CloneWithDifferentSourceSurface(aux);
                    // A fresh property collection and token are built on each rebuild so the blur
                    // always uses the current angle and distance.
                    motionblurProps = motionblurEffect.CreatePropertyCollection();
                    PropertyBasedEffectConfigToken motionblurToken = new PropertyBasedEffectConfigToken(motionblurProps);
                    motionblurToken.SetPropertyValue(MotionBlurEffect.PropertyNames.Angle, lightDirection);
                    motionblurToken.SetPropertyValue(MotionBlurEffect.PropertyNames.Centered, false);
                    // The blur length is ten times the offset, so offset 2 smears over 20 pixels;
                    // Centered false smears to one side only.
                    motionblurToken.SetPropertyValue(MotionBlurEffect.PropertyNames.Distance, shadowOffset * 10);
                    motionblurEffect.SetRenderInfo(motionblurToken, new RenderArgs(wrk), new RenderArgs(aux));
                    if (IsCancelRequested) return;
                    // The whole surface is blurred in one call, outside the host's region
                    // splitting, because Render needs all of wrk before it can run.
                    motionblurEffect.Render(new Rectangle[] { wrk.Bounds }, 0, 1);
                    // Thresholds the blurred result back to a binary silhouette: any pixel the
                    // blur reached becomes opaque black, so the smear has a hard edge.
                    for (int y = 0; y < wrk.Bounds.Bottom; y++)
                    {
                        if (IsCancelRequested) return;
                        ColorBgra* dstPtr = wrk.GetPointPointerUnchecked(0, y);
                        for (int x = 0; x < wrk.Bounds.Right; x++)
                        {
                            *dstPtr = (*dstPtr).A > 0 ? ColorBgra.Black : ColorBgra.TransparentBlack;
                            ++dstPtr;
                        }
                    }
                }
            }

            // Runs on every call, rebuild or not, so the current focus is used as the radius; the
            // blur reads aux and writes the destination, and Render runs it one region at a time.
            gaussianblurEffect.EnvironmentParameters = this.EnvironmentParameters;
            gaussianblurProps = gaussianblurEffect.CreatePropertyCollection();
            PropertyBasedEffectConfigToken gaussianblurToken = new PropertyBasedEffectConfigToken(gaussianblurProps);
            gaussianblurToken.SetPropertyValue(GaussianBlurEffect.PropertyNames.Radius, focus);
            gaussianblurEffect.SetRenderInfo(gaussianblurToken, new RenderArgs(dst), new RenderArgs(aux));
            // Reached only when no cancel cut the rebuild short, so a later call still redoes an
            // interrupted silhouette.
            ReCalcWRKsurface = false;
        }

        // Render step 2: Apply the shadow to the canvas, render shadowed-in areas.
        private unsafe void Render(Surface dst, Surface src, Rectangle rect)
        {
            // Edge scans stop at the selection bounds, keeping neighbour lookups such as x - h and
            // y - v inside the selection.
            Rectangle selec = this.EnvironmentParameters.SelectionBounds;
            // The primary color is forced to full alpha so only the computed coverage sets the
            // shadow's transparency.
            ColorBgra shadowColor = usePrimaryColor ? this.EnvironmentParameters.PrimaryColor.NewAlpha(255) : ColorBgra.Black;
            if (IsCancelRequested) return;
            // The modern branch computes coverage per pixel from wrk; the other branch uses the
            // Gaussian blur set up in PreRender.
            if (!Amount8 && modern)
            {
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    if (IsCancelRequested) return;
                    for (int x = rect.Left; x < rect.Right; x++)
                    {
                        // Interpolation algorithm begins here
                        int coverage;
                        ColorBgra p;
                        // Only pixels inside the thresholded silhouette get a coverage; any other
                        // pixel gets 0 and is left with just the source drawn over an empty
                        // shadow.
                        if (wrk[x, y].A > 0)
                        {
                            p = wrk[x, y];
                            // h takes the values 1 and -1, so each horizontal neighbour is
                            // compared in turn; the scans then walk up and down the column while
                            // the same edge pattern holds, finding how long the step in the edge
                            // is.
                            for (int h = 1; h >= -1; h -= 2)
                            {


                                if (x > selec.Left && x < selec.Right - 1 && p.A == 0 && wrk[x - h, y].A == 255)
                                {
                                    //  Analyze continous object of which this pixel is part along y axis.
                                    int up = y;
                                    while (wrk[x, up].A == 0 && wrk[x - h, up].A == 255 && up < selec.Bottom - 1)
                                    {
                                        ++up;
                                    }
                                    int down = y;
                                    while (wrk[x, down].A == 0 && wrk[x - h, down].A == 255 && down > selec.Top)
                                    {
                                        --down;
                                    }
                                    if (wrk[x, down].A == 255 && y <= (up + down) / 2)
                                    {
                                        // Use partial pixel weights, anaylize neighbor points for averages.
                                        double aUp = ((y + 0.5) / (down - up + 1)) + 0.5 * (up + down) / ((double)-down + up - 1);
                                        double aDwn = ((y - 0.5) / (down - up + 1)) + 0.5 * (up + down) / ((double)-down + up - 1);
                                        p = wrk[x - h, y];
                                        p.A = (byte)((aUp + aDwn) * 127.0);
                                    }
                                    if (wrk[x, up].A == 255 && y > (up + down) / 2)
                                    {
                                        double bUp = ((y + 0.5) / (down - up + 1)) + 0.5 * (up + down) / ((double)-down + up - 1);
                                        double bDwn = ((y - 0.5) / (down - up + 1)) + 0.5 * (up + down) / ((double)-down + up - 1);
                                        p = wrk[x - h, y];
                                        p.A = (byte)(255.0 - ((bUp + bDwn) * 127.0));
                                    }
                                }
                                if (x > selec.Left && x < selec.Right - 1 && wrk[x, y].A == 255 && wrk[x - h, y].A == 0)
                                {
                                    int down = y;
                                    while (wrk[x, down].A == 255 && wrk[x - h, down].A == 0 && down < selec.Bottom - 1)
                                    {
                                        ++down;
                                    }
                                    int up = y;
                                    while (wrk[x, up].A == 255 && wrk[x - h, up].A == 0 && up > selec.Top)
                                    {
                                        --up;
                                    }
                                    // Either end of the run is tested, and the pixel's side of the
                                    // midpoint decides whether the share is added to or taken from
                                    // the alpha; byte arithmetic wraps instead of clamping.
                                    if (wrk[x, down].A == 0 && y > (down + up) / 2)
                                    {
                                        double aUp = ((y + 0.5) / (up - down + 1)) + 0.5 * (down + up) / ((double)-up + down - 1);
                                        double aDwn = ((y - 0.5) / (up - down + 1)) + 0.5 * (down + up) / ((double)-up + down - 1);
                                        p.A += (byte)((aUp + aDwn) * 127.0);
                                    }
                                    if (wrk[x, up].A == 0 && y < (down + up) / 2)
                                    {
                                        double aUp = ((y + 0.5) / (up - down + 1)) + 0.5 * (down + up) / ((double)-up + down - 1);
                                        double aDwn = ((y - 0.5) / (up - down + 1)) + 0.5 * (down + up) / ((double)-up + down - 1);
                                        p.A -= (byte)((aUp + aDwn) * 127.0);
                                    }
                                }
                            }
                            // The same treatment along the other axis: v takes 1 and -1 for the
                            // rows above and below, and the scans walk left and right along the
                            // row to find the run.
                            for (int v = 1; v >= -1; v -= 2)
                            {

                                if (y > selec.Top && y < selec.Bottom - 1 && p.A == 255 && wrk[x, y - v].A == 0)
                                {
                                    //  Analyze continous object of which this pixel is part along x axis.
                                    int right = x;
                                    while (wrk[right, y].A == 255 && wrk[right, y - v].A < 255 && right < selec.Right - 1)
                                    {
                                        ++right;
                                    }
                                    int left = x;
                                    while (wrk[left, y].A == 255 && wrk[left, y - v].A < 255 && left > selec.Left)
                                    {
                                        --left;
                                    }
                                    if (wrk[left, y].A == 0 && x <= (right + left) / 2)
                                    {
                                        double aUp = ((x + 0.5) / (right - left - 1)) + 0.5 * (right + left) / ((double)left - right + 1);
                                        double aDwn = ((x - 0.5) / (right - left - 1)) + 0.5 * (right + left) / ((double)left - right + 1);
                                        // A pixel exactly at the run's midpoint uses half of a
                                        // single term instead of the sum of both.
                                        if (x == (right + left) / 2)
                                        {
                                            p.A = (byte)(255.0 - ((aUp / 2.0) * 127.0));
                                        }
                                        else
                                        {
                                            p.A += (byte)((aUp + aDwn) * 127.0);
                                        }
                                    }
                                    if (wrk[right, y].A == 0 && x >= (right + left) / 2)
                                    {
                                        double aUp = ((x + 0.5) / (left - right + 1)) + 0.5 * (right + left) / ((double)right - left - 1);
                                        double aDwn = ((x - 0.5) / (left - right + 1)) + 0.5 * (right + left) / ((double)right - left - 1);
                                        if (x == (right + left) / 2)
                                        {
                                            p.A = (byte)(255.0 - ((aDwn / 2.0) * 127.0));
                                        }
                                        else
                                        {
                                            p.A += (byte)((aUp + aDwn) * 127.0);
                                        }
                                    }
                                }
                                if (y > selec.Top && y < selec.Bottom - 1 && p.A == 0 && wrk[x, y - v].A == 255)
                                {
                                    int right = x;
                                    while (wrk[right, y].A == 0 && wrk[right, y - v].A == 255 && right < selec.Right - 1)
                                    {
                                        ++right;
                                    }
                                    int left = x;
                                    while (wrk[left, y].A == 0 && wrk[left, y - v].A == 255 && left > selec.Left)
                                    {
                                        --left;
                                    }
                                    // Here the pixel takes its color from the neighbouring row
                                    // before its alpha is replaced by the share for its position.
                                    if (wrk[right, y].A == 255 && x >= (right + left) / 2)
                                    {
                                        p = wrk[x, y - v];
                                        double aUp = ((x + 0.5) / (right - left - 1)) + 0.5 * (right + left) / ((double)left - right + 1);
                                        double aDwn = ((x - 0.5) / (right - left - 1)) + 0.5 * (right + left) / ((double)left - right + 1);
                                        p.A = (x == (right + left) / 2) ? (byte)((aUp / 2.0) * 127.0) : (byte)((aUp + aDwn) * 127.0);
                                    }
                                    if (wrk[left, y].A == 255 && x <= (right + left) / 2)
                                    {
                                        p = wrk[x, y - v];
                                        double aUp = ((x + 0.5) / (left - right + 1)) + 0.5 * (right + left) / ((double)right - left - 1);
                                        double aDwn = ((x - 0.5) / (left - right + 1)) + 0.5 * (right + left) / ((double)right - left - 1);
                                        p.A = (x == (right + left) / 2) ? (byte)((aDwn / 2.0) * 127.0) : (byte)((aUp + aDwn) * 127.0);
                                    }
                                }
                            }
                            coverage = p.A;
                        }
                        else 
                            coverage = 0;
                        // Coverage is scaled by a third of the intensity: full coverage 255 with
                        // intensity 0.75 gives alpha 255 × 0.25 = 63.75, stored as 63.
                        p = shadowColor.NewAlpha((byte)(coverage * (intensity / 3.0)));
                        if (!keepOnlyShadow)
                        {
                            // Unless only the shadow is kept, the source pixel is blended over the
                            // shadow, so opaque object pixels hide the shadow under them.
                            p = normalOp.Apply(p, src[x, y]);
                        }
                        dst[x, y] = p;
                    }
                }
            }
            else
            {
                // Writes the blurred silhouette from aux into this region of the destination
                // first; the loops below read that result back as the shadow's alpha, so this call
                // must come first.
                gaussianblurEffect.Render(new Rectangle[] { rect }, 0, 1);

                if (keepOnlyShadow)
                {
                    for (int y = rect.Top; y < rect.Bottom; y++)
                    {
                        if (IsCancelRequested) return;
                        ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);
                        for (int x = rect.Left; x < rect.Right; x++)
                        {
                            // Only the blurred alpha is kept: an alpha of 200 with intensity 0.75
                            // becomes 150 in the chosen shadow color.
                            ColorBgra p = *dstPtr;
                            *dstPtr = shadowColor.NewAlpha((byte)(p.A * intensity));
                            ++dstPtr;
                        }
                    }
                }
                else
                {
                    for (int y = rect.Top; y < rect.Bottom; y++)
                    {
                        if (IsCancelRequested) return;
                        ColorBgra* srcPtr = src.GetPointPointerUnchecked(rect.Left, y);
                        ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);
                        for (int x = rect.Left; x < rect.Right; x++)
                        {
                            // The same scaled alpha as the shadow-only loop, with the source pixel
                            // then blended over it.
                            ColorBgra dstC = *dstPtr;
                            *dstPtr = normalOp.Apply(shadowColor.NewAlpha((byte)(dstC.A * intensity)), *srcPtr);
                            ++srcPtr; ++dstPtr;
                        }
                    }
                }
            }
        }
        #endregion plugincode

    } // ObjectShadowEffectPlugin
}
