/*
 * Runs the built NTPClient.dll under dotnet as a child process and checks its exit code, its
 * printed times and the clock messages it writes to standard error. The child's TZ is set to
 * Asia/Tokyo, so local and UTC output differ. Run collects the results, LastLine parses the last
 * printed line as a DateTime, and AssertNear accepts drift of up to five seconds from this
 * machine's clock. One test calls ArgsParser.parse directly, without starting a process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using WelsaNex;
using Xunit;

// Every run binds UDP port 123: no two may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NTPClient.Tests
{
    public class NTPClientTests
    {
        // The local NTP server that stubs/ntp-server starts.
        const string Server = "10.123.0.2";
        // A time zone that isn't UTC, so that local and UTC times differ.
        const string Zone = "Asia/Tokyo";

        // Runs the built program as a user does, with dotnet.
        static (int Code, string Out, string Err) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NTPClient.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["TZ"] = Zone;

            using var process = Process.Start(start);
            // Standard error is read asynchronously while standard output is read to the end, so a
            // child that fills one pipe's buffer cannot block while the other pipe is being
            // drained.
            var err = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, err.Result);
        }

        static DateTime LastLine(string output)
        {
            var lines = output.Trim().Split('\n');
            // Only the last line is parsed. FormatException is thrown if that line is not a date.
            return DateTime.Parse(lines[lines.Length - 1]);
        }

        static void AssertNear(DateTime expected, DateTime actual)
        {
            // Duration makes the difference absolute, so the time may be off in either direction:
            // 3 s ahead or behind passes, 6 s fails.
            Assert.InRange((actual - expected).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void PrintsLocalAndUtcTime()
        {
            var local = Run("-s", Server, "-p");
            Assert.Equal(0, local.Code);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(Zone);
            // TZ is set only for the child, so the expected local time comes from converting
            // UtcNow to the zone rather than from DateTime.Now.
            AssertNear(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone), LastLine(local.Out));

            var utc = Run("-s", Server, "-u", "-t", "2000", "-p");
            Assert.Equal(0, utc.Code);
            AssertNear(DateTime.UtcNow, LastLine(utc.Out));
        }

        [Fact]
        public void SetsTheClockThroughTheStandIn()
        {
            var run = Run("-s", Server);
            Assert.Equal(0, run.Code);
            // The stderr message also carries milliseconds (.fff), so Contains on the HH:mm:ss
            // prefix still matches. The printed time and the set time must fall in the same
            // second.
            Assert.Contains("Stand-in clock: time of day set to " + LastLine(run.Out).ToString("HH:mm:ss"), run.Err);

            var utc = Run("-s", Server, "-u");
            Assert.Equal(0, utc.Code);
            // With -u the output is UTC, but the clock messages show Tokyo time, so the printed
            // value is converted before comparing.
            var local = TimeZoneInfo.ConvertTimeFromUtc(LastLine(utc.Out), TimeZoneInfo.FindSystemTimeZoneById(Zone));
            Assert.Contains("Stand-in clock: date set to " + local.ToString("yyyy-MM-dd"), utc.Err);
            Assert.Contains("Stand-in clock: time of day set to " + local.ToString("HH:mm:ss"), utc.Err);
        }

        [Fact]
        public void HelpPrintsUsageAndExits255()
        {
            var run = Run("--help");
            Assert.Equal(255, run.Code);
            Assert.Contains("-s  --server   Set NTP server. (Default: 0.pool.ntp.org)", run.Out);
            Assert.Contains("-?  --help     This screen.", run.Out);
        }

        [Fact]
        public void ReportsPortInUseAndTimeout()
        {
            // Keeps port 123 bound for this block so the child's bind fails. Disposal frees the
            // port before the timeout run.
            using (new UdpClient(123))
            {
                var taken = Run("-s", Server, "-p");
                Assert.Contains("The NTP UDP port 123 is already in use.", taken.Out);
                Assert.Contains("Code: 10048", taken.Out);
            }

            // No server answers at this address, so the 500 timeout is reached.
            var silent = Run("-s", "10.123.0.9", "-t", "500", "-p");
            Assert.Contains("Server connection timed out, please check server name and try again.", silent.Out);
            Assert.Contains("Code: 10060", silent.Out);
        }

        [Fact]
        public void ParseTakesFlagsAndTheirValues()
        {
            // "stray" comes before any flag and is dropped. Flags with no following value map to
            // an empty string.
            var parsed = ArgsParser.parse(new[] { "stray", "-s", "host", "-p", "--utc" });
            var expected = new Dictionary<string, string> { { "-s", "host" }, { "-p", "" }, { "--utc", "" } };
            Assert.Equal(expected, parsed);
        }
    }
}
