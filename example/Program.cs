using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// a form with a ComComboBox that opens the chosen device's port
        /// </summary>
        [STAThread]
        static void Main()
        {
            var form = new Form();
            var serialPort = new SerialPort();
            var comComboBox = new ComComboBox.ComComboBox( serialPort );

            // Without this flag a chosen device's port is only named, not opened, and
            // DropDownClosedAfter is not raised, so the title never changes.
            comComboBox.autoComOpenFlag = true;
            comComboBox.Width = 250;

            // the list closes the port, a chosen device opens it
            form.Text = "No port open";
            comComboBox.DropDown += (sender, e) => form.Text = "No port open";
            comComboBox.DropDownClosedAfter += (sender, e) => form.Text = serialPort.PortName + " open";

            form.Controls.Add( comComboBox );
            Application.Run( form );
        }
    }
}
