// Exception thrown when a binary is not recognized as an SFX binary.

using System;

namespace Xceed.Zip.Sfx
{
  public class InvalidSfxModuleException : ZipException
  {
    #region Private Constants
    
    private const string m_defaultMessage = "The binary could was not recognized as an Xceed SFX binary.";
    #endregion Private Constants
    
    #region Public Methods
    
    /// <summary>
    /// Uses the fixed default message, while the other overload takes the caller's text.
    /// </summary>
    public InvalidSfxModuleException() : base( m_defaultMessage )
    {
    }
    
    public InvalidSfxModuleException( string message ) : base( message )
    {
    }
    #endregion
  }
}
