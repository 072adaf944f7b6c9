/*
 * Exercises the three shadow effects by rendering them on the shared object layer through TestHost
 * and checking single pixels around a 20 x 20 blue square that spans (30, 30) to (49, 49). Several
 * tests render twice with one effect instance, so state kept between renders shows up in the
 * second result, such as an intensity applied more than once or a shadow left from an old
 * direction. The remaining tests build each effect's dialog or window properties. They check the
 * note under the angle control, a read-only rule, the help window opened through a non-public
 * handler, and the menu name, icon and support information.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ObjectTools;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using Xunit;
using static PluginTests.TestHost;

namespace PluginTests
{
    public class ObjectToolsTests
    {
        [Fact]
        public void InnerShadow_darkens_the_inside_edges_that_face_away_from_the_light()
        {
            Surface src = ObjectLayer();
            Surface dst = Render(new InnerShadowEffectPlugin(), src);

            // Light Angle -45 points down and right: the top and left inside edges take the shadow.
            Assert.True(dst[31, 40].B < 150 && dst[40, 31].B < 150, $"left edge {dst[31, 40]}, top edge {dst[40, 31]}");
            // (31, 40) is one pixel inside the left edge: it darkens yet stays opaque. The centre
            // and a point near the lower right inside edge keep the exact blue, and the outside
            // stays transparent.
            Assert.Equal(255, dst[31, 40].A);
            Assert.Equal(Blue, dst[40, 40]);
            Assert.Equal(Blue, dst[46, 46]);
            Assert.Equal(0, dst[20, 20].A);
        }

        [Fact]
        public void InnerShadow_without_the_original_leaves_only_the_shadow_colour_clipped_to_the_object()
        {
            // Amount6 is off and Amount5 is set to 0xFF0000, which as RGB is pure red. Afterwards
            // only the edge band carries colour, with partial alpha, and both the centre and the
            // pixel just outside the square are fully transparent.
            Surface dst = Render(new InnerShadowEffectPlugin(), ObjectLayer(),
                (InnerShadowEffectPlugin.PropertyNames.Amount6, false),
                (InnerShadowEffectPlugin.PropertyNames.Amount5, 0xFF0000));

            Assert.Equal((255, 0, 0), (dst[31, 40].R, dst[31, 40].G, dst[31, 40].B));
            Assert.InRange(dst[31, 40].A, 100, 204);
            Assert.Equal(0, dst[40, 40].A);
            Assert.Equal(0, dst[29, 40].A);
        }

        [Fact]
        public void ObjectShadow_casts_a_soft_shadow_offset_along_the_direction_behind_the_object()
        {
            // One instance is kept, so the second render below reuses whatever it kept from the
            // first.
            ObjectShadowEffectPlugin effect = new ObjectShadowEffectPlugin();
            Surface dst = Render(effect, ObjectLayer(),
                (ObjectShadowEffectPlugin.PropertyNames.ShadowOffset, 10));

            // With an offset of 10, the shadow lies down and to the right. (55, 55) is outside the
            // square and black with partial alpha, and (59, 55) is fainter but not empty, which
            // shows the soft edge; points above or left of the square get nothing.
            Assert.Equal(Blue, dst[40, 40]);
            Assert.Equal((0, 0, 0), (dst[55, 55].R, dst[55, 55].G, dst[55, 55].B));
            Assert.InRange(dst[55, 55].A, 100, 200);
            Assert.InRange(dst[59, 55].A, 1, dst[55, 55].A - 1);
            Assert.Equal(0, dst[25, 25].A);
            Assert.Equal(0, dst[45, 25].A);

            // Intensity is applied once, also when it alone changes after a render.
            dst = Render(effect, ObjectLayer(),
                (ObjectShadowEffectPlugin.PropertyNames.ShadowOffset, 10),
                (ObjectShadowEffectPlugin.PropertyNames.Intensity, 0.5));
            // 127 is 255 × 0.5 truncated, so the point is fully covered before intensity applies;
            // applying 0.5 twice would leave 63.
            Assert.Equal(127, dst[55, 55].A);
        }

        [Fact]
        public void ObjectShadow_modern_streaks_ten_times_the_offset_at_a_third_of_the_intensity()
        {
            Surface dst = Render(new ObjectShadowEffectPlugin(), ObjectLayer(),
                (ObjectShadowEffectPlugin.PropertyNames.ShadowOffset, 2),
                (ObjectShadowEffectPlugin.PropertyNames.Modern, true));

            Assert.Equal(Blue, dst[40, 40]);
            // 20 pixels down the diagonal from the object's corner reach (63, 63).
            Assert.Equal((byte)(255 * 0.75 / 3), dst[55, 55].A);
            // The cast truncates 255 × 0.75 / 3 = 63.75 to 63. The same value at two points along
            // the diagonal shows a flat streak rather than a fade, and (70, 70) lies past its end.
            Assert.Equal((byte)(255 * 0.75 / 3), dst[60, 60].A);
            Assert.Equal(0, dst[70, 70].A);
            Assert.Equal(0, dst[25, 25].A);
        }

        [Fact]
        public void ObjectShadow_with_offset_zero_surrounds_the_object()
        {
            Surface dst = Render(new ObjectShadowEffectPlugin(), ObjectLayer(),
                (ObjectShadowEffectPlugin.PropertyNames.ShadowOffset, 0));

            // Each sampled pixel sits one pixel outside a different side of the square, so all
            // four sides must get a partial shadow.
            Assert.All(new[] { dst[29, 40], dst[50, 40], dst[40, 29], dst[40, 50] }, pixel => Assert.InRange(pixel.A, 1, 254));
        }

        [Fact]
        public void ObjectShadow_keeps_the_shadow_only_in_the_primary_colour()
        {
            // FromBgr takes blue first, so the primary colour here is red. The shadow must take
            // that colour, while the object itself at (35, 35) is removed.
            Surface dst = Render(new ObjectShadowEffectPlugin(), ObjectLayer(), ColorBgra.FromBgr(0, 0, 255),
                (ObjectShadowEffectPlugin.PropertyNames.ShadowOffset, 10),
                (ObjectShadowEffectPlugin.PropertyNames.KeepOnlyShadow, true),
                (ObjectShadowEffectPlugin.PropertyNames.PrimaryColor, true));

            Assert.Equal((255, 0, 0), (dst[55, 55].R, dst[55, 55].G, dst[55, 55].B));
            Assert.InRange(dst[55, 55].A, 100, 200);
            Assert.Equal(0, dst[35, 35].A);

            // A new direction leaves none of the old shadow in the strip at the border that its copy does not reach.
            Surface corner = new Surface(50, 50);
            // The 50 x 50 copy keeps the square at (30, 30) to (49, 49), so it touches the right
            // and bottom border.
            corner.CopySurface(ObjectLayer(), new System.Drawing.Point(0, 0));
            ObjectShadowEffectPlugin effect = new ObjectShadowEffectPlugin();
            // This first render uses the default direction on the same instance that renders again
            // below; only the second result is checked.
            Render(effect, corner, (ObjectShadowEffectPlugin.PropertyNames.ShadowOffset, 10), (ObjectShadowEffectPlugin.PropertyNames.KeepOnlyShadow, true));
            dst = Render(effect, corner, (ObjectShadowEffectPlugin.PropertyNames.ShadowOffset, 10), (ObjectShadowEffectPlugin.PropertyNames.KeepOnlyShadow, true),
                (ObjectShadowEffectPlugin.PropertyNames.LightDirection, 135.0));
            // (45, 45) lies inside the object next to the border, and with only the shadow kept it
            // must have no alpha after the change of direction.
            Assert.Equal(0, dst[45, 45].A);
        }

        [Fact]
        public void ObjectShadow3D_shadow_follows_pan_shrinks_with_distance_and_keeps_alone_in_the_primary_colour()
        {
            ColorBgra red = ColorBgra.FromBgr(0, 0, 255);
            (int Count, double X) Shadow(params (object, object)[] settings)
            {
                // Forces shadow-only output in the primary colour after the caller's settings,
                // keeps every pixel with alpha above 60 and checks that each is pure red. It
                // returns how many pixels there are and their mean x.
                Surface dst = Render(new ObjectShadow3DEffectPlugin(), ObjectLayer(), red,
                    settings.Concat(new (object, object)[]
                    {
                        (ObjectShadow3DEffectPlugin.PropertyNames.KeepOnlyShadow, true),
                        (ObjectShadow3DEffectPlugin.PropertyNames.PrimaryColor, true),
                    }).ToArray());
                // Index i runs over the 100 x 100 surface row by row, with x = i % 100 and y = i /
                // 100, so 250 maps to (50, 2).
                var shadow = Enumerable.Range(0, 100 * 100).Select(i => (X: i % 100, Pixel: dst[i % 100, i / 100])).Where(p => p.Pixel.A > 60).ToList();
                Assert.All(shadow, p => Assert.Equal((255, 0, 0), (p.Pixel.R, p.Pixel.G, p.Pixel.B)));
                // Average throws on an empty list, so each call needs some shadow above the
                // threshold.
                return (shadow.Count, shadow.Average(p => p.X));
            }

            var flat = Shadow();
            var panned = Shadow((ObjectShadow3DEffectPlugin.PropertyNames.Pan, Pair.Create(0.5, 0.0)));
            var far = Shadow((ObjectShadow3DEffectPlugin.PropertyNames.Zoom, 2.0));
            var turned = Shadow((ObjectShadow3DEffectPlugin.PropertyNames.RollRotate, Tuple.Create(0.0, -90.0, 0.0)));

            // Pan (0.5, 0) must move the shadow's mean x right by 23 to 27 pixels, zoom 2 must
            // shrink it to at most half its pixels, and the roll/rotate setting must more than
            // double them.
            Assert.InRange(panned.X - flat.X, 23, 27);
            Assert.InRange(far.Count, 1, flat.Count / 2);
            Assert.True(turned.Count > flat.Count * 2, $"untilted {turned.Count}, tilted {flat.Count}");

            // Intensity is applied once, also when it alone changes after a render.
            ObjectShadow3DEffectPlugin effect = new ObjectShadow3DEffectPlugin();
            // This first render on the instance uses the default intensity; the next one changes
            // only Intensity.
            Render(effect, ObjectLayer(), (ObjectShadow3DEffectPlugin.PropertyNames.KeepOnlyShadow, true));
            Surface dst = Render(effect, ObjectLayer(),
                (ObjectShadow3DEffectPlugin.PropertyNames.KeepOnlyShadow, true),
                (ObjectShadow3DEffectPlugin.PropertyNames.Intensity, 0.5));
            // Again 255 × 0.5 truncated, which shows the intensity is applied a single time.
            Assert.Equal(127, dst[45, 45].A);
        }

        [Theory]
        [InlineData(typeof(InnerShadowEffectPlugin))]
        [InlineData(typeof(ObjectShadowEffectPlugin))]
        [InlineData(typeof(ObjectShadow3DEffectPlugin))]
        public void Dialog_notes_a_layer_without_objects_under_the_angle_control(Type effectType)
        {
            // Creates a fresh instance for each layer through reflection, so the note depends only
            // on the environment's layer. The first property in the collection is read as the
            // angle control.
            string AngleDescription(Surface layer)
            {
                PropertyBasedEffect effect = (PropertyBasedEffect)Activator.CreateInstance(effectType);
                effect.EnvironmentParameters = new EffectEnvironmentParameters(ColorBgra.Black, layer, layer.Bounds);
                PropertyCollection props = effect.CreatePropertyCollection();
                ControlInfo dialog = effect.CreateConfigUI(props);
                return (string)dialog.FindControlForPropertyName(props.First().Name).ControlProperties[ControlInfoPropertyNames.Description];
            }
            Surface opaque = new Surface(20, 20);
            opaque.Fill(Blue);

            // An all-opaque layer must produce the note, while the object layer must yield an
            // empty description rather than null.
            Assert.Contains("No objects detected on this layer.", AngleDescription(opaque));
            Assert.Equal(string.Empty, AngleDescription(ObjectLayer()));
        }

        [Fact]
        public void ObjectShadow_focus_is_read_only_exactly_while_modern_is_on()
        {
            ObjectShadowEffectPlugin effect = new ObjectShadowEffectPlugin();
            effect.EnvironmentParameters = new EffectEnvironmentParameters(ColorBgra.Black, ObjectLayer(), new System.Drawing.Rectangle(0, 0, 100, 100));
            PropertyCollection props = effect.CreatePropertyCollection();
            // The dialog is built before the toggling, and the Property taken from its control is
            // checked as Modern changes, so the rule must follow every change in both directions.
            Property focus = effect.CreateConfigUI(props).FindControlForPropertyName(ObjectShadowEffectPlugin.PropertyNames.Focus).Property;

            Assert.False(focus.ReadOnly);
            props[ObjectShadowEffectPlugin.PropertyNames.Modern].Value = true;
            Assert.True(focus.ReadOnly);
            props[ObjectShadowEffectPlugin.PropertyNames.Modern].Value = false;
            Assert.False(focus.ReadOnly);
        }

        [Theory]
        [InlineData(typeof(InnerShadowEffectPlugin), "Inner Shadow - Help")]
        [InlineData(typeof(ObjectShadowEffectPlugin), "Object Shadow - Help")]
        [InlineData(typeof(ObjectShadow3DEffectPlugin), "Object Shadow 3D - Help")]
        public void Help_button_shows_the_embedded_help_until_OK_is_pressed(Type effectType, string title)
        {
            Effect effect = (Effect)Activator.CreateInstance(effectType);
            PropertyCollection window = effect.CreateWindowProperties();
            Assert.Equal(WindowHelpContentType.CustomViaCallback, window[ControlInfoPropertyNames.WindowHelpContentType].Value);

            string? shownTitle = null;
            string? shownText = null;
            // A Windows Forms timer ticks only through a message loop, so the assertions below
            // rely on the help call blocking in its own loop until the button is clicked.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // The first visible open form is taken as the help window. Its single RichTextBox
                // is read and its single Button pressed; Single throws if either is missing or
                // repeated.
                Form? form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    // Stopped before the click, so no later tick handles this form or another one.
                    timer.Stop();
                    shownTitle = form.Text;
                    shownText = form.Controls.OfType<RichTextBox>().Single().Text;
                    form.Controls.OfType<Button>().Single().PerformClick();
                }
            };
            timer.Start();
            // The handler is non-public and is invoked by reflection with a null sender and the
            // window's own help content value.
            effectType.GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(effect, new object?[] { null, window[ControlInfoPropertyNames.WindowHelpContent].Value });

            Assert.Equal(title, shownTitle);
            // All three effects must show text that names Object Shadow 3D and contains the
            // support site address.
            Assert.Contains("Object Shadow 3D", shownText);
            Assert.Contains(new PluginSupportInfo().WebsiteUri.ToString(), shownText);
        }

        [Theory]
        [InlineData(typeof(InnerShadowEffectPlugin), "Inner Shadow", "Object", "5.2")]
        [InlineData(typeof(ObjectShadowEffectPlugin), "Object Shadow", "Object", "5.2")]
        [InlineData(typeof(ObjectShadow3DEffectPlugin), "Object Shadow 3D", "Object", "5.2")]
        [InlineData(typeof(CalendarEffect.CalendarEffectPlugin), "Calendar", "Render", "6.0")]
        public void Menu_entry_and_About_come_from_the_effect_and_its_assembly(Type effectType, string name, string submenu, string version)
        {
            Effect effect = (Effect)Activator.CreateInstance(effectType);
            PluginSupportInfoAttribute about = effectType.GetCustomAttribute<PluginSupportInfoAttribute>();
            // The support-info type named by the attribute is created and must live in the
            // effect's own assembly.
            IPluginSupportInfo info = (IPluginSupportInfo)Activator.CreateInstance(about.Type);

            // Effect name, submenu and a 16-pixel-wide menu icon are compared in one tuple.
            Assert.Equal((name, submenu, 16), (effect.Name, effect.SubMenuName, effect.Image.Width));
            Assert.Equal(effectType.Assembly, info.GetType().Assembly);
            Assert.Equal("ElvoZa", info.Author);
            Assert.Contains("ElvoZa", info.Copyright);
            Assert.False(string.IsNullOrEmpty(info.DisplayName));
            // Only major and minor numbers are compared, so build and revision can differ.
            Assert.Equal(Version.Parse(version), new Version(info.Version.Major, info.Version.Minor));
        }
    }
}
