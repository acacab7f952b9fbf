/*
 * Tests the streaming ZipWriter and ZipReader against each other and against the zip, unzip and 7z
 * tools. Write emits a deflated 200 KB item and a small stored one through a stream that cannot
 * seek. Read pulls the items back the same way into a dictionary keyed by names separated with
 * '/'. The last test drives the InvalidPassword event: once it supplies the right password, and
 * once it aborts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Tests.Zip;
using Xceed.Compression;
using Xceed.Zip;
using Xceed.Zip.ReaderWriter;
using Xunit;

namespace Tests.ZipFeatures
{
  [Collection( "Zip" )]
  public class ReaderWriterTests : IDisposable
  {
    private readonly ZipTestFolder m_folder = new ZipTestFolder();

    public void Dispose()
    {
      m_folder.Dispose();
    }

    // A stream that can only be written to, as a network stream.
    private class ForwardOnlyStream : Stream
    {
      private readonly Stream m_inner;
      public ForwardOnlyStream( Stream inner ) { m_inner = inner; }
      public override bool CanRead { get { return m_inner.CanRead; } }
      /// <summary>
      /// The stream reports that it cannot seek, and Length, Position, Seek and SetLength all throw
      /// NotSupportedException, so writer and reader must work in one pass. Reads and writes go
      /// straight to the inner stream.
      /// </summary>
      public override bool CanSeek { get { return false; } }
      public override bool CanWrite { get { return m_inner.CanWrite; } }
      public override long Length { get { throw new NotSupportedException(); } }
      public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
      public override void Flush() { m_inner.Flush(); }
      public override int Read( byte[] buffer, int offset, int count ) { return m_inner.Read( buffer, offset, count ); }
      public override long Seek( long offset, SeekOrigin origin ) { throw new NotSupportedException(); }
      public override void SetLength( long value ) { throw new NotSupportedException(); }
      public override void Write( byte[] buffer, int offset, int count ) { m_inner.Write( buffer, offset, count ); }
      /// <summary>
      /// Disposing the wrapper disposes the inner stream, and the CanWrite and CanRead checks in
      /// the first test rely on this.
      /// </summary>
      protected override void Dispose( bool disposing ) { if( disposing ) m_inner.Dispose(); base.Dispose( disposing ); }
    }

    private static byte[] Big()
    {
      StringBuilder text = new StringBuilder();
      // The loop stops once the text reaches 200000 characters. Lines run from "record 0" to
      // "record 112" and then repeat, so the data compresses well. Because the text is ASCII, the
      // byte count equals the character count.
      for( int i = 0; text.Length < 200000; i++ )
        text.Append( "record " ).Append( i % 113 ).Append( '\n' );
      return Encoding.ASCII.GetBytes( text.ToString() );
    }

    private static void Write( Stream output, EncryptionMethod method, string password )
    {
      using( ZipWriter writer = new ZipWriter( new ForwardOnlyStream( output ) ) )
      {
        writer.WriteItemLocalHeader( new ZipItemLocalHeader( "big.txt", CompressionMethod.Deflated, CompressionLevel.Normal, method, password ) );
        writer.WriteItemData( Big() );
        writer.WriteItemLocalHeader( new ZipItemLocalHeader( "dir/small.txt", CompressionMethod.Stored, CompressionLevel.None, method, password ) );
        // The second item's data goes through GetItemDataStream instead of WriteItemData, and the
        // using closes that stream before CloseZipFile ends the archive.
        using( Stream data = writer.GetItemDataStream() )
          data.Write( Encoding.ASCII.GetBytes( "small" ), 0, 5 );
        writer.CloseZipFile();
      }
    }

    private static Dictionary<string, byte[]> Read( Stream input, string password )
    {
      Dictionary<string, byte[]> items = new Dictionary<string, byte[]>();
      using( ZipReader reader = new ZipReader( new ForwardOnlyStream( input ), password ) )
      {
        ZipItemLocalHeader header;
        // ReadItemLocalHeader returns null after the last item. Each item's data is copied out
        // before the next header is asked for, and ReadEndHeader comes only after the loop.
        while( ( header = reader.ReadItemLocalHeader() ) != null )
        {
          MemoryStream data = new MemoryStream();
          reader.ReadItemData( data );
          // Names come back with the platform's separators and a leading one, so on Windows
          // "\dir\small.txt" becomes "dir/small.txt". Add throws if two items map to the same key.
          items.Add( header.FileName.TrimStart( Path.DirectorySeparatorChar ).Replace( Path.DirectorySeparatorChar, '/' ), data.ToArray() );
        }
        reader.ReadEndHeader();
      }
      return items;
    }

    [Theory]
    [InlineData( EncryptionMethod.Compatible, "" )]
    [InlineData( EncryptionMethod.Compatible, "pw" )]
    [InlineData( EncryptionMethod.WinZipAes, "pw" )]
    public void WriterStreamsAZipThatReaderAndToolsRead( EncryptionMethod method, string password )
    {
      MemoryStream zip = new MemoryStream();
      Write( zip, method, password );
      // The wrapper disposes the stream it wraps, so a writable MemoryStream here shows that
      // ZipWriter left open the stream it was given. The CanRead check below does the same for
      // ZipReader.
      Assert.True( zip.CanWrite );

      MemoryStream input = new MemoryStream( zip.ToArray() );
      Dictionary<string, byte[]> items = Read( input, password );
      Assert.True( input.CanRead );
      Assert.Equal( Big(), items[ "big.txt" ] );
      Assert.Equal( "small", Encoding.ASCII.GetString( items[ "dir/small.txt" ] ) );

      string zipPath = m_folder.Path( "streamed.zip" );
      File.WriteAllBytes( zipPath, zip.ToArray() );
      string output;
      // With an empty password, "x" is passed so that -p always has a value. Only that case also
      // goes to unzip, whose test is given no password.
      Assert.True( m_folder.Run( "7z", "t -p" + ( password.Length > 0 ? password : "x" ) + " \"" + zipPath + "\"", out output ) == 0, output );
      if( password.Length == 0 )
        Assert.True( m_folder.Run( "unzip", "-t \"" + zipPath + "\"", out output ) == 0, output );
    }

    [Fact]
    public void ReaderReadsWhatZipMakes()
    {
      string source = m_folder.MakeTree();
      string output;
      // Info-ZIP's zip runs in the test folder, so item names start with "src/", matching the keys
      // below.
      Assert.True( m_folder.Run( "zip", "-r -q made.zip src", out output ) == 0, output );

      Dictionary<string, byte[]> items;
      using( FileStream input = File.OpenRead( m_folder.Path( "made.zip" ) ) )
        items = Read( input, string.Empty );

      Assert.Equal( File.ReadAllBytes( Path.Combine( source, "big.txt" ) ), items[ "src/big.txt" ] );
      Assert.Equal( "delta", Encoding.ASCII.GetString( items[ "src/sub/deep/d.txt" ] ) );
    }

    [Fact]
    public void InvalidPasswordEventGivesANewPasswordOrAborts()
    {
      MemoryStream zip = new MemoryStream();
      Write( zip, EncryptionMethod.WinZipAes, "right" );

      List<string> asked = new List<string>();
      using( ZipReader reader = new ZipReader( new MemoryStream( zip.ToArray() ), "wrong" ) )
      {
        reader.InvalidPassword += ( sender, e ) => { asked.Add( e.ZipItemLocalHeader.FileName ); e.NewPassword = "right"; };
        reader.ReadItemLocalHeader();
        MemoryStream data = new MemoryStream();
        reader.ReadItemData( data );
        Assert.Equal( Big(), data.ToArray() );
      }
      // The handler ran just once, for the first item only, and its name carries a leading
      // separator.
      Assert.Equal( new[] { Path.DirectorySeparatorChar + "big.txt" }, asked );

      using( ZipReader reader = new ZipReader( new MemoryStream( zip.ToArray() ), "wrong" ) )
      {
        reader.InvalidPassword += ( sender, e ) => e.Abort = true;
        // With Abort set, reading the header itself fails with ZipReaderException.
        Assert.Throws<ZipReaderException>( () => reader.ReadItemLocalHeader() );
      }
    }
  }
}
