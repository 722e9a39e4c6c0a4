#region Using Directives

using System;
using System.Collections;

#endregion

namespace XNua
{
	public class LuaOldTable : LuaReference
	{
		private bool weakKeys;
		private bool weakValues;
		private LuaReference meta;

		public Hashtable hash;


		public LuaOldTable()
		{
			this.weakKeys = false;
			this.weakValues = false;
			this.meta = NilClass.Instance;
			this.hash = new Hashtable(LuaHashComparer.Instance);
			this.Tag = LuaTypes.LUA_TTABLE;
			Hash = (uint)GetHashCode();
		}

		/// <summary>
		/// Runs on the finaliser thread with a fresh LuaState, pushing only this table as the
		/// single argument to __gc and expecting no results.
		/// </summary>
		~LuaOldTable()
		{
			if(meta !=null && meta!=NilClass.Instance)
			{
				LuaReference GCMetaMethod = this.meta[MetaMethods.GC].O;

				if(GCMetaMethod!=null && GCMetaMethod!=NilClass.Instance)
				{
					LuaState L = new LuaState();

					L.Stack.Values[L.Stack.Top].O = this;
					L.Stack.Top++;

					GCMetaMethod.Call(L,0,0);
				}
			}
		}
		#region Metatables
		// Changes a table from being weak to being strong and the other way round
		// conditions are:
		// * we have metatable
		// * metatable has a __mode entry
		// * __mode contains k and/or v
		private void SetMode(bool weakKeys,bool weakValues)
		{
			// The comparer depends on key weakness, so switching mode needs a new Hashtable and
			// every entry must be reinserted through the indexer, which re-wraps it for the new
			// mode.
			Hashtable OldHash = this.hash;

			bool oldWeakKeys = this.weakKeys;
			bool oldWeakValues = this.weakValues;

			this.weakKeys = weakKeys;
			this.weakValues = weakValues;

			if(weakKeys)
            	this.hash = new Hashtable(WeakHashComparer.Instance);
			else
				this.hash = new Hashtable(LuaHashComparer.Instance);

			IDictionaryEnumerator iter = OldHash.GetEnumerator();
			while(iter.MoveNext())
			{
				DictionaryEntry item = iter.Entry;
				// An entry whose weak key or value was collected is gone, so it is not reinserted.
				if(Strong(item.Key)==null || Strong(item.Value)==null)
					continue;

				// if it's both, we need we need to put both weak references
				if(oldWeakKeys && oldWeakValues)
				{
					// Entries stored by a weak table hold WeakReference objects, so the targets
					// are unwrapped here before reinsertion.
					this[(LuaValue)Strong(item.Key)] = (LuaValue)Strong(item.Value);
				}
				// if old is weak keys we don't need to extract reference so...
				else if(oldWeakKeys)
				{
					this[(LuaValue)Strong(item.Key)] = (LuaValue)item.Value;
				}
				// if old is weak values we don't extract key...
				else if(oldWeakValues)
				{
					this[(LuaValue)item.Key] = (LuaValue)Strong(item.Value);
				}
				else // old was strong key strong value...
				{
					this[(LuaValue)item.Key] = (LuaValue)item.Value;
				}
			}
		}
		
		public override LuaReference Metatable
		{
			get { return this.meta; }
			set 
			{ 
				meta = value;
				// does metatable have a mode?
				string modeTable = (string)meta[MetaMethods.Mode].CLRObject;
				if(modeTable!=null)
				{
					// Any 'k' or 'v' anywhere in the string counts, so "kv" and "vk" both make
					// keys and values weak.
					bool weakKeys = modeTable.IndexOf('k')!=-1;
					bool weakValues = modeTable.IndexOf('v')!=-1;
					SetMode(weakKeys,weakValues);
				}
			}
		}
		#endregion

		public override object CLRObject
		{
			get { return this.hash; }
		}

