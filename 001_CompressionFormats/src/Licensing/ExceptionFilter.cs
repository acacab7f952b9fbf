using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Threading;

namespace Xceed.Utils.Exceptions
{
  /// <summary>
  /// Tells the exceptions that may reach the caller as they are from the unexpected ones,
  /// which the components wrap in their own internal exception.
  /// </summary>
  internal class ExceptionFilter
  {
    private ExceptionFilter()
    {
    }

    /// <summary>
    /// Returns true for the exceptions the components document: argument, state, I/O, security,
    /// licensing and resource failures, and the components' own public exceptions.
    /// </summary>
    public static bool IsPublicException( Exception exception )
    {
      if( exception == null )
        return false;

      if( ( exception is ArgumentException )
        || ( exception is InvalidOperationException )
        || ( exception is NotSupportedException )
        || ( exception is IOException )
        || ( exception is UnauthorizedAccessException )
        || ( exception is SecurityException )
        || ( exception is LicenseException )
        || ( exception is OutOfMemoryException )
        || ( exception is ThreadAbortException )
        || ( exception is ThreadInterruptedException ) )
        return true;

      Type type = exception.GetType();

      return ( type.IsPublic && ( type.Assembly == typeof( ExceptionFilter ).Assembly ) );
    }
  }
}
