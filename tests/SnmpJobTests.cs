/*
 * Runs the chassis and client SNMP jobs in-process against an SNMP agent on the loopback address
 * and checks their results under three communities. "public" sees the full data and "clientsonly"
 * sees a view holding just the client table. The "unknown" community gets no answer at all, so the
 * walk must end in PduException instead of a result.
 */
using com.intermec.SmartSystem;
using uk.co.westhawk.snmp.stack;
using Xunit;

namespace ApHandler.Tests
{
    /// <summary>
    /// The two SNMP jobs against snmpd running on stubs/snmpd.conf (test.sh starts it).
    /// </summary>
    public class SnmpJobTests
    {
        private const string Agent = "127.0.0.1";

        [Fact]
        public void ChassisJobReturnsTheChassisRowPassingOverTheModuleRow()
        {
            string description, hardwareRev, serialNum, modelName;

            // A true return means a chassis row was found. The four out values then hold that
            // row's strings, even though a module row comes earlier in the walk.
            Assert.True(EntityPhysicalMIB.GetChassisInformation(Agent, "public",
                out description, out hardwareRev, out serialNum, out modelName));
            Assert.Equal("Access point chassis", description);
            Assert.Equal("C2", hardwareRev);
            Assert.Equal("SER1234", serialNum);
            Assert.Equal("AP-100", modelName);
        }

        [Fact]
        public void ClientJobReturnsEveryRowWithTheMacFromItsIndex()
        {
            CDot11ClientConfigInfoTable.CDot11ClientConfigEntry[] entries =
                CDot11ClientConfigInfoTable.GetClientConfigEntries(Agent, "public");

            Assert.Equal(2, entries.Length);
            CDot11ClientConfigInfoTable.CDot11ClientConfigEntry first = entries[0];
            // The MAC comes from the row's index, not a column. The two rows differ only in the
            // last byte, 0x5e and 0x5f, and come back in that order.
            Assert.Equal(new byte[] { 0x02, 0x1a, 0x2b, 0x3c, 0x4d, 0x5e }, first.MacAddress);
            Assert.Equal(CDot11ClientConfigInfoTable.CDot11ClientRoleClassType.clientStation, first.RoleClassType);
            Assert.Equal(CDot11ClientConfigInfoTable.CDot11ClientDevType.generic80211Client, first.DevType);
            Assert.Equal(12, first.RadioType);
            Assert.Equal("1.2.3", first.SoftwareVersion);
            Assert.Equal("scanner-1", first.Name);
            Assert.Equal(3, first.AssociationState);
            // Type 1 with four address bytes is the case Program prints as dotted 192.168.1.20.
            Assert.Equal(1, first.IpAddressType);
            Assert.Equal(new byte[] { 192, 168, 1, 20 }, first.IpAddress);
            Assert.Equal(new byte[] { 0x02, 0x1a, 0x2b, 0x3c, 0x4d, 0x5f }, entries[1].MacAddress);
            Assert.Equal(CDot11ClientConfigInfoTable.CDot11ClientRoleClassType.bridgeHost, entries[1].RoleClassType);
            Assert.Equal("bridge-2", entries[1].Name);
        }

        [Fact]
        public void WalksStopAtTheEndOfARestrictedView()
        {
            string description, hardwareRev, serialNum, modelName;

            // The chassis walk lands in the client subtree, outside its table.
            Assert.False(EntityPhysicalMIB.GetChassisInformation(Agent, "clientsonly",
                out description, out hardwareRev, out serialNum, out modelName));
            // The client walk ends on the agent's noSuchName and keeps the rows read.
            Assert.Equal(2, CDot11ClientConfigInfoTable.GetClientConfigEntries(Agent, "clientsonly").Length);
        }

        [Fact]
        public void AnAgentThatNeverAnswersEndsInPduException()
        {
            string description, hardwareRev, serialNum, modelName;

            // The exception escapes GetChassisInformation rather than turning into a false return.
            // Run through Program, the same failure prints its message and exits with 1.
            Assert.Throws<PduException>(() => EntityPhysicalMIB.GetChassisInformation(Agent, "unknown",
                out description, out hardwareRev, out serialNum, out modelName));
        }
    }
}
