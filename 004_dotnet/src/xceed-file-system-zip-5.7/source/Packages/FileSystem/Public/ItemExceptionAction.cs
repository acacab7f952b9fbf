namespace Xceed.FileSystem
{
  /// <summary>
  /// The action to take when an exception occurs while processing an item.
  /// </summary>
  public enum ItemExceptionAction
  {
    /// <summary>The exception is thrown to the caller.</summary>
    Throw = 0,
    /// <summary>The operation on the item is attempted again.</summary>
    Retry,
    /// <summary>The item is skipped and the operation goes on with the next item.</summary>
    Ignore
  }
}
