namespace XNua
{
	/// <summary>
	/// Base of the classes that compiled Lua functions become.
	/// </summary>
	public abstract class LuaClosure : LuaFunction
	{
		public UpValue[] UpVals;

		public LuaClosure(LuaReference globals) : base(globals)
		{
		}
	}
}
