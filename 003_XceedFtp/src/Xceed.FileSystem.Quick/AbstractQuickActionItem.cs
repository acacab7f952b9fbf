/*
 * Wraps an AbstractFile as a read-only item whose properties forward to the wrapped file on every
 * read. The values are whatever that file reports at the time of access.
 */
using System;
using System.IO;

namespace Xceed.FileSystem.Quick
{
  [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
  public class AbstractQuickActionItem
  {
    protected AbstractQuickActionItem( AbstractFile abstractFile )
    {
      // Null is refused here so the forwarding properties always start with a file to read.
      if( abstractFile == null )
        throw new ArgumentNullException( "abstractFile" );

      m_abstractFile = abstractFile;
    }

    public string Name
    {
      get { return m_abstractFile.Name; }
    }

    public string FullName
    {
      get { return m_abstractFile.FullName; }
    }

    public FileAttributes Attributes
    {
      get { return m_abstractFile.Attributes; }
    }

    public DateTime LastWriteDateTime
    {
      get { return m_abstractFile.LastWriteDateTime; }
    }

    public DateTime LastAccessDateTime
    {
      get { return m_abstractFile.LastAccessDateTime; }
    }

    public DateTime CreationDateTime
    {
      get { return m_abstractFile.CreationDateTime; }
    }

    public long Size
    {
      get { return m_abstractFile.Size; }
    }

    protected AbstractFile m_abstractFile;
  }
}
