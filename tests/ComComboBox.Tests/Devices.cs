/*
 * Sets up, once for the Devices collection, a temporary working directory holding the WMI table
 * file and socat ptys linked there as COM3 and COM10. The constructor makes that directory current
 * before starting socat, so each link lands in it, and waits for each link to appear. Dispose
 * kills the ptys, restores the earlier directory and deletes the temporary one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ComComboBox.Tests
{
    /// <summary>
    /// the tests' devices: a Win32_PnPEntity table for WMI, and a socat pty as COM3 and COM10
    /// in the working directory (COM2 has none, so it does not open)
    /// </summary>
    public class Devices : IDisposable
    {
        public const string Header = "Name\tDeviceID\tDescription\tStatus\n";
        /// <summary>
        /// COM4's Error status, COM5's empty DeviceID, the unnamed entity and the entity whose name
        /// has no COM port are each a case the queries must skip.
        /// </summary>
        public const string Table = Header +
            "ICS USB adapter (COM10)\tUSB\\VID_165C&PID_000C\\2\tICS USB adapter\tOK\n" +
            "ICS USB adapter (COM3)\tUSB\\VID_165C&PID_000B\\1\tICS USB adapter\tOK\n" +
            "Communications Port (COM2)\tACPI\\PNP0501\\1\tCommunications Port\tOK\n" +
            "Broken device (COM4)\tUSB\\VID_1234&PID_5678\\3\tBroken device\tError\n" +
            "No id (COM5)\t\tNo id\tOK\n" +
            "\tROOT\\UNKNOWN\\0000\tNo name\tOK\n" +
            "USB Input Device\tUSB\\VID_046D&PID_C31C\\4\tUSB Input Device\tOK\n";

        private string directory = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory from
        /// before the switch.
        /// </summary>
        private string oldDirectory = Environment.CurrentDirectory;
        private List<Process> ptys = new List<Process>();

        public Devices()
        {
            Directory.CreateDirectory( directory );
            Environment.CurrentDirectory = directory;
            UseTable( Table );

            foreach( string port in new[] { "COM3", "COM10" } )
            {
                // socat links one end of a pty pair under the port's name in the current
                // directory.
                ptys.Add( Process.Start( new ProcessStartInfo( "socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0" ) { UseShellExecute = false } ) );
                // It waits at most 100 × 50 ms = 5 s for the link, then carries on even if the
                // link never appeared.
                for( int wait = 0; wait < 100 && !File.Exists( port ); wait++ )
                {
                    Thread.Sleep( 50 );
                }
            }
        }

        /// <summary>
        /// lets WMI answer from this table
        /// </summary>
        public void UseTable(string table)
        {
            // The file is written relative to the current directory, but the variable holds an
            // absolute path, so lookups still work from another directory.
            File.WriteAllText( "Win32_PnPEntity.tsv", table );
            Environment.SetEnvironmentVariable( "WIN32_PNPENTITY", Path.Combine( directory, "Win32_PnPEntity.tsv" ) );
        }

        public void Dispose()
        {
            // The ptys are stopped and the old directory restored before deletion, so the
            // directory being deleted is no longer current.
            ptys.ForEach( pty => pty.Kill() );
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete( directory, true );
        }
    }

    [CollectionDefinition( "Devices" )]
    public class DevicesCollection : ICollectionFixture<Devices> { }
}
