/*
 * Supplies one shared IIOHandler that maps path operations and file or directory lookups onto
 * System.IO and hands back wrapped FileInfo and DirectoryInfo objects.
 */
using System.IO;

namespace Xceed.FileSystem.IO
{
	internal class DotNetIOHandler : IIOHandler
	{
		private DotNetIOHandler()
		{
		}

		public static DotNetIOHandler Instance
		{
			get 
			{
				return mg_instance;
			}
		}

		public IPathDelegate Path
		{
			get 
			{
				return m_path;
			}
		}
		
		public IFileInfo NewFileInfo(string filePath)
		{
			return FileInfoWrapper.ConvertFile(new FileInfo(filePath));
			
		}
		
		public IDirectoryInfo NewDirectoryInfo(string dirPath)
		{
			return DirectoryInfoWrapper.ConvertDir(new DirectoryInfo(dirPath));
		}

		/// <summary>
		/// Both static fields are set once, before first use, and the private constructor keeps
		/// mg_instance the only instance.
		/// </summary>
		private readonly static IPathDelegate m_path = new DotNetPathDelegate();
		private readonly static DotNetIOHandler mg_instance = new DotNetIOHandler();
	}
}
