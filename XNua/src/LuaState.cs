/*
 * Holds one interpreter's value stack, global table and open upvalues, and installs the standard
 * library on construction. Upvalues that still point into the stack are kept in a singly linked
 * list ordered by descending absolute stack level. FindUpVal shares or inserts entries in that
 * list, and CloseUpvalues detaches them from the stack.
 */
namespace XNua
{
	using System;

	public class LuaState
	{
		public static readonly int MAX_LOCAL_STACK = 250;
		public static readonly int MIN_STACK = 20;
		public static readonly int LFIELDS_PER_FLUSH = 32;

		/// <summary>
		/// 2*20 = 40 slots; the stack is created with 45 counting EXTRA_STACK.
		/// </summary>
		private static readonly int BASIC_STACK_SIZE = 2*MIN_STACK;
		private static readonly int EXTRA_STACK = 5;

		public LuaStack Stack;
		public LuaReference Globals;
		public UpValue OpenUpvalues;
		public Semaphore YieldHandle;
		public Semaphore ResumeHandle;
		public int ResumeArgs;

		public LuaState()
		{
			Stack = new LuaStack(BASIC_STACK_SIZE + EXTRA_STACK);
			Globals = new LuaTable();
			OpenUpvalues = null;
			LuaBaseLib.InstallStdLib(this);
		}

		/// <summary>
		/// Takes a level relative to Stack.Base. With Base 10 and level 2 the target is 12; in a
		/// list 15→11 the walk stops at 11, and a new entry is linked between them so order stays
		/// descending.
		/// </summary>
		public UpValue FindUpVal(int level)
		{
			level = Stack.Base + level;

			UpValue p = OpenUpvalues;
			UpValue prev = null;

			while (p != null && p.Level >= level)
			{
				// Reusing the existing entry lets every closure over the same slot share one
				// UpValue.
				if (p.Level == level)
				{
					return p;
				}
				prev = p;
				p = p.Next;
			}

			UpValue u = new UpValue(Stack, level);
			u.Next = p;
			if (prev == null)
			{
				OpenUpvalues = u;
			}
			else
			{
				prev.Next = u;
			}
			return u;
		}

		/// <summary>
		/// Since the list is descending, every upvalue at or above Base+level sits at the head, so
		/// popping from the head until a lower level appears closes exactly those.
		/// </summary>
		public void CloseUpvalues(int level)
		{
			level = Stack.Base + level;

			UpValue u;

			while ((u = OpenUpvalues) != null && u.Level >= level)
			{
				u.Close();
				OpenUpvalues = u.Next;
			}
		}

		public void PrintStack()
		{
			Console.Write("Base - " + Stack.Base + " | ");
			for (int i = 0; i < Stack.Top; i++)
			{
				Console.Write(Stack.Values[i].ToString() + " | ");
			}
			Console.WriteLine("Top - " + Stack.Top);
		}
	}
}
