using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Permissions;

namespace com.intermec.SmartSystem
{
    /// <summary>
    /// The FakeDHCPServer class provides a very simple DHCP server that 
    /// works when the AP controller is on a different subnet than the
    /// controlled APs.  It doesn't have to be as full-featured a server
    /// as, say, a Windows DHCP server.  All that is required is that it
    /// provides an initial configuration that allows the AP to get an address
    /// so it will have basic IP connectivity.  In addition, most configurations
    /// include zeroconf configuration, where the client DHCP can configure itself
    /// if it gets no response to its DHCP requests (the DHCP client still sends out
    /// requests from time to time for this condition, because it doesn't have any
    /// way to tell whether a DHCP server has been added to the network since it 
    /// entered zeroconf mode).
    /// 
    /// This implementation supports this functionality, but only directly responds 
    /// to Discover requests.  (All legitimate clients will send Offer and Request
    /// messages after a Discover is responded to, but they are not required to do
    /// though - a buggy client might not.)  All addresses are leased to clients on
    /// a permanent basis (address lease time is maximum allowed).
    /// 
    /// Packets in this class are described in RFC 2131 and RFC 2132.
    /// </summary>
    [IsolatedStorageFilePermission(SecurityAction.Demand, Unrestricted = true)]
    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    public class FakeDHCPServer
	{
		/// <summary>
		/// Standard BOOTP/DHCP ports. Replies meant for a client that has no address yet go to the
		/// broadcast address on port 68.
		/// </summary>
		private const int DHCP_SERVER_PORT = 67;
		private const int DHCP_CLIENT_PORT = 68;

        // predefined message types (op code)
		internal const byte BOOT_REQUEST = 1;
		internal const byte BOOT_REPLY = 2;

        /// <summary>
        /// Error codes for network socket functions
        /// </summary>
		internal enum WinsockErrors
		{
			WSAEINTR			= 10004,
			WSAEACCESS			= 10013,
			WSAEFAULT			= 10014,
			WSAEINVAL			= 10022,
			WSAEMFILE			= 10024,
			WSAWOULDBLOCK		= 10035,
			WSAEINPROGRESS		= 10036,
			WSAEALREADY			= 10037,
			WSAENOTSOCK			= 10038,
			WSAEDESTADDRREQ		= 10039,
			WSAEMSGSIZE			= 10040,
			WSAEPROTOTYPE		= 10041,
			WSAENOPROTOOPT		= 10042,
			WSAEPROTONOSUPPORT	= 10043,
			WSAESOCKTNOSUPPORT	= 10044,
			WSAEOPNOTSUPP		= 10045,
			WSAEPFNOSUPPORT		= 10046,
			WSAEAFNOSUPPORT		= 10047,
			WSAEADDRINUSE		= 10048,
			WSAEADDRNOTAVAIL	= 10049,
			WSAENETDOWN			= 10050,
			WSAENETUNREACH		= 10051,
			WSAENETRESET		= 10052,
			WSAECONNABORTED		= 10053,
			WSAECONNRESET		= 10054,
			WSAENOBUFS			= 10055,
			WSAEISCONN			= 10056,
			WSAENOTCONN			= 10057,
			WSAESHUTDOWN		= 10058,
			WSAETIMEDOUT		= 10060,
			WSAECONNREFUSED		= 10061,
			WSAEHOSTDOWN		= 10064,
			WSAEHOSTUNREACH		= 10065,
			WSAEPROCLIM			= 10067,
			WSASYSNOTREADY		= 10091,
			WSAVERNOTSUPPORTED	= 10092,
			WSANOTINITIALISED	= 10093,
			WSAEDISCON			= 10101,
			WSATYPE_NOT_FOUND	= 10109,
			WSAHOST_NOT_FOUND	= 11001,
			WSATRY_AGAIN		= 11002,
			WSANO_RECOVERY		= 11003,
			WSANO_DATA			= 11004
		}

        /// <summary>
        /// DHCP message types passed in as the 53 option in the packet options.
        /// </summary>
		internal enum DhcpMessageTypes 
		{
			Discover=1,
			Offer,
			Request,
			Decline,
			Ack,
			Nak,
			Release
		}

        /// <summary>
        /// DHCP options passed into the options array of the packet.
        /// </summary>
		internal enum DhcpOptions : byte
		{
			/// <summary>Pad</summary>
			Pad=0,
			/// <summary>Subnet Mask</summary>
			SubnetMask=1,
			/// <summary>Time Offset</summary>
			TimeOffset=2,
			/// <summary>Router</summary>
			Router=3,
			/// <summary>Time Server</summary>
			TimeServer=4,
			/// <summary>Name Server</summary>
			NameServer=5,
			/// <summary>DNS</summary>
			DNS=6,
			/// <summary>Log Server</summary>
			LogServer=7,
			/// <summary>Cookie Server</summary>
			CookieServer=8,
			/// <summary>LPR Server</summary>
			LprServer=9,
			/// <summary>Impress Server</summary>
			ImpressServer=10,
			/// <summary>Resource Location Server</summary>
			RLS=11,
			/// <summary>Host Name</summary>
			HostName=12,
			/// <summary>Boot File Size</summary>
			BootFileSize=13,
			/// <summary>Merit Dump File</summary>
			MeritDumpFile=14,
			/// <summary>Domain Name</summary>
			DomainName=15,
			/// <summary>Swap Server</summary>
			SwapServer=16,
			/// <summary>Root Path</summary>
			RootPath=17,
			/// <summary>Extentions Path</summary>
			ExtensionsPath=18,
			/// <summary>IP Forwarding</summary>
			IPForwarding=19,
			/// <summary>NonLocal Source Routing</summary>
			NonLocalSourceRouting=20,
			/// <summary>Policy Filter</summary>
			PolicyFilter=21,
			/// <summary>Maximum Datagram Reassembly Size</summary>
			MaxReassembly=22,
			/// <summary>Default IP Time To Live</summary>
			IPDefaultTTL=23,
			/// <summary>Path MTU Aging Timeout</summary>
			PathMTUAgingTimeout=24,
			/// <summary>Path MTU Plateau Table</summary>
			PathMTUPlateauTable=25,
			/// <summary>Interface MTU</summary>
			InterfaceMTU=26,
			/// <summary>All Subnets Are Local</summary>
			AllSubnetsAreLocal=27,
			/// <summary>Broadcast Address</summary>
			BroadcastAddress=28,
			/// <summary>Perform Mask Discovery</summary>
			PerformMaskDiscovery=29,
			/// <summary>Mask Supplier</summary>
			MaskSupplier=30,
			/// <summary>Perform Router Discovery</summary>
			PerformRouterDiscovery=31,
			/// <summary>Router Solicitation Address</summary>
			RouterSolicitationAddress=32,
			/// <summary>Static Route</summary>
			StaticRoute=33,
			/// <summary>Trailer Encapsulation</summary>
			TrailerEncapsulation=34,
			/// <summary>ARP Cache Timeout</summary>
			ARPCacheTimeout=35,
			/// <summary>Ethernet Encapsulation</summary>
			EthernetEncapsulation=36,
			/// <summary>TCP Default TTL</summary>
			TCPDefaultTTL=37,
			/// <summary>TCP Keepalive Interval</summary>
			TCPKeepaliveInterval=38,
			/// <summary>TCP Keepalive Garbage</summary>
			TCPKeepaliveGarbage=39,
			/// <summary>NIS Domain Name</summary>
			NISDomainName=40,
			/// <summary>NIS Servers</summary>
			NISServers=41,
			/// <summary>NTP Servers</summary>
			NTPServers=42,
			/// <summary>Vendor Specific Extensions</summary>
			VendorSpecificExtensions=43,
			/// <summary>NetBIOS Name Servers</summary>
			NetBIOSNameServers=44,
			/// <summary>NetBIOS Datagram Distribution Servers</summary>
			NBDDServers=45,
			/// <summary>NetBIOS Node Type</summary>
			NBOTNodeType=46,
			/// <summary>NetBIOS Scope</summary>
			NBOTScope=47,
			/// <summary>X Window Font Servers</summary>
			XFontServers=48,
			/// <summary>X Window Display Manager Servers</summary>
			XDMServers=49,
			/// <summary>Requested IP Address</summary>
			RequestedIPAddress=50,
			/// <summary>IP Address Lease Time</summary>
			IPAddressLeaseTime=51,
			/// <summary>Option Overload</summary>
			OptionOverload=52,
			/// <summary>DHCP Message Type</summary>
			DHCPMessageType=53,
			/// <summary>Server Identifier</summary>
			ServerIdentifier=54,
			/// <summary>Parameter Request List</summary>
			ParameterRequestList=55,
			/// <summary>Message</summary>
			Message=56,
			/// <summary>Maximum DHCP Message Size</summary>
			MaximumDHCPMessageSize=57,
			/// <summary>Renewal Time Value</summary>
			RenewalTimeValue=58,
			/// <summary>Rebinding Time Value</summary>
			RebindingTimeValue=59,
			/// <summary>Vendor Class Identifier</summary>
			VendorClassIdentifier=60,
			/// <summary>Client Identifier</summary>
			ClientIdentifier=61,
			/// <summary>NetWare/IP Domain Name</summary>
			NetwareIPDomainName=62,
			/// <summary>NetWare/IP Information</summary>
			NetwareIPInformation=63,
			/// <summary>NIS+ Domain Name</summary>
			NISPlusDomainName=64,
			/// <summary>NIS+ Servers</summary>
			NISPlusServers=65,
			/// <summary>TFTP Server Name</summary>
			TFTPServerName=66,
			/// <summary>Bootfile Name</summary>
			BootfileName=67,
			/// <summary>Mobile IP Home Agent</summary>
			MobileIPHomeAgent=68,
			/// <summary>SMTP Servers</summary>
			SMTPServers=69,
			/// <summary>POP3 Servers</summary>
			POP3Servers=70,
			/// <summary>NNTP Servers</summary>
			NNTPServers=71,
			/// <summary>WWW Servers</summary>
			WWWServers=72,
			/// <summary>Finger Servers</summary>
			FingerServers=73,
			/// <summary>IRC Servers</summary>
			IRCServers=74,
			/// <summary>StreetTalk Servers</summary>
			StreetTalkServers=75,
			/// <summary>StreetTalk Directory Assistance Servers</summary>
			StreetTalkDirectoryAssistanceServers=76,
			/// <summary>User Class</summary>
			UserClass=77,
			/// <summary>Rapid Commit</summary>
			RapidCommit=80,
			/// <summary>Relay Agent Information</summary>
			RelayAgentInformation=82,
			/// <summary>iSNS Servers</summary>
			iSNSServers=83,
			/// <summary>NDS Servers</summary>
			NDSServers=85,
			/// <summary>NDS Tree Name</summary>
			NDSTreeName=86,
			/// <summary>NDS Context</summary>
			NDSContext=87,
			/// <summary>BCMCS V4 Controller Domains</summary>
			BCMCSV4ControllerDomains=88,
			/// <summary>Server Selection</summary>
			ServerSelection=92,
			/// <summary>UNDI Version</summary>
			UNDIVersion=94,
			/// <summary>GUID Client Identifier</summary>
			GUIDClientIdentifier=97,
			/// <summary>User Authentication Protocol</summary>
			UserAuthenticationProtocol=98,
			/// <summary>Auto Configure</summary>
			AutoConfigure=116,
			/// <summary>Name Service Search</summary>
			NameServiceSearch=117,
			/// <summary>Subnet Selection</summary>
			SubnetSelection=118,
			/// <summary>End</summary>
			End=255
		}

        /// <summary>
        /// Bundles a bound socket with its receive buffer and bind endpoint. The same object is
        /// passed as the async state so each callback re-arms the right socket.
        /// </summary>
        internal class DhcpSocket : IDisposable
        {
            private Socket sock;
            private byte[] buff;
            private EndPoint ep;

            internal DhcpSocket(Socket s, byte[] b)
            {
                sock = s;
                buff = b;
                ep = null;
            }

            /// <summary>
            /// Closes the socket if Dispose was never called. Dispose suppresses this so the socket
            /// is not closed twice.
            /// </summary>
            ~DhcpSocket()
            {
                sock.Close();
            }

            internal Socket socket
            {
                get { return sock; }
            }

            internal byte[] buffer
            {
                get { return buff; }
            }

            internal EndPoint endpoint
            {
                get { return ep; }
                set { ep = value; }
            }

            public void Dispose()
            {
                sock.Close();
                GC.SuppressFinalize(this);
            }
        }
        
        /// <summary>
        /// Entry kept per client in addressAssignmentTable. A null addr can come back from a stored
        /// record whose address block was empty.
        /// </summary>
        internal class DhcpAssignment
        {
            internal IPAddress addr;
            // inProgress is true when the DHCP server has sent an Offer, but not
            // received a request; it is false once the client's request has been
            // acknowledged
            internal bool inProgress;

            public DhcpAssignment()
            {}
        }

        /// <summary>
        /// Compares byte arrays by content so that hardware addresses and client
        /// identifiers can be used as dictionary keys.
        /// </summary>
        internal class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y)
            {
                if (x == y)
                {
                    return true;
                }

