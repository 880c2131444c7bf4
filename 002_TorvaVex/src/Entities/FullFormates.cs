/*
 * Format provider that pairs a default NumberFormatInfo with the current culture's date and time
 * formats, shared through the single instance TheFormates.
 */
using System;
using System.Globalization;

namespace TorvaVex.Entities
{
    public class FullFormates : IFormatProvider
    {
        public NumberFormatInfo NumberFormat;
        public DateTimeFormatInfo DateTimeFormat;

        private FullFormates()
        {
            NumberFormat = new NumberFormatInfo();
            DateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
            try
            {
                string[] fmt = DateTimeFormat.GetAllDateTimePatterns();
                // Makes the full date and time pattern short date plus long time; if the culture's
                // format object is read-only, the assignment throws and the empty catch keeps the
                // original pattern.
                DateTimeFormat.FullDateTimePattern = DateTimeFormat.ShortDatePattern + " " + DateTimeFormat.LongTimePattern;
            }
            catch { }
        }

        public object GetFormat(Type argType)
        {
            if (argType == typeof(NumberFormatInfo)) return NumberFormat;
            if (argType == typeof(DateTimeFormatInfo)) return DateTimeFormat;
            // Any other requested type gets null, which formatting code treats as no provider for
            // that type.
            return null;
        }
        public static FullFormates TheFormates = new FullFormates();
    }
}
