/*
 * Holds the optional GZip header fields (text flag, header-checksum flag, last-write time, extra
 * bytes, file name, comment) that GZipCompressedStream writes out or fills in while reading. Every
 * setter calls CheckIfLocked first, and once Lock has been called, which the stream does right
 * after reading or writing the header, any further set throws InvalidOperationException. Null
 * arrays and strings are stored as empty values, so callers can test Length without null checks.
 */
using System;

namespace Xceed.Compression.Formats
{
  public class GZipHeader
  {
    #region Private Members
    private bool m_isTextFile;

    private bool m_hasHeaderChecksum;

    /// <summary>
    /// Only Lock sets this flag, and nothing in this class clears it, so a locked header stays
    /// read-only.
    /// </summary>
    private bool m_lock;

    private DateTime m_lastWriteDateTime;

    /// <summary>
    /// Defaults to empty rather than null; an empty value makes WriteHeader leave the field and its
    /// flag bit out of the stream.
    /// </summary>
    private byte[] m_extraHeader = new byte[ 0 ];

    private string m_fileName = string.Empty;

    private string m_comment = string.Empty;
    #endregion

    #region Constructors
    public GZipHeader()
    {
      // Use system's DateTime as a reasonable default if nothing is provided.
      m_lastWriteDateTime = DateTime.Now;
    }

    /// <summary>
    /// Null extraHeader, fileName or comment keep the empty defaults. The array is stored by
    /// reference, so later changes to the caller's array show through.
    /// </summary>
    public GZipHeader( bool isTextFile, bool hasHeaderChecksum, DateTime lastWriteDateTime,
      byte[] extraHeader, string fileName, string comment )
    {
      m_isTextFile = isTextFile;
      m_hasHeaderChecksum = hasHeaderChecksum;
      m_lastWriteDateTime = lastWriteDateTime;
      
      if( extraHeader != null )
      {
        m_extraHeader = extraHeader;
      }

      if( fileName != null )
      {
        m_fileName = fileName;
      }

      if( comment != null )
      {
        m_comment = comment;
      }
    }

    /// <summary>
    /// The copy always starts unlocked, even when the template is locked. A null template throws
    /// NullReferenceException.
    /// </summary>
    public GZipHeader( GZipHeader template )
      : this( template.IsTextFile, template.HasHeaderChecksum, template.LastWriteDateTime, 
      template.ExtraHeader, template.FileName, template.Comment )
    {
    }
    #endregion

    #region Public Members
    public bool IsTextFile
    {
      get
      {
        return m_isTextFile;
      }
      set
      {
        CheckIfLocked();

        m_isTextFile = value;
      }
    }

    public bool HasHeaderChecksum
    {
      get
      {
        return m_hasHeaderChecksum;
      }
      set
      {
        CheckIfLocked();

        m_hasHeaderChecksum = value;
      }
    }

    public DateTime LastWriteDateTime
    {
      get
      {
        return m_lastWriteDateTime;
      }
      set
      {
        CheckIfLocked();

        m_lastWriteDateTime = value;
      }
    }

    public byte[] ExtraHeader
    {
      get
      {
        return m_extraHeader;
      }
      set
      {
        CheckIfLocked();

        if( value == null )
        {
          m_extraHeader = new byte[ 0 ];
          return;
        }

        m_extraHeader = value;
      }
    }

    public string FileName
    {
      get
      {
        return m_fileName;
      }
      set
      {
        CheckIfLocked();

        if( value == null )
        {
          m_fileName = string.Empty;
          return;
        }

        m_fileName = value;
      }
    }

    public string Comment
    {
      get
      {
        return m_comment;
      }
      set
      {
        CheckIfLocked();

        if( value == null )
        {
          m_comment = string.Empty;
          return;
        }

        m_comment = value;
      }
    }
    #endregion

    #region Internal methods

    /// <summary>
    /// Allows the GZipHeader to be locked against modification.
    /// </summary>
    internal void Lock()
    {
      m_lock = true;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// The check runs before the field is assigned, so a rejected set leaves the old value in
    /// place.
    /// </summary>
    private void CheckIfLocked()
    {
      if( m_lock == true )
      {
        throw new InvalidOperationException( "An attempt was made to modify the header. Once " + 
          "data is written to the GZipCompressedStream, the header cannot be modified." );
      }
    }
    #endregion
  }
}
