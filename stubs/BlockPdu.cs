// Stand-in for an SNMP stack that can't be had here: only the members that the program's SNMP
// walks call, written from those callers. It speaks SNMPv1 over UDP, BER-encoded with
// System.Formats.Asn1.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Text;
using uk.co.westhawk.snmp.stack;

namespace uk.co.westhawk.snmp.pdu
{
    /// <summary>
    /// One SNMPv1 request that blocks until its response comes back. Reading
    /// ResponseVariableBindings sends it: once for each entry of RetryIntervals, each time
    /// waiting that many milliseconds for the response with its request id.
    /// </summary>
    public class BlockPdu
    {
        /// <summary>The PduType of a GetNext request, the only kind that the callers send.</summary>
        private const int GETNEXT = 2;

        private static readonly Asn1Tag GetNextRequestTag = new Asn1Tag(TagClass.ContextSpecific, 1, true);
        private static readonly Asn1Tag ResponseTag = new Asn1Tag(TagClass.ContextSpecific, 2, true);

        private SnmpContext context;
        private List<AsnObjectId> oids = new List<AsnObjectId>();

        public BlockPdu(SnmpContext cxt)
        {
            context = cxt;
        }

        public int PduType { get; set; }

        /// <summary>Milliseconds to wait after each send; one send per entry.</summary>
        public int[] RetryIntervals { get; set; }

        public int ErrorStatus { get; private set; }

        public void addOid(AsnObjectId oid)
        {
            oids.Add(oid);
        }

        /// <summary>
        /// Sends the request and returns the response's variable bindings in request order.
        /// Throws PduException when no response came, and AgentException when the agent answered
        /// with a non-zero error-status.
        /// </summary>
        public varbind[] ResponseVariableBindings
        {
            get
            {
                if (PduType != GETNEXT)
                {
                    throw new NotSupportedException("Only GetNext requests are supported");
                }

                int requestId = context.NextRequestId();
                byte[] request = EncodeRequest(requestId);
                byte[] buffer = new byte[65535];

                foreach (int interval in RetryIntervals)
                {
                    context.Socket.SendTo(request, context.Agent);
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(interval);

                    for (TimeSpan left = deadline - DateTime.UtcNow; left > TimeSpan.Zero; left = deadline - DateTime.UtcNow)
                    {
                        if (!context.Socket.Poll(left, SelectMode.SelectRead))
                        {
                            break;
                        }

                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int length = context.Socket.ReceiveFrom(buffer, ref from);
                        varbind[] bindings = DecodeResponse(buffer.AsMemory(0, length), requestId);

                        // A late answer to an earlier request has another id and is passed over.
                        if (bindings != null)
                        {
                            return bindings;
                        }
                    }
                }

                throw new PduException("No response from " + context.Agent);
            }
        }

        private byte[] EncodeRequest(int requestId)
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);

            using (writer.PushSequence())
            {
                writer.WriteInteger(0); // version-1
                writer.WriteOctetString(Encoding.ASCII.GetBytes(context.Community));

                using (writer.PushSequence(GetNextRequestTag))
                {
                    writer.WriteInteger(requestId);
                    writer.WriteInteger(0); // error-status
                    writer.WriteInteger(0); // error-index

                    using (writer.PushSequence())
                    {
                        foreach (AsnObjectId oid in oids)
                        {
                            using (writer.PushSequence())
                            {
                                writer.WriteObjectIdentifier(oid.ToString());
                                writer.WriteNull();
                            }
                        }
                    }
                }
            }

            return writer.Encode();
        }

        /// <summary>
        /// Returns the bindings of the response with this request id, or null for another id.
        /// </summary>
        private varbind[] DecodeResponse(ReadOnlyMemory<byte> data, int requestId)
        {
            AsnReader message = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();
            message.ReadInteger(); // version
            message.ReadOctetString(); // community
            AsnReader pdu = message.ReadSequence(ResponseTag);

            if (pdu.ReadInteger() != requestId)
            {
                return null;
            }

            ErrorStatus = (int)pdu.ReadInteger();
            int errorIndex = (int)pdu.ReadInteger();

            if (ErrorStatus != 0)
            {
                throw new AgentException(string.Format("Agent error-status {0} at variable {1}", ErrorStatus, errorIndex));
            }

            AsnReader bindingList = pdu.ReadSequence();
            List<varbind> bindings = new List<varbind>();

            while (bindingList.HasData)
            {
                AsnReader binding = bindingList.ReadSequence();
                AsnObjectId oid = new AsnObjectId(binding.ReadObjectIdentifier());
                bindings.Add(new varbind(oid, DecodeValue(binding)));
            }

            return bindings.ToArray();
        }

        private static AsnObject DecodeValue(AsnReader reader)
        {
            Asn1Tag tag = reader.PeekTag();

            if (tag.HasSameClassAndValue(Asn1Tag.Integer))
            {
                return new AsnInteger((int)reader.ReadInteger());
            }

            if (tag.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString))
            {
                return new AsnOctets(reader.ReadOctetString());
            }

            if (tag.HasSameClassAndValue(Asn1Tag.ObjectIdentifier))
            {
                return new AsnObjectId(reader.ReadObjectIdentifier());
            }

            // Counter32, TimeTicks, IpAddress, NULL and the rest: skipped, not read.
            reader.ReadEncodedValue();
            return new AsnObject();
        }
    }
}
