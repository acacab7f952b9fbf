using System;

namespace Xceed.Utils.Exceptions
{
  /// <summary>
  /// The base exception class for the Xceed Zip library.
  /// </summary>
  internal class ZCryptException : Exception
  {
    #region Contructors and Destructors
    /// <summary>
    /// Constructs a ZCryptException using the specified error message.
    /// </summary>
    /// <param name="message">Descriptive message of the exception.</param>
    public ZCryptException( string message )
      : base( message )
    {
    }
    #endregion

  }

}
