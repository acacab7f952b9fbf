using System.Collections.Generic;

namespace Xceed.Utils.Collections
{
  // Keeps released objects for reuse so that costly objects are not created
  // for every use. Derived classes create the objects and reset them on release.
  internal abstract class ObjectCache<T> where T : class
  {
    public T AcquireObject()
    {
      lock( m_objects )
      {
        if( m_objects.Count > 0 )
          return m_objects.Pop();
      }

      return this.CreateObject();
    }

    public void ReleaseObject( T value )
    {
      if( value == null )
        return;

      this.ResetObject( value );

      lock( m_objects )
      {
        if( m_objects.Count < MaximumCount )
          m_objects.Push( value );
      }
    }

    protected abstract T CreateObject();

    protected virtual void ResetObject( T value )
    {
    }

    private const int MaximumCount = 8;

    private Stack<T> m_objects = new Stack<T>();
  }
}
