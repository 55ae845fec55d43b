using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Class to access an NTP server
/// </summary>
namespace WelsaNex
{
    class NTP
    {
        /// <summary>
        /// Get NTP time, and convert to user's local time
        /// </summary>
        /// <param name="server">IP address to NTP server</param>
        /// <param name="asUTC">return DateTime in UTC(Coordinated Universal Time)</param>
        /// <param name="TimeOut">NTP server response timeout</param>
        /// <returns></returns>
        public static DateTime GetNetworkTime(string server, bool asUTC = false,int TimeOut = 5000)
        {

            // NTP message size (RFC 2030)
            byte[] ntpData = new byte[48];

            // Binding local port 123 fails with AddressAlreadyInUse when another socket already
            // holds it.
            try
            {
                //--Establish a socket
                var udpClient = new UdpClient(123);

                // Timeouts are in milliseconds; when no reply arrives in time, Receive throws
                // SocketException with TimedOut.
                udpClient.Client.SendTimeout = TimeOut;
                udpClient.Client.ReceiveTimeout = TimeOut;

                udpClient.Connect(server, 123);

                //Setting the Leap Indicator, Version Number and Mode values
                ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3, Mode = 3 (Client Mode)

                // Set all bits to zero
                for (int i = 1; i < 48; i++)
                    ntpData[i] = 0;

                // Send NTP packet and get the server endpoint
                udpClient.Send(ntpData, 48);

                // Receive overwrites this with the address of the replying host.
                var ipEndPoint = new IPEndPoint(IPAddress.Any, 0);

                // Get NTP Packet
                var ntpReply = udpClient.Receive(ref ipEndPoint);

                udpClient.Close();

                //Change from BigEndian to LittleEndian if the host isn't using it.
                if (BitConverter.IsLittleEndian) Array.Reverse(ntpReply);

                // Reversing the whole reply moves the transmit timestamp from bytes 40-47 to
                // offset 0 in little-endian order, so this holds only for a 48-byte reply. The
                // upper 32 bits count seconds since 1900 and the lower 32 a binary fraction, e.g.
                // 0x80000000 gives 500 ms, truncated to whole milliseconds.
                var intPart = BitConverter.ToUInt64(ntpReply, 0);

                // Upper 4 bytes hold seconds
                var seconds = (uint)((intPart >>32) & 0x00000000FFFFFFFF);
                // Lower 4 bytes hold fractions of a second
                var fraction = (uint)(intPart & 0x00000000FFFFFFFF);

                //Get a Milliseconds value from fraction 
                var milliseconds = (int)(((double)(fraction) / 0xFFFFFFFF) * 1000);

                // DateTime at "Start of time"
                var networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc));

                //Add the number of seconds and fractions
                //of a second since basetime and return value.

                if (asUTC)
                    return networkDateTime.AddSeconds(seconds).AddMilliseconds(milliseconds);
                else
                    return networkDateTime.AddSeconds(seconds).AddMilliseconds(milliseconds).ToLocalTime();
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    Console.WriteLine("Server connection timed out, please check server name and try again.\n");
                    Console.WriteLine("Code: {0}", (int)ex.SocketErrorCode);
                    Console.WriteLine("Server: {0}", server);
                }
                else if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    Console.WriteLine("The NTP UDP port 123 is already in use.\n");
                    Console.WriteLine("Code: {0}", (int)ex.SocketErrorCode);
                    Console.WriteLine("Server: {0}", server);
                }
                Console.WriteLine("Error: {0}\n", ex.Message);
                // On any socket failure the host's current local time is returned, even when asUTC
                // is set, so callers cannot tell it from a real reply; other exception types
                // propagate.
                return DateTime.Now;
            }

        }
    }
}
