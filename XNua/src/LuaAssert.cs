/*
 * Implements Lua's assert. When the first argument, at Base, is nil or false, it writes a message
 * to the console. It returns no results in every case.
 */
using System;
using System.Collections.Generic;

namespace XNua
{
    public class LuaAssert : LuaFunction {
        public LuaAssert(LuaReference globals)
            : base(globals) {

        }

        public override int Execute(LuaState L) {
            if (L.Stack[L.Stack.Base].O == NilClass.Instance || L.Stack[L.Stack.Base].O == FalseClass.Instance) {
                // Any arguments after the first form the message, each followed by a tab; when
                // there are none, the fixed text is printed instead.
                if (L.Stack.Base + 1 < L.Stack.Top) {
                    for (int i = L.Stack.Base + 1; i < L.Stack.Top; i++) {
                        Console.Write(L.Stack[i].ToString() + "\t");
                    }
                    Console.WriteLine();
                } else {
                    Console.WriteLine("assertion failed!");
                }
            }
            return 0;
        }
    }
}
