namespace Xceed.FileSystem
{
  /// <summary>
  /// Implemented by the items that can group several updates into one, such as the root of a
  /// file system written in one piece (an archive). Every BeginUpdate is matched by an EndUpdate.
  /// </summary>
  public interface IBatchUpdateable
  {
    void BeginUpdate();

    void BeginUpdate( FileSystemEvents events, object userData );

    void EndUpdate();

    void EndUpdate( FileSystemEvents events, object userData );
  }
}
