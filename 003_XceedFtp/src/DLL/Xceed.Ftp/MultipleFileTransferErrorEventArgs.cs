/*
 * Describes a failure on one item during a multi-file transfer: the local and remote names, the
 * remote item's type and the exception raised. A handler answers by setting Action, which only
 * accepts defined MultipleFileTransferErrorAction values. The constructor validates every
 * argument, so names and exception are never null and the type is a defined FtpItemType.
 */
using System;

namespace Xceed.Ftp
{
  public class MultipleFileTransferErrorEventArgs : EventArgs
  {
    #region Private fields
    private string m_localItemName = string.Empty;
    private string m_remoteItemName = string.Empty;
    private FtpItemType m_remoteItemType;
    private Exception m_exception = null;
    /// <summary>
    /// Left at the enum's zero value until a handler assigns a different action.
    /// </summary>
    private MultipleFileTransferErrorAction m_action;
    #endregion

    #region Constructors + Destructors

    /// <summary>
    /// Throws ArgumentNullException for a null name or exception, and ArgumentException when
    /// remoteItemType is not one of the enum's named values, e.g. a cast integer outside the enum.
    /// </summary>
    internal MultipleFileTransferErrorEventArgs( string localItemName, string remoteItemName, FtpItemType remoteItemType, Exception except )
    {
      if( localItemName == null )
        throw new System.ArgumentNullException( "localItemName" );
      if( remoteItemName == null )
        throw new System.ArgumentNullException( "remoteItemName" );
      if( except == null )
        throw new System.ArgumentNullException( "except" );

      if( !Enum.IsDefined( typeof( FtpItemType ), remoteItemType ) )
        throw new ArgumentException( "Invalid remote item type.", "remoteItemType" );

      m_localItemName = localItemName;
      m_remoteItemName = remoteItemName;
      m_remoteItemType = remoteItemType;
      m_exception = except;
    }
    #endregion

    #region Public properties

    public MultipleFileTransferErrorAction Action
    {
      get
      {
        return m_action;
      }
      set
      {
        // Enum.IsDefined rejects values like (MultipleFileTransferErrorAction)99, which a plain
        // cast would otherwise allow.
        if( !Enum.IsDefined( typeof( MultipleFileTransferErrorAction ), value ) )
          throw new ArgumentException( "Unknown MutlipleFileTransferErrorAction value.", "Action" );

        m_action = value;
      }
    }

    public string LocalItemName
    {
      get
      {
        return m_localItemName;
      }
    }

    public string RemoteItemName
    {
      get
      {
        return m_remoteItemName;
      }
    }

    public FtpItemType RemoteItemType
    {
      get
      {
        return m_remoteItemType;
      }
    }

    public Exception Exception
    {
      get
      {
        return m_exception;
      }
    }
    #endregion
  }
}
