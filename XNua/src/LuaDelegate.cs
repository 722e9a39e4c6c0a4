/*
 * Adapts a LuaFunction so a caller can invoke it with CLR-style arguments; the results the
 * function writes into a shared buffer are split into one return value and values written back to
 * out-argument slots.
 */
namespace XNua
{
	using System;

	public class LuaDelegate
	{
		public LuaDelegate()
		{
			function = null;
			returnTypes = null;
		}
		
		/// <summary>
		/// If returnTypes[0] is void, out values start at buffer index 0; otherwise index 0 is the
		/// return value and outs start at 1. Example: returnTypes [int, …] with outArgs [2] returns
		/// returnValues[0] and sets args[2] to returnValues[1].
		/// </summary>
		public object callFunction(object[] args, object[] inArgs, int[] outArgs)
		{
			// Clear array of any prior values to prevent them being held in reference
			Array.Clear(returnValues, 0, returnValues.Length);
			
			function.Call(inArgs, returnTypes, returnValues);
			object rv;
			int ix;
			if (returnTypes[0].Equals(typeof(void)))
			{
				rv = null;
				ix = 0;
			} else
			{
				rv = returnValues[0];
				ix = 1;
			}
			for (int i = 0; i < outArgs.Length; i++)
			{
				args[outArgs[i]] = returnValues[ix];
				ix++;
			}
			return rv;
		}
		
		/// <summary>
		/// Must be set, with at least one entry, before callFunction runs.
		/// </summary>
		public System.Type[] returnTypes;
		public LuaFunction function;
		private object[] returnValues = new object[256];
	}
}
