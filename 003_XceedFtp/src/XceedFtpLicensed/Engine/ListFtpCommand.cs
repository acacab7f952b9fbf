using System;
using System.IO;
using System.Text;
using Xceed.Ftp;
using Xceed.Utils.Text;


namespace Xceed.Ftp.Engine
{
  /// <summary>
  /// Sends LIST, NLST or MLSD and collects the data channel output in Lines, one string per line.
  /// </summary>
  internal class ListFtpCommand : FtpDataConsumerCommand
  {
    private bool                  m_namesOnly;
    private ListingMethod         m_listingMethod;

    private string                m_pathName      = string.Empty;
    private StringList            m_lines         = new StringList( true, true );

    public ListFtpCommand( string pathName, ListingMethod listingMethod, bool namesOnly )
      : base()
    {
      // MLSD has no names-only form, so that pairing is refused here rather than when the command
      // text is built.
      if( ( namesOnly == true ) && ( listingMethod == ListingMethod.MachineFormat ) )
        throw new FtpInternalException( "Name only listing is not supported with MachineListing method" );

      // A null path becomes empty, and the verb is then sent with no argument.
      if( pathName == null )
        m_pathName = string.Empty;
      else
        m_pathName = pathName;
      m_listingMethod = listingMethod;
      m_namesOnly = namesOnly;
    }

    protected ListFtpCommand( ListFtpCommand template )
      : base( template )
    {
      m_listingMethod = template.m_listingMethod;
      m_namesOnly     = template.m_namesOnly;
      m_pathName      = template.m_pathName;
    }

    public StringList Lines
    {
      get
      {
        return m_lines;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new ListFtpCommand( this );
    }

    public override string ToString()
    {
      string command;

      switch( m_listingMethod )
      {
        case ListingMethod.Standard:
          command = m_namesOnly ? "NLST" : "LIST";
          break;

        case ListingMethod.MachineFormat:
          command = "MLSD";
          break;

        default:
          throw new FtpInternalException( "Unexpected listing format" );
      }

      // e.g. "LIST /pub" with a path, or plain "LIST" without one.
      if( m_pathName.Length > 0 )
        command = command + " " + m_pathName;

      return command;
    }

    protected override bool ProcessData( Stream dataStream )
    {
      try
      {
        FtpCommandAsyncResult asyncResult = this.AsyncResult;

        // Do NOT use a using(x) block, since the MemoryStream's contents
        // will be cleared by the underlying TransientStream's Close().
        MemoryStream
          memoryStream = new System.IO.MemoryStream();

        Stream
          transientStream = new Utils.Streams.TransientStream( memoryStream );

        // Failures inside this block are passed to the async result instead of being thrown, and
        // the method still returns true. Lines then keeps its earlier value.
        try
        {
          this.CopyStream( dataStream, transientStream, null );

          memoryStream.Seek( 0, System.IO.SeekOrigin.Begin );

          using( StreamReader reader = new StreamReader( memoryStream, this.CommandChannel.Engine.Encoding ) )
          {
            StringList list = new StringList();
            string line = null;

            // ReadLine splits on CR, LF or CRLF, and a final line terminator yields no extra empty
            // entry.
            while( ( line = reader.ReadLine() ) != null )
            {
              list.AddOne( line );
            }

            list.Freeze();
            // The list is frozen before it replaces m_lines, so Lines is only ever swapped for a
            // complete list.
            m_lines = list;
          }
        }
        catch( FtpException ex )
        {
          if( asyncResult != null )
            asyncResult.Complete( ex, null );
        }
        catch( Exception ex )
        {
          if( asyncResult != null )
            asyncResult.Complete( new FtpInternalException( "An unexpected error occurred while processing the data.", ex ), null );
        }

        return true;
      }
      catch( FtpException )
      {
        throw;
      }
      catch( System.IO.IOException ex )
      {
        throw new FtpIOException( "An error occurred while reading from the data channel.", ex );
      }
      catch( Exception ex )
      {
        throw new FtpInternalException( "An unexpected error occurred while processing the data.", ex );
      }
      finally
      {
        // Runs on every path, so the data stream is closed and the transfer ended even when the
        // handlers above rethrow.
        dataStream.Close();
        this.TransferEnd();
      }
    }

  }
}
