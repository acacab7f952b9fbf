using System;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace Tests
{
  public class LicensingTests
  {
    [Fact]
    public void EntryPointWithoutLicenceRefuses()
    {
      AppDomain domain = AppDomain.CreateDomain( "unlicensed", null, AppDomain.CurrentDomain.SetupInformation );
      try
      {
        LicenseException ex = Assert.Throws<LicenseException>( () => domain.DoCallBack( OpenCompressedStream ) );
        Assert.Contains( "license key", ex.Message );
      }
      finally
      {
        AppDomain.Unload( domain );
      }
    }

    private static void OpenCompressedStream()
    {
      new Xceed.Compression.CompressedStream( new MemoryStream() );
    }
  }
}
