using System;

using Xceed.Utils.Collections;

namespace Xceed.Zip
{
  // A collection of extra headers, such as the extra headers given to every new
  // item of an archive. Like ExtraHeaderList, an extra header is found by its
  // signature.
  internal class ExtraHeaderCollection : ListBase
  {
    internal ExtraHeaderCollection()
      : base()
    {
    }

    public int Add( ExtraHeader value )
    {
      return this.ListAdd( value );
    }

    public void Remove( ExtraHeader value )
    {
      this.ListRemove( value );
    }

    public ExtraHeader Find( short signature )
    {
      foreach( ExtraHeader extraHeader in this )
      {
        if( extraHeader.Signature == signature )
          return extraHeader;
      }

      return null;
    }

    protected override void OnValidate( object value )
    {
      base.OnValidate( value );

      if( !( value is ExtraHeader ) )
        throw new ArgumentException( "Only ExtraHeader types can be added to an ExtraHeaderCollection.", "value" );
    }
  }
}
