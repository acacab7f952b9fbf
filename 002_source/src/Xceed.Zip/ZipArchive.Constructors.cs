using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  public partial class ZipArchive
  {
    /// <summary>
    /// Initializes a new instance of the ZipArchive class using the specified file as the
    /// Zip file containing the archive contents, and the specified FileSystemEvents instance
    /// and user data to report the reading of the archive.
    /// </summary>
    /// <param name="events">A FileSystemEvents instance to receive events when using this instance.</param>
    /// <param name="userData">A custom object that will be passed along when event handlers are invoked.</param>
    /// <param name="zipFile">An AbstractFile object representing the Zip file.</param>
    public ZipArchive( FileSystemEvents events, object userData, AbstractFile zipFile )
      : base( events, userData, zipFile, System.IO.Path.DirectorySeparatorChar.ToString() )
    {
    }

    internal ZipArchive( ZipHandler handler )
      : base( handler, System.IO.Path.DirectorySeparatorChar.ToString() )
    {
    }
  }
}