		/// <summary>
		/// The overload that takes a state honours __index and __newindex; the one without it is a
		/// raw access.
		/// </summary>
		public override LuaValue this[LuaState L,LuaValue index] 
		{
			get
			{
				LuaValue raw = this[index];

				// if it is nil and there's a metatable, call the metamethod or just look for a value
				if(raw.O==NilClass.Instance && meta!=NilClass.Instance)
				{
					LuaReference	MetaMethod = this.meta[MetaMethods.Index].O;

					if(MetaMethod!=NilClass.Instance && MetaMethod!=null)
					{
						// just do a rollback and use recursion
						if(MetaMethod.Tag==LuaTypes.LUA_TFUNCTION)
						{
							// Check(3) makes room above Top for function, table and key.
							L.Stack.Check(3);
							L.Stack.Values[L.Stack.Top].O = MetaMethod;
							L.Stack.Values[L.Stack.Top+1].O = this;
							L.Stack.Values[L.Stack.Top+2] = index;
							
							L.Stack.Top += 3;
							MetaMethod.Call(L,1,L.Stack.Top-2-L.Stack.Base);
							
							// Call was asked for one result; Top is stepped back so that result is
							// read and then dropped from the stack.
							L.Stack.Top--;

							raw = L.Stack.Values[L.Stack.Top];
						}
						else
						{
							// A non-function __index is indexed again through this same hook, so
							// chains of tables are followed recursively.
							raw = MetaMethod[L,index];
						}
					}
					else raw.O = NilClass.Instance;
				}
				return raw;
			}
			set
			{
				// if no metatable... just perform operation, no need to go through it
				if(meta == NilClass.Instance)
				{
					this[index] = value;
					return;
				}

				LuaValue oldValue = this[index];
				// if not already nil, just replace value
				if(oldValue.O!=NilClass.Instance)
				{
					this[index] = value;
					return;
				}

				// if does not have the metamethod, just assign value...
				LuaReference MetaMethod = this.meta[MetaMethods.NewIndex].O;
				if(MetaMethod==NilClass.Instance || MetaMethod==null)
				{
					this[index] = value;
					return;
				}

				// if it's a function, call it
				if(MetaMethod.Tag==LuaTypes.LUA_TFUNCTION)
				{
					L.Stack.Check(4);
					L.Stack.Values[L.Stack.Top].O = MetaMethod;
					L.Stack.Values[L.Stack.Top+1].O = this;
					L.Stack.Values[L.Stack.Top+2] = index;
					L.Stack.Values[L.Stack.Top+3] = value;
		
					L.Stack.Top += 4;

					MetaMethod.Call(L,0,L.Stack.Top-3-L.Stack.Base);
					return;
				}
				// otherwise try doing the recursive operation...
				MetaMethod[L,index] = value;
			}
		}

		public override LuaValue this[LuaValue index]
		{
			get
			{
				object value = this.hash[index];
				if(value==null)
				{
					return new LuaValue(NilClass.Instance);
				}
				else
				{
					// have to extract value from weak reference?
					if(this.weakValues)
					{
						value = Strong(value);
						if(value!=null)
						{
							return (LuaValue)value;
						}
						else // value has been collected by the garbage collector...
						{
							// A collected weak value is pruned on read and reported as nil.
							this.hash.Remove(index);
							return new LuaValue(NilClass.Instance);
						}
					}
					else
					{
						return (LuaValue)value;
					}
				}
			}
			set
			{
				if(weakKeys && weakValues)
				{
					// Keys are wrapped in a fresh WeakReference on every write, so
					// WeakHashComparer must match by target for overwrites to find the old entry.
					this.hash[Weak(index)] = Weak(value);
				}
				else if(weakKeys)
				{
					this.hash[Weak(index)] = value;
				}
				else if(weakValues)
				{
					this.hash[index] = Weak(value);
				}
				else
				{
					this.hash[index] = value;
				}
			}
		}

		/// <summary>
		/// Lua drops only objects from a weak table: a number or a string is kept as it is, an
		/// object through a weak reference to the object itself.
		/// </summary>
		private static object Weak(LuaValue v)
		{
			return v.O==null || v.O.Tag==LuaTypes.LUA_TSTRING ? (object)v : new WeakReference(v.O);
		}

		/// <summary>
		/// A stored key or value as a boxed LuaValue; null once its weak target is collected.
		/// </summary>
		internal static object Strong(object stored)
		{
			WeakReference weak = stored as WeakReference;
			if(weak==null)
				return stored;
			object target = weak.Target;
			return target==null ? null : (object)new LuaValue((LuaReference)target);
		}

        public override string ToString()
        {
			return "table: <"+hash.ToString()+">";
        }

		public IDictionaryEnumerator GetEnumerator()
		{
            return hash.GetEnumerator();
        }
	}
}