                if (x == null || y == null || x.Length != y.Length)
                {
                    return false;
                }

                for (int i = 0; i < x.Length; i++)
                {
                    if (x[i] != y[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Hashes by content so two separately allocated arrays holding the same MAC land in
            /// the same bucket. For {1, 2}: 17*31+1 = 528, then 528*31+2 = 16370. Arrays used as
            /// keys must not be modified after insertion, or the entry can no longer be found.
            /// </summary>
            public int GetHashCode(byte[] obj)
            {
                unchecked
                {
                    int hash = 17;
                    foreach (byte b in obj)
                    {
                        hash = hash * 31 + b;
                    }
                    return hash;
                }
            }
        }

        /// <summary>
        /// The layout of a DHCP packet as defined in RFC 2131
        /// </summary>
		internal struct DhcpPacket
		{
			internal byte op;
			internal byte htype;
			internal byte hlen;
			internal byte hops;
			internal uint xid;
			internal ushort secs;
			internal ushort flags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            internal byte[] ciaddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            internal byte[] yiaddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            internal byte[] siaddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            internal byte[] giaddr;
            /// <summary>
            /// chaddr is always 16 bytes on the wire; only the first hlen bytes are the hardware
            /// address.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            internal byte[] chaddr;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 63)]
			internal string sname;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 127)]
			internal string file;
		}


