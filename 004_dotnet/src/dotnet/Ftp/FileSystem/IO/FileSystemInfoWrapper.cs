/*
 * Adapts System.IO file system objects to the library's interfaces. FileSystemInfoWrapper forwards
 * the members common to files and folders, DirectoryInfoWrapper adds folder navigation and
 * listing, and DotNetPathDelegate forwards to the static Path class. Listings are built by
 * ConvertAll, which wraps each raw entry through ConvertDir, FileInfoWrapper.ConvertFile or
 * ConvertFileSystemInfo, the last choosing the file or folder wrapper by runtime type. Each
 * wrapper keeps its System.IO object, so values other than Exists reflect whatever that object
 * last cached.
 */
using System;
using System.IO;

namespace Xceed.FileSystem.IO
{
	#region FileSystemInfoWrapper
	class FileSystemInfoWrapper : IFileSystemInfo
	{
		#region constructors

		public FileSystemInfoWrapper( FileSystemInfo fileSystemInfo )
		{
			m_fileSystemInfo = fileSystemInfo;
		}

		#endregion
		
		#region IFileSystemInfo Members

		public bool Exists
		{
			get
			{
				// Refreshing first makes Exists report the current disk state rather than a cached
				// one, and it also updates the cached attributes and times that the other members
				// return.
				m_fileSystemInfo.Refresh();
				return m_fileSystemInfo.Exists;
			}
		}

		public FileAttributes Attributes
		{
			get
			{
				return m_fileSystemInfo.Attributes;
			}
			set
			{
				m_fileSystemInfo.Attributes = value;
			}
		}

		public string FullName
		{
			get
			{
				return m_fileSystemInfo.FullName;
			}
		}

		public string Name
		{
			get
			{
				return m_fileSystemInfo.Name;
			}
		}

		public System.DateTime CreationTime
		{
			get
			{
				return m_fileSystemInfo.CreationTime;
			}
			set
			{
				m_fileSystemInfo.CreationTime = value;
			}
		}

		public System.DateTime CreationTimeUtc
		{
			get
			{
				return m_fileSystemInfo.CreationTimeUtc;
			}
			set
			{
				m_fileSystemInfo.CreationTimeUtc = value;
			}
		}

		public System.DateTime LastWriteTime
		{
			get
			{
				return m_fileSystemInfo.LastWriteTime;
			}
			set
			{
				m_fileSystemInfo.LastWriteTime = value;
			}
		}

		public System.DateTime LastWriteTimeUtc
		{
			get
			{
				return m_fileSystemInfo.LastWriteTimeUtc;
			}
			set
			{
				m_fileSystemInfo.LastWriteTimeUtc = value;
			}
		}

		public System.DateTime LastAccessTime
		{
			get
			{
				return m_fileSystemInfo.LastAccessTime;
			}
			set
			{
				m_fileSystemInfo.LastAccessTime = value;
			}
		}

		public System.DateTime LastAccessTimeUtc
		{
			get
			{
				return m_fileSystemInfo.LastAccessTimeUtc;
			}
			set
			{
				m_fileSystemInfo.LastAccessTimeUtc = value;
			}
		}

    public ReparsePointTags ReparsePointTags
    {
      get
      {
        // FileSystemInfo has no reparse tag to read, so this wrapper always reports None.
        return ReparsePointTags.None;
      }
    }

		public void Refresh()
		{
			m_fileSystemInfo.Refresh();
		}

		#endregion

		#region internal methods

		internal static IFileSystemInfo ConvertFileSystemInfo( FileSystemInfo fsi )
		{
			// Anything that is not a FileInfo is cast to DirectoryInfo; a null argument passes
			// through the cast, and ConvertDir turns it into null.
			FileInfo fileInfo = fsi as FileInfo;

			if( fileInfo != null )
			{
				return FileInfoWrapper.ConvertFile( fileInfo );
			}

			return DirectoryInfoWrapper.ConvertDir((DirectoryInfo)fsi );
		}

		#endregion

		#region private fields 

		private FileSystemInfo m_fileSystemInfo;

		#endregion
	}
	#endregion

	#region DirectoryInfoWrapper
	internal class DirectoryInfoWrapper : FileSystemInfoWrapper, IDirectoryInfo
	{
		#region constructor

		private DirectoryInfoWrapper( DirectoryInfo dirInfo ) : base(dirInfo)
		{
			m_dirInfo = dirInfo;
		}

		#endregion constructor

		#region IDirectoryInfo Members

		public IDirectoryInfo Parent
		{
			get 
			{	
				// Parent and Root go through ConvertDir, so the null Parent of a root directory
				// comes back as null rather than as a wrapper.
				return ConvertDir(m_dirInfo.Parent); 
			}
		}

		public IDirectoryInfo Root
		{
			get 
			{	
				return ConvertDir(m_dirInfo.Root); 
			}
		}

		public void Create()
		{
			m_dirInfo.Create();
		}

		public IDirectoryInfo[] GetDirectories()
		{
			// Each listing is read at once and wrapped element by element into a new array of the
			// same length and order.
			return ConvertAll<DirectoryInfo, IDirectoryInfo>(m_dirInfo.GetDirectories(), ConvertDir);
		}

		public IFileInfo[] GetFiles()
		{
			return ConvertAll<FileInfo, IFileInfo>(m_dirInfo.GetFiles(), FileInfoWrapper.ConvertFile);
		}

		public IFileSystemInfo[] GetFileSystemInfos()
		{
			return ConvertAll<FileSystemInfo, IFileSystemInfo>(m_dirInfo.GetFileSystemInfos(), FileSystemInfoWrapper.ConvertFileSystemInfo);
		}

		public void MoveTo( string destDirName )
		{
			m_dirInfo.MoveTo( destDirName );
		}

		public void Delete()
		{
			m_dirInfo.Delete();
		}

		#endregion

		#region internal methods

		internal static IDirectoryInfo ConvertDir( DirectoryInfo dirInfo )
		{				
			// Returning null here lets null System.IO results, such as a missing parent, be passed
			// straight through.
			if( dirInfo == null ) 
			{
				return null;
			}

			return new DirectoryInfoWrapper( dirInfo );
		}

		internal static TTarget[] ConvertAll<TSource, TTarget>( TSource[] source, Converter<TSource, TTarget> converter )
		{
			// Element i of the result is converter(source[i]), and an empty source yields an empty
			// array.
			TTarget[] target = new TTarget[ source.Length ];

			for( int i = 0; i < source.Length; ++i )
			{
				target[ i ] = converter( source[ i ] );
			}

			return target;
		}
		
		#endregion
		 
		#region private fields 

		private DirectoryInfo m_dirInfo;

		#endregion
	}
	#endregion

	#region DotNetPathDelegate
	class DotNetPathDelegate : IPathDelegate
	{
		public char AltDirectorySeparatorChar
		{
			get
			{
				return Path.AltDirectorySeparatorChar;
			}
		}
		public char DirectorySeparatorChar
		{
			get
			{
				return Path.DirectorySeparatorChar;
			}
		}
		public string GetFullPath(string path)
		{
			return Path.GetFullPath(path);
		}
		public string GetFileName(string path)
		{
			return Path.GetFileName(path);
		}
		public bool IsPathRooted(string path)
		{
			return Path.IsPathRooted(path);
		}
		public string GetPathRoot(string path)
		{
			return Path.GetPathRoot(path);
		}
		public string GetDirectoryName(string path)
		{
			return Path.GetDirectoryName(path);
		}
		public string Combine(string path1, string path2)
		{
			return Path.Combine(path1, path2);
		}
	}
	#endregion
}
