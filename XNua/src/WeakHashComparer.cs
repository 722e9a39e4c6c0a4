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
    /// Either argument may be a weak reference (Hashtable passes the stored key first). A weak
    /// reference whose target has been collected never matches.
    /// </summary>
    bool System.Collections.IEqualityComparer.Equals (object x, object y)
    {
      x = LuaOldTable.Strong (x);
      y = LuaOldTable.Strong (y);
      return x != null && y != null && x.Equals (y);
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
