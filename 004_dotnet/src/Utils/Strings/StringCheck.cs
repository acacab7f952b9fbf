namespace Xceed.Utils.Strings
{
  /// <summary>
  /// Helpers for strings that may be null.
  /// </summary>
  internal class StringCheck
  {
    private StringCheck()
    {
    }

    /// <summary>
    /// Returns the string, or an empty string if it is null.
    /// </summary>
    public static string ReplaceNull( string value )
    {
      return ( value == null ) ? string.Empty : value;
    }
  }
}
