namespace Xceed.FileSystem
{
  /// <summary>
  /// Represents the method that handles the ByteProgression event.
  /// </summary>
  public delegate void ByteProgressionEventHandler( object sender, ByteProgressionEventArgs e );
}
