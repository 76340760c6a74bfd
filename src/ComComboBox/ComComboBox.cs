/*
 * A ComboBox that lists the machine's serial devices and binds the chosen one to an attached
 * SerialPort. Each time the list opens it is rebuilt from Comport.getComPortNames, which also
 * refills comDevices with display name to port name pairs, and the drop-down is widened to fit the
 * longest entry. When the list closes, the chosen name is looked up to set PortName and the port
 * is opened as a test. The port is then closed again unless autoComOpenFlag is set, in which case
 * it stays open and DropDownClosedAfter is raised.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using System.IO.Ports;
using Comport;

namespace ComComboBox
{
    public class ComComboBox : ComboBox
    {

        /// <summary>
        /// Port that the selection drives; it may be null, in which case the box only ever shows
        /// and selects the disconnect entry.
        /// </summary>
        private SerialPort comComPort;

        private void initComComboBox()
        {

            // edit pattern
            this.DropDownStyle = ComboBoxStyle.DropDownList;

            // Index 0 is always the disconnect entry; both handlers treat SelectedIndex 0 as a
            // request to close the port.
            this.Items.Add( "Disconect" );

            ///event.
            this.DropDown += comComboBox_DropDown;
            this.DropDownClosed += comComboBox_DropDownClosed;
        }

        public ComComboBox()
        {
            initComComboBox();
        }


        //===============================
        //===============================


        /// <summary>
        /// 対応してるSerialPortをセットする
        /// </summary>
        /// <param name="serialPort"></param>
        public ComComboBox(SerialPort serialPort)
        {
            comComPort = serialPort;
            initComComboBox();
        }

        /// <summary>
        /// 対応してるSerialPortをセットする
        /// </summary>
        /// <param name="serialPort"></param>
        public void setComSerialPort(SerialPort serialPort)
        {
            comComPort = serialPort;
        }



        /// <summary>
        /// Display name to port name, for example a full device name mapped to "COM3"; it is
        /// cleared and refilled by getComPortNames on every drop-down.
        /// </summary>
        Dictionary<string, string> comDevices = new Dictionary<string, string>();


        /// <summary>
        /// 寸法入りドロップボックスが表示・シリアルポートのリスト更新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comComboBox_DropDown(object sender, EventArgs e)
        {
            //Items.Clear()
            this.Items.Clear();


            this.Items.Add( "Disconect" );

            if( comComPort == null )
            {
                this.SelectedIndex = 0;
                return;
            }
            // Closing first matters because SerialPort rejects a PortName change while open, and
            // the close handler sets PortName next.
            comComPort.Close();


            // sereach com port
            this.Items.AddRange( Comport.Comport.getComPortNames( ref comDevices ) );


            // chenge drop met size
            Font fnt = this.Font;
            Size sz;
            int max = 0;

            // Widest rendered text wins, so entries measuring 80 and 140 pixels give a
            // DropDownWidth of 140.
            foreach( var i in this.Items )
            {
                sz = TextRenderer.MeasureText( i.ToString(), fnt );
                if( max < sz.Width )
                {
                    max = sz.Width;
                }
            }
            this.DropDownWidth = max;
        }


        /// <summary>
        /// Shared reset path: select the disconnect entry and close the port if one is set.
        /// </summary>
        private void setDropDownClosedErrer()
        {
            this.SelectedIndex = 0;
            comComPort?.Close();
        }


        public void comCloseFunc()
        {
            setDropDownClosedErrer();
        }


        /// <summary>
        /// 寸法入りドロップダウンが閉じた際の処理(シリアルポートの更新)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if( comComPort == null )
            {
                this.SelectedIndex = 0;
                return;
            }

            if( this.SelectedIndex == 0 )
            {
                //close
                setDropDownClosedErrer();
                return;
            }


            //設定しておいた文字列の変更
            try
            {
                // A null SelectedItem or a name missing from comDevices both throw here and land
                // in the catch below.
                string selectDevice = this.SelectedItem.ToString();

                comComPort.PortName = comDevices[selectDevice];
            }
            catch
            {
                MessageBox.Show( "Please serect device", "ERRER", MessageBoxButtons.OK, MessageBoxIcon.Hand );

                setDropDownClosedErrer();
                return;
            }

            //Openできるかの確認のためのOpen
            try
            {
                // The test open throws if the device is busy or gone, which resets the box to
                // disconnect.
                comComPort.Open();
            }
            catch
            {
                //close
                MessageBox.Show( "Device not open" );
                setDropDownClosedErrer();
                return;
            }

            //Openしたのを元に戻すためCloseする(Openできるかだけの確認)
            if( !autoComOpenFlag )
            {
                comComPort.Close();
            }
            else
            {
                //onclosed event.
                OnDropDownClosedAfter( e );
            }
        }

        // fcom port open
        public bool autoComOpenFlag { get; set; }


        // ---- event ----

        public event EventHandler DropDownClosedAfter;
        /// <summary>
        /// Raised only after a successful open with autoComOpenFlag set, so handlers receive an
        /// already open port.
        /// </summary>
        protected virtual void OnDropDownClosedAfter(EventArgs e)
        {
            DropDownClosedAfter?.Invoke( this, e );
        }

    }

}
