/*
 * Keeps the message text for each dialog, one string per DialogMessages value, in a fixed-length
 * list. The list is filled from DefaultDialogMessages at construction and can afterwards only be
 * edited in place through the enum indexer. Every edit is reported as a Changed event by
 * NotifyListBase. The messages can be blanked but never removed.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class DialogMessageList : Xceed.Zip.Sfx.NotifyListBase
  {
    #region Constructors/Destructor
    
    internal DialogMessageList() : base()
    {
      // InternalAdd is used because ListAdd would throw on this fixed-size list; a message's
      // position in the array becomes its DialogMessages index.
      foreach( string defaultDialogMessage in DefaultDialogMessages )
      {
        this.InternalAdd( defaultDialogMessage );
      }
    }
    
    internal DialogMessageList( DialogMessageList template ) : base( template )
    {
    }
    
    #endregion Constructors/Destructor

    #region Public Methods
    
    public bool Contains( string value )
    {
      return( this.ListContains( value ) );
    }
    
    public DialogMessages IndexOf( string value )
    {
      // If the text is not found, the -1 from ListIndexOf is returned as a DialogMessages value.
      return( (DialogMessages)this.ListIndexOf( value ) );
    }
    
    public string this[ DialogMessages index ]
    {
      get
      {
        return( (string)this.ListGetItem( (int) index ) );
      }
      set
      {
        this.ListSetItem( (int) index, value );
      }
    }

    public void Clear()
    {
      for( int i = 0; i < this.Count; i++ )
      {
        // Clearing writes string.Empty into every slot and raises Changed once per slot, because
        // removing entries is not allowed on a fixed-size list.
        this[ (DialogMessages) i ] = string.Empty;
      }
    }
    
    #endregion Public Methods
    
    #region Protected Methods
    /// <summary>
    /// Being fixed-size blocks every add, insert and remove path in ListBase, but leaves
    /// ListSetItem working.
    /// </summary>
    public override bool IsFixedSize
    {
      get
      {
        return ( true );
      }
    }
    
    // Returns true if all the collection is read-only, false otherwise.
    public override bool IsReadOnly
    {
      get
      {
        return ( false );
      }
    }

    protected override void OnValidate(object value)
    {
      base.OnValidate(value);
      // Null is already rejected by the base validation, so only non-string objects reach this
      // throw.
      if( !( value is string ) )
        throw new ArgumentException( "Only string types can be added to a DialogMessageList.", "value" );
    }
    #endregion Protected Methods
    
    #region Static Variables
    
    /// <summary>
    /// Angle-bracket tokens such as &lt;DiskNumber&gt; are stored as plain text, and this class
    /// never replaces them. The empty entry still takes up a slot, so each later message keeps its
    /// DialogMessages position.
    /// </summary>
    private static readonly string[] DefaultDialogMessages = new string[]
      {
        "All files were successfully unzipped.",
        "An error occured while unzipping. One or more files were not succesfully unzipped. The error code is <ErrorNumber>.",
        "Unable to create folder '<DestinationFolder>'.",
        "Welcome to the Xceed Zip Self-Extractor. This program will unzip some files onto your system.",
        "",
        "Select the folder where you want to unzip the files to.",
        "A password is required for file:",
        "This self-extracting zip file is part of a multidisk zip file. Please insert the last disk of the set.",
        "Please insert disk #<DiskNumber>.",
        "Are you sure you want to abort the unzipping process?",
        "Folder '<DestinationFolder>' does not exist. Do you want to create it?",
        "The file '<DestinationFile>' already exists. Do you want to overwrite it?",
        "Unzipping file:"
      };
    #endregion Static Variables
  }
}
