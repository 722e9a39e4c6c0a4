/*
 * Implements built-in library functions as LuaFunction subclasses. Each Execute reads its
 * arguments from L.Stack starting at Base and returns how many results it left. Most functions
 * overwrite the slot at Top - 1 with a single result, while Next, Pairs and Ipairs put a key there
 * and push the value above it. LoadAssembly fills a shared list of assemblies that ImportType
 * later searches for a type name. The table functions work through the stack's raw get/set
 * helpers, with argument 1 as the table.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
namespace XNua
{
  public class Max : LuaFunction
  {
    public Max (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      // Get all numbers
      int top = L.Stack.Top - 1;

      // Get maximum
      double max = (L.Stack[L.Stack.Base]).ToNumber ();

      // Folds from the first argument: max(3, 7, 5) goes 3, 7, 7. Non-numeric strings become NaN
      // through ToNumber, and Math.Max returns NaN once either side is NaN.
      for (int i = L.Stack.Base + 1; i < L.Stack.Top; i++)
        max = Math.Max (max, (L.Stack[i]).ToNumber ());

      // Return only one value
      L.Stack[top] = max;

      return 1;
    }
  }

  public class Min : LuaFunction
  {
    public Min (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      // Get all numbers
      int top = L.Stack.Top - 1;

      // Get minimum
      double min = (L.Stack[L.Stack.Base]).ToNumber ();

      // Same fold with Math.Min; min(4, -2, 9) ends at -2.
      for (int i = L.Stack.Base + 1; i < L.Stack.Top; i++)
        min = Math.Min (min, (L.Stack[i]).ToNumber ());

      // Return only one value
      L.Stack[top] = min;

      return 1;
    }
  }

  public class Modulo : LuaFunction
  {
    public Modulo (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;
      int top = L.Stack.Top - 1;

      // C# % on doubles takes the sign of the dividend: -5 % 3 gives -2, and 5 % -3 gives 2.
      L.Stack[top] = (L.Stack[b].ToNumber ()) % (L.Stack[b + 1].ToNumber ());

      return 1;
    }
  }

  public class Pow : LuaFunction
  {
    public Pow (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;
      int top = L.Stack.Top - 1;

      L.Stack[top] = Math.Pow (L.Stack[b].ToNumber (), L.Stack[b + 1].ToNumber ());

      return 1;
    }
  }

  public class Rad : LuaFunction
  {
    public Rad (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;
      int top = L.Stack.Top - 1;

      // Degrees to radians: 180 gives Math.PI, and 90 gives about 1.5708.
      L.Stack[top] = L.Stack[b].ToNumber () * (Math.PI / 180);

      return 1;
    }
  }

  public class Sin : LuaFunction
  {
    public Sin (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;
      int top = L.Stack.Top - 1;

      L.Stack[top] = Math.Sin (L.Stack[b].ToNumber ());

      return 1;
    }
  }

  public class Sqrt : LuaFunction
  {
    public Sqrt (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;
      int top = L.Stack.Top - 1;

      L.Stack[top] = Math.Sqrt (L.Stack[b].ToNumber ());

      return 1;
    }
  }

  public class Tan : LuaFunction
  {
    public Tan (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;
      int top = L.Stack.Top - 1;

      L.Stack[top] = Math.Tan (L.Stack[b].ToNumber ());

      return 1;
    }
  }

  public class LoadAssembly : LuaFunction
  {
    /// <summary>
    /// One process-wide list, shared by every LoadAssembly and read by ImportType; the synchronized
    /// wrapper locks each single call on it.
    /// </summary>
    public static ArrayList Assemblies = ArrayList.Synchronized (new ArrayList ());
    public LoadAssembly (LuaReference globals) :
      base (globals)
    {
    }

    public override int Execute (LuaState L)
    {
      string strName = L.Stack[L.Stack.Base].ToString ();
      Assembly a = null;
      try
      {
        a = Assembly.Load (strName);
      }
      catch (Exception)
      {
        // If the first load throws, the same name is tried once more. If that also throws, nothing
        // is recorded and no result is returned.
        try
        {						
          a = Assembly.Load (strName);
        }
        catch (Exception)
        {
          return 0;
        }
      }
      // Keeps each assembly in the list once, even when its name is loaded again.
      if (Assemblies.IndexOf (a) == -1)
      {
        Assemblies.Add (a);				
      }
      return 0;
    }
  }

  public class ImportType : LuaFunction
  {
    public ImportType (LuaReference globals) :
      base (globals)
    {
    }

    public override int Execute (LuaState L)
    {
      string strType = L.Stack[L.Stack.Base].ToString ();
      // Assemblies are searched in load order, and the first one that defines the full type name
      // wins.
      foreach (Assembly a in LoadAssembly.Assemblies)
      {
        Type t = a.GetType (strType);
        if (t != null)
        {
          L.Stack[L.Stack.Top++] = new LuaTypeWrapper (t);
          return 1;
        }			
      }
      // No loaded assembly defines the name, so nil is pushed as the single result.
      L.Stack.Values[L.Stack.Top++] = NilClass.Instance;
      return 1;
    }
  }

  public class Next : LuaFunction
  {
    public Next (LuaReference globals) : base (globals) { }

    /// <summary>
    /// The first argument must be a table, or the cast throws. The second argument is the key
    /// the walk goes on after (nil or none: the first), found by walking GetNext up to it.
    /// </summary>
    public override int Execute (LuaState L)
    {
      LuaTable t = (LuaTable) (L.Stack[L.Stack.Base].O);
      LuaValue key = L.Stack.Top > L.Stack.Base + 1 ? L.Stack[L.Stack.Base + 1] : new LuaValue (NilClass.Instance);
      int i = -1;
      Node[] structure = null;
      // Restarts from the beginning and advances to the entry whose key Equals the given one, so
      // each call costs time in proportion to that key's place in the walk.
      if (key.O != NilClass.Instance)
        while (t.GetNext (ref structure, ref i) && !structure[i].key.Equals (key)) { }

      // One step past the matched key, or the first step when the key is nil, gives the entry to
      // return.
      if (t.GetNext (ref structure, ref i))
      {
        // The key replaces the slot at Top - 1 and the value is pushed above it, making two
        // results; zero results mark the end of the walk.
        L.Stack[L.Stack.Top - 1] = structure[i].key;
        L.Stack[L.Stack.Top++] = structure[i].val;
        return 2;
      }
      return 0;
    }
  }

  public class PairsFactory : LuaFunction
  {
    public PairsFactory (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;
      int top = L.Stack.Top - 1;

      // Each call builds a fresh Pairs with its own cursor, so two loops over one table do not
      // share position.
      L.Stack[top] = new Pairs (L.Globals, (LuaTable) (L.Stack[b].O));

      return 1;
    }
  }

  public class IpairsFactory : LuaFunction
  {
    public IpairsFactory (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;
      int top = L.Stack.Top - 1;

      L.Stack[top] = new Ipairs (L.Globals, (LuaTable) (L.Stack[b].O));

      return 1;
    }
  }

  public class Pairs : LuaFunction
  {
    /// <summary>
    /// Cursor into the table's node array, kept between calls so each Execute advances one entry; a
    /// null array and -1 mean not yet started.
    /// </summary>
    private Node[] currentStructure;
    private int currentIndex;
    private LuaTable table;

    public Pairs (LuaReference globals, LuaTable table)
      : base (globals)
    {
      currentStructure = null;
      currentIndex = -1;
      this.table = table;
    }

    public override int Execute (LuaState L)
    {
      // GetNext moves the cursor by reference; once it returns false, the iterator gives zero
      // results.
      if (table.GetNext (ref currentStructure, ref currentIndex))
      {
        L.Stack[L.Stack.Top - 1] = currentStructure[currentIndex].key;
        L.Stack[L.Stack.Top++] = currentStructure[currentIndex].val;
        return 2;
      }
      return 0;
    }
  }

  public class Ipairs : LuaFunction
  {
    private Node[] currentStructure;
    private int currentIndex;
    private LuaTable table;

    public Ipairs (LuaReference globals, LuaTable table) : base (globals)
    {
      currentStructure = null;
      currentIndex = -1;
      this.table = table;
    }

    public override int Execute (LuaState L)
    {
      // Same cursor scheme as Pairs, but it advances with GetNextInt instead of GetNext.
      if (table.GetNextInt (ref currentStructure, ref currentIndex))
      {
        L.Stack[L.Stack.Top - 1] = currentStructure[currentIndex].key;
        L.Stack[L.Stack.Top++] = currentStructure[currentIndex].val;
        return 2;
      }
      return 0;
    }
  }

  public class RawEqual : LuaFunction
  {
    public RawEqual (LuaReference globals) : base (globals) { }

    /// <summary>
    /// Replaces the slot at Top - 1 with the true or false singleton, chosen by rawequal on
    /// arguments 1 and 2.
    /// </summary>
    public override int Execute (LuaState L)
    {
      // Get stack top
      int top = L.Stack.Top - 1;

      // Do raw equality
      L.Stack[top] = L.Stack.rawequal (1, 2) ? (LuaReference) TrueClass.Instance : FalseClass.Instance;

      // Return only one value
      return 1;
    }
  }

  public class RawGet : LuaFunction
  {
    public RawGet (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      L.Stack.rawget (1);
      return 1;
    }
  }

  public class RawSet : LuaFunction
  {
    public RawSet (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      L.Stack.rawset (1);
      return 0;
    }
  }

  public class LuaToString : LuaFunction
  {
    public LuaToString (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      // Convert first object to string
      int top = L.Stack.Top - 1;
      L.Stack[top] = L.Stack.tostring (1);

      // Return 1 object
      return 1;
    }
  }

  public class LuaToNumber : LuaFunction
  {
    public LuaToNumber (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      // Convert first object to number
      int top = L.Stack.Top - 1;
      L.Stack[top] = L.Stack.tonumber (1);

      // Return 1 object
      return 1;
    }
  }

  public class TableSetN : LuaFunction
  {
    public TableSetN (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int b = L.Stack.Base;

      // The cast to int truncates toward zero: 3.9 becomes 3, and -1.5 becomes -1.
      double size = L.Stack[b + 1].ToNumber ();

      L.Stack.aux_setn (1, (int) size);

      return 0;
    }
  }

  public class TableGetN : LuaFunction
  {
    public TableGetN (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int top = L.Stack.Top - 1;
      int size = L.Stack.aux_getn (1);
      L.Stack[top] = new LuaValue (size);

      return 1;
    }
  }

  public class TableInsert : LuaFunction
  {
    public TableInsert (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int n = L.Stack.gettop ();
      int e = L.Stack.aux_getn (1) + 1;  /* new element index */
      int pos;  /* where to insert new element */

      // With two arguments the value is appended; otherwise argument 2 is the position and
      // argument 3 the value. With size 3, insert(t, v) uses pos = 4.
      if (n == 2)
      {  /* called with only 2 arguments */
        pos = e;  /* insert new element at the end */
      }
      else
      {
        pos = L.Stack.checkint (2);  /* 2nd argument is the position */

        // A position past the end grows the size to it. With size 3 and pos 6 the size becomes 6,
        // nothing shifts, and t[4] and t[5] are left as they were.
        if (pos > e)
        {
          e = pos;  /* grow array, if needed */
        }
        n = 3;  /* value to insert is the 3rd argument */
      }

      L.Stack.aux_setn (1, e);  /* new size */
      // Shifts from the top down so each element is copied before its slot is overwritten. With
      // size 3, insert(t, 2, v) does t[4]=t[3], t[3]=t[2], then t[2]=v.
      while ((--e) >= pos)
      {
        L.Stack.rawgeti (1, e);
        L.Stack.rawseti (1, e + 1);  /* t[e+1] = t[e] */
      }
      L.Stack.pushvalue (n);  /* push value to be inserted on the top of stack */
      L.Stack.rawseti (1, pos);  /* t[pos] = v */

      return 0;
    }
  }

  public class TableRemove : LuaFunction
  {
    public TableRemove (LuaReference globals) : base (globals) { }

    public override int Execute (LuaState L)
    {
      int e = L.Stack.aux_getn (1);
      int pos = L.Stack.optint (2, e);

      // An empty table gives no result and is left unchanged.
      if (e <= 0) return 0;  /* table is `empty' */
      L.Stack.aux_setn (1, e - 1);  /* t.n = n-1 */
      L.Stack.rawgeti (1, pos);  /* result = t[pos] */
      // With size 3, remove(t, 1) does t[1]=t[2] and t[2]=t[3], then sets t[3] to nil; the size
      // was already set to 2, and the old t[1] pushed above is the result.
      for (; pos < e; pos++)
      {
        L.Stack.rawgeti (1, pos + 1);
        L.Stack.rawseti (1, pos);  /* t[pos] = t[pos+1] */
      }
      L.Stack.pushnil ();
      L.Stack.rawseti (1, e);  /* t[e] = nil */
      return 1;
    }
  }
}
