/*
 * Implements Lua's print. Every argument from Base up to Top is written, tab-terminated, to the
 * Trace listeners instead of the console, then a newline; no results are returned.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace XNua
{
    public class LuaPrint : LuaFunction {
        public LuaPrint(LuaReference globals)
            : base(globals) {
            }

        public override int Execute(LuaState L) {

            for (int i = L.Stack.Base; i < L.Stack.Top; i++) {
                Trace.Write(L.Stack[i].ToString() + "\t");
            }
            Trace.WriteLine("");
            return 0;
        }
    }
}
