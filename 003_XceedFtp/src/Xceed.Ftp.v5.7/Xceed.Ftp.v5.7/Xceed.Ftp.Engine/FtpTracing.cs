/*
 * Wraps an optional TextWriter so callers can trace without checking for one first: with no writer
 * every method returns at once. With a writer, each call writes, then flushes straight away, and
 * silently ignores a writer that has been disposed. Any other failure from the writer is rethrown
 * as an FtpException. The writer can be replaced at any time through the Writer property.
 * DebugWriteLine is marked Conditional("DEBUG"), so calls to it are removed from callers that are
 * compiled without DEBUG.
 */
namespace Xceed.Ftp.Engine
{
  using System.Diagnostics;
  using System.IO;

  internal class FtpTracing
  {
    public FtpTracing( TextWriter writer )
    {
      m_writer = writer;
    }

    public void Write( string format, params object[] args )
    {
      if( m_writer != null )
      {
        try
        {
          // With no arguments the text is written as it is, so a message such as "a {0}" prints
          // literally instead of failing format parsing.
          if( args.Length == 0 )
          {
            m_writer.Write( format );
          }
          else
          {
            m_writer.Write( format, args );
          }

          // Flushing after every write makes each trace message reach the underlying stream right
          // away.
          m_writer.Flush();
        }
        catch( System.ObjectDisposedException )
        {
          // The Stream was disposed - ignore and continue without tracing.
        }
        catch( System.Exception ex )
        {
          // The original error is kept as the inner exception of the FtpException.
          throw new FtpException( "An error occurred while writing to the tracing TextWriter.", ex );
        }
      }
    }

    public void WriteLine( string format, params object[] args )
    {
      if( m_writer != null )
      {
        try
        {
          if( args.Length == 0 )
          {
            m_writer.WriteLine( format );
          }
          else
          {
            m_writer.WriteLine( format, args );
          }
          m_writer.Flush();
        }
        catch( System.ObjectDisposedException )
        {
          // The Stream was disposed - ignore and continue without tracing.
        }
        catch( System.Exception ex )
        {
          throw new FtpException( "An error occurred while writing to the tracing TextWriter.", ex );
        }
      }
    }

    /// <summary>
    /// Because of the Conditional attribute, the compiler drops calls to this method, including the
    /// evaluation of their arguments, in callers built without the DEBUG symbol.
    /// </summary>
    [ Conditional( "DEBUG" ) ]
    public void DebugWriteLine( string format, params object[] args )
    {
      if( m_writer != null )
      {
        try
        {
          if( args.Length == 0 )
          {
            m_writer.WriteLine( format );
          }
          else
          {
            // Here the message is formatted first with string.Format and then written, which gives
            // the same text as the TextWriter overload that takes format arguments.
            string msg = string.Format( format, args );
            m_writer.WriteLine( msg );
          }
          m_writer.Flush();
        }
        catch( System.ObjectDisposedException )
        {
          // The Stream was disposed - ignore and continue without tracing.
        }
        catch( System.Exception ex )
        {
          throw new FtpException( "An error occurred while writing to the tracing TextWriter.", ex );
        }
      }
    }

    public void WriteLine()
    {
      if( m_writer != null )
      {
        try
        {
          m_writer.WriteLine();
          m_writer.Flush();
        }
        catch( System.ObjectDisposedException )
        {
          // The Stream was disposed - ignore and continue without tracing.
        }
        catch( System.Exception ex )
        {
          throw new FtpException( "An error occurred while writing to the tracing TextWriter.", ex );
        }
      }
    }

    /// <summary>
    /// Setting this to null turns tracing off, and setting a writer turns it on for all later
    /// calls.
    /// </summary>
    public TextWriter Writer
    {
      get
      {
        return m_writer;
      }

      set
      {
        m_writer = value;
      }
    }

    private TextWriter m_writer;
  }
}
