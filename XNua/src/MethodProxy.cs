namespace XNua
{
	using System;
	using System.Reflection;

	/// <summary>
	/// A host method or constructor called from script. An instance method takes its target from
	/// the first argument, as a call with ':' passes it.
	/// </summary>
	public class MethodProxy : LuaFunction, IMemberWrapper
	{
		private MethodBase method;

		public MethodProxy(LuaReference globals, MethodBase method) : base(globals)
		{
			this.method = method;
		}

		public override int Execute(LuaState L)
		{
			return Invoke(L, method);
		}

		/// <summary>
		/// Missing arguments are nil. The result is pushed at Top; a void method returns nothing.
		/// </summary>
		protected static int Invoke(LuaState L, MethodBase method)
		{
			int first = L.Stack.Base;
			object target = null;
			if (!method.IsStatic && !method.IsConstructor)
			{
				target = L.Stack.Values[first++].CLRObject;
			}
			ParameterInfo[] parameters = method.GetParameters();
			object[] args = new object[parameters.Length];
			for (int i = 0; i < args.Length; i++)
			{
				LuaValue val = first + i < L.Stack.Top ? L.Stack.Values[first + i] : new LuaValue(NilClass.Instance);
				args[i] = TypeChecker.GetToCLRConv(parameters[i].ParameterType)(ref val);
			}
			object result;
			Type type;
			if (method.IsConstructor)
			{
				result = ((ConstructorInfo)method).Invoke(args);
				type = method.DeclaringType;
			}
			else
			{
				result = method.Invoke(target, args);
				type = ((MethodInfo)method).ReturnType;
			}
			if (type == typeof(void))
			{
				return 0;
			}
			L.Stack.Check(1);
			TypeChecker.GetToLuaConv(type)(L, L.Stack.Top++, result);
			return 1;
		}

		public LuaValue GetValue(object wrapped)
		{
			return new LuaValue(this);
		}

		public void SetValue(object wrapped, LuaValue val)
		{
			throw new RuntimeException("a method cannot be assigned");
		}
	}

	/// <summary>
	/// Several overloads under one name; each call runs, of those whose parameters take the given
	/// arguments by count and kind, the one that matches them most exactly (the first on a tie).
	/// </summary>
	public class OverloadedMethodProxy : MethodProxy
	{
		private MethodBase[] methods;

		public OverloadedMethodProxy(LuaReference globals, MethodBase[] methods) : base(globals, null)
		{
			this.methods = methods;
		}

		public override int Execute(LuaState L)
		{
			MethodBase best = null;
			int bestMatch = -1;
			foreach (MethodBase method in methods)
			{
				int match = Match(L, method);
				if (match > bestMatch)
				{
					best = method;
					bestMatch = match;
				}
			}
			if (best == null)
			{
				throw new RuntimeException("no overload takes the given arguments");
			}
			return Invoke(L, best);
		}

		/// <summary>
		/// -1 when the parameters do not take the arguments, else how many of them have the
		/// argument's own type (a number's is double).
		/// </summary>
		private static int Match(LuaState L, MethodBase method)
		{
			int first = L.Stack.Base;
			if (!method.IsStatic && !method.IsConstructor)
			{
				first++;
			}
			ParameterInfo[] parameters = method.GetParameters();
			if (L.Stack.Top - first != parameters.Length)
			{
				return -1;
			}
			int match = 0;
			for (int i = 0; i < parameters.Length; i++)
			{
				Type type = parameters[i].ParameterType;
				if (type.IsByRef)
				{
					type = type.GetElementType();
				}
				LuaValue val = L.Stack.Values[first + i];
				bool takes, exact;
				if (val.O == null)
				{
					// a number
					takes = type == typeof(object) || type == typeof(decimal) || (type.IsPrimitive && type != typeof(bool));
					exact = type == typeof(double);
				}
				else
				{
					// a string, a boolean, nil or a wrapped object
					object o = val.O.CLRObject;
					takes = o == null ? !type.IsValueType : type.IsInstanceOfType(o);
					exact = o != null && o.GetType() == type;
				}
				if (!takes)
				{
					return -1;
				}
				if (exact)
				{
					match++;
				}
			}
			return match;
		}
	}
}
