/*
 * Renders the calendar plugin through its GPU draw path onto fixed 800 x 600 bitmaps and checks
 * the result pixel by pixel, and also inspects its property collection, dialog and help window.
 * Draw builds a plugin with a chosen month and year, applies the caller's overrides and returns a
 * new ARGB bitmap that the caller must dispose. DayX and DayY rebuild the plugin's grid geometry
 * on their own, so Cell and InkRows can address a day by column and row. DayY comes from measuring
 * the bold title in the default font, so it only matches renders that keep that font.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using CalendarEffect;
using PaintDotNet;
using PaintDotNet.Direct2D1;
using PaintDotNet.DirectWrite;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using Xunit;
using Names = CalendarEffect.CalendarEffectPlugin.PropertyNames;

namespace PluginTests
{
    public class CalendarTests
    {
        /// <summary>March 2027 (the 1st is a Monday) drawn on white 800 x 600, as the host draws it.</summary>
        private static Bitmap Draw(params (Names Name, object Value)[] settings)
        {
            CalendarEffectPlugin effect = new CalendarEffectPlugin();
            using (Bitmap white = new Bitmap(800, 600))
            {
                using (Graphics graphics = Graphics.FromImage(white))
                {
                    graphics.Clear(Color.White);
                }
                // The environment is given the white bitmap and its full bounds, so the effect
                // reads an opaque white layer; checks that expect white where nothing is drawn
                // depend on this source.
                effect.Environment = new GpuDrawingEnvironment(white, new Rectangle(0, 0, 800, 600));
                PropertyCollection props = effect.CreatePropertyCollection();
                // Month and year are set first and the overrides are applied after them, so a
                // caller's setting wins.
                props[Names.Month].Value = CalendarEffectPlugin.MonthOptions.MonthOption3;
                props[Names.Year].Value = 2027;
                foreach ((Names name, object value) in settings)
                {
                    props[name].Value = value;
                }
                // The token is built from the same collection the overrides were written to, so
                // every setting reaches the effect together.
                effect.SetToken(new PropertyBasedEffectConfigToken(props));
                // Drawing goes to a separate 32-bit ARGB bitmap rather than to the white source,
                // so any pixel the effect leaves untouched keeps zero alpha; the transparency test
                // reads exactly that.
                Bitmap output = new Bitmap(800, 600, PixelFormat.Format32bppArgb);
                using (DeviceContext deviceContext = new DeviceContext(output))
                {
                    effect.Draw(deviceContext);
                }
                // Returned after the white source is disposed; the caller owns this bitmap and
                // disposes it.
                return output;
            }
        }

        // The plugin's layout at the default settings: lines 2 pixels wide, seven 113-pixel columns from
        // x = 2, a title row and a label row as high as the bold title, then six rows.
        private static readonly int[] DayX = Enumerable.Range(0, 8).Select(i => 2 + 113 * i).ToArray();
        /// <summary>
        /// The eight x positions 2, 115, 228 up to 793 give both edges of all seven columns;
        /// likewise the seven tops cover six rows, so DayY[row + 1] is a row's bottom line.
        /// </summary>
        private static readonly int[] DayY = RowTops();

        /// <summary>
        /// Repeats the plugin's layout arithmetic: for example, a title 21 pixels high puts the
        /// first row at 21 × 2 + 4 = 46 and gives a step of (600 − 8 − 42) / 6 = 91 after integer
        /// division, so the tops run 46, 137 and so on up to 592.
        /// </summary>
        private static int[] RowTops()
        {
            CalendarEffectPlugin effect = new CalendarEffectPlugin();
            IDirectWriteFactory factory = effect.Services.GetService<IDirectWriteFactory>();
            // The default main font is read from a fresh property collection, so DayY is wrong for
            // any render that changes the font.
            string font = (string)effect.CreatePropertyCollection()[Names.MainFont].Value;
            ITextFormat format = factory.CreateTextFormat(font, null, FontWeight.Bold, PaintDotNet.DirectWrite.FontStyle.Normal, FontStretch.Normal,
                (float)UIScaleFactor.Current.ConvertFontPointsToPixels(16), null);
            // The very large layout box keeps the title from wrapping, and the height is truncated
            // to whole pixels before it is used.
            int textHeight = (int)factory.CreateTextLayout("March 2027", format, 65535f, 65535f).Measure().Height;
            int calStep = (600 - 2 * 4 - textHeight * 2) / 6;
            return Enumerable.Range(0, 7).Select(i => textHeight * 2 + 4 + calStep * i).ToArray();
        }

        /// <summary>
        /// Black must be fully opaque, while red only needs some alpha, so faint or antialiased red
        /// ink still counts as red.
        /// </summary>
        private static bool IsBlack(Color c) => c.A == 255 && c.R < 60 && c.G < 60 && c.B < 60;
        private static bool IsRed(Color c) => c.A > 0 && c.R > 200 && c.G < 60 && c.B < 60;

        /// <summary>The pixels inside a cell, its lines left out.</summary>
        private static Color[] Cell(Bitmap bitmap, int column, int row) =>
            (from y in Enumerable.Range(DayY[row] + 2, DayY[row + 1] - DayY[row] - 4)
             from x in Enumerable.Range(DayX[column] + 2, 113 - 4)
             select bitmap.GetPixel(x, y)).ToArray();

        /// <summary>
        /// Counts the pixel rows, from fromY down to two pixels above the row's bottom line, in
        /// which any of the first 60 pixels inside the left line has a red channel below 128. Red
        /// ink has a high red channel, so only dark ink is counted. Starting at a cell's vertical
        /// middle keeps the upper half of the cell out of the count.
        /// </summary>
        private static int InkRows(Bitmap bitmap, int column, int row, int fromY) =>
            Enumerable.Range(fromY, DayY[row + 1] - 2 - fromY)
                .Count(y => Enumerable.Range(DayX[column] + 2, 60).Any(x => bitmap.GetPixel(x, y).R < 128));

        [Fact]
        public void Calendar_draws_title_frame_grid_and_red_weekends()
        {
            using (Bitmap calendar = Draw())
            {
                // midRow is the middle of the third day row, away from any horizontal line, so
                // black at x = 2, 793 or 341 can only come from a vertical line.
                int midRow = (DayY[2] + DayY[3]) / 2;
                Assert.True(IsBlack(calendar.GetPixel(DayX[0], midRow)), "left frame");
                Assert.True(IsBlack(calendar.GetPixel(DayX[7], midRow)), "right frame");
                // DayY[6] is the bottom line of the sixth row, which is the frame's bottom edge;
                // DayY[2] is an inner horizontal line.
                Assert.True(IsBlack(calendar.GetPixel(400, DayY[6])), "bottom frame");
                Assert.True(IsBlack(calendar.GetPixel(DayX[3], midRow)), "vertical divider");
                Assert.True(IsBlack(calendar.GetPixel(400, DayY[2])), "horizontal divider");
                // Somewhere in the upper half of the title area, between x = 300 and 499, there
                // must be black title ink.
                Assert.Contains(Enumerable.Range(0, DayY[0] / 2).SelectMany(y => Enumerable.Range(300, 200).Select(x => calendar.GetPixel(x, y))), IsBlack);

                // Saturday the 6th is red, Wednesday the 3rd black.
                Assert.Contains(Cell(calendar, 6, 0), IsRed);
                Assert.DoesNotContain(Cell(calendar, 3, 0), IsRed);
                Assert.Contains(Cell(calendar, 3, 0), IsBlack);
                // (200, DayY[1] + 60) lies inside the second column of the second row, 60 pixels
                // below its top line, where the white source must show through exactly, alpha
                // included.
                Assert.Equal(Color.White.ToArgb(), calendar.GetPixel(200, DayY[1] + 60).ToArgb());
            }
        }

        [Fact]
        public void Calendar_without_dividers_or_background_keeps_only_the_frame_on_transparency()
        {
            // With all three switched off, the frame stays black, while the divider positions and
            // the cell interior must have zero alpha because the output starts transparent and
            // nothing is drawn there.
            using (Bitmap calendar = Draw((Names.ShowHorizLines, false), (Names.ShowVertLines, false), (Names.MaintainBackground, false)))
            {
                int midRow = (DayY[2] + DayY[3]) / 2;
                Assert.True(IsBlack(calendar.GetPixel(DayX[0], midRow)), "left frame");
                Assert.True(IsBlack(calendar.GetPixel(400, DayY[6])), "bottom frame");
                Assert.Equal(0, calendar.GetPixel(DayX[3], midRow).A);
                Assert.Equal(0, calendar.GetPixel(400, DayY[2]).A);
                Assert.Equal(0, calendar.GetPixel(200, DayY[1] + 60).A);
            }
        }

        [Fact]
        public void Calendar_starting_on_monday_shifts_the_grid()
        {
            // The two renders differ only in the first day of the week, so the red cell moving
            // from column 0 to column 6 of the second row shows the shift.
            using (Bitmap sundayFirst = Draw())
            using (Bitmap mondayFirst = Draw((Names.MondayStartsWeek, true)))
            {
                // Second row: Sunday the 7th first, or Monday the 8th first and Sunday the 14th last.
                Assert.Contains(Cell(sundayFirst, 0, 1), IsRed);
                Assert.DoesNotContain(Cell(mondayFirst, 0, 1), IsRed);
                Assert.Contains(Cell(mondayFirst, 6, 1), IsRed);
                // With Monday first, March starts the grid: no faded February day.
                Assert.Contains(Cell(mondayFirst, 0, 0), IsBlack);
            }
        }

        [Fact]
        public void Calendar_fades_or_drops_the_surrounding_days()
        {
            using (Bitmap shown = Draw())
            using (Bitmap dropped = Draw((Names.ShowSurroundingDays, false)))
            {
                // February 28th opens the grid, faded: ink, but none of it dark.
                Color[] faded = Cell(shown, 0, 0);
                // Green below 230 somewhere means the cell holds ink; no green below 150 means all
                // of that ink is light, which tells the fade apart from normal black text.
                Assert.Contains(faded, c => c.G < 230);
                Assert.DoesNotContain(faded, c => c.G < 150);
                // With surrounding days off, the whole first cell must match the white source
                // exactly.
                Assert.DoesNotContain(Cell(dropped, 0, 0), c => c.ToArgb() != Color.White.ToArgb());
            }
        }

        [Fact]
        public void Calendar_draws_special_dates_at_the_foot_of_their_cells_and_passes_over_bad_lines()
        {
            // Entries are joined with the platform newline; the line without a date must be passed
            // over without stopping the entry after it from being drawn.
            string special = string.Join(Environment.NewLine, "2027-03-17, Party", "2027-03-17, Games", "no date, Skipped", "2027-03-04, Meeting");
            using (Bitmap calendar = Draw((Names.SpecialDatesString, special)))
            {
                // Wednesday the 17th (third row) holds two lines, Thursday the 4th (first row) one, both low in the cell.
                int twoLines = InkRows(calendar, 3, 2, (DayY[2] + DayY[3]) / 2);
                int oneLine = InkRows(calendar, 4, 0, (DayY[0] + DayY[1]) / 2);
                // One text line must cover between 5 and 20 ink rows, and two lines for the same
                // date must cover more than one and a half times as many; for example, 12 rows for
                // one line needs more than 18 for two.
                Assert.InRange(oneLine, 5, 20);
                Assert.True(twoLines > oneLine * 3 / 2, $"two lines {twoLines}, one line {oneLine}");
                // The cell to the left of the date with two entries, in the same row, must have no
                // ink at all in its lower half, so entries stay in their own cell.
                Assert.Equal(0, InkRows(calendar, 2, 2, (DayY[2] + DayY[3]) / 2));
            }
        }

        [Fact]
        public void Calendar_dialog_has_three_tabs_month_names_fonts_holidays_and_plain_text_help()
        {
            CalendarEffectPlugin effect = new CalendarEffectPlugin();
            PropertyCollection props = effect.CreatePropertyCollection();
            ControlInfo dialog = effect.CreateConfigUI(props);

            // Tab captions are trimmed of no-break spaces before comparing, so padding of that
            // kind does not affect the match.
            Assert.Equal(new[] { "Select Month", "Choose Options", "Enter Holidays" },
                dialog.ChildControls.Cast<TabPageControlInfo>().Select(tab => tab.Text.Trim('\u00A0')));
            PropertyControlInfo month = dialog.FindControlForPropertyName(Names.Month);
            // Display names are looked up by enum value, and exactly twelve are expected, one per
            // month.
            Assert.Equal("March (3)", month.ValueDisplayNames[CalendarEffectPlugin.MonthOptions.MonthOption3]);
            Assert.Equal(12, month.ValueDisplayNames.Count);
            object[] fonts = ((StaticListChoiceProperty)props[Names.MainFont]).ValueChoices;
            // The font choices must already be in the order the default string comparer gives.
            Assert.Equal(fonts.Cast<string>().OrderBy(f => f), fonts.Cast<string>());
            // The default is Arial when it is installed and otherwise the first choice, so the
            // check also holds on machines without Arial.
            Assert.Equal(fonts.Contains("Arial") ? "Arial" : fonts[0], props[Names.MainFont].Value);

            // The default holiday list is expected for the current year, so the expected dates are
            // recomputed from the clock.
            int year = DateTime.Now.Year;
            string holidays = (string)props[Names.SpecialDatesString].Value;
            // Days 22 to 28 of November hold exactly one Thursday, the fourth; Single would throw
            // if they held none or two.
            DateTime thanksgiving = Enumerable.Range(22, 7).Select(d => new DateTime(year, 11, d)).Single(d => d.DayOfWeek == DayOfWeek.Thursday);
            // Each entry is matched as a substring made of the date, a comma, a space, then the
            // symbol and name; Good Friday is two days before Easter and Cyber Monday four days
            // after Thanksgiving.
            Assert.Contains(Easter(year).ToString("yyyy-MM-dd") + ", 🥚Easter", holidays);
            Assert.Contains(Easter(year).AddDays(-2).ToString("yyyy-MM-dd") + ", ✝\uFE0FGood Friday", holidays);
            Assert.Contains(thanksgiving.ToString("yyyy-MM-dd") + ", 🍗Thanksgiving", holidays);
            Assert.Contains(thanksgiving.AddDays(4).ToString("yyyy-MM-dd") + ", 💻Cyber Monday", holidays);

            PropertyCollection window = effect.CreateWindowProperties();
            Assert.Equal(WindowHelpContentType.PlainText, window[ControlInfoPropertyNames.WindowHelpContentType].Value);
            // Help is plain text, and its content must begin with the plugin's title.
            Assert.StartsWith("Calendar Creator", (string)window[ControlInfoPropertyNames.WindowHelpContent].Value);
        }

        /// <summary>Easter Sunday by the anonymous Gregorian algorithm, to check the plugin's own.</summary>
        private static DateTime Easter(int year)
        {
            // All arithmetic is on integers, so every division truncates.
            int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4;
            int g = (8 * b + 13) / 25, h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 19 * l) / 433;
            // month comes out as 3 or 4, and the final expression gives the day within that month.
            int month = (h + l - 7 * m + 90) / 25;
            return new DateTime(year, month, (h + l - 7 * m + 33 * month + 19) % 32);
        }
    }
}
