// Replacement for .NET 6's System.DateOnly, which no served package gives to net48: only the members
// that CalendarEffectPlugin calls, each working on the date of a DateTime. Compiled into CalendarEffect.
using System.Globalization;

namespace System
{
    internal readonly struct DateOnly : IEquatable<DateOnly>
    {
        private readonly DateTime date;

        public DateOnly(int year, int month, int day)
        {
            date = new DateTime(year, month, day);
        }

        private DateOnly(DateTime date)
        {
            this.date = date.Date;
        }

        public int Day => date.Day;
        public int Month => date.Month;
        public DayOfWeek DayOfWeek => date.DayOfWeek;

        public DateOnly AddDays(int value) => new DateOnly(date.AddDays(value));

        public string ToString(string format) => date.ToString(format, CultureInfo.CurrentCulture);

        /// <summary>A date in the current culture's formats, ISO yyyy-MM-dd among them.</summary>
        public static bool TryParse(string s, out DateOnly result)
        {
            bool parsed = DateTime.TryParse(s, out DateTime value);
            result = new DateOnly(value);
            return parsed;
        }

        public bool Equals(DateOnly other) => date == other.date;
        public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
        public override int GetHashCode() => date.GetHashCode();
        public override string ToString() => date.ToString("d", CultureInfo.CurrentCulture);

        public static bool operator ==(DateOnly left, DateOnly right) => left.Equals(right);
        public static bool operator !=(DateOnly left, DateOnly right) => !left.Equals(right);
    }
}
