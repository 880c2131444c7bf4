/*
 * Holds a calendar time as byte-sized fields, with the year stored as its offset from 2000, and
 * prints it as year-month-day hour:minute:second.
 */
using System;
using System.Linq;

namespace TorvaVex
{
    public class SystemTime
    {
        public byte Year { get; set; }              //Year - 2000 from (0 ~ 59)        
        public byte Month { get; set; }             //Month from (1 ~ 12)
        public byte Day { get; set; }               //Day from (1 ~ 31)
        public DayOfWeek DayofWeek { get; set; }    //DayofWeek from (SUN ~ SAT)
        public byte Hour { get; set; }              //Hours from (0 ~ 23)
        public byte Min { get; set; }               //Minutes from (0 ~ 59)
        public byte Sec { get; set; }               //Seconds from (0 ~ 59)
        public sbyte TimeZone { get; set; }         //Time zone (-127 ~ +127)

        public override string ToString()
        {
            // Adds 2000 back to Year and pads the other fields to two digits, so Year 7, Month 3
            // and Hour 9 print as 2007, 03 and 09; DayofWeek and TimeZone are not printed.
            string str = Convert.ToString(Convert.ToInt16(Year) + 2000) + "-" + Convert.ToInt16(Month).ToString("D2") + "-" + Convert.ToInt16(Day).ToString("D2")
                + " " + Convert.ToInt16(Hour).ToString("D2") + ":" + Convert.ToInt16(Min).ToString("D2") + ":" + Convert.ToInt16(Sec).ToString("D2");

            return str;
        }

        public SystemTime(DateTime dateTime, DayOfWeek dayofweek)
        {
            // The day of week is taken from the argument, not from dateTime, and each field is
            // narrowed to a byte without a range check.
            this.Year = (byte)(dateTime.Year - 2000);
            this.Month = (byte)dateTime.Month;
            this.Day = (byte)dateTime.Day;
            this.DayofWeek = dayofweek;
            this.Hour = (byte)dateTime.Hour;
            this.Min = (byte)dateTime.Minute;
            this.Sec = (byte)dateTime.Second;
        }

        public SystemTime(int year, int month, int day, DayOfWeek dayofweek, int hour, int min, int sec)
        {
            // Each value is stored as passed, with no 2000 subtracted, so year must already be the
            // offset for ToString to print the full year.
            this.Year = (byte)year;
            this.Month = (byte)month;
            this.Day = (byte)day;
            this.DayofWeek = dayofweek;
            this.Hour = (byte)hour;
            this.Min = (byte)min;
            this.Sec = (byte)sec;
        }
    }
}
