using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tests.Support
{
  // Test data made at run time, the checksums to check formats against, zips of one entry, and the outside tools.
  internal static class CompressionData
  {
    private static readonly string[] Words = { "deflate ", "window ", "the ", "length ", "distance ", "Huffman ", "block ", "zlib\n", "literal ", "64K " };

    // Text-like data with random stretches, long runs of one byte, and repeats from near (under 32K)
    // and far (32K to 64K) back, so that long lengths and the Deflate64 distances occur.
    public static byte[] Make( int size, int seed )
    {
      Random random = new Random( seed );
      byte[] data = new byte[ size ];
      int i = 0;

      while( i < size )
      {
        int kind = random.Next( 10 );
        int count;

        if( kind < 5 )
        {
          byte[] word = Encoding.ASCII.GetBytes( Words[ random.Next( Words.Length ) ] );
          count = Math.Min( word.Length, size - i );
          Array.Copy( word, 0, data, i, count );
        }
        else if( kind < 7 )
        {
          count = Math.Min( random.Next( 1, 300 ), size - i );
          for( int j = 0; j < count; j++ )
            data[ i + j ] = ( byte )random.Next( 256 );
        }
        else if( kind < 8 )
        {
          count = Math.Min( random.Next( 100, 5000 ), size - i );
          byte value = ( byte )random.Next( 256 );
          for( int j = 0; j < count; j++ )
            data[ i + j ] = value;
        }
        else
        {
          int distance = ( kind == 8 ) ? random.Next( 1, 32768 ) : random.Next( 32768, 65537 );
          count = ( i < distance ) ? 0 : Math.Min( random.Next( 3, 1500 ), size - i );
          for( int j = 0; j < count; j++ )
            data[ i + j ] = data[ i + j - distance ];
        }

        i += count;
      }

      return data;
    }

    public static uint Crc32( byte[] data )
    {
      uint crc = 0xffffffff;
      foreach( byte b in data )
      {
        crc ^= b;
        for( int k = 0; k < 8; k++ )
          crc = ( ( crc & 1 ) != 0 ) ? ( crc >> 1 ) ^ 0xedb88320 : crc >> 1;
      }
      return ~crc;
    }

    public static uint Adler32( byte[] data )
    {
      uint a = 1, b = 0;
      foreach( byte value in data )
      {
        a = ( a + value ) % 65521;
        b = ( b + a ) % 65521;
      }
      return ( b << 16 ) | a;
    }

    public static byte[] ReadAll( Stream stream )
    {
      MemoryStream output = new MemoryStream();
      byte[] buffer = new byte[ 10007 ];
      int read;

      while( ( read = stream.Read( buffer, 0, buffer.Length ) ) > 0 )
        output.Write( buffer, 0, read );

      return output.ToArray();
    }

    // Runs an outside tool in folder and returns its standard output; a failure fails the test.
    public static byte[] Run( string folder, string fileName, string arguments )
    {
      ProcessStartInfo info = new ProcessStartInfo( fileName, arguments );
      info.WorkingDirectory = folder;
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.RedirectStandardError = true;

      using( Process process = Process.Start( info ) )
      {
        StringBuilder error = new StringBuilder();
        process.ErrorDataReceived += ( sender, e ) => { if( e.Data != null ) error.AppendLine( e.Data ); };
        process.BeginErrorReadLine();

        byte[] output = ReadAll( process.StandardOutput.BaseStream );
        process.WaitForExit();

        if( process.ExitCode != 0 )
          throw new InvalidOperationException( fileName + " " + arguments + " failed: " + error );

        return output;
      }
    }

    public static string NewFolder()
    {
      string folder = Path.Combine( Path.GetTempPath(), "xceed-compression-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( folder );
      return folder;
    }

    // A zip file holding one entry, for a tool to extract.
    public static byte[] ZipOfOneEntry( string name, ushort method, ushort flags, byte[] data, byte[] compressed )
    {
      MemoryStream zip = new MemoryStream();
      BinaryWriter writer = new BinaryWriter( zip );
      byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes( name );
      uint crc = Crc32( data );

      writer.Write( 0x04034b50u );
      WriteEntryFields( writer, method, flags, crc, compressed.Length, data.Length, nameBytes.Length );
      writer.Write( nameBytes );
      writer.Write( compressed );

      long centralOffset = zip.Position;
      writer.Write( 0x02014b50u );
      writer.Write( ( ushort )21 );
      WriteEntryFields( writer, method, flags, crc, compressed.Length, data.Length, nameBytes.Length );
      writer.Write( new byte[ 14 ] );   // comment length, disk, attributes, offset of the local header (0)
      writer.Write( nameBytes );
      long centralSize = zip.Position - centralOffset;

      writer.Write( 0x06054b50u );
      writer.Write( 0u );
      writer.Write( ( ushort )1 );
      writer.Write( ( ushort )1 );
      writer.Write( ( uint )centralSize );
      writer.Write( ( uint )centralOffset );
      writer.Write( ( ushort )0 );
      writer.Flush();

      return zip.ToArray();
    }

    private static void WriteEntryFields( BinaryWriter writer, ushort method, ushort flags, uint crc, int compressedSize, int size, int nameLength )
    {
      writer.Write( ( ushort )21 );     // version needed to extract
      writer.Write( flags );
      writer.Write( method );
      writer.Write( 0x21u );            // time and date: 1980-01-01
      writer.Write( crc );
      writer.Write( compressedSize );
      writer.Write( size );
      writer.Write( ( ushort )nameLength );
      writer.Write( ( ushort )0 );      // extra field length
    }
  }
}
