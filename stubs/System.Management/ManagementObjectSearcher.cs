// Stand-in for WMI's System.Management, which Mono does not implement (see README.md).
// It answers "Select <properties> from Win32_PnPEntity" from the table in the file named by
// the environment variable WIN32_PNPENTITY: tab-separated, its first line the property names,
// one entity a line, an empty cell read as null.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// A missing property throws KeyNotFoundException in this stub, where WMI's
        /// GetPropertyValue throws ManagementException.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            // a property that the query did not select is not found, as in WMI
            return properties[propertyName];
        }
    }

    public class ManagementObjectSearcher
    {
        private string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            var objects = new List<ManagementObject>();

            Match query = Regex.Match( queryString, @"^\s*select\s+(.+?)\s+from\s+Win32_PnPEntity\s*$", RegexOptions.IgnoreCase );
            if( !query.Success )
            {
                throw new ArgumentException( "Only a Win32_PnPEntity query is answered: " + queryString );
            }
            string[] selected = query.Groups[1].Value.Split( ',' ).Select( p => p.Trim() ).ToArray();

            // no table, no entities
            string tablePath = Environment.GetEnvironmentVariable( "WIN32_PNPENTITY" );
            if( tablePath == null )
            {
                return objects;
            }

            string[] lines = File.ReadAllLines( tablePath );
            string[] names = lines[0].Split( '\t' );

            foreach( string line in lines.Skip( 1 ).Where( l => l.Trim() != "" ) )
            {
                string[] cells = line.Split( '\t' );
                var properties = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );

                for( int i = 0; i < names.Length; i++ )
                {
                    if( selected.Contains( "*" ) || selected.Contains( names[i], StringComparer.OrdinalIgnoreCase ) )
                    {
                        properties[names[i]] = ( i < cells.Length && cells[i] != "" ) ? cells[i] : null;
                    }
                }
                objects.Add( new ManagementObject( properties ) );
            }

            return objects;
        }
    }
}
