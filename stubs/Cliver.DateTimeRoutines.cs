// Stand-in for Cliver.DateTimeRoutines, which no registry serves: finds a date or time in free text (written from Belterel's callers).
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cliver
{
    public static class DateTimeRoutines
    {
        /// <summary>Which comes first in an ambiguous numeric date such as 05/04/2024: the month (USA) or the day (UK).</summary>
        public enum DateTimeFormat { USA_DATE, UK_DATE }

        public class ParsedDateTime
        {
            public int IndexOfDate = -1, LengthOfDate = -1, IndexOfTime = -1, LengthOfTime = -1;
            public DateTime DateTime;
            public bool IsDateFound { get { return IndexOfDate > -1; } }
            public bool IsTimeFound { get { return IndexOfTime > -1; } }
            public TimeSpan UtcOffset;
            public bool IsUtcOffsetFound;
            /// <summary>DateTime moved to UTC when an offset was found, else DateTime itself.</summary>
            public DateTime UtcDateTime { get { return IsUtcOffsetFound ? DateTime - UtcOffset : DateTime; } }
        }

        const string Before = @"(?<![\d\w])", After = @"(?![\d])";
        static readonly Regex IsoDate = new Regex(Before + @"(?<y>\d{4})[-/.](?<m>\d{1,2})[-/.](?<d>\d{1,2})" + After);
        static readonly Regex NumericDate = new Regex(Before + @"(?<a>\d{1,2})(?<s>[-/.])(?<b>\d{1,2})\k<s>(?<y>\d{4}|\d{2})" + After);
        static readonly Regex NamedMonthDate = new Regex(Before + @"(?:(?<d>\d{1,2})(?:\s*de)?[\s\-/.]*(?<mon>[a-z]{3,})\.?(?:\s*de)?[\s\-/.,]*|(?<mon>[a-z]{3,})\.?\s+(?<d>\d{1,2})(?:st|nd|rd|th)?,?\s+)(?<y>\d{4})" + After, RegexOptions.IgnoreCase);
        static readonly Regex Time = new Regex(@"(?<!\d)(?<h>\d{1,2})\s*:\s*(?<min>\d{2})(?:\s*:\s*(?<s>\d{2})(?:[.,](?<f>\d{1,7}))?)?(?:\s*(?<ap>[ap])\.?\s*m\b\.?)?(?:\s*(?<z>Z\b|(?<sign>[-+])(?<oh>\d{2}):?(?<om>\d{2})))?", RegexOptions.IgnoreCase);
        static readonly string[] Months = { "jan|ene", "feb", "mar", "apr|abr", "may", "jun", "jul", "aug|ago", "sep|set", "oct", "nov", "dec|dic" };

        public static bool TryParseDateOrTime(string str, DateTimeFormat default_format, out DateTime date_time)
        {
            ParsedDateTime pdt;
            bool found = TryParseDateOrTime(str, default_format, out pdt);
            date_time = found ? pdt.DateTime : new DateTime(1, 1, 1);
            return found;
        }

        /// <summary>Finds a date (with the time next to it, if any) or else a time (on today's date). pdt is null when nothing is found.</summary>
        public static bool TryParseDateOrTime(string str, DateTimeFormat default_format, out ParsedDateTime pdt)
        {
            pdt = null;
            if (string.IsNullOrEmpty(str)) return false;
            int index, length;
            DateTime date;
            if (!FindDate(str, default_format, out date, out index, out length))
                return TryParseTime(str, default_format, out pdt);
            // Look for the time elsewhere than inside the date itself.
            var rest = str.Substring(0, index) + new string(' ', length) + str.Substring(index + length);
            if (!TryParseTime(rest, default_format, out pdt)) pdt = new ParsedDateTime { DateTime = date };
            else pdt.DateTime = date + pdt.DateTime.TimeOfDay;
            pdt.IndexOfDate = index;
            pdt.LengthOfDate = length;
            return true;
        }

        /// <summary>Finds a time such as 14:05, 2:05:10 pm or 14:05:00-05:00; the date is today's. pdt is null when none is found.</summary>
        public static bool TryParseTime(string str, DateTimeFormat default_format, out ParsedDateTime pdt)
        {
            pdt = null;
            if (string.IsNullOrEmpty(str)) return false;
            for (var m = Time.Match(str); m.Success; m = m.NextMatch())
            {
                int h = int.Parse(m.Groups["h"].Value), min = int.Parse(m.Groups["min"].Value);
                int s = m.Groups["s"].Success ? int.Parse(m.Groups["s"].Value) : 0;
                if (m.Groups["ap"].Success)
                {
                    if (h < 1 || h > 12) continue;
                    h = h % 12 + (char.ToLowerInvariant(m.Groups["ap"].Value[0]) == 'p' ? 12 : 0);
                }
                if (h > 23 || min > 59 || s > 59) continue;
                var time = new TimeSpan(h, min, s);
                if (m.Groups["f"].Success) time += TimeSpan.FromTicks(long.Parse(m.Groups["f"].Value.PadRight(7, '0')));
                pdt = new ParsedDateTime { DateTime = DateTime.Today + time, IndexOfTime = m.Index, LengthOfTime = m.Length };
                if (m.Groups["z"].Success)
                {
                    pdt.IsUtcOffsetFound = true;
                    if (m.Groups["sign"].Success)
                    {
                        pdt.UtcOffset = new TimeSpan(int.Parse(m.Groups["oh"].Value), int.Parse(m.Groups["om"].Value), 0);
                        if (m.Groups["sign"].Value == "-") pdt.UtcOffset = pdt.UtcOffset.Negate();
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>The earliest valid date in str, in any of the supported shapes.</summary>
        static bool FindDate(string str, DateTimeFormat format, out DateTime date, out int index, out int length)
        {
            date = default(DateTime);
            index = int.MaxValue;
            length = 0;
            foreach (var regex in new[] { IsoDate, NumericDate, NamedMonthDate })
                for (var m = regex.Match(str); m.Success && m.Index < index; m = m.NextMatch())
                {
                    int y = int.Parse(m.Groups["y"].Value), mo, d;
                    if (regex == NumericDate)
                    {
                        int a = int.Parse(m.Groups["a"].Value), b = int.Parse(m.Groups["b"].Value);
                        mo = format == DateTimeFormat.UK_DATE ? b : a;
                        d = format == DateTimeFormat.UK_DATE ? a : b;
                    }
                    else
                    {
                        d = int.Parse(m.Groups["d"].Value);
                        mo = m.Groups["m"].Success ? int.Parse(m.Groups["m"].Value) : MonthNumber(m.Groups["mon"].Value);
                    }
                    if (y < 100) y = CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(y);
                    if (y < 1 || mo < 1 || mo > 12 || d < 1 || d > DateTime.DaysInMonth(y, mo)) continue;
                    date = new DateTime(y, mo, d);
                    index = m.Index;
                    length = m.Length;
                    break;
                }
            return index != int.MaxValue;
        }

        /// <summary>1-12 for an English or Spanish month name (or its 3-letter abbreviation), else 0.</summary>
        static int MonthNumber(string name)
        {
            if (name.Length < 3) return 0;
            var prefix = name.Substring(0, 3).ToLowerInvariant();
            for (int i = 0; i < Months.Length; i++)
                if (Array.IndexOf(Months[i].Split('|'), prefix) >= 0) return i + 1;
            return 0;
        }
    }
}
