/*
 * Shared helpers for the managed compression engine: assertion checks that call Debugger.Break
 * when a condition fails, and console output for the verbose trace messages.
 */
using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  static internal class BZLibCommon
  {
    const string BZ_VERSION = "1.0.1, 23-June-2000";
    const int BZ_MAX_ALPHA_SIZE = 258;
    const int BZ_MAX_CODE_LEN = 23;
    const int BZ_N_GROUPS = 6;
    const int BZ_G_SIZE = 50;
    const int BZ_N_ITERS = 4;
    const int BZ_MAX_SELECTORS = (2 + (900000 / BZ_G_SIZE));

    // We are using this method to make sure that we can notice if the lib fails!
    private static void Assert(bool bResult, string sTrace)
    {
      if (bResult == false)
      {
        System.Diagnostics.Debugger.Break();
      }
    }

    private static string BZ2_bzlibVersion()
    {
      return BZ_VERSION;
    }

    /// <summary>
    /// Always reaches Debugger.Break, because fail is false; errcode and the version string are
    /// appended to the message handed to Assert.
    /// </summary>
    private static void BZ2_bz__AssertH__fail(int errcode)
    {
      bool fail = false;
      Assert(fail, 
        "\n\nbzip2/libbzip2: internal error number %d.\n" + 
        "This is a bug in bzip2/libbzip2, %s.\n" + 
        "Please report it to me at: maintainer@mail.example.  If this happened\n" + 
        "when you were using some program which uses libbzip2 as a\n" + 
        "component, you should also report this bug to the author(s)\n" + 
        "of that program.  Please make an effort to report this bug;\n" + 
        "timely and accurate bug reports eventually lead to higher\n" + 
        "quality software.  Thanks.  Alex Morgan, 21 March 2000.\n\n" + 
        errcode + 
        "\n" + 
        BZ2_bzlibVersion() );
    }

    /// <summary>
    /// AssertH takes a numeric code and AssertD a message; both end in Assert when cond is false
    /// and do nothing otherwise.
    /// </summary>
    public static void AssertH(
      bool cond,
      int errcode)
    {
      if ( !cond )
      {
        BZ2_bz__AssertH__fail(errcode);
      }
    }

    public static void AssertD(
      bool cond,
      string msg)
    {
      if (!cond)
      {
        Assert(cond, msg);
      }
    }

    /// <summary>
    /// Formats arg into zf using composite-format placeholders such as {0:x}, then writes the
    /// result as one console line.
    /// </summary>
    public static void VPrintf(string zf, params object[] arg)
    {
      Console.WriteLine(zf, arg);
    }
  }
}
