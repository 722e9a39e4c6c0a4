/*
 * Holds the metamethod names as ready-made LuaValue keys, so lookups in a metatable reuse one
 * shared value instead of building a new string key each time.
 */
namespace XNua
{
	/// <summary>
	/// Preset Metamethods. It is faster to use these LuaValues instead of "__mode", "__add" ... 
	/// because they are already prepared.
	/// </summary>
	public struct MetaMethods
	{
		/// <summary>
		/// The table's metatable setter reads this entry; a 'k' in it makes keys weak and a 'v'
		/// makes values weak.
		/// </summary>
		public static readonly LuaValue Mode = new LuaValue(new LuaString("__mode"));
		public static readonly LuaValue Add = new LuaValue(new LuaString("__add"));
		public static readonly LuaValue Sub = new LuaValue(new LuaString("__sub"));
		public static readonly LuaValue Mul = new LuaValue(new LuaString("__mul"));
		public static readonly LuaValue Div = new LuaValue(new LuaString("__div"));
		public static readonly LuaValue Pow = new LuaValue(new LuaString("__pow"));
		public static readonly LuaValue Unm = new LuaValue(new LuaString("__unm"));
		public static readonly LuaValue Concat = new LuaValue(new LuaString("__concat"));
		public static readonly LuaValue Eq = new LuaValue(new LuaString("__eq"));
		public static readonly LuaValue Lt = new LuaValue(new LuaString("__lt"));
		public static readonly LuaValue Le = new LuaValue(new LuaString("__le"));
		/// <summary>
		/// Consulted only when a raw read yields nil.
		/// </summary>
		public static readonly LuaValue Index = new LuaValue(new LuaString("__index"));
		/// <summary>
		/// Consulted only when a write targets a key whose current value is nil.
		/// </summary>
		public static readonly LuaValue NewIndex = new LuaValue(new LuaString("__newindex"));
		public static readonly LuaValue Call = new LuaValue(new LuaString("__call"));
		public static readonly LuaValue GC = new LuaValue(new LuaString("__gc"));
		public static readonly LuaValue Tostring = new LuaValue(new LuaString("__tostring"));
	}
}
