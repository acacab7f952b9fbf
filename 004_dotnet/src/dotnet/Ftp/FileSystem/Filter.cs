using System;
using System.Collections.Generic;
using System.IO;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Files;

namespace Xceed.FileSystem
{
  // ********************************************************************
  /// <summary>
  /// 	Represents a file or group of files or folders to be defined by filtering based on 
  /// 	certain criteria (Name, Size Date, attributes).
  /// </summary>
  public abstract class Filter
  {
    #region private fields 

    /// <summary>
    /// This is the scope used by the parameterless constructor.
    /// </summary>
    private FilterScope m_scope = FilterScope.File;

    #endregion private fields 

    #region constructors

    // ********************************************************************
    /// <summary>
    /// 	Represents a group of folders or files to be filtered based on their name, size, date or attribute.
    /// 	By default, FilterScope will be File.
    /// </summary>
    protected Filter()
    {
    }

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the Filter class with the specified type of filter.
    /// </summary>
    /// <param name = "scope">The specified filter type.</param>
    protected Filter( FilterScope scope )
    {
      m_scope = scope;
    }

    #endregion constructors

    #region public properties

    // ********************************************************************
    /// <summary>
    /// 	Gets or sets the scope of the filter.
    /// </summary>
    /// <value>The scope of the filter.</value>
    public virtual FilterScope Scope
    {
      get
      {
        return m_scope;
      }
      set
      {
        m_scope = value;
      }
    }

    #endregion public properties

    #region public static methods

    // ********************************************************************
    /// <summary>
    /// 	Returns an array of filters from the elements contained in a params array.
    /// </summary>
    /// <param name = "filters">The params arrays to be processed.</param>
    /// <returns>The array of filters.</returns>
    /// <remarks>
    ///   <list type = "bullet">
    ///     <item>String are converted to NameFilters</item>
    ///     <item>FileAttributes are converted to AttributeFilters</item>
    ///     <item>Caller must single properly</item>
    ///   </list>
    /// </remarks>
    public static Filter[] GetFiltersFromParams( params object[] filters )
    {
      // Null or empty input gives an empty array instead of an exception. Callers such as
      // AndFilter then reject it through their own count check.
      if( ( filters == null ) || ( filters.Length == 0 ) )
      {
        return new Filter[ 0 ];
      }

      // An exact Filter[] is returned as the same array, not a copy, so later changes to that
      // array show through. A subtype array such as NameFilter[] does not match this check and
      // takes the loop instead.
      if( filters.GetType() == typeof( Filter[] ) )
      {
        return ( Filter[] )filters;
      }

      List<Filter> compiledFilters = new List<Filter>();

      foreach( object filter in filters )
      {
        // Nested arrays are flattened. A Filter[] element is added whole. Any other array has each
        // element run back through this method, so strings and attributes inside it are converted
        // too.
        Array filterArray = filter as Array;

        if( filterArray != null )
        {

          Filter[] filterFilterArray = filterArray as Filter[];

          if( filterFilterArray != null )
          {
            compiledFilters.AddRange( filterFilterArray );
          }
          else
          {
            foreach( object flt in ( Array )filter )
            {
              // A single object is wrapped into a new one-element params array, so arrays nested
              // at any depth are flattened.
              compiledFilters.AddRange( GetFiltersFromParams( flt ) );
            }
          }
        }
        else
        {
          string text = filter as String;

          if( text != null )
          {
            // Only trailing whitespace is trimmed. Empty or blank strings are skipped silently,
            // unlike in the NameFilter constructor, which throws for them.
            text = text.TrimEnd();

            if( text.Length > 0 )
            {
              compiledFilters.Add( new NameFilter( text ) );
            }
          }
          else
          {
            // This needs a boxed FileAttributes value. An int with the same numeric value does not
            // qualify and reaches the exception below.
            if( filter is FileAttributes )
            {
              compiledFilters.Add( new AttributeFilter( ( FileAttributes )filter ) );
            }
            else
            {
              if( filter is Filter )
              {
                compiledFilters.Add( ( Filter )filter );
              }
              else
              {
                // Null elements end up here as well, because they pass none of the type tests
                // above.
                throw new ArgumentException( "The filter parameter array contains an unrecognized type.", "filters" );
              }
            }
          }
        }
      }

      return compiledFilters.ToArray();
    }

    // ********************************************************************
    /// <summary>
    /// 	Verifies if a FileSystemItem matches at least one filter in the array.
    /// </summary>
    /// <param name = "item">The FileSystemItem to check.</param>
    /// <param name = "filters">The array of filters.</param>
    /// <remarks>We return true if no filter can be applied to the FileSystemItem because in this case, its obvious that we cannot reject the item.</remarks>
    public static bool IsItemMatchingOne( FileSystemItem item, Filter[] filters )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );
      if( filters == null )
        throw new ArgumentNullException( "filters" );

      // Scope here means the item kind, tested through IsItemInScope. Filters whose scope excludes
      // the item's kind are skipped.
      bool oneFilterWasMatched = false;

      foreach( Filter filter in filters )
      {
        if( filter.IsItemInScope( item ) )
        {
          // This is set before the match test, so an in-scope filter that rejects still counts as
          // having applied.
          oneFilterWasMatched = true;

          if( filter.IsItemMatching( item ) )
          {
            return true;
          }
        }
      }

