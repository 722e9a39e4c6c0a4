using System;
using System.Collections.Generic;

namespace XNua
{
  /// <summary>
  /// Equality comparer that matches Lua values against weak references to them.
  /// </summary>
  public class WeakHashComparer : System.Collections.IEqualityComparer
  {
    public static readonly WeakHashComparer Instance = new WeakHashComparer ();
    /// <summary>
    /// The first argument must be a LuaValue. A weak reference whose target has been collected
    /// never matches.
    /// </summary>
    bool System.Collections.IEqualityComparer.Equals (object x, object y)
    {
      LuaValue li = (LuaValue) x;

      if (y is WeakReference)
      {
        object target = ((WeakReference) y).Target;
        if (target != null)
        {
          LuaValue lz = (LuaValue) target;
          return li.Equals (lz);
        }
        else
          return false;
      }
      else
        return (x.Equals (y));
    }

    int System.Collections.IEqualityComparer.GetHashCode (object obj)
    {
      if (obj is WeakReference)
      {
        object target = ((WeakReference) obj).Target;
        // A collected target hashes to 0, so every dead entry lands in the same bucket.
        return target != null ? target.GetHashCode () : 0;
      }
      else
        return obj.GetHashCode ();
    }
  }
}
