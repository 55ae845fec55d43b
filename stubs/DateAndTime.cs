// Stand-in for the Windows clock: Microsoft.VisualBasic sets the clock on Windows only,
// so elsewhere NTPClient builds with this class, which reports the date and time of day it is given.
using System;

namespace Microsoft.VisualBasic
{
    static class DateAndTime
    {
        public static DateTime Today
        {
            set
            {
                // Only writes to standard error, unlike the Microsoft.VisualBasic setter, which
                // sets the system date; this stub also has no getter.
                Console.Error.WriteLine("Stand-in clock: date set to {0:yyyy-MM-dd}", value);
            }
        }

        public static DateTime TimeOfDay
        {
            set
            {
                Console.Error.WriteLine("Stand-in clock: time of day set to {0:HH:mm:ss.fff}", value);
            }
        }
    }
}
