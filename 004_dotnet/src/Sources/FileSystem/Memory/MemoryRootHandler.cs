/*
 * Serves as the top of a memory folder tree and keeps a process-wide registry that maps root names
 * to weak references. A root therefore lives only while something still refers to it. Name-based
 * lookups return the live root or register a new one, and the parameterless constructor picks a
 * fresh "RAM" name that is not in use. Dead registry entries are removed when met and by a
 * periodic sweep.
 */
using System;
using System.Collections;

namespace Xceed.FileSystem
{
  internal class MemoryRootHandler : MemoryFolderHandler
  {
    public MemoryRootHandler() : base ( null, string.Empty )
    {
      int hashCode = this.GetHashCode();
      // The name starts from the hash code and counts up past names held by live roots. For
      // example "RAM100" taken leads to "RAM101"; a dead entry under a candidate name is removed
      // and that name is reused.
      m_worldName = "RAM" + hashCode.ToString();

      WeakReference weakRef;
      lock( mg_worlds.SyncRoot )
      {
        weakRef = ( mg_worlds[m_worldName] as WeakReference );
        while( weakRef != null )
        {
          if( weakRef.IsAlive )
          {
            m_worldName = "RAM" + ( ++hashCode ).ToString();
            weakRef = ( mg_worlds[m_worldName] as WeakReference );
          }
          else
          {
            mg_worlds.Remove( m_worldName );
            weakRef = null;
          }
        }

        // A sweep runs once the registry holds more than 50 entries beyond the count left by the
        // last sweep. For example, 10 left after the last sweep means a sweep when a new root
        // arrives at 61 entries.
        if( ( mg_lastCleanupCount + 50 ) < mg_worlds.Count )
          CleanWorlds();

        mg_worlds.Add( m_worldName, new WeakReference( this ) );
      }

      m_exists = true;
    }

    private MemoryRootHandler( string worldName ) : base( null, string.Empty )
    {
      if( ( worldName == null ) || ( worldName.Length == 0 ) )
        throw new FileSystemInternalException( "Invalid virtual memory drive name." );

      m_worldName = worldName;
      m_exists = true;
    }
    

    public override string FullName
    {
      get
      {
        // The root name plus ":" and a separator, such as "RAM7:\"; child FullNames are built on
        // this prefix.
        return m_worldName + ":" + System.IO.Path.DirectorySeparatorChar;
      }
    }

    public override MemoryRootHandler Root
    {
      get
      {
        return this;
      }
    }

    public string WorldName
    {
      get
      {
        return m_worldName;
      }
    }

    /// <summary>
    /// A root always exists, so Create and Delete do nothing.
    /// </summary>
    public override void Create()
    {
      return;
    }

    public override void Delete()
    {
      return;
    }

    public static MemoryRootHandler GetRoot( string worldName )
    {
      MemoryRootHandler result;
      lock( mg_worlds.SyncRoot )
      {
        result = null;

        // Entries whose target has been collected are removed, and a new empty root is registered
        // under the same name, so earlier contents are not recovered.
        if( mg_worlds.Contains( worldName ) )
        {
          WeakReference reference = mg_worlds[worldName] as WeakReference;
          if( reference == null )
            mg_worlds.Remove( worldName );
          else
          {
            result = reference.Target as MemoryRootHandler;
            if( result == null )
              mg_worlds.Remove( worldName );
            else
              return result;
          }
        }

        if( ( mg_lastCleanupCount + 50 ) < mg_worlds.Count )
          CleanWorlds();

        result = new MemoryRootHandler( worldName );
        mg_worlds.Add( worldName, new WeakReference( result ) );
      }

      return result;
    }

    public static MemoryRootHandler GetRoot( ref string fullName )
    {
      // The string is split at the first ':' only. "RAM7:\x\y" yields root "RAM7" and hands "\x\y"
      // back through the ref parameter.
      string[] words = fullName.Split( new char[] { ':' }, 2 );
      if( ( words.Length != 2 ) || ( words[0].Length == 0 ) || ( words[1].Length == 0 ) )
        throw new ArgumentException( "The memory file name must contain a root part and a file name.", "fullName" );

      MemoryRootHandler result = GetRoot( words[0] );
      fullName = words[1];
      return result;
    }


    private string    m_worldName = string.Empty;


    /// <summary>
    /// Callers hold the registry lock, so the key scan and the removals are not interleaved with
    /// registrations. Dead keys are collected first because the Hashtable cannot be changed while
    /// it is enumerated.
    /// </summary>
    private static void CleanWorlds()
    {
      ArrayList deadWorlds = new ArrayList( mg_worlds.Count );

      foreach( string worldName in mg_worlds.Keys )
      {
        WeakReference reference = mg_worlds[worldName] as WeakReference;
        if( !reference.IsAlive )
          deadWorlds.Add( worldName );
      }

      foreach( string worldName in deadWorlds )
      {
        mg_worlds.Remove( worldName );
      }

      mg_lastCleanupCount = mg_worlds.Count;
    }

    private static long mg_lastCleanupCount;
    private static Hashtable mg_worlds = new Hashtable();
  }
}
