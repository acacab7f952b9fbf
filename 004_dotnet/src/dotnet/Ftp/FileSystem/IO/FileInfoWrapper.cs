/*
 * Presents a System.IO FileInfo through IFileInfo by forwarding each member to the wrapped object,
 * while the base wrapper handles the name, attribute and timestamp members shared with folders.
 * Instances come only from ConvertFile, since the constructor is private.
 */
using System.IO;

namespace Xceed.FileSystem.IO
{
	class FileInfoWrapper : FileSystemInfoWrapper, IFileInfo
	{
		#region constructor

		private FileInfoWrapper( FileInfo fileInfo )  : base( fileInfo )
		{
			m_fileInfo = fileInfo;
		}

		#endregion constructor

		#region IFileInfo Members
		
		public string DirectoryName
		{
			get { return m_fileInfo.DirectoryName; }
		}

		public IDirectoryInfo Directory
		{
			// ConvertDir turns a null FileInfo.Directory into null, so callers must allow a null
			// result.
			get { return DirectoryInfoWrapper.ConvertDir(m_fileInfo.Directory);}
		}

		public long Length
		{
			get { return m_fileInfo.Length; }
		}

		public void MoveTo( string destFileName )
		{
			m_fileInfo.MoveTo( destFileName );
		}

		public void Delete()
		{
			m_fileInfo.Delete();
		}

		public FileStream Create()
		{
			return m_fileInfo.Create();
		}

		public FileStream Open(FileMode mode, FileAccess access, FileShare share)
		{
			return m_fileInfo.Open( mode, access, share );
		}
		#endregion

		#region internal methods

		internal static IFileInfo ConvertFile( FileInfo fileInfo )
		{
			return new FileInfoWrapper( fileInfo );
		}

		#endregion internal methods

        public FileStream Open(FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions fileOptions)
        {
            // FileInfo.Open has no overload taking a buffer size and FileOptions, so the stream is
            // built from the full path instead.
            return new FileStream(m_fileInfo.FullName, mode, access, share, bufferSize, fileOptions);
        }

		#region private fields 

		private FileInfo m_fileInfo;

		#endregion
	}
}
