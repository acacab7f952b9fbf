/*
 * Collects a server reply line by line. AddLine accepts further lines only while Type is
 * Multiline, and Multiline is also the value before any line, so a fresh reply reads as
 * incomplete. The first line fixes ReplyCode and whether more lines follow. Later lines are kept
 * until one starts with the same code followed by a space, which sets the final type from the
 * code's first digit.
 */
using System;
using System.Globalization;
using System.Text;

namespace Xceed.Ftp
{
  // A reply of the FTP server (RFC 959, section 4.2): a three-digit code and a text, on one line,
  // or on several lines from "123-First line" to "123 Last line".
  public class FtpReply
  {
    #region Constructors

    internal FtpReply()
    {
    }

    #endregion

    #region Public properties

    public StringList Lines
    {
      get
      {
        // Callers get a frozen copy, so they cannot alter the stored lines.
        StringList lines = new StringList( m_lines );
        lines.Freeze();
        return lines;
      }
    }

    // The text of the reply without its reply codes; the lines of a multiline reply are
    // separated by CRLF.
    public string Message
    {
      get
      {
        // A first line without a numeric code leaves code 0, and the raw text comes back
        // unchanged.
        if( m_replyCode == 0 )
          return m_lines.ToString();

        StringBuilder message = new StringBuilder();
        int count = m_lines.Count;

        for( int i = 0; i < count; i++ )
        {
          string line = m_lines[ i ];

          // Only the first and last lines carry the "123-" or "123 " prefix, while middle lines
          // are kept verbatim. For example, "150-Opening" and "150 Done" give "Opening" and "Done"
          // on two lines.
          if( ( i == 0 ) || ( i == count - 1 ) )
            line = ( line.Length > 4 ) ? line.Substring( 4 ) : string.Empty;

          if( i > 0 )
            message.Append( "\r\n" );

          message.Append( line );
        }

        return message.ToString();
      }
    }

    public int ReplyCode
    {
      get
      {
        return m_replyCode;
      }
    }

    public FtpReplyType Type
    {
      get
      {
        return m_type;
      }
    }

    #endregion

    #region Public methods

    public override string ToString()
    {
      return m_lines.ToString();
    }

    #endregion

    #region Internal methods

    internal void AddLine( string line )
    {
      if( line == null )
        throw new ArgumentNullException( "line" );

      // After the first line, only a reply still waiting for its last line accepts more.
      if( ( m_lines.Count > 0 ) && ( m_type != FtpReplyType.Multiline ) )
        throw new FtpInvalidStateException( "Cannot add a line to a complete FTP reply." );

      m_lines.AddOne( line );

      if( m_lines.Count == 1 )
      {
        // NumberStyles.None takes digits only, with no sign or spaces. "OK." or "+12 x" therefore
        // yield code 0 and Invalid, and Invalid then blocks further lines.
        if( ( line.Length < 3 )
          || ( !int.TryParse( line.Substring( 0, 3 ), NumberStyles.None, CultureInfo.InvariantCulture, out m_replyCode ) ) )
        {
          m_replyCode = 0;
          m_type = FtpReplyType.Invalid;
          return;
        }

        // "230-Welcome" opens a multiline reply; "230 Welcome" or a bare "230" completes at once.
        if( ( line.Length > 3 ) && ( line[ 3 ] == '-' ) )
        {
          m_type = FtpReplyType.Multiline;
          return;
        }
      }
      else
      {
        // The last line of a multiline reply starts with the same code followed by a space.
        string code = line.Length >= 3 ? line.Substring( 0, 3 ) : line;

        // A line with another prefix, or with a fourth character other than a space, is a middle
        // line and leaves Type as Multiline. The first line is known to have at least three
        // characters here.
        if( ( code != m_lines[ 0 ].Substring( 0, 3 ) ) || ( ( line.Length > 3 ) && ( line[ 3 ] != ' ' ) ) )
          return;
      }

      // Reached for a complete single-line reply or the closing line; "550 No such file" gives
      // PermanentNegativeCompletion.
      m_type = FtpReply.GetReplyType( m_replyCode );
    }

    #endregion

    #region Private methods

    private static FtpReplyType GetReplyType( int replyCode )
    {
      // The hundreds digit picks the class, so 226 / 100 = 2. Codes below 100 or from 600 up give
      // Invalid.
      switch( replyCode / 100 )
      {
        case 1:
          return FtpReplyType.PositivePreliminary;
        case 2:
          return FtpReplyType.PositiveCompletion;
        case 3:
          return FtpReplyType.PositiveIntermediate;
        case 4:
          return FtpReplyType.TransientNegativeCompletion;
        case 5:
          return FtpReplyType.PermanentNegativeCompletion;
        default:
          return FtpReplyType.Invalid;
      }
    }

    #endregion

    #region Private fields

    private StringList m_lines = new StringList();
    private int m_replyCode;
    private FtpReplyType m_type = FtpReplyType.Multiline;

    #endregion
  }
}
