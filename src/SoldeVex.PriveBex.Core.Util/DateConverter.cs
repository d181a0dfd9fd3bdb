using System;
using System.Globalization;

namespace SoldeVex.PriveBex.Core.Util
{
    /// <summary>Dates as the database stores them: DB8 "yyyyMMdd", DB14 "yyyyMMddHHmmss".</summary>
    public class DateConverter
    {
        private static readonly DateConverter instance = new DateConverter();

        public static DateConverter Instance { get { return instance; } }

        public string DatetimeToDateStrDB8(DateTime d)
        {
            return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public string DatetimeToDateStrDB14(DateTime d)
        {
            return d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>Midnight of a DB8 date; DateTime.MinValue when the text is no such date (e.g. empty).</summary>
        public DateTime DateStrDB8ToDatetime(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }
    }
}
