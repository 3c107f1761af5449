// Stand-in for an SNMP stack that can't be had here: only the members that the program's SNMP
// walks call, written from those callers. BlockPdu.cs beside it sends the requests.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace uk.co.westhawk.snmp.stack
{
    /// <summary>
    /// Constants shared by SNMP contexts.
    /// </summary>
    public struct SnmpContextBasisFace_Fields
    {
        /// <summary>The standard SNMP agent port.</summary>
        public const int DEFAULT_PORT = 161;
    }

    /// <summary>
    /// An SNMPv1 agent at host:port, the community to use with it, and the UDP socket that
    /// requests go out on. The socket is not connected, so an ICMP port-unreachable is simply no
    /// answer.
    /// </summary>
    public class SnmpContext
    {
        private static int lastRequestId = Environment.TickCount & 0xFFFF;

        public SnmpContext(string host, int port)
        {
            Agent = new IPEndPoint(Dns.GetHostAddresses(host, AddressFamily.InterNetwork)[0], port);
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        public string Community { get; set; }

        internal IPEndPoint Agent { get; private set; }

        internal Socket Socket { get; private set; }

        /// <summary>
        /// A request id not used before by this process.
        /// </summary>
        internal int NextRequestId()
        {
            return System.Threading.Interlocked.Increment(ref lastRequestId);
        }

        /// <summary>
        /// Closes the socket; the context can't be used afterwards.
        /// </summary>
        public void destroy()
        {
            Socket.Close();
        }
    }

    /// <summary>
    /// Base class of the values that come back in a response. Values of types that the callers
    /// don't read (Counter32, TimeTicks, IpAddress, NULL ...) are plain AsnObjects.
    /// </summary>
    public class AsnObject
    {
    }

    public class AsnInteger : AsnObject
    {
        public AsnInteger(int value)
        {
            Value = value;
        }

        public int Value { get; private set; }
    }

    public class AsnOctets : AsnObject
    {
        public AsnOctets(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; private set; }

        /// <summary>
        /// The octets as text, one character per octet.
        /// </summary>
        public override string ToString()
        {
            return Encoding.Latin1.GetString(Bytes);
        }
    }

    /// <summary>
    /// An object identifier, kept as its sub-identifiers.
    /// </summary>
    public class AsnObjectId : AsnObject
    {
        private List<long> subIds = new List<long>();

        /// <summary>
        /// Parses dotted notation such as "1.3.6.1.2.1"; a leading dot is allowed.
        /// </summary>
        public AsnObjectId(string oid)
        {
            foreach (string part in oid.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                subIds.Add(long.Parse(part));
            }
        }

        public int Size
        {
            get { return subIds.Count; }
        }

        public void add(long subId)
        {
            subIds.Add(subId);
        }

        public void add(long[] subIdArray)
        {
            subIds.AddRange(subIdArray);
        }

        public long getElementAt(int index)
        {
            return subIds[index];
        }

        /// <summary>
        /// Whether prefix's sub-identifiers begin this one: 1.3.6.1.10 does not start with
        /// 1.3.6.1.1, although its text does.
        /// </summary>
        public bool startsWith(AsnObjectId prefix)
        {
            if (prefix.Size > Size)
            {
                return false;
            }

            for (int i = 0; i < prefix.Size; i++)
            {
                if (subIds[i] != prefix.subIds[i])
                {
                    return false;
                }
            }

            return true;
        }

        public override string ToString()
        {
            return string.Join(".", subIds);
        }
    }

    /// <summary>
    /// One variable binding of a response: the object's OID and its value.
    /// </summary>
    public class varbind
    {
        public varbind(AsnObjectId oid, AsnObject value)
        {
            Oid = oid;
            Value = value;
        }

        public AsnObjectId Oid { get; private set; }

        public AsnObject Value { get; private set; }
    }

    /// <summary>
    /// No response came from the agent before the last retry interval ran out.
    /// </summary>
    public class PduException : Exception
    {
        public PduException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The agent answered with a non-zero error-status.
    /// </summary>
    public class AgentException : Exception
    {
        public AgentException(string message)
            : base(message)
        {
        }
    }
}
