/*
 * Matches boxed LuaValue keys for a Hashtable the Lua way: values without an object match on N,
 * and values with objects need one tag and then that tag's equality rule.
 */
namespace XNua
{
	using System;
	using System.Collections;

	/// <summary>
	/// Comparer according to Lua rules, e.g. Lua equality
	/// Used together with hashtables
	/// </summary>
	public class LuaHashComparer : IEqualityComparer
	{
		public static readonly LuaHashComparer Instance = new LuaHashComparer();

		#region IEqualityComparer Members

		bool IEqualityComparer.Equals(object x,object y)
		{
			LuaValue xValue = (LuaValue)x;
			LuaValue yValue = (LuaValue)y;

			if(xValue.O==null)
			{
				// A value without an object never equals one that has one.
				return yValue.O==null && xValue.N==yValue.N;
			}
			else if(yValue.O!=null)
			{
				LuaReference xRef = xValue.O;
				LuaReference yRef = yValue.O;

				if(xRef.Tag==yRef.Tag)
				{
					if(xRef.Tag==LuaTypes.LUA_TSTRING)
					{
                    	// Strings match by text, so separately made LuaString objects with equal
                    	// text are one key.
                    	return ((LuaString)xRef).s == ((LuaString)yRef).s;
					}	
					else if(xRef.Tag==LuaTypes.LUA_TTABLE || xRef.Tag==LuaTypes.LUA_TUSERDATA)
						return xRef.Equals(yRef);
					else return xRef==yRef;
				}
				else return false;
			}
			else return false;
		}

		int IEqualityComparer.GetHashCode(object obj)
		{
			return ((LuaValue)obj).GetHashCode();
		}

		#endregion
	}
}
