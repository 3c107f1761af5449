/*
 * Dispatches on the first argument and the argument count to one of four jobs. The jobs are an
 * SNMP read of chassis details, an SNMP listing of wireless clients, a DHCP server that runs until
 * Enter is pressed, and a scripted telnet chat that answers each MATCH with its SEND. A job that
 * finishes returns 0. Any exception thrown inside the dispatch prints only its message to standard
 * error and returns 1, and arguments that fit no job print the usage text and return 1.
 */
using System;
using System.Net;
using System.Threading;

namespace com.intermec.SmartSystem
{
    /// <summary>
    /// Starts one job of the access point handler, chosen by the first argument.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Printed whenever the words or their count fit no branch below, for example "dhcp"
        /// followed by anything other than "zeroconf", or "telnet" with an odd number of words.
        /// </summary>
        private const string Usage =
            "usage: ApHandler chassis HOST COMMUNITY\n" +
            "       ApHandler clients HOST COMMUNITY\n" +
            "       ApHandler dhcp [zeroconf]\n" +
            "       ApHandler telnet HOST MATCH SEND [MATCH SEND]...";

        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 3 && args[0] == "chassis")
                {
                    string description, hardwareRev, serialNum, modelName;

                    if (EntityPhysicalMIB.GetChassisInformation(args[1], args[2],
                            out description, out hardwareRev, out serialNum, out modelName))
                    {
                        Console.WriteLine("Description: {0}", description);
                        Console.WriteLine("Hardware revision: {0}", hardwareRev);
                        Console.WriteLine("Serial number: {0}", serialNum);
                        Console.WriteLine("Model name: {0}", modelName);
                    }
                    else
                    {
                        Console.WriteLine("No chassis entry found.");
                    }
                    return 0;
                }

                if (args.Length == 3 && args[0] == "clients")
                {
                    foreach (CDot11ClientConfigInfoTable.CDot11ClientConfigEntry entry in
                             CDot11ClientConfigInfoTable.GetClientConfigEntries(args[1], args[2]))
                    {
                        Console.WriteLine("{0} name={1} role={2} type={3} radio={4} version={5} state={6} ip={7}",
                            BitConverter.ToString(entry.MacAddress).Replace('-', ':').ToLowerInvariant(),
                            entry.Name, entry.RoleClassType, entry.DevType, entry.RadioType,
                            entry.SoftwareVersion, entry.AssociationState,
                            entry.IpAddress.Length == 4 ? new IPAddress(entry.IpAddress).ToString() : BitConverter.ToString(entry.IpAddress));
                    }
                    return 0;
                }

                // Accepts exactly "dhcp" or "dhcp zeroconf", and the server gets true only in the
                // second case.
                if (args.Length >= 1 && args.Length <= 2 && args[0] == "dhcp" && (args.Length == 1 || args[1] == "zeroconf"))
                {
                    FakeDHCPServer server = new FakeDHCPServer(args.Length == 2);
                    server.StartServer();
                    Console.WriteLine("DHCP server started; press Enter to stop.");
                    // Blocks until a line arrives on standard input; the tests stop the server by
                    // writing an empty line.
                    Console.ReadLine();
                    server.StopServer();
                    return 0;
                }

                // Needs the host plus at least one MATCH/SEND pair, so "telnet h a b" (4 words)
                // runs and "telnet h a b c" (5 words) prints usage.
                if (args.Length >= 4 && args.Length % 2 == 0 && args[0] == "telnet")
                {
                    TelnetChatter chatter = new TelnetChatter(args[1]);
                    try
                    {
                        for (int i = 2; i < args.Length; i += 2)
                        {
                            // Pairs run in argument order, each SEND getting CRLF appended, so
                            // "admin" goes out as "admin\r\n" after "Username:" is seen.
                            chatter.MatchAndSendString(args[i], args[i + 1] + "\r\n");
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        // the reader thread keeps the process alive until the connection closes
                        chatter.Close();
                        // The rethrown exception reaches the outer catch, which prints its message
                        // and returns 1.
                        throw;
                    }
                    // the chat goes on until the device closes the connection
                    return 0;
                }
            }
            catch (Exception e)
            {
                // Only the message is printed, with no stack trace, for example "Timed out waiting
                // for text match: Username:".
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            Console.Error.WriteLine(Usage);
            return 1;
        }
    }
}
