/*
 * Tracks a variable captured by a closure: it reads and writes a live stack slot while open, and a
 * private copy after Close.
 */
namespace XNua
{
	public class UpValue
	{
		private bool open;
		private LuaStack stack;
		private LuaValue O;

		public UpValue Next;
		public int Level;

		public UpValue(LuaStack stack, int level)
		{
			this.stack = stack;
			this.Level = level;
			this.open = true;
			this.Next = null;
		}

		public LuaValue Value
		{
			get
			{
				return open ? stack.Values[Level] : O;
			}
			set
			{
				if (open)
				{
					stack.Values[Level] = value;
				} else
				{
					O = value;
				}
			}
		}

		/// <summary>
		/// Copies the slot's current value; later stack changes no longer affect this upvalue.
		/// </summary>
		public void Close()
		{
			this.O = stack.Values[Level];
			open = false;
		}
	}
}
