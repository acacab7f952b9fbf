/*
 * Declares the exceptions the zip library throws. ZipException extends FileSystemException and can
 * carry the zip file involved, whose full name is appended to the message on a new line. The
 * password, structure and IO exceptions derive from ZipException and use their own default message
 * when none is given. Every ZipException constructor passes message, item and inner exception to
 * the base and stores the zip file. QuickZipException derives from ApplicationException instead,
 * so a handler that catches ZipException does not catch it.
 */
using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
	/// <summary><para>Represents the exceptions thrown by the zip library.</para></summary>
	public class ZipException : FileSystemException
	{
		private AbstractFile m_zipFile;

		/// <summary>
		/// The message is built on each read, so setting ZipFile after construction changes the
		/// text that callers see.
		/// </summary>
		public override string Message
		{
			get
			{
				string message = base.Message;

				if( this.ZipFile != null )
				{
					// If reading the zip file's FullName throws, the exception is swallowed and
					// the plain base message is returned, so reading Message does not fail for
					// that reason.
					try
					{
						return message + Xceed.Utils.Environment.XceedEnvironment.NewLine + "Zip file: " + this.ZipFile.FullName;
					}
					catch
					{
					}
				}
  
				return message;
			}
		}
  
      public ZipException( string message )
         : this( message, null, null, null )
      {
      }

      public ZipException( string message, AbstractFile zipFile )
         : this( message, zipFile, null, null )
      {
      }
  
      public ZipException( string message, AbstractFile zipFile, System.Exception inner )
         : this( message, zipFile, null, inner )
      {
      }
  
      public ZipException( string message, AbstractFile zipFile, FileSystemItem item )
         : this( message, zipFile, item, null )
      {
      }

      /// <summary>
      /// All other ZipException constructors chain here, passing null for any zip file, item or
      /// inner exception they do not take.
      /// </summary>
      public ZipException( string message, AbstractFile zipFile, FileSystemItem item, System.Exception inner )
         : base( message, item, inner )
		{
			m_zipFile = zipFile;
		}

		/// <summary>
		/// A null value means the message carries no zip file line.
		/// </summary>
		public AbstractFile ZipFile
		{
			get
			{
				return m_zipFile;
			}
			set
			{
				m_zipFile = value;
			}
		}
	}

	/// <summary><para>Represents the exceptions thrown by the zip library when the decryption password is invalid.</para></summary>
	public class InvalidDecryptionPasswordException : ZipException
	{
		/// <summary>
		/// Used by the constructors that take no message argument; a message passed by the caller
		/// replaces it.
		/// </summary>
		private const string m_defaultMessage = "The data could not be decrypted with the supplied decryption password.";

		public InvalidDecryptionPasswordException()
			: base( m_defaultMessage )
		{
		}

		public InvalidDecryptionPasswordException( string message )
			: base( message )
		{
		}

		public InvalidDecryptionPasswordException( AbstractFile zipFile )
			: base( m_defaultMessage, zipFile )
		{
		}

		public InvalidDecryptionPasswordException( string message, AbstractFile zipFile )
			: base( message, zipFile )
		{
		}

		public InvalidDecryptionPasswordException( AbstractFile zipFile, System.Exception inner )
			: base( m_defaultMessage, zipFile, inner )
		{
		}

		public InvalidDecryptionPasswordException( string message, AbstractFile zipFile, System.Exception inner )
			: base( message, zipFile, inner )
		{
		}
	}

	/// <summary><para>Represents the exceptions thrown by the zip library when the structure of a zip file is invalid.</para></summary>
	public class InvalidZipStructureException : ZipException
	{
		/// <summary>
		/// Used when the archive cannot be parsed, whether it is corrupted or not a zip file at
		/// all.
		/// </summary>
		private const string m_defaultMessage = "The internal structure of the zip file is invalid. The file may be corrupted, or it may not be a zip file.";

		public InvalidZipStructureException()
			: base( m_defaultMessage )
		{
		}

		public InvalidZipStructureException( string message )
			: base( message )
		{
		}

		public InvalidZipStructureException( AbstractFile zipFile )
			: base( m_defaultMessage, zipFile )
		{
		}

		public InvalidZipStructureException( string message, AbstractFile zipFile )
			: base( message, zipFile )
		{
		}

		public InvalidZipStructureException( AbstractFile zipFile, System.Exception inner )
			: base( m_defaultMessage, zipFile, inner )
		{
		}

		public InvalidZipStructureException( string message, AbstractFile zipFile, System.Exception inner )
			: base( message, zipFile, inner )
		{
		}
	}

   /// <summary>
   /// Has no zip file or item and adds nothing to the message, unlike the ZipException family.
   /// </summary>
   public class QuickZipException : ApplicationException
   {
      public QuickZipException( string message )
         : base( message )
      {
      }

      public QuickZipException( string message, Exception inner )
         : base( message, inner )
      {
      }
   }

   /// <summary><para>Represents the exceptions thrown by the zip library when an IO exception occurs.</para></summary>
   public class ZipIOException : ZipException
   {
      /// <summary>
      /// Wording covers both reading and writing, since the same type is used for failures in
      /// either direction.
      /// </summary>
      private const string m_defaultMessage = "An IO exception occurred while reading from or writing to the zip file.";

      public ZipIOException()
         : base( m_defaultMessage )
      {
      }

      public ZipIOException( string message )
         : base( message )
      {
      }

      public ZipIOException( AbstractFile zipFile )
         : base( m_defaultMessage, zipFile )
      {
      }

      public ZipIOException( string message, AbstractFile zipFile )
         : base( message, zipFile )
      {
      }

      public ZipIOException( AbstractFile zipFile, System.Exception inner )
         : base( m_defaultMessage, zipFile, inner )
      {
      }

      public ZipIOException( string message, AbstractFile zipFile, System.Exception inner )
         : base( message, zipFile, inner )
      {
      }
   }
}
