/*
 * Represents Lua values as a struct that pairs a double with an optional reference. A null
 * reference means the value is the number in N. Otherwise the reference object (string, nil,
 * boolean or another LuaReference) carries the value and N is ignored. Conversions, indexing,
 * comparisons and metatable lookups test that null reference, then either answer for the number or
 * delegate to the reference's virtual members. Nil, true and false are single shared instances,
 * while strings are wrapped afresh on each conversion and compared by content.
 */
using System;
using System.Globalization;

namespace XNua
{
  public struct LuaValue
  {
    /// <summary>
    /// Meaningful only while O is null; once O is set, every member of this struct reads O instead.
    /// </summary>
    public double N;
    public LuaReference O;

    public LuaValue (double n, LuaReference o)
    {
      N = n;
      O = o;
    }

    public LuaValue (double n)
      : this (n, null) { }


    /// <summary>
    /// Each call wraps the text in a new LuaString, so two values made from the same string hold
    /// distinct objects; Equals and == compare string text so they still match.
    /// </summary>
    public LuaValue (string s)
      : this (0.0, new LuaString (s)) { }


    public LuaValue (LuaReference o)
      : this (0.0, o) { }


    public static implicit operator LuaValue (double n)
    {
      return new LuaValue (n);
    }

    public static implicit operator LuaValue (string s)
    {
      return new LuaValue (s);
    }

    public static implicit operator LuaValue (LuaReference o)
    {
      return new LuaValue (o);
    }

    /// <summary>
    /// Returns true if the value is a reference, otherwise it's a number
    /// </summary>
    public bool IsReference
    {
      get { return (O != null); }
    }

    /// <summary>
    /// Only references can be indexed, and the lookup is left to the reference's own indexer; a
    /// number throws on both get and set.
    /// </summary>
    public LuaValue this[string index]
    {
      get
      {
        if (IsReference)
          return O[index];
        else
          throw new RuntimeException ("the value cannot be indexed");
      }

      set
      {
        if (IsReference)
          O[index] = value;
        else
          throw new RuntimeException ("the value cannot be indexed");
      }
    }

    /// <summary>
    /// Converts the value to a number
    /// </summary>
    /// <returns>A double representing the value</returns>
    public double ToNumber ()
    {
      return (O == null) ? N : O.ToNumber ();
    }


    /// <summary>
    /// Converts the value to a string
    /// </summary>
    /// <returns>The resulting string</returns>
    public string ToStr ()
    {
      return (O == null) ? N.ToString (CultureInfo.InvariantCulture) : O.ToString ();
    }


    /// <summary>
    /// Converts the value a boolean
    /// </summary>
    /// <returns>True or false</returns>
    public bool ToBoolean ()
    {
      // A number is always true, zero included; among references, nil and false override ToBoolean
      // to return false.
      return (O == null) ? true : O.ToBoolean ();
    }


    /// <summary>
    /// Gets or sets the metatable
    /// </summary>
    public LuaReference Metatable
    {
      // A number reports the nil singleton as its metatable. The setter throws for every value,
      // references included.
      get { return (O == null) ? NilClass.Instance : O.Metatable; }
      set { throw new RuntimeException ("value cannot have a metatable"); }
    }


    /// <summary>
    /// Gets the CLR object for the Lua value
    /// </summary>
    public object CLRObject
    {
      get
      {
        return (O == null) ? N : O.CLRObject;
      }
    }

    /// <summary>
    /// Raw equality checking (no meta-methods)
    /// </summary>
    public bool Equals (LuaValue v)
    {
      // Two numbers compare by value, so NaN never equals itself; two references defer to the
      // reference's Equals; a number and a reference are never equal.
      return (v.O == null && O == null) ? (v.N == N) :
          (((v.O != null) && (O != null)) ? (O.Equals (v.O)) : false);
    }


    public override bool Equals (object o)
    {
      if (o == null)
        return false;

      try
      {
        // Unboxing throws InvalidCastException when o is not a LuaValue, and the catch turns that
        // into false.
        LuaValue luaVal = (LuaValue) o;
        return ((luaVal.O == null) && (O == null)) ? (luaVal.N == N) :
            ((luaVal.O != null) && (O != null)) ? (O.Equals (luaVal.O)) : false;
      }
      catch (InvalidCastException)
      {
        return false;
      }
    }


    /// <summary>
    /// Raw less than checking (no meta-methods)
    /// </summary>
    public bool LessThan (LuaValue v)
    {
      // Two numbers compare directly and a number against a reference throws. A reference on the
      // left passes v.O, which is null when v is a number, to its own LessThan.
      if ((v.O == null) && (O == null))
        return (N < v.N);
      else if (O == null)
        throw new RuntimeException ("trying to compare incompatible values");
      else
        return (O.LessThan (v.O));
    }


    /// <summary>
    /// Raw greater than checking (no meta-methods)
    /// </summary>
    public bool GreaterThan (LuaValue v)
    {
      if ((v.O == null) && (O == null))
        return (N > v.N);
      else if (O == null)
        throw new RuntimeException ("trying to compare incompatible values");
      else
        return (O.GreaterThan (v.O));
    }


    public override int GetHashCode ()
    {
      return (O == null) ? (N.GetHashCode ()) : (O.GetHashCode ());
    }


    public override string ToString ()
    {
      return (O == null) ? N.ToString (CultureInfo.InvariantCulture) : O.ToString ();
    }


