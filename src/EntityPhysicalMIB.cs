using System.Collections.Generic;
using uk.co.westhawk.snmp.stack;
using uk.co.westhawk.snmp.pdu;

namespace com.intermec.SmartSystem
{
    /// <summary>
    /// Wraper class implementing partial EntityMIB.  Except for the GetEntities OID
    /// the OIDs are present whether the entities are present or not.  RFC 2737
    /// (http://www.faqs.org/rfc/rfc2737.txt) says physicalIndex numbers should not
    /// be reused, but the ifIndex entry in the rest of the table may not be valid,
    /// in which case the physical entity may be empty.  For our purposes we ignore entries
    /// marked empty, because that indicates they are not in use and physical information
    /// could be present.
    /// 
    /// The library I am using for SNMP operations is quite slow for table walking.
    /// while debugging, just getting system and vendor OIDs takes about 3.8 seconds.  To
    /// reduce that a bit I reduced the retry interval to 250 ms from 1000ms.  But it still
    /// takes a while.  I reduced the number of OIDs used and now the time is about 1.5
    /// seconds, but there is still work to be done to streamline the library.
    /// </summary>
    public class EntityPhysicalMIB
    {
        /// <summary>
        /// Maps to Physical Entry Class
        /// </summary>
        public enum PhysicalClass
        {
            /// <summary>Any other class</summary>
            other = 1,
            /// <summary>Unknown</summary>
            unknown = 2,
            /// <summary>Chassis</summary>
            chassis = 3,
            /// <summary>Backplane</summary>
            backplane = 4,
            /// <summary>Container</summary>
            container = 5,
            /// <summary>Power supply</summary>
            powerSupply = 6,
            /// <summary>Fan</summary>
            fan = 7,
            /// <summary>Sensor</summary>
            sensor = 8,
            /// <summary>Module</summary>
            module = 9,
            /// <summary>Port</summary>
            port = 10,
            /// <summary>Stack</summary>
            stack = 11
        };

        /// <summary>
        /// OID for the Physical Entry
        /// </summary>
        internal const string PhysicalEntryOIDStart = "1.3.6.1.2.1.47.1.1.1.1";

        /// <summary>Description</summary>
        internal const long colPhysicalDescr = 2;
        /// <summary>Entity type</summary>
        internal const long colPhysicalClass = 5;
        /// <summary>Hardware revision</summary>
        internal const long colPhysicalHardwareRev = 8;
        /// <summary>Serial number</summary>
        internal const long colPhysicalSerialNum = 11;
        /// <summary>Model name</summary>
        internal const long colPhysicalModelName = 13;

        /// <summary>
        /// Blank constructor
        /// </summary>
        public EntityPhysicalMIB()
        {
        }
 
