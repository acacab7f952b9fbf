using System;
using Xceed.Utils.Exceptions;

namespace Xceed.Ftp
{
  /// <summary>
  /// Base class that all listing parsers will inherit from.
  /// </summary>
  public abstract class FtpListingParser
  {
    private bool m_isDefaultParser;

    #region Public Methods

    /// <summary>
    /// Parses and converts a line of text that is taken from an FTP directory-listing.
    /// </summary>
    /// <param name="line">The line of text to parse into an <see cref="FtpItemInfo"/>
    /// structure.</param>
    /// <returns>The <see cref="FtpItemInfo"/> structure if successful.</returns>
    public abstract FtpItemInfo ParseLine( System.String line );

    #endregion

    #region Internal Properties

    internal bool IsDefaultParser
    {
      get
      {
        return m_isDefaultParser;
      }
      set
      {
        m_isDefaultParser = value;
      }
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Create new item. Derived types may override this method
    /// to retrieve an item of a derived type.
    /// </summary>
    /// <returns>New <see cref="FtpItemInfo"/>.</returns>
    public virtual FtpItemInfo CreateItem()
    {
      // Both parsers shown here obtain each new item from this method, so an override changes the
      // type of item they return.
      return new FtpItemInfo();
    }

    #endregion
  }
}
