using System;
using System.Collections.Generic;

namespace XNua {
    /// <summary>
    /// Value stack shared by interpreter and host. Slots from Base up to Top - 1 are the current
    /// frame; Values may hold more slots above Top. Positive indices are 1-based from Base and
    /// negative ones count back from Top.
    /// </summary>
    public class LuaStack
    {

        public int Base;
        public int Top;
        public LuaValue[] Values;

        /// <summary>
        /// Single-element array holding nil, kept as one shared static instance.
        /// </summary>
        public static readonly LuaValue[] NilStack = new LuaValue[] { new LuaValue(NilClass.Instance) };
        /// <summary>
        /// Pseudo-indices. Anything at or below REGISTRYINDEX is not a stack slot; values below
        /// GLOBALSINDEX address upvalues of the running closure.
        /// </summary>
        private const int REGISTRYINDEX = -10000;
        private const int GLOBALSINDEX = -10001;


        public LuaStack(int beginStack) {
            Values = new LuaValue[beginStack];
            Base = 0;
            Top = 0;
        }

        /// <summary>
        /// Makes room for 'grow' more slots above Top by doubling the buffer until it fits. For
        /// example, length 8, Top 7 and grow 5 gives 16. A zero-length buffer would loop forever,
        /// since doubling 0 stays 0.
        /// </summary>
        public void Check(int grow) {
            if (Values.Length < Top + grow) {
                int size = Values.Length * 2;
                while (size < (Top + grow)) {
                    size *= 2;
                }

                LuaValue[] newbuf = new LuaValue[size];
                // Copies the whole old buffer, including slots above Top, so a pending value
                // written past Top survives the resize.
                Values.CopyTo(newbuf, 0);
                Values = newbuf;
            }
        }

        public LuaValue BaseValue() {
            return Values[Base];
        }

        public LuaValue this[int index] {
            get {
                return Values[index];
            }
            set {
                Values[index] = value;
            }
        }

        #region Stack index operation
        /// <summary>
        /// Resolves a non-positive index. A plain negative index reads Values[Top + idx]. An
        /// upvalue pseudo-index maps to slot GLOBALSINDEX - idx - 1 of the closure stored at
        /// Base - 1, so -10002 becomes upvalue 1, slot 0. It returns null when that slot is out of
        /// range or when no closure sits below Base.
        /// </summary>
        internal LuaValue? negindex(int idx) {
            if (idx > REGISTRYINDEX) {
                return Values[Top + idx];
            } else {
                switch (idx) {
                    case REGISTRYINDEX:
                        throw new Exception();
                    case GLOBALSINDEX:
                        throw new Exception();
                    default:
                        if (Values[Base - 1].O is LuaClosure) {
                            LuaClosure fn = (LuaClosure)Values[Base - 1].O;
                            // Turns a pseudo-index into an upvalue array index. This must match
                            // upvalueindex, whose upvalue 1 is the array's slot 0.
                            idx = GLOBALSINDEX - idx - 1;
                            if (idx >= fn.UpVals.Length)
                                return null;
                            return fn.UpVals[idx].Value;
                        } else {
                            return null;
                        }
                }
            }
        }

        /// <summary>
        /// Converts a 1-based or negative index into an absolute slot with no bounds check. For
        /// example, with Base 4, idx 2 gives 5, and with Top 10, idx -1 gives 9. Pseudo-indices
        /// produce meaningless slots here.
        /// </summary>
        internal int A_index(int idx) {
            // nescessário apenas se idx > REGISTRYINDEX
            if (idx > 0) {
                return Base + idx - 1;
            } else {
                return Top + idx;
            }
        }

        // returns null if the value is not acceptable
        internal LuaValue? A_indexAcceptable(int idx) {
            if (idx > 0) {
                int i = Base + (idx - 1);
                if (i >= Top) {
                    // acceptable but not valid
                    return null;
                } else {
                    return Values[i];
                }
            } else {
                return negindex(idx);
            }
        }
        #endregion