    /// <summary>
    /// ==
    /// </summary>
    public static bool operator == (LuaValue v1, LuaValue v2)
    {
      // Numbers compare by value, and two strings compare by their text. Any other pair falls back
      // to == on the two references. For example, two values built from "a" are equal here.
      return (v1.O == null) ? ((v2.O == null) && (v1.N == v2.N)) :
          ((v2.O != null) && (v1.O.Tag == LuaTypes.LUA_TSTRING) && (v2.O.Tag == LuaTypes.LUA_TSTRING)) ?
          (((LuaString) v1.O).s == ((LuaString) v2.O).s) : (v1.O == v2.O);
    }

    /// <summary>
    /// !=
    /// </summary>
    public static bool operator != (LuaValue v1, LuaValue v2)
    {
      // Mirrors == with each test negated, so for any pair exactly one of == and != holds, NaN
      // included.
      return (v1.O == null) ? ((v2.O != null) || (v1.N != v2.N)) :
          ((v2.O != null) && (v1.O.Tag == LuaTypes.LUA_TSTRING) && (v2.O.Tag == LuaTypes.LUA_TSTRING)) ?
          (((LuaString) v1.O).s != ((LuaString) v2.O).s) : (v1.O != v2.O);
    }

    public LuaTypes type
    {
      // Numbers carry no reference, so their type is answered here; every other type comes from
      // the reference's Tag.
      get { return IsReference ? this.O.Tag : LuaTypes.LUA_TNUMBER; }
    }

  }

  /// <summary>
  /// Tag lets LuaValue.== recognise a string and compare its text, and Hash stores the string's
  /// hash code cast to unsigned.
  /// </summary>
  public class LuaString : LuaReference
  {
    public LuaString (string s)
    {
      this.s = s;
      Tag = LuaTypes.LUA_TSTRING;
      Hash = (uint) s.GetHashCode ();
    }

    public override object CLRObject
    {
      get
      {
        return s;
      }
    }

    public override bool Equals (LuaReference r)
    {
      // Matches only another string reference with the same text; null or any other tag gives
      // false.
      return (r != null) && (r.Tag == LuaTypes.LUA_TSTRING) &&
          (s == (string) ((LuaString) r).CLRObject);
    }

    public override bool Equals (object o)
    {
      try
      {
        return (s == (string) ((LuaString) o).CLRObject);
      }
      catch (InvalidCastException)
      {
        return false;
      }
    }

    public override int GetHashCode ()
    {
      return s.GetHashCode ();
    }

    public override string ToString ()
    {
      return s;
    }

    public override string ToStr ()
    {
      return s;
    }

    /// <summary>
    /// Converts the string into a number.
    /// If the string isn't a number, then NaN is returned.
    /// </summary>
    /// <returns>A double representing the string, or NaN</returns>
    public override double ToNumber ()
    {
      try
      {
        // Lua reads numbers with a dot whatever the locale. Failure returns NaN rather than throwing.
        return double.Parse (s, CultureInfo.InvariantCulture);
      }
      catch
      {
        return double.NaN;
      }
    }

    public override bool LessThan (LuaReference r)
    {
      try
      {
        // String.CompareTo orders text by the current culture's rules rather than by code point. A
        // right side that is null or is not a LuaString raises a SystemException, which becomes
        // the Lua comparison error.
        return (0 > s.CompareTo (((LuaString) r).CLRObject));
      }
      catch (SystemException)
      {
        throw new RuntimeException ("trying to compare incompatible values");
      }
    }

    public override bool GreaterThan (LuaReference r)
    {
      try
      {
        return (0 < s.CompareTo (((LuaString) r).CLRObject));
      }
      catch (SystemException)
      {
        throw new RuntimeException ("trying to compare incompatible values");
      }
    }

    public string s;
  }

  /// <summary>
  /// Single shared nil, with a private constructor; Next tests for nil by comparing against
  /// Instance.
  /// </summary>
  public class NilClass : LuaReference
  {
    private NilClass ()
    {
      Tag = LuaTypes.LUA_TNIL;
      Hash = (uint) GetHashCode ();
    }

    public override object CLRObject
    {
      get
      {
        return null;
      }
    }

    public override bool ToBoolean ()
    {
      return false;
    }
    public override string ToString ()
    {
      return "nil";
    }
    public static NilClass Instance = new NilClass ();
  }


  /// <summary>
  /// Shares the boolean tag with FalseClass, so the two are told apart only by which instance is
  /// held; ToBoolean is left to the base class.
  /// </summary>
  public class TrueClass : LuaReference
  {
    private TrueClass ()
    {
      Tag = LuaTypes.LUA_TBOOLEAN;
      Hash = (uint) GetHashCode ();
    }

    public override object CLRObject
    {
      get
      {
        return true;
      }
    }

    public override string ToString ()
    {
      return "true";
    }
    public static TrueClass Instance = new TrueClass ();
  }


  public class FalseClass : LuaReference
  {
    private FalseClass ()
    {
      Tag = LuaTypes.LUA_TBOOLEAN;
      Hash = (uint) GetHashCode ();
    }

    public override object CLRObject
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Makes false, like nil, test false.
    /// </summary>
    public override bool ToBoolean ()
    {
      return false;
    }
    public override string ToString ()
    {
      return "false";
    }
    public static FalseClass Instance = new FalseClass ();
  }
}
