using System;
using System.ComponentModel;

namespace Xceed.Utils.Exceptions
{
  /// <summary>
  /// Centralizes exception throw code to one abstract class.
  /// </summary>
  internal class ThrowException
  {
    #region Contructors and Destructors
    /// <summary>
    /// Private constructor to prevent instance of this class.
    /// </summary>
    private ThrowException()
    {
    }
    #endregion
     
    /// <summary>
    /// Throws ArgumentException.
    /// </summary>
    /// <param name="message">Message describing the exception.</param>
    /// <param name="paramName">Name of the argument that caused the exception.</param>
    /// <param name="innerExcept">Reference all the way to the source of the error.</param>
    public static void ThrowArgumentException( 
      string message, 
      string paramName, 
      Exception innerExcept )
    {
      // These helpers always throw but return void, so the compiler cannot see that control never
      // returns. A caller that must produce a value after the call still needs one.
      throw new ArgumentException( message, paramName, innerExcept );
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException.
    /// </summary>
    /// <param name="paramName">Name of the argument that caused the exception.</param>
    /// <param name="value">Value of the invalid argument.</param>
    /// <param name="message">Message describing the exception.</param>
    public static void ThrowArgumentOutOfRangeException(
      string paramName,
      object value,
      string message )
    {
      // Argument order differs from ThrowArgumentException: the name comes first here, matching
      // the ArgumentOutOfRangeException constructor.
      throw new ArgumentOutOfRangeException( paramName, value, message );
    }

    /// <summary>
    /// Throws LicenseException.
    /// </summary>
    /// <param name="type"> The Type of the Object which failed to load its License.</param>
    /// <param name="instance">The Object which failed to load its License.</param>
    /// <param name="message">The message text for this exception.</param>
    public static void ThrowLicenseException( Type type, object instance, string message )
    {
      // LicenseException comes from System.ComponentModel. Passing null type and instance is
      // allowed, as Licenser.VerifyLicense does.
      throw new LicenseException( type, instance, message );
    }
  }
}