        #region API Stack operations
        /// <summary>
        /// Coloca o valor do objeto Object na pilha de execução
        /// </summary>
        /// <param name="o">O objeto a ser colocado na pilha</param>
        public void pushobject(LuaValue o) {
            Values[Top++] = o;
        }

        /// <summary>
        /// Retorna o índice do elemento no topo da pilha
        /// </summary>
        public int gettop() {
            return Top - Base;
        }

        /// <summary>
        /// Define o topo da pilha em relação à base, preenchendo com nil as novas posições; um índice negativo é relativo ao topo atual.
        /// </summary>
        /// <param name="idx">A nova posição do topo, em relação a base</param>
        public void settop(int idx) {
            if (idx >= 0) {
                while (Top < Base + idx) {
                    Values[Top++] = NilClass.Instance;
                }

                Top = Base + idx;
            } else {
                Top += idx + 1;
            }
        }

        /// <summary>
        /// Remove o elemento na posição idx, deslocando todos os elementos acima para as posições abaixo
        /// </summary>
        /// <param name="idx">A posição do elemento a ser removido, baseada em um</param>
        public void remove(int idx) {
            int i = A_index(idx);
            while (++i < Top) // move down elements
            {
                Values[i - 1] = Values[i];
            }
            Top--;
        }

        /// <summary>
        /// Move o elemento no topo da pilha para a posição idx deslocando o conteúdo que existe a partir daquela posição em direção ao topo da pilha. Não pode ser usado com pseudo-índices porque não é possível deslocar um slot que não existe.
        /// </summary>
        /// <param name="idx">A posição de destino, baseada em um.</param>
        public void insert(int idx) {
            int p = A_index(idx);
            for (int q = Top; q > p; q--) // move up elements
            {
                Values[q] = Values[q - 1];
            }
            Values[p] = Values[Top];
        }

        /// <summary>
        /// Desloca o elemento no topo da pilha para a posição 'idx', e move o elemento no topo da pilha para qquela posição
        /// </summary>
        /// <param name="idx">A posição do elemento a ser deslocado, baseada em um</param>
        public void replace(int idx) {
            int i = A_index(idx);
            Values[i] = Values[Top - 1];
            Top--;
        }

        /// <summary>
        /// Empilha uma cópia do elemento na posição idx.
        /// </summary>
        /// <param name="idx">A posição do elemento na pilha</param>
        public void pushvalue(int idx) {
            Check(1);
            Values[Top] = Values[A_index(idx)];
            Top++;
        }
        #endregion

        #region Access functions (stack -> C)

        /// <summary>
        /// Retorna o tipo do objeto na pilha na posição idx
        /// </summary>
        /// <param name="idx">A posição do objeto na pilha</param>
        public LuaTypes type(int idx) {
            // An absent index yields LUA_TNONE rather than nil, which lets callers tell a missing
            // argument from an explicit nil.
            LuaValue? o = A_indexAcceptable(idx);
            return (o == null) ? LuaTypes.LUA_TNONE : o.Value.type;
        }

        /// <summary>
        /// Retorna o nome do tipo de x
        /// </summary>
        /// <param name="idx">A posição do objeto na pilha</param>
        public string typename(int idx) {
            LuaTypes t = type(idx);
            switch (t) {
                case LuaTypes.LUA_TNONE: return "no value";
                case LuaTypes.LUA_TNIL: return "nil";
                case LuaTypes.LUA_TBOOLEAN: return "boolean";
                case LuaTypes.LUA_TLIGHTUSERDATA:
                case LuaTypes.LUA_TUSERDATA: return "userdata";
                case LuaTypes.LUA_TNUMBER: return "number";
                case LuaTypes.LUA_TSTRING: return "string";
                case LuaTypes.LUA_TTABLE: return "table";
                case LuaTypes.LUA_TFUNCTION: return "function";
                default: return "no value";
            }
        }

        /// <summary>
        /// Retorna se o objeto na posição idx pode ser um número
        /// </summary>
        public bool isnumber(int idx) {
            LuaValue? x = A_indexAcceptable(idx);
            // Any inline, non-reference value counts as a number. A reference counts only when its
            // tag is LUA_TNUMBER.
            return (x == null) ? false : (x.Value.IsReference) ? x.Value.O.Tag == LuaTypes.LUA_TNUMBER : true;
        }