      // The result is true when no filter applied, which includes an empty array. It is false only
      // when at least one filter applied and all of them rejected.
      return !oneFilterWasMatched;
    }

    // ********************************************************************
    /// <summary>
    /// 	Checks if a FileSystem item matches at least one of the specified filters.
    /// </summary>
    /// <param name = "item">Object to check if it matches the filters specified in the second parameter.</param>
    /// <param name = "applicableScope">Scope of the filter</param>
    /// <param name = "filters">Array of filters to check if the first parameter belongs to.</param>
    /// <returns>Enumeration of the result of a filter to check if the item belongs in one of the filters specified in the third parameter.</returns>
    /// <remarks>
    ///   <para>We return <see cref = "FilterResult.NotApplicable">NotApplicable</see> if no filter can be applied to the FileSystemItem because in this case its obvious that we cannot reject the item.</para>
    ///   <para>With inheritance, we can affect scoping for recursion on filtering type of objects.</para>
    /// </remarks>
    public static FilterResult IsItemMatchingOne( FileSystemItem item, FilterScope applicableScope, Filter[] filters )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );
      if( filters == null )
        throw new ArgumentNullException( "filters" );

      // The first Accept returns immediately. Reject is returned only if some filter rejected and
      // none accepted. NotApplicable is returned when every filter was skipped or the array was
      // empty. A null element throws NullReferenceException.
      FilterResult returnResult = FilterResult.NotApplicable;

      foreach( Filter filter in filters )
      {
        switch( filter.IsItemMatching( item, applicableScope ) )
        {
        case FilterResult.Accept:
          return FilterResult.Accept;

        case FilterResult.Reject:
          returnResult = FilterResult.Reject;
          break;
        }
      }

      return returnResult;
    }

    // ********************************************************************
    /// <summary>
    /// 	Checks if a FileSystemItem matches with all filters specified in the array.
    /// </summary>
    /// <param name = "item">The FileSystemItem to check.</param>
    /// <param name = "filters">The array of filters.</param>
    /// <remarks>We return true if no filter can be applied to the FileSystemItem because in this case its obvious that we cannot reject the item.</remarks>
    public static bool IsItemMatchingAll( FileSystemItem item, Filter[] filters )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );
      if( filters == null )
        throw new ArgumentNullException( "filters" );

      // The first in-scope rejection returns false. Out-of-scope filters are ignored, and an empty
      // array gives true.
      foreach( Filter filter in filters )
      {
        if( ( filter.IsItemInScope( item ) == true ) && ( filter.IsItemMatching( item ) == false ) )
        {
          return false;
        }
      }

      return true;
    }

    // ********************************************************************
    /// <summary>
    /// 	Obtains the detailed result of whether an item has matched with all the filters
    /// 	specified in an array.
    /// </summary>
    /// <param object="item">The item to check.</param>
    /// <param object="applicableScope">Scope of the filter.</param>
    /// <param object="filters">The array of filters.</param> 
    /// <remarks>
    /// <para>
    /// 	We return <see cref="FilterResult.NotApplicable" /> if no filter can be
    /// 	applied to the FileSystemItem because in this case its obvious that we cannot
    /// 	accept or reject it.
    /// </para>
    /// </remarks>
    public static FilterResult IsItemMatchingAll( FileSystemItem item, FilterScope applicableScope, Filter[] filters )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );
      if( filters == null )
        throw new ArgumentNullException( "filters" );

      // The first Reject returns immediately. Accept needs at least one acceptance and no
      // rejection. NotApplicable is returned when every filter was skipped or the array was empty.
      FilterResult returnResult = FilterResult.NotApplicable;

      foreach( Filter filter in filters )
      {
        switch( filter.IsItemMatching( item, applicableScope ) )
        {
        case FilterResult.Reject:
          return FilterResult.Reject;

        case FilterResult.Accept:
          returnResult = FilterResult.Accept;
          break;
        }
      }

      return returnResult;
    }

    #endregion public static methods

    #region abstract methods 

    // ********************************************************************
    /// <summary>
    /// 	Verifies if a FileSystemItem matches a filter.
    /// </summary>
    /// <param name = "item">The FileSystemItem to check.</param>
    /// <remarks>The derived class must implement this method.</remarks>
    public abstract bool IsItemMatching( FileSystemItem item );

    #endregion abstract methods 

    #region internal methods 

    // ********************************************************************
    /// <summary>
    /// 	Obtains the detailed result of whether an item has matched with the filter.
    /// </summary>
    /// <param name="item">The item to check.</param>
    /// <param name="applicableScope">Scope of the filter.</param>  
    /// <remarks>
    ///   <para>We return <see cref="FilterResult.NotApplicable" /> if the filter is not in line with the scope of this item.</para>
    /// </remarks>
    public virtual FilterResult IsItemMatching( FileSystemItem item, FilterScope applicableScope )
    {
      // This compares against the flags passed in, not against the item's kind. Any shared bit
      // makes the filter apply. For example, a File filter applies under File|Folder even when the
      // item is a folder.
      if( ( this.Scope & applicableScope ) == 0 )
      {
        return FilterResult.NotApplicable;
      }

      return this.IsItemMatching( item ) ? FilterResult.Accept : FilterResult.Reject;
    }

    #endregion internal methods

    #region protected methods 

    // ********************************************************************
    /// <summary>
    /// 	Determines the type of FileSystemItem and returns this based on its value in the FilterScope (i.e., file, folder or recursive)
    /// </summary>
    /// <param name = "item">The FileSystemItem to check.</param>
    protected bool IsItemInScope( FileSystemItem item )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );

      // An item that is neither AbstractFile nor AbstractFolder is always out of scope. The
      // matching flag bit must be set exactly.
      if( item is AbstractFile )
        return ( ( this.Scope & FilterScope.File ) == FilterScope.File );
      if( item is AbstractFolder )
        return ( ( this.Scope & FilterScope.Folder ) == FilterScope.Folder );

      return false;
    }

    #endregion protected methods 
  } //Filter
} //namespace Xceed.FileSystem