        /// <summary>
        /// Returns description, revision, serial number and model number of the chassis of the device at
        /// the passed address using the ENTITY-MIB physical entity table.  
        /// </summary>
        /// <param name="ipAddress">The address of the device.</param>
        /// <param name="community">The SNMP community string.</param>
        /// <param name="description">The chassis description.</param>
        /// <param name="hardwareRev">The chassis hardware revision.</param>
        /// <param name="serialNum">The chassis serial number.</param>
        /// <param name="modelName">The chassis model name.</param>
        /// <returns>true if a chassis entry was found, false otherwise.</returns>
        public static bool GetChassisInformation(string ipAddress, string community,  
            out string description, out string hardwareRev,
            out string serialNum, out string modelName)
        {
            // Walks the ENTITY-MIB physical table one row at a time, asking for five columns per
            // request until a chassis row is found or the walk leaves the table.
            SnmpContext cxt;
            BlockPdu reply = null;
            bool successfulComplete = false;

            // we are retrieving rows, so we retrieve by OID
            AsnObjectId[] oids = new AsnObjectId[5];

            // array of values, one for each for that the device supports
            varbind[] values = null;

            bool retry;
            // The per-attempt timeout starts at 250 ms and grows by 250 ms after each timeout.
            // Attempts run at 250, 500, up to 3500 ms, which is 14 in all, before the exception is
            // rethrown.
            int nRetryTime = 250;
            bool haveValues = false;

            // reset all the output parameters
            description = "";
            hardwareRev = "";
            serialNum = "";
            modelName = "";

            // open the snmp connection to the target device
            cxt = new SnmpContext(ipAddress, SnmpContextBasisFace_Fields.DEFAULT_PORT);

            // community string is passed as a parameter because it can be set in the WD
            // override file.
            cxt.Community = community;
            
            // use OIDs
            oids[0] = GenerateTableOid(PhysicalEntryOIDStart, colPhysicalDescr);
            // The five column OIDs must stay in this order, because the reply varbinds are read
            // back by index: 0 description, 1 class, 2 revision, 3 serial, 4 model.
            oids[1] = GenerateTableOid(PhysicalEntryOIDStart, colPhysicalClass);
            oids[2] = GenerateTableOid(PhysicalEntryOIDStart, colPhysicalHardwareRev);
            oids[3] = GenerateTableOid(PhysicalEntryOIDStart, colPhysicalSerialNum);
            oids[4] = GenerateTableOid(PhysicalEntryOIDStart, colPhysicalModelName);

            // wrap the whole thing in a try to catch exceptions
            try
            {
                // loop until we either fail or find the model we want
                while (!successfulComplete)
                {
                    retry = true;
                    // Each row starts again from the shortest timeout.
                    nRetryTime = 250;

                    // block retry until we hit timeout, then really error
                    while (retry)
                    {
                        try
                        {
                            // setup the request
                            reply = new BlockPdu(cxt);

                            // we are getting values for the next OID
                            reply.PduType = 2;

                            // set the timeout in miliseconds
                            // the stack has a retry if we do not recieve a reply
                            // and will retry after each retry interval untial it
                            // reaches the timeout duration 
                            int[] timeouts = {nRetryTime};
                            // A single entry sets both the only retry interval and the overall
                            // timeout for this request.
                            reply.RetryIntervals = timeouts;

                            for (int i = 0; i < 5; i++)
                            {
                                reply.addOid(oids[i]);
                            }
                            
                            // send the request
                            values = reply.ResponseVariableBindings;

                            // we are done if response pdu error status is zero
                            if (reply.ErrorStatus == 0)
                            {
                                // A non-zero error status keeps retrying without raising the
                                // timeout, so an agent that keeps answering with an error repeats
                                // the request indefinitely.
                                retry = false;
                            }
                        }
                        catch (PduException)
                        {
                            // if this occurs, the agent never responded before 
                            // timing out, retry
                            // this could be because there is no agent, and 
                            // we're out of luck!
                            nRetryTime += 250;
                            // Once past 3500 ms the timeout is rethrown and reaches the caller;
                            // only AgentException is caught below.
                            if (nRetryTime > 3500)
                            {
                                retry = false;
                                // rethrow when we give up
                                throw;
                            }
                        }
                    }

                    // if error status is zero, and we actually have pdu values
                    if (reply.ErrorStatus == 0 && values != null)
                    {
                        // set oids to the returned oids
                            for (int i = 0; i < 5; i++)
                            {
                                // The returned OIDs replace the requested ones, so the next
                                // request continues the walk from this row.
                                oids[i] = values[i].Oid;
                            }

                        // check to make sure we're at the oid we asked for
                        if (!oids[0].startsWith(GenerateTableOid(PhysicalEntryOIDStart, colPhysicalDescr)))
                        {
                            // we are now below in the tree, so value we want isn't there
                            break;
                        }

                        // check whether entry is filled in
                        int physicalClass = ((AsnInteger)values[1].Value).Value;

                        // Only the chassis row is wanted; modules, ports and the rest are passed
                        // over.
                        if (physicalClass != (int)PhysicalClass.chassis)
                        {
                            // move on to next entry
                            continue;
                        }

                        // get the description string
                        description = values[0].Value.ToString();
                        hardwareRev = values[2].Value.ToString();
                        serialNum = values[3].Value.ToString();
                        modelName = values[4].Value.ToString();
                        
                        haveValues = true;
                        // Stops at the first chassis row; any later chassis rows are not reported.
                        break;
                    }
                    else
                    {
                        // done if we get an error, i.e. we are at entries that aren't supported
                        successfulComplete = true;
                    }
                }
            }
            catch (AgentException)
            {
                // the agent reported an error; no chassis information is returned
            }
            finally
            {
                // clean up
                values = null;
                reply = null;
                // Releases the stack's context whether the walk succeeded, ran out, or threw.
                cxt.destroy();
                cxt = null;
            }

            return haveValues;
        }

        /// <summary>
        /// Returns the numeric portion of a table object with the increment for the column.
        /// </summary>
        /// <param name="initoid">The OID of the instance.</param>
        /// <param name="column">The column to create the OID for.</param>
        /// <returns>The composite OID for the column.</returns>
	    private static AsnObjectId GenerateTableOid (string initoid, long column)
	    {
		    // Appends the column number as a sub-identifier. For example, column 2 on
		    // 1.3.6.1.2.1.47.1.1.1.1 gives 1.3.6.1.2.1.47.1.1.1.1.2, the column a next-request
		    // walks row by row.
		    AsnObjectId foid = new AsnObjectId (initoid);
		    foid.add (column);
		    return foid;
	    }

    }
}
