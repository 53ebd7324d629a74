/*
 * Converts byte arrays to and from space-separated two-digit hexadecimal text, and defines the
 * routed event arguments that report which connection type was opened. The two conversions
 * round-trip: bytes 0x0A and 0xFF become "0A FF" and parse back to the same two bytes.
 */
using System;
using System.Text;
using System.Windows;
using TextBox = System.Windows.Controls.TextBox;

namespace ZentaVan
{
    public class Utils
    {
        public static string BytesToHex( byte[] bytes )
        {
            if( bytes == null || bytes.Length == 0 )
                return string.Empty;

            // The capacity is exact: two characters per byte plus one separator between
            // neighbours, so 3 bytes need 8 characters. The empty-input return above keeps it from
            // going negative.
            StringBuilder sb = new StringBuilder( bytes.Length * 3 - 1 );

            for( int i = 0; i < bytes.Length; i++ )
            {
                if( i > 0 )
                    sb.Append( ' ' );

                sb.Append( bytes[ i ].ToString( "X2" ) );
            }

            return sb.ToString();
        }

        public static byte[] HexToBytes( string hexString )
        {
            if( hexString == null || hexString.Length == 0 )
                return Array.Empty<byte>();

            // Repeated spaces are skipped, so "0A  FF" still gives two bytes. Convert.ToByte
            // throws FormatException on a non-hex token and OverflowException on a value above FF.
            string[] hexValues = hexString.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
            byte[] bytes = new byte[ hexValues.Length ];

            for( int i = 0; i < hexValues.Length; i++ )
            {
                bytes[ i ] = Convert.ToByte( hexValues[ i ], 16 );
            }

            return bytes;
        }
    }
    public class ConnectedEventArgs : RoutedEventArgs
    {
        public ConnectionType ConnectionType { get; }

        public ConnectedEventArgs( RoutedEvent routedEvent, object source, ConnectionType connectionType )
            : base( routedEvent, source )
        {
            ConnectionType = connectionType;
        }
    }
}