        /// <summary>
        /// Retorna se o objeto na posição idx é uma string
        /// </summary>
        public bool isstring(int idx) {
            LuaValue? o = A_indexAcceptable(idx);
            // An inline number has no reference, so it is not a string.
            return o == null || !o.Value.IsReference ? false : o.Value.O.Tag == LuaTypes.LUA_TSTRING;
        }

        /// <summary>
        /// Retorna se o objeto na posição idx é um userdata
        /// </summary>
        public bool isuserdata(int idx) {
            LuaValue? o = A_indexAcceptable(idx);
            return o == null || !o.Value.IsReference ? false : o.Value.O.Tag == LuaTypes.LUA_TUSERDATA || o.Value.O.Tag == LuaTypes.LUA_TLIGHTUSERDATA;
        }

        /// <summary>
        /// Retorna se o objeto em i0 é do mesmo tipo que o objeto em i1 e com o mesmo valor
        /// </summary>
        /// <param name="i0">A posição do primeiro objeto na pilha</param>
        /// <param name="i1">A posição do segundo objeto na pilha</param>
        public bool rawequal(int i0, int i1) {
            LuaValue? o1 = A_indexAcceptable(i0);
            LuaValue? o2 = A_indexAcceptable(i1);
            // A missing operand always compares unequal, even when both are missing.
            return (o1 == null || o2 == null) ? false : o1.Value.Equals(o2.Value);
        }

        /// <summary>
        /// Retorna se o objeto em i0 é do mesmo tipo que o objeto em i1 e com o mesmo valor
        /// </summary>
        /// <param name="i0">A posição do primeiro objeto na pilha</param>
        /// <param name="i1">A posição do segundo objeto na pilha</param>
        public bool equal(int i0, int i1) {
            LuaValue? o1 = A_indexAcceptable(i0);
            LuaValue? o2 = A_indexAcceptable(i1);
            return (o1 == null || o2 == null) ? false : o1.Value.Equals(o2.Value);
        }

        /// <summary>
        /// Retorna verdadeiro se o valor na posição 'i0' é menor que o na posição 'i1' na pilha
        /// </summary>
        /// <param name="i0">A posição do primeiro objeto</param>
        /// <param name="i1">A posição do segundo objeto</param>
        public bool lessthan(int i0, int i1) {
            LuaValue? o1 = A_indexAcceptable(i0);
            LuaValue? o2 = A_indexAcceptable(i1);
            return (o1 == null || o2 == null) ? false : o1.Value.LessThan(o2.Value);
        }

        /// <summary>
        /// Retorna o valor na posição 'idx' na pilha como um double, se ele for uma string, converte ela primeiro. 
        /// Se for 'nil' retorna 0
        /// </summary>
        /// <param name="idx">A posição do objeto na pilha</param>
        public double tonumber(int idx) {
            LuaValue? o1 = A_indexAcceptable(idx);
            // A missing index yields 0. Because a real 0 looks the same, checknumber and optnumber
            // confirm with isnumber.
            return (o1 == null) ? 0.0f : o1.Value.ToNumber();
        }

        /// <summary>
        /// Retorna o valor na posição 'idx' na pilha como booleano
        /// </summary>
        /// <param name="idx">A posição do objeto na pilha</param>
        public bool toboolean(int idx) {
            LuaValue? o1 = A_indexAcceptable(idx);
            return (o1 == null) ? false : (o1.Value.ToBoolean());
        }

        /// <summary>
        /// Retorna o valor na posição 'idx' na pilha como string.
        /// </summary>
        /// <param name="idx">A posição do valor na pilha</param>
        public string tostring(int idx) {
            LuaValue? o1 = A_indexAcceptable(idx);
            return (o1 == null) ? string.Empty : o1.Value.ToStr();
        }

        /// <summary>
        /// Retorna o tamanho do objeto em 'idx' na pilha, equivalente ao operador # da linguagem Lua
        /// </summary>
        /// <param name="idx">A posição do objeto na pilha</param>
        public int strlen(int idx) {
            return tostring(idx).Length;
        }

