using System;
using DBLib;
using Xunit;

namespace TorvaVex.Tests
{
    public class UtilTests
    {
        /// <summary>
        /// Each type TestCourse.GetNominalValue and TestResult.GetExtendedValue read back, stored as
        /// AddNominalValue / AddExtendedResult store it; the value passed in only tells the type.
        /// </summary>
        [Fact]
        public void ZRFormatRoundTripsEveryValueType()
        {
            object[] values = { (byte)200, (sbyte)-5, (short)-300, -70000, 5000000000L, (ushort)65000, 4000000000u,
                ulong.MaxValue, 3.25f, -0.1, 12.345m, "3,5 V; OK", new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc) };
            foreach (object value in values)
            {
                string text, error;
                Assert.True(Util.GetZRFormatedStringFromValue(value, out text, out error), error);
                object read = value is string ? "" : Activator.CreateInstance(value.GetType());
                Assert.True(Util.GetValueFromZRFormatedString(text, ref read, out error), error);
                Assert.Equal(value, read);
            }
            // A nominal value typed into the editor comes back from the database as text and is
            // read as a number; text that is no number fails with a message.
            string stored, message;
            Assert.True(Util.GetZRFormatedStringFromValue("3.5", out stored, out message));
            object number = 0.0;
            Assert.True(Util.GetValueFromZRFormatedString(stored, ref number, out message));
            Assert.Equal(3.5, number);
            object whole = 0;
            Assert.False(Util.GetValueFromZRFormatedString("abc", ref whole, out message));
            Assert.NotEmpty(message);
        }
    }
}
