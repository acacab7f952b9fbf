/*
 * Carries a raw listing line and the item parsed from it to an event handler, which can change the
 * Valid flag to accept or reject the result. The internal constructor rejects a null item or line,
 * so both properties are never null.
 */
using System;

namespace Xceed.Ftp
{
  public class ParsingListingLineEventArgs : EventArgs
  {
    private string m_line = String.Empty;
    private bool m_valid;
    private FtpItemInfo m_item;

    internal ParsingListingLineEventArgs( FtpItemInfo item, string line, bool valid )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );

      if( line == null )
        throw new ArgumentNullException( "line" );

      m_item = item;
      m_line = line;
      m_valid = valid;
    }

    public FtpItemInfo Item
    {
      get
      {
        return m_item;
      }
    }

    public string Line
    {
      get
      {
        return m_line;
      }
    }

    /// <summary>
    /// The only writable member, letting a handler override the validity passed in at construction.
    /// </summary>
    public bool Valid
    {
      get
      {
        return m_valid;
      }
      set
      {
        m_valid = value;
      }
    }
  }
}
