/*
 * Checks the static Comport.Comport queries and KoSerialSet.setUsbMode against the Devices
 * fixture, which xUnit passes to the constructor. Most results keep only COM2, COM3 and COM10 of
 * the table's seven entities, and every expected list is in port-number order, so COM10 follows
 * COM3 though it comes first in the table. One test swaps in a table whose only record has an
 * empty Status and puts the standard table back in finally, since every test in the collection
 * shares the one fixture.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Comport;
using Xunit;

namespace ComComboBox.Tests
{
    [Collection( "Devices" )]
    public class ComportTests
    {
        private Devices devices;

        public ComportTests(Devices devices)
        {
            this.devices = devices;
        }

        [Fact]
        public void GetDeviceListAndGetComPortNamesListTheComDevicesWithStatusOkInPortOrder()
        {
            List<Comport.Comport.DevicePortDatas> list = Comport.Comport.getDeviceList();

            // COM4 is not OK, COM5 has no DeviceID, one entity has no Name and one is no COM port
            Assert.Equal( new[] { "COM2", "COM3", "COM10" }, list.Select( d => d.portName ) );
            // The COM3 record's full name comes from Name, its description from Description, and
            // vid 165C and pid 000B from the DeviceID USB\VID_165C&PID_000B\1.
            Assert.Equal( "ICS USB adapter (COM3)", list[1].deviceFullName );
            Assert.Equal( "ICS USB adapter", list[1].deviceDescription );
            Assert.Equal( "165C", list[1].vid );
            Assert.Equal( "000B", list[1].pid );

            var table = new Dictionary<string, string> { { "Old device (COM9)", "COM9" } };
            // The table is passed by ref, prefilled with a COM9 entry.
            string[] names = Comport.Comport.getComPortNames( ref table );

            Assert.Equal( new[] { "Communications Port (COM2)", "ICS USB adapter (COM3)", "ICS USB adapter (COM10)" }, names );
            Assert.Equal( new[] { "COM2", "COM3", "COM10" }, names.Select( n => table[n] ) );
            // A count of 3 shows that the prefilled COM9 entry did not survive: the table ends up
            // holding just the three listed names.
            Assert.Equal( 3, table.Count );
        }

        [Fact]
        public void SearchComNameAndSearchVPidAnswerThePortsOfTheMatchingDevices()
        {
            // Both adapters share the description "ICS USB adapter", so the search answers both of
            // their ports.
            Assert.Equal( new[] { "COM3", "COM10" }, Comport.Comport.searchComName( "ICS USB adapter" ) );
            Assert.Equal( new[] { "COM10" }, Comport.Comport.searchVPid( "165C", "000C" ) );
            // This overload searches a list that has already been read, rather than querying
            // again.
            Assert.Equal( new[] { "COM3" }, Comport.Comport.searchVPid( "165C", "000B", Comport.Comport.getDeviceList() ) );
        }

        [Fact]
        public void GetPortDatasAnswersTheDeviceOrEmptyData()
        {
            Comport.Comport.DevicePortDatas device = Comport.Comport.getPortDatas( "COM10" );

            Assert.Equal( "ICS USB adapter (COM10)", device.deviceFullName );
            Assert.Equal( "COM10", device.portName );
            Assert.Equal( "165C", device.vid );
            Assert.Equal( "000C", device.pid );

            Assert.Equal( "000B", Comport.Comport.getPortDatas( "COM3", Comport.Comport.getDeviceList() ).pid );

            // no such device, and no COM port
            Assert.Equal( "", Comport.Comport.getPortDatas( "COM7" ).deviceFullName );
            Assert.Equal( "", Comport.Comport.getPortDatas( "LPT1" ).deviceFullName );
            Assert.Equal( "", Comport.Comport.getPortDatas( "COM7", Comport.Comport.getDeviceList() ).deviceFullName );
        }

        [Fact]
        public void GetComPortNamesOrdersTheComNamesByPortNumber()
        {
            var table = new Dictionary<string, string>();
            // Unlike getComPortNames, this one keeps COM5, whose record has no DeviceID.
            string[] names = Comport.Comport.GetComPortNames( ref table );

            Assert.Equal( new[] { "Communications Port (COM2)", "ICS USB adapter (COM3)", "No id (COM5)", "ICS USB adapter (COM10)" }, names );
            Assert.Equal( new[] { "COM2", "COM3", "COM5", "COM10" }, names.Select( n => table[n] ) );
        }

        [Fact]
        public void GetComPortNamesFallsBackToTheSystemsPortNamesWhenARecordHasNoStatus()
        {
            // The record's last cell is empty, so its Status is read as null.
            devices.UseTable( Devices.Header + "ICS USB adapter (COM3)\tUSB\\VID_165C&PID_000B\\1\tICS USB adapter\t\n" );
            try
            {
                var table = new Dictionary<string, string> { { "Old device (COM9)", "COM9" } };

                // Mono's port names here are /dev/tty*, none of them a COM name
                Assert.DoesNotContain( SerialPort.GetPortNames(), n => n.Contains( "COM" ) );
                Assert.Empty( Comport.Comport.GetComPortNames( ref table ) );
                // The prefilled COM9 entry is the only one left, so the table was kept as passed
                // in.
                Assert.Equal( "COM9", table.Single().Value );
            }
            finally
            {
                devices.UseTable( Devices.Table );
            }
        }

        [Fact]
        public void SetUsbModeSetsDtrByAdapterAndMode()
        {
            var ics = new SerialPort( "COM3" );
            var serial = new SerialPort( "COM10" );
            var other = new SerialPort( "COM2" );
            ics.Open();
            serial.Open();

            // COM3 (pid 000B) has DTR high in IcsMode and low in SerialMode.
            Assert.True( KoSerialSet.setUsbMode( ref ics, KoSerialSet.SerialMode.IcsMode ) );
            Assert.True( ics.DtrEnable );
            Assert.True( KoSerialSet.setUsbMode( ref ics, KoSerialSet.SerialMode.SerialMode ) );
            Assert.False( ics.DtrEnable );

            // COM10 (pid 000C) gets the reverse: DTR low in IcsMode and high in SerialMode.
            Assert.True( KoSerialSet.setUsbMode( ref serial, KoSerialSet.SerialMode.IcsMode ) );
            Assert.False( serial.DtrEnable );
            Assert.True( KoSerialSet.setUsbMode( ref serial, KoSerialSet.SerialMode.SerialMode ) );
            Assert.True( serial.DtrEnable );

            // COM2 is no ICS adapter and is never opened; the forced modes still set DTR on it,
            // but IcsMode answers false.
            Assert.True( KoSerialSet.setUsbMode( ref other, KoSerialSet.SerialMode.ForcedH ) );
            Assert.True( other.DtrEnable );
            Assert.True( KoSerialSet.setUsbMode( ref other, KoSerialSet.SerialMode.ForcedL ) );
            Assert.False( other.DtrEnable );
            Assert.False( KoSerialSet.setUsbMode( ref other, KoSerialSet.SerialMode.IcsMode ) );

            ics.Close();
            serial.Close();
        }
    }
}
