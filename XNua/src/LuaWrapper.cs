/*
 * Exposes a CLR object or type to the interpreter as userdata whose members are looked up by
 * string key through reflection. Each member found is wrapped in a proxy and cached in a table
 * that is shared by all wrappers of the same CLR type. Field and property proxies convert values
 * between the interpreter's values and CLR values, using converters chosen once from the member's
 * declared type. The type wrapper also picks a constructor proxy, so calling the wrapped type
 * creates an instance.
 */
namespace XNua
{
	using System;
	using System.Collections;
	using System.Reflection;

	public abstract class LuaWrapper : LuaReference
	{
		protected System.Object wrapped;
		protected Type wrappedType;
		/// <summary>
		/// Shared per CLR type through the subclasses' typeCache, so a member resolved by one
		/// wrapper is reused by all others of that type.
		/// </summary>
		protected Hashtable members;
		protected BindingFlags flags;

		public override Object CLRObject
		{
			get
			{
				return wrapped;
			}
		}

		/// <summary>
		/// The state argument is ignored; the lookup is the same as the single-key indexer.
		/// </summary>
		public override LuaValue this[LuaState L,LuaValue index]
		{
			get
			{
				return this[index];
			}
			set
			{
				this[index] = value;
			}
		}

		public override LuaValue this[LuaValue index]
		{
			// A nil key or a name that matches no member reads as nil. A name that does match is
			// resolved once and then cached.
			get
			{
				if (index.O == null)
				{
					return new LuaValue(NilClass.Instance);
				}

				String key = index.O.ToStr();

				object tmp = members[key];

				if (tmp != null)
				{
					return ((IMemberWrapper)tmp).GetValue(wrapped);
					
				}
				else
				{
					IMemberWrapper member = GetMember(key);

					if (member == null)
					{
						return new LuaValue(NilClass.Instance);
					}
					else
					{
						// Writes are locked because the cache table is shared across wrappers.
						lock (members) members[key] = member;
						return member.GetValue(wrapped);
					}
				}
			}
			set
			{
				// Unlike reading, assigning through a nil key or an unknown name throws.
				if (index.O == null)
				{
					throw new Exception("Member does not exist");
				}

				String key = index.O.ToString();
				object tmp = members[key];

				if (tmp != null)
				{
					((IMemberWrapper)tmp).SetValue(wrapped, value);
				}
				else
				{
					IMemberWrapper member = GetMember(key);

					if (member == null)
					{
						throw new Exception("Member does not exist");
					}
					else
					{
						lock (members) members[key] = member;
						member.SetValue(wrapped, value);
					}
				}
			}
		}

		/// <summary>
		/// Searches public members plus the subclass's instance or static flags. The first field,
		/// or the first property without index parameters, is returned in reflection order.
		/// Otherwise methods are counted: one yields a MethodProxy, several yield one
		/// OverloadedMethodProxy, and none yields null.
		/// </summary>
		private IMemberWrapper GetMember(String memberName)
		{
			IMemberWrapper ret = null;
			MemberInfo[] results = wrappedType.GetMember(memberName, BindingFlags.Public | flags);
			int methods = 0;

			foreach (MemberInfo member in results)
			{
				if (member.MemberType == MemberTypes.Field)
				{
					return new FieldProxy((FieldInfo)member);
				}

				if (member.MemberType == MemberTypes.Property)
				{
					PropertyInfo property = (PropertyInfo)member;
					if (property.GetIndexParameters().Length == 0)
					{
						return new PropertyProxy(property);
					}
				}

				if (member.MemberType == MemberTypes.Method)
				{
					methods++;
				}
			}
			if (methods == 1)
			{
				foreach (MemberInfo member in results)
				{
					if (member.MemberType == MemberTypes.Method)
					{
						ret = new MethodProxy(null, (MethodBase)member);
					}
				}
			}
			else if (methods > 1)
			{
				MethodInfo[] mi = new MethodInfo[methods];
				int i = 0;
				foreach (MemberInfo member in results)
				{
					if (member.MemberType == MemberTypes.Method)
					{
						mi[i++] = (MethodInfo)member;
					}
				}
				return new OverloadedMethodProxy(null, mi);
			}
			return ret;
		}

