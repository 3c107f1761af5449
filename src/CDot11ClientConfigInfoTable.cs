/*
 * Reads a per-client configuration table from an SNMP agent by walking eight columns together and
 * turning each row into a CDot11ClientConfigEntry. GetClientConfigEntries builds the starting
 * column OIDs with GenerateTableOid and sends them all in one request. It then feeds the returned
 * OIDs back in as the next request, until the first column's returned OID no longer lies under its
 * column prefix. Each row's MAC address is cut from the tail of that returned OID by
 * ExtractMacAddressFromOid rather than read as a column. The agent context is opened once per call
 * and destroyed in a finally block.
 */
#region --- Using Directives ---
using System;
using System.Collections;
using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.pdu;
#endregion

namespace com.intermec.SmartSystem
{
    /// <summary>
    /// Provides Table access for various SmartSystem Table items in CDot11ClientConfigInfoEntry table
    /// MacAddress
    /// RoleClassType
    /// DevType
    /// RadioType
    /// SoftwareVersion
    /// Name
    /// AssociationState
    /// IpAddressType
    /// IpAddress
    /// </summary>
    public static class CDot11ClientConfigInfoTable
    {
        // Table Entry Format:
        // cDot11ClientHwMacAddress = 11,
        // cDot11ClientRoleClassType = 3,
        // cDot11ClientDevType = 4,
        // cDot11ClientRadioType = 5,
        // cDot11ClientSoftwareVersion = 12,
        // cDot11ClientName = 13,
        // cDot11ClientAssociationState = 14,
        // cDot11ClientIpAddressType = 15,
        // cDot11ClientIpAddress = 16
        public struct CDot11ClientConfigEntry
        {
            /// <summary>
            /// Not read from a column; it is filled from the last six sub-identifiers of the row's
            /// returned OID.
            /// </summary>
            public byte[] MacAddress { get; set; }                
            public CDot11ClientRoleClassType RoleClassType {	get; set; }
            public CDot11ClientDevType DevType { get; set; }
            /// <summary>
            /// Kept as the raw integer from the agent, so values outside CDot11ClientRadioType pass
            /// through unchanged.
            /// </summary>
            public Int32 RadioType { get; set; }
            public String SoftwareVersion { get; set; }
            public String Name { get; set; }
            public Int32 AssociationState { get; set; }
            public Int32 IpAddressType { get; set; }
            /// <summary>
            /// Holds the octet string bytes exactly as the agent returned them.
            /// </summary>
            public byte[] IpAddress { get; set; }
        }
        public enum CDot11ClientRoleClassType
        {
            clientStation = 0,  /// Client station 
            repeater = 1,       /// Repeater (Not supported)
            accessPoint = 2,    /// Access Point
            bridgeHost = 3,     /// bridge Host
            bridge = 4,         /// Bridge (Not supported)
            bridgeRoot = 5,     /// Bridge (Not supported)
            ethernetClient = 6, /// Ethernet Client (Not supported)
        };

        /// <summary>
        /// Values are cast straight from the agent's integer, so an unlisted number yields an enum
        /// value with no named member.
        /// </summary>
        public enum CDot11ClientDevType
        {
            ethernetAP = 76,
            ethernetBridge = 77,
            pc3000Client = 84,
            serialUC = 85,
            ethernetUC = 86,
            pc3500Client = 101,
            pc4500Client = 102,
            generic80211Client = 104,
            pc4800Client = 109,
            pc3100Client = 110,
            mc = 111,
            ethernetClient = 112,
            pc4800bClient = 117,
            wgbNoDiversity = 123,
            wgb = 124,
            series350Client = 127,
            series370Client = 128,
            c1100SeriesAP = 129,
            c1410SeriesBridge = 130,
            c1200SeriesAP = 132,
            mp2xClient = 133,
            c350SeriesAP = 134,
        };

