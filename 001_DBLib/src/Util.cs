using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DBLib
{
    /// <summary>
    /// Helpers shared by the library and the program: hex text, CRC, enum texts, the error log
    /// and the "ZR" value format in which nominal values and extended results are stored.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// The folder of the running program, ending with a path separator.
        /// </summary>
        public static string WorkingPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// Version of the running program, e.g. "1.0.0.0".
        /// </summary>
        public static string SoftwareVersion
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(Util).Assembly).GetName().Version.ToString(); }
        }

        /// <summary>
        /// Appends time, message and stack trace of the exception to ErrorLog.txt beside the program.
        /// </summary>
        public static void ErrorLogTxt(Exception ex)
        {
            try
            {
                File.AppendAllText(Path.Combine(WorkingPath, "ErrorLog.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine);
            }
            catch { }
        }

        #region Hex text
        /// <summary>
        /// Two uppercase hex digits per byte, no separator: { 0x3A, 0x05 } gives "3A05".
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Reverse of ByteArrayToHexString, either case. Text of odd length is read as if it had a
        /// leading 0, so "abc" (from Convert.ToString(0xabc, 16)) gives { 0x0A, 0xBC }.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex.Length % 2 == 1)
                hex = "0" + hex;
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return data;
        }

        /// <summary>
        /// The character codes as hex text: "usr" gives "757372".
        /// </summary>
        public static string CharArrayToHexString(char[] chars)
        {
            return ByteArrayToHexString(chars.Select(c => (byte)c).ToArray());
        }
        #endregion

        #region CRC-16/MODBUS
        /// <summary>
        /// CRC-16/MODBUS (reflected polynomial 0xA001, start value 0xFFFF) over the first length bytes.
        /// </summary>
        public static UInt16 CalculateCrc(byte[] data, int length)
        {
            UInt16 crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (UInt16)((crc >> 1) ^ 0xA001) : (UInt16)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// The CRC of the whole array.
        /// </summary>
        public static UInt16 GetCRC16Str(byte[] data)
        {
            return CalculateCrc(data, data.Length);
        }

        /// <summary>
        /// The CRC as four uppercase hex digits, high byte first: "123456789" gives "4B37".
        /// </summary>
        public static string CRCSUM(byte[] data, int length)
        {
            return CalculateCrc(data, length).ToString("X4");
        }
        #endregion

        #region Enums
        /// <summary>
        /// The Description attribute of the member, or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? value.ToString() : attribute.Description;
        }

        /// <summary>
        /// The descriptions of all members of the enum type, in declaration order.
        /// </summary>
        public static List<string> ToArrayList(Type enumType)
        {
            return Enum.GetValues(enumType).Cast<Enum>().Select(GetDescription).ToList();
        }

        /// <summary>
        /// The member whose description (or name) is the given text.
        /// </summary>
        public static T GetEnumName<T>(string text) where T : struct, Enum
        {
            foreach (T value in Enum.GetValues(typeof(T)))
                if (value.GetDescription() == text)
                    return value;
            return (T)Enum.Parse(typeof(T), text);
        }

        public static IEnumerable<string> GetNamesOfEnum(Type enumType)
        {
            return Enum.GetNames(enumType);
        }
        #endregion

        #region ZR format
        /// <summary>
        /// Turns a value into the text stored for it: numbers with "." as decimal separator,
        /// dates in round-trip form, text as it is, null as "".
        /// </summary>
        public static bool GetZRFormatedStringFromValue(object value, out string formated, out string error)
        {
            error = string.Empty;
            formated = string.Empty;
            try
            {
                if (value is DateTime)
                    formated = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
                else if (value is IFormattable)
                    formated = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
                else if (value != null)
                    formated = value.ToString();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Reads a text written by GetZRFormatedStringFromValue back into the type of the value
        /// passed in (a boxed 0 of type int gives an int), or into T when that value is null.
        /// </summary>
        public static bool GetValueFromZRFormatedString<T>(string formated, ref T value, out string error)
        {
            error = string.Empty;
            Type type = value == null ? typeof(T) : value.GetType();
            try
            {
                object result;
                if (type == typeof(string) || type == typeof(object))
                    result = formated;
                else if (type.IsEnum)
                    result = Enum.Parse(type, formated);
                else if (type == typeof(DateTime))
                    result = DateTime.Parse(formated, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                else
                    result = Convert.ChangeType(formated, type, CultureInfo.InvariantCulture);
                value = (T)result;
                return true;
            }
            catch (Exception ex)
            {
                error = "'" + formated + "' is no " + type.Name + ": " + ex.Message;
                return false;
            }
        }
        #endregion
    }
}
