using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ApHandler.Tests
{
    /// <summary>
    /// The dhcp command, run as a child process inside test.sh's loopback-only namespace. The
    /// client sends unicast to the server's address from port 68 and gets the broadcast replies
    /// on 0.0.0.0:68. Each test uses fresh client addresses, since assignments outlive a run.
    /// </summary>
    public class DhcpServiceTests
    {
        private const byte Discover = 1, Offer = 2, Request = 3, Ack = 5, Release = 7;
        private static readonly byte[] ServerAddress = { 127, 0, 0, 1 };
        private static readonly Random random = new Random();

        [Fact]
        public void ZeroconfServerOffersAcksAndRestoresTheAssignmentAfterARestart()
        {
            byte[] mac = FreshMac();
            mac[5] = (byte)~mac[4];

            using (Socket client = ClientSocket())
            {
                Process server = StartServer("dhcp", "zeroconf");
                byte[] address = GetZeroconfOffer(client, mac);

                // a client whose MAC holds the same bytes in other positions gets another address
                byte[] swapped = { mac[0], mac[1], mac[2], mac[3], mac[5], mac[4] };
                Assert.NotEqual(address, GetZeroconfOffer(client, swapped));

                Send(client, Packet(mac, Request, ServerAddress));
                AssertReply(Receive(client, 5000), Ack, address);

                StopServer(server);
                server = StartServer("dhcp", "zeroconf");

                Send(client, Packet(mac, Request, ServerAddress));
                AssertReply(Receive(client, 5000), Ack, address);
                StopServer(server);
            }
        }

        [Fact]
        public void RepliesFollowTheServerRules()
        {
            byte[] mac = FreshMac();

            using (Socket client = ClientSocket())
            {
                // without zeroconf, a client with no assignment gets no Offer however often it asks
                Process server = StartServer("dhcp");
                byte[] stranger = FreshMac();
                for (int i = 0; i < 5; i++)
                {
                    Send(client, Packet(stranger, Discover, null));
                }
                Assert.Null(Receive(client, 1500));
                StopServer(server);

                server = StartServer("dhcp", "zeroconf");
                byte[] address = GetZeroconfOffer(client, mac);

                // a packet without the DHCP cookie is ignored
                byte[] noCookie = Packet(mac, Request, ServerAddress);
                noCookie[236] = 0;
                Send(client, noCookie);
                Assert.Null(Receive(client, 1000));

                // a Request naming another server belongs to that server
                Send(client, Packet(mac, Request, new byte[] { 127, 0, 0, 2 }));
                Assert.Null(Receive(client, 1000));

                Send(client, Packet(mac, Request, ServerAddress));
                AssertReply(Receive(client, 5000), Ack, address);

                // an acknowledged client that asks again is offered its address by broadcast
                Send(client, Packet(mac, Discover, null));
                AssertReply(Receive(client, 5000), Offer, address);

                // after a Release the address is no longer the client's
                Send(client, Packet(mac, Release, null));
                Assert.Null(Receive(client, 1000));
                Send(client, Packet(mac, Request, ServerAddress));
                Assert.Null(Receive(client, 1000));
                StopServer(server);
            }
        }

        /// <summary>
        /// The first three Discovers are only counted; the fourth gets a 169.254 address once the
        /// server's ping checks find it free.
        /// </summary>
        private static byte[] GetZeroconfOffer(Socket client, byte[] mac)
        {
            for (int i = 0; i < 3; i++)
            {
                Send(client, Packet(mac, Discover, null));
            }
            Assert.Null(Receive(client, 1000));

            Send(client, Packet(mac, Discover, null));
            // asking again a moment later, once the server is checking the address,
            Thread.Sleep(200);
            Send(client, Packet(mac, Discover, null));
            byte[] offer = Receive(client, 60000);
            Assert.NotNull(offer);
            byte[] address = offer[16..20];
            Assert.Equal(new byte[] { 169, 254 }, address[0..2]);
            AssertReply(offer, Offer, address);
            // brings no second Offer; meanwhile the server saves the assignment it sent
            Assert.Null(Receive(client, 1000));
            return address;
        }

        private static void AssertReply(byte[] reply, byte messageType, byte[] address)
        {
            Assert.NotNull(reply);
            Assert.Equal(2, reply[0]); // BOOTREPLY
            Assert.Equal(address, reply[16..20]);

            Dictionary<byte, byte[]> options = new Dictionary<byte, byte[]>();
            for (int n = 240; n < reply.Length && reply[n] != 255; n += 2 + reply[n + 1])
            {
                options[reply[n]] = reply[(n + 2)..(n + 2 + reply[n + 1])];
            }
            Assert.Equal(new byte[] { messageType }, options[53]);
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, options[51]);
            Assert.Equal(ServerAddress, options[54]);
        }

        /// <summary>
        /// A client's BOOTREQUEST: 236 bytes of header with the MAC in chaddr, the DHCP cookie,
        /// then the message type and, when given, the server identifier.
        /// </summary>
        private static byte[] Packet(byte[] mac, byte messageType, byte[] serverId)
        {
            MemoryStream packet = new MemoryStream();
            packet.Write(new byte[] { 1, 1, 6, 0 });
            packet.Write(BitConverter.GetBytes(random.Next()));
            packet.Write(new byte[20]);
            packet.Write(mac);
            packet.Write(new byte[236 - 28 - mac.Length]);
            packet.Write(new byte[] { 99, 130, 83, 99, 53, 1, messageType });
            if (serverId != null)
            {
                packet.Write(new byte[] { 54, 4 });
                packet.Write(serverId);
            }
            packet.WriteByte(255);
            return packet.ToArray();
        }

        private static byte[] FreshMac()
        {
            byte[] mac = new byte[6];
            random.NextBytes(mac);
            mac[0] = 0x02;
            return mac;
        }

        private static Socket ClientSocket()
        {
            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            client.Bind(new IPEndPoint(IPAddress.Any, 68));
            return client;
        }

        private static void Send(Socket client, byte[] packet)
        {
            client.SendTo(packet, new IPEndPoint(new IPAddress(ServerAddress), 67));
        }

        /// <summary>
        /// The next datagram, or null when none comes within the timeout.
        /// </summary>
        private static byte[] Receive(Socket client, int timeoutMilliseconds)
        {
            if (!client.Poll(timeoutMilliseconds * 1000, SelectMode.SelectRead))
            {
                return null;
            }
            byte[] buffer = new byte[1500];
            int length = client.Receive(buffer);
            return buffer[0..length];
        }

        /// <summary>
        /// Starts the program and waits until its server socket is bound to 127.0.0.1:67.
        /// </summary>
        private static Process StartServer(params string[] args)
        {
            Process server = ProgramProcess.Start(args);
            for (int i = 0; i < 100 && !File.ReadAllText("/proc/net/udp").Contains("0100007F:0043 "); i++)
            {
                Thread.Sleep(100);
            }
            return server;
        }

        private static void StopServer(Process server)
        {
            server.StandardInput.WriteLine();
            Assert.True(server.WaitForExit(10000), "the server did not stop");
            Assert.Equal(0, server.ExitCode);
        }
    }
}