        public enum CDot11ClientRadioType // RadioType
        {
            pc3500 = 3,
            pc3000 = 4,
            pc4500 = 6,
            pc4800 = 12,
            pc3100 = 13,
            series340 = 33,
            series350 = 34,
            series370 = 35,
            bridge1410 = 36,
            mp2xSeries = 37
        };

        /// <summary>
        /// Base OID of the table entry; a column OID is this with one of the column numbers below
        /// appended.
        /// </summary>
        private static string cDot11ClientConfigInfoEntryOid = "1.3.6.1.4.1.9.9.273.1.2.1.1"; 
        /// <summary>
        /// Column numbers appended to the entry OID; column 11 has no field because the MAC address
        /// comes from the row index.
        /// </summary>
        private static long cDot11ClientRoleClassType = 3;
        private static long cDot11ClientDevType = 4;
        private static long cDot11ClientRadioType = 5;
        private static long cDot11ClientSoftwareVersion = 12;
        private static long cDot11ClientName = 13;
        private static long cDot11ClientAssociationState = 14;
        private static long cDot11ClientIpAddressType = 15;
        private static long cDot11ClientIpAddress = 16;

        /// <summary>
        /// Returns one entry per table row in the order the agent returned them, or an empty array
        /// if the first reply already leaves the table. An AgentException ends the walk quietly and
        /// keeps the rows already read. Other exceptions propagate after the context is destroyed,
        /// including a PduException after retries run out or an InvalidCastException on an
        /// unexpected value type.
        /// </summary>
        public static CDot11ClientConfigEntry[] GetClientConfigEntries(String ipaddress, String community)
        {
            SnmpContext context = null;
            BlockPdu block = null;
            ArrayList entrylist = new ArrayList();
            bool gotAllOids = false;
            CDot11ClientConfigEntry[] ClientConfigList = null;
            varbind[] varlist = null;
            bool busy;
            // Per-attempt retry interval in milliseconds; it is reset to 250 for each row and
            // raised after each failure.
            int retryInterval = 250;

            context = new SnmpContext(ipaddress, SnmpContextBasisFace_Fields.DEFAULT_PORT);
            context.Community = community;

            // This order fixes the binding positions read later: index 0 is role class, then
            // device type, radio type, software version, name, association state, IP address type,
            // and index 7 is the IP address. Each starts at the bare column OID, ahead of every
            // row in it.
            AsnObjectId[] oidList = new  AsnObjectId[8];
            oidList[0] = GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientRoleClassType, null);
            oidList[1] = GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientDevType, null);
            oidList[2] = GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientRadioType, null);
            oidList[3] = GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientSoftwareVersion, null);
            oidList[4] = GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientName, null);
            oidList[5] = GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientAssociationState, null);
            oidList[6] = GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientIpAddressType, null);
            oidList[7] = GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientIpAddress, null);
            try
            {
                while (!gotAllOids)
                {
                    busy = true;
                    retryInterval = 250;
                    while (busy)
                    {
                        try
                        {
                            // A fresh PDU is built on every attempt, carrying all eight OIDs in
                            // oidList order.
                            block = new BlockPdu(context);
                            block.PduType = 2;
                            // Holds a single interval per attempt; the growing sequence of retries
                            // comes from the surrounding loop, not from the PDU.
                            block.RetryIntervals = new int[] { retryInterval };
 
                            for (int i = 0; i < 8; i++)
                            {
                                block.addOid(oidList[i]);
                            }
                        
                            varlist = block.ResponseVariableBindings;

                            // A non-zero error status without an exception leaves busy true, so
                            // the request is repeated with the same interval.
                            if (block.ErrorStatus == 0)
                            {
                                busy = false;
                            }
                        }
                        catch (PduException le)
                        {

                            // Intervals run 250, 500, and so on up to 3500 ms, which gives
                            // fourteen attempts. A failure at 3500 lifts the interval to 3750, and
                            // the exception is rethrown.
                            retryInterval = retryInterval + 250; // Increase the retry interval by 250 milliseconds
                            if (retryInterval > 3500) // Arbitary time out close to but less than WFM ST Interval of 4000 ms.
                            {
                                busy = false;
                                throw le;
                            }
                        }
                    }

                    // Have Results?
                    if (block.ErrorStatus == 0 && varlist != null)
                    {
                        // Storing the returned OIDs makes them the starting points of the next
                        // request, which advances the walk by one row.
                        for (int j = 0; j < 8; j++)
                        {
                            oidList[j] = varlist[j].Oid;
                        }

                        // Check if still traversing our Table...
                        if (!oidList[0].startsWith(GenerateTableOid(cDot11ClientConfigInfoEntryOid, cDot11ClientRoleClassType, null)))
                        {
                            // Traversed Off  Table, so must have gotten all OIDs
                            break;
                        }

                        // Still within Table
                        CDot11ClientConfigEntry entry = new CDot11ClientConfigEntry();
                        // Only the role class OID is checked and used for the index; the other
                        // seven bindings are read as the same row without a check.
                        entry.MacAddress = ExtractMacAddressFromOid(oidList[0]);
                        // The casts expect integers for columns 3, 4, 5, 14 and 15 and octets for
                        // column 16; any other value type throws InvalidCastException.
                        entry.RoleClassType = (CDot11ClientRoleClassType)((AsnInteger)varlist[0].Value).Value;
                        entry.DevType = (CDot11ClientDevType)((AsnInteger)varlist[1].Value).Value;
                        entry.RadioType = ((AsnInteger)varlist[2].Value).Value;
                        entry.SoftwareVersion = varlist[3].Value.ToString();
                        entry.Name = varlist[4].Value.ToString();
                        entry.AssociationState = ((AsnInteger)varlist[5].Value).Value;
                        entry.IpAddressType = ((AsnInteger)varlist[6].Value).Value;
                        entry.IpAddress = ((AsnOctets)varlist[7].Value).Bytes;

                        entrylist.Add(entry);
                    }
                    else
                    {
                        // Reached End of Table
                        gotAllOids = true; 
                    }
                }
            }

            catch (AgentException)
            {
            }
            finally 
            {
                // The context is created before the try, so it is non-null here and is destroyed
                // on every exit path, including rethrown exceptions.
                varlist = null;
                block = null;
                context.destroy();
                context = null;
            }

            // Copies the boxed structs from the ArrayList into a typed array of exactly Count
            // elements.
            ClientConfigList = new CDot11ClientConfigEntry[entrylist.Count];
            entrylist.CopyTo(ClientConfigList);
            return ClientConfigList;
        }

        /// <summary>
        /// Helper Function to add the Entry index to the Table OID
        /// </summary>
        /// <param name="initoid">Inital OID. e.g."1.3.6.1.4.1.9.9.273.1.2.1.1</param>
        /// <param name="column">Column index, eg 3 </param>
        /// <param name="indices">Subordinate Table Indices</param>
        /// <returns>AsnObjectId</returns>
        private static AsnObjectId GenerateTableOid(string initoid, long column, long[] indices)
        {
            // For example, the entry OID with column 3 and null indices gives that OID with .3
            // appended; every caller here passes null.
            AsnObjectId ourOid = new AsnObjectId(initoid);
            ourOid.add(column);
            if (indices != null)
            {
                ourOid.add(indices);
            }
            return ourOid;
        }

        private static byte[] ExtractMacAddressFromOid(AsnObjectId oid)
        {
            Byte[] MacAddress = new Byte[6];

            // The row index is expected to end in six sub-identifiers, one per MAC byte. For an
            // OID of 20 sub-identifiers, start is 14, and elements 14 through 19 fill bytes 0
            // through 5.
            int start = oid.Size - 6; // 6 = length of MacAddress type

            for (int i = start; i < oid.Size; i++)
            {
                MacAddress[i - start] = (Byte)oid.getElementAt(i);
            }

            return MacAddress;
        }
    }
}
