namespace Xceed.FileSystem
{
  /// <summary>
  /// Represents the method that handles the PathException event.
  /// </summary>
  public delegate void PathExceptionEventHandler( object sender, PathExceptionEventArgs e );
}
