using System;
using System.Collections;

namespace XNua
{
	/// <summary>
	/// One entry of a table walk.
	/// </summary>
	public class Node
	{
		public LuaValue key;
		public LuaValue val;

		public Node(LuaValue key, LuaValue val)
		{
			this.key = key;
			this.val = val;
		}
	}

	/// <summary>
	/// The table scripts and hosts use. Walks hand out a node array and a cursor into it; an entry
	/// whose value is nil is absent to every walk.
	/// </summary>
	public class LuaTable : LuaOldTable
	{
		/// <summary>
		/// Size set by table.setn and friends when the table has no numeric "n"; -1 until set.
		/// </summary>
		public int SizeN = -1;

		public override LuaValue this[string index]
		{
			get { return this[new LuaValue(index)]; }
			set { this[new LuaValue(index)] = value; }
		}

		public void SetNum(int n, LuaValue val)
		{
			this[new LuaValue((double)n)] = val;
		}

		/// <summary>
		/// A null array takes a snapshot of the keys: slot k holds key k for the run 1..n, the other
		/// keys follow and slot 0 stays empty. So a cursor of -1 or 0 starts the walk, and the
		/// number of a key of 1..n is the cursor that goes on after it.
		/// </summary>
		public bool GetNext(ref Node[] nodes, ref int index)
		{
			if (nodes == null)
			{
				ArrayList keys = new ArrayList();
				keys.Add(null);
				while (this[new LuaValue((double)keys.Count)].O != NilClass.Instance)
				{
					keys.Add(new Node(new LuaValue((double)keys.Count), new LuaValue()));
				}
				int n = keys.Count - 1;
				IDictionaryEnumerator iter = GetEnumerator();
				while (iter.MoveNext())
				{
					object key = Strong(iter.Key);
					if (key == null) continue;
					LuaValue k = (LuaValue)key;
					double d = k.O == null ? k.N : 0;
					if (d >= 1 && d <= n && d == Math.Floor(d)) continue;
					keys.Add(new Node(k, new LuaValue()));
				}
				nodes = (Node[])keys.ToArray(typeof(Node));
			}
			while (++index < nodes.Length)
			{
				if (index < 0 || nodes[index] == null) continue;
				// The value is read now, so an entry cleared during the walk is skipped.
				nodes[index].val = this[nodes[index].key];
				if (nodes[index].val.O != NilClass.Instance) return true;
			}
			return false;
		}

		/// <summary>
		/// Walks the keys 1, 2, ...: the cursor is the key, and a cursor below 1 starts at 1. On
		/// false the cursor is the first key that is absent.
		/// </summary>
		public bool GetNextInt(ref Node[] nodes, ref int index)
		{
			index = index < 1 ? 1 : index + 1;
			LuaValue val = this[new LuaValue((double)index)];
			if (val.O == NilClass.Instance) return false;
			if (nodes == null || nodes.Length <= index)
			{
				Array.Resize(ref nodes, index * 2);
			}
			nodes[index] = new Node(new LuaValue((double)index), val);
			return true;
		}
	}
}
