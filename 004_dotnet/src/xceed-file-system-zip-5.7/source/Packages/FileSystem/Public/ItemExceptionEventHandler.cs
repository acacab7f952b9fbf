namespace Xceed.FileSystem
{
  /// <summary>
  /// Represents the method that handles the ItemException event.
  /// </summary>
  public delegate void ItemExceptionEventHandler( object sender, ItemExceptionEventArgs e );
}
