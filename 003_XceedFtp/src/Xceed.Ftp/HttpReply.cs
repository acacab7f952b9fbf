/*
 * Builds an HTTP response one header line at a time, then holds any body bytes added afterwards.
 * AddLine reads the status line, Content-Type and Content-Length as they appear and keeps every
 * line. The blank line ending the headers sets Type from the status code. After that, AddLine
 * throws, because it requires the type still to be Incomplete; AddContent can keep appending body
 * bytes.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace Xceed.Ftp
{
  public class HttpReply
  {
    #region Private static fields
    /// <summary>
    /// Matches a status line such as "HTTP/1.1 200 OK", giving version "1.1", code 200 and reason
    /// "OK"; it is not anchored, so the text may appear anywhere in the line.
    /// </summary>
    private static readonly Regex mg_replyExpressionRegex				= new Regex(@"(?i-msnx:HTTP)/(?<HttpVer>\d+[.]\d+)\s(?<ReplyCode>\d+)\s(?<ReasonPhrase>.+)", ( RegexOptions.Compiled | RegexOptions.IgnoreCase ) );
    private static readonly Regex mg_contentTypeRegex						= new Regex(@"^Content-Type:\s(?<ContentType>.+)", ( RegexOptions.Compiled | RegexOptions.IgnoreCase ) );
    private static readonly Regex mg_contentLengthRegex					= new Regex(@"^Content-Length:\s(?<ContentLength>.+)", ( RegexOptions.Compiled | RegexOptions.IgnoreCase ) );
    #endregion

    #region Private fields
    private StringList m_lines;
    private int m_replyCode;
    private HttpReplyType m_type;
    private string m_reasonPhrase;
    /// <summary>
    /// Each header's last Match is kept so that once it succeeds, later lines no longer test that
    /// regex; only the first matching line sets the value.
    /// </summary>
    private Match m_replyExpressionMatch = null;
    private string m_contentType;
    private Match m_contentTypeMatch = null;
    private int m_contentLength;
    private Match m_contentLengthMatch = null;
    private byte[] m_content;
    #endregion

    #region Constructors + Destructor
    internal HttpReply()
    {
      m_lines = new StringList();
      m_reasonPhrase = string.Empty;
      m_contentType = string.Empty;
    }
    #endregion

    #region Public properties
    public byte[] Content
    {
      get
      {
        return m_content;
      }
    }

    public int ContentLength
    {
      get
      {
        return m_contentLength;
      }
    }

    public string ContentType
    {
      get
      {
        return m_contentType;
      }
    }

    /// <summary>
    /// Returns a new list built from the stored lines and then frozen, so the list handed out is
    /// never the one AddLine keeps appending to.
    /// </summary>
    public StringList Lines
    {
      get
      {
        StringList lines = new StringList( m_lines );
        lines.Freeze();
        return lines;
      }
    }

    public string ReasonPhrase
    {
      get
      {
        return m_reasonPhrase;
      }
    }

    public int ReplyCode
    {
      get
      {
        return m_replyCode;
      }
    }

    public HttpReplyType Type
    {
      get
      {
        return m_type;
      }
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Each line is tested against the status, Content-Type and Content-Length patterns in that
    /// order, and is used by at most the first one still unmatched. Every line is stored whether or
    /// not it matched.
    /// </summary>
    [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
      Justification = "Intentionnaly ignoring these exceptions and defaulting to default values." )]
    internal void AddLine( string line )
    {
      bool lineProcessed = false;

      this.CheckType( HttpReplyType.Incomplete );

      if( lineProcessed == false )
      {
        if( ( m_replyExpressionMatch == null ) || ( m_replyExpressionMatch.Success == false ) )
        {
          m_replyExpressionMatch = mg_replyExpressionRegex.Match( line );
          if( m_replyExpressionMatch.Success )
          {
            Group replyCodeGroup = m_replyExpressionMatch.Groups[ "ReplyCode" ];
            Group reasonPhraseGroup = m_replyExpressionMatch.Groups[ "ReasonPhrase" ];

            try
            {
              if( replyCodeGroup.Success )
                m_replyCode = int.Parse( replyCodeGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture );

              if( reasonPhraseGroup.Success )
                m_reasonPhrase = reasonPhraseGroup.Value;
            }
            catch( Exception )
            {
            }

            lineProcessed = true;
          }
          else
          {
            // Only the very first line must be a status line; if later lines fail to match, the
            // status pattern is simply tried again on the next line.
            if( m_lines.Count == 0 )
            {
              throw new FtpInternalException( "The reply does not seem to be an HTTP reply." );
            }
          }
        }
      }

      if( lineProcessed == false )
      {
        if( ( m_contentTypeMatch == null ) || ( m_contentTypeMatch.Success == false ) )
        {
          m_contentTypeMatch = mg_contentTypeRegex.Match( line );
          if( m_contentTypeMatch.Success )
          {
            Group contentTypeGroup = m_contentTypeMatch.Groups[ "ContentType" ];
            if( contentTypeGroup.Success )
              m_contentType = contentTypeGroup.Value;

            lineProcessed = true;
          }
        }
      }

      if( lineProcessed == false )
      {
        if( ( m_contentLengthMatch == null ) || ( m_contentLengthMatch.Success == false ) )
        {
          m_contentLengthMatch = mg_contentLengthRegex.Match( line );
          if( m_contentLengthMatch.Success )
          {
            Group contentLengthGroup = m_contentLengthMatch.Groups[ "ContentLength" ];
            if( contentLengthGroup.Success )
            {
              try
              {
                // NumberStyles.None accepts digits only, so a value such as "42 " with a trailing
                // space fails and the length stays 0.
                m_contentLength = int.Parse( contentLengthGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture );
              }
              catch( Exception )
              {
              }
            }

            lineProcessed = true;
          }
        }
      }

      m_lines.AddOne( line );

      // An empty line marks the end of the headers; SetType then fixes Type, so any further
      // AddLine call throws.
      if( line.Length == 0 )
        this.SetType();
    }

    /// <summary>
    /// Appends count bytes from content starting at offset to whatever is already stored, e.g. 10
    /// stored bytes plus 5 taken from content[2..6] give a 15-byte array. Each call allocates a new
    /// array, even when count is 0.
    /// </summary>
    internal void AddContent( byte[] content, int offset, int count )
    {
      int currentLength = 0;

      if( m_content != null )
        currentLength = m_content.Length;

      byte[] newContent = new byte[ currentLength + count ];

      if( currentLength > 0 )
        Buffer.BlockCopy( m_content, 0, newContent, 0, currentLength );

      if( count > 0 )
        Buffer.BlockCopy( content, offset, newContent, currentLength, count );

      m_content = new byte[ newContent.Length ];
      newContent.CopyTo( m_content, 0 );
    }

    public override string ToString()
    {
      return m_lines.ToString();
    }
    #endregion

    #region Private methods
    private void CheckType( HttpReplyType expectedType )
    {
      if( m_type != expectedType )
        throw new FtpInvalidStateException( "This HttpReply's type is not as expected for this operation." );
    }

    /// <summary>
    /// Sorts the status code into its hundreds class, e.g. 404 -&gt; ClientError and 301 -&gt;
    /// Redirection. A code that was never parsed stays 0 and, like anything outside 100-599, gives
    /// Invalid.
    /// </summary>
    private void SetType()
    {
      this.CheckType( HttpReplyType.Incomplete );

      if( ( m_replyCode >= 500 ) && ( m_replyCode <= 599 ) )
        m_type = HttpReplyType.ServerError;
      else if( ( m_replyCode >= 400 ) && ( m_replyCode <= 499 ) )
        m_type = HttpReplyType.ClientError;
      else if( ( m_replyCode >= 300 ) && ( m_replyCode <= 399 ) )
        m_type = HttpReplyType.Redirection;
      else if( ( m_replyCode >= 200 ) && ( m_replyCode <= 299 ) )
        m_type = HttpReplyType.Success;
      else if( ( m_replyCode >= 100 ) && ( m_replyCode <= 199 ) )
        m_type = HttpReplyType.Informational;
      else
        m_type = HttpReplyType.Invalid;
    }
    #endregion
  }
}