        // Since this server isn't meant to manage the AP DHCP addresses, we only keep
        // track of the addresses we have given out and to whom so if we get a renew
        // request from a client we can respond even though the address is not in our pool.
        // 
        // The keys for this are the MAC addresses.
        Dictionary<byte[], int> addressRequestTable = new Dictionary<byte[], int>(new ByteArrayComparer());
        /// <summary>
        /// Maps a client identifier (or hardware address when no identifier is sent) to the address
        /// given to it. This table is written to isolated storage on every change, but
        /// addressRequestTable is kept in memory only.
        /// </summary>
        Dictionary<byte[], DhcpAssignment> addressAssignmentTable = new Dictionary<byte[], DhcpAssignment>(new ByteArrayComparer());
        /// <summary>
        /// Machine scope lets assignments survive restarts of the service and be shared by all
        /// users running this assembly.
        /// </summary>
        IsolatedStorageFile machineScope = IsolatedStorageFile.GetMachineStoreForAssembly();

        // Whether the DHCP server is handling 169.x addresses or not
        private bool doingZeroConf;

		/// <summary>
		/// The DHCP magic cookie that RFC 2131 places directly after the fixed header. Incoming
		/// packets are accepted only if these four bytes follow the marshalled header, and every
		/// reply's options start with them.
		/// </summary>
		private byte[] DhcpOptionsCookie=new byte[] {99,130,83,99};
		private Thread serverThread;
		ManualResetEvent shutdownEvent=new ManualResetEvent(false);
        internal byte[] classID;
     
        /// <summary>
        /// Initializes a DHCP server instance.
        /// </summary>
        /// <param name="doZeroConf">Whether to support ZeroConf IPv4 or not</param>
        public FakeDHCPServer(bool doZeroConf)
        {
            // Without zeroconf, Discovers are only counted and clients already in the table are
            // still answered, but no new address is generated.
            doingZeroConf = doZeroConf;
            
            // The directory must exist before the assignment file can be opened or created inside
            // it.
            if (machineScope.GetDirectoryNames("CiscoIOSAPHandler").Length == 0)
            {
                machineScope.CreateDirectory("CiscoIOSAPHandler");
            }

            // if the DHCP assignment file exists, read it in
            if (machineScope.GetFileNames("CiscoIOSAPHandler\\DHCPAssignments").Length != 0)
            {
                // Opened read-only here. SerializeAssignmentTable later reopens the file for
                // writing on each change.
                using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream(
                                                            "CiscoIOSAPHandler\\DHCPAssignments",
                                                            FileMode.Open, FileAccess.Read, machineScope))
                {
                    ReadAssignmentTable(fs);
                }
            }
        }

        /// <summary>
        /// Start the DHCP server.  Will look at all network interfaces and will
        /// listen on all that have an IPv4 address (IPv6 not handled).
        /// </summary>
        public void StartServer()
        {
            // The thread object is created at the first start and again after each stop. Start is
            // only called while the thread is not running, so a second StartServer while serving
            // does nothing.
            if (serverThread == null)
            {
                serverThread = new Thread(ServerThreadProc);
            }

            if (!serverThread.IsAlive)
            {
                serverThread.Start();
            }
		}

