/*
 * Finds serial port devices through WMI queries of Win32_PnPEntity and matches them to COM port
 * names, vendor IDs and product IDs. getDeviceList builds the sorted device list that
 * getComPortNames, searchComName and searchVPid read. getPortDatas looks up a single port, and
 * KoSerialSet uses it to choose a DTR level for a mode. GetComPortNames is a second lister that
 * falls back to SerialPort.GetPortNames on any failure. The file's own StringComparer orders port
 * names by length first, so COM2 sorts before COM10.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace Comport
{
    public class Comport
    {
        /// <summary>
        /// Plain record for one device; every field defaults to an empty string, which lookups
        /// return when nothing is found.
        /// </summary>
        public class DevicePortDatas
        {
            public string portName = "";
            public string deviceFullName = "";
            public string deviceDescription = "";
            public string vid = "";
            public string pid = "";

            /// <summary>
            /// Sort key taken from the port number. "COM12" has length 5 and gives 12. Names
            /// shorter than 4 or longer than 6 characters, and any without a digit run starting at
            /// 1 to 9, give Int32.MaxValue so they sort last.
            /// </summary>
            public int sortPortNum
            {
                get
                {
                    int num = Int32.MaxValue;

                    if( 4 <= portName.Length && portName.Length <= 6 )
                    {

                        string pattern = @"[1-9][0-9]?[0-9]?";
                        Match checkText = Regex.Match( portName, pattern );
                        int result = -1;
                        // TryParse writes 0 on failure, overwriting the -1, so an empty match
                        // still ends at MaxValue.
                        int.TryParse( checkText.Value, out result );
                        if( 0 < result )
                        {
                            num = result;
                        }
                    }

                    return num;
                }
            }

        }

        /// <summary>
        /// Returns only entities whose Name holds COM1 to COM999 and whose Status is "OK", sorted
        /// ascending by sortPortNum.
        /// </summary>
        static public List<DevicePortDatas> getDeviceList()
        {

            List<DevicePortDatas> portFullList = new List<DevicePortDatas>();

            string findComNamePattern = "(COM[1-9][0-9]?[0-9]?)";
            string findVidPattern = "VID_[0-9A-Fa-f]{4}";
            string findPidPattern = "PID_[0-9A-Fa-f]{4}";
            string findEachPattern = "[0-9A-Fa-f]{4}";

            // Each call runs a fresh WMI query, so its cost is paid every time the list is
            // rebuilt.
            var searcher = new ManagementObjectSearcher( "Select Name, DeviceID,Description,Status from Win32_PnPEntity" );

            foreach( var managementObj in searcher.Get() )
            {
                var name = managementObj.GetPropertyValue( "Name" );
                var device_id = managementObj.GetPropertyValue( "DeviceID" );

                // not null
                if( ( name == null ) || ( device_id == null ) ) { continue; }

                string nameStr = name.ToString();
                // The first COM run in the name becomes portName, so "USB Serial Device (COM3)"
                // gives "COM3".
                Match matchComName = Regex.Match( nameStr, findComNamePattern );

                // COM
                if( matchComName.Length <= 0 ) { continue; }

                // status
                string status = managementObj.GetPropertyValue( "Status" ).ToString();
                // Devices reporting any status other than "OK" are dropped from the list.
                if( status != "OK" ) { continue; }

                var descript = managementObj.GetPropertyValue( "Description" );

                // vid and pid
                DevicePortDatas device = new DevicePortDatas();
                string strDevice_id = device_id.ToString();

                Match matchVid = Regex.Match( strDevice_id, findVidPattern );
                Match matchPid = Regex.Match( strDevice_id, findPidPattern );

                string vidText = matchVid.Value;
                string pidText = matchPid.Value;

                // A DeviceID containing "VID_1A2B&PID_3C4D" gives vid "1A2B" and pid "3C4D", with
                // case kept as written. If there is no VID_ or PID_ part, the field is an empty
                // string.
                string vid = Regex.Match( vidText, findEachPattern ).Value;
                string pid = Regex.Match( pidText, findEachPattern ).Value;
                
                // add device list
                device.deviceFullName = nameStr;
                device.deviceDescription = descript.ToString();
                device.portName = matchComName.Value;
                device.vid = vid;
                device.pid = pid;
                portFullList.Add( device );
            }//search

            //port num sort
            var sortPortFullList = from d in portFullList
                                   orderby d.sortPortNum 
                                   select d;

            // return value
            return sortPortFullList.ToList();
        }

        /// <summary>
        /// found com port
        /// </summary>
        /// <param name="deviseDescriptionName">Device name to check. Please enter the Description field obtained from Comport::getDeviceList().</param>
        /// <returns>Comm port number list of found devices.</returns>
        static public List<string> searchComName(string deviseDescriptionName)
        {

            List<string> portList = new List<string>();

            // Each call runs getDeviceList again, so the result follows its port number order.
            List<DevicePortDatas> deviceList = getDeviceList();

            foreach( DevicePortDatas d in deviceList )
            {
                // The description must match exactly, including case.
                if( deviseDescriptionName.Equals( d.deviceDescription ) )
                {
                    portList.Add( d.portName );
                }
            }

            return portList;
        }

        /// <summary>
        /// found com port
        /// </summary>
        /// <param name="vid">device Vid</param>
        /// <param name="pid">device Pid</param>
        /// <returns>Comm port number list of found devices.</returns>
        static public List<string> searchVPid(string vid, string pid)
        {
            //device list
            var deviceList = getDeviceList();

            //reutn value
            return searchVPid(vid, pid, deviceList);
        }
        /// <summary>
        /// found com port
        /// </summary>
        /// <param name="vid">device Vid</param>
        /// <param name="pid">device Pid</param>
        /// <param name="deviceList">device list</param>
        /// <returns>Comm port number list of found devices.</returns>
        static public List<string> searchVPid(string vid, string pid, List<DevicePortDatas> deviceList)
        {

            List<string> portList = new List<string>();

            foreach( DevicePortDatas d in deviceList )
            {
                // Plain string equality, so a vid of "1a2b" does not match a stored "1A2B".
                if( ( d.vid == vid ) && ( d.pid == pid ) )
                {
                    portList.Add( d.portName );
                }
            }

            return portList;
        }

        /// <summary>
        /// found com port
        /// </summary>
        /// <param name="portName">device portName</param>
        /// <returns>device port datas</returns>
        static public DevicePortDatas getPortDatas(string portName)
        {

            // Returned unchanged, with all fields empty, when the name is not a COM port or no
            // entity matches.
            DevicePortDatas device = new DevicePortDatas();

            string findComNamePattern = "(COM[1-9][0-9]?[0-9]?)";
            string findVidPattern = "VID_[0-9A-Fa-f]{4}";
            string findPidPattern = "PID_[0-9A-Fa-f]{4}";
            string findEachPattern = "[0-9A-Fa-f]{4}";

            // Wrapping "COM3" as "(COM3)" stops it from matching an entity named with "(COM30)".
            string portString = "(" + portName + ")";

            Match matchComName = Regex.Match( portString, findComNamePattern );

            // com port
            if( matchComName.Length <= 0 )
            {
                return device;
            }


            // next.
            var searcher = new ManagementObjectSearcher( "Select Name, DeviceID,Description,Status from Win32_PnPEntity" );

            foreach( var managementObj in searcher.Get() )
            {
                // not null
                var name = managementObj.GetPropertyValue( "Name" );
                var device_id = managementObj.GetPropertyValue( "DeviceID" );
                if( ( name == null ) || ( device_id == null ) ) { continue; }

                string nameStr = name.ToString();
                // Status is not checked here, unlike getDeviceList, so a device that is not "OK"
                // can still be returned.
                if( !nameStr.Contains( portString ) ) { continue; }

                // vid and pid
                string strDevice_id = device_id.ToString();

                Match matchVid = Regex.Match( strDevice_id, findVidPattern );
                Match matchPid = Regex.Match( strDevice_id, findPidPattern );

                string vidText = matchVid.Value;
                string pidText = matchPid.Value;

                string vid = Regex.Match( vidText, findEachPattern ).Value;
                string pid = Regex.Match( pidText, findEachPattern ).Value;

                // discriptin
                string descript = managementObj.GetPropertyValue( "Description" ).ToString();

                // add device list
                device.deviceFullName = nameStr;
                device.portName = portName;
                device.vid = vid;
                device.pid = pid;
                device.deviceDescription = descript;

                // Only the first matching entity is used.
                break;
            }//search

            return device;
        }

        /// <summary>
        /// found com port
        /// </summary>
        /// <param name="portName">device portName</param>
        /// <param name="deviceList">device list</param>
        /// <returns>device port datas</returns>
        static public DevicePortDatas getPortDatas(string portName, List<DevicePortDatas> deviceList)
        {
            DevicePortDatas device = new DevicePortDatas();

            foreach( DevicePortDatas d in deviceList )
            {
                if( portName == d.portName )
                {
                    // Returns the list's own element, not a copy, so changes to it show in
                    // deviceList.
                    device = d;
                    break;
                }
            }

            return device;
        }

        /// <summary>
        /// search com port device
        /// </summary>
        /// <param name="devicesTable">
        /// [out] device Description Name And con poet's device Table
        /// </param>
        /// <returns>com port</returns>
        static public string[] getComPortNames(ref Dictionary<string, string> devicesTable)
        {
            //found device
            List<DevicePortDatas> deviceList = getDeviceList();
            // return valiable
            var portNameDescriptionList = new List<string>();

            // The caller's dictionary is emptied and refilled, keyed by full device name. Two
            // devices with the same full name would make Add throw.
            devicesTable.Clear();

            foreach( DevicePortDatas d in deviceList )
            {
                portNameDescriptionList.Add( d.deviceFullName );
                devicesTable.Add( d.deviceFullName, d.portName );
            }

            return portNameDescriptionList.ToArray();
        }


        ////////////////////////////////////////////////////


        static string[] GetSortedPortNames()
        {
            List<string> comPortName = new List<string>();
            try
            {
                // Fallback source: bare port names taken from SerialPort.GetPortNames, with no
                // device names.
                string[] portNames = SerialPort.GetPortNames();
                Regex r = new Regex( @"COM\d+", RegexOptions.Singleline | RegexOptions.IgnoreCase );

                foreach( string name in portNames )
                {
                    Match m = r.Match( name );
                    if( m.Success )
                    {
                        comPortName.Add( m.Value );
                    }
                }
            }
            catch
            {
                // Any failure yields null rather than an empty array.
                return null;
            }


            string[] sortedComPortName = comPortName.ToArray();
            // This resolves to the StringComparer class in this namespace, not
            // System.StringComparer.
            var stringComparer = new StringComparer();


            // sort to com num.
            Array.Sort( sortedComPortName, stringComparer );


            return sortedComPortName;
        }

        /// <summary>
        /// debice namae to com port number
        /// </summary>
        /// <param name="name">device name</param>
        /// <returns>exe (COMn) -> ret "COMn" return string.Empty if unmatch</returns>
        static string GetComPortName(string name)
        {
            // Case-insensitive and unanchored, so the first COM run anywhere in the name is
            // returned.
            Regex r = new Regex( @"COM\d+", RegexOptions.Singleline | RegexOptions.IgnoreCase );

            // check "COMxxx"
            Match m = r.Match( name );
            if( !m.Success )
            {
                return string.Empty;
            }

            return m.Value;
        }


        /// <summary>
        /// search com port device (high spec verstion)
        /// </summary>
        /// <param name="devicesTable">
        /// [out] device Description Name And con poet's device Table
        /// </param>
        /// <returns>com port</returns>
        static public string[] GetComPortNames(ref Dictionary<string, string> devicesTable)
        {

            ManagementObjectSearcher searcher;
            searcher = new ManagementObjectSearcher( "Select Name, Status from Win32_PnPEntity" );

            if( searcher == null )
            {
                return GetSortedPortNames();
            }
            // Anchored at the end, so only names ending in "(COMn)" are kept.
            Regex regex = new Regex( @"\(COM\d+\)$" );
            Dictionary<string, string> portTable = new Dictionary<string, string>();


            foreach( ManagementObject record in searcher.Get() )
            {
                try
                {
                    //name
                    string nameStr = null;
                    try
                    {
                        nameStr = record.GetPropertyValue( "Name" ).ToString();
                    }
                    catch
                    {//none device
                        continue;
                    }

                    //COMxxx
                    if( regex.IsMatch( nameStr ) )
                    {
                        //get port.
                        string status = record.GetPropertyValue( "Status" ).ToString();
                        string eachPort = GetComPortName( nameStr );
                        if( eachPort == string.Empty )
                        {
                            // Any fallback returns bare port names and leaves devicesTable with
                            // its previous contents.
                            return GetSortedPortNames();
                        }

                        //chekck port.
                        if( status == "OK" )
                        {
                            // A repeated name makes Add throw, and the catch below then switches
                            // to the fallback list.
                            portTable.Add( nameStr, eachPort );
                        }
                        else
                        {
                            //port view NG
                        }
                    }
                }
                catch
                {
                    return GetSortedPortNames();
                }

            }//search

            //sort view list
            var portNameList = new List<string>();
            // Cleared only on this path, after the whole query succeeded.
            devicesTable.Clear();

            //sort com num -->
            portNameList.AddRange( portTable.Values );

            //sort string
            string[] sortedComPortName = portNameList.ToArray();
            var stringComparer = new StringComparer();
            //com port sort
            Array.Sort( sortedComPortName, stringComparer );

            portNameList.Clear();

            //device table -->
            for( int c = 0; c < sortedComPortName.Length; c++ )
            {
                // Rebuilds the display order from the sorted port names. With {"A
                // (COM10)":"COM10", "B (COM2)":"COM2"}, the sorted ports are COM2 and COM10, so
                // the result is "B (COM2)" then "A (COM10)".
                foreach( var pair in portTable )
                {
                    if( pair.Value == sortedComPortName[c] )
                    {
                        devicesTable.Add( pair.Key, pair.Value );
                        // Removing the pair used means two names on the same port each get their
                        // own slot; the break right after keeps the enumeration valid.
                        portTable.Remove( pair.Key );
                        portNameList.Add( pair.Key );
                        break;
                    }
                }
            }

            return portNameList.ToArray();

        }

    }//end of ComPort class





    /// <summary>
    /// KoDenshiControllerのシリアル通信設定補助
    /// </summary>
    public class KoSerialSet
    {
        /// <summary>
        /// ForcedL and ForcedH set the DTR level directly for devices whose VID and PID are not
        /// recognized.
        /// </summary>
        public enum SerialMode
        {
            /// <summary>ICSモード</summary>
            IcsMode = 0,
            /// <summary>シリアルモード</summary>
            SerialMode = 1,

            //--- ここより下は判別不能な機器向け ---
            /// <summary>LOWで固定する</summary>
            ForcedL = 0xFD,
            /// <summary>HIGHで固定する</summary>
            ForcedH = 0xFE,
        }

        /// <summary>
        /// KoDenshiController受信モードの切替を行います
        /// </summary>
        /// <param name="port">シリアルポート</param>
        /// <param name="mode">受信モードの指定</param>
        /// <returns>true=成功、false=失敗</returns>
        static public bool setUsbMode(ref SerialPort port, SerialMode mode)
        {
            //port
            string tergetPort = port.PortName;
            //comport device.
            var tergetPortDatas = Comport.getPortDatas( tergetPort );

            // forecde
            if( mode == SerialMode.ForcedH )
            {
                // Forced modes return true for any port, although the WMI lookup above has already
                // run.
                port.DtrEnable = true;
                return true;
            }
            // forece
            if( mode == SerialMode.ForcedL )
            {
                port.DtrEnable = false;
                return true;
            }

            //icsmaster = 165C:000B  / normal = 165C:000C
            if( ( tergetPortDatas.vid == "165C" ) && ( tergetPortDatas.pid == "000B" ) )
            {
                //icsmaster
                if( mode == SerialMode.IcsMode )
                {
                    // For the 000B product, IcsMode raises DTR and SerialMode lowers it.
                    port.DtrEnable = true;
                    return true;
                }

                //normal
                if( mode == SerialMode.SerialMode )
                {
                    port.DtrEnable = false;
                    return true;
                }
            }

            //icsmaster = 165C:000B  / normal = 165C:000C
            if( ( tergetPortDatas.vid == "165C" ) && ( tergetPortDatas.pid == "000C" ) )
            {
                //icsmaster
                if( mode == SerialMode.IcsMode )
                {
                    // The 000C product uses the opposite levels. Any other device or mode falls
                    // through to return false and leaves DtrEnable unchanged.
                    port.DtrEnable = false;
                    return true;
                }

                //normal
                if( mode == SerialMode.SerialMode )
                {
                    port.DtrEnable = true;
                    return true;
                }
            }

            //faile
            return false;
        }//--- setUsbMode ---

    }


    //stringのソートのために使う定義。"COMx"より"COMxx"のほうが大なら見つかったシリアルポート一覧に欠落が発生する
    public class StringComparer : System.Collections.IComparer
    {
        /// <summary>
        /// Both arguments must be non-null strings; anything else throws on the cast or on Length.
        /// </summary>
        public int Compare(object x, object y)
        {
            string str1 = (string)x;
            string str2 = (string)y;

            if( str1.Length == str2.Length )
            {
                return ( String.Compare( str1, str2 ) );
            }

            // A shorter string sorts first, so "COM9" comes before "COM10" even though text order
            // would put it after.
            return str1.Length - str2.Length;
        }
    }
}
