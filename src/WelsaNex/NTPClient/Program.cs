/*
 * Reads command-line switches through ArgsParser, applies them over defaults for server, timeout,
 * UTC output and clock setting, then asks NTP.GetNetworkTime for the time. Unless printing only,
 * it writes that time to the system clock through Visual Basic's DateAndTime, and then prints it.
 * The help switch exits before any network call.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Microsoft.VisualBasic;
using WelsaNex;

namespace NTPClient
{
    class Program
    {
        static void Main(string[] args)
        {
            string server = "0.pool.ntp.org";
            bool asUTC = false;
            int timeOut = 5000;
            bool setTime = true;

            //Parse args provided to program
            Dictionary<string, string> arguments = ArgsParser.parse(args);
            
            //Loop through dictionary arguments and set vars
            foreach (var argument in arguments)
            {
                // Keys are lowercased, so "-S" and "--SERVER" match too; only dash-prefixed tokens
                // reach this loop.
                switch (argument.Key.ToLower())
	            {
		             case "-s":
                     case "--server":
                        server = argument.Value;
                    break;
                    case "-t":
                     case "--timeout":
                        // The value is a millisecond timeout for both sending and receiving, and
                        // non-numeric text makes Convert.ToInt32 throw.
                        timeOut = Convert.ToInt32(argument.Value);
                    break;
                    case "-u":
                     case "--utc":
                        asUTC = true;
                    break;
                    case "-p":
                     case "--print":
                        setTime = false;
                    break;
                    case "-?":
                     case "--help":
                        // usage calls Environment.Exit, so no query or clock change follows.
                        usage();
                        break;
		            // An unrecognized switch restores every default and turns off setting the
		            // clock.
		            default:
                        server = "0.pool.ntp.org";
                        asUTC = false;
                        timeOut = 5000;
                        setTime = false;
                    break;
	            }
            }
            
            //Get and display NTP time
            var nistTime = NTP.GetNetworkTime(server, asUTC, timeOut);

            //Sets system time
            if (setTime)
            {
                // Today sets only the date part and TimeOfDay only the time part, so both are
                // needed to move the clock fully.
                DateAndTime.Today = nistTime.ToLocalTime();
                DateAndTime.TimeOfDay = nistTime.ToLocalTime();
            }

            Console.WriteLine("{0}", nistTime);
        }
        public static void usage()
        {
            string exeName = AppDomain.CurrentDomain.FriendlyName;
            Console.WriteLine("NTPClient v1.2 - Sam Rivera 2013 - timetools.example\n");
            Console.WriteLine("-s  --server   Set NTP server. (Default: 0.pool.ntp.org)");
            Console.WriteLine("-t  --timeout  Set timeout for the NTP server to response. (Default: 5000)");
            Console.WriteLine("-u  --utc      Return UTC time not a time based on the systems local time zone.");
            Console.WriteLine("-p  --print    Display retunred time only, don't set the system time.");
            Console.WriteLine("-?  --help     This screen.");
            Console.WriteLine("\n");
            Console.WriteLine("{0} -s 0.pool.ntp.org", exeName);
            Environment.Exit(-1);
        }
    }
}