		public override bool ToBoolean()
		{
			return (wrapped != null);
		}

		public override String ToString()
		{
			return wrapped.ToString();
		}

		public override bool Equals(LuaReference r)
		{
			// Two references are equal only if the other one is tagged as userdata and wraps an
			// equal CLR object.
			return r != null && r.Tag == LuaTypes.LUA_TUSERDATA && wrapped.Equals(((LuaWrapper)r).CLRObject);
		}

		public override bool Equals(Object o)
		{
			if (o == null)
			{
				return false;
			}
			try
			{
				// A non-wrapper argument fails the cast and compares unequal rather than throwing.
				return wrapped.Equals(((LuaWrapper)o).CLRObject);
			} catch (System.InvalidCastException)
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			// Uses the wrapped object's hash, consistent with both Equals overloads.
			return wrapped.GetHashCode();
		}
	}

	public class LuaObjectWrapper : LuaWrapper
	{
		private static Hashtable typeCache = new Hashtable();

		public LuaObjectWrapper(Object wrapped)
		{
			this.wrapped = wrapped;
			// The member cache is keyed by the runtime type of the instance, so subclasses get
			// their own cache.
			wrappedType = wrapped.GetType();
			lock (typeCache)
			{
				members = (Hashtable)typeCache[wrappedType];
				if (members == null)
				{
					members = new Hashtable();
					typeCache[wrappedType] = members;
				}
			}
			flags = BindingFlags.Instance;
			Tag = LuaTypes.LUA_TUSERDATA;
		}
	}

	public class LuaTypeWrapper : LuaWrapper
	{
		private static Hashtable typeCache = new Hashtable();
		private LuaFunction constructor;

		public LuaTypeWrapper(Type wrapped)
		{
			this.wrapped = wrapped;
			wrappedType = wrapped;
			lock (typeCache)
			{
				members = (Hashtable)typeCache[wrappedType];
				if (members == null)
				{
					members = new Hashtable();
					typeCache[wrappedType] = members;
				}
			}
			// Only static members are reachable through a type wrapper; instances come from
			// calling it.
			flags = BindingFlags.Static;
			ConstructorInfo[] ctors = wrappedType.GetConstructors();
			// Any count other than exactly one public constructor, zero included, goes to the
			// overloaded proxy.
			if (ctors.Length == 1)
			{
				constructor = new MethodProxy(null, ctors[0]);
			} else
			{
				constructor = new OverloadedMethodProxy(null, ctors);
			}
			Tag = LuaTypes.LUA_TUSERDATA;
		}

		/// <summary>
		/// Invoking the type object from script runs the selected constructor proxy.
		/// </summary>
		public override int Call(LuaState L, int nResults, int firstArg)
		{
			return constructor.Call(L, nResults, firstArg);
		}
	}

	public class FieldProxy : IMemberWrapper
	{
		private FieldInfo field;
		private ConvFromCLR getConv;
		private ConvToCLR setConv;

		public FieldProxy(FieldInfo field)
		{
			this.field = field;
			// Both converters are fixed at construction, so each access skips type lookup.
			this.getConv = TypeChecker.GetFromCLRConv(field.FieldType);
			this.setConv = TypeChecker.GetToCLRConv(field.FieldType);
		}

		public LuaValue GetValue(Object wrapped)
		{
			return getConv(field.GetValue(wrapped));
		}

		public void SetValue(Object wrapped, LuaValue val)
		{
			// The setter converter takes the value by ref.
			field.SetValue(wrapped, setConv(ref val));
		}
	}

	public class PropertyProxy : IMemberWrapper
	{
		private PropertyInfo property;
		private ConvFromCLR getConv;
		private ConvToCLR setConv;

		public PropertyProxy(PropertyInfo property)
		{
			this.property = property;
			this.getConv = TypeChecker.GetFromCLRConv(property.PropertyType);
			this.setConv = TypeChecker.GetToCLRConv(property.PropertyType);
		}

		public LuaValue GetValue(Object wrapped)
		{
			return getConv(property.GetValue(wrapped, null));
		}

		public void SetValue(Object wrapped, LuaValue val)
		{
			property.SetValue(wrapped, setConv(ref val), null);
		}
	}
}
