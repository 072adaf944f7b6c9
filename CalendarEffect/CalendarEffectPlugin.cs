// Name: Calendar
// Submenu: Render
// Title: Create a calendar with optional events
// Version: 6.0
// Desc: This plugin creates a calendar, based on your specifications
// Keywords: Calendar|Date|Time
// Needs: System.Linq

using PaintDotNet;
using PaintDotNet.Direct2D1;
using PaintDotNet.DirectWrite;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace CalendarEffect
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Calendar")]
    public class CalendarEffectPlugin : PropertyBasedGpuDrawingEffect
    {
        /// <summary>
        /// Zero-based month index, 0 for January through 11 for December, taken from the Month
        /// choice in OnSetToken; OnDraw adds 1 wherever it needs a calendar month number.
        /// </summary>
        private byte Month;
        private int Year;
        private string MainFont;
        private int FontSize;
        /// <summary>
        /// Stroke width in pixels, stored as twice the slider value (slider 1..10 gives 2..20), and
        /// also used throughout OnDraw as the spacing reserved around the grid borders.
        /// </summary>
        private int LineWidth;
        private bool ShowSurroundingDays;
        private bool ShowShortLabels;
        private bool ShowHorizLines;
        private bool ShowVertLines;
        private bool MondayStartsWeek;
        private bool ShowRedWeekends;
        private bool AlignLeft;
        private bool MaintainBackground;
        /// <summary>
        /// Raw multi-line holiday text, one "date, text" entry per line; it is parsed again on
        /// every OnDraw call rather than being cached here.
        /// </summary>
        private string SpecialDatesString;
        /// <summary>
        /// Font family name chosen from the same sorted font list as MainFont; it is looked up in
        /// the GDI font map only when a cell has special text.
        /// </summary>
        private string SpecialFont;
        private int SpecialFontSize;

        public static string StaticName => "Calendar";

        /// <summary>
        /// Each access builds a new Bitmap from the embedded resource named "Calendar.png",
        /// resolved relative to this type's namespace.
        /// </summary>
        public static Image StaticIcon => new Bitmap(typeof(CalendarEffectPlugin), "Calendar.png");

        public static string SubmenuName => PaintDotNet.Effects.SubmenuNames.Render;

        /// <summary>
        /// The Configurable flag makes the host show the dialog built in OnCreateConfigUI before
        /// rendering.
        /// </summary>
        public CalendarEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new PaintDotNet.Effects.EffectOptions { Flags = PaintDotNet.Effects.EffectFlags.Configurable })
        {
        }

        /// <summary>
        /// Twelve values whose underlying integers 0..11 equal month number minus one; their
        /// visible names are replaced in OnCreateConfigUI, so the member names never appear in the
        /// dialog.
        /// </summary>
        public enum MonthOptions
        {
            MonthOption1,
            MonthOption2,
            MonthOption3,
            MonthOption4,
            MonthOption5,
            MonthOption6,
            MonthOption7,
            MonthOption8,
            MonthOption9,
            MonthOption10,
            MonthOption11,
            MonthOption12
        }

        // Find holiday dates for a given year

        DateTime FindEaster(int year)
        {
            // Integer-only computus for Gregorian Easter Sunday; every division truncates, and the
            // order of operations matters. For 2024: a=10, b=20, c=214%30=4, e=4, f=4-(2521%7)=3,
            // month=3+43/44=3, day=3+28-0=31, giving 31 March 2024.
            int a = year % 19;
            int b = year / 100;
            int c = (b - b / 4 - (8 * b + 13) / 25 + 19 * a + 15) % 30;
            int e = c - c / 28 * (1 - c / 28 * (29 / (c + 1)) * ((21 - a) / 11));
            int f = e - (year + year / 4 + e + 2 - b + b / 4) % 7;
            // The month is 3 while f+40 is below 44 (f up to 3) and 4 otherwise; the day formula
            // subtracts 31 only in April, so f=5 gives April 2.
            int month = 3 + (f + 40) / 44;
            int day = f + 28 - 31 * (month / 4);
            return new DateTime(year, month, day);
        }

        /// <summary>
        /// The fourth Thursday of November always falls on day 22 through 28, so the first Thursday
        /// found scanning upward from the 22nd is the one returned.
        /// </summary>
        DateTime FindThanksgiving(int year)
        {
            for (int day = 22; day <= 30; day++)
            {
                DateTime dt = new DateTime(year, 11, day);
                if (dt.DayOfWeek == DayOfWeek.Thursday)
                {
                    return dt;
                }
            }
            return DateTime.Now;
        }

        /// <summary>
        /// The third Monday of February falls on day 15 through 21, so scanning upward from the
        /// 15th returns it on the first match.
        /// </summary>
        DateTime FindPresidentsDay(int year)
        {
            for (int day = 15; day <= 22; day++)
            {
                DateTime dt = new DateTime(year, 2, day);
                if (dt.DayOfWeek == DayOfWeek.Monday)
                {
                    return dt;
                }
            }
            return DateTime.Now;
        }

        /// <summary>
        /// The first Monday of September is within days 1 through 7, and the upward scan stops at
        /// the first match.
        /// </summary>
        DateTime FindLaborDay(int year)
        {
            for (int day = 1; day <= 7; day++)
            {
                DateTime dt = new DateTime(year, 9, day);
                if (dt.DayOfWeek == DayOfWeek.Monday)
                {
                    return dt;
                }
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Scanning downward from May 31 returns the last Monday of May, which always lies between
        /// the 25th and the 31st.
        /// </summary>
        DateTime FindMemorialDay(int year)
        {
            for (int day = 31; day >= 24; day--)
            {
                DateTime dt = new DateTime(year, 5, day);
                if (dt.DayOfWeek == DayOfWeek.Monday)
                {
                    return dt;
                }
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Keys linking each property, its dialog control and its token value. TabContainer only
        /// holds the dialog's tab state and is never read by OnSetToken or OnDraw.
        /// </summary>
        public enum PropertyNames
        {
            Month,
            Year,
            MainFont,
            FontSize,
            LineWidth,
            ShowSurroundingDays,
            ShowShortLabels,
            ShowHorizLines,
            ShowVertLines,
            MondayStartsWeek,
            ShowRedWeekends,
            AlignLeft,
            SpecialDatesString,
            SpecialFont,
            SpecialFontSize,
            MaintainBackground,
            TabContainer
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            // Installed font family names sorted alphabetically; the same array backs both font
            // drop-downs, and the chosen string is resolved back to font properties in OnDraw.
            string[] fonts = this.Services.GetService<IDirectWriteFactory>().GetGdiFontMap(true).Order().ToArray();

            // The default font is Arial when installed, matched without regard to case, otherwise
            // the first name in the sorted list.
            int defaultFontIndex = Array.FindIndex(fonts, ff => ff.Equals("Arial", StringComparison.OrdinalIgnoreCase));
            if (defaultFontIndex < 0)
            {
                defaultFontIndex = 0;
            }

            // Calculate special holiday dates for this year

            DateTime easter = FindEaster(DateTime.Now.Year);
            // Good Friday is two days before the computed Easter Sunday.
            DateTime goodFriday = easter.AddDays(-2);
            DateTime presidentsDay = FindPresidentsDay(DateTime.Now.Year);
            DateTime memorialDay = FindMemorialDay(DateTime.Now.Year);
            DateTime laborDay = FindLaborDay(DateTime.Now.Year);
            DateTime thanksgiving = FindThanksgiving(DateTime.Now.Year);
            // Cyber Monday and Giving Tuesday are four and five days after the Thanksgiving
            // Thursday, so they follow the date found by FindThanksgiving and may cross into
            // December.
            DateTime cyberMonday = thanksgiving.AddDays(4);
            DateTime givingTuesday = thanksgiving.AddDays(5);

            // Default holiday text is computed for the current year, one "yyyy-MM-dd, text" line
            // each, joined with CRLF and trimmed. Next year's New Year's Day and last year's New
            // Year's Eve are added so the faded surrounding-day cells of December and January can
            // show them too. The Year slider spans 120 years either side of today, and subtracting
            // 1 from the month enum maps month 3 to the third value.
            List<Property> props =
        new List<Property>()
        {
        StaticListChoiceProperty.CreateForEnum(PropertyNames.Month, (MonthOptions)DateTime.Now.Month - 1, false),
        new Int32Property(PropertyNames.Year, DateTime.Now.Year, DateTime.Now.AddYears(-120).Year, DateTime.Now.AddYears(120).Year),
        new StaticListChoiceProperty(PropertyNames.MainFont, fonts, defaultFontIndex, false),
        new Int32Property(PropertyNames.FontSize, 16, 8, 72),
        new Int32Property(PropertyNames.LineWidth, 1, 1, 10),
        new BooleanProperty(PropertyNames.ShowSurroundingDays, true),
        new BooleanProperty(PropertyNames.ShowShortLabels, false),
        new BooleanProperty(PropertyNames.ShowHorizLines, true),
        new BooleanProperty(PropertyNames.ShowVertLines, true),
        new BooleanProperty(PropertyNames.MondayStartsWeek, false),
        new BooleanProperty(PropertyNames.ShowRedWeekends, true),
        new BooleanProperty(PropertyNames.AlignLeft, false),
        new BooleanProperty(PropertyNames.MaintainBackground, true),
        new StringProperty(PropertyNames.SpecialDatesString, string.Concat(
            new DateOnly(DateTime.Now.Year, 8, 4).ToString("yyyy-MM-dd"), ", 🎂Birthday\r\n",
            new DateOnly(DateTime.Now.Year, 8, 19).ToString("yyyy-MM-dd"), ", 🌴\u200BVacation\r\n",
            new DateOnly(DateTime.Now.Year, 1, 1).ToString("yyyy-MM-dd"), ", 🥂New Year's Day\r\n",
            new DateOnly(DateTime.Now.Year, 2, 14).ToString("yyyy-MM-dd"), ", ❤\uFE0FValentine's Day\r\n",
            new DateOnly(presidentsDay.Year, presidentsDay.Month, presidentsDay.Day).ToString("yyyy-MM-dd"), ", 🎩President's Day\r\n",
            new DateOnly(goodFriday.Year, goodFriday.Month, goodFriday.Day).ToString("yyyy-MM-dd"), ", ✝\uFE0FGood Friday\r\n",
            new DateOnly(easter.Year, easter.Month, easter.Day).ToString("yyyy-MM-dd"), ", 🥚Easter\r\n",
            new DateOnly(DateTime.Now.Year, 3, 17).ToString("yyyy-MM-dd"), ", 🍀St. Patrick's\r\n",
            new DateOnly(DateTime.Now.Year, 3, 20).ToString("yyyy-MM-dd"), ", 🌱Spring Begins\r\n",
            new DateOnly(DateTime.Now.Year, 4, 22).ToString("yyyy-MM-dd"), ", 🌎Earth Day\r\n",
            new DateOnly(memorialDay.Year, memorialDay.Month, memorialDay.Day).ToString("yyyy-MM-dd"), ", 🪦Memorial Day\r\n",
            new DateOnly(DateTime.Now.Year, 6, 14).ToString("yyyy-MM-dd"), ", ⭐Flag Day\r\n",
            new DateOnly(DateTime.Now.Year, 6, 21).ToString("yyyy-MM-dd"), ", ☀\uFE0FSummer Begins\r\n",
            new DateOnly(DateTime.Now.Year, 7, 4).ToString("yyyy-MM-dd"), ", Independence Day\r\n",
            new DateOnly(laborDay.Year, laborDay.Month, laborDay.Day).ToString("yyyy-MM-dd"), ", 🔧Labor Day\r\n",
            new DateOnly(DateTime.Now.Year, 9, 22).ToString("yyyy-MM-dd"), ", 🍁Autum Begins\r\n",
            new DateOnly(DateTime.Now.Year, 10, 31).ToString("yyyy-MM-dd"), ", 🎃Halloween\r\n",
            new DateOnly(DateTime.Now.Year, 11, 11).ToString("yyyy-MM-dd"), ", 🎖Veteran's Day\r\n",
            new DateOnly(thanksgiving.Year, thanksgiving.Month, thanksgiving.Day).ToString("yyyy-MM-dd"), ", 🍗Thanksgiving\r\n",
            new DateOnly(thanksgiving.Year, thanksgiving.Month, thanksgiving.Day + 1).ToString("yyyy-MM-dd"), ", 🏷Black Friday\r\n",
            new DateOnly(cyberMonday.Year, cyberMonday.Month, cyberMonday.Day).ToString("yyyy-MM-dd"), ", 💻Cyber Monday\r\n",
            new DateOnly(givingTuesday.Year, givingTuesday.Month, givingTuesday.Day).ToString("yyyy-MM-dd"), ", 🤲Giving Tuesday\r\n",
            new DateOnly(DateTime.Now.Year, 12, 21).ToString("yyyy-MM-dd"), ", ❄\uFE0FWinter Begins\r\n",
            new DateOnly(DateTime.Now.Year, 12, 24).ToString("yyyy-MM-dd"), ", 🎁Christmas Eve\r\n",
            new DateOnly(DateTime.Now.Year, 12, 25).ToString("yyyy-MM-dd"), ", 🎄Christmas\r\n",
            new DateOnly(DateTime.Now.Year, 12, 31).ToString("yyyy-MM-dd"), ", 🥂New Year's Eve\r\n",
            new DateOnly(DateTime.Now.Year + 1, 1, 1).ToString("yyyy-MM-dd"), ", 🥂New Year's Day\r\n",
            new DateOnly(DateTime.Now.Year - 1, 12, 31).ToString("yyyy-MM-dd"), ", 🥂New Year's Eve\r\n").Trim(), 32767),
        new StaticListChoiceProperty(PropertyNames.SpecialFont, fonts, defaultFontIndex, false),
        new Int32Property(PropertyNames.SpecialFontSize, 12, 8, 72),
        new TabContainerStateProperty(PropertyNames.TabContainer)
        };
            // The list order here sets neither the tab layout nor the control order;
            // OnCreateConfigUI arranges the controls.
            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {

            // The tab container is bound to the TabContainer state property, and each tab page
            // added below groups its own property controls.
            TabContainerControlInfo cic = new(props[PropertyNames.TabContainer]);

            TabPageControlInfo tpciPage1 = new()
            {
                Text = "\u00A0Select Month\u00A0"
            };

            // Child controls appear on the first tab in the order they are added: month, year,
            // font, font size and line width.
            _ = tpciPage1.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Month]));
            _ = tpciPage1.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Year]));
            _ = tpciPage1.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.MainFont]));
            _ = tpciPage1.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.FontSize]));
            _ = tpciPage1.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.LineWidth]));

            _ = cic.AddTab(tpciPage1);

            TabPageControlInfo tpciPage2 = new()
            {
                Text = "\u00A0Choose Options\u00A0"
            };

            // All on/off switches share the second tab, including the one for keeping the original
            // image.
            _ = tpciPage2.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.ShowSurroundingDays]));
            _ = tpciPage2.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.ShowShortLabels]));
            _ = tpciPage2.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.ShowHorizLines]));
            _ = tpciPage2.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.ShowVertLines]));
            _ = tpciPage2.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.MondayStartsWeek]));
            _ = tpciPage2.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.ShowRedWeekends]));
            _ = tpciPage2.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.AlignLeft]));
            _ = tpciPage2.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.MaintainBackground]));

            _ = cic.AddTab(tpciPage2);

            TabPageControlInfo tpciPage3 = new()
            {
                Text = "\u00A0Enter Holidays\u00A0"
            };

            // The holiday tab puts the special font and size above the text box, so the size
            // control's description text can serve as instructions for the box below it.
            _ = tpciPage3.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.SpecialFont]));
            _ = tpciPage3.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.SpecialFontSize]));
            _ = tpciPage3.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.SpecialDatesString]));

            _ = cic.AddTab(tpciPage3);

            // Control Layout

            _ = cic.SetPropertyControlType(PropertyNames.Month, PropertyControlType.DropDown);
            // Year and the two font sizes use sliders bounded by the minimums and maximums given
            // in OnCreatePropertyCollection.
            _ = cic.SetPropertyControlType(PropertyNames.Year, PropertyControlType.Slider);
            _ = cic.SetPropertyControlType(PropertyNames.MainFont, PropertyControlType.DropDown);
            _ = cic.SetPropertyControlType(PropertyNames.FontSize, PropertyControlType.Slider);
            _ = cic.SetPropertyControlType(PropertyNames.LineWidth, PropertyControlType.Slider);
            _ = cic.SetPropertyControlType(PropertyNames.ShowSurroundingDays, PropertyControlType.CheckBox);
            _ = cic.SetPropertyControlType(PropertyNames.ShowShortLabels, PropertyControlType.CheckBox);
            _ = cic.SetPropertyControlType(PropertyNames.ShowHorizLines, PropertyControlType.CheckBox);
            _ = cic.SetPropertyControlType(PropertyNames.ShowVertLines, PropertyControlType.CheckBox);
            _ = cic.SetPropertyControlType(PropertyNames.MondayStartsWeek, PropertyControlType.CheckBox);
            _ = cic.SetPropertyControlType(PropertyNames.ShowRedWeekends, PropertyControlType.CheckBox);
            _ = cic.SetPropertyControlType(PropertyNames.AlignLeft, PropertyControlType.CheckBox);
            _ = cic.SetPropertyControlType(PropertyNames.SpecialDatesString, PropertyControlType.TextBox);
            _ = cic.SetPropertyControlType(PropertyNames.SpecialFont, PropertyControlType.DropDown);
            _ = cic.SetPropertyControlType(PropertyNames.SpecialFontSize, PropertyControlType.Slider);

            // Property Display Names

            cic.SetPropertyControlValue(PropertyNames.Month, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.FindControlForPropertyName(PropertyNames.Month);

            // Each month choice is labelled with the current culture's full month name plus its
            // number, using the year 2000 as an arbitrary base; for example, i=2 gives "March
            // (3)".
            PropertyControlInfo cicMonth = cic.FindControlForPropertyName(PropertyNames.Month);
            DateTime dtDate = new(2000, 1, 1);
            for (int i = 0; i < 12; i++)
            {
                cicMonth.SetValueDisplayName(((MonthOptions)i), dtDate.AddMonths(i).ToString("MMMM") + " (" + (i + 1).ToString() + ")");
            }

            // The font drop-down drops its header line and reset button, leaving only the "Font"
            // caption.
            cic.SetPropertyControlValue(PropertyNames.MainFont, ControlInfoPropertyNames.DisplayName, "Font");
            cic.SetPropertyControlValue(PropertyNames.MainFont, ControlInfoPropertyNames.ShowHeaderLine, false);
            cic.SetPropertyControlValue(PropertyNames.MainFont, ControlInfoPropertyNames.ShowResetButton, false);

            cic.SetPropertyControlValue(PropertyNames.Year, ControlInfoPropertyNames.DisplayName, "");
            cic.SetPropertyControlValue(PropertyNames.Year, ControlInfoPropertyNames.Description, " ");

            cic.SetPropertyControlValue(PropertyNames.FontSize, ControlInfoPropertyNames.DisplayName, "");
            cic.SetPropertyControlValue(PropertyNames.FontSize, ControlInfoPropertyNames.Description, " ");

            cic.SetPropertyControlValue(PropertyNames.LineWidth, ControlInfoPropertyNames.DisplayName, "Line width");
            cic.SetPropertyControlValue(PropertyNames.LineWidth, ControlInfoPropertyNames.ShowResetButton, false);

            // The checkboxes have their display name cleared and their wording placed in
            // Description instead, which is what the dialog shows next to each box.
            cic.SetPropertyControlValue(PropertyNames.ShowSurroundingDays, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.SetPropertyControlValue(PropertyNames.ShowSurroundingDays, ControlInfoPropertyNames.Description, "Show surrounding days");

            cic.SetPropertyControlValue(PropertyNames.ShowShortLabels, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.SetPropertyControlValue(PropertyNames.ShowShortLabels, ControlInfoPropertyNames.Description, "Short day of week labels");

            cic.SetPropertyControlValue(PropertyNames.ShowHorizLines, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.SetPropertyControlValue(PropertyNames.ShowHorizLines, ControlInfoPropertyNames.Description, "Show horizontal dividers");

            cic.SetPropertyControlValue(PropertyNames.ShowVertLines, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.SetPropertyControlValue(PropertyNames.ShowVertLines, ControlInfoPropertyNames.Description, "Show vertical dividers");

            cic.SetPropertyControlValue(PropertyNames.MondayStartsWeek, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.SetPropertyControlValue(PropertyNames.MondayStartsWeek, ControlInfoPropertyNames.Description, "Week starts with Monday");

            cic.SetPropertyControlValue(PropertyNames.ShowRedWeekends, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.SetPropertyControlValue(PropertyNames.ShowRedWeekends, ControlInfoPropertyNames.Description, "Show weekends in Red");

            cic.SetPropertyControlValue(PropertyNames.AlignLeft, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.SetPropertyControlValue(PropertyNames.AlignLeft, ControlInfoPropertyNames.Description, "Day numbers align left");

            cic.SetPropertyControlValue(PropertyNames.MaintainBackground, ControlInfoPropertyNames.DisplayName, string.Empty);
            cic.SetPropertyControlValue(PropertyNames.MaintainBackground, ControlInfoPropertyNames.Description, "Keep original image");

            cic.SetPropertyControlValue(PropertyNames.SpecialFontSize, ControlInfoPropertyNames.DisplayName, "");
            // The instructions include a sample line built from the current year in the same
            // yyyy-MM-dd form the defaults use.
            cic.SetPropertyControlValue(PropertyNames.SpecialFontSize, ControlInfoPropertyNames.Description, "\r\nEnter holidays one per line (date comma text):\r\n " + new DateOnly(DateTime.Now.Year, 1, 1).ToString("yyyy-MM-dd") + ", New Year's Day");

            cic.SetPropertyControlValue(PropertyNames.SpecialDatesString, ControlInfoPropertyNames.DisplayName, "");
            cic.SetPropertyControlType(PropertyNames.SpecialDatesString, PropertyControlType.TextBox);
            // The holiday text box keeps a header line despite its empty display name, which
            // separates it visually from the size slider's instruction text.
            cic.SetPropertyControlValue(PropertyNames.SpecialDatesString, ControlInfoPropertyNames.ShowHeaderLine, true);

            return cic;
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Sets the dialog title and a plain-text help text, then lets the base class apply its
            // own window settings.
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Calendar Creator v6.0";
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.PlainText;
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "Calendar Creator\nv6.0\n\nCopyright ©2022 by ElvoZa\nAll rights reserved.";
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        protected override void OnSetToken(PaintDotNet.Effects.PropertyBasedEffectConfigToken token)
        {
            // The choice value is boxed as the MonthOptions enum, so it is cast to int and then
            // narrowed to byte, yielding 0..11.
            this.Month = (byte)(int)token.GetProperty<StaticListChoiceProperty>(PropertyNames.Month).Value;
            this.Year = token.GetProperty<Int32Property>(PropertyNames.Year).Value;
            // Font choices return the selected family name string from the list built in
            // OnCreatePropertyCollection.
            this.MainFont = (string)token.GetProperty<StaticListChoiceProperty>(PropertyNames.MainFont).Value;
            this.FontSize = token.GetProperty<Int32Property>(PropertyNames.FontSize).Value;
            // Doubling happens here, so every stroke and offset in OnDraw uses pixel widths of 2
            // to 20.
            this.LineWidth = 2 * token.GetProperty<Int32Property>(PropertyNames.LineWidth).Value;

            this.ShowSurroundingDays = token.GetProperty<BooleanProperty>(PropertyNames.ShowSurroundingDays).Value;
            this.ShowShortLabels = token.GetProperty<BooleanProperty>(PropertyNames.ShowShortLabels).Value;
            this.ShowHorizLines = token.GetProperty<BooleanProperty>(PropertyNames.ShowHorizLines).Value;
            this.ShowVertLines = token.GetProperty<BooleanProperty>(PropertyNames.ShowVertLines).Value;
            this.MondayStartsWeek = token.GetProperty<BooleanProperty>(PropertyNames.MondayStartsWeek).Value;
            this.ShowRedWeekends = token.GetProperty<BooleanProperty>(PropertyNames.ShowRedWeekends).Value;
            this.AlignLeft = token.GetProperty<BooleanProperty>(PropertyNames.AlignLeft).Value;
            this.MaintainBackground = token.GetProperty<BooleanProperty>(PropertyNames.MaintainBackground).Value;

            this.SpecialDatesString = token.GetProperty<StringProperty>(PropertyNames.SpecialDatesString).Value;
            this.SpecialFont = (string)token.GetProperty<StaticListChoiceProperty>(PropertyNames.SpecialFont).Value;
            this.SpecialFontSize = token.GetProperty<Int32Property>(PropertyNames.SpecialFontSize).Value;

            // Fields must be set before the base call so that the rendering triggered by the new
            // token sees current values.
            base.OnSetToken(token);
        }

        /// <summary>
        /// Left edges of the seven day columns, filled in OnDraw; index 0 is the first column after
        /// the left border.
        /// </summary>
        int[] DayX = new int[7];
        /// <summary>
        /// Top edges of the six week rows plus the bottom border, so seven entries bound six rows;
        /// filled in OnDraw.
        /// </summary>
        int[] DayY = new int[7];

        protected override void OnDraw(IDeviceContext deviceContext)
        {
            // Get special dates
            string[][] specialDatesMatrix =
              this.SpecialDatesString
              .Split(System.Environment.NewLine) // Split to rows
              .Select(x => x.Split(',', 2)) // Split columns by first ','
              .ToArray();

            // When the original image is not kept, nothing is drawn beneath the calendar, so the
            // output shows the calendar alone.
            if (MaintainBackground)
            {
                deviceContext.DrawImage(base.Environment.SourceImage);
            }

            // A box the size of the whole document; each text call shifts it so its top-left
            // corner is the text's starting point, and the large extent keeps text from being
            // clipped or wrapped.
            RectFloat renderRect = new(Point2Float.Zero, (SizeFloat)base.Environment.Document.Size);

            // All geometry derives from the selection's bounding box, so the calendar fills the
            // selection and not the whole canvas.
            System.Drawing.Rectangle selection = (System.Drawing.Rectangle)base.Environment.Selection.RenderBounds;
            int centerX = (selection.Right - selection.Left) / 2 + selection.Left;
            // Each column gets a seventh of the selection width after reserving four line widths,
            // truncated to an integer. For width 800 and LineWidth 2: (800-8)/7=113, and
            // lastWidthX is left+2+791.
            int dateWidth = (selection.Width - LineWidth * 4) / 7;
            int lastWidthX = selection.Left + LineWidth + (dateWidth * 7);

            // The only cancellation check is here, before any text or lines are drawn.
            if (base.IsCancelRequested)
            {
                return;
            }

            // Month & Year
            DateOnly thisDay = new(Year, Month + 1, 1);
            // Month name and year use the current culture's formatting, for example "March 2024".
            string monthYear = thisDay.ToString("MMMM yyyy");

            // Calendar day dates to print
            DateOnly firstDay = thisDay.AddDays(-(int)thisDay.DayOfWeek);
            // Monday start moves the first cell one day later. If the month begins on a Sunday,
            // the shift would land on the 2nd and hide the 1st, so the grid steps back one week
            // instead. For September 2024: Sep 1 becomes Sep 2, then Aug 26.
            if (MondayStartsWeek)
            {
                {
                    firstDay = firstDay.AddDays(1);
                    if (firstDay.Day == 2)
                    {
                        firstDay = firstDay.AddDays(-7);
                    }
                }
            }

            // Text colors
            using ISolidColorBrush bbBlack = deviceContext.CreateSolidColorBrush(Colors.Black);
            using IStrokeStyle strokeStyle = deviceContext.Factory.CreateStrokeStyle(StrokeStyleProperties.Default with
            {
                StartCap = CapStyle.Flat,
                EndCap = CapStyle.Flat
            });

            using ISolidColorBrush bbRed = deviceContext.CreateSolidColorBrush(Colors.Red);

            // Alpha 64 of 255 gives roughly quarter-opacity brushes for days outside the shown
            // month.
            ColorBgra32 colBlack = Colors.Black with { A = 64 };
            ColorBgra32 colRed = Colors.Red with { A = 64 };

            using ISolidColorBrush bbBlackFaded = deviceContext.CreateSolidColorBrush(colBlack);
            using ISolidColorBrush bbRedFaded = deviceContext.CreateSolidColorBrush(colRed);

            // Convert font size to pixels
            float pixels = (float)UIScaleFactor.Current.ConvertFontPointsToPixels(FontSize);

            // Draw Calendar Month & Year

            deviceContext.AntialiasMode = AntialiasMode.PerPrimitive;
            deviceContext.TextAntialiasMode = TextAntialiasMode.Grayscale;
            deviceContext.UseTextRenderingMode(TextRenderingMode.Outline);

            IDirectWriteFactory factory = this.Services.GetService<IDirectWriteFactory>();
            IGdiFontMap fontMap = factory.GetGdiFontMap(true);

            FontProperties fontProperty = fontMap.TryGetFontProperties(MainFont);

            using ITextFormat textFormat = factory!.CreateTextFormat(
                fontProperty.FontFamilyName, null,
                fontProperty.Weight == FontWeight.Regular ? FontWeight.Bold : fontProperty.Weight,
                fontProperty.Style, fontProperty.Stretch, pixels, null);
            // Measuring inside a 65535-pixel box gives the unwrapped width and height; the width
            // centres the title, and the height sizes the header band below it.
            TextMeasurement textMeasurement = factory.CreateTextLayout(monthYear, textFormat, 65535f, 65535f).Measure();

            // The title is centred on the selection's midpoint and drawn flush with the
            // selection's top edge.
            deviceContext.DrawText(monthYear, textFormat, RectFloat.Offset(renderRect,
              centerX - textMeasurement.Width / 2, selection.Top), bbBlack,
              DrawTextOptions.EnableColorFont);

            // Header row of Days of the Week labels

            int textHeight = (int)textMeasurement.Height;
            // The remaining height is split into six equal week rows after reserving two text
            // heights (title and labels) and four line widths. For height 600, LineWidth 2 and
            // textHeight 30: (600-8-60)/6 = 88.
            int calStep = (int)((selection.Height - LineWidth * 4 - (textHeight * 2)) / 6.0);

            // Set cell location
            DayX[0] = LineWidth + selection.Left;
            DayX[1] = DayX[0] + (dateWidth * 1);
            DayX[2] = DayX[0] + (dateWidth * 2);
            DayX[3] = DayX[0] + (dateWidth * 3);
            DayX[4] = DayX[0] + (dateWidth * 4);
            DayX[5] = DayX[0] + (dateWidth * 5);
            DayX[6] = DayX[0] + (dateWidth * 6);

            // Rows start below the title band and the label band plus two line widths. With the
            // numbers above, DayY[0] is top+64 and DayY[6] is top+592.
            DayY[0] = (textHeight * 2) + (LineWidth * 2) + selection.Top;
            DayY[1] = DayY[0] + (calStep * 1);
            DayY[2] = DayY[0] + (calStep * 2);
            DayY[3] = DayY[0] + (calStep * 3);
            DayY[4] = DayY[0] + (calStep * 4);
            DayY[5] = DayY[0] + (calStep * 5);
            DayY[6] = DayY[0] + (calStep * 6);

            // Draw Day of the week labels
            string labelFormat = "dddd";
            // "dddd" gives full culture day names and "ddd" gives their abbreviations.
            if (this.ShowShortLabels)
            {
                labelFormat = "ddd";
            }

            using ITextFormat scTextFormat = factory!.CreateTextFormat(
                fontProperty.FontFamilyName, null,
                fontProperty.Weight == FontWeight.Regular ? FontWeight.Bold : fontProperty.Weight,
                fontProperty.Style, fontProperty.Stretch, pixels, null);

            // Labels come from the first seven grid dates, so they follow the Sunday or Monday
            // start without a separate lookup table. Each label is centred in its column and
            // coloured red for weekends when that option is on.
            for (int ii = 0; ii < 7; ii++)
            {
                DateOnly labelDay = firstDay.AddDays(ii);
                string dayName = labelDay.ToString(labelFormat);

                textMeasurement = factory.CreateTextLayout(dayName, scTextFormat, 65535f, 65535f).Measure();

                deviceContext.DrawText(
                             dayName, scTextFormat, RectFloat.Offset(renderRect, DayX[ii] + dateWidth / 2f - textMeasurement.Width / 2, selection.Top + textHeight + LineWidth),
                             (ShowRedWeekends && (labelDay.DayOfWeek == DayOfWeek.Saturday || labelDay.DayOfWeek == DayOfWeek.Sunday) ? bbRed : bbBlack),
                             DrawTextOptions.EnableColorFont);
            }

            // Draw Horizontal lines

            DeviceContextExtensions.DrawLine(deviceContext,
                DayX[0] - LineWidth / 2,
                textHeight + (LineWidth / 2) + selection.Top,
                lastWidthX + LineWidth / 2,
                textHeight + (LineWidth / 2) + selection.Top, bbBlack, LineWidth, strokeStyle);

            // Line separating the day labels from the first week row.
            DeviceContextExtensions.DrawLine(deviceContext,
                DayX[0],
                DayY[0],
                lastWidthX,
                DayY[0], bbBlack, LineWidth, strokeStyle);

            // The left and right borders run from the line under the title down to the bottom
            // border, enclosing the label row as well.
            DeviceContextExtensions.DrawLine(deviceContext,
                DayX[0],
                textHeight + LineWidth + selection.Top,
                DayX[0],
                DayY[6], bbBlack, LineWidth, strokeStyle);

            DeviceContextExtensions.DrawLine(deviceContext,
                lastWidthX,
                textHeight + LineWidth + selection.Top,
                lastWidthX,
                DayY[6], bbBlack, LineWidth, strokeStyle);

            // The bottom border is extended like the top line so its corners meet the vertical
            // borders.
            DeviceContextExtensions.DrawLine(deviceContext,
                DayX[0] - LineWidth / 2,
                DayY[6],
                lastWidthX + LineWidth / 2,
                DayY[6], bbBlack, LineWidth, strokeStyle);

            // The inner row dividers sit at DayY[1] through DayY[5]; the lines at DayY[0] and
            // DayY[6] are drawn regardless of this option.
            if (ShowHorizLines)
            {
                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[0],
                    DayY[1],
                    lastWidthX,
                    DayY[1], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[0],
                    DayY[2],
                    lastWidthX,
                    DayY[2], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[0],
                    DayY[3],
                    lastWidthX,
                    DayY[3], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[0],
                    DayY[4],
                    lastWidthX,
                    DayY[4], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[0],
                    DayY[5],
                    lastWidthX,
                    DayY[5], bbBlack, LineWidth, strokeStyle);
            }

            // Vertical lines

            if (ShowVertLines)
            {
                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[1],
                    DayY[0],
                    DayX[1],
                    DayY[6], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[2],
                    DayY[0],
                    DayX[2],
                    DayY[6], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[3],
                    DayY[0],
                    DayX[3],
                    DayY[6], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[4],
                    DayY[0],
                    DayX[4],
                    DayY[6], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[5],
                    DayY[0],
                    DayX[5],
                    DayY[6], bbBlack, LineWidth, strokeStyle);

                DeviceContextExtensions.DrawLine(deviceContext,
                    DayX[6],
                    DayY[0],
                    DayX[6],
                    DayY[6], bbBlack, LineWidth, strokeStyle);
            }

            // Draw the dates
            for (int ii = 0; ii < 42; ii++)
            {
                DateOnly cellDay = firstDay.AddDays(ii);

                // Text Color
                ISolidColorBrush fontColor = bbBlack;

                // Cells outside the selected month are either skipped entirely, including any
                // holiday text, or drawn with the faded brushes.
                if (cellDay.Month != Month + 1)
                {
                    if (!ShowSurroundingDays)
                    {
                        continue;
                    }
                    // Draw day, in faded colors if not a part of current month
                    fontColor = bbBlackFaded;
                    if (ShowRedWeekends && (cellDay.DayOfWeek == DayOfWeek.Saturday || cellDay.DayOfWeek == DayOfWeek.Sunday))
                    {
                        fontColor = bbRedFaded;
                    }
                }
                else
                {
                    // Normal colors for current month
                    if (ShowRedWeekends)
                    {
                        if (cellDay.DayOfWeek == DayOfWeek.Saturday || cellDay.DayOfWeek == DayOfWeek.Sunday)
                        {
                            fontColor = bbRed;
                        }
                    }
                }

                // Reset on every cell because holiday text switches the mode to Natural, and the
                // next day number must be drawn in Outline again.
                deviceContext.UseTextRenderingMode(TextRenderingMode.Outline);

                // Default layout

                textMeasurement = factory.CreateTextLayout(cellDay.Day.ToString(), scTextFormat, 65535f, 65535f).Measure();

                // Left alignment puts the number half a line width plus 2 pixels inside the cell's
                // left edge. Right alignment subtracts the measured width from the cell's right
                // edge less the same padding. Both use the same top offset.
                if (AlignLeft)
                {
                    deviceContext.DrawText(cellDay.Day.ToString(), scTextFormat, RectFloat.Offset(renderRect,
                      DayX[ii % 7] + (LineWidth / 2) + 2, DayY[ii / 7] + (LineWidth / 2) + 2),
                      fontColor, DrawTextOptions.EnableColorFont);
                }
                else
                {
                    deviceContext.DrawText(cellDay.Day.ToString(), scTextFormat, RectFloat.Offset(renderRect,
                      DayX[ii % 7] + dateWidth - (LineWidth / 2) - 2 - textMeasurement.Width, DayY[ii / 7] + (LineWidth / 2) + 2),
                      fontColor, DrawTextOptions.EnableColorFont);
                }

                // Special Dates
                string dateSpecial = "";

                // Every holiday row is checked for every cell. Rows whose date part fails to parse
                // in the current culture, or that have no comma and so no text part, are ignored.
                // Matching texts are appended on new lines, so several holidays on one date stack.
                for (int jj = 0; jj < specialDatesMatrix.Length; jj++)
                {
                    if (DateOnly.TryParse(specialDatesMatrix[jj][0], out DateOnly rowDate))
                    {
                        if (rowDate == cellDay && specialDatesMatrix[jj].Length > 1)
                        {
                            dateSpecial = dateSpecial + "\r\n" + specialDatesMatrix[jj][1].Trim();
                        }
                    }
                }

                // Removes the leading line break added before the first match; an empty result
                // means the cell has no holiday text.
                dateSpecial = dateSpecial.Trim();

                // Special date text (ie: holidays)
                if (dateSpecial.Length > 0)
                {
                    deviceContext.UseTextRenderingMode(TextRenderingMode.Natural);

                    // The special font is looked up only for cells that have text, and a new text
                    // format is created and disposed for each such cell.
                    FontProperties specialFontProperty = fontMap.TryGetFontProperties(SpecialFont);

                    float spPixels = SpecialFontSize;

                    using ITextFormat specialTextFormat = factory.CreateTextFormat(
                        specialFontProperty.FontFamilyName, null,
                        specialFontProperty.Weight,
                        specialFontProperty.Style, specialFontProperty.Stretch, spPixels, null);

                    textMeasurement = factory.CreateTextLayout(dateSpecial, specialTextFormat, 65535f, 65535f).Measure();

                    // Holiday text is bottom-aligned in the cell: its measured height is
                    // subtracted from the row's bottom edge less half a line width and 2 pixels.
                    // It reuses the day number's colour, so text in surrounding days is faded as
                    // well.
                    deviceContext.DrawText(
                        dateSpecial,
                        specialTextFormat, RectFloat.Offset(renderRect,
                      DayX[ii % 7] + (LineWidth / 2) + 2, DayY[ii / 7] + calStep - LineWidth / 2 - 2 - textMeasurement.Height),
                      fontColor,
                      DrawTextOptions.EnableColorFont);
                }
            }

        }
    }
}
