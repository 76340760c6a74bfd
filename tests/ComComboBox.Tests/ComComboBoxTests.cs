/*
 * Drives a ComComboBox on a shown form through the same drop-down open and close handlers that a
 * person's clicks reach, then checks the port state, the listed items and any message boxes
 * against the Win32_PnPEntity table and ptys of the Devices fixture. xUnit builds a new instance
 * for each test, so each test gets its own form and SerialPort, and Dispose closes both
 * afterwards. The shared "Devices" collection keeps these tests from running alongside
 * ComportTests.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ComComboBox.Tests
{
    [Collection( "Devices" )]
    public class ComComboBoxTests : IDisposable
    {
        /// <summary>
        /// a ComComboBox whose drop-down the test opens and closes as a person does
        /// </summary>
        private class DroppedComComboBox : ComComboBox
        {
            public DroppedComComboBox() { }
            public DroppedComComboBox(SerialPort serialPort) : base( serialPort ) { }

            /// <summary>
            /// Calling the protected handler directly runs the box's own drop-down work; the tests
            /// expect it to close the port and refill the items.
            /// </summary>
            public void DropDownOpen() { OnDropDown( EventArgs.Empty ); }

            /// <summary>
            /// closes the drop-down, and each message box that it shows; returns those boxes' texts
            /// </summary>
            public List<string> DropDownClose()
            {
                var texts = new List<string>();
                var timer = new Timer { Interval = 100 };
                // A Forms timer only ticks while a message loop runs, and a modal message box runs
                // its own loop, so this handler fires while a box is up and closes it.
                timer.Tick += (sender, e) =>
                {
                    // ToList copies the modal forms first, because closing one changes
                    // Application.OpenForms during the loop.
                    foreach( Form box in Application.OpenForms.Cast<Form>().Where( f => f.Modal ).ToList() )
                    {
                        // The box's non-public instance string fields are joined, so its message
                        // text is among them for the Contains checks.
                        texts.Add( string.Join( "\n", box.GetType().GetFields( BindingFlags.Instance | BindingFlags.NonPublic ).Select( f => f.GetValue( box ) ).OfType<string>() ) );
                        box.Close();
                    }
                };
                timer.Start();
                OnDropDownClosed( EventArgs.Empty );
                // When no box was shown the list stays empty, which is what the Assert.Empty
                // checks expect.
                timer.Dispose();
                return texts;
            }
        }

        private Form form = new Form();
        private SerialPort port = new SerialPort();

        private DroppedComComboBox OnForm(DroppedComComboBox comComboBox)
        {
            // The box is placed on the test's own form, which is shown before the box is used.
            form.Controls.Add( comComboBox );
            form.Show();
            return comComboBox;
        }

        public void Dispose()
        {
            port.Close();
            form.Dispose();
        }

        [Fact]
        public void DropDownClosesThePortAndListsTheDevices()
        {
            port.PortName = "COM3";
            // COM3 opens because the fixture links a pty under that name in the working directory.
            port.Open();
            DroppedComComboBox comComboBox = OnForm( new DroppedComComboBox( port ) );

            comComboBox.DropDownOpen();

            Assert.False( port.IsOpen );
            // Disconect comes first, then the devices' full names by port number; COM4, COM5 and
            // the two non-port entities from the table are left out.
            Assert.Equal( new[] { "Disconect", "Communications Port (COM2)", "ICS USB adapter (COM3)", "ICS USB adapter (COM10)" }, comComboBox.Items.Cast<string>() );
            Assert.Equal( TextRenderer.MeasureText( "Communications Port (COM2)", comComboBox.Font ).Width, comComboBox.DropDownWidth );

            // Without a port, the list holds only Disconect and has it selected.
            DroppedComComboBox noPort = OnForm( new DroppedComComboBox() );
            noPort.DropDownOpen();

            Assert.Equal( new[] { "Disconect" }, noPort.Items.Cast<string>() );
            Assert.Equal( 0, noPort.SelectedIndex );
        }

        [Fact]
        public void ChoosingADeviceOpensItsPortToCheckIt()
        {
            DroppedComComboBox comComboBox = OnForm( new DroppedComComboBox() );
            // The port is given after construction here rather than through the constructor.
            comComboBox.setComSerialPort( port );
            int raised = 0;
            comComboBox.DropDownClosedAfter += (sender, e) => raised++;

            comComboBox.DropDownOpen();
            comComboBox.SelectedItem = "ICS USB adapter (COM3)";

            // Without autoComOpenFlag, choosing a device only sets PortName: the port stays closed
            // and DropDownClosedAfter is not raised.
            Assert.Empty( comComboBox.DropDownClose() );
            Assert.Equal( "COM3", port.PortName );
            Assert.False( port.IsOpen );
            Assert.Equal( 0, raised );

            // With the flag set, choosing COM10 opens it and raises DropDownClosedAfter exactly
            // once.
            comComboBox.autoComOpenFlag = true;
            comComboBox.DropDownOpen();
            comComboBox.SelectedItem = "ICS USB adapter (COM10)";

            Assert.Empty( comComboBox.DropDownClose() );
            Assert.Equal( "COM10", port.PortName );
            Assert.True( port.IsOpen );
            Assert.Equal( 1, raised );
        }

        [Fact]
        public void DisconectAndComCloseFuncCloseThePort()
        {
            DroppedComComboBox comComboBox = OnForm( new DroppedComComboBox( port ) { autoComOpenFlag = true } );
            comComboBox.DropDownOpen();
            comComboBox.SelectedItem = "ICS USB adapter (COM3)";
            comComboBox.DropDownClose();
            Assert.True( port.IsOpen );

            // Choosing Disconect closes the open port.
            comComboBox.SelectedItem = "Disconect";
            comComboBox.DropDownClose();
            Assert.False( port.IsOpen );

            comComboBox.SelectedItem = "ICS USB adapter (COM3)";
            comComboBox.DropDownClose();
            Assert.True( port.IsOpen );

            // comCloseFunc both closes the port and moves the selection back to Disconect at index
            // 0.
            comComboBox.comCloseFunc();
            Assert.Equal( 0, comComboBox.SelectedIndex );
            Assert.False( port.IsOpen );
        }

        [Fact]
        public void NoChoiceOrAPortThatWontOpenShowsABoxAndDisconects()
        {
            DroppedComComboBox comComboBox = OnForm( new DroppedComComboBox( port ) );
            comComboBox.DropDownOpen();
            // Index -1 means no item is chosen, which brings up a box and a fall back to
            // Disconect.
            comComboBox.SelectedIndex = -1;

            Assert.Contains( "Please serect device", comComboBox.DropDownClose().Single() );
            Assert.Equal( 0, comComboBox.SelectedIndex );

            // COM2 has no pty
            comComboBox.SelectedItem = "Communications Port (COM2)";

            Assert.Contains( "Device not open", comComboBox.DropDownClose().Single() );
            Assert.Equal( 0, comComboBox.SelectedIndex );
            Assert.False( port.IsOpen );
        }
    }
}
