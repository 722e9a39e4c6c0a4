/*
 * Base type for every Lua value held by reference, supplying defaults that subclasses override.
 * The indexers and the metatable setter throw RuntimeException. By default a reference is truthy,
 * converts to NaN as a number, is neither less nor greater than another, and equals only itself.
 * Call is the only default that consults the metatable: it hands the call to the metatable's call
 * handler before failing.
 */
using System;

namespace XNua {
    public abstract class LuaReference {

        public LuaTypes Tag;
        public uint Hash;

        /// <summary>
        /// Unless overridden, the CLR view of a reference is the reference object itself.
        /// </summary>
        public virtual object CLRObject {
            get {
                return this;
            }
        }

        public virtual LuaValue this[LuaState L, LuaValue index] {
            get {
                throw new RuntimeException("the value cannot be indexed");
            }
            set
            {
            	throw new RuntimeException("the value cannot be indexed");
            }
        }

        public virtual LuaValue this[LuaValue index] {
            get {
                throw new RuntimeException("the value cannot be indexed");
            }
            set
            {
            	throw new RuntimeException("the value cannot be indexed");
            }
        }

        public virtual LuaValue this[string index] {
            get {
                throw new RuntimeException("the value cannot be indexed");
            }
            set
            {
            	throw new RuntimeException("the value cannot be indexed");
            }
        }

        /// <summary>
        /// Every reference is true here; in Lua only nil and false are false values.
        /// </summary>
        public virtual bool ToBoolean() {
            return true;
        }

        public virtual double ToNumber() {
            return double.NaN;
        }


        public virtual String ToStr() {
            return ToString();
        }

        /// <summary>
        /// Having no metatable is reported as the nil singleton, not as null.
        /// </summary>
        public virtual LuaReference Metatable {
            get {
                return NilClass.Instance;
            }
            set {
                throw new RuntimeException("value cannot have a metatable");
            }
        }

        public virtual bool LessThan(LuaReference o) {
            return false;
        }

        public virtual bool GreaterThan(LuaReference o) {
            return false;
        }

        /// <summary>
        /// Identity comparison: two distinct objects are unequal even if they hold the same
        /// contents.
        /// </summary>
        public virtual bool Equals(LuaReference r) {
            return this == r;
        }



        public virtual int Call(LuaState L, int nResults, int firstArg) {
            // A metatable of null or of the nil singleton both mean there is none.
            if (this.Metatable != null && this.Metatable != NilClass.Instance) {
                LuaValue callmethod = this.Metatable[MetaMethods.Call];
                LuaReference y = callmethod.O;
                // Slots from Base + firstArg up to Top shift up by one, which copies the called
                // object into the first argument slot. Example: Base 0, firstArg 1, slots [obj, a,
                // b] become [obj, obj, a, b], and the handler receives obj, a, b.
                if (y != null && y != NilClass.Instance) {
                    // faz a pilha ficar "correta"
                    for (int i = L.Stack.Top; i >= L.Stack.Base + firstArg; i--)
                        L.Stack.Values[i] = L.Stack.Values[i - 1];
                    // existe uma posição livre no inicio dos argumentos
                    L.Stack.Top++;
                    return y.Call(L, nResults, firstArg);
                }
            }
            // Reached when there is no metatable or it holds no call handler.
            throw new RuntimeException("trying to call a non-function");
        }
    }
}
