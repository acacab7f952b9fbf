using System;

namespace Xceed.Utils.Files
{
  /// <summary>
  /// Matches file names against wildcard masks.
  /// </summary>
  internal class FileMatching
  {
    private FileMatching()
    {
    }

    /// <summary>
    /// Indicates whether a name matches a mask. In the mask, '*' stands for any sequence of
    /// characters, the empty one included, and '?' for exactly one character. A mask ending with
    /// ".*" also matches the names without an extension, so "*.*" matches every name.
    /// </summary>
    /// <param name="name">The name to check.</param>
    /// <param name="mask">The mask.</param>
    /// <param name="caseSensitive">True to tell upper and lower case apart.</param>
    public static bool MatchName( string name, string mask, bool caseSensitive )
    {
      if( name == null )
        throw new ArgumentNullException( "name" );

      if( mask == null )
        throw new ArgumentNullException( "mask" );

      if( Match( name, mask, caseSensitive ) )
        return true;

      if( mask.EndsWith( ".*" ) && ( name.IndexOf( '.' ) == -1 ) )
        return Match( name, mask.Substring( 0, mask.Length - 2 ), caseSensitive );

      return false;
    }

    private static bool Match( string name, string mask, bool caseSensitive )
    {
      int nameIndex = 0;
      int maskIndex = 0;

      // Where to resume when a character does not match: after the last '*' met, with that
      // star standing for one more character of the name.
      int starIndex = -1;
      int starNameIndex = 0;

      while( nameIndex < name.Length )
      {
        if( maskIndex < mask.Length )
        {
          char maskChar = mask[ maskIndex ];

          if( maskChar == '*' )
          {
            starIndex = maskIndex;
            starNameIndex = nameIndex;
            maskIndex++;
            continue;
          }

          if( ( maskChar == '?' ) || SameChar( maskChar, name[ nameIndex ], caseSensitive ) )
          {
            maskIndex++;
            nameIndex++;
            continue;
          }
        }

        if( starIndex == -1 )
          return false;

        maskIndex = starIndex + 1;
        starNameIndex++;
        nameIndex = starNameIndex;
      }

      while( ( maskIndex < mask.Length ) && ( mask[ maskIndex ] == '*' ) )
        maskIndex++;

      return ( maskIndex == mask.Length );
    }

    private static bool SameChar( char a, char b, bool caseSensitive )
    {
      if( a == b )
        return true;

      if( caseSensitive )
        return false;

      return ( char.ToUpperInvariant( a ) == char.ToUpperInvariant( b ) );
    }
  }
}