        #endregion

        #region Push functions (C->stack)

        /// <summary>
        /// Coloca um valor nil na pilha do estado
        /// </summary>
        public void pushnil() {
            Values[Top++] = NilClass.Instance;
        }

        /// <summary>
        /// Coloca um número no topo da pilha
        /// </summary>
        /// <param name="n">O número a ser colocado</param>
        public void pushnumber(double n) {
            Values[Top++] = n;
        }

        /// <summary>
        /// Coloca uma string na pilha
        /// </summary>
        /// <param name="str">A string a ser colocada</param>
        public void pushstring(string str) {
            if (str == null)
                pushnil();
            else
                Values[Top++] = str;
        }

        /// <summary>
        /// Coloca um valor booleano na pilha
        /// </summary>
        /// <param name="b">O valor a ser colocado</param>
        public void pushboolean(bool b) {
            // The cast to LuaReference gives both branches of the conditional the same type before
            // the implicit conversion to LuaValue.
            Values[Top++] = !b ? (LuaReference)FalseClass.Instance : TrueClass.Instance;
        }

        #endregion

        #region Get functions (Lua -> stack)

        /// <summary>
        /// Substitui o valor no topo da pilha pela tabela na posição idx, ou por nil se ela não for uma tabela
        /// </summary>
        public void gettable(int idx) {
            LuaValue? o1 = A_indexAcceptable(idx);
            Values[Top - 1] = (o1 == null || !o1.Value.IsReference || o1.Value.O.Tag != LuaTypes.LUA_TTABLE) ? NilClass.Instance : o1.Value.O;
        }

        /// <summary>
        /// Coloca na pilha o valor t[k], sendo ele uma tabela sem invocar a uma metatable
        /// </summary>
        /// <param name="idx">índice para acessar a tabela</param>
        public void rawget(int idx) {
            LuaValue? o1 = A_indexAcceptable(idx);
            if (o1 == null || !o1.Value.IsReference || o1.Value.O.Tag != LuaTypes.LUA_TTABLE) {
                Values[Top - 1] = NilClass.Instance;
            } else {
                LuaTable t = (LuaTable)o1.Value.O;
                Values[Top - 1] = t[Values[Top - 1]];
            }
        }

        /// <summary>
        /// coloca t[n] na pilha, sendo t uma tabela sem invocar a uma metatable
        /// </summary>
        /// <param name="idx">índice para acessar a tabela</param>
        /// <param name="n">A chave numérica</param>
        public void rawgeti(int idx, int n) {
            LuaValue? o1 = A_indexAcceptable(idx);
            if (o1 == null || !o1.Value.IsReference || o1.Value.O.Tag != LuaTypes.LUA_TTABLE) {
                Values[Top++] = NilClass.Instance;
            } else {
                LuaTable t = (LuaTable)o1.Value.O;
                Values[Top++] = t[(double)n];
            }
        }

        /// <summary>
        /// Cria uma nova tabela vazia na pilha
        /// </summary>
        public void newtable() {
            Values[Top++] = new LuaTable();
        }

        #endregion

        #region Set functions
        /// <summary>
        /// Não retorna nenhum valor na pilha, sendo t uma tabela e chave o valor no topo da pilha e valor o valor a ser colocado na tablela
        /// </summary>
        /// <param name="idx">índice para acessar a tabela</param>
        public void settable(int idx) {
            LuaValue? o1 = A_indexAcceptable(idx);
            if (o1 == null || !o1.Value.IsReference || o1.Value.O.Tag != LuaTypes.LUA_TTABLE) {
                Top -= 2;
                return;
            }
            LuaTable t = (LuaTable)o1.Value.O;
            t[Values[Top - 2]] = Values[Top - 1];
            Top -= 2;

        }

        public void rawset(int idx) {
            LuaValue? o1 = A_indexAcceptable(idx);
            if (o1 == null || !o1.Value.IsReference || o1.Value.O.Tag != LuaTypes.LUA_TTABLE) {
                Top -= 2;
                return;
            }
            LuaTable t = (LuaTable)o1.Value.O;
            t[Values[Top - 2]] = Values[Top - 1];
            Top -= 2;

        }

