/*
 * Keeps one in-memory file's bytes in a MemoryStream and enforces a single reader or a single
 * writer at a time. OpenRead and OpenWrite hand out wrapper streams that call OnClosingStream when
 * closed, which drops the open count and stamps access and write times. Create, Delete and the
 * finalizer reset the backing stream. Create and Delete also register or unregister the handler
 * with its parent folder, so the parent's maps track which files exist.
 */
using System;
using System.Runtime.CompilerServices;
using Xceed.Utils.Streams;
using System.Security.Permissions;

namespace Xceed.FileSystem
{
  internal class MemoryFileHandler : MemoryHandler
  {
    public MemoryFileHandler( MemoryFolderHandler parent, string name )
      : base( parent, name )
    {
    }

    public MemoryFileHandler( MemoryFolderHandler parent )
      : base( parent, string.Empty )
    {
      // The hash code makes the name, so a hash of 12345 gives "MF12345.dat";
      // MemoryFolderHandler.GetFile() rejects a name that is already taken.
      ForceName( "MF" + GetHashCode().ToString() + ".dat" );
    }

    ~MemoryFileHandler()
    {
      // Empties and closes the backing stream when a handler that still holds data is collected.
      if( m_stream != null )
      {
        m_stream.SetLength( 0 );
        m_stream.Close();
        m_stream = null;
      }
    }

    public override string FullName
    {
      get
      {
        // The parent's FullName ends with a separator, so a root "RAM42:\" with folder "a" and
        // file "b.txt" gives "RAM42:\a\b.txt" when the separator is a backslash.
        return Parent.FullName + Name;
      }
    }

    public override System.IO.FileAttributes Attributes
    {
      get
      {
        return base.Attributes;
      }
      set
      {
        // ReadOnly may not be set while a writer is open; clearing it, or setting it while only
        // readers are open, is allowed.
        if( ( ( value & System.IO.FileAttributes.ReadOnly ) == System.IO.FileAttributes.ReadOnly )
          && ( m_writeRef > 0 ) )
          throw new FileSystemException( "A MemoryFile cannot be set read-only while it is opened for writing" );

        base.Attributes = value;
      }
    }

    public long Size
    {
      get
      {
        // A file that was never created or has been deleted reports zero length.
        return ( m_stream == null ) ? 0 : m_stream.Length;
      }
    }

    public override void Create()
    {
      m_exists = true;
      // Calling Create on a file that already has content replaces its stream, so the old bytes
      // are dropped.
      m_stream = new System.IO.MemoryStream();

      DateTime nowDateTime = DateTime.Now;

      // Times whose Knows flag is set are kept; the others are stamped with the same instant, so
      // all three can match exactly.
      if( !this.KnowsCreationTime )
        this.CreationDateTime = nowDateTime;

      if( !this.KnowsLastAccessTime )
        this.LastAccessDateTime = nowDateTime;

      if( !this.KnowsLastWriteTime )
        this.LastWriteDateTime = nowDateTime;

      // Every Knows flag is cleared after use, so the next Create stamps fresh times unless new
      // ones are supplied first.
      this.KnowsAttributes = false;
      this.KnowsCreationTime = false;
      this.KnowsLastAccessTime = false;
      this.KnowsLastWriteTime = false;

      MemoryFolderHandler parent = this.Parent;
      if( parent != null )
        parent.ChildFileCreated( this );
    }

    public override void Delete()
    {
      m_exists = false;
      // DateTime.MinValue marks the timestamps of a deleted file.
      this.CreationDateTime = DateTime.MinValue;
      this.LastAccessDateTime = DateTime.MinValue;
      this.LastWriteDateTime = DateTime.MinValue;
      if( m_stream != null )
      {
        m_stream.SetLength( 0 );
        m_stream.Close();
        m_stream = null;
      }

      // The parent removes the entry by name, so a later lookup of that name builds a new handler
      // rather than reusing this one.
      MemoryFolderHandler parent = this.Parent;
      if( parent != null )
        parent.ChildFileDeleted( this );
    }

    public System.IO.Stream OpenRead( System.IO.FileShare share )
    {
      if( m_writeRef > 0 )
        throw new NotSupportedException( "Cannot read and write from a MemoryFile." );

      if( m_readRef > 0 )
        throw new NotSupportedException( "Cannot open a MemoryFile for reading more than once at a time." );

      // Readers share the single backing stream, so each open rewinds it to the start.
      m_stream.Seek( 0, System.IO.SeekOrigin.Begin );
      MemoryHandlerStream stream = new MemoryHandlerStream( m_stream, true, false );
      m_readRef++;
      stream.ClosingStream += this.OnClosingStream;

      return stream;
    }

    public System.IO.Stream OpenWrite( bool overwrite, System.IO.FileShare share )
    {
      if( m_readRef > 0 )
        throw new NotSupportedException( "Cannot read and write from a MemoryFile." );

      if( m_writeRef > 0 )
        throw new NotSupportedException( "Cannot open a MemoryFile for writing more than once at a time." );

      // Overwrite replaces the stream with an empty one; otherwise the position moves to the end
      // and new writes append.
      if( overwrite )
      {
        m_stream.Close();
        m_stream = new System.IO.MemoryStream();
      }
      else
        m_stream.Seek( 0, System.IO.SeekOrigin.End );

      MemoryHandlerStream stream = new MemoryHandlerStream( m_stream, false, true );
      m_writeRef++;
      stream.ClosingStream += this.OnClosingStream;

      return stream;
    }

    public byte[] ToArray()
    {
      byte[] buffer = null;

      if( m_stream != null )
        buffer = m_stream.ToArray();

      return buffer;
    }

    /// <summary>
    /// Read and write opens exclude each other, so a positive read count means the closing stream
    /// was a reader. Closing a reader updates only the access time, while closing a writer also
    /// updates the write time.
    /// </summary>
    private void OnClosingStream( object sender, EventArgs args )
    {
      DateTime now = DateTime.Now;

      if( m_readRef > 0 )
      {
        m_readRef--;
        if( m_readRef <= 0 )
          this.LastAccessDateTime = now;
      }
      else
      {
        m_writeRef--;
        if( m_writeRef <= 0 )
        {
          this.LastAccessDateTime = now;
          this.LastWriteDateTime = now;
        }
      }
    }


    private System.IO.MemoryStream m_stream = null;
    private int             m_readRef = 0;
    private int             m_writeRef = 0;
  }
}