        /// <summary>
		/// Stop the DHCP server.
		/// </summary>
        public void StopServer()
        {
            if (serverThread != null)
            {
                // The server thread is blocked on this event. Join waits until it returns, after
                // which no further sockets are created.
                shutdownEvent.Set();
                serverThread.Join();
                // A finished thread can't be started again, so the next StartServer makes a new one.
                serverThread = null;
                shutdownEvent.Reset();
            }
		}

        /// <summary>
        /// Procedure for running the server.  It sets up a UDP socket for each
        /// network interface that has an IP address, and then waits for a shutdown signal.
        /// While waiting for the shutdown signal it handles messages on the socket's
        /// receive callback.
        /// </summary>
		private void ServerThreadProc()
		{
            List<DhcpSocket> sockets = new List<DhcpSocket>();

            // get this machine's network interfaces
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            // we need to create a socket for each network interface because we could get
            // requests coming in on each one.
            foreach (NetworkInterface ni in networkInterfaces)
            {
                // One socket is bound per unicast address rather than one wildcard socket, so
                // s.LocalEndPoint tells which local address a request arrived on. That address is
                // then used as the server identifier.
                if (ni.Supports(NetworkInterfaceComponent.IPv4))
                {
                    IPInterfaceProperties ip_properties = ni.GetIPProperties();

                    // it is possible to have multiple IP addresses configured on one network interface
                    foreach (UnicastIPAddressInformation addr in ip_properties.UnicastAddresses)
                    {
                        // IPv6 addresses can't be bound by an IPv4 socket
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }

                        // create the socket
                        Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        // the bind address is the address for the network interface
                        IPEndPoint ep = new IPEndPoint(addr.Address, DHCP_SERVER_PORT);
				
                        try 
                        {
                            // this allows us to bind to the socket when something else already
                            // has port 67 bound, e.g. doing DHCP server on the AP service OS; if
                            // some platform doesn't understand the reuse address option this
                            // code could fail.
                            // We set exclusive address use to false so that we bind to the
                            // same address the Cisco service ties to, i.e. XXX.XXX.XXX.129 is 
                            // bound exclusively to port 67 on an AP1262
                            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                            s.EnableBroadcast = true;
                            // Must be false together with ReuseAddress, otherwise Bind fails with
                            // address-in-use when another DHCP service already holds port 67 on
                            // this address.
                            s.ExclusiveAddressUse = false;
                            s.Bind(ep);
					
                            // 4096 bytes is larger than the minimum DHCP message a client may
                            // send. A longer datagram is cut off at this size.
                            DhcpSocket dh = new DhcpSocket(s, new byte[4096]);
                            dh.endpoint = ep;
                            sockets.Add(dh);
                        } 
                        catch (SocketException se) 
                        { 
                            s.Close();
                            // this occurs (and is ok) if the socket is already bound to
                            // the same address. SocketErrorCode holds the Winsock code on every
                            // platform.
                            if ((int) se.SocketErrorCode == (int) WinsockErrors.WSAEADDRINUSE)
                            {
                                // An address whose port is already taken is skipped rather than
                                // aborting the whole setup; the other interfaces still get
                                // sockets.
                                continue;
                            } 
                            else
                            {
                                // Any other bind failure ends the server thread with the
                                // exception, after earlier sockets may already have been bound.
                                throw; 
                            }
                        }
                    }
                }
            }

            // Receives are armed only after all sockets are bound, so a failure while binding
            // leaves no callbacks outstanding.
            foreach (DhcpSocket ds in sockets)
            {
                // begin async read on each socket; since we have multiple we 
                // have a separate callback function for each
                EndPoint ep = ds.endpoint;
                ds.socket.BeginReceiveFrom(ds.buffer,0,ds.buffer.Length,SocketFlags.None,
                                           ref ep,new AsyncCallback(ReceiveCallback),ds);
            }

            // the shutdown event will be signalled when StopServer is called.
            // It doesn't stop immediately because we want to try
            // to respond to existing requests.
            shutdownEvent.WaitOne();

