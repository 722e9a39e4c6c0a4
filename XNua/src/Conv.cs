/*
 * Moves values between the script runtime's tagged LuaValue and boxed .NET values through three
 * static delegate tables, which the static constructor fills once. GetToCLRConv picks a reader
 * that turns a LuaValue into a boxed value for a parameter type. GetFromCLRConv picks a builder
 * that returns a new LuaValue. GetToLuaConv picks a writer that stores a boxed value into a slot
 * of LuaState.Stack.Values. The string and object converters in the last two tables share the
 * objects cache, so repeated conversions of an equal string or object reuse one wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace XNua
{

  /// <summary>
  /// Converter tables between script values and .NET types, keyed by exact Type. Unknown types fall
  /// back to the object entry.
  /// </summary>
  class TypeChecker
  {
    /// <summary>
    /// Caches the wrapper created for each .NET object and string, so the same object always maps
    /// to the same reference. Entries are never removed, so cached objects stay reachable.
    /// </summary>
    static Dictionary<object, LuaReference> objects = new Dictionary<object, LuaReference> (256);
    /// <summary>
    /// The reading table has no entries for string, bool, LuaValue or LuaReference, so those types
    /// get getAsObject. A string parameter then receives the reference's CLRObject, or a boxed
    /// double when the value is a number.
    /// </summary>
    static Dictionary<Type, ConvToCLR> toCLRConverters = new Dictionary<Type, ConvToCLR> (256);
    /// <summary>
    /// Unlike the writing table, this one has no void entry, so typeof(void) gets the object entry
    /// here.
    /// </summary>
    static Dictionary<Type, ConvFromCLR> fromCLRConverters = new Dictionary<Type, ConvFromCLR> (256);
    static Dictionary<Type, ConvToLua> toLuaConverters = new Dictionary<Type, ConvToLua> (256);

    /// <summary>
    /// Runs once, before any static member is first used. Each table's object entry must exist,
    /// because the three Get methods index typeof(object) directly and would throw
    /// KeyNotFoundException without it.
    /// </summary>
    static TypeChecker ()
    {
      // Each name such as getAsSbyte has two overloads, one taking ref LuaValue and one taking
      // object. The delegate type's signature decides which overload is bound.
      toCLRConverters[typeof (sbyte)] = new ConvToCLR (getAsSbyte);
      toCLRConverters[typeof (byte)] = new ConvToCLR (getAsByte);
      toCLRConverters[typeof (short)] = new ConvToCLR (getAsShort);
      toCLRConverters[typeof (ushort)] = new ConvToCLR (getAsUshort);
      toCLRConverters[typeof (int)] = new ConvToCLR (getAsInt);
      toCLRConverters[typeof (uint)] = new ConvToCLR (getAsUint);
      toCLRConverters[typeof (long)] = new ConvToCLR (getAsLong);
      toCLRConverters[typeof (ulong)] = new ConvToCLR (getAsUlong);
      toCLRConverters[typeof (double)] = new ConvToCLR (getAsDouble);
      toCLRConverters[typeof (char)] = new ConvToCLR (getAsChar);
      toCLRConverters[typeof (float)] = new ConvToCLR (getAsFloat);
      toCLRConverters[typeof (decimal)] = new ConvToCLR (getAsDecimal);
      toCLRConverters[typeof (object)] = new ConvToCLR (getAsObject);

      // These converters unbox, so the boxed value's runtime type must be exactly the key type. A
      // boxed int passed to the long entry throws InvalidCastException.
      fromCLRConverters[typeof (sbyte)] = new ConvFromCLR (getAsSbyte);
      fromCLRConverters[typeof (byte)] = new ConvFromCLR (getAsByte);
      fromCLRConverters[typeof (short)] = new ConvFromCLR (getAsShort);
      fromCLRConverters[typeof (ushort)] = new ConvFromCLR (getAsUshort);
      fromCLRConverters[typeof (int)] = new ConvFromCLR (getAsInt);
      fromCLRConverters[typeof (uint)] = new ConvFromCLR (getAsUint);
      fromCLRConverters[typeof (long)] = new ConvFromCLR (getAsLong);
      fromCLRConverters[typeof (ulong)] = new ConvFromCLR (getAsUlong);
      fromCLRConverters[typeof (double)] = new ConvFromCLR (getAsDouble);
      fromCLRConverters[typeof (char)] = new ConvFromCLR (getAsChar);
      fromCLRConverters[typeof (float)] = new ConvFromCLR (getAsFloat);
      fromCLRConverters[typeof (decimal)] = new ConvFromCLR (getAsDecimal);
      fromCLRConverters[typeof (string)] = new ConvFromCLR (getAsString);
      fromCLRConverters[typeof (bool)] = new ConvFromCLR (getAsBoolean);
      fromCLRConverters[typeof (LuaValue)] = new ConvFromCLR (getAsValue);
      fromCLRConverters[typeof (LuaReference)] = new ConvFromCLR (getAsReference);
      fromCLRConverters[typeof (object)] = new ConvFromCLR (getAsObject);

      toLuaConverters[typeof (sbyte)] = new ConvToLua (setAsNumberFromSbyte);
      toLuaConverters[typeof (byte)] = new ConvToLua (setAsNumberFromByte);
      toLuaConverters[typeof (short)] = new ConvToLua (setAsNumberFromShort);
      toLuaConverters[typeof (ushort)] = new ConvToLua (setAsNumberFromUshort);
      toLuaConverters[typeof (int)] = new ConvToLua (setAsNumberFromInt);
      toLuaConverters[typeof (uint)] = new ConvToLua (setAsNumberFromUint);
      toLuaConverters[typeof (long)] = new ConvToLua (setAsNumberFromLong);
      toLuaConverters[typeof (ulong)] = new ConvToLua (setAsNumberFromUlong);
      toLuaConverters[typeof (double)] = new ConvToLua (setAsNumberFromDouble);
      toLuaConverters[typeof (char)] = new ConvToLua (setAsNumberFromChar);
      toLuaConverters[typeof (float)] = new ConvToLua (setAsNumberFromFloat);
      toLuaConverters[typeof (decimal)] = new ConvToLua (setAsNumberFromDecimal);
      toLuaConverters[typeof (string)] = new ConvToLua (setAsString);
      toLuaConverters[typeof (bool)] = new ConvToLua (setAsBoolean);
      toLuaConverters[typeof (LuaValue)] = new ConvToLua (setAsValue);
      toLuaConverters[typeof (LuaReference)] = new ConvToLua (setAsReference);
      // Lets a method's void return type go through the same lookup as any other type.
      toLuaConverters[typeof (void)] = new ConvToLua (setAsNothing);
      toLuaConverters[typeof (object)] = new ConvToLua (setAsObject);
    }

    /// <summary>
    /// For example, typeof(int).MakeByRefType() becomes int and yields getAsInt, while an enum or
    /// string type misses the table and yields getAsObject.
    /// </summary>
    public static ConvToCLR GetToCLRConv (Type paramType)
    {			
      // A by-ref parameter type such as int& is converted as its element type.
      if (paramType.IsByRef)
      {
        paramType = paramType.GetElementType ();
      }

      ConvToCLR conv;
      if (toCLRConverters.TryGetValue (paramType, out conv))
      {
        return conv;
      }
      else
      {
        return toCLRConverters[typeof (object)];
      }
    }

    /// <summary>
    /// Unlike GetToCLRConv, a by-ref type is not unwrapped here, so it misses the table and gets
    /// setAsObject.
    /// </summary>
    public static ConvToLua GetToLuaConv (Type paramType)
    {
      ConvToLua conv;
      if (toLuaConverters.TryGetValue (paramType, out conv))
      {
        return conv;
      }
      else
      {
        return toLuaConverters[typeof (object)];
      }
    }

    /// <summary>
    /// Dictionary lookup rejects a null key, so a null Type throws ArgumentNullException here, as
    /// it does in the other two Get methods.
    /// </summary>
    public static ConvFromCLR GetFromCLRConv (Type paramType)
    {
      ConvFromCLR conv;
      if (fromCLRConverters.TryGetValue (paramType, out conv))
      {
        return conv;
      }
      else
      {
        return fromCLRConverters[typeof (object)];
      }
    }

    /// <summary>
    /// A value counts as a number only when O is null. The casts truncate and, in unchecked code,
    /// wrap out-of-range values: 300 as a byte becomes 44. A reference returns null instead.
    /// </summary>
    static object getAsSbyte (ref LuaValue val)
    {
      if (val.O == null)
        return (sbyte) val.N;
      else
        return null;
    }

    /// <summary>
    /// Unboxes to sbyte, then widens to double through the LuaValue(double) constructor, so
    /// (sbyte)-5 becomes N = -5.0 with O null.
    /// </summary>
    static LuaValue getAsSbyte (object val)
    {
      return new LuaValue ((sbyte) val);
    }

    static object getAsByte (ref LuaValue val)
    {
      if (val.O == null)
        return (byte) val.N;
      else
        return null;
    }

    static LuaValue getAsByte (object val)
    {
      return new LuaValue ((byte) val);
    }

    static object getAsShort (ref LuaValue val)
    {
      if (val.O == null)
        return (short) val.N;
      else
        return null;
    }

    static LuaValue getAsShort (object val)
    {
      return new LuaValue ((short) val);
    }

    static object getAsUshort (ref LuaValue val)
    {
      if (val.O == null)
        return (ushort) val.N;
      else
        return null;
    }

    static LuaValue getAsUshort (object val)
    {
      return new LuaValue ((ushort) val);
    }

    static object getAsInt (ref LuaValue val)
    {
      // Truncation goes toward zero: N = -2.7 gives -2 and N = 2.7 gives 2.
      if (val.O == null)
        return (int) val.N;
      else
        return null;
    }

    static LuaValue getAsInt (object val)
    {
      return new LuaValue ((int) val);
    }

    static object getAsUint (ref LuaValue val)
    {
      if (val.O == null)
        return (uint) val.N;
      else
        return null;
    }

    static LuaValue getAsUint (object val)
    {
      return new LuaValue ((uint) val);
    }

    static object getAsLong (ref LuaValue val)
    {
      if (val.O == null)
        return (long) val.N;
      else
        return null;
    }

    static LuaValue getAsLong (object val)
    {
      return new LuaValue ((long) val);
    }

    static object getAsUlong (ref LuaValue val)
    {
      if (val.O == null)
        return (ulong) val.N;
      else
        return null;
    }

    static LuaValue getAsUlong (object val)
    {
      return new LuaValue ((ulong) val);
    }

    static object getAsDouble (ref LuaValue val)
    {
      // N is returned as a boxed double with no cast, so no precision is lost.
      if (val.O == null)
        return val.N;
      else
        return null;
    }

    static LuaValue getAsDouble (object val)
    {
      return new LuaValue ((double) val);
    }

    static object getAsChar (ref LuaValue val)
    {
      // The number becomes a ushort first and is then taken as the UTF-16 code unit with that
      // value, so N = 65.0 gives the char whose code is 65.
      if (val.O == null)
        return (char) (ushort) val.N;
      else
        return null;
    }

    static LuaValue getAsChar (object val)
    {
      return new LuaValue ((char) val);
    }

    static object getAsFloat (ref LuaValue val)
    {
      // Narrowing keeps about 7 significant digits, and a magnitude beyond float range such as
      // 1e40 becomes infinity.
      if (val.O == null)
        return (float) val.N;
      else
        return null;
    }

    static LuaValue getAsFloat (object val)
    {
      return new LuaValue ((float) val);
    }

    static object getAsDecimal (ref LuaValue val)
    {
      // Goes through double, so a value with more than about 15 significant digits loses
      // precision.
      if (val.O == null)
        return (decimal) val.N;
      else
        return null;
    }

    static LuaValue getAsDecimal (object val)
    {
      // Rounds the decimal to the nearest double, so a decimal with more digits than a double
      // holds comes back slightly different.
      return new LuaValue ((double) (decimal) val);
    }

    static LuaValue getAsValue (object val)
    {
      // Unboxing a null object to a struct throws NullReferenceException, so null cannot stand for
      // an empty value here.
      return (LuaValue) val;
    }

    static LuaValue getAsReference (object val)
    {
      // A cast of null to a reference type succeeds, so a null argument reaches the nil branch
      // instead of throwing.
      LuaReference r = (LuaReference) val;
      if (r == null)
        r = NilClass.Instance;

      return new LuaValue (r);
    }

    /// <summary>
    /// Strings are cached by value, since equal strings are equal keys. Equal strings therefore
    /// share one LuaString.
    /// </summary>
    static LuaValue getAsString (object val)
    {
      string s = (string) val;
      if (s != null)
      {
        LuaReference r;
        // The objects cache is shared with the object converters, so whichever converter first
        // sees a given string fixes the wrapper type that later lookups of that string return.
        if (!objects.TryGetValue (val, out r))
        {
          r = new LuaString (s);
          objects[val] = r;
        }
        return new LuaValue (r);
      }
      else
      {
        return new LuaValue (NilClass.Instance);
      }
    }

    static LuaValue getAsBoolean (object val)
    {
      bool b = (bool) val;
      // Returns the shared singletons, so no allocation happens and later identity checks against
      // them hold.
      return b ? new LuaValue (TrueClass.Instance) : new LuaValue (FalseClass.Instance);
    }

    /// <summary>
    /// A reference yields its CLR object, so nil yields null and booleans yield bool values.
    /// </summary>
    static object getAsObject (ref LuaValue val)
    {
      // A number always comes back as a boxed double, whatever parameter type asked for it.
      if (val.O == null)
        return val.N;
      else
        return val.O.CLRObject;
    }

    static LuaValue getAsObject (object val)
    {
      if (val != null)
      {
        LuaReference r;
        // Keys use the object's own Equals and GetHashCode, so two distinct objects that compare
        // equal share the first wrapper created.
        if (!objects.TryGetValue (val, out r))
        {
          r = new LuaObjectWrapper (val);
          objects[val] = r;
        }
        return new LuaValue (r);
      }
      return new LuaValue (NilClass.Instance);
    }

    /// <summary>
    /// The setAs methods write straight into Values, bypassing the stack indexer. Clearing O is
    /// what marks the slot as a number.
    /// </summary>
    static void setAsNumberFromByte (LuaState L, int index, object val)
    {
      // Unboxes, then widens implicitly to double, so (byte)200 is stored as 200.0.
      L.Stack.Values[index].N = (byte) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromSbyte (LuaState L, int index, object val)
    {
      L.Stack.Values[index].N = (sbyte) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromShort (LuaState L, int index, object val)
    {
      L.Stack.Values[index].N = (short) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromUshort (LuaState L, int index, object val)
    {
      L.Stack.Values[index].N = (ushort) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromInt (LuaState L, int index, object val)
    {
      L.Stack.Values[index].N = (int) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromUint (LuaState L, int index, object val)
    {
      L.Stack.Values[index].N = (uint) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromLong (LuaState L, int index, object val)
    {
      // Doubles hold integers exactly only up to 2^53, so 2^53 + 1 is stored as 2^53.
      L.Stack.Values[index].N = (long) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromUlong (LuaState L, int index, object val)
    {
      // The same 2^53 limit applies, and ulong.MaxValue is stored as 2^64.
      L.Stack.Values[index].N = (ulong) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromDouble (LuaState L, int index, object val)
    {
      L.Stack.Values[index].N = (double) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromFloat (LuaState L, int index, object val)
    {
      L.Stack.Values[index].N = (float) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromChar (LuaState L, int index, object val)
    {
      L.Stack.Values[index].N = (char) val;
      L.Stack.Values[index].O = null;
    }

    static void setAsNumberFromDecimal (LuaState L, int index, object val)
    {
      // The same rounding applies as in getAsDecimal.
      L.Stack.Values[index].N = (double) (decimal) val;
      L.Stack.Values[index].O = null;
    }

    /// <summary>
    /// Copies the whole value, both N and O.
    /// </summary>
    static void setAsValue (LuaState L, int index, object val)
    {
      // Unboxing requires a boxed LuaValue, and a null val throws NullReferenceException.
      L.Stack.Values[index] = (LuaValue) val;
    }

    /// <summary>
    /// Only O is written, so a stale N may remain. A null reference is stored as nil.
    /// </summary>
    static void setAsReference (LuaState L, int index, object val)
    {
      LuaReference r = (LuaReference) val;
      if (r != null)
      {
        // N keeps whatever number the slot held before. This is harmless only because a non-null O
        // makes N ignored.
        L.Stack.Values[index].O = r;
      }
      else
      {
        L.Stack.Values[index].O = NilClass.Instance;
      }
    }

    static void setAsString (LuaState L, int index, object val)
    {
      string s = (string) val;
      if (s != null)
      {
        LuaReference r;
        if (!objects.TryGetValue (val, out r))
        {
          r = new LuaString (s);
          objects[val] = r;
        }
        // Like the other reference writers, this sets only O, and the slot reads as a string
        // because O is non-null.
        L.Stack.Values[index].O = r;
      }
      else
      {
        L.Stack.Values[index].O = NilClass.Instance;
      }
    }

    static void setAsBoolean (LuaState L, int index, object val)
    {
      bool b = (bool) val;
      // Stores the shared singletons, so the slot compares by identity with TrueClass.Instance or
      // FalseClass.Instance.
      if (b)
        L.Stack.Values[index].O = TrueClass.Instance;
      else
        L.Stack.Values[index].O = FalseClass.Instance;
    }

    /// <summary>
    /// Void return types leave the slot unchanged.
    /// </summary>
    static void setAsNothing (LuaState L, int index, object val)
    {
    }

    static void setAsObject (LuaState L, int index, object val)
    {
      // A null object becomes nil rather than a wrapper around null, so null is never added to the
      // cache.
      if (val != null)
      {
        LuaReference r;
        if (!objects.TryGetValue (val, out r))
        {
          r = new LuaObjectWrapper (val);
          objects[val] = r;
        }
        // Returns the same wrapper on every call for an equal object, so script code sees one
        // identity for that object across calls.
        L.Stack.Values[index].O = r;
      }
      else
      {
        L.Stack.Values[index].O = NilClass.Instance;
      }
    }
  }
}
