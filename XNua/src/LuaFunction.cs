using System;

namespace XNua {
    /// <summary>
    /// Host-implemented function. Execute sees its arguments from Base up to Top - 1 and returns
    /// how many results it left at the top.
    /// </summary>
    public abstract class LuaFunction : LuaReference {
        LuaState standalone;
        public LuaReference globals;

        public abstract int Execute(LuaState L);

        public LuaFunction(LuaReference globals) {
            this.globals = globals;
            Tag = LuaTypes.LUA_TFUNCTION;
            Hash = (uint)GetHashCode();
        }

        public LuaFunction() {
            this.globals = null;
            Tag = LuaTypes.LUA_TFUNCTION;
            Hash = (uint)GetHashCode();
        }

        /// <summary>
        /// Sets up the frame, runs Execute, then copies the last n values down to Base - 1 and
        /// restores the caller's Base, which an exception leaving Execute restores too.
        /// </summary>
        public override int Call(LuaState L, int nResults, int firstArg) {
            // primeiro inclui a função na área da pilha
            CallInfo cinfo = new CallInfo();
            PreCall(L, firstArg, ref cinfo);
            // depois executa de fato
            int n;
            try {
                n = this.Execute(L);
            } catch {
                L.Stack.Base = cinfo.LastBase;
                throw;
            }
            // move tudo de ultima para primeira posição
            int firstResult = L.Stack.Top - n;
            // por fim reliza a "limpeza"
            PosCall(L, nResults, firstResult, cinfo.LastBase);
            return n;
        }

        public int Call(object[] argv, object[] results) {
            return Call(argv, null, results);
        }

        /// <summary>
        /// Lazily creates a private state for callers without one. The lock keeps concurrent first
        /// calls from creating two.
        /// </summary>
        public int Call(object[] argv, Type[] returnTypes, object[] results) {
            lock (this) {
                if (standalone == null)
                    standalone = new LuaState();
            }
            return Call(standalone, argv, returnTypes, results);
        }

        public int Call(LuaValue[] argv, object[] result) {
            lock (this) {
                if (standalone == null)
                    standalone = new LuaState();
            }
            return Call(standalone, argv, result);
        }

        public int Call(LuaState L, object[] argv, object[] result) {
            return Call(L, argv, null, result);
        }

        /// <summary>
        /// Arguments are written from slot 0 and Top is set to their count, overwriting whatever
        /// the state had at the bottom. A null entry in argv throws because of GetType.
        /// </summary>
        public int Call(LuaState L, object[] argv, Type[] returnTypes, object[] results) {
            L.Stack.Check(argv.Length);
            // Pois tem que sobrar espaço na stack
            for (int i = 0; i < argv.Length; i++)
                TypeChecker.GetToLuaConv(argv[i].GetType()).Invoke(L, i, argv[i]);
            L.Stack.Top = argv.Length;
            // -1 keeps every result; PosCall only stops copying at Top.
            int n = Call(L, -1, 0);
            // Fills at most results.Length entries; extra results are ignored and missing ones
            // leave their entries untouched. A result past returnTypes is not converted.
            for (int i = 0; i < results.Length && i < n; i++) {
                // pois tem argumento que não retorna como os esperados
                if (returnTypes != null && i < returnTypes.Length)
                    results[i] = TypeChecker.GetToCLRConv(returnTypes[i]).Invoke(ref L.Stack.Values[L.Stack.Top - n + i]);
                else
                    results[i] = L.Stack.Values[L.Stack.Top - n + i].CLRObject;
            }
            return n;
        }

        public int Call(LuaState L, LuaValue[] argv, object[] results) {
            L.Stack.Check(argv.Length);
            // Pois tem que sobrar espaço na stack
            for (int i = 0; i < argv.Length; i++)
                L.Stack.Values[i] = argv[i];
            L.Stack.Top = argv.Length;
            int n = Call(L, -1, 0);
            for (int i = 0; i < results.Length && i < n; i++)
                results[i] = L.Stack.Values[L.Stack.Top - n + i].CLRObject;
            return n;

        }

        /// <summary>
        /// Saves the caller's Base and moves Base to the first argument. PosCall needs the saved
        /// value to restore it.
        /// </summary>
        public void PreCall(LuaState L, int firstArg, ref CallInfo callInfo) {
            callInfo.LastBase = L.Stack.Base;
            // posiciona o fim módulo, só pra garantir o espaço
            L.Stack.Check(LuaState.MIN_STACK);
            // consome espaço na pilha
            L.Stack.Base = L.Stack.Base + firstArg;
            callInfo.MaxTop = L.Stack.Top + LuaState.MIN_STACK;
        }

        /// <summary>
        /// Results are copied down starting at Base - 1, the callee slot, clamped at 0. wanted = -1
        /// copies everything, and a positive wanted pads the shortfall with nil. Top ends just past
        /// the last result.
        /// </summary>
        public void PosCall(LuaState L, int wanted, int firstResult, int lastBase) {
            int ci_func = L.Stack.Base - 1;
            if (ci_func < 0) ci_func = 0;
            L.Stack.Base = lastBase;
            while (wanted != 0 && firstResult < L.Stack.Top) {
                L.Stack.Values[ci_func] = L.Stack.Values[firstResult];
                ci_func++;
                firstResult++;
                wanted--;
            }
            while (wanted > 0) {
                L.Stack.Values[ci_func].O = NilClass.Instance;
                wanted--;
                ci_func++;
            }
            L.Stack.Top = ci_func;
        }

        public override string ToString() {
            return "function: " + this.GetType().ToString();
        }

        #region LuaFunction Framework
        /// <summary>
        /// Returns -1 instead of throwing when a RuntimeException occurs. Other exceptions still
        /// propagate.
        /// </summary>
        public int PCall(LuaState L, int nResults, int firstArg)
        {
            try {
                return Call(L,  nResults, firstArg);
            } catch (RuntimeException) {
                return -1;
            }
        }
        #endregion

    }

}
