using System;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.FileSystem
{
  /// <summary>
  /// A file whose data is a stream supplied by the caller, such as the source or the destination
  /// of a transfer. The file exists as long as the stream does; it has no parent folder, no
  /// attributes and no dates. Closing the streams opened on it leaves the caller's stream open.
  /// </summary>
  public class StreamFile : AbstractFile
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the StreamFile class.
    /// </summary>
    /// <param name="stream">The stream holding the data of the file.</param>
    /// <param name="name">The name of the file.</param>
    public StreamFile( Stream stream, string name )
    {
      if( stream == null )
        throw new ArgumentNullException( "stream" );

      if( name == null )
        throw new ArgumentNullException( "name" );

      name = name.TrimEnd();

      if( name.Length == 0 )
        throw new ArgumentException( "The file name is empty or contains only whitespace.", "name" );

      m_stream = stream;
      m_name = name;
    }

    #endregion

    #region Properties

    protected override string DoName
    {
      get
      {
        return m_name;
      }
      set
      {
        m_name = value;
      }
    }

    protected override string DoFullName
    {
      get
      {
        return m_name;
      }
    }

    protected override bool DoHasAttributes
    {
      get
      {
        return false;
      }
    }

    protected override FileAttributes DoAttributes
    {
      get
      {
        throw new FileSystemInternalException( "DoAttributes should never be called since DoHasAttributes returns false." );
      }
      set
      {
        throw new FileSystemInternalException( "DoAttributes should never be called since DoHasAttributes returns false." );
      }
    }

    protected override bool DoHasCreationDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoCreationDateTime should never be called since DoHasCreationDateTime returns false." );
      }
      set
      {
        throw new FileSystemInternalException( "DoCreationDateTime should never be called since DoHasCreationDateTime returns false." );
      }
    }

    protected override bool DoHasLastWriteDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoLastWriteDateTime should never be called since DoHasLastWriteDateTime returns false." );
      }
      set
      {
        throw new FileSystemInternalException( "DoLastWriteDateTime should never be called since DoHasLastWriteDateTime returns false." );
      }
    }

    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false." );
      }
      set
      {
        throw new FileSystemInternalException( "DoLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false." );
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        return null;
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return null;
      }
    }

    protected override bool DoExists
    {
      get
      {
        return true;
      }
    }

    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        return null;
      }
    }

    /// <summary>
    /// Gets the length of the stream, or -1 when the stream cannot tell its length.
    /// </summary>
    protected override long DoSize
    {
      get
      {
        if( !m_stream.CanSeek )
          return -1;

        return m_stream.Length;
      }
    }

    #endregion

    #region Methods

    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      if( !m_stream.CanRead )
        throw new FileSystemNotSupportedException( "The stream of the file cannot be read.", this );

      return new TransientStream( m_stream );
    }

    /// <summary>
    /// Opens the stream of the file for writing. The data is written from the stream's current
    /// position: the content of the caller's stream is never truncated.
    /// </summary>
    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      if( !m_stream.CanWrite )
        throw new FileSystemNotSupportedException( "The stream of the file cannot be written.", this );

      return new TransientStream( m_stream );
    }

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      throw new ItemAlreadyExistsException( this );
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      throw new FileSystemNotSupportedException( "A file whose data is a stream cannot be deleted.", this );
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      StreamFile streamFile = target as StreamFile;

      return ( streamFile != null ) && ( streamFile.m_stream == m_stream );
    }

    protected override bool IsPathRooted( string path )
    {
      return false;
    }

    #endregion

    #region Private Fields

    private Stream m_stream;
    private string m_name;

    #endregion
  }
}