            // Closing the sockets ends their receives and frees the port. The lock waits until a
            // packet that is being answered is done.
            lock (addressAssignmentTable)
            {
                foreach (DhcpSocket ds in sockets)
                {
                    ds.Dispose();
                }
            }
        }

		// need to watch out for when we get destroyed while we are waiting on a callback
		// need to set the stopped event
		private void ReceiveCallback(IAsyncResult ar)
		{
			// EndReceiveFrom needs an endpoint of the right address family to fill in; the sender
			// address written there is not used afterwards.
			EndPoint epBlank = new IPEndPoint(0,0);
			
			// get more data
            DhcpSocket ds = (DhcpSocket)ar.AsyncState;
            int bytesReceived=0;
            try
            {
                bytesReceived=ds.socket.EndReceiveFrom(ar,ref epBlank);
            }
            catch (SocketException se)
            {
                // A reset error leaves the socket usable: it is re-armed below and the empty
                // packet is dropped. Any other error, such as the socket being closed by
                // StopServer, ends its receives.
                if (se.SocketErrorCode != SocketError.ConnectionReset)
                {
                    return;
                }
            }
			
			// copy out what we received
			byte[] pDataNew=new byte[bytesReceived];
			// The packet is copied out because the shared buffer is handed straight back to the
			// next receive below and would be overwritten.
			Array.Copy(ds.buffer, pDataNew, bytesReceived);
	
			// set up for more data 
			epBlank=ds.endpoint;
            try
            {
                // The socket is re-armed before processing because ProcessDhcpPacket can block
                // for several seconds while pinging a zeroconf address. This keeps the socket
                // receiving in the meantime.
                ds.socket.BeginReceiveFrom(ds.buffer,0,ds.buffer.Length,SocketFlags.None,
                                           ref epBlank, new AsyncCallback(ReceiveCallback), ds);

                // process packet - sends response. Packets are processed one at a time, because
                // the tables and classID are shared by every socket's callbacks.
                lock (addressAssignmentTable)
                {
                    ProcessDhcpPacket(ds.socket, ds.endpoint, pDataNew);
                }
            }
            catch (ObjectDisposedException)
            {
                // StopServer closed the socket while this packet was being received
            }
		}


		private void ProcessDhcpPacket(Socket s, EndPoint ep, byte[] buffer)
		{
			// check length, must be at least the dhcp packet length plus the cookie
			int ncheck=Marshal.SizeOf(typeof(DhcpPacket));
			// Anything shorter than the fixed header plus the four-byte cookie cannot be a DHCP
			// message and is dropped silently.
			if (buffer.Length<ncheck+DhcpOptionsCookie.Length)
			{
				return;// don't handle - not a dhcp length
			}
			
			// verify the DHCP cookie.
			for (int i=0; i < DhcpOptionsCookie.Length; i++)
			{
				if(buffer[i+ncheck]!=DhcpOptionsCookie[i])
				{
					return;// don't handle packet, not dhcp			
				}
			}

			// marshall it back to a packet
			GCHandle pinnedPacket = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			// The buffer is pinned only long enough to copy the header into a managed struct. The
			// options are read separately from the raw buffer.
			DhcpPacket packet = (DhcpPacket)Marshal.PtrToStructure(
					                                       pinnedPacket.AddrOfPinnedObject(), typeof(DhcpPacket));
			pinnedPacket.Free();

            // hold on to our addr
            byte[] my_addr = ((IPEndPoint)s.LocalEndPoint).Address.GetAddressBytes();

			// decode options to figure out command
            DhcpMessageTypes messageType;
            byte[] serverID;
            byte[] clientID;
			// classID is stored in a field, so it always holds the vendor class of the most
			// recently processed packet, from whichever socket's callback ran last.
			DecodeDhcp(buffer, out messageType, out serverID, out clientID, out classID);

            // hlen comes from the client. Values above 16 would index past chaddr, so such packets
            // are dropped.
            if (packet.hlen > packet.chaddr.Length)
            {
                return;// don't handle - hardware address length doesn't fit the packet
            }

            byte[] clientHWAddr = new byte[packet.hlen];

            for (int i = 0; i < packet.hlen; i++)
            {
                clientHWAddr[i] = packet.chaddr[i];
            }

            // Without a Client Identifier option (61), the hardware address becomes the table key.
            // The same device then maps to the same entry whether or not it sends option 61.
            if (clientID == null)
            {
                clientID = new byte[clientHWAddr.Length];
                clientHWAddr.CopyTo(clientID, 0);
            }

            switch (messageType)
            {
                // Unknown or missing message types decode as Nak, which has no case here, so such
                // packets get no reply.
                case DhcpMessageTypes.Discover:
                    // a client is checking to see if there is a dhcp server
                    //     response is handled decoded class id info
                    if (addressAssignmentTable.ContainsKey(clientID))
                    {
                        // if someone else is already being offered an address on behalf
                        // of this client, don't offer another one

                        if (!addressAssignmentTable[clientID].inProgress)
                        {
                            // send back the address already assigned to this client
                            SendOffer(s, new IPEndPoint(IPAddress.Broadcast, DHCP_CLIENT_PORT),
                                      packet, addressAssignmentTable[clientID].addr);
                        }
                    }
                    else
                    {
                        // Discovers from a client with no assignment are only counted. A reply is
                        // generated from the fourth one on: the first sets the count to 1 and the
                        // fourth raises it to 4, which passes the > 3 test.
                        if (addressRequestTable.ContainsKey(clientID))
                        {
                            addressRequestTable[clientID]++;

                            // if we are doing zeroconf (169.x DHCP addresses), we will
                            // generate a zeroconf address for the client if it continues
                            // to ask for a DHCP address
                            if (addressRequestTable[clientID] > 3
                                            && doingZeroConf)
                            {
                                // generate an address
                                IPAddress addr = GenerateZeroConfAddress(clientHWAddr);

                                DhcpAssignment da = new DhcpAssignment();
                                da.addr = addr;
                                // Marked in progress so later Discovers from this client are
                                // ignored until its Request is acknowledged.
                                da.inProgress = true;

                                addressAssignmentTable[clientID] = da;

                                // Sent to broadcast because the client has no address yet and
                                // cannot receive unicast.
                                SendOffer(s, new IPEndPoint(IPAddress.Broadcast, DHCP_CLIENT_PORT),
                                          packet, addr);

                                // preserve these after the service shuts down
                                SerializeAssignmentTable();
                            }
                        }
                        else
                        {
                            addressRequestTable.Add(clientID, 1);
                        }
                    }
                    break;

                case DhcpMessageTypes.Request:
                    // part of the dhcp exchange, request for comments, (more and more options)
                    // must be honored

                    // if this request was not for us, don't send a response
                    if (serverID != null)
                    {
                        // A Request naming another server identifier (a different length or any
                        // differing byte) belongs to another DHCP server and is ignored. A Request
                        // with no server identifier, such as a renewal, is answered.
                        if (serverID.Length != my_addr.Length)
                        {
                            return;
                        }

                        for (int i = 0; i < serverID.Length; i++)
                        {
                            if (serverID[i] != my_addr[i])
                            {
                                return;
                            }
                        }
                    }

                    // Only clients already in the table are acknowledged; a Request for an unknown
                    // client gets no reply at all.
                    if (addressAssignmentTable.ContainsKey(clientID))
                    {
                        // in this case seems, client is renewing or requesting the same address
                        SendAck(s, new IPEndPoint(IPAddress.Broadcast, DHCP_CLIENT_PORT),
						        packet, addressAssignmentTable[clientID].addr);
                        // Clearing inProgress lets later Discovers from this client be answered
                        // with the same address.
                        addressAssignmentTable[clientID].inProgress = false;
                        // preserve these after the service stops
                        SerializeAssignmentTable();
                    }
                    break;

                // Removing the entry frees the client to go through the Discover count again.
                case DhcpMessageTypes.Decline:
                    // if a client sends this, it means it can't use the address it was offered,
                    // so we should not assign it to anyone else
                    addressAssignmentTable.Remove(clientID);
                    // preserve these after the service stops
                    SerializeAssignmentTable();
                    break;
                    
                case DhcpMessageTypes.Release:
                    // dhcp client does this on shutdown if it has obtained a non zero configuration
                    addressAssignmentTable.Remove(clientID);
                    // The indexer adds the key if it is missing, so this works even for a client
                    // never seen in a Discover. The reset means four more Discovers are needed
                    // before a new address is generated.
                    addressRequestTable[clientID] = 0; // allow the 169.x address to be used again
                    // preserve these after the service stops
                    SerializeAssignmentTable();
                    break;
            }
		}


		// method used to retrieve options from the dhcp packet (after the main packet struct)
        // must have the DHCP options cookie
		private void DecodeDhcp(byte[] buffer,
                                out DhcpMessageTypes messageType, out byte[] serverID, out byte[] clientID, out byte[] classID)
		{
			// Options start right after the fixed header and the four cookie bytes.
			int nOffset = Marshal.SizeOf(typeof(DhcpPacket)) + DhcpOptionsCookie.Length;
			byte[] optionsData=null;
			byte optionType=0;
			int optionLength=0;

            serverID = null;
            clientID = null;
            classID = null;
            // Default when no message-type option is present. No case in ProcessDhcpPacket handles
            // it, so such a packet is ignored.
            messageType = DhcpMessageTypes.Nak;

			for (int n = nOffset; n < buffer.Length; n++)
			{
				optionType = buffer[n];
	
                DhcpOptions opt = (DhcpOptions)optionType;

                // Pad and End are single bytes with no length field, so they must be handled
                // before the length byte is read.
                if (opt == DhcpOptions.Pad)
                {
                    // do nothing
                    continue;
                }
                else if (opt == DhcpOptions.End)
                {
                    // EndOption
                    n = buffer.Length;
                    // Setting n to the buffer length ends the loop even though bytes may follow
                    // End.
                    continue;
                }

				if (n + 1 >= buffer.Length)
				{
					// option is truncated, stop decoding
					break;
				}

				optionLength=buffer[n+1];
				// An option whose stated length runs past the buffer stops decoding. Options
				// already found are kept, later ones are lost.
				if (n + 2 + optionLength > buffer.Length)
				{
					// option data runs past the end of the packet, stop decoding
					break;
				}

				optionsData=new byte[optionLength];
				Array.Copy(buffer, n + 2, optionsData, 0, optionLength);

				// jump past length of args
				n += (optionLength + 1);
				
				// Only server identifier, vendor class, client identifier and message type are
				// kept; the other recognized options are skipped.
				switch (opt)
				{
					case DhcpOptions.SubnetMask:
						break;
					
					case DhcpOptions.TimeOffset:
						break;
					
					case DhcpOptions.Router:
						break;
					
					case DhcpOptions.TimeServer:
						break;
					
					case DhcpOptions.NameServer:
						break;
					
					case DhcpOptions.DNS:
						break;
					
					case DhcpOptions.BroadcastAddress:
						break;
					
					case DhcpOptions.RequestedIPAddress:
						break;

					case DhcpOptions.IPAddressLeaseTime:
						break;
	
					case DhcpOptions.OptionOverload:
						break;
					
					case DhcpOptions.ParameterRequestList: 
						break;
					
					case DhcpOptions.Message:
						break;
					
					case DhcpOptions.MaximumDHCPMessageSize:
						break;
					
					case DhcpOptions.RenewalTimeValue:
						break;
					
					case DhcpOptions.RebindingTimeValue:
						break;

                    case DhcpOptions.ServerIdentifier:
                        serverID = new byte[optionsData.Length];
                        optionsData.CopyTo(serverID, 0);
                        break;

                    case DhcpOptions.VendorClassIdentifier:
                        classID = new byte[optionsData.Length];
                        optionsData.CopyTo(classID, 0);
                        break;

                    case DhcpOptions.ClientIdentifier:
                        clientID = new byte[optionsData.Length];
                        optionsData.CopyTo(clientID, 0);
                        break;

					case DhcpOptions.DHCPMessageType:
						if (optionsData.Length > 0)
						{
							// Only the first data byte is used; a zero-length option 53 leaves the
							// default Nak.
							messageType = (DhcpMessageTypes)optionsData[0];
						}
						break;
					
					default:
						break;
				}
			}
		}

		// outbound packet
		private void SendOffer(Socket s, EndPoint ep, DhcpPacket dp, IPAddress addr)
		{
			DhcpPacket packet=new DhcpPacket();
            packet.op = BOOT_REPLY;
            packet.htype = dp.htype;
            packet.hlen = dp.hlen;
            packet.hops = 0;
            packet.xid = dp.xid;
            packet.secs = 0;
            packet.ciaddr = new byte[] { 0, 0, 0, 0 };
            packet.yiaddr = addr.GetAddressBytes();   // the new address we are offering
            packet.siaddr = new byte[] { 0, 0, 0, 0 };
            packet.flags = dp.flags;
            packet.giaddr = dp.giaddr;
            packet.chaddr = dp.chaddr;

			// options, sent back as update command 
			MemoryStream optionsStream = InitializeOptionsStream();
            AddOption(optionsStream, DhcpOptions.DHCPMessageType, (byte)DhcpMessageTypes.Offer);
            // uint.MaxValue (0xFFFFFFFF) is the lease time RFC 2132 treats as infinite, which
            // makes the address permanent.
            AddOption(optionsStream, DhcpOptions.IPAddressLeaseTime, uint.MaxValue);
            // The server identifier is the local address of the socket the request arrived on.
            // Clients echo it in their Request, and that echo is checked in ProcessDhcpPacket.
            AddOption(optionsStream, DhcpOptions.ServerIdentifier, ((IPEndPoint)s.LocalEndPoint).Address.GetAddressBytes());
            optionsStream.WriteByte((byte)DhcpOptions.End);
            WriteResponse(s, ep, packet, optionsStream.ToArray());
        }

        /// <summary>
        /// Creates a message sending the DHCP DHCPMessageType option the ACK value (5).
        /// </summary>
        /// <param name="s">Socket</param>
        /// <param name="ep">The endpoint we will send out on.  This should be an IP broadcast address
        /// to any accept computers (clients) that may be interested.</param>
        /// <param name="dp">The parameters from the request.</param>
        /// <param name="addr">An IP address to assign any nodes that are seeking a DHCP server.</param>
        private void SendAck(Socket s, EndPoint ep, DhcpPacket dp, IPAddress addr)
        {
            DhcpPacket packet = new DhcpPacket();
            packet.op = BOOT_REPLY;
            packet.htype = dp.htype;
            packet.hlen = dp.hlen;
            packet.hops = 0;
            packet.xid = dp.xid;
            packet.secs = 0;
            packet.ciaddr = new byte[] { 0, 0, 0, 0 };
            packet.yiaddr = addr.GetAddressBytes();   // the new address we are offering
            packet.siaddr = new byte[] { 0, 0, 0, 0 };
            packet.flags = dp.flags;
            packet.giaddr = dp.giaddr;
            packet.chaddr = dp.chaddr;

            // options, sent back as update command 
            MemoryStream optionsStream = InitializeOptionsStream();
            AddOption(optionsStream, DhcpOptions.DHCPMessageType, (byte)DhcpMessageTypes.Ack);
            AddOption(optionsStream, DhcpOptions.IPAddressLeaseTime, uint.MaxValue);
            AddOption(optionsStream, DhcpOptions.ServerIdentifier, ((IPEndPoint)s.LocalEndPoint).Address.GetAddressBytes());
            optionsStream.WriteByte((byte)DhcpOptions.End);
            WriteResponse(s, ep, packet, optionsStream.ToArray());
        }

        /// <summary>
        /// Sets the DHCP magic cookie in the MemoryStream.
        /// </summary>
        /// <returns>A new MemoryStream holding the options cookie.</returns>
        private MemoryStream InitializeOptionsStream()
        {
            MemoryStream optionsStream = new MemoryStream();

            // Note: use only options that are actually used by the AP.
            // Also! items must be sequential for the byte counts to be correct.
            // options cookie
            optionsStream.Write(DhcpOptionsCookie, 0, DhcpOptionsCookie.Length);

            return optionsStream;
        }

        /// <summary>
        /// Adds 3 bytes to the MemoryStream; one for the option type, one for the length
        /// of the payload (which is always 1), and anouther for a byte of payload.
        /// </summary>
        /// <param name="optionsStream">The MemoryStream to occupy.</param>
        /// <param name="optionType">The DHCP option being added.</param>
        /// <param name="value">A byte value we need for the packet.</param>
        private void AddOption(MemoryStream optionsStream, DhcpOptions optionType, byte value)
        {
            // Fixed three-byte form: type, length 1, value. Used for the message type.
            optionsStream.WriteByte((byte)optionType);
            optionsStream.WriteByte(1);
            optionsStream.WriteByte(value);
        }

        /// <summary>
        /// Adds 2 + value.Length bytes to a MemoryStream.  Uset for a command which requires
        /// a byte array.
        /// </summary>
        /// <param name="optionsStream">MemoryStream to add to.</param>
        /// <param name="optionType">The Dhcp option being added.</param>
        /// <param name="value">A byte[] array to place in the packet.</param>
        private void AddOption(MemoryStream optionsStream, DhcpOptions optionType, byte[] value)
        {
            optionsStream.WriteByte((byte)optionType);
            // The length is truncated to one byte, so the value must be at most 255 bytes long.
            optionsStream.WriteByte((byte)value.Length);
            optionsStream.Write(value, 0, value.Length);
        }

        /// <summary>
        /// Adds 6 bytes to a MemoryStream to send a uint.
        /// </summary>
        /// <param name="optionsStream">Stream to add to.</param>
        /// <param name="optionType">The Dhcp option being added.</param>
        /// <param name="value">A uint to assign to the Dhcp option.</param>
        private void AddOption(MemoryStream optionsStream, DhcpOptions optionType, uint value)
        {
            // Writes the value big-endian (network order) as RFC 2132 requires. For example,
            // 0x0001_0203 is written as 4, 0, 1, 2, 3 after the type byte.
            optionsStream.WriteByte((byte)optionType);
            optionsStream.WriteByte(4);
            optionsStream.WriteByte((byte)((value >> 24) & 0xFF));
            optionsStream.WriteByte((byte)((value >> 16) & 0xFF));
            optionsStream.WriteByte((byte)((value >> 8) & 0xFF));
            optionsStream.WriteByte((byte)(value & 0xFF));
        }

		// assemble a response
		private void WriteResponse(Socket s, EndPoint ep, DhcpPacket dp, byte[] options)
		{
			// The reply is the marshalled header followed directly by the options bytes, which
			// must already start with the cookie.
			byte[] buffer = new byte[Marshal.SizeOf(dp)+options.Length];

			GCHandle pinnedPacket = GCHandle.Alloc(buffer, GCHandleType.Pinned);

			IntPtr pPacket=pinnedPacket.AddrOfPinnedObject();
			Marshal.StructureToPtr(dp, pPacket, false);
		
			pinnedPacket.Free();
			Array.Copy(options, 0, buffer, Marshal.SizeOf(dp), options.Length);
			
			s.SendTo(buffer, ep);
		}

        /// <summary>
        /// Generates a 169.x address for a mac address of a client based on the mac address
        /// of that client.
        /// Loosely tries to check to see whether and IP address is taken based upon knowledge
        /// of RFC 3927.
        /// </summary>
        /// <param name="address">The hardware address of the client.</param>
        /// <returns>An IPAddress of the form 169.254.x.y.  It has sometimes been the case that even
        /// when retrying a client ends up being assigned the same address twice.  Think this may be
        /// a problem with random number generation, so we use the mac address to generate the
        /// address instead.</returns>
        private IPAddress GenerateZeroConfAddress(byte[] address)
        {
            // p1 and p2 are XOR folds of the hardware address, giving a seed n in 0..65535 that is
            // the same for the same hardware address on every run.
            byte p1 = 0, p2 = 0;
            int n = 0;
            bool addrIsFree = false;
            IPAddress addr = null;

            for (int i = 0; i < address.Length; i++)
            {
                if ((i % 2) == 0)
                {
                    p1 ^= address[i];
                }
                else
                {
                    p2 ^= address[i];
                }
			}

            //initialize seed is this way
            n = p1 + 256 * p2;

            // use the MAC address to generate the seed
            Random r = new Random(n);

            // Loops until a candidate gets no ping reply. There is no upper bound on the number of
            // candidates tried.
            while (!addrIsFree)
            {
                // Next has an exclusive upper bound, so the third octet falls in 1..253 and the
                // fourth in 0..254.
                byte[] arr = { 169, 254, (byte)r.Next(1, 254), (byte)r.Next(0, 255) };
                addr = new IPAddress(arr);

                // if we didn't get any response, assume addr is ok for now
                addrIsFree = CheckZeroConfAddress(addr, r);
            }

            return addr;
        }

        /// <summary>
        /// Sends out a ping type request for a 169.x address.  RFC 3927 doesn't use ICMP
        /// to check to see whether an address is in use or not, but it does talk about
        /// sending out ARP messages.  Unfortunately our ping wrapper doesn't seem to send
        /// out ARP messages, and it would be difficult implementing our own ARP sender, so
        /// we use ICMP for the ping instead.  If we get a reply, clearly the address is taken.
        /// Waits between checks to reduce the number of possible concurrent connections with
        /// the same address.
        /// </summary>
        /// <param name="addr">The address to try.</param>
        /// <param name="rnd">A random number genrator to use.</param>
        /// <returns>true if there was no response, false otherwise.</returns>
        private bool CheckZeroConfAddress(IPAddress addr, Random rnd)
        {
            using Ping p = new Ping();
            PingOptions options = new PingOptions();
            // A TTL of 2 keeps the probe from travelling beyond the nearby link.
            options.Ttl = 2;

            for (int i=0; i<3; i++)
            {
                // sleep a random amount of time before checking 
                Thread.Sleep(1000 * rnd.Next(5));

                // Send uses its default timeout. Any status other than Success, including a
                // timeout, counts as no answer.
                PingReply reply = p.Send(addr);

                // if there was a response, assume the address is taken
                if (reply.Status == IPStatus.Success)
                {
                    return false;
                }
            }

            // if there was no response, presume address is ok
            return true;
        }

        /// <summary>
        /// Reads the assignment table written by SerializeAssignmentTable.  A file that
        /// can't be read leaves the table empty.
        /// </summary>
        /// <param name="stream">The stream holding the assignment table.</param>
        private void ReadAssignmentTable(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                try
                {
                    // The count comes first, so trailing bytes from an earlier, longer file are
                    // never read.
                    int count = reader.ReadInt32();

                    for (int i = 0; i < count; i++)
                    {
                        byte[] key = ReadBlock(reader);
                        byte[] addrBytes = ReadBlock(reader);

                        DhcpAssignment da = new DhcpAssignment();
                        if (addrBytes.Length > 0)
                        {
                            da.addr = new IPAddress(addrBytes);
                        }
                        // An entry stored while in progress is restored as in progress, so that
                        // client gets no Offer until it sends a Request.
                        da.inProgress = reader.ReadBoolean();

                        // The indexer overwrites rather than throwing when a key is repeated in
                        // the file.
                        addressAssignmentTable[key] = da;
                    }
                }
                catch (InvalidDataException)
                {
                    // Any unreadable or truncated file drops every entry, including ones read
                    // before the error, rather than keeping a partial table.
                    addressAssignmentTable.Clear();
                }
                catch (EndOfStreamException)
                {
                    addressAssignmentTable.Clear();
                }
                catch (ArgumentException)
                {
                    addressAssignmentTable.Clear();
                }
            }
        }

        /// <summary>
        /// Reads a length-prefixed block of bytes.
        /// </summary>
        /// <param name="reader">The reader to read from.</param>
        /// <returns>The bytes of the block.</returns>
        private static byte[] ReadBlock(BinaryReader reader)
        {
            int length = reader.ReadInt32();

            // The length is checked against the bytes left in the stream, so a damaged length
            // cannot trigger a huge allocation or a short read.
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException();
            }

            return reader.ReadBytes(length);
        }

        /// <summary>
        /// Generates a new IsolatedStorageFileStream and writes the assignment table
        /// out into that stream.  Creates a new stream each time so we can write out
        /// the stream and create a new one as needed.  The entry count is written first,
        /// so bytes left over from an earlier, longer table are ignored when reading.
        /// </summary>
		private void SerializeAssignmentTable()
		{
            // OpenOrCreate does not truncate the file. A shorter table leaves old bytes at the
            // end, which the reader skips because of the leading count.
            using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream(
                                                        "CiscoIOSAPHandler\\DHCPAssignments",
                                                        FileMode.OpenOrCreate, FileAccess.Write, machineScope))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                writer.Write(addressAssignmentTable.Count);

                foreach (KeyValuePair<byte[], DhcpAssignment> entry in addressAssignmentTable)
                {
                    // A null address is written as a zero-length block; ReadAssignmentTable
                    // restores it as null.
                    byte[] addrBytes = entry.Value.addr == null ? new byte[0] : entry.Value.addr.GetAddressBytes();

                    // Each record is: key length, key bytes, address length, address bytes,
                    // inProgress flag. ReadAssignmentTable reads them in this same order.
                    writer.Write(entry.Key.Length);
                    writer.Write(entry.Key);
                    writer.Write(addrBytes.Length);
                    writer.Write(addrBytes);
                    writer.Write(entry.Value.inProgress);
                }
            }
		}
	}
}
