namespace Xceed.FileSystem
{
  /// <summary>
  /// Represents the method that handles the ItemProgression event.
  /// </summary>
  public delegate void ItemProgressionEventHandler( object sender, ItemProgressionEventArgs e );
}
