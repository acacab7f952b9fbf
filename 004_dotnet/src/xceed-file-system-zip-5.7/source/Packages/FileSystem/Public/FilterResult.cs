namespace Xceed.FileSystem
{
  /// <summary>
  /// The detailed result of applying one or more filters to an item.
  /// </summary>
  public enum FilterResult
  {
    /// <summary>No filter applies to the item in the requested scope.</summary>
    NotApplicable = 0,
    /// <summary>The item matches.</summary>
    Accept,
    /// <summary>The item does not match.</summary>
    Reject
  }
}
