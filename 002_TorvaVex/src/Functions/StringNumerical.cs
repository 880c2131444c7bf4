using System.Globalization;

namespace TorvaVex
{
    /// <summary>Values written into SQL text and sizes written for the user.</summary>
    public static class StringNumerical
    {
        /// <summary>A quoted SQL string literal: O'Neil gives 'O''Neil'; backslashes are doubled for MySQL.</summary>
        public static string SqlValue(string value)
        {
            return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        public static string SqlValue(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A byte count as B, KB or MB with two decimals: 1536 gives "1.50KB".</summary>
        public static string FormatDataSizeToString(int size)
        {
            if (size < 1024)
                return size + "B";
            if (size < 1024 * 1024)
                return (size / 1024.0).ToString("f2") + "KB";
            return (size / (1024.0 * 1024)).ToString("f2") + "MB";
        }
    }
}
