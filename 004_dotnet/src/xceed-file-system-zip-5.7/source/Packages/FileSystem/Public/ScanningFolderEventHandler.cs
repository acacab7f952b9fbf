namespace Xceed.FileSystem
{
  /// <summary>
  /// Represents the method that handles the ScanningFolder event.
  /// </summary>
  public delegate void ScanningFolderEventHandler( object sender, ScanningFolderEventArgs e );
}
