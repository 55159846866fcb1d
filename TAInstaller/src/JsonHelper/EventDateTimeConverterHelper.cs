using Newtonsoft.Json.Converters;
using System.Globalization;

namespace TAInstaller.JsonHelper
{
    /// <summary>
    /// This class will extend the "Newtonsoft.Json.Converters.IsoDateTimeConverter".
    /// This module will configure event date time. 
    /// </summary>
    public class EventDateTimeConverterHelper : IsoDateTimeConverter
    {
        /// <summary>
        /// Both formats give the same text: eight date digits, T, then six time digits. An unquoted
        /// T is not a specifier, so it is copied as-is.
        /// </summary>
        public const string dateTimeFormat = "yyyyMMdd'T'HHmmss";
        public const string pelroRadateTimeFormat = "yyyyMMddTHHmmss";

        public EventDateTimeConverterHelper(string format)
        {
            DateTimeFormat = format;
            // The invariant culture keeps the digits and calendar the same whatever the machine
            // locale.
            Culture = CultureInfo.InvariantCulture;
        }
    }
}
