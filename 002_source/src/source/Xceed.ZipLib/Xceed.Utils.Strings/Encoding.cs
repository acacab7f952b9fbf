using System;
using System.Globalization;

using Xceed.Utils.Text;

namespace Xceed.Utils.Strings
{
  internal static class Encoding
  {
    // The OEM code page of the local machine's culture, as used by zip tools that
    // store names without the language encoding flag. Code page 437, or a code
    // page the runtime does not provide, gives the built-in CP437 encoding.
    public static System.Text.Encoding OEMEncoding
    {
      get
      {
        if( mg_oemEncoding == null )
        {
          System.Text.Encoding encoding = OEM437Encoding.OEM437;
          int codePage = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;

          if( codePage != 437 && codePage > 0 )
          {
            try
            {
              encoding = System.Text.Encoding.GetEncoding( codePage );
            }
            catch( ArgumentException )
            {
            }
            catch( NotSupportedException )
            {
            }
          }

          mg_oemEncoding = encoding;
        }

        return mg_oemEncoding;
      }
    }

    private static System.Text.Encoding mg_oemEncoding;
  }
}