        /// <summary>
        /// Pops just the value; the integer key is supplied by the caller.
        /// </summary>
        public void rawseti(int idx, int n) {
            LuaValue? o1 = A_indexAcceptable(idx);
            if (o1 == null || !o1.Value.IsReference || o1.Value.O.Tag != LuaTypes.LUA_TTABLE) {
                Top -= 1;
                return;
            }
            LuaTable t = (LuaTable)o1.Value.O;
            t.SetNum(n, Values[Top - 1]);
            Top -= 1;


        }
        #endregion

        #region Basic types checking

        public double checknumber(int idx) {
            double d = tonumber(idx);
            // A result of 0 that did not come from a number means the argument was missing or not
            // numeric.
            if (d == 0 && !isnumber(idx))
                throw new Exception();
            return d;
        }

        public int checkint(int idx) {
            double n = checknumber(idx);
            // Truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
            return (int)n;
        }

        public double optnumber(int idx, double def) {
            double d = tonumber(idx);
            if (d == 0 && !isnumber(idx))
                return def;
            return d;
        }

        public int optint(int idx, int def) {
            // The default is sent through the double path and then truncated again.
            double n = optnumber(idx, def);
            return (int)n;
        }

        #endregion

        #region Auxiliares de biblioteca

        /// <summary>
        /// Inverse of the mapping in negindex: 1 gives -10002.
        /// </summary>
        public int upvalueindex(int idx) {
            return GLOBALSINDEX - idx;
        }

        /// <summary>
        /// Reads and pops the top value. A non-numeric value gives -1, the "no n field" marker that
        /// aux_getn relies on.
        /// </summary>
        internal int aux_checkint() {
            int d = (int)tonumber(-1);
            if (d == 0 && !isnumber(-1))
                d = -1;
            Top--;
            return d;
        }

        /// <summary>
        /// Retorna o tamanho da tabela, respeitando a chave 'n' usada pela biblioteca 'table'.
        /// </summary>
        /// <param name="idx">A posição da tabela na pilha</param>
        public int aux_getn(int idx) {
            LuaValue? o1 = A_indexAcceptable(idx);
            if (o1 == null || !o1.Value.IsReference || o1.Value.O.Tag != LuaTypes.LUA_TTABLE)
                return -1;
            LuaTable t = (LuaTable)o1.Value.O;
            // A top-relative index is made absolute, as the pushes below move Top.
            if (idx < 0 && idx > REGISTRYINDEX) idx = gettop() + idx + 1;
            // Pushes "n" as the key, which rawget replaces with t.n; aux_checkint then pops it,
            // leaving the stack unchanged.
            this.pushstring("n");
            rawget(idx);
            int n = aux_checkint();
            if (n >= 0)
                return n;
            n = t.SizeN;  // #t
            if (n >= 0)
                return n;
            Node[] nd = null;
            int index = -1;
            while (t.GetNextInt(ref nd, ref index));
            return index - 1;
        }

        /// <summary>
        /// 	Sets the "real size" of a table.
        /// </summary>
        /// <param name="t">Index on the stack to the arguments. Must be a table</param>
        /// <param name="n">Number of values</param>
        public void aux_setn(int t, int n) {
            LuaValue? o1 = A_indexAcceptable(t);
            if (o1 == null || !o1.Value.IsReference || o1.Value.O.Tag != LuaTypes.LUA_TTABLE)
                return;

            LuaTable table = (LuaTable)o1.Value.O;
            if (t < 0 && t > REGISTRYINDEX) t = gettop() + t + 1;
            // A table that already has a numeric "n" keeps its size in that field; otherwise the
            // size goes into SizeN.
            double size = table["n"].ToNumber();
            if (size >= 0) {
                this.pushstring("n");
                this.pushnumber(n);
                this.rawset(t);
            } else {
                table.SizeN = n;
            }
        }


        #endregion









    }






}
