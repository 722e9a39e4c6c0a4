namespace XNua
{
	using System;

	/// <summary>
	/// Base of the classes that compiled Lua functions become. Each instruction of a compiled
	/// function is a call of one of these methods, but for the jumps, tests and returns, which the
	/// compiled code does itself with the answers they give. R(i) is Values[Base + i]; Values is
	/// read again after anything that may grow it.
	/// </summary>
	public abstract class LuaClosure : LuaFunction
	{
		public UpValue[] UpVals;

		public LuaClosure(LuaReference globals) : base(globals)
		{
		}

		/// <summary>
		/// Sets up the frame as Lua 5.0 does: arguments past numparams are dropped, or go into the
		/// table arg in R(numparams) for a vararg function; the rest of the frame is nil.
		/// </summary>
		protected void Enter(LuaState L, int numparams, bool isVararg, int maxstacksize)
		{
			LuaStack s = L.Stack;
			int n = s.Top - s.Base;
			s.Check(maxstacksize + LuaState.MIN_STACK);
			LuaTable arg = null;
			if (isVararg)
			{
				arg = new LuaTable();
				for (int i = numparams; i < n; i++)
				{
					arg.SetNum(i - numparams + 1, s.Values[s.Base + i]);
				}
				arg["n"] = Math.Max(n - numparams, 0);
			}
			for (int i = Math.Min(n, numparams); i < maxstacksize; i++)
			{
				s.Values[s.Base + i] = NilClass.Instance;
			}
			if (isVararg)
			{
				s.Values[s.Base + numparams] = arg;
			}
			s.Top = s.Base + maxstacksize;
		}

		#region Registers, constants, upvalues and globals

		private static LuaValue RK(LuaState L, LuaValue[] k, int x)
		{
			return x < LuaState.MAX_LOCAL_STACK ? R(L, x) : k[x - LuaState.MAX_LOCAL_STACK];
		}

		private static LuaValue R(LuaState L, int x)
		{
			return L.Stack.Values[L.Stack.Base + x];
		}

		private static void Set(LuaState L, int a, LuaValue val)
		{
			L.Stack.Values[L.Stack.Base + a] = val;
		}

		protected void Move(LuaState L, int a, int b)
		{
			Set(L, a, R(L, b));
		}

		protected void LoadK(LuaState L, LuaValue[] k, int a, int bx)
		{
			Set(L, a, k[bx]);
		}

		protected void LoadBool(LuaState L, int a, int b)
		{
			Set(L, a, b != 0 ? (LuaReference)TrueClass.Instance : FalseClass.Instance);
		}

		protected void LoadNil(LuaState L, int a, int b)
		{
			for (int i = a; i <= b; i++)
			{
				Set(L, i, NilClass.Instance);
			}
		}

		protected void GetUpVal(LuaState L, int a, int b)
		{
			Set(L, a, UpVals[b].Value);
		}

		protected void SetUpVal(LuaState L, int a, int b)
		{
			UpVals[b].Value = R(L, a);
		}

		protected void GetGlobal(LuaState L, LuaValue[] k, int a, int bx)
		{
			Set(L, a, globals[L, k[bx]]);
		}

		protected void SetGlobal(LuaState L, LuaValue[] k, int a, int bx)
		{
			globals[L, k[bx]] = R(L, a);
		}

		#endregion

		#region Tables

		/// <summary>
		/// The reference to index or call; a number has none.
		/// </summary>
		private static LuaReference Operand(LuaValue v, string what)
		{
			if (v.O == null)
			{
				throw new RuntimeException("attempt to " + what + " a number value");
			}
			return v.O;
		}

		protected void GetTable(LuaState L, LuaValue[] k, int a, int b, int c)
		{
			LuaValue val = Operand(RK(L, k, b), "index")[L, RK(L, k, c)];
			Set(L, a, val);
		}

		protected void SetTable(LuaState L, LuaValue[] k, int a, int b, int c)
		{
			Operand(RK(L, k, a), "index")[L, RK(L, k, b)] = RK(L, k, c);
		}

		protected void NewTable(LuaState L, int a)
		{
			Set(L, a, new LuaTable());
		}

		protected void Self(LuaState L, LuaValue[] k, int a, int b, int c)
		{
			LuaValue obj = RK(L, k, b);
			Set(L, a + 1, obj);
			LuaValue method = Operand(obj, "index")[L, RK(L, k, c)];
			Set(L, a, method);
		}

		/// <summary>
		/// R(A)[Bx - Bx % 32 + i] = R(A + i) for i = 1..n.
		/// </summary>
		protected void SetList(LuaState L, int a, int bx)
		{
			SetList(L, a, bx, bx % LuaState.LFIELDS_PER_FLUSH + 1);
		}

		protected void SetListO(LuaState L, int a, int bx, int maxstacksize)
		{
			SetList(L, a, bx, L.Stack.Top - (L.Stack.Base + a) - 1);
			L.Stack.Top = L.Stack.Base + maxstacksize;
		}

		private static void SetList(LuaState L, int a, int bx, int n)
		{
			LuaTable t = (LuaTable)R(L, a).O;
			for (int i = 1; i <= n; i++)
			{
				t.SetNum(bx - bx % LuaState.LFIELDS_PER_FLUSH + i, R(L, a + i));
			}
		}

		#endregion

		#region Arithmetic, concatenation and comparison

		/// <summary>
		/// The handler for a metamethod event in the value's metatable, or null.
		/// </summary>
		private static LuaReference Meta(LuaValue v, LuaValue e)
		{
			if (v.O == null || v.O.Metatable == null || v.O.Metatable == NilClass.Instance)
			{
				return null;
			}
			LuaReference handler = v.O.Metatable[e].O;
			return handler == NilClass.Instance ? null : handler;
		}

		/// <summary>
		/// Calls handler(x, y) above Top for one result.
		/// </summary>
		private static LuaValue CallMeta(LuaState L, LuaReference handler, LuaValue x, LuaValue y)
		{
			LuaStack s = L.Stack;
			int top = s.Top;
			s.Check(3);
			s.Values[top] = handler;
			s.Values[top + 1] = x;
			s.Values[top + 2] = y;
			s.Top = top + 3;
			handler.Call(L, 1, top + 1 - s.Base);
			LuaValue result = s.Values[top];
			s.Top = top;
			return result;
		}

		private static LuaValue CallMeta(LuaState L, LuaValue e, LuaValue x, LuaValue y, string what)
		{
			LuaReference handler = Meta(x, e) ?? Meta(y, e);
			if (handler == null)
			{
				throw new RuntimeException("attempt to " + what + " " + x.type.ToString().Substring(5).ToLower() + " and " + y.type.ToString().Substring(5).ToLower() + " values");
			}
			return CallMeta(L, handler, x, y);
		}

		/// <summary>
		/// A number, or a string that converts to one.
		/// </summary>
		private static bool IsNumber(LuaValue v)
		{
			return v.O == null || (v.O is LuaString && !double.IsNaN(v.O.ToNumber()));
		}

		protected void Arith(LuaState L, LuaValue[] k, int a, int b, int c, int op)
		{
			Set(L, a, Arith(L, RK(L, k, b), RK(L, k, c), (LuaOpCode)op));
		}

		protected void Unm(LuaState L, int a, int b)
		{
			Set(L, a, Arith(L, R(L, b), NilClass.Instance, LuaOpCode.OP_UNM));
		}

		private static LuaValue Arith(LuaState L, LuaValue x, LuaValue y, LuaOpCode op)
		{
			if (IsNumber(x) && (op == LuaOpCode.OP_UNM || IsNumber(y)))
			{
				double p = x.ToNumber(), q = y.ToNumber();
				switch (op)
				{
					case LuaOpCode.OP_ADD: return p + q;
					case LuaOpCode.OP_SUB: return p - q;
					case LuaOpCode.OP_MUL: return p * q;
					case LuaOpCode.OP_DIV: return p / q;
					case LuaOpCode.OP_POW: return Math.Pow(p, q);
					default: return -p;
				}
			}
			LuaValue e;
			switch (op)
			{
				case LuaOpCode.OP_ADD: e = MetaMethods.Add; break;
				case LuaOpCode.OP_SUB: e = MetaMethods.Sub; break;
				case LuaOpCode.OP_MUL: e = MetaMethods.Mul; break;
				case LuaOpCode.OP_DIV: e = MetaMethods.Div; break;
				case LuaOpCode.OP_POW: e = MetaMethods.Pow; break;
				default: e = MetaMethods.Unm; break;
			}
			return CallMeta(L, e, x, y, "perform arithmetic on");
		}

		protected void Not(LuaState L, int a, int b)
		{
			Set(L, a, R(L, b).ToBoolean() ? (LuaReference)FalseClass.Instance : TrueClass.Instance);
		}

		/// <summary>
		/// R(A) = R(B) .. ... .. R(C), pairwise from the right.
		/// </summary>
		protected void Concat(LuaState L, int a, int b, int c)
		{
			LuaValue right = R(L, c);
			for (int i = c - 1; i >= b; i--)
			{
				LuaValue left = R(L, i);
				if ((left.O == null || left.O is LuaString) && (right.O == null || right.O is LuaString))
				{
					right = left.ToStr() + right.ToStr();
				}
				else
				{
					right = CallMeta(L, MetaMethods.Concat, left, right, "concatenate");
				}
			}
			Set(L, a, right);
		}

		protected bool Eq(LuaState L, LuaValue[] k, int b, int c)
		{
			LuaValue x = RK(L, k, b), y = RK(L, k, c);
			if (x.Equals(y))
			{
				return true;
			}
			if (x.O == null || y.O == null || x.O.Tag != y.O.Tag || (x.O.Tag != LuaTypes.LUA_TTABLE && x.O.Tag != LuaTypes.LUA_TUSERDATA))
			{
				return false;
			}
			LuaReference handler = Meta(x, MetaMethods.Eq);
			return handler != null && handler == Meta(y, MetaMethods.Eq) && CallMeta(L, handler, x, y).ToBoolean();
		}

		protected bool Lt(LuaState L, LuaValue[] k, int b, int c)
		{
			return LessThan(L, RK(L, k, b), RK(L, k, c));
		}

		protected bool Le(LuaState L, LuaValue[] k, int b, int c)
		{
			LuaValue x = RK(L, k, b), y = RK(L, k, c);
			if (x.O == null && y.O == null)
			{
				return x.N <= y.N;
			}
			if (x.O is LuaString && y.O is LuaString)
			{
				return !x.GreaterThan(y);
			}
			if (Meta(x, MetaMethods.Le) != null || Meta(y, MetaMethods.Le) != null)
			{
				return CallMeta(L, MetaMethods.Le, x, y, "compare").ToBoolean();
			}
			return !LessThan(L, y, x);
		}

		private static bool LessThan(LuaState L, LuaValue x, LuaValue y)
		{
			if (x.O == null && y.O == null)
			{
				return x.N < y.N;
			}
			if (x.O is LuaString && y.O is LuaString)
			{
				return x.LessThan(y);
			}
			return CallMeta(L, MetaMethods.Lt, x, y, "compare").ToBoolean();
		}

		/// <summary>
		/// True when the next instruction is skipped; otherwise R(A) = R(B).
		/// </summary>
		protected bool Test(LuaState L, int a, int b, int c)
		{
			LuaValue val = R(L, b);
			if (!val.ToBoolean() == (c != 0))
			{
				return true;
			}
			Set(L, a, val);
			return false;
		}

		#endregion

		#region Calls, loops and closures

		/// <summary>
		/// Calls R(A) with R(A+1) .. R(A+B-1), or up to Top when B is 0, for C-1 results into R(A)..;
		/// C = 0 keeps them all and leaves Top just past the last.
		/// </summary>
		protected void Call(LuaState L, int a, int b, int c, int maxstacksize)
		{
			LuaStack s = L.Stack;
			if (b != 0)
			{
				s.Top = s.Base + a + b;
			}
			Operand(s.Values[s.Base + a], "call").Call(L, c - 1, a + 1);
			if (c != 0)
			{
				s.Top = s.Base + maxstacksize;
			}
		}

		/// <summary>
		/// Closes this frame's upvalues and leaves R(A) .. R(A+B-2), or up to Top when B is 0, as the
		/// results at the top; returns their count.
		/// </summary>
		protected int Return(LuaState L, int a, int b)
		{
			L.CloseUpvalues(0);
			int n = b != 0 ? b - 1 : L.Stack.Top - (L.Stack.Base + a);
			L.Stack.Top = L.Stack.Base + a + n;
			return n;
		}

		/// <summary>
		/// True when the loop goes on: R(A) += step while it stays within the limit.
		/// </summary>
		protected bool ForLoop(LuaState L, int a)
		{
			LuaValue init = R(L, a), limit = R(L, a + 1), step = R(L, a + 2);
			if (init.O != null)
			{
				throw new RuntimeException("`for' initial value must be a number");
			}
			if (!IsNumber(limit))
			{
				throw new RuntimeException("`for' limit must be a number");
			}
			if (!IsNumber(step))
			{
				throw new RuntimeException("`for' step must be a number");
			}
			double i = init.N + step.ToNumber();
			if (step.ToNumber() > 0 ? i <= limit.ToNumber() : i >= limit.ToNumber())
			{
				Set(L, a, i);
				return true;
			}
			return false;
		}

		/// <summary>
		/// R(A+2) .. R(A+2+C) = R(A)(R(A+1), R(A+2)), the call built at R(A+C+3); true when R(A+2)
		/// is nil, which ends the loop.
		/// </summary>
		protected bool TForLoop(LuaState L, int a, int c, int maxstacksize)
		{
			LuaStack s = L.Stack;
			int cb = a + c + 3;
			for (int i = 0; i < 3; i++)
			{
				s.Values[s.Base + cb + i] = s.Values[s.Base + a + i];
			}
			s.Top = s.Base + cb + 3;
			Operand(s.Values[s.Base + cb], "call").Call(L, c + 1, cb + 1);
			for (int i = 0; i <= c; i++)
			{
				s.Values[s.Base + a + 2 + i] = s.Values[s.Base + cb + i];
			}
			s.Top = s.Base + maxstacksize;
			return s.Values[s.Base + a + 2].O == NilClass.Instance;
		}

		/// <summary>
		/// A table in R(A) is walked by an iterator over it, with the table as its state.
		/// </summary>
		protected void TForPrep(LuaState L, int a)
		{
			LuaValue t = R(L, a);
			if (t.O is LuaTable)
			{
				Set(L, a + 1, t);
				Set(L, a, new Pairs(globals, (LuaTable)t.O));
			}
		}

		protected void Close(LuaState L, int a)
		{
			L.CloseUpvalues(a);
		}

		protected void Closure(LuaState L, int a, LuaClosure fn)
		{
			Set(L, a, fn);
		}

		/// <summary>
		/// Upvalue j of the closure just made in R(A): the local R(B) of this frame.
		/// </summary>
		protected void UpValLocal(LuaState L, int a, int j, int b)
		{
			((LuaClosure)R(L, a).O).UpVals[j] = L.FindUpVal(b);
		}

		/// <summary>
		/// Upvalue j of the closure just made in R(A): upvalue B of this closure.
		/// </summary>
		protected void UpValShared(LuaState L, int a, int j, int b)
		{
			((LuaClosure)R(L, a).O).UpVals[j] = UpVals[b];
		}

		#endregion
	}
}
