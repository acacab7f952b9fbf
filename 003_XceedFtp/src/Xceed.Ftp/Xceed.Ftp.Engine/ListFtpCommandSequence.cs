/*
 * Lists a remote path with a TYPE command, a data-channel setup and LIST. It keeps the raw lines
 * and, when parsers were given, the parsed items. The listing uses machine format only when full
 * entries are wanted and the provider is set to that method; otherwise it uses the standard
 * format.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class ListFtpCommandSequence : FtpCommandSequence
  {
    public ListFtpCommandSequence( string pathName, bool namesOnly,
      IProvideFtpCommands commandProvider )
      : this( pathName, namesOnly, commandProvider, null )
    {
    }

    public ListFtpCommandSequence( string pathName, bool namesOnly,
      IProvideFtpCommands commandProvider, FtpListingParserList parsers )
    {
      if( commandProvider == null )
        throw new ArgumentNullException( "commandProvider" );

      // Names-only listings never use machine format. For example, namesOnly false with a provider
      // set to MachineFormat gives MachineFormat, and every other combination gives Standard.
      ListingMethod method =
        ( ( namesOnly ) || ( commandProvider.ListingMethod != ListingMethod.MachineFormat ) ) ?
        ListingMethod.Standard :
        ListingMethod.MachineFormat;

      if( parsers != null )
      {
        if( method == ListingMethod.MachineFormat )
        {
          // A new list is built so the caller's parser list is left unchanged.
          m_parsers = new FtpListingParserList();

          // Copy every parser except the default parser.
          foreach( FtpListingParser parser in parsers )
          {
            // The default parser is left out, and the machine-format parser goes last.
            if( !parser.IsDefaultParser )
              m_parsers.Add( parser );
          }

          // Place the new machine format parser at the end.
          m_parsers.Add( new FtpMachineListingParser() );
        }
        else
          m_parsers = parsers;
      }


      ListFtpCommand list = new ListFtpCommand( pathName, method, namesOnly );

      // Order matters: the data command completes before LIST starts, so the base class can hand
      // its data channel over.
      this.AddCommand( commandProvider.GetTypeCommand( true ) );
      this.AddCommand( commandProvider.GetDataCommand() );
      this.AddCommand( list );
    }

    protected ListFtpCommandSequence( ListFtpCommandSequence template )
      : base( template )
    {
      // The copy shares the parser list by reference, while the children themselves are
      // deep-copied by the base constructor.
      m_parsers = template.m_parsers;
    }

    public FtpItemInfoList Items
    {
      get
      {
        return m_items;
      }
    }

    public StringList Lines
    {
      get
      {
        return m_lines;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new ListFtpCommandSequence( this );
    }

    protected override bool OnCommandCompleted( BaseFtpCommand command,
      FtpReply reply )
    {
      // The base hook runs first so that a data channel from the data command is stored.
      bool result = base.OnCommandCompleted( command, reply );

      ListFtpCommand list = command as ListFtpCommand;
      if( list != null )
      {
        m_lines = list.Lines;

        // Without parsers, Items stays the empty list created with the object, and only Lines is
        // filled.
        if( m_parsers != null )
          m_items = m_parsers.ParseListing( m_lines );
      }

      return result;
    }

    protected override bool OnCommandCompleted( BaseFtpCommand command,
      Exception except )
    {
      return base.OnCommandCompleted( command, except );
    }

    private StringList m_lines = new StringList( true, true );
    private FtpItemInfoList m_items = new FtpItemInfoList( true, true );
    private FtpListingParserList m_parsers = null;
  }
}
